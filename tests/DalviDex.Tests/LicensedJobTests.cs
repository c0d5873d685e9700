using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Web.Script.Serialization;
using System.Windows.Forms;
using DalviDex;
using Xunit;
using static DalviDex.Tests.FormTesting;

namespace DalviDex.Tests
{
    // The licensed backup and disk jobs. Each test calls the job's handler itself: the licence gate
    // (SafeUiAction → AllowLicensedAction) stays in force and refuses them from the window's buttons.
    public partial class MainWindowTests
    {
        // Answers a file dialog: types the path (a folder keeps the suggested name) and presses Open or Save
        // (through BeginInvoke: Save may ask before it overwrites).
        static bool FileDialog(Form f, string path)
        {
            // The file name box is the first editable ComboBox (DropDown style). With none, the
            // form is not a file dialog, and false lets the next answerer try it.
            var name = Descendants(f).OfType<ComboBox>().FirstOrDefault(c => c.DropDownStyle == ComboBoxStyle.DropDown);
            if (name == null) return false;
            // For an existing folder, the dialog's suggested name is joined onto it. The system
            // backup test relies on this to get its Windows-System-*.dk2 name.
            name.Text = Directory.Exists(path) ? Path.Combine(path, name.Text) : path;
            // Trimming '&' lets mnemonic captions such as "&Save" match.
            f.BeginInvoke(new Action(Descendants(f).OfType<Button>().First(b => b.Text.Trim('&') == "Open" || b.Text.Trim('&') == "Save").PerformClick));
            return true;
        }
        // Answers the password dialog, in both its forms (create and unlock).
        static bool Password(Form f, string password)
        {
            if (!(f is KeyPasswordDialog)) return false;
            // Every masked box gets the same password, so the create form's confirmation box
            // matches its first box.
            foreach (var box in f.Controls.OfType<TextBox>().Where(t => t.UseSystemPasswordChar)) box.Text = password;
            f.Controls.OfType<Button>().First(b => b.Text == "Continue" || b.Text == "Unlock").PerformClick();
            return true;
        }
        // Starts a handler with the file dialogs answered in turn from paths, the password dialog
        // with password and any other window by more; waits until the window is idle again.
        void Job(string handler, string password, Queue<string> paths, Func<Form, bool> more = null)
        {
            // A path is dequeued only after FileDialog has answered with it. Until then it is only
            // peeked, so a dialog that is not a file dialog consumes nothing. With the queue
            // empty, file dialogs get the work folder. The answerers are tried in order: file
            // dialog, then password, then the test's own.
            dialogs.Handle = f => FileDialog(f, paths.Count > 0 ? paths.Peek() : work) && paths.Dequeue() != null || Password(f, password) || more != null && more(f);
            Call(form, handler, null, EventArgs.Empty);
            Pump(() => !Get<bool>(form, "busy"));
            // DoEvents runs messages still queued after busy clears, so the status label is
            // current before the asserts read it.
            Application.DoEvents();
        }
        // Opens the page that lists the disks, refreshes the list and selects a disk, as a user does.
        void SelectDisk(string page, string number)
        {
            Call(form, "ShowPage", page);
            Call(form, "RefreshDisks", null, null);
            Pump(() => !Get<bool>(form, "busy"));
            // Single throws unless exactly one listed disk carries that number.
            Get<ListView>(form, "disks").Items.Cast<ListViewItem>().Single(i => (string)i.Tag == number).Selected = true;
        }
        /// <summary>
        /// Decrypts an archive through the engine's export command into a raw image with a new GUID
        /// name, so several exports in one test never collide, and returns its bytes.
        /// </summary>
        byte[] Export(string archive, string password)
        {
            string raw = Path.Combine(work, "export-" + Guid.NewGuid().ToString("N") + ".img");
            Run("--password-stdin export " + WindowsCommandLine.Quote(archive) + " --out " + WindowsCommandLine.Quote(raw), password + "\r\n");
            return File.ReadAllBytes(raw);
        }
        static Queue<string> Paths(params string[] paths) { return new Queue<string>(paths); }

        [Theory]
        [InlineData(false)]
        [InlineData(true)]
        public void BackupSelectedDisk_ExportsBackToTheDisk_AlsoFromItsSplitParts(bool split)
        {
            // 3 << 20 is 3 MiB, so 1 MiB parts (1L << 20) must produce more than one part file.
            byte[] original = Bytes(3 << 20);
            Disk(original);
            SelectDisk("Disk Image", "1");
            if (split) Set(form, "manualSplitBytes", 1L << 20);
            string archive = Path.Combine(work, "disk1.dk2");
            Job("BackupDisk", "pw-10", Paths(archive));
            Assert.Equal("Completed", Status);
            // A split backup's .dk2 begins with "SDSXSPL1" and its data lives in disk1.*.part*.dp
            // files. An unsplit one has neither.
            Assert.Equal(split, File.ReadAllText(archive).StartsWith("SDSXSPL1"));
            Assert.Equal(split, Directory.GetFiles(work, "disk1.*.part*.dp").Length > 1);
            // The export must rebuild the same bytes, from the parts in the split case.
            Assert.Equal(original, Export(archive, "pw-10"));
        }

        [Fact]
        public void PackageRawImage_ExportsBackToTheImage()
        {
            byte[] original = Bytes(500000);
            string raw = Path.Combine(work, "raw.img"), archive = Path.Combine(work, "packed.dk2");
            File.WriteAllBytes(raw, original);
            // The two file dialogs come in order: the raw image to open, then the archive to save.
            Job("PackImage", "pw-11", Paths(raw, archive));
            Assert.Equal(original, Export(archive, "pw-11"));
        }

        [Fact]
        public void BackUpSystemVolume_SavesTheCVolumeUnderItsWindowsSystemName()
        {
            byte[] image = Bytes(2 << 20);
            // Disk 1 is a system SSD whose C: volume starts at 1 MiB and is 512 KiB long.
            Disk(image, 1, "SSD", true, "[{\"Drive\":\"C:\",\"Offset\":1048576,\"Size\":524288}]");
            Job("SystemBackup", "pw-12", Paths(work));
            string archive = Directory.GetFiles(work, "Windows-System-*.dk2").Single();
            // Only the volume's extent is expected, image bytes 1048576 to 1572863, not the whole
            // disk.
            Assert.Equal(image.Skip(1 << 20).Take(524288).ToArray(), Export(archive, "pw-12"));
        }

        [Fact]
        public void SelectFiles_MakesAnArchiveThatListsAndExtractsThem_WithAChecksumLineForSha256sum()
        {
            string source = Path.Combine(work, "docs"); Directory.CreateDirectory(source);
            string a = Path.Combine(source, "a.txt"), b = Path.Combine(source, "b.txt"), archive = Path.Combine(work, "docs.dkf");
            File.WriteAllText(a, "alpha"); File.WriteAllText(b, "beta");
            // Both source files go into the first dialog's name box as one quoted list. The
            // options dialog is answered as a plain, non-writable archive.
            Job("BackupFiles", "pw-13", Paths("\"" + a + "\" \"" + b + "\"", archive), FileOptions(false));
            var listed = new JavaScriptSerializer().Deserialize<List<Dictionary<string, object>>>(Run("--password-stdin file-list " + WindowsCommandLine.Quote(archive), "pw-13\r\n"));
            Assert.Equal(new[] { "a.txt", "b.txt" }, listed.Select(e => (string)e["path"]).OrderBy(p => p));
            string restored = Path.Combine(work, "restored");
            Run("--password-stdin file-extract " + WindowsCommandLine.Quote(archive) + " " + WindowsCommandLine.Quote(restored), "pw-13\r\n");
            Assert.Equal("beta", File.ReadAllText(Path.Combine(restored, "b.txt")));
            // The backup writes a .sha256 file next to the archive holding a single line.
            // sha256sum -c runs in the work folder so the archive name in that line resolves, and
            // exit code 0 means the hash matches.
            Assert.Single(File.ReadAllLines(archive + ".sha256"));
            using (var check = Process.Start(new ProcessStartInfo("sha256sum", "-c docs.dkf.sha256") { WorkingDirectory = work, UseShellExecute = false }))
            { check.WaitForExit(); Assert.Equal(0, check.ExitCode); }
        }
        // Answers the backup options dialog: no parts, and a writable vault or not.
        static Func<Form, bool> FileOptions(bool writable)
        {
            return f =>
            {
                if (!(f is SplitOptionsDialog)) return false;
                // Single throws if a caption changes, so the test fails rather than leaving an
                // option at its default.
                Descendants(f).OfType<CheckBox>().Single(c => c.Text == "Create as a writable encrypted vault").Checked = writable;
                Descendants(f).OfType<CheckBox>().Single(c => c.Text == "Split the backup into parts").Checked = false;
                Descendants(f).OfType<Button>().Single(c => c.Text == "Apply").PerformClick();
                return true;
            };
        }

        [Fact]
        public void SelectFiles_AsAWritableVault_MakesADkv_AndRefusesAnExistingName()
        {
            string file = Path.Combine(work, "a.txt"), vault = Path.Combine(work, "docs.dkv");
            File.WriteAllText(file, "alpha");
            Job("BackupFiles", "pw-14", Paths(file, vault), FileOptions(true));
            var listed = new JavaScriptSerializer().Deserialize<List<Dictionary<string, object>>>(Run("--password-stdin file-list " + WindowsCommandLine.Quote(vault), "pw-14\r\n"));
            Assert.Equal("a.txt", listed.Single()["path"]);
            byte[] made = File.ReadAllBytes(vault);
            // Seen is cleared so the refusal message can only come from the second run.
            dialogs.Seen.Clear();
            Job("BackupFiles", "pw-14", Paths(file, vault), FileOptions(true));
            Assert.Contains(dialogs.Seen, d => d.Contains("Choose a new name. Existing vaults are not overwritten."));
            // The existing vault must stay byte for byte as the first run made it.
            Assert.Equal(made, File.ReadAllBytes(vault));
        }

        [Fact]
        public void CloneDisk_CopiesTheSourceOntoTheTarget_AndNeverOffersTheSystemDisk()
        {
            byte[] original = Bytes(1 << 20);
            // Disk 3 is the system SSD. Disk 1 is the selected source.
            Disk(original, 1); string target = Disk(new byte[1 << 20], 2); Disk(new byte[1 << 20], 3, "SSD", true);
            SelectDisk("Disks", "1");
            string[] offered = null;
            // The target picker's items are recorded by their Number. Returning false lets Dialogs
            // close the picker with OK, so the clone proceeds.
            Job("CloneDisk", null, Paths(), f => { if (f.Text == "Select target disk") offered = Descendants(f).OfType<ComboBox>().Single().Items.Cast<object>().Select(i => Get<string>(i, "Number")).ToArray(); return false; });
            // Only disk 2 is offered: neither the source nor the system disk appears.
            Assert.Equal(new[] { "2" }, offered);
            Assert.Equal(original, File.ReadAllBytes(target));
        }

        [Fact]
        public void SmartMigration_BringsTheVolumeOntoTheTarget()
        {
            byte[] source = Bytes(2 << 20);
            Disk(source, 1, "HDD", false, "[{\"Drive\":\"D:\",\"Offset\":1048576,\"Size\":524288}]"); string target = Disk(new byte[2 << 20], 2);
            SelectDisk("Disks", "1");
            Job("SmartMigration", null, Paths());
            // The target's JSON is read back for where the migrated volume ended up.
            // JavaScriptSerializer returns JSON arrays as ArrayList.
            var volume = (Dictionary<string, object>)((System.Collections.ArrayList)new JavaScriptSerializer().Deserialize<Dictionary<string, object>>(File.ReadAllText(Path.Combine(work, "disks", "disk2.json")))["Volumes"])[0];
            // The source volume's 512 KiB from offset 1 MiB must match the target's bytes at the
            // recorded Offset and Size.
            Assert.Equal(source.Skip(1 << 20).Take(524288), File.ReadAllBytes(target).Skip(Convert.ToInt32(volume["Offset"])).Take(Convert.ToInt32(volume["Size"])));
            Assert.Contains(dialogs.Seen, d => d.Contains("Smart Migration completed. The source disk was not modified."));
        }

        [Fact]
        public void SecureErase_ZeroesAnHdd_AndGivesAnSsdTheSanitizeMessageOnly()
        {
            byte[] original = Bytes(1 << 20);
            string hdd = Disk(original, 1), ssd = Disk(original, 2, "SSD");
            // Each TextPrompt gets "1" and is accepted with OK.
            Func<Form, bool> passes = f => { if (!(f is TextPrompt)) return false; Descendants(f).OfType<TextBox>().Single().Text = "1"; f.DialogResult = DialogResult.OK; return true; };
            SelectDisk("Disks", "1");
            Job("WipeDisk", null, Paths(), passes);
            // The HDD image must be entirely zero bytes.
            Assert.True(File.ReadAllBytes(hdd).All(b => b == 0));
            SelectDisk("Disks", "2");
            Job("WipeDisk", null, Paths(), passes);
            Assert.Contains(dialogs.Seen, d => d.StartsWith("SSD erase support|"));
            // The SSD only gets the "SSD erase support" message, and its image keeps the original
            // bytes.
            Assert.Equal(original, File.ReadAllBytes(ssd));
        }
    }
}
