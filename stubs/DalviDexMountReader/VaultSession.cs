// Stand-in for DalviDexMountReader.exe (not in the sources): a writable vault (.dkv) session over the engine stand-in's
// DalviDexEngine.Vault (the tree is held in memory while mounted; flush and close write it back encrypted with Save).
// Also serves a file archive (.dkf) read-only when DalviDexMount hands one to mount-session.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using DalviDexEngine;

namespace DalviDexMountReader {
    sealed class VaultSession : Session {
        readonly Vault vault; readonly bool writable; readonly DateTime opened = DateTime.UtcNow; bool dirty;

        public long Used => vault.Used;
        VaultSession(Vault vault, bool writable) { this.vault = vault; this.writable = writable; Size = vault.Capacity; }
        /// <summary>vault-create: the container must not exist yet; Vault.Create writes it at once, empty.</summary>
        public static VaultSession Create(string path, string credential, long capacity) { return new VaultSession(Vault.Create(path, credential, capacity), true); }
        public static VaultSession Open(string path, string credential, bool writable) { return new VaultSession(Vault.Open(path, credential), writable); }

        /// <summary>"\dir\file" is the vault's "dir/file"; the root "\" is "" (not stored as an item).</summary>
        static string Key(string p) { return p.Trim('\\').Replace('\\', '/'); }
        static string Parent(string key) { int cut = key.LastIndexOf('/'); return cut < 0 ? "" : key.Substring(0, cut); }
        VaultItem Find(string key) {
            if (key == "") return null; VaultItem item;
            if (vault.Items.TryGetValue(key, out item)) return item;
            string parent = Parent(key); if (parent != "" && vault.Items.TryGetValue(parent, out item) && !item.IsFolder) throw new ReaderError("NotADirectoryError");
            return null;
        }
        VaultItem Need(string key) { var item = Find(key); if (item == null) throw new ReaderError(key == "" ? "PermissionError" : "FileNotFoundError"); return item; }
        VaultItem File(string key) { var item = Need(key); if (item.IsFolder) throw new ReaderError("IsADirectoryError"); return item; }
        void Folder(string key) { if (key != "" && !Need(key).IsFolder) throw new ReaderError("NotADirectoryError"); }
        void Room(long growth) { if (growth > 0 && vault.Used + growth > vault.Capacity) throw new ReaderError("OSError", "DALVIDEX_VAULT_FULL"); }
        Dictionary<string, object> Entry(string key) {
            if (key == "") return Entry("", FileAttributes.Directory, 0, opened, opened, opened);
            var i = Need(key); return Entry(i.Name, i.Attributes, i.Size, i.CreatedUtc, i.ModifiedUtc, i.AccessedUtc);
        }

        public override object Stat(string p) { return Entry(Key(p)); }
        public override List<object> List(string p) { string key = Key(p); Folder(key); return vault.Children(key).Select(i => (object)Entry(i.Path)).ToList(); }
        public override byte[] Read(string p, long offset, int size) {
            var item = File(Key(p)); int count = (int)Math.Max(0, Math.Min(size, item.Data.Length - offset));
            var bytes = new byte[count]; if (count > 0) { item.Data.Position = offset; item.Data.Read(bytes, 0, count); }
            return bytes;
        }

        public override object Change(string op, string p, Dictionary<string, object> r) {
            if (!writable) throw new ReaderError("PermissionError");
            if (op == "space") return new Dictionary<string, object> { { "total", vault.Capacity }, { "free", Math.Max(0, vault.Capacity - vault.Used) } };
            if (op == "flush") { Commit(); return null; }
            string key = Key(p); DateTime now = DateTime.UtcNow; object result = null;
            if (key == "") { if (op == "attributes" || op == "times") return null; throw new ReaderError("PermissionError"); }
            VaultItem item = Find(key);
            switch (op) {
                case "create": {
                    bool folder = Convert.ToBoolean(r["folder"]); var mode = (FileMode)Convert.ToInt32(r["mode"]);
                    if (item != null) {
                        if (mode == FileMode.CreateNew) throw new ReaderError("FileExistsError");
                        if (item.IsFolder != folder) throw new ReaderError(item.IsFolder ? "IsADirectoryError" : "FileExistsError");
                        if (!folder && (mode == FileMode.Create || mode == FileMode.Truncate)) {
                            if ((item.Attributes & FileAttributes.ReadOnly) != 0) throw new ReaderError("PermissionError");
                            item.Data.SetLength(0); item.ModifiedUtc = now;
                        }
                    } else {
                        if (mode == FileMode.Open || mode == FileMode.Truncate) throw new ReaderError("FileNotFoundError");
                        Folder(Parent(key));
                        item = vault.Items[key] = new VaultItem { Path = key, IsFolder = folder, Data = folder ? null : new MemoryStream(), Attributes = folder ? FileAttributes.Directory : FileAttributes.Archive, CreatedUtc = now, ModifiedUtc = now, AccessedUtc = now };
                    }
                    result = Entry(key); break;
                }
                case "write": {
                    item = File(key); if ((item.Attributes & FileAttributes.ReadOnly) != 0) throw new ReaderError("PermissionError");
                    byte[] data = Convert.FromBase64String(Convert.ToString(r["data"]));
                    long offset = Convert.ToBoolean(r["append"]) ? item.Data.Length : Convert.ToInt64(r["offset"]);
                    if (offset < 0) throw new ReaderError("ValueError");
                    Room(offset + data.Length - item.Data.Length);
                    item.Data.Position = offset; item.Data.Write(data, 0, data.Length); item.ModifiedUtc = now; item.Attributes |= FileAttributes.Archive;
                    result = data.Length; break;
                }
                case "truncate": {
                    item = File(key); long length = Convert.ToInt64(r["length"]); if (length < 0) throw new ReaderError("ValueError");
                    Room(length - item.Data.Length); item.Data.SetLength(length); item.ModifiedUtc = now; break;
                }
                case "delete-check": case "delete": {
                    item = Need(key);
                    if (op == "delete-check" && Convert.ToBoolean(r["folder"]) != item.IsFolder) throw new ReaderError(item.IsFolder ? "IsADirectoryError" : "NotADirectoryError");
                    if ((item.Attributes & FileAttributes.ReadOnly) != 0) throw new ReaderError("PermissionError");
                    if (item.IsFolder && vault.Children(key).Any()) throw new ReaderError("OSError", "DALVIDEX_DIRECTORY_NOT_EMPTY");
                    if (op == "delete") vault.Items.Remove(key);
                    break;
                }
                case "move": {
                    item = Need(key); string target = Key(Canonical(Convert.ToString(r["target"])));
                    if (target == "" || target.StartsWith(key + "/", StringComparison.OrdinalIgnoreCase)) throw new ReaderError("ValueError");
                    Folder(Parent(target)); var existing = Find(target);
                    if (existing != null && existing != item) {
                        if (!Convert.ToBoolean(r["replace"])) throw new ReaderError("FileExistsError");
                        if (existing.IsFolder || (existing.Attributes & FileAttributes.ReadOnly) != 0) throw new ReaderError("PermissionError");
                        vault.Items.Remove(target);
                    }
                    vault.Move(item.Path, target); break;
                }
                case "attributes": {
                    item = Need(key); var value = (FileAttributes)Convert.ToInt32(r["value"]);
                    if (value != 0) item.Attributes = item.IsFolder ? (value & ~FileAttributes.Normal) | FileAttributes.Directory : value & ~FileAttributes.Directory;
                    break;
                }
                case "times": {
                    item = Need(key); DateTime t;
                    if (When(r, "created", out t)) item.CreatedUtc = t; if (When(r, "accessed", out t)) item.AccessedUtc = t; if (When(r, "modified", out t)) item.ModifiedUtc = t;
                    break;
                }
                default: throw new ReaderError("ValueError", "Unknown request " + op);
            }
            dirty = true; return result;
        }
        static bool When(Dictionary<string, object> r, string key, out DateTime value) {
            value = default(DateTime); object raw; if (!r.TryGetValue(key, out raw) || raw == null) return false;
            value = DateTime.Parse(Convert.ToString(raw), null, System.Globalization.DateTimeStyles.RoundtripKind).ToUniversalTime(); return true;
        }

        /// <summary>Writes the tree back to the .dkv (Vault.Save replaces it atomically) when something changed.</summary>
        void Commit() { if (dirty) { vault.Save(); dirty = false; } }
        public override void Close() { if (writable) Commit(); }
    }
}
