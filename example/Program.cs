/*
 * The example host: boots the stand-in game, loads the Chaos Night stand-in and LEVEL 2 CASINO
 * through BepInEx's loader, and runs a second of frames; the log is printed as it is written. The
 * first argument, if any, is the folder that holds the config and saves.
 */
using System;
using System.IO;
using Level2Casino.Example;
using UnityEngine;

string root = args.Length > 0 ? args[0] : Path.Combine(Path.GetTempPath(), "level2casino-host");
StandInHost.Boot(root);
StandInHost.Load(typeof(ChaosNight.Plugin));
StandInHost.Load(typeof(Level2Casino.Plugin));
EngineLoop.Frames(60);
Console.WriteLine("Host ran " + Time.frameCount + " frames; config and saves are in " + root);
