using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Security.AccessControl;
using System.Security.Principal;
using System.Threading;
using System.Windows.Forms;

namespace DalviDex {
    internal enum BackupKind { Folder, File, CustomFiles, PhysicalDisk, AccountData }
    internal enum BackupTrigger { Schedule, Manual }

    /// <summary>
    /// The source of a plan as the editor chose it. Source is the first usable path (null stops the save);
    /// Root is the folder the whole selection lies in, the base for the size limit.
    /// </summary>
    internal sealed class BackupRequest {
        private readonly List<string> sources;
        public BackupRequest(BackupKind kind, string source, string destination, BackupTrigger trigger, bool cloud) : this(kind, new List<string> { source }, destination, trigger, cloud) { }
        public BackupRequest(BackupKind kind, List<string> sources, string destination, BackupTrigger trigger, bool cloud) { this.sources = (sources ?? new List<string>()).Where(p => !string.IsNullOrWhiteSpace(p)).ToList(); }
        /// <summary>A disk is addressed by its number as the device path \\.\PhysicalDriveN; an empty number (disk not connected) gives no source.</summary>
        public static BackupRequest ForPhysicalDisk(string disk, string destination, BackupTrigger trigger, bool cloud) { return new BackupRequest(BackupKind.PhysicalDisk, string.IsNullOrWhiteSpace(disk) ? null : @"\\.\PhysicalDrive" + disk.Trim(), destination, trigger, cloud); }
        /// <summary>A smart user backup covers the user's own profile folders.</summary>
        public static BackupRequest AccountData(string destination, BackupTrigger trigger) { return new BackupRequest(BackupKind.AccountData, Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), destination, trigger, false); }
        public string Source { get { return sources.Count == 0 ? null : sources[0]; } }
        /// <summary>One source is its own root; several share their deepest common folder (null when there is none).</summary>
        public string Root { get {
            if (sources.Count < 2) return Source;
            string root = Path.GetDirectoryName(sources[0]);
            while (root != null && !sources.All(p => BackupGuard.Within(p, root))) root = Path.GetDirectoryName(root);
            return root;
        } }
    }

    /// <summary>The machine's users folder (C:\Users) and single profiles in it.</summary>
    internal static class MachineUsersFolder {
        static string Users { get { return Path.GetDirectoryName(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile).TrimEnd('\\', '/')); } }
        static string Trim(string path) { return (path ?? "").Trim().TrimEnd('\\', '/'); }
        public static bool IsAll(string path) { return Users != null && Trim(path).Equals(Users.TrimEnd('\\', '/'), StringComparison.OrdinalIgnoreCase); }
        /// <summary>A profile folder directly under the users folder, or a bare user name that has one.</summary>
        public static bool IsProfile(string path) {
            string value = Trim(path); if (value.Length == 0 || Users == null) return false;
            if (value.IndexOfAny(new[] { '\\', '/', ':' }) < 0) return Directory.Exists(Path.Combine(Users, value));
            return string.Equals(Path.GetDirectoryName(value), Users.TrimEnd('\\', '/'), StringComparison.OrdinalIgnoreCase);
        }
    }

    /// <summary>Refuses a selected source that DalviDex must not back up: its own folders, the Windows folder, or a junction/link.</summary>
    internal static class BackupGuard {
        internal static bool Within(string path, string folder) { if (string.IsNullOrEmpty(folder)) return false; string p = path.TrimEnd('\\', '/') + Path.DirectorySeparatorChar, f = folder.TrimEnd('\\', '/') + Path.DirectorySeparatorChar; return p.StartsWith(f, StringComparison.OrdinalIgnoreCase); }
        public static void Check(string path, string context, bool interactive) {
            string full = Path.GetFullPath(path);
            string own = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "DalviDex");
            if (Within(full, AppDomain.CurrentDomain.BaseDirectory) || Within(full, own)) throw new InvalidOperationException(context + ": " + DialogDesign.T("DalviDex's own folders cannot be backed up.", "DalviDex'in kendi klasörleri yedeklenemez.") + "\n" + full);
            if (Within(full, Environment.GetFolderPath(Environment.SpecialFolder.Windows))) throw new InvalidOperationException(context + ": " + DialogDesign.T("The Windows folder cannot be selected. Use a disk image for Windows.", "Windows klasörü seçilemez. Windows için disk yedeği kullanın.") + "\n" + full);
            if ((File.Exists(full) || Directory.Exists(full)) && (File.GetAttributes(full) & FileAttributes.ReparsePoint) != 0) throw new InvalidOperationException(context + ": " + DialogDesign.T("A link or junction cannot be selected. Select the folder it points to.", "Bağlantı veya kavşak seçilemez. Gösterdiği klasörü seçin.") + "\n" + full);
        }
    }

    internal static class FallbackFileSplitter { public const long DefaultBytes = 536870912L; }

    /// <summary>
    /// A file plan holds at most 2 TB of source data (the size the smart backup dialog stops counting at);
    /// a disk source (\\.\PhysicalDriveN) has no limit.
    /// </summary>
    internal static class BackupFileLimits {
        internal sealed class Limit { public long Bytes; public string Message; }
        public const long FileSourceBytes = 2199023255552L;
        public static long MaximumBytesForSource(string source) { return (source ?? "").StartsWith(@"\\.\", StringComparison.Ordinal) ? long.MaxValue : FileSourceBytes; }
        public static bool Allows(string source, long estimate) { return estimate <= MaximumBytesForSource(source); }
        public static Limit ForSource(string source) { return new Limit { Bytes = MaximumBytesForSource(source), Message = DialogDesign.T("The selected source holds more than 2 TB. Split it into several plans with smaller folders.", "Seçilen kaynak 2 TB'tan büyük. Daha küçük klasörlerle birkaç plana bölün.") + "\n" + source }; }
    }

    /// <summary>
    /// Sums file sizes below a path with an explicit stack; links and junctions are followed only when asked.
    /// A missing path counts 0. EstimateCapped stops once the sum passes cap.
    /// </summary>
    internal static class BackupSizeEstimator {
        public static long Estimate(string path, bool followLinks) { return EstimateCapped(path, long.MaxValue, followLinks); }
        public static long EstimateCapped(string path, long cap, bool followLinks, CancellationToken token = default(CancellationToken)) {
            if (string.IsNullOrEmpty(path)) return 0;
            if (File.Exists(path)) return new FileInfo(path).Length;
            long size = 0; var pending = new Stack<string>(); if (Directory.Exists(path)) pending.Push(path);
            while (pending.Count > 0) {
                token.ThrowIfCancellationRequested(); string directory = pending.Pop();
                try {
                    foreach (string file in Directory.EnumerateFiles(directory)) { try { size += new FileInfo(file).Length; } catch (IOException) { } catch (UnauthorizedAccessException) { } if (size > cap) return size; }
                    foreach (string child in Directory.EnumerateDirectories(directory)) if (followLinks || (File.GetAttributes(child) & FileAttributes.ReparsePoint) == 0) pending.Push(child);
                } catch (IOException) { } catch (UnauthorizedAccessException) { }
            }
            return size;
        }
    }

    /// <summary>Backups and their sources stay on fixed or removable local disks; a network or optical path is refused with a message.</summary>
    internal static class LocalBackupPath {
        public static bool Allows(string folder, string label = null) {
            string what = label ?? DialogDesign.T("backup source", "yedek kaynağı");
            if (!string.IsNullOrEmpty(folder) && folder.StartsWith(@"\\.\", StringComparison.Ordinal)) return true;
            try {
                if (!string.IsNullOrWhiteSpace(folder) && Path.IsPathRooted(folder) && !folder.StartsWith(@"\\", StringComparison.Ordinal)) {
                    DriveType type = new DriveInfo(Path.GetPathRoot(Path.GetFullPath(folder))).DriveType;
                    if (type == DriveType.Fixed || type == DriveType.Removable) return true;
                }
            } catch (ArgumentException) { } catch (IOException) { }
            MessageBox.Show(DialogDesign.T("The " + what + " must be on a fixed or removable local disk, not a network or optical drive:", "Şu " + what + " sabit veya çıkarılabilir yerel diskte olmalı; ağ veya optik sürücü olamaz:") + "\n" + folder, "DalviDex", MessageBoxButtons.OK, MessageBoxIcon.Warning);
            return false;
        }
    }

    /// <summary>
    /// Gives a backup folder a protected ACL: no inheritance, full control only for SYSTEM, Administrators and the
    /// current user.
    /// </summary>
    internal static class WindowsSafeLocation {
        public static void Secure(string path) {
            var acl = new DirectorySecurity(); acl.SetAccessRuleProtection(true, false); var inherit = InheritanceFlags.ContainerInherit | InheritanceFlags.ObjectInherit;
            foreach (string sid in new[] { "S-1-5-18", "S-1-5-32-544", WindowsIdentity.GetCurrent().User.Value }) acl.AddAccessRule(new FileSystemAccessRule(new SecurityIdentifier(sid), FileSystemRights.FullControl, inherit, PropagationFlags.None, AccessControlType.Allow));
            Directory.SetAccessControl(path, acl);
        }
    }

    /// <summary>SQL Server data and log files, and the Firebird metadata JSON kept next to a database.</summary>
    internal static class SqlActiveBackup {
        public static bool Supports(string extension) { return new[] { ".mdf", ".ndf", ".ldf" }.Contains(extension ?? "", StringComparer.OrdinalIgnoreCase); }
        public static string FindCompanionJson(string path) { string json = Path.ChangeExtension(path, ".json"); return !string.Equals(json, path, StringComparison.OrdinalIgnoreCase) && File.Exists(json) ? json : ""; }
    }
}
