// Stand-in for DalviDexEngine.exe (the real archive engine is not in the sources): physical disks and volumes.
//
// DEVICES: the folder named by the environment variable DALVIDEX_STANDIN_DISKS holds, per physical disk N:
//   disk<N>.img   the disk's bytes (its length is the disk's Size)
//   disk<N>.json  {"Number":N, "FriendlyName":"…", "SerialNumber":"…", "UniqueId":"…", "MediaType":"HDD"|"SSD"|null,
//                  "BusType":"SATA"|"NVMe"|"USB"|…|null, "IsBoot":false, "IsSystem":false, "IsOffline":false,
//                  "Volumes":[{"Drive":"C:", "Offset":<byte offset in the image>, "Size":<bytes>}, …]}
// `list` reports every disk<N>.json (without Volumes, with Size); a volume is a byte range of its disk's image, named by
// its drive letter for volume-info, backup-system and restore-system. Taking a disk offline or back online sets IsOffline
// in its disk<N>.json; writing a disk replaces its Volumes with the layout written.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Web.Script.Serialization;

namespace DalviDexEngine {
    public sealed class Disk {
        public int Number; public string FriendlyName, SerialNumber, UniqueId, MediaType, BusType;
        public bool IsBoot, IsSystem, IsOffline;
        public List<VolumeInfo> Volumes = new List<VolumeInfo>();
        internal string Image => Path.Combine(Devices.Folder, "disk" + Number + ".img");
        internal long Size => new FileInfo(Image).Length;
        internal void Save() { File.WriteAllText(Path.Combine(Devices.Folder, "disk" + Number + ".json"), new JavaScriptSerializer().Serialize(this)); }
        internal void SetOffline(bool offline) { IsOffline = offline; Save(); }
    }

    static class Devices {
        internal static string Folder => Environment.GetEnvironmentVariable("DALVIDEX_STANDIN_DISKS") is string f && Directory.Exists(f) ? f : throw new InvalidOperationException("No disks: DALVIDEX_STANDIN_DISKS does not name a folder.");
        internal static List<Disk> All() {
            return Directory.GetFiles(Folder, "disk*.json").Select(f => new JavaScriptSerializer().Deserialize<Disk>(File.ReadAllText(f))).OrderBy(d => d.Number).ToList();
        }
        internal static Disk Get(int number) { return All().FirstOrDefault(d => d.Number == number) ?? throw new InvalidOperationException("Disk " + number + " was not found."); }
        internal static Tuple<Disk, VolumeInfo> Volume(string drive) {
            foreach (var d in All()) foreach (var v in d.Volumes) if (string.Equals(v.Drive, drive.TrimEnd('\\'), StringComparison.OrdinalIgnoreCase)) return Tuple.Create(d, v);
            throw new InvalidOperationException("Volume " + drive + " was not found.");
        }
        internal static int Number(string[] args, string name) { return int.Parse(Program.Required(args, name)); }

        public static int List(string[] args) {
            Console.WriteLine(Progress.Json(All().Select(d => new Dictionary<string, object> {
                { "Number", d.Number }, { "FriendlyName", d.FriendlyName }, { "SerialNumber", d.SerialNumber }, { "UniqueId", d.UniqueId }, { "Size", d.Size },
                { "MediaType", d.MediaType }, { "BusType", d.BusType }, { "IsBoot", d.IsBoot }, { "IsSystem", d.IsSystem }, { "IsOffline", d.IsOffline } }).ToList()));
            return 0;
        }
        public static int VolumeInfo(string[] args) {
            var v = Volume(Program.Required(args, "--drive"));
            Console.WriteLine(Progress.Json(new Dictionary<string, object> { { "disk_number", v.Item1.Number }, { "size", v.Item2.Size } }));
            return 0;
        }

        // Copies count bytes from one image range to another, reporting progress; returns the SHA-256 of what was copied.
        internal static byte[] Copy(Stream from, Stream to, long count, Progress progress) {
            byte[] buffer = new byte[1 << 20];
            using (var sha = SHA256.Create()) {
                for (long left = count; left > 0;) {
                    int n = from.Read(buffer, 0, (int)Math.Min(buffer.Length, left)); if (n == 0) throw new IOException("The source ended early.");
                    to.Write(buffer, 0, n); sha.TransformBlock(buffer, 0, n, null, 0); left -= n; progress?.Add(n);
                }
                sha.TransformFinalBlock(buffer, 0, 0); return sha.Hash;
            }
        }
        internal static byte[] Hash(string image, long offset, long count) {
            using (var s = File.OpenRead(image)) { s.Position = offset; return Copy(s, Stream.Null, count, null); }
        }
        internal static void Zero(Stream to, long count, Progress progress) { Copy(new ZeroStream(), to, count, progress); }
        sealed class ZeroStream : MemoryStream { public override int Read(byte[] b, int o, int c) { Array.Clear(b, o, c); return c; } }

        internal static void NotSystem(Disk d) { if (d.IsSystem || d.IsBoot) throw new InvalidOperationException("Disk " + d.Number + " is the system disk."); }

        // clone --take-offline --source a --target b [--verify]; stdin "KOPYALA DISK a HEDEF b".
        public static int Clone(string[] args) {
            int a = Number(args, "--source"), b = Number(args, "--target");
            Program.Confirm(Program.ReadLine(), "KOPYALA DISK " + a + " HEDEF " + b);
            if (a == b) throw new InvalidOperationException("Source and target are the same disk.");
            Disk source = Get(a), target = Get(b); NotSystem(source); NotSystem(target);
            long used = source.Volumes.Count == 0 ? source.Size : source.Volumes.Max(v => v.Offset + v.Size), count = Math.Min(source.Size, target.Size);
            if (used > target.Size) throw new InvalidOperationException("The target is smaller than the partitions of the source.");
            bool wasOffline = source.IsOffline;
            source.SetOffline(true); target.SetOffline(true);
            try {
                byte[] hash;
                using (var from = File.OpenRead(source.Image)) using (var to = new FileStream(target.Image, FileMode.Open, FileAccess.Write)) {
                    var p = new Progress("disk-read", "Disk " + a, target.Size, "Cloning");
                    hash = Copy(from, to, count, p); Zero(to, target.Size - count, p);
                }
                target.Volumes = source.Volumes.Select(v => new VolumeInfo { Drive = "", Offset = v.Offset, Size = v.Size }).ToList(); target.Save();
                if (Program.Flag(args, "--verify")) {
                    new Progress("compare", "Disk " + b, 1);
                    if (!Records.Same(hash, Hash(target.Image, 0, count))) throw new IOException("Verification failed: the target differs from the source.");
                }
            } finally { source.SetOffline(wasOffline); }
            Console.WriteLine("Disk " + a + " was cloned to disk " + b + ". The target remains offline.");
            return 0;
        }

        // smart-migrate --source a --target b [--verify]; stdin "MIGRATE DISK a TARGET b". Source stays online and unchanged;
        // the target is erased and gets each source volume in turn from 1 MiB on.
        public static int SmartMigrate(string[] args) {
            int a = Number(args, "--source"), b = Number(args, "--target");
            Program.Confirm(Program.ReadLine(), "MIGRATE DISK " + a + " TARGET " + b);
            if (a == b) throw new InvalidOperationException("Source and target are the same disk.");
            Disk source = Get(a), target = Get(b); NotSystem(source); NotSystem(target);
            if (source.Volumes.Count == 0) throw new InvalidOperationException("Disk " + a + " has no data volumes.");
            var layout = new List<VolumeInfo>(); long at = 1 << 20;
            foreach (var v in source.Volumes) { layout.Add(new VolumeInfo { Drive = "", Offset = at, Size = v.Size }); at += v.Size; }
            if (at > target.Size) throw new InvalidOperationException("The source volumes do not fit on the target.");
            var p = new Progress("disk-plan", "Disk " + a, target.Size, "Migrating");
            using (var from = File.OpenRead(source.Image)) using (var to = new FileStream(target.Image, FileMode.Open, FileAccess.Write)) {
                Zero(to, 1 << 20, p);
                foreach (var v in source.Volumes) { from.Position = v.Offset; Copy(from, to, v.Size, p); }
                Zero(to, target.Size - at, p);
            }
            target.Volumes = layout; target.Save();
            if (Program.Flag(args, "--verify")) {
                new Progress("compare", "Disk " + b, 1);
                for (int i = 0; i < layout.Count; i++)
                    if (!Records.Same(Hash(source.Image, source.Volumes[i].Offset, source.Volumes[i].Size), Hash(target.Image, layout[i].Offset, layout[i].Size))) throw new IOException("Verification failed for volume " + (i + 1) + ".");
            }
            Console.WriteLine(layout.Count + " volume(s) were migrated from disk " + a + " to disk " + b + ".");
            return 0;
        }

        // wipe --take-offline --disk n --passes p --method zero; stdin "SIL DISK n".
        public static int Wipe(string[] args) {
            int n = Number(args, "--disk"), passes = int.Parse(Program.Required(args, "--passes"));
            Program.Confirm(Program.ReadLine(), "SIL DISK " + n);
            if (Program.Option(args, "--method") != "zero") throw new InvalidOperationException("Only --method zero is supported.");
            if (passes < 1 || passes > 7) throw new InvalidOperationException("--passes must be 1 to 7.");
            Disk d = Get(n); NotSystem(d);
            if (d.MediaType == "SSD") throw new InvalidOperationException("Overwriting does not erase an SSD reliably.");
            bool wasOffline = d.IsOffline; d.SetOffline(true);
            try {
                var p = new Progress("disk-plan", "Disk " + n, d.Size * passes, "Wiping");
                using (var to = new FileStream(d.Image, FileMode.Open, FileAccess.Write))
                    for (int i = 0; i < passes; i++) { to.Position = 0; Zero(to, d.Size, p); to.Flush(true); }
                d.Volumes.Clear(); d.Save();
            } finally { d.SetOffline(wasOffline); }
            Console.WriteLine("Disk " + n + " was overwritten with zeros " + passes + " time(s).");
            return 0;
        }
    }
}
