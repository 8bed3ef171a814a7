/*
 * Keeps one checkpoint file per save key in a fixed directory. Each file wraps the serialized
 * CasinoState in an envelope that holds its SHA-256 hex, and Load accepts a file only when the
 * checksum and CasinoPolicy.Valid both pass, falling back to the .bak copy. Save writes a unique
 * temporary file, swaps it in while keeping the previous file as .bak, and reads the result back.
 */
using System;
using System.IO;
using System.Security.Cryptography;
using System.Text;
using Newtonsoft.Json;

namespace Level2Casino {
    internal sealed class Level2Store {
        private const int MaximumBytes = 8192;
        /// <summary>
        /// No byte order mark is written, and invalid bytes throw instead of being silently
        /// replaced.
        /// </summary>
        private static readonly UTF8Encoding Utf8 = new UTF8Encoding(false, true);
        /// <summary>
        /// Type names are never read or written, unknown members are rejected, and nesting deeper
        /// than eight levels fails.
        /// </summary>
        private static readonly JsonSerializerSettings Json = new JsonSerializerSettings { TypeNameHandling = TypeNameHandling.None, MetadataPropertyHandling = MetadataPropertyHandling.Ignore, MissingMemberHandling = MissingMemberHandling.Error, MaxDepth = 8 };
        private readonly string directory;

        internal Level2Store(string root) { directory = Path.GetFullPath(root); }
        internal static string Hash(string value) { using (var sha = SHA256.Create()) return BitConverter.ToString(sha.ComputeHash(Utf8.GetBytes(value))).Replace("-", "").ToLowerInvariant(); }
        /// <summary>
        /// The key must be exactly 64 characters of 0-9 or a-f, the form Hash produces, so the file
        /// name can never hold separators or dots.
        /// </summary>
        private string FileFor(string key) { if (key == null || key.Length != 64) throw new InvalidDataException("Invalid Level 2 save key."); foreach (char c in key) if ((c < 'a' || c > 'f') && (c < '0' || c > '9')) throw new InvalidDataException("Invalid Level 2 save key."); return Path.Combine(directory, key + ".json"); }
        internal CasinoState Load(string key, string run) {
            string file = FileFor(key); if (!File.Exists(file)) return null;
            CasinoState state;
            // The .bak copy is tried only when the primary read fails; with no .bak present, the
            // original error propagates.
            try { state = Read(file); } catch { if (!File.Exists(file + ".bak")) throw; state = Read(file + ".bak"); }
            if (state.SaveKey != key) throw new InvalidDataException("Level 2 save identity mismatch.");
            // A checkpoint that belongs to another run is reported as null, just like a missing
            // file.
            return state.RunId == run ? state : null;
        }
        private static CasinoState Read(string file) {
            // Files of zero bytes or more than 8192 bytes are rejected before parsing; Save
            // enforces the same limit on what it writes.
            var info = new FileInfo(file); if (info.Length <= 0 || info.Length > MaximumBytes) throw new InvalidDataException("Level 2 checkpoint size is invalid.");
            var envelope = JsonConvert.DeserializeObject<Envelope>(File.ReadAllText(file, Utf8), Json);
            if (envelope == null || string.IsNullOrEmpty(envelope.Payload) || envelope.Sha256 != Hash(envelope.Payload)) throw new InvalidDataException("Level 2 checkpoint checksum failed.");
            var state = JsonConvert.DeserializeObject<CasinoState>(envelope.Payload, Json); if (!CasinoPolicy.Valid(state)) throw new InvalidDataException("Level 2 checkpoint is invalid.");
            return state;
        }
        internal void Save(CasinoState state) {
            if (!CasinoPolicy.Valid(state)) throw new InvalidDataException("Cannot save invalid Level 2 state.");
            string final = FileFor(state.SaveKey), temp = final + ".tmp-" + Guid.NewGuid().ToString("N");
            string payload = JsonConvert.SerializeObject(state, Json);
            byte[] bytes = Utf8.GetBytes(JsonConvert.SerializeObject(new Envelope { Payload = payload, Sha256 = Hash(payload) }, Json));
            if (bytes.Length > MaximumBytes) throw new InvalidDataException("Level 2 checkpoint exceeded its bound.");
            Directory.CreateDirectory(directory);
            try {
                using (var stream = new FileStream(temp, FileMode.CreateNew, FileAccess.Write, FileShare.None)) { stream.Write(bytes, 0, bytes.Length); stream.Flush(true); }
                // File.Replace keeps the previous checkpoint as .bak, which gives Load its
                // fallback.
                if (File.Exists(final)) File.Replace(temp, final, final + ".bak"); else File.Move(temp, final);
                var check = Read(final);
                // The readback compares the fields that identify the checkpoint, so a swap that
                // left the older file in place is caught.
                if (check.RunId != state.RunId || check.Revision != state.Revision || check.Phase != state.Phase || check.CoinWon != state.CoinWon || check.BonusInFlight != state.BonusInFlight) throw new IOException("Level 2 checkpoint readback failed.");
            } finally { if (File.Exists(temp)) File.Delete(temp); }
        }
        private sealed class Envelope { public string Payload; public string Sha256; }
    }
}
