/*
 * Runs a settle action and passes any failure to report, ignoring anything report itself throws.
 */
using System;

namespace Level2Casino {
    internal static class Level2SaveSettlement {
        internal static void Run(Action settle, Action<Exception> report) {
            try { settle(); } catch (Exception exception) { try { report(exception); } catch (Exception) { } }
        }
    }
}
