/*
 * Runs maintenance features against real temporary folders and archives packed by
 * DalviDexEngine.exe: archive checks, search and comparison in ReliabilityData, delayed folder
 * deletion, PcCleanup's scan and quarantine move, reboot protection policy checks, and two
 * MainForm flows reached through reflection. Each test instance works in its own folder under the
 * temp path. Backup records every archive it makes so Dispose can delete the matching
 * ReliabilityData record, and Dispose removes only the quarantine batches whose manifest mentions
 * this folder. Form tests go through OnForm, which shows a MainForm, waits until its busy flag
 * clears, runs the action, and passes every other visible window to an answer callback from a
 * timer.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading;
using System.Windows.Forms;
using DalviDex;
using Xunit;
using static DalviDex.Tests.FormTesting;

namespace DalviDex.Tests
{
    // Backup checks, PC cleanup and restart protection, with the engine stand-in beside DalviDex.exe.
    public class MaintenanceTests : IDisposable
    {
        /// <summary>
        /// A GUID in "N" form gives each test instance its own folder under the temp path. Dispose
        /// recognises this run's quarantine batches by this path appearing in their manifests.
        /// </summary>
        readonly string work = Path.Combine(Path.GetTempPath(), "dalvidex-maint-" + Guid.NewGuid().ToString("N"));
        readonly List<string> archives = new List<string>();

        /// <summary>
        /// xUnit builds a new instance for every test, so each test starts with an empty work
        /// folder.
        /// </summary>
        public MaintenanceTests() { Directory.CreateDirectory(work); }
        public void Dispose()
        {
            // Each archive's record file is found by ReliabilityData.Id of the archive path under
            // ReliabilityData.Root, so records written by ValidateFile do not outlive the test.
            foreach (string archive in archives) File.Delete(Path.Combine(ReliabilityData.Root, ReliabilityData.Id(archive) + ".json"));
            // A batch is removed only if its manifest.tsv mentions this work folder, which leaves
            // quarantine batches from other runs in place.
            if (Directory.Exists(PcCleanup.QuarantineRoot))
                foreach (string batch in Directory.GetDirectories(PcCleanup.QuarantineRoot))
                    if (File.Exists(Path.Combine(batch, "manifest.tsv")) && File.ReadAllText(Path.Combine(batch, "manifest.tsv")).Contains(work)) Directory.Delete(batch, true);
            RestoreSourceKeyProtection.Release();
            // The work folder goes last, after the records and batches that point into it.
            Directory.Delete(work, true);
        }

        /// <summary>
        /// Names may hold a subfolder ("sub/b.txt"), whose directory is made first. Each file's
        /// text is "content of " plus its name, which the search test uses as the expected size.
        /// The method returns work/folder.
        /// </summary>
        string Files(string folder, params string[] names)
        {
            foreach (string name in names) { string path = Path.Combine(work, folder, name); Directory.CreateDirectory(Path.GetDirectoryName(path)); File.WriteAllText(path, "content of " + name); }
            return Path.Combine(work, folder);
        }
        /// <summary>
        /// Packs source with the engine, feeding "pw" as the password line on stdin. A non-zero
        /// exit fails the test before the archive is recorded for cleanup.
        /// </summary>
        string Backup(string source, string name)
        {
            string archive = Path.Combine(work, name), output;
            Assert.Equal(0, ProgramRun.Run("DalviDexEngine.exe", "--password-stdin file-backup --out " + WindowsCommandLine.Quote(archive) + " " + WindowsCommandLine.Quote(source), "pw\r\n", out output));
            archives.Add(archive);
            return archive;
        }
        /// <summary>
        /// Base64 SHA-256 of the whole file, compared before and after quarantine to show the bytes
        /// were kept.
        /// </summary>
        static string Hash(string path) { using (var sha = System.Security.Cryptography.SHA256.Create()) return Convert.ToBase64String(sha.ComputeHash(File.ReadAllBytes(path))); }

        /// <summary>
        /// ValidateFile, the engine's file-extract and Compare run in order on one archive: the
        /// check writes a "verified" record, extraction fills restored, and the comparison finds
        /// both files unchanged.
        /// </summary>
        [Fact]
        public void TestFileRecoveryAuthenticatesExtractsAndComparesWithTheOriginals()
        {
            // OperationControl.Create returns a file path. The same control file goes to
            // ValidateFile and to the engine as --control-file, and finally deletes it.
            string originals = Files("Docs", "a.txt", "sub/b.txt"), archive = Backup(originals, "docs.dkf"), restored = Path.Combine(work, "restored"), control = OperationControl.Create(false);
            try
            {
                // The steps of TestRecovery's worker, with its own arguments.
                string summary = ReliabilityData.ValidateFile(archive, "pw", control, false, false);
                // a.txt and sub/b.txt make the "2 files" in the summary.
                Assert.Contains("2 files", summary);
                Assert.Equal("verified", ReliabilityData.Read(archive)["Kind"]);
                // The last argument is the text hidden from error messages, as the wrong-password
                // test shows with "***".
                CommandRunner.InvokeSafe(null, "--password-stdin --control-file " + WindowsCommandLine.Quote(control) + " file-extract " + WindowsCommandLine.Quote(archive) + " " + WindowsCommandLine.Quote(restored), "pw\r\n", "pw");
                Assert.True(CommandRunner.ProcessId > 0);
                // a.txt and sub/b.txt both match their originals, giving 2 same.
                Assert.Equal("Compared with the originals: 2 same, 0 missing, 0 changed.", ReliabilityData.Compare(restored, originals, false));
            }
            finally { File.Delete(control); }
        }

        /// <summary>
        /// A wrong password must fail with a readable message and write no record, and the engine's
        /// raw failure marker must not reach the message.
        /// </summary>
        [Fact]
        public void WrongPasswordStopsTheCheckWithoutARecordAndErrorsNeverShowTheSecret()
        {
            string archive = Backup(Files("Docs", "a.txt"), "docs.dkf");
            var error = Assert.Throws<IOException>(() => ReliabilityData.ValidateFile(archive, "wrong", null, false, false));
            Assert.Contains("Incorrect password", error.Message);
            Assert.DoesNotContain("DALVIDEX_AUTH_FAILED", error.Message);
            // Read returns an empty dictionary when no record exists, so an empty result shows the
            // failed check wrote nothing.
            Assert.Empty(ReliabilityData.Read(archive));
            // The shell prints "refused s3cret-pw" to stderr and exits with 3. InvokeSafe turns
            // that into an IOException whose message has the secret replaced by "***".
            error = Assert.Throws<IOException>(() => CommandRunner.InvokeSafe("/bin/sh", "-c \"echo refused s3cret-pw >&2; exit 3\"", null, "s3cret-pw"));
            Assert.Equal("refused ***", error.Message);
        }

        /// <summary>
        /// Matching is by substring of the file name without regard to case: "report" finds
        /// report.txt and Report-2026.txt but not notes.md. Names come back with the archived
        /// folder's name in front.
        /// </summary>
        [Fact]
        public void SearchFindsMatchingFilesAcrossTwoVaults()
        {
            string one = Backup(Files("Docs", "report.txt", "notes.md"), "one.dkf"), two = Backup(Files("Photos", "Report-2026.txt"), "two.dkf");
            var found = new[] { one, two }.SelectMany(archive => ReliabilityData.Search(archive, "pw", null, "report")).ToList();
            Assert.Equal(new[] { "one.dkf|Docs/report.txt", "two.dkf|Photos/Report-2026.txt" }, found.Select(item => item["Archive"] + "|" + item["Name"]));
            // Size is a long. "content of report.txt" is 11 + 10 = 21 ASCII characters, so it is
            // 21 bytes.
            Assert.Equal((long)"content of report.txt".Length, found[0]["Size"]);
        }

        /// <summary>
        /// One file more than MatchLimit makes a broad pattern go over the limit, while a pattern
        /// naming one file still works on the same archive.
        /// </summary>
        [Fact]
        public void SearchRefusesMoreMatchesThanItsLimit()
        {
            string folder = Path.Combine(work, "Many"); Directory.CreateDirectory(folder);
            // i runs from 0 to MatchLimit inclusive, so MatchLimit + 1 empty files are written.
            for (int i = 0; i <= ReliabilityData.MatchLimit; i++) File.WriteAllText(Path.Combine(folder, "f" + i + ".log"), "");
            string archive = Backup(folder, "many.dkf");
            Assert.Throws<InvalidOperationException>(() => ReliabilityData.Search(archive, "pw", null, ".log"));
            // f10000.log exists only when MatchLimit is at least 10000. No other file name
            // contains it, so one result comes back.
            Assert.Single(ReliabilityData.Search(archive, "pw", null, "f10000.log"));
        }

        /// <summary>
        /// Same means equal content, changed means different content at the same relative path, and
        /// missing is a restored file with no original. missing.txt exists only in the restored
        /// copy.
        /// </summary>
        [Fact]
        public void CompareCountsSameMissingAndChangedFiles()
        {
            // The archive keeps the folder's name, so the originals folder's parent is searched too.
            string originals = Files("Docs", "same.txt", "changed.txt"), restored = Files(Path.Combine("restored", "Docs"), "same.txt", "changed.txt", "missing.txt");
            // Appending after Files wrote both copies makes the originals' changed.txt differ from
            // the restored one.
            File.AppendAllText(Path.Combine(originals, "changed.txt"), " edited");
            Assert.Equal("Compared with the originals: 1 same, 1 missing, 1 changed.", ReliabilityData.Compare(Path.Combine(work, "restored"), originals, false));
        }

        /// <summary>
        /// The folder must outlive the process registered with it and be deleted once
        /// AfterProcesses has seen that process end.
        /// </summary>
        [Fact]
        public void TemporaryRestoreFolderWaitsForItsProcessThenGoesAway()
        {
            string folder = Files("held", "x.txt");
            var cleanup = TempCleanup.Schedule(folder);
            // sleep 2 gives a process that runs about two seconds, long enough to see the folder
            // still present.
            using (var process = Process.Start(new ProcessStartInfo("sleep", "2") { UseShellExecute = false }))
            {
                // Add returns the same cleanup object, so calls can be chained.
                Assert.Same(cleanup, cleanup.Add(process.Id));
                Assert.True(Directory.Exists(folder));
                // Other folders of this user may still wait in the list; this one must be gone.
                TempCleanup.AfterProcesses(new[] { process.Id });
            }
            // Checked after the using block, once AfterProcesses has returned.
            Assert.False(Directory.Exists(folder));
        }

        /// <summary>
        /// Writes four files and backdates three of them by ten days, while new.txt keeps its
        /// current time. Returns the single root under the kind name that Scan reports.
        /// </summary>
        Dictionary<string, string> TempRoot(out string root)
        {
            root = Files("Temp", "old1.log", "sub/old2.tmp", "backup.dkf", "new.txt");
            foreach (string name in new[] { "old1.log", "sub/old2.tmp", "backup.dkf" }) File.SetLastWriteTimeUtc(Path.Combine(root, name), DateTime.UtcNow.AddDays(-10));
            return new Dictionary<string, string> { { "User temporary files", root } };
        }

        /// <summary>
        /// Of the four files, only the two old non-archive files are offered: backup.dkf is skipped
        /// though it is old, and new.txt is too recent.
        /// </summary>
        [Fact]
        public void ScanStorageOffersOnlyOldTemporaryFilesAndAStopEndsAsStopped()
        {
            string root; var roots = TempRoot(out root);
            var found = PcCleanup.Scan(roots, CancellationToken.None);
            Assert.Equal(new[] { "old1.log", "old2.tmp" }, found.Select(item => Path.GetFileName(item.Path)).OrderBy(x => x));
            Assert.All(found, item => Assert.Equal("User temporary files", item.Kind));
            // Each item's Bytes matches the file's length on disk, so the sums agree.
            Assert.Equal(found.Sum(item => new FileInfo(item.Path).Length), found.Sum(item => item.Bytes));
            // The Scan button's worker reports "Scan stopped." when the inventory ends in OperationCanceledException.
            Assert.ThrowsAny<OperationCanceledException>(() => PcCleanup.Scan(roots, new CancellationToken(true)));
        }

        /// <summary>
        /// Scan lists old1.log, old2.tmp and old3.log. After the scan, old2.tmp gets one more byte
        /// and old3.log gets a second hard link, and Move then takes only old1.log.
        /// </summary>
        [Fact]
        public void CleanSelectedMovesFilesToQuarantineAndRefusesChangedOrLinkedOnes()
        {
            string root; var roots = TempRoot(out root);
            string moved = Path.Combine(root, "old1.log"), changed = Path.Combine(root, "sub", "old2.tmp"), linked = Path.Combine(root, "old3.log");
            // old3.log is backdated like the others so the scan picks it up.
            File.WriteAllText(linked, "linked"); File.SetLastWriteTimeUtc(linked, DateTime.UtcNow.AddDays(-10));
            var items = PcCleanup.Scan(roots, CancellationToken.None);
            string hash = Hash(moved);
            // The write time is set back again so age alone would keep the file eligible, but its
            // content and length now differ from what the scan recorded.
            File.AppendAllText(changed, "!"); File.SetLastWriteTimeUtc(changed, DateTime.UtcNow.AddDays(-10));
            // ln without -s adds a second name for the same file inside the work folder.
            using (var ln = Process.Start(new ProcessStartInfo("ln", WindowsCommandLine.Quote(linked) + " " + WindowsCommandLine.Quote(Path.Combine(work, "second-name"))) { UseShellExecute = false })) ln.WaitForExit();
            // Files counts the moved files, and only old1.log qualifies.
            Assert.Equal(1, PcCleanup.Move(items, CancellationToken.None).Files);
            Assert.False(File.Exists(moved));
            Assert.True(File.Exists(changed) && File.Exists(linked));
            // This move's batch is the one whose manifest lists old1.log's original path.
            string batch = Directory.GetDirectories(PcCleanup.QuarantineRoot).Single(b => File.ReadAllText(Path.Combine(b, "manifest.tsv")).Contains(moved));
            // The moved file sits in a subfolder named after its Kind and keeps its original name.
            // Its hash matches the one taken before the move.
            Assert.Equal(hash, Hash(Path.Combine(batch, "User temporary files", "old1.log")));
        }

        /// <summary>
        /// IsOtherDrive refuses a missing path, an empty string and a folder that is not a lettered
        /// root. EnableCommands takes a drive in "C:" form and a size within its limits, and
        /// returns the commands in a fixed order. Of the two names tried, EditionSupported accepts
        /// Enterprise only.
        /// </summary>
        [Fact]
        public void PersistentFolderMustBeAnExistingFolderOnAnotherDriveAndSettingsInRange()
        {
            Assert.False(RebootProtectionPolicy.IsOtherDrive(Path.Combine(work, "missing"), "C:"));
            Assert.False(RebootProtectionPolicy.IsOtherDrive("", "C:"));
            // Only a lettered root ("D:\") counts as another drive.
            Assert.False(RebootProtectionPolicy.IsOtherDrive(work, "C:"));
            // 2047 and 65537 both throw, while 4096 is accepted below.
            foreach (int size in new[] { 2047, 65537 }) Assert.Throws<ArgumentException>(() => RebootProtectionPolicy.EnableCommands("C:", size, "p", "l"));
            // A drive with a trailing backslash throws; the "C:" form is what passes.
            Assert.Throws<ArgumentException>(() => RebootProtectionPolicy.EnableCommands("C:\\", 4096, "p", "l"));
            // The two names after the size become exclusions in the given order, before the volume
            // is protected and the filter enabled.
            Assert.Equal(new[] { "overlay set-type DISK", "overlay set-size 4096", "overlay set-persistent off", "overlay set-passthrough off", "file add-exclusion P", "file add-exclusion L", "volume protect C:", "filter enable" },
                RebootProtectionPolicy.EnableCommands("C:", 4096, "P", "L").Select(c => string.Join(" ", c)));
            Assert.True(RebootProtectionPolicy.EditionSupported("Enterprise"));
            Assert.False(RebootProtectionPolicy.EditionSupported("Professional"));
        }

        // Runs act on a main window; every dialog it opens goes to answer, which closes it.
        void OnForm(Action<MainForm> act, Action<Form> answer)
        {
            // Set before the window is built, so its first disk refresh reads from a folder under
            // work.
            Environment.SetEnvironmentVariable("DALVIDEX_STANDIN_DISKS", Path.Combine(work, "disks"));
            using (var form = new MainForm(false, null))
            using (var timer = new System.Windows.Forms.Timer { Interval = 50 })
            {
                // ToArray copies the open-window list first, since answering may close a window
                // while the list is being walked.
                timer.Tick += delegate { foreach (Form dialog in Application.OpenForms.Cast<Form>().Where(f => f != form && f.Visible).ToArray()) answer(dialog); };
                timer.Start(); form.Show();
                // The window refreshes its disk list when it opens; the job starts once that is done.
                Func<bool> busy = () => (bool)form.GetType().GetField("busy", All).GetValue(form);
                var clock = Stopwatch.StartNew();
                // Waits at least one second, then keeps waiting while the window is busy, up to 30
                // seconds in all. After that the action runs anyway.
                while (clock.Elapsed.TotalSeconds < 1 || busy() && clock.Elapsed.TotalSeconds < 30) { Application.DoEvents(); Thread.Sleep(10); }
                act(form);
                clock.Restart();
                // After the action it waits at least two seconds, then for as long as the window
                // stays busy, with no upper bound.
                while (clock.Elapsed.TotalSeconds < 2 || busy()) { Application.DoEvents(); Thread.Sleep(10); }
                form.GetType().GetField("allowExit", All).SetValue(form, true); form.Close();
                // The window's footer timer is not stopped when it closes; a later window in this process would meet it.
                ((System.Windows.Forms.Timer)form.GetType().GetField("operationTimer", All).GetValue(form)).Dispose();
            }
        }
        /// <summary>
        /// The dialog reports that the edition could not be read, says protection is not available,
        /// and leaves all three action buttons disabled.
        /// </summary>
        [Fact]
        public void RestartProtectionDialogShowsAnUnsupportedEditionWithNothingToChange()
        {
            string text = null; bool[] enabled = null;
            // The dialog does not open while the window is busy (its disk list refresh), so it is asked for again then.
            OnForm(form => { for (var clock = Stopwatch.StartNew(); text == null && clock.Elapsed.TotalSeconds < 30; Application.DoEvents()) Call(form, "ShowRebootProtection", null, EventArgs.Empty); }, dialog =>
            {
                var controls = dialog.Controls.Cast<Control>().ToList();
                // A window without a NumericUpDown is not the protection dialog, so it is answered
                // with OK and the run goes on.
                if (!controls.OfType<NumericUpDown>().Any()) { dialog.DialogResult = DialogResult.OK; return; }
                text = controls.OfType<Label>().First().Text;
                // Buttons with DialogResult.None are the dialog's own actions. Leaving out Browse…
                // leaves three.
                enabled = controls.OfType<Button>().Where(b => b.DialogResult == DialogResult.None && b.Text != "Browse…").Select(b => b.Enabled).ToArray();
                dialog.Close();
            });
            Assert.Contains("Windows edition: could not be read", text);
            Assert.Contains("not available", text);
            Assert.Equal(new[] { false, false, false }, enabled);
        }

        /// <summary>
        /// Both calls pass the same stopped-service list. A warning is kept only from a message
        /// window whose text mentions SQL Server, and exactly one is expected.
        /// </summary>
        [Fact]
        public void DatabaseServicesRestartOnceAfterABackupAndAFailedRestartIsShown()
        {
            // Run calls CompleteDatabaseBackup from its cleanup (no archive), then from done; PowerShell is missing here,
            // so the one restart fails and is shown once.
            var warnings = new List<string>(); var answered = new HashSet<Form>(); string archive = Path.Combine(work, "db.dkf");
            OnForm(form =>
            {
                var stopped = new[] { "MSSQL$TEST" };
                // The first call passes a null archive, as Run's cleanup does.
                Call(form, "CompleteDatabaseBackup", null, new[] { archive }, stopped);
                Call(form, "CompleteDatabaseBackup", archive, new[] { archive }, stopped);
            }, dialog =>
            {
                // The text is read from the window's private msgbox_text field. Window types
                // without that field give null and are only answered.
                var text = dialog.GetType().GetField("msgbox_text", BindingFlags.Instance | BindingFlags.NonPublic);
                // answered.Add is false for a window seen on an earlier tick, so a message still
                // open across ticks is counted once.
                if (answered.Add(dialog) && text != null && Convert.ToString(text.GetValue(dialog)).Contains("SQL Server")) warnings.Add(Convert.ToString(text.GetValue(dialog)));
                dialog.DialogResult = DialogResult.OK;
            });
            Assert.Single(warnings);
            Assert.Contains("MSSQL$TEST", warnings[0]);
        }
    }
}
