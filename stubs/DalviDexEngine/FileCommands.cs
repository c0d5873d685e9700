// Stand-in for DalviDexEngine.exe (the real archive engine is not in the sources): file archive and vault commands
// (file-backup, vault-backup, file-list, file-extract, file-restore, file-verify; protocols.md §2.13–§2.19).
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Security.Cryptography;

namespace DalviDexEngine {
    static class FileCommands {
        // Every source as archive entries: a file under its own name, a folder under its name with all it holds.
        static List<Tuple<ArchiveEntry, string>> Scan(IEnumerable<string> sources) {
            var list = new List<Tuple<ArchiveEntry, string>>(); var names = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            foreach (string source in sources) {
                string full = Path.GetFullPath(source).TrimEnd('\\', '/'), name = Path.GetFileName(full);
                if (name == "") name = "Drive";
                for (int i = 2; !names.Add(name); i++) name = Path.GetFileName(full) + " (" + i + ")";
                new Progress("scan", full, 1);
                if (File.Exists(full)) { list.Add(Entry(new FileInfo(full), name)); continue; }
                if (!Directory.Exists(full)) throw new FileNotFoundException("Source not found: " + source);
                list.Add(Entry(new DirectoryInfo(full), name));
                foreach (var item in new DirectoryInfo(full).EnumerateFileSystemInfos("*", SearchOption.AllDirectories))
                    list.Add(Entry(item, name + "/" + item.FullName.Substring(full.Length + 1).Replace('\\', '/')));
            }
            return list;
        }
        static Tuple<ArchiveEntry, string> Entry(FileSystemInfo f, string path) {
            // Offline / recall-on-open / recall-on-data-access: a cloud file whose content is not on this PC.
            if ((f.Attributes & (FileAttributes)(0x1000 | 0x40000 | 0x400000)) != 0) throw new IOException("DALVIDEX_CLOUD_OFFLINE: " + f.FullName + " is online-only. Download it first.");
            bool folder = f is DirectoryInfo;
            return Tuple.Create(new ArchiveEntry { Path = path, IsFolder = folder, Size = folder ? 0 : ((FileInfo)f).Length, Attributes = (int)f.Attributes, CreatedUtc = f.CreationTimeUtc, ModifiedUtc = f.LastWriteTimeUtc, AccessedUtc = f.LastAccessTimeUtc }, f.FullName);
        }

        static void WriteArchive(string output, string credential, List<Tuple<ArchiveEntry, string>> entries, Dictionary<string, object> meta, long split) {
            string temp = output + ".tmp-" + Guid.NewGuid().ToString("N");
            try {
                var p = new Progress("backup", output, entries.Sum(e => e.Item1.Size));
                using (var w = ArchiveWriter.Create(temp, FileArchive.Magic, credential, CompressionLevel.Optimal)) {
                    FileArchive.WriteMeta(w.Payload, meta);
                    foreach (var e in entries) {
                        if (e.Item1.IsFolder) { FileArchive.WriteFolder(w.Payload, e.Item1); continue; }
                        Console.WriteLine("DALVIDEX_DETAIL=" + Progress.Json(new Dictionary<string, object> { { "phase", "backup" }, { "file", e.Item2 } }));
                        using (var s = new FileStream(e.Item2, FileMode.Open, FileAccess.Read, FileShare.ReadWrite)) FileArchive.WriteFile(w.Payload, e.Item1, s, p.Add);
                    }
                    FileArchive.WriteEnd(w.Payload);
                }
                Storage.Commit(temp, output, split);
            } finally { if (File.Exists(temp)) File.Delete(temp); }
        }

        // [--split-bytes N] --password-stdin file-backup --out x.dkf src…; stdin credential; stdout only the SHA-256 of x.dkf.
        public static int Backup(string[] args) {
            string credential = Program.ReadCredential(), output = Program.Required(args, "--out");
            WriteArchive(output, credential, Scan(Program.Positional(args)), new Dictionary<string, object> { { "kind", "files" } }, Program.SplitBytes);
            using (var s = File.OpenRead(output)) using (var sha = SHA256.Create()) Console.WriteLine(Storage.Hex(sha.ComputeHash(s)));
            return 0;
        }

        // --password-stdin vault-backup --capacity N --out x.dkv src…; stdin credential.
        public static int VaultBackup(string[] args) {
            string credential = Program.ReadCredential(), output = Program.Required(args, "--out");
            long capacity = long.Parse(Program.Required(args, "--capacity"));
            var entries = Scan(Program.Positional(args));
            long size = entries.Sum(e => e.Item1.Size);
            if (size > capacity) throw new IOException("DALVIDEX_VAULT_CAPACITY: the selected files need " + size + " bytes, the vault holds " + capacity + ".");
            WriteArchive(output, credential, entries, new Dictionary<string, object> { { "kind", "vault" }, { "capacity", capacity } }, 0);
            Console.WriteLine("Vault created: " + output);
            return 0;
        }

        // Reads and authenticates a whole file archive; files for which target gives a stream are written there.
        static List<ArchiveEntry> Read(string archive, string credential, string phase, Func<ArchiveEntry, Stream> target) {
            using (var a = ArchiveReader.Open(archive, credential)) {
                if (a.Magic != FileArchive.Magic) throw new InvalidDataException("Not a file archive.");
                FileArchive.ReadMeta(a.Payload);
                long size = new FileInfo(Storage.Resolve(archive)).Length; var p = new Progress(phase, archive, size);
                var list = FileArchive.Read(a.Payload, target, null);
                a.VerifyEnd(); p.Add(size);
                return list;
            }
        }

        // --password-stdin file-list "x.dkf"; stdout a JSON array, each element in both caller shapes (protocols.md §2.15).
        public static int List(string[] args) {
            var list = Read(Program.Positional(args)[0], Program.ReadCredential(), "verify", null);
            Console.WriteLine(Progress.Json(list.Select(e => new Dictionary<string, object> {
                { "Path", e.Path }, { "IsFolder", e.IsFolder }, { "Size", e.Size },
                { "path", e.Path }, { "kind", e.IsFolder ? "folder" : "file" }, { "size", e.Size }, { "sha256", e.Sha256 } }).ToList()));
            return 0;
        }

        // --password-stdin file-verify "x.dkf".
        public static int Verify(string[] args) {
            var list = Read(Program.Positional(args)[0], Program.ReadCredential(), "verify", null);
            Console.WriteLine("Archive check completed: " + list.Count(e => !e.IsFolder) + " files, every record and authentication tag is valid.");
            return 0;
        }

        static string Local(string folder, string path) {
            var parts = path.Split('/');
            if (parts.Any(s => s == "" || s == "." || s == ".." || s.IndexOfAny(Path.GetInvalidFileNameChars()) >= 0)) throw new InvalidDataException("Unsafe path in archive: " + path);
            return Path.Combine(new[] { folder }.Concat(parts).ToArray());
        }
        // Extracts the entries that select accepts into a new folder; the folder is removed again on failure or cancel.
        static int ToFolder(string archive, string credential, string folder, Func<ArchiveEntry, bool> select, string phase) {
            if (Directory.Exists(folder) || File.Exists(folder)) throw new IOException("The destination already exists: " + folder);
            Directory.CreateDirectory(folder);
            try {
                var written = new List<Tuple<ArchiveEntry, string>>();
                var list = Read(archive, credential, phase, e => {
                    if (!select(e)) return null;
                    string local = Local(folder, e.Path); Directory.CreateDirectory(Path.GetDirectoryName(local)); written.Add(Tuple.Create(e, local));
                    return new FileStream(local, FileMode.CreateNew);
                });
                foreach (var e in list.Where(e => e.IsFolder && select(e))) { string local = Local(folder, e.Path); Directory.CreateDirectory(local); written.Add(Tuple.Create(e, local)); }
                foreach (var w in written.OrderByDescending(w => w.Item2.Length)) {
                    if (w.Item1.IsFolder) { Directory.SetCreationTimeUtc(w.Item2, w.Item1.CreatedUtc); Directory.SetLastWriteTimeUtc(w.Item2, w.Item1.ModifiedUtc); }
                    else { File.SetCreationTimeUtc(w.Item2, w.Item1.CreatedUtc); File.SetLastWriteTimeUtc(w.Item2, w.Item1.ModifiedUtc); }
                }
                return written.Count(w => !w.Item1.IsFolder);
            } catch { Directory.Delete(folder, true); throw; }
        }

        // file-extract, four forms (protocols.md §2.17): "archive" "folder" | "archive" "x.zip" | "archive" --folder F --path p [--path p…].
        public static int Extract(string[] args) {
            string credential = Program.ReadCredential();
            var positional = Program.Positional(args); string archive = positional[0], folder = Program.Option(args, "--folder");
            if (folder != null) {
                var paths = Program.Options(args, "--path");
                var found = new HashSet<string>();
                Func<ArchiveEntry, bool> select = e => paths.Count == 0 || paths.Any(p => { bool hit = e.Path == p || e.Path.StartsWith(p + "/"); if (hit) found.Add(p); return hit; });
                int n = ToFolder(archive, credential, folder, select, "restore");
                var missing = paths.Where(p => !found.Contains(p)).ToList();
                if (missing.Count > 0) { Directory.Delete(folder, true); throw new FileNotFoundException("Not in the archive: " + string.Join(", ", missing)); }
                Console.WriteLine(n + " file(s) extracted to " + folder);
                return 0;
            }
            string destination = positional[1];
            if (!destination.EndsWith(".zip", StringComparison.OrdinalIgnoreCase)) {
                Console.WriteLine(ToFolder(archive, credential, destination, e => true, "restore") + " file(s) extracted to " + destination);
                return 0;
            }
            if (File.Exists(destination)) throw new IOException("The destination already exists: " + destination);
            string temp = destination + ".tmp-" + Guid.NewGuid().ToString("N");
            try {
                using (var zip = new ZipArchive(new FileStream(temp, FileMode.CreateNew), ZipArchiveMode.Create, false, System.Text.Encoding.UTF8)) {
                    var list = Read(archive, credential, "restore", e => { var z = zip.CreateEntry(e.Path); z.LastWriteTime = e.ModifiedUtc.ToLocalTime(); return z.Open(); });
                    foreach (var e in list.Where(e => e.IsFolder)) zip.CreateEntry(e.Path + "/");
                }
                File.Move(temp, destination);
            } finally { if (File.Exists(temp)) File.Delete(temp); }
            Console.WriteLine("Archive extracted to " + destination);
            return 0;
        }

        // --password-stdin file-restore "x.dkf" --folder F.
        public static int Restore(string[] args) {
            string credential = Program.ReadCredential(), folder = Program.Required(args, "--folder");
            Console.WriteLine(ToFolder(Program.Positional(args)[0], credential, folder, e => true, "restore") + " file(s) restored to " + folder);
            return 0;
        }
    }
}
