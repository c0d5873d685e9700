// Stand-in for DalviDexEngine.exe (the real archive engine is not in the sources): command dispatch.
// Grammar (reference/protocols.md §1.3): [--split-bytes N] [--desktop-confirm] [--password-stdin] [--control-file P] <command> <args…>
// Exit codes: 0 success, 130 cancelled through the control file (stderr DALVIDEX_CANCELLED), 2 wrong credential or
// damaged archive (stderr DALVIDEX_AUTH_FAILED), 1 any other failure (stderr = message).
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;

namespace DalviDexEngine {
    public static class Program {
        internal static long SplitBytes;
        internal static bool PasswordStdin;

        static int Main(string[] argv) {
            Console.OutputEncoding = new UTF8Encoding(false); Storage.ReportParts = true;
            var args = new List<string>(argv);
            while (args.Count > 0 && args[0].StartsWith("--")) {
                string flag = args[0]; args.RemoveAt(0);
                if (flag == "--split-bytes") { SplitBytes = long.Parse(args[0]); args.RemoveAt(0); }
                else if (flag == "--control-file") { OperationControlFile.Path = args[0]; args.RemoveAt(0); }
                else if (flag == "--desktop-confirm") { } // confirmation phrases are always read from standard input here
                else if (flag == "--password-stdin") PasswordStdin = true;
                else return Fail("Unknown option " + flag);
            }
            if (args.Count == 0) return Fail("Usage: DalviDexEngine [--split-bytes N] [--desktop-confirm] [--password-stdin] [--control-file P] <command> …");
            string command = args[0]; args.RemoveAt(0);
            string[] rest = args.ToArray();
            try {
                switch (command) {
                    case "list": return Devices.List(rest);
                    case "volume-info": return Devices.VolumeInfo(rest);
                    case "clone": return Devices.Clone(rest);
                    case "smart-migrate": return Devices.SmartMigrate(rest);
                    case "wipe": return Devices.Wipe(rest);
                    case "create": return DiskCommands.Create(rest);
                    case "backup-system": return DiskCommands.BackupSystem(rest);
                    case "pack": return DiskCommands.Pack(rest);
                    case "verify": return DiskCommands.Verify(rest);
                    case "inspect": return DiskCommands.Inspect(rest);
                    case "restore": return DiskCommands.Restore(rest);
                    case "restore-system": return DiskCommands.RestoreSystem(rest);
                    case "export": return DiskCommands.Export(rest);
                    case "export-lock": return KeyCommands.ExportLock(rest);
                    case "file-backup": return FileCommands.Backup(rest);
                    case "vault-backup": return FileCommands.VaultBackup(rest);
                    case "file-list": return FileCommands.List(rest);
                    case "file-extract": return FileCommands.Extract(rest);
                    case "file-restore": return FileCommands.Restore(rest);
                    case "file-verify": return FileCommands.Verify(rest);
                    case "upload-ftps": return Uploads.Ftps(rest);
                    case "upload-s3": return Uploads.S3(rest);
                    default: return Fail("Unknown command " + command);
                }
            } catch (OperationCanceledException) {
                Console.Error.WriteLine("DALVIDEX_CANCELLED"); return 130;
            } catch (ArchiveAuthException e) {
                Console.Error.WriteLine("DALVIDEX_AUTH_FAILED: Incorrect password or a damaged/modified image. " + e.Message); return 2;
            } catch (Exception e) {
                return Fail(e.Message);
            }
        }

        internal static int Fail(string message) { Console.Error.WriteLine(message); return 1; }

        // One stdin line without its CR; null at end of input.
        internal static string ReadLine() { string s = Console.In.ReadLine(); return s?.TrimEnd('\r'); }
        internal static string ReadCredential() {
            if (!PasswordStdin) throw new InvalidOperationException("--password-stdin is required.");
            string s = ReadLine(); if (string.IsNullOrEmpty(s)) throw new InvalidOperationException("No password was given on standard input.");
            return s;
        }
        // Typed confirmation: the line must be exactly the expected phrase.
        internal static void Confirm(string line, string expected) {
            if (line != expected) throw new InvalidOperationException("Confirmation phrase does not match. Expected: " + expected);
        }

        // Value of "--name value", or null.
        internal static string Option(string[] args, string name) {
            for (int i = 0; i < args.Length - 1; i++) if (args[i] == name) return args[i + 1];
            return null;
        }
        internal static string Required(string[] args, string name) {
            return Option(args, name) ?? throw new ArgumentException("Missing " + name);
        }
        internal static List<string> Options(string[] args, string name) {
            var r = new List<string>(); for (int i = 0; i < args.Length - 1; i++) if (args[i] == name) r.Add(args[++i]); return r;
        }
        internal static bool Flag(string[] args, string name) { return Array.IndexOf(args, name) >= 0; }
        // Positional arguments: everything that is neither an option (--x value / --flag) nor its value.
        internal static List<string> Positional(string[] args, params string[] flagsWithoutValue) {
            var r = new List<string>();
            for (int i = 0; i < args.Length; i++) {
                if (args[i].StartsWith("--")) { if (Array.IndexOf(flagsWithoutValue, args[i]) < 0) i++; }
                else r.Add(args[i]);
            }
            return r;
        }
    }

    // Progress of one long step (protocols.md §1.6): DALVIDEX_DETAIL={"phase","file"} when the phase starts,
    // DALVIDEX_PROGRESS={"done","total"} and, where the caller ignores the result text, "<Label> NN%" lines whenever the
    // percentage changes; each step also checks the control file.
    sealed class Progress {
        readonly string label; readonly long total; long done; int shown = -1;
        public Progress(string phase, string file, long total, string label = null) {
            this.total = total; this.label = label;
            Console.WriteLine("DALVIDEX_DETAIL=" + Json(new Dictionary<string, object> { { "phase", phase }, { "file", file ?? "" } }));
            Add(0);
        }
        public void Add(long n) {
            OperationControlFile.Check();
            done += n; int percent = total <= 0 ? 100 : (int)(done * 100 / total);
            if (percent == shown) return; shown = percent;
            Console.WriteLine("DALVIDEX_PROGRESS=" + Json(new Dictionary<string, object> { { "done", done }, { "total", total } }));
            if (label != null) Console.WriteLine(label + " " + percent + "%");
        }
        internal static string Json(object o) { return new System.Web.Script.Serialization.JavaScriptSerializer { MaxJsonLength = int.MaxValue }.Serialize(o); }
    }

    // Thrown for a wrong credential or an archive whose authentication fails.
    public class ArchiveAuthException : Exception { public ArchiveAuthException(string m) : base(m) { } }
}
