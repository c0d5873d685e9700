// Stand-in for DalviDexEngine.exe (the real archive engine is not in the sources): disk archive commands
// (create, backup-system, pack, verify, inspect, restore, restore-system, export; protocols.md §2.2–§2.10).
using System;
using System.IO;
using System.IO.Compression;
using System.Linq;

namespace DalviDexEngine {
    static class DiskCommands {
        static CompressionLevel Level(string[] args) { return Program.Option(args, "--compression") == "fast" ? CompressionLevel.Fastest : CompressionLevel.Optimal; }
        static DiskImageInfo Info(string kind, string[] args, long size) {
            return new DiskImageInfo { Kind = kind, Size = size, Mode = Program.Option(args, "--mode") ?? "smart", Compression = Program.Option(args, "--compression") ?? "balanced", Created = DateTime.UtcNow.ToString("o") };
        }
        static void Write(string[] args, string credential, DiskImageInfo info, string image, long offset, string label) {
            string output = Program.Required(args, "--out");
            using (var source = File.OpenRead(image)) {
                source.Position = offset;
                var p = new Progress("backup", image, info.Size, label);
                DiskArchive.Write(output, credential, info, source, Level(args), Program.SplitBytes, p.Add);
            }
            Console.WriteLine("Archive written: " + output);
        }

        // [--split-bytes N] --password-stdin create --take-offline --disk n [--expected-id "id"] --out x.dk2 --mode m --compression c;
        // stdin "DISK n", then the credential.
        public static int Create(string[] args) {
            int n = Devices.Number(args, "--disk");
            Program.Confirm(Program.ReadLine(), "DISK " + n);
            string credential = Program.ReadCredential();
            Disk d = Devices.Get(n);
            string expected = Program.Option(args, "--expected-id");
            if (!string.IsNullOrEmpty(expected) && expected != d.UniqueId) throw new InvalidOperationException("Disk " + n + " is not the expected disk (" + expected + ").");
            bool wasOffline = d.IsOffline;
            if (Program.Flag(args, "--take-offline")) d.SetOffline(true);
            try {
                var info = Info("disk", args, d.Size); info.Disk = n; info.Volumes = d.Volumes;
                Write(args, credential, info, d.Image, 0, "Backing up disk " + n);
            } finally { d.SetOffline(wasOffline); }
            return 0;
        }

        // [--split-bytes N] --password-stdin backup-system --drive C: --out x.dk2 --mode m --compression c; stdin credential.
        public static int BackupSystem(string[] args) {
            string credential = Program.ReadCredential(), drive = Program.Required(args, "--drive");
            var v = Devices.Volume(drive);
            Console.WriteLine("Creating a snapshot of " + drive);
            var info = Info("vss-system-volume", args, v.Item2.Size); info.Disk = v.Item1.Number; info.Drive = v.Item2.Drive;
            Write(args, credential, info, v.Item1.Image, v.Item2.Offset, "Backing up " + drive);
            return 0;
        }

        // [--split-bytes N] --password-stdin pack "src.img" --out x.dk2 --mode m --compression c; stdin credential.
        public static int Pack(string[] args) {
            string credential = Program.ReadCredential(), source = Program.Positional(args)[0];
            Write(args, credential, Info("image", args, new FileInfo(source).Length), source, 0, "Packing");
            return 0;
        }

        static string Archive(string[] args) { return Program.Positional(args)[0]; }

        // --password-stdin verify "x.dk2"; stdin credential.
        public static int Verify(string[] args) {
            string credential = Program.ReadCredential(), archive = Archive(args);
            var info = DiskArchive.ReadInfo(archive, credential);
            var p = new Progress("archive-verify", archive, info.Size);
            DiskArchive.Read(archive, credential, null, p.Add);
            Console.WriteLine("Archive verified: " + Path.GetFileName(archive) + ", " + info.Size + " bytes (" + info.Kind + "). Every authentication tag is valid.");
            return 0;
        }

        // --password-stdin inspect "x.dk2"; stdin credential; stdout the archive's metadata object.
        public static int Inspect(string[] args) {
            Console.WriteLine(DiskArchive.ReadInfo(Archive(args), Program.ReadCredential()).Json());
            return 0;
        }

        // Reads the archive once to authenticate it all, then writes it to image[offset, offset+room), zeroing the rest.
        static DiskImageInfo WriteBack(string archive, string credential, string image, long offset, long room, Func<DiskImageInfo, string> refuse, Action begin = null) {
            var info = DiskArchive.ReadInfo(archive, credential);
            string why = refuse(info); if (why != null) throw new InvalidOperationException(why);
            if (info.Size > room) throw new InvalidOperationException("The target is smaller than the archived image (" + info.Size + " bytes).");
            DiskArchive.Read(archive, credential, null, new Progress("verify", archive, info.Size, "Verifying").Add);
            begin?.Invoke();
            using (var to = new FileStream(image, FileMode.Open, FileAccess.Write)) {
                to.Position = offset;
                var p = new Progress("restore", archive, room, "Restoring");
                DiskArchive.Read(archive, credential, to, p.Add);
                Devices.Zero(to, room - info.Size, p);
            }
            return info;
        }

        // --desktop-confirm --password-stdin restore "x.dk2" --disk n; stdin credential, then "SIL DISK n". The target stays offline.
        public static int Restore(string[] args) {
            int n = Devices.Number(args, "--disk");
            string credential = Program.ReadCredential();
            Program.Confirm(Program.ReadLine(), "SIL DISK " + n);
            Disk d = Devices.Get(n);
            Devices.NotSystem(d);
            var info = WriteBack(Archive(args), credential, d.Image, 0, d.Size, i => null, () => d.SetOffline(true));
            d.Volumes = info.Kind == "disk" ? info.Volumes.Select(v => new VolumeInfo { Drive = "", Offset = v.Offset, Size = v.Size }).ToList() : new System.Collections.Generic.List<VolumeInfo>();
            d.Save();
            Console.WriteLine("Disk " + n + " was restored. The target remains offline.");
            return 0;
        }

        // --desktop-confirm --password-stdin restore-system "x.dk2" --drive X:; stdin credential, then "ERASE VOLUME X:".
        public static int RestoreSystem(string[] args) {
            string drive = Program.Required(args, "--drive"), credential = Program.ReadCredential();
            Program.Confirm(Program.ReadLine(), "ERASE VOLUME " + drive.ToUpperInvariant());
            var v = Devices.Volume(drive);
            if (v.Item1.IsOffline) throw new InvalidOperationException("The disk of " + drive + " is offline.");
            WriteBack(Archive(args), credential, v.Item1.Image, v.Item2.Offset, v.Item2.Size, i => string.Equals(i.Kind, "vss-system-volume", StringComparison.OrdinalIgnoreCase) ? null : "The archive is not a system volume backup.");
            Console.WriteLine("Volume " + drive + " was restored.");
            return 0;
        }

        // --password-stdin export "x.dk2" --out y.img; stdin credential; stdout the image path.
        public static int Export(string[] args) {
            string credential = Program.ReadCredential(), archive = Archive(args), output = Program.Required(args, "--out");
            if (File.Exists(output)) throw new IOException("The output already exists: " + output);
            string temp = output + ".tmp-" + Guid.NewGuid().ToString("N");
            try {
                var info = DiskArchive.ReadInfo(archive, credential);
                using (var to = new FileStream(temp, FileMode.CreateNew)) info = DiskArchive.Read(archive, credential, to, new Progress("decrypt-write", output, info.Size).Add);
                new Progress("output-verify", output, 1);
                if (Storage.Hex(Devices.Hash(temp, 0, info.Size)) != info.Sha256) throw new IOException("The written image does not match the archive.");
                File.Move(temp, output);
            } finally { if (File.Exists(temp)) File.Delete(temp); }
            Console.WriteLine(output);
            return 0;
        }
    }
}
