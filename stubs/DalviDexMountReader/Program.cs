// Stand-in for DalviDexMountReader.exe (not in the sources): the archive reader that DalviDexMount.exe starts
// (reference/protocols.md §4). Command line: --password-stdin <action> "<archive>" --capacity <bytes>, where the
// action is mount-session (disk archive, read-only), vault-create, vault-open or vault-readonly (writable vault .dkv).
// stdin line 1 is the credential; stdout line 1 the header {"size","unsupported"}; then one JSON request per stdin
// line and one reply per stdout line: {"ok":true,"result":…} or {"ok":false,"error":<code>,"detail":<detail>}.
// A wrong credential or damaged archive prints DALVIDEX_AUTH_FAILED on stderr and exits 2 without a header;
// {"op":"close"} or the end of stdin commits a writable vault and exits 0.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Text;
using System.Web.Script.Serialization;

namespace DalviDexMountReader {
    /// <summary>An error reply: code is the class name WritableTree maps, detail an optional DALVIDEX_ marker.</summary>
    sealed class ReaderError : Exception { public readonly string Code, Detail; public ReaderError(string code, string detail = null) : base(code) { Code = code; Detail = detail; } }

    /// <summary>What a mounted archive serves; paths are canonical ("\" or "\dir\file").</summary>
    abstract class Session {
        public long Size; public readonly List<string> Unsupported = new List<string>();
        public abstract object Stat(string path);
        public abstract List<object> List(string path);
        public abstract byte[] Read(string path, long offset, int size);
        /// <summary>The writable requests; a read-only session refuses them.</summary>
        public virtual object Change(string op, string path, Dictionary<string, object> request) { throw new ReaderError("PermissionError"); }
        public virtual void Close() { }

        public static string Canonical(string path) { return @"\" + (path ?? "").Replace('/', '\\').Trim('\\'); }
        static string Time(DateTime t) { return (t.Kind == DateTimeKind.Unspecified ? DateTime.SpecifyKind(t, DateTimeKind.Utc) : t.ToUniversalTime()).ToString("o", CultureInfo.InvariantCulture); }
        /// <summary>One entry serves both trees (§9.4): folder/hidden for the read-only tree, attrs for the writable one.</summary>
        public static Dictionary<string, object> Entry(string name, FileAttributes attrs, long size, DateTime created, DateTime modified, DateTime accessed) {
            return new Dictionary<string, object> { { "name", name }, { "folder", (attrs & FileAttributes.Directory) != 0 }, { "hidden", (attrs & FileAttributes.Hidden) != 0 }, { "attrs", (int)attrs }, { "size", size }, { "created", Time(created) }, { "modified", Time(modified) }, { "accessed", Time(accessed) } };
        }
    }

    static class Program {
        static int Main(string[] args) {
            var output = new StreamWriter(Console.OpenStandardOutput(), new UTF8Encoding(false)) { NewLine = "\n" };
            var input = new StreamReader(Console.OpenStandardInput(), new UTF8Encoding(false));
            var json = new JavaScriptSerializer { MaxJsonLength = 64 * 1024 * 1024 };
            DalviDexEngine.OperationControlFile.Path = ""; // no pause/cancel file: stdout carries only the protocol
            if (args.Length != 5 || args[0] != "--password-stdin" || args[3] != "--capacity") { Console.Error.WriteLine("Usage: DalviDexMountReader --password-stdin <mount-session|vault-create|vault-open|vault-readonly> <archive> --capacity <bytes>"); return 1; }
            string action = args[1], archive = args[2], credential = input.ReadLine(); long capacity = long.Parse(args[4], CultureInfo.InvariantCulture);
            if (string.IsNullOrEmpty(credential)) { Console.Error.WriteLine("Password missing."); return 1; }
            Session session;
            try {
                switch (action) {
                    case "mount-session": session = ImageSession.Open(archive, credential); break;
                    case "vault-create": session = VaultSession.Create(archive, credential, capacity); break;
                    case "vault-open": session = VaultSession.Open(archive, credential, true); break;
                    case "vault-readonly": session = VaultSession.Open(archive, credential, false); break;
                    default: Console.Error.WriteLine("Unknown action " + action); return 1;
                }
            } catch (DalviDexEngine.ArchiveAuthException) { Console.Error.WriteLine("DALVIDEX_AUTH_FAILED"); return 2; }
            catch (Exception error) { Console.Error.WriteLine(error.Message); return 1; }
            credential = null;
            try {
                output.WriteLine(json.Serialize(new Dictionary<string, object> { { "size", session.Size }, { "unsupported", session.Unsupported } })); output.Flush();
                string line;
                while ((line = input.ReadLine()) != null) {
                    Dictionary<string, object> reply;
                    try {
                        var request = json.Deserialize<Dictionary<string, object>>(line);
                        string op = Convert.ToString(request["op"]);
                        if (op == "close") break;
                        reply = new Dictionary<string, object> { { "ok", true }, { "result", Handle(session, op, request) } };
                    } catch (Exception error) { reply = Reply(error); }
                    output.WriteLine(json.Serialize(reply)); output.Flush();
                }
                session.Close();
                return 0;
            } catch (Exception error) { Console.Error.WriteLine(error.Message); return 1; }
        }

        static object Handle(Session session, string op, Dictionary<string, object> request) {
            string path = request.ContainsKey("path") ? Session.Canonical(Convert.ToString(request["path"])) : @"\";
            switch (op) {
                case "stat": return session.Stat(path);
                case "list": return session.List(path);
                case "read": {
                    long offset = Convert.ToInt64(request["offset"]); int size = Convert.ToInt32(request["size"]);
                    if (offset < 0 || size < 0 || size > 1048576) throw new ReaderError("ValueError");
                    return Convert.ToBase64String(session.Read(path, offset, size));
                }
                default: return session.Change(op, path, request);
            }
        }

        /// <summary>Maps a failure to the Python class names WritableTree knows (protocols.md §4.3).</summary>
        static Dictionary<string, object> Reply(Exception error) {
            var own = error as ReaderError;
            string code = own != null ? own.Code : error is FileNotFoundException || error is DirectoryNotFoundException ? "FileNotFoundError" : error is UnauthorizedAccessException ? "PermissionError" : error is ArgumentException || error is FormatException || error is InvalidCastException || error is KeyNotFoundException ? "ValueError" : "OSError";
            var reply = new Dictionary<string, object> { { "ok", false }, { "error", code } };
            if (own == null || own.Detail != null) reply["detail"] = own != null ? own.Detail : error.Message;
            return reply;
        }
    }
}
