/*
 * Builds a fresh MainForm for each test in its own temp folder and drives its private members by
 * reflection through Call, Get and Set. DALVIDEX_STANDIN_DISKS points at work/disks, where Disk
 * writes image and JSON pairs that the engine lists as disks. Each asynchronous step is followed
 * by a Pump until the form's busy field is false. Dialogs polls the open forms, records their
 * texts in Seen and answers each once, so modal windows never stall a test. Local FTPS and S3
 * servers come from shell scripts started through Server.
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
    // The main window's jobs, driven through MainForm's own members with the engine stand-in
    // (DalviDexEngine.exe beside DalviDex.exe). Modal dialogs are answered by the Dialogs timer.
    public partial class MainWindowTests : IDisposable
    {
        /// <summary>
        /// xUnit creates a new instance for each test, so every test gets its own GUID-named
        /// folder.
        /// </summary>
        readonly string work = Path.Combine(Path.GetTempPath(), "dalvidex-main-" + Guid.NewGuid().ToString("N"));
        readonly MainForm form;
        readonly Dialogs dialogs;

        public MainWindowTests()
        {
            Directory.CreateDirectory(work);
            // Set before the form exists, so any engine process it starts inherits the variable.
            Environment.SetEnvironmentVariable("DALVIDEX_STANDIN_DISKS", Path.Combine(work, "disks"));
            form = new MainForm(false, null);
            dialogs = new Dialogs(form);
            form.Show();
            Pump(() => !Get<bool>(form, "busy"));
            // Waits out the form's start-up work, then forgets any windows it showed so tests see
            // only their own.
            dialogs.Seen.Clear();
        }
        public void Dispose()
        {
            // Errors are swallowed so cleanup continues. allowExit is set first, as the tray's
            // Exit item does, before Close.
            try { Pump(() => !Get<bool>(form, "busy")); Set(form, "allowExit", true); form.Close(); form.Dispose(); } catch { }
            // Every WinForms Timer field of MainForm is disposed, so none ticks after the test has
            // ended.
            foreach (var timer in typeof(MainForm).GetFields(All).Where(f => f.FieldType == typeof(System.Windows.Forms.Timer)).Select(f => f.GetValue(form)).OfType<System.Windows.Forms.Timer>()) timer.Dispose();
            dialogs.Dispose();
            // Deletion can fail while a child process still holds a file. The folder is then left
            // behind.
            try { Directory.Delete(work, true); } catch { }
        }

        static void Set(object target, string name, object value) { target.GetType().GetField(name, All).SetValue(target, value); }
        string Status { get { return Get<Label>(form, "status").Text; } }
        // Runs an engine command through MainForm.Run and waits until the window is idle again.
        string Run(string arguments, string input)
        {
            string result = null;
            // The completion callback captures the engine's result. It stays null if the callback
            // never runs.
            Call(form, "Run", arguments, input, new Action<string>(r => result = r), null);
            Pump(() => !Get<bool>(form, "busy"));
            Application.DoEvents();
            return result;
        }
        // A stand-in disk N of DALVIDEX_STANDIN_DISKS; volumes is its JSON "Volumes" array.
        string Disk(byte[] image, int number = 1, string media = "HDD", bool system = false, string volumes = "[]")
        {
            string folder = Path.Combine(work, "disks"); Directory.CreateDirectory(folder);
            File.WriteAllBytes(Path.Combine(folder, "disk" + number + ".img"), image);
            // The JSON is built by hand. Only IsSystem and the Volumes array vary beyond the
            // number and media type.
            File.WriteAllText(Path.Combine(folder, "disk" + number + ".json"), "{\"Number\":" + number + ",\"FriendlyName\":\"Test " + media + "\",\"SerialNumber\":\"S" + number + "\",\"UniqueId\":\"UID-" + number + "\",\"MediaType\":\"" + media + "\",\"BusType\":\"SATA\",\"IsBoot\":false,\"IsSystem\":" + (system ? "true" : "false") + ",\"IsOffline\":false,\"Volumes\":" + volumes + "}");
            return Path.Combine(folder, "disk" + number + ".img");
        }
        string DiskArchive(byte[] image, string password)
        {
            // Fixed names, so a second call in one test overwrites the first. The upload tests
            // expect the name disk.dk2 on the server.
            string raw = Path.Combine(work, "raw.img"), archive = Path.Combine(work, "disk.dk2");
            File.WriteAllBytes(raw, image);
            Run("--password-stdin pack " + WindowsCommandLine.Quote(raw) + " --out " + WindowsCommandLine.Quote(archive) + " --mode full --compression fast", password + "\r\n");
            Assert.True(File.Exists(archive));
            return archive;
        }
        /// <summary>
        /// Seed 7 makes every call with the same length return the same bytes.
        /// </summary>
        static byte[] Bytes(int length) { var data = new byte[length]; new Random(7).NextBytes(data); return data; }

        [Fact]
        public void Window_OpensOnDashboard_AndEveryPageBuildsInEnglishAndTurkish()
        {
            Assert.Equal("Dashboard", Get<string>(form, "currentPage"));
            var navigation = Get<Dictionary<string, Button>>(form, "navigation");
            // The navigation holds 12 pages.
            Assert.Equal(12, navigation.Count);
            foreach (string language in new[] { "en", "tr" })
            {
                // Setting the language field changes the text each page gets when ShowPage
                // rebuilds it.
                Set(form, "language", language);
                foreach (string page in navigation.Keys.ToArray())
                {
                    Call(form, "ShowPage", page);
                    Assert.NotEmpty(Get<Label>(form, "pageTitle").Text);
                    Assert.NotEmpty(Get<FlowLayoutPanel>(form, "body").Controls.Cast<Control>());
                }
            }
            // After the Turkish pass the navigation buttons carry Turkish labels. The language
            // field is then set back to English.
            Assert.Equal("Araçlar", navigation["Tools"].Text);
            Set(form, "language", "en");
        }

        [Fact]
        public void TrayMenu_OpensRefreshesAndExits()
        {
            var menu = Get<NotifyIcon>(form, "tray").ContextMenuStrip;
            // Separators show as "", so the menu reads Open, Refresh, separator, Exit.
            Assert.Equal(new[] { "Open DalviDex", "Refresh disk list", "", "Exit" }, menu.Items.Cast<ToolStripItem>().Select(i => i is ToolStripSeparator ? "" : i.Text));
            form.Hide();
            menu.Items[0].PerformClick();
            Assert.True(form.Visible);
            menu.Items[3].PerformClick();
            Assert.True(Get<bool>(form, "allowExit"));
            // Exit either disposes the form or just hides it; both count as exited.
            Assert.True(form.IsDisposed || !form.Visible);
        }

        [Fact]
        public void RefreshDiskList_ListsTheEngineDisksWithTheirIdentity()
        {
            Disk(Bytes(1 << 20));
            Call(form, "RefreshDisks", null, null);
            Pump(() => !Get<bool>(form, "busy"));
            var row = Get<ListView>(form, "disks").Items.Cast<ListViewItem>().Single();
            Assert.Equal("1", row.Tag);
            // Column 4 holds the disk's state, built from IsOffline false.
            Assert.Equal("Online", row.SubItems[4].Text);
            // The expected source identity is the disk's UniqueId from its JSON.
            Assert.Equal("UID-1", Call(form, "ExpectedSourceId", "1"));
        }

        [Fact]
        public void VerifyDiskImage_PassesWithThePassword_AndOffersARetryWithAWrongOne()
        {
            string archive = DiskArchive(Bytes(300000), "pw-1");
            Run("--password-stdin verify " + WindowsCommandLine.Quote(archive), "pw-1\r\n");
            Assert.Equal("Completed", Status);
            dialogs.Seen.Clear();
            Run("--password-stdin verify " + WindowsCommandLine.Quote(archive), "wrong\r\n");
            // A wrong password ends the run, and a dialog then offers to enter it again.
            Assert.Equal("The operation did not finish.", Status);
            Assert.Contains(dialogs.Seen, d => d.Contains("The password is incorrect or the backup may be damaged. You can enter the password again."));
        }

        [Fact]
        public void RestoreSelectedDisk_WritesTheArchiveBackToTheDisk()
        {
            byte[] original = Bytes(400000);
            string archive = DiskArchive(original, "pw-2"), image = Disk(new byte[original.Length]);
            // After the password, the second stdin line is the confirmation text that
            // --desktop-confirm requires before writing disk 1.
            Run("--desktop-confirm --password-stdin restore " + WindowsCommandLine.Quote(archive) + " --disk 1", "pw-2\r\nSIL DISK 1\r\n");
            Assert.Equal("Completed", Status);
            Assert.Equal(original, File.ReadAllBytes(image));
        }

        [Fact]
        public void ConvertToUnencryptedImage_WritesTheRawImageAndShowsWhereItIs()
        {
            byte[] original = Bytes(200000);
            string archive = DiskArchive(original, "pw-3"), output = Path.Combine(work, "plain.img");
            string result = Run("--password-stdin export " + WindowsCommandLine.Quote(archive) + " --out " + WindowsCommandLine.Quote(output), "pw-3\r\n");
            // The export result is handed to ShowImageSetup, whose message must name the output
            // path.
            Call(form, "ShowImageSetup", form, result);
            Assert.Equal(original, File.ReadAllBytes(output));
            Assert.Contains(dialogs.Seen, d => d.Contains("Unencrypted disk image saved to:\n" + output));
        }

        [Fact]
        public void ArchiveHandedToTheRunningWindow_OpensTheFileVaultExplorer()
        {
            string source = Path.Combine(work, "docs"); Directory.CreateDirectory(source);
            File.WriteAllText(Path.Combine(source, "a.txt"), "alpha"); File.WriteAllText(Path.Combine(source, "b.txt"), "beta");
            string vault = Path.Combine(work, "docs.dkf");
            Run("--password-stdin file-backup --out " + WindowsCommandLine.Quote(vault) + " " + WindowsCommandLine.Quote(source), "pw-4\r\n");
            int shown = -1;
            dialogs.Handle = f =>
            {
                if (Password(f, "pw-4")) return true;
                if (f.Text.StartsWith("DalviDex Archive Explorer")) { shown = f.Controls.OfType<ListView>().Single().Items.Count; f.Close(); return true; }
                return false;
            };
            // AcceptInstance receives the path as though another instance had passed it on. The
            // explorer is read and closed from the answerer.
            form.AcceptInstance(vault, false);
            Pump(() => shown >= 0);
            Assert.Equal(1, shown);
        }

        [Fact]
        public void DiskArchiveHandedToTheWindow_VerifiesFromItsDialog()
        {
            string archive = DiskArchive(Bytes(100000), "pw-8");
            dialogs.Handle = f =>
            {
                // Verify is clicked through BeginInvoke because it opens the password dialog
                // modally.
                if (f.Text.StartsWith("DalviDex Disk Image")) { f.BeginInvoke(new Action(f.Controls.OfType<Button>().First(b => b.Text == "Verify").PerformClick)); return true; }
                return Password(f, "pw-8");
            };
            form.AcceptInstance(archive, false);
            Pump(() => dialogs.Seen.Any(d => d.Contains("Disk image verified.")));
        }

        [Fact]
        public void RecoveryReadiness_ListsAFileBackupAndRefusesAVault()
        {
            string source = Path.Combine(work, "docs"); Directory.CreateDirectory(source);
            File.WriteAllText(Path.Combine(source, "a.txt"), "alpha");
            string backup = Path.Combine(work, "docs.dkf"), vault = Path.Combine(work, "docs.dkv");
            Run("--password-stdin file-backup --out " + WindowsCommandLine.Quote(backup) + " " + WindowsCommandLine.Quote(source), "pw-9\r\n");
            // The .dkv here is a plain text file. Readiness must answer it with the writable-vault
            // advice rather than a listing.
            File.WriteAllText(vault, "vault");
            foreach (string archive in new[] { backup, vault })
            {
                // Rebound on each pass. Each foreach iteration captures its own archive value.
                dialogs.Handle = f => FileDialog(f, archive) || Password(f, "pw-9");
                Call(form, "RecoveryReadiness", null, EventArgs.Empty);
                Pump(() => !Get<bool>(form, "busy"));
            }
            Pump(() => dialogs.Seen.Any(d => d.StartsWith("Recovery readiness|") && d.Contains("a.txt") && d.Contains("Also keep the Master Key")));
            Assert.Contains(dialogs.Seen, d => d.Contains("Use Open as a drive to validate a writable vault"));
        }

        [Fact]
        public void License_RefusesAWrongKey()
        {
            dialogs.Handle = f =>
            {
                if (f.GetType().Name != "LicenseForm") return false;
                Descendants(f).OfType<TextBox>().First().Text = "WRONG-KEY-123";
                // Activate and then Close run later through BeginInvoke, after the answerer has
                // returned.
                f.BeginInvoke(new Action(() => { Descendants(f).OfType<Button>().First(b => b.Text == "Activate").PerformClick(); f.Close(); }));
                return true;
            };
            LicenseGate.ShowActivation(form);
            Assert.Contains(dialogs.Seen, d => d.Contains("The product key could not be verified."));
        }

        [Fact]
        public void OpenRecovery_StartsTheRecoveryProgram()
        {
            // The recovery window is a process of its own, started by this one: found through /proc and ended here.
            Func<int[]> started = () => Directory.GetDirectories("/proc").Select(Path.GetFileName).Where(n => n.All(char.IsDigit)).Where(pid =>
            {
                // In /proc/<pid>/stat, the text after ')' starts " S <ppid>", so splitting on
                // spaces puts the parent pid at index 2. For ") S 1234 ...", that gives 1234,
                // which must equal this process's id.
                try { return File.ReadAllText("/proc/" + pid + "/cmdline").Contains("DalviDexRecovery.exe") && File.ReadAllText("/proc/" + pid + "/stat").Split(')')[1].Split(' ')[2] == Process.GetCurrentProcess().Id.ToString(); }
                catch (IOException) { return false; }
            }).Select(int.Parse).ToArray();
            Call(form, "LaunchRecovery", null, EventArgs.Empty);
            try { Pump(() => started().Length > 0); }
            finally { foreach (int pid in started()) using (var process = Process.GetProcessById(pid)) { process.Kill(); process.WaitForExit(10000); } }
        }

        [Fact]
        public void ReviewErrorReports_ListsACapturedReport()
        {
            // Capture writes a report and returns its file path, which the finally removes.
            string report = Diagnostics.Capture(new IOException("review test"), "Tests");
            try
            {
                bool listed = false;
                // Whatever opens is closed. listed is true only for a ReportCenterForm whose list
                // has an item with the report path as its Value.
                dialogs.Handle = f => { listed = f is ReportCenterForm && Descendants(f).OfType<ListBox>().Single().Items.Cast<KeyValuePair<string, string>>().Any(i => i.Value == report); f.Close(); return true; };
                Diagnostics.ShowCenter(form);
                Assert.True(listed);
            }
            finally { File.Delete(report); }
        }

        [Fact]
        public void Footer_PausesAndCancelsTheRunningOperation()
        {
            string source = Path.Combine(work, "big"); Directory.CreateDirectory(source);
            File.WriteAllBytes(Path.Combine(source, "data.bin"), Bytes(8 << 20));
            // Any question, including a cancel confirmation, is answered Yes.
            dialogs.Handle = f => { f.DialogResult = DialogResult.Yes; return true; };
            Call(form, "Run", "--password-stdin file-backup --out " + WindowsCommandLine.Quote(Path.Combine(work, "big.dkf")) + " " + WindowsCommandLine.Quote(source), "pw-5\r\n", new Action<string>(r => { }), null);
            Call(form, "RequestOperation", "paused");
            // The pause takes effect asynchronously, so the test waits for manualPaused before
            // checking the footer's resume button.
            Pump(() => Get<bool>(form, "manualPaused"));
            Assert.True(Get<Button>(form, "resumeOperation").Enabled);
            Call(form, "RequestOperation", "cancel");
            Pump(() => !Get<bool>(form, "busy"));
            Assert.Equal("Operation cancelled; source access restored", Status);
            // After cancelling, no partial archive may remain.
            Assert.False(File.Exists(Path.Combine(work, "big.dkf")));
        }

        // Runs tests/servers/<script> (a local FTPS or S3 server) and returns its KEY=VALUE lines.
        static Dictionary<string, string> Server(string script, string arguments, [System.Runtime.CompilerServices.CallerFilePath] string here = null)
        {
            // CallerFilePath supplies this source file's path at compile time, so the scripts are
            // found in tests/servers beside it.
            var start = new ProcessStartInfo("bash", "\"" + Path.Combine(Path.GetDirectoryName(here), "..", "servers", script) + "\" " + arguments) { UseShellExecute = false, RedirectStandardOutput = true };
            using (var process = Process.Start(start))
            {
                string output = process.StandardOutput.ReadToEnd(); process.WaitForExit();
                // Each line is split at its first '=', so values may contain '='. Trim removes a
                // trailing '\r'. A repeated key throws.
                return output.Split('\n').Where(l => l.Contains("=")).ToDictionary(l => l.Substring(0, l.IndexOf('=')), l => l.Substring(l.IndexOf('=') + 1).Trim());
            }
        }

        [Fact]
        public void UploadToFtps_PutsTheArchiveOnTheServer()
        {
            var server = Server("ftps.sh", "start");
            try
            {
                Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", server["CONFIG_HOME"]);
                string archive = DiskArchive(Bytes(150000), "pw-6");
                // Stdin carries the archive password first, then the server password.
                Run("--password-stdin upload-ftps " + WindowsCommandLine.Quote(archive) + " --host " + WindowsCommandLine.Quote("127.0.0.1") + " --username " + WindowsCommandLine.Quote(server["USER"]) + " --folder " + WindowsCommandLine.Quote("/") + " --port " + server["PORT"], "pw-6\r\n" + server["PASSWORD"] + "\r\n");
                // The upload keeps the archive's file name under the server root.
                Assert.Equal(File.ReadAllBytes(archive), File.ReadAllBytes(Path.Combine(server["ROOT"], "disk.dk2")));
            }
            finally { Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", null); Server("ftps.sh", "stop " + server["DIR"]); }
        }

        [Fact]
        public void UploadToR2_PutsTheArchiveInTheBucket()
        {
            var server = Server("s3.sh", "start");
            try
            {
                Environment.SetEnvironmentVariable("AWS_CA_BUNDLE", server["CA_BUNDLE"]);
                string archive = DiskArchive(Bytes(150000), "pw-7"), copy = Path.Combine(work, "copy.dk2");
                // Stdin carries the archive password, then the secret key. The object goes under
                // the prefix "up".
                Run("--password-stdin upload-s3 " + WindowsCommandLine.Quote(archive) + " --endpoint " + WindowsCommandLine.Quote(server["ENDPOINT"]) + " --bucket " + WindowsCommandLine.Quote(server["BUCKET"]) + " --access-key " + WindowsCommandLine.Quote(server["ACCESS_KEY"]) + " --prefix " + WindowsCommandLine.Quote("up"), "pw-7\r\n" + server["SECRET_KEY"] + "\r\n");
                // The script's get command downloads the object to copy for a byte comparison.
                Server("s3.sh", "get " + server["DIR"] + " up/disk.dk2 \"" + copy + "\"");
                Assert.Equal(File.ReadAllBytes(archive), File.ReadAllBytes(copy));
            }
            finally { Environment.SetEnvironmentVariable("AWS_CA_BUNDLE", null); Server("s3.sh", "stop " + server["DIR"]); }
        }

        [Fact]
        public void LicenceGate_RefusesListedHandlersByName_AndOpensTheNotice()
        {
            Assert.Equal("ShowLicenseRestrictionFor", LicenseGate.RestrictionNotice.Method.Name);
            var notices = new List<Form>();
            // Notices are collected into a list instead of opening the restriction window.
            LicenseGate.RestrictionNotice = notices.Add;
            try
            {
                // BackupDisk is refused and raises exactly one notice.
                Assert.False((bool)Call(form, "AllowLicensedAction", Delegate.CreateDelegate(typeof(EventHandler), form, "BackupDisk")));
                Assert.Single(notices);
                // Verify is allowed, and the notice count stays at one.
                Assert.True((bool)Call(form, "AllowLicensedAction", Delegate.CreateDelegate(typeof(EventHandler), form, "Verify")));
                Assert.Single(notices);
            }
            finally { LicenseGate.RestrictionNotice = null; }
        }

        [Fact]
        public void ProgressMarkers_AreParsedIntoTheFooter()
        {
            // Reading Handle creates the window handle, which posting updates to the UI thread
            // needs. DoEvents then applies them.
            var handle = form.Handle;
            Assert.True((bool)Call(form, "HandleOperationLine", "DALVIDEX_PROGRESS={\"done\":30,\"total\":120}"));
            Application.DoEvents();
            // 30 of 120 gives 25 percent.
            Assert.Equal(25, Get<ProgressBar>(form, "progress").Value);
            Assert.True((bool)Call(form, "HandleOperationLine", "DALVIDEX_DETAIL={\"phase\":\"verify\",\"file\":\"/x/a.dk2\"}"));
            Application.DoEvents();
            // The phase "verify" becomes a caption, and the file path is cut to its last segment.
            Assert.Equal("Verifying encrypted archive · a.dk2", Get<Label>(form, "operationDetail").Text);
            // 300 of 1200 is again 25, and the status shows part 2 of 3.
            Assert.True((bool)Call(form, "HandlePartProgress", "DALVIDEX_PART_PROGRESS={\"done\":300,\"total\":1200,\"part\":2,\"parts\":3,\"elapsed\":1.5,\"rate\":1048576,\"phase\":\"verify\"}", null, null, null));
            Application.DoEvents();
            Assert.Equal("Part 2/3", Status);
            Assert.Equal(25, Get<ProgressBar>(form, "progress").Value);
            // A line without a marker is not handled.
            Assert.False((bool)Call(form, "HandleOperationLine", "Copying 10%"));
        }

        [Fact]
        public void EngineError_TurnsEngineMarkersIntoMessages()
        {
            Assert.Equal("The operation was cancelled.", Call(form, "EngineError", new OperationCanceledException()));
            Assert.Equal("The password is incorrect or the backup may be damaged.", Call(form, "EngineError", new Exception("DALVIDEX_AUTH_FAILED: Incorrect password")));
            Assert.StartsWith("The selected files exceed vault capacity.", (string)Call(form, "EngineError", new Exception("DALVIDEX_VAULT_CAPACITY: 5")));
            Assert.StartsWith("Some cloud files are still online-only.", (string)Call(form, "EngineError", new Exception("DALVIDEX_CLOUD_OFFLINE: a")));
            // The DALVIDEX_STATE line is dropped and the remaining message is trimmed.
            Assert.Equal("Disk 4 not found", Call(form, "EngineError", new Exception("DALVIDEX_STATE=running\nDisk 4 not found\n")));
        }

        [Fact]
        public void AuthRetry_TakesOnlyAuthenticationFailuresOfReadingCommands()
        {
            Action<string> done = r => { };
            // An error that is not an authentication failure gets no retry.
            Assert.False((bool)Call(form, "AuthRetry", "--password-stdin verify \"a.dk2\"", "p\r\n", done, null, new Exception("Disk 4 not found")));
            // An authentication failure of restore gets no retry either.
            Assert.False((bool)Call(form, "AuthRetry", "--password-stdin restore \"a.dk2\" --disk 1", "p\r\n", done, null, new Exception("DALVIDEX_AUTH_FAILED")));
            // The retry a reading command gets is VerifyDiskImage's wrong-password case.
            Assert.Empty(dialogs.Seen);
        }

        [Fact]
        public void ToolsPage_LogToggle_ShowsTheActivityLogOnceEachTimeItIsChecked()
        {
            Call(form, "ShowPage", "Tools");
            var body = Get<FlowLayoutPanel>(form, "body");
            var toggle = Descendants(body).OfType<CheckBox>().Single();
            // Checking the toggle must add exactly one block, and unchecking must remove it. Two
            // rounds show that nothing accumulates.
            int blocks = body.Controls.Count;
            for (int round = 0; round < 2; round++)
            {
                toggle.Checked = true;
                Assert.Equal(blocks + 1, body.Controls.Count);
                Assert.True(Get<TextBox>(form, "activity").Visible);
                toggle.Checked = false;
                Assert.Equal(blocks, body.Controls.Count);
            }
        }

        [Fact]
        public void LockVault_ASecondTryAfterATimeoutWaitsForTheSameAcknowledgment()
        {
            // A vault helper that is still busy at the first "unmount" and acknowledges the second.
            var helper = Process.Start(new ProcessStartInfo("/bin/sh", "-c \"read a; read b; echo DALVIDEX_MOUNT_CLOSING\"") { UseShellExecute = false, RedirectStandardInput = true, RedirectStandardOutput = true });
            // MountedArchive is a private nested type. true allows its non-public constructor.
            var mount = Activator.CreateInstance(typeof(MainForm).GetNestedType("MountedArchive", All), true);
            Set(mount, "Process", helper); Set(mount, "Input", helper.StandardInput); Set(mount, "Writable", true); Set(mount, "Drive", "V:\\"); Set(mount, "Archive", "v.dkv");
            // The first close is not acknowledged: it returns false and produces exactly one
            // "still in use" dialog.
            Assert.False((bool)Call(form, "CloseMount", mount));
            Assert.Contains("The vault is still in use.", Assert.Single(dialogs.Seen));
            // The second close receives the acknowledgment, returns true and adds no dialog.
            Assert.True((bool)Call(form, "CloseMount", mount));
            Assert.Single(dialogs.Seen);
        }

        [Fact]
        public void ReportCenter_CloseButtonKeepsItsMarginInTheDockedBar()
        {
            using (var center = new ReportCenterForm())
            {
                center.Show(); center.Width += 120; Application.DoEvents();
                // The button's right edge must stay 12 pixels inside its bar after the window
                // grows by 120.
                var close = Descendants(center).OfType<Button>().Single(b => b.Text == "Kapat");
                Assert.Equal(close.Parent.ClientSize.Width - 12, close.Right);
            }
        }

        // Answers every window other than the main form once: Handle may act on it (a click that
        // opens another modal window goes through BeginInvoke, as the timer does not tick inside
        // its own handler), otherwise it is closed with OK. Seen records each window's texts.
        sealed class Dialogs : IDisposable
        {
            /// <summary>
            /// A WinForms timer ticks on the UI thread, every 50 ms here, including while a modal
            /// loop runs.
            /// </summary>
            readonly System.Windows.Forms.Timer timer = new System.Windows.Forms.Timer { Interval = 50 };
            /// <summary>
            /// Each form is answered once even if it is still visible at the next tick.
            /// </summary>
            readonly HashSet<Form> handled = new HashSet<Form>();
            public readonly List<string> Seen = new List<string>();
            public Func<Form, bool> Handle = f => false;
            public Dialogs(Form main)
            {
                timer.Tick += delegate
                {
                    // A snapshot is taken, since Handle may open or close forms while the loop
                    // runs.
                    foreach (Form f in Application.OpenForms.Cast<Form>().ToArray())
                    {
                        if (f == main || !f.Visible || handled.Contains(f)) continue;
                        Seen.Add(f.Text + "|" + Texts(f));
                        handled.Add(f);
                        // Setting DialogResult on a modal form closes it.
                        if (!Handle(f)) f.DialogResult = DialogResult.OK;
                    }
                };
                timer.Start();
            }
            public void Dispose() { timer.Stop(); timer.Dispose(); }
        }
    }
}
