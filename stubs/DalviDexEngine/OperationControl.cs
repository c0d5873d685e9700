// Stand-in for DalviDexEngine.exe (the real archive engine is not in the sources): the operation control file.
// API (for the engine's commands and Uploads.cs):
//   OperationControlFile.Path   — the control file: --control-file P, else the env var DALVIDEX_CONTROL_FILE, else null (no control).
//   OperationControlFile.Check() — call at every safe checkpoint: returns at once when the file says "running" or is
//        missing/unreadable; while it says "paused" prints DALVIDEX_STATE=paused on stdout once and polls every 300 ms
//        (prints DALVIDEX_STATE=running on resume); on "cancel" throws OperationCanceledException (Program turns it into
//        stderr DALVIDEX_CANCELLED and exit 130; the caller deletes its unfinished output first).
// The file holds {"command":"running"|"paused"|"cancel"} (UTF-8, BOM tolerated, protocols.md §1.5); it is never written here.
using System;
using System.Collections.Generic;
using System.IO;
using System.Threading;
using System.Web.Script.Serialization;

namespace DalviDexEngine {
    public static class OperationControlFile {
        static string path;
        public static string Path {
            get { return path ?? Environment.GetEnvironmentVariable("DALVIDEX_CONTROL_FILE"); }
            set { path = value; }
        }
        static string Command() {
            try {
                string p = Path; if (string.IsNullOrEmpty(p) || !File.Exists(p)) return "";
                var value = new JavaScriptSerializer().Deserialize<Dictionary<string, object>>(File.ReadAllText(p).Trim('\uFEFF', ' ', '\r', '\n'));
                return value != null && value.TryGetValue("command", out object c) ? Convert.ToString(c) : "";
            } catch { return ""; }
        }
        public static void Check() {
            string c = Command();
            if (c == "cancel") throw new OperationCanceledException();
            if (c != "paused") return;
            Console.WriteLine("DALVIDEX_STATE=paused");
            while ((c = Command()) == "paused") Thread.Sleep(300);
            if (c == "cancel") throw new OperationCanceledException();
            Console.WriteLine("DALVIDEX_STATE=running");
        }
    }
}
