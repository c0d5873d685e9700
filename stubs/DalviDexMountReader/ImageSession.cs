// Stand-in for DalviDexMountReader.exe (not in the sources): a read-only mount-session over a disk archive (.dk2 or its
// split index). The engine stand-in's DiskArchive authenticates the archive and decrypts the image to a temporary file;
// the DiscUtils packages find its partitions (MBR/GPT) and read NTFS and FAT volumes. Every other volume (exFAT,
// BitLocker, unknown) is named in the header's "unsupported" list. One readable volume is served as the drive's root,
// several as one folder each ("Partition N"). A file archive (.dkf) is served read-only like a vault.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using DiscUtils;
using DalviDexEngine;

namespace DalviDexMountReader {
    sealed class ImageSession : Session {
        readonly FileStream image; readonly List<KeyValuePair<string, DiscFileSystem>> volumes = new List<KeyValuePair<string, DiscFileSystem>>();
        readonly DateTime created;

        static ImageSession() { DiscUtils.Setup.SetupHelper.RegisterAssembly(typeof(DiscUtils.Ntfs.NtfsFileSystem).Assembly); DiscUtils.Setup.SetupHelper.RegisterAssembly(typeof(DiscUtils.Fat.FatFileSystem).Assembly); }

        /// <summary>mount-session: a file archive opens as a read-only vault, anything else as a disk archive.</summary>
        public static Session Open(string archive, string credential) {
            byte[] magic = new byte[8]; using (var s = Storage.OpenRead(archive)) s.Read(magic, 0, 8);
            if (Encoding.ASCII.GetString(magic) == FileArchive.Magic) { var files = VaultSession.Open(archive, credential, false); files.Size = files.Used; return files; }
            return new ImageSession(archive, credential);
        }

        ImageSession(string archive, string credential) {
            image = new FileStream(Path.GetTempFileName(), FileMode.Create, FileAccess.ReadWrite, FileShare.None, 1 << 16, FileOptions.DeleteOnClose);
            try {
                var info = DiskArchive.Read(archive, credential, image, null);
                Size = info.Size; created = File.GetLastWriteTimeUtc(Storage.Resolve(archive));
                var disk = new DiscUtils.Raw.Disk(image, DiscUtils.Streams.Ownership.None);
                // A disk without a partition table the stand-in can read is taken as one volume.
                var logical = new VolumeManager(disk).GetLogicalVolumes();
                var streams = logical.Length > 0 ? logical.Select(v => (Stream)v.Open()).ToList() : new List<Stream> { image };
                for (int i = 0; i < streams.Count; i++) {
                    string name = "Partition " + (i + 1); var found = FileSystemManager.DetectFileSystems(streams[i]);
                    if (found.Count > 0) { try { volumes.Add(new KeyValuePair<string, DiscFileSystem>(name, found[0].Open(streams[i]))); continue; } catch (Exception) { } }
                    Unsupported.Add(name + " (" + Kind(streams[i]) + ")");
                }
            } catch { image.Dispose(); throw; }
        }
        /// <summary>What a volume the stand-in cannot read holds, from its boot sector's file-system id.</summary>
        static string Kind(Stream volume) {
            byte[] boot = new byte[16]; volume.Position = 0; volume.Read(boot, 0, boot.Length);
            string id = Encoding.ASCII.GetString(boot, 3, 8);
            return id == "EXFAT   " ? "exFAT" : id == "-FVE-FS-" ? "BitLocker" : id == "NTFS    " ? "damaged NTFS" : id.StartsWith("ReFS") ? "ReFS" : "unknown file system";
        }

        /// <summary>The volume and its own path ("" = its root) for a drive path; a null volume is the list of partition folders.</summary>
        DiscFileSystem Locate(string p, out string inner) {
            inner = p.Trim('\\');
            if (volumes.Count == 1) return volumes[0].Value;
            if (inner == "") return null;
            string[] parts = inner.Split(new[] { '\\' }, 2);
            var hit = volumes.FirstOrDefault(v => string.Equals(v.Key, parts[0], StringComparison.OrdinalIgnoreCase));
            if (hit.Value == null) throw new ReaderError("FileNotFoundError");
            inner = parts.Length > 1 ? parts[1] : ""; return hit.Value;
        }
        Dictionary<string, object> Folder(string name) { return Entry(name, FileAttributes.Directory, 0, created, created, created); }
        static Dictionary<string, object> Entry(DiscFileSystem fs, string path) {
            var i = fs.GetFileSystemInfo(path); if (!i.Exists) throw new ReaderError("FileNotFoundError");
            return Entry(i.Name, i.Attributes, (i.Attributes & FileAttributes.Directory) != 0 ? 0 : fs.GetFileLength(path), i.CreationTimeUtc, i.LastWriteTimeUtc, i.LastAccessTimeUtc);
        }

        public override object Stat(string p) {
            string inner; var fs = Locate(p, out inner);
            if (fs == null || inner == "") return Folder(fs == null || volumes.Count == 1 ? "" : p.Substring(1));
            return Entry(fs, inner);
        }
        public override List<object> List(string p) {
            string inner; var fs = Locate(p, out inner);
            if (fs == null) return volumes.Select(v => (object)Folder(v.Key)).ToList();
            if (!fs.DirectoryExists(inner)) throw new ReaderError(fs.FileExists(inner) ? "NotADirectoryError" : "FileNotFoundError");
            // Directories and files (GetFileSystemEntries would also name a FAT volume label).
            return fs.GetDirectories(inner).Concat(fs.GetFiles(inner)).Select(e => (object)Entry(fs, e)).ToList();
        }
        public override byte[] Read(string p, long offset, int size) {
            string inner; var fs = Locate(p, out inner);
            if (fs == null || fs.DirectoryExists(inner)) throw new ReaderError("IsADirectoryError");
            using (var s = fs.OpenFile(inner, FileMode.Open, FileAccess.Read)) {
                byte[] buffer = new byte[(int)Math.Max(0, Math.Min(size, s.Length - offset))]; int done = 0;
                if (buffer.Length > 0) { s.Position = offset; for (int n; done < buffer.Length && (n = s.Read(buffer, done, buffer.Length - done)) > 0;) done += n; }
                if (done < buffer.Length) Array.Resize(ref buffer, done);
                return buffer;
            }
        }
        public override void Close() { foreach (var v in volumes) v.Value.Dispose(); image.Dispose(); }
    }
}
