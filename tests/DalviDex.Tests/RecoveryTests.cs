/*
 * Drives RecoveryForm through its own buttons against four disk description files and their
 * images, kept in a per-test folder named by DALVIDEX_STANDIN_DISKS. The constructor shows the
 * form and waits until four disks are listed and the refresh button is enabled again. A 50 ms
 * timer records the title and text of every other visible window in seen, then hands the window to
 * the answer delegate, which each test may replace. Click waits on seen, so a step passes once the
 * expected message has been shown. Static helpers such as DiskToolScript, IsBitLockerStatus,
 * ExecuteSanitizeFlow and ValidateEraseDisk are called directly.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading;
using System.Windows.Forms;
using DalviDexRecovery;
using Xunit;
using static DalviDex.Tests.FormTesting;

namespace DalviDex.Tests
{
    // DalviDexRecovery.exe's jobs through RecoveryForm's own buttons, with the engine stand-in beside
    // the tests and stand-in disks; the program's dialogs are answered by a timer.
    [Collection("Forms")]
    public class RecoveryTests : IDisposable
    {
        /// <summary>
        /// Unique per instance; it holds the disk folder and any archives, and is deleted on
        /// teardown.
        /// </summary>
        readonly string work = Path.Combine(Path.GetTempPath(), "dalvidex-recovery-" + Guid.NewGuid().ToString("N"));
        readonly string disks;
        /// <summary>
        /// Each distinct "title|text" of a window shown so far, in order. Click and the assertions
        /// search it, so a message still counts after its window has closed.
        /// </summary>
        readonly List<string> seen = new List<string>();
        /// <summary>
        /// Windows answered once are skipped on later ticks. A window for which answer returned
        /// null is not added, so it is offered again.
        /// </summary>
        readonly HashSet<Form> handled = new HashSet<Form>();
        /// <summary>
        /// A Windows Forms timer raises Tick on the UI thread, so its handler can work with the
        /// form and dialogs directly.
        /// </summary>
        readonly System.Windows.Forms.Timer timer = new System.Windows.Forms.Timer { Interval = 50 };
        // The test's answer to a window: true handled, false answered with OK, null asked again later.
        Func<Form, bool?> answer = f => false;
        readonly RecoveryForm form;

        public RecoveryTests()
        {
            disks = Path.Combine(work, "disks"); Directory.CreateDirectory(disks);
            // Disk 0 is boot and system (the recovery environment disk), disk 1 a SATA HDD, disk 2
            // a SATA SSD and disk 3 an offline NVMe SSD. Together they cover each case the restore
            // and sanitize tests need.
            Disk(0, "NVMe", "SSD", ",\"IsBoot\":true,\"IsSystem\":true"); Disk(1, "SATA", "HDD", ""); Disk(2, "SATA", "SSD", ""); Disk(3, "NVMe", "SSD", ",\"IsOffline\":true");
            // Set before the form exists so its first refresh reads these four disks.
            Environment.SetEnvironmentVariable("DALVIDEX_STANDIN_DISKS", disks);
            timer.Tick += delegate
            {
                // ToArray copies the list because setting DialogResult closes a modal window and
                // changes OpenForms while it is being walked.
                foreach (Form f in Application.OpenForms.Cast<Form>().ToArray())
                {
                    if (f == form || !f.Visible || handled.Contains(f)) continue;
                    string text = f.Text + "|" + Texts(f);
                    if (!seen.Contains(text)) seen.Add(text);
                    bool? done = answer(f);
                    // Null leaves the window unhandled, so it is asked again on the next tick.
                    if (done == null) continue;
                    // false means the test did not act on the window, so it gets OK. true means
                    // answer has already dealt with it.
                    handled.Add(f); if (done == false) f.DialogResult = DialogResult.OK;
                }
            };
            timer.Start();
            form = new RecoveryForm(); form.Show();
            // Waits for the opening refresh to finish: four rows and the refresh button enabled
            // again.
            Pump(() => DiskList.Items.Count == 4 && Idle);
        }
        public void Dispose()
        {
            // The timer stops first so it does not answer windows while the form is closing.
            timer.Stop(); timer.Dispose();
            // Errors while closing are ignored so teardown does not hide the test's own result.
            try { form.Close(); form.Dispose(); } catch { }
            try { Directory.Delete(work, true); } catch { }
        }

        void Disk(int number, string bus, string media, string flags)
        {
            // 2 << 20 is 2,097,152 bytes, and byte i is (i × number) mod 251. Disks with different
            // numbers therefore hold different bytes, and disk 0 is all zeros.
            File.WriteAllBytes(Path.Combine(disks, "disk" + number + ".img"), Enumerable.Range(0, 2 << 20).Select(i => (byte)(i * number % 251)).ToArray());
            // flags is spliced right after BusType, so it must be empty or begin with a comma.
            // Volumes is always empty.
            File.WriteAllText(Path.Combine(disks, "disk" + number + ".json"), "{\"Number\":" + number + ",\"FriendlyName\":\"Disk " + number + "\",\"SerialNumber\":\"S" + number + "\",\"UniqueId\":\"U" + number + "\",\"MediaType\":\"" + media + "\",\"BusType\":\"" + bus + "\"" + flags + ",\"Volumes\":[]}");
        }
        /// <summary>
        /// Reads a private field of the form under test by name.
        /// </summary>
        T Field<T>(string name) { return (T)typeof(RecoveryForm).GetField(name, All).GetValue(form); }
        ListView DiskList { get { return Field<ListView>("disks"); } }
        /// <summary>
        /// The refresh button being enabled is taken to mean no job is running.
        /// </summary>
        bool Idle { get { return Field<Button>("refresh").Enabled; } }
        /// <summary>
        /// Select(-1) clears the selection, since no row has index -1.
        /// </summary>
        void Select(int disk) { foreach (ListViewItem i in DiskList.Items) i.Selected = i.Index == disk; }
        // Clicks a button of the form and waits until a shown text holds the expected words.
        void Click(string button, string expected)
        {
            Field<Button>(button).PerformClick();
            Pump(() => seen.Any(s => s.Contains(expected)) && Idle);
        }
        // Answers the file dialog with a path and the password dialog with a password.
        static bool FileAndPassword(Form f, string path, string password)
        {
            // A file dialog is recognised by an editable combo box together with a Save or Open
            // button, with '&' trimmed for the access key. The path goes into the name box and the
            // accept button is pressed.
            var name = Descendants(f).OfType<ComboBox>().FirstOrDefault(c => c.DropDownStyle == ComboBoxStyle.DropDown);
            var accept = Descendants(f).OfType<Button>().FirstOrDefault(b => b.Text.Trim('&') == "Save" || b.Text.Trim('&') == "Open");
            if (name != null && accept != null) { name.Text = path; accept.PerformClick(); return true; }
            // The password dialog is recognised by its type. Its first text box gets the password
            // and its accept button is pressed.
            if (f is KeyPasswordDialog) { Descendants(f).OfType<TextBox>().First().Text = password; f.AcceptButton.PerformClick(); return true; }
            // Any other window returns false, and the timer answers it with OK.
            return false;
        }
        string DiskArchive(string password)
        {
            string raw = Path.Combine(work, "raw.img"), archive = Path.Combine(work, "disk.dk2"), output;
            // 3 << 20 is 3,145,728 zero bytes used as the raw input.
            File.WriteAllBytes(raw, new byte[3 << 20]);
            // The paths are wrapped in plain quotes, the password line goes in on stdin, and the
            // pack must exit with 0.
            Assert.Equal(0, ProgramRun.Run("DalviDexEngine.exe", "--password-stdin pack \"" + raw + "\" --out \"" + archive + "\" --mode full --compression fast", password + "\r\n", out output));
            return archive;
        }

        [Fact]
        public void RefreshDisksListsEveryDiskAndMarksTheRecoveryEnvironmentDisk()
        {
            // Column 5 holds the status: the boot and system disk is named as the recovery
            // environment disk, and the offline disk as Offline.
            Assert.Equal(new[] { "Recovery environment disk", "Online", "Online", "Offline" }, DiskList.Items.Cast<ListViewItem>().Select(i => i.SubItems[5].Text));
            // Disk 2 is rewritten as offline, and disk 3 loses its description file while its
            // image stays. The list therefore follows the description files.
            Disk(2, "SATA", "SSD", ",\"IsOffline\":true"); File.Delete(Path.Combine(disks, "disk3.json"));
            Field<Button>("refresh").PerformClick();
            Pump(() => DiskList.Items.Count == 3 && Idle);
            Assert.Equal(new[] { "Recovery environment disk", "Online", "Offline" }, DiskList.Items.Cast<ListViewItem>().Select(i => i.SubItems[5].Text));
            // Columns 1 to 3 are "FriendlyName / SerialNumber", media type and bus type.
            Assert.Equal(new[] { "Disk 2 / S2", "SSD", "SATA" }, DiskList.Items[2].SubItems.Cast<ListViewItem.ListViewSubItem>().Skip(1).Take(3).Select(x => x.Text));
        }

        /// <summary>
        /// Uses disk 1, answers the save dialog with the archive path and the password prompt with
        /// recovery-pw, then verifies the archive with the same password.
        /// </summary>
        [Fact]
        public void CreateFullDiskBackupWritesAnArchiveTheEngineVerifies()
        {
            string archive = Path.Combine(work, "Disk-1.dk2"), output;
            answer = f => FileAndPassword(f, archive, "recovery-pw");
            Select(1);
            Click("backupSystemDisk", "Full disk archive created.");
            // The engine gets the same disk folder through DALVIDEX_STANDIN_DISKS.
            Assert.Equal(0, ProgramRun.Run("DalviDexEngine.exe", "--password-stdin verify \"" + archive + "\"", "recovery-pw\r\n", out output, "DALVIDEX_STANDIN_DISKS", disks));
        }

        /// <summary>
        /// Disk 0 is refused as the recovery environment disk and disk 2 is refused outside WinPE.
        /// disk2.img must stay unchanged byte for byte.
        /// </summary>
        [Fact]
        public void RestoreDiskArchiveOutsideWinPEWritesNothing()
        {
            string archive = DiskArchive("pw"); byte[] before = File.ReadAllBytes(Path.Combine(disks, "disk2.img"));
            answer = f => FileAndPassword(f, archive, "pw");
            Select(0);
            Click("restore", "The recovery environment disk cannot be the target.");
            Select(2);
            Click("restore", "Disk restore must run from the recovery USB.");
            Assert.Equal(before, File.ReadAllBytes(Path.Combine(disks, "disk2.img")));
        }

        [Fact]
        public void RestoreWindowsToDiskRefusesTheRecoveryEnvironmentDisk()
        {
            Select(0);
            Click("restoreBlank", "The recovery environment disk cannot be erased.");
        }

        /// <summary>
        /// Four prompt answers are queued. "C" and "C:\" are not in letter-and-colon form, while
        /// "S:" reaches the confirmation naming the S: volume, which is cancelled.
        /// </summary>
        [Fact]
        public void RepairBootAcceptsOnlyDriveLetters()
        {
            var letters = new Queue<string>(new[] { "C", "S:", @"C:\", "S:" });
            answer = f =>
            {
                // The prompt is closed with OK right here, and true stops the timer from answering
                // it again.
                if (f is TextPrompt) { Descendants(f).OfType<TextBox>().First().Text = letters.Dequeue(); f.DialogResult = DialogResult.OK; return true; }
                if (Texts(f).Contains("Windows boot files will be rebuilt on S: volume.")) { f.DialogResult = DialogResult.Cancel; return true; }
                return false;
            };
            Click("repairBoot", "Enter a drive letter such as C:.");
            Click("repairBoot", "Windows boot files will be rebuilt on S: volume.");
            // An empty queue shows the prompt opened four times over the two clicks.
            Assert.Empty(letters);
        }

        /// <summary>
        /// No selection, a SATA SSD and an offline NVMe SSD give three different refusals. The NVMe
        /// disk passes the type check and is stopped only by the WinPE check.
        /// </summary>
        [Fact]
        public void NvmeSanitizeTakesOnlyAnNvmeSsdAndOnlyInWinPE()
        {
            Select(-1);
            Click("sanitize", "Select a target NVMe SSD.");
            Select(2);
            Click("sanitize", "This operation is available only for NVMe SSDs.");
            Select(3);
            Click("sanitize", "NVMe Sanitize is available only in DalviDex Recovery running in WinPE.");
        }

        /// <summary>
        /// Disk 1 is an HDD and is refused by type. Disk 2, a SATA SSD, passes the type check and
        /// is refused outside WinPE.
        /// </summary>
        [Fact]
        public void SataSanitizeTakesOnlyASataSsdAndOnlyInWinPE()
        {
            Select(1);
            Click("sataSanitize", "This operation is available only for SATA SSDs.");
            Select(2);
            Click("sataSanitize", "SATA SSD Sanitize is available only in DalviDex Recovery running in WinPE.");
        }

        /// <summary>
        /// Opens the disk tools window for disk 2, presses its Çevrimiçi al button once, and closes
        /// the window after the refusal has been shown. Both expected texts must then be in seen.
        /// </summary>
        [Fact]
        public void DiskToolsRefuseChangesOutsideWinPE()
        {
            bool clicked = false;
            answer = f =>
            {
                // Other windows, such as the one shown after the button press, get OK.
                if (!f.Text.StartsWith("Disk ve bölüm araçları")) return false;
                // The status line is filled once the partitions were read (or could not be).
                var buttons = Descendants(f).OfType<Button>().ToList(); string status = f.Controls[2].Text;
                // Returning null waits for a later tick, until the partition read has finished and
                // every button is enabled.
                if (status == "" || status.EndsWith("okunuyor…") || !buttons.All(b => b.Enabled)) return null;
                // BeginInvoke posts the click so it runs after this tick's handler returns, not
                // inside it. clicked limits it to one press.
                if (!clicked) { clicked = true; f.BeginInvoke(new Action(() => buttons.First(b => b.Text == "Çevrimiçi al").PerformClick())); }
                // The window stays open and is asked again each tick until the refusal text
                // appears in seen.
                if (!seen.Any(s => s.Contains("Bu araç kurtarma USB'sinden açılmalıdır."))) return null;
                f.BeginInvoke(new Action(() => buttons.First(b => b.Text == "Kapat").PerformClick()));
                return true;
            };
            Select(2);
            Descendants(form).OfType<Button>().First(b => b.Text == "Disk araçları").PerformClick();
            Pump(() => Idle);
            Assert.Contains(seen, s => s.Contains("Disk çevrimiçi alınacak."));
            Assert.Contains(seen, s => s.Contains("İşlem tamamlanamadı: Bu araç kurtarma USB'sinden açılmalıdır."));
        }

        /// <summary>
        /// A form built while language.txt holds "tr" shows Turkish title, button and column texts.
        /// The form built before the file existed stays English, so the language is read when the
        /// form is constructed.
        /// </summary>
        [Fact]
        public void TheFormIsTurkishWhenLanguageTxtBesideTheProgramSaysTr()
        {
            // The file sits in the test output folder beside the program. finally deletes it so
            // later tests get English.
            string file = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "language.txt");
            File.WriteAllText(file, "tr");
            try
            {
                using (RecoveryForm turkish = new RecoveryForm())
                {
                    Button refresh = (Button)typeof(RecoveryForm).GetField("refresh", All).GetValue(turkish);
                    ListView list = (ListView)typeof(RecoveryForm).GetField("disks", All).GetValue(turkish);
                    Assert.Equal(new[] { "DalviDex Kurtarma", "Diskleri yenile", "Veri yolu" }, new[] { turkish.Text, refresh.Text, list.Columns[3].Text });
                }
            }
            finally { File.Delete(file); }
            Assert.Equal("Refresh disks", Field<Button>("refresh").Text);
        }

        /// <summary>
        /// Every script starts by selecting the disk and ends with exit, with lines joined by CRLF.
        /// Partition actions add a select partition line, and prepare cleans the disk and makes one
        /// NTFS partition labelled Data. Disk-level actions ignore the partition argument 0.
        /// </summary>
        [Fact]
        public void DiskToolScriptBuildsEachActionAndRefusesTheRest()
        {
            Assert.Equal("select disk 2\r\nonline disk noerr\r\nexit\r\n", RecoveryForm.DiskToolScript(2, "online", 0));
            Assert.Equal("select disk 2\r\nonline disk noerr\r\nclean\r\nconvert gpt\r\ncreate partition primary\r\nformat quick fs=ntfs label=Data\r\nassign\r\nexit\r\n", RecoveryForm.DiskToolScript(2, "prepare", 0));
            Assert.Equal("select disk 2\r\nselect partition 3\r\ndelete partition override\r\nexit\r\n", RecoveryForm.DiskToolScript(2, "delete", 3));
            Assert.Equal("select disk 2\r\nselect partition 3\r\nextend filesystem\r\nexit\r\n", RecoveryForm.DiskToolScript(2, "extend-filesystem", 3));
            // A negative disk number is out of range.
            Assert.Throws<ArgumentOutOfRangeException>(() => RecoveryForm.DiskToolScript(-1, "online", 0));
            // Partition 0 is refused for a partition action.
            Assert.Throws<ArgumentOutOfRangeException>(() => RecoveryForm.DiskToolScript(2, "delete", 0));
            // An action name the method does not build throws ArgumentException.
            Assert.Throws<ArgumentException>(() => RecoveryForm.DiskToolScript(2, "format", 1));
        }

        /// <summary>
        /// A volume counts when Lock Status is Locked or Conversion Status is anything other than
        /// Fully Decrypted. Text without those lines, and null, count as false.
        /// </summary>
        [Fact]
        public void IsBitLockerStatusCountsLockedOrNotFullyDecryptedVolumes()
        {
            Assert.True(RecoveryForm.IsBitLockerStatus("    Conversion Status:    Fully Decrypted\r\n    Lock Status:          Locked\r\n"));
            Assert.True(RecoveryForm.IsBitLockerStatus("    Conversion Status:    Used Space Only Encrypted\r\n    Lock Status:          Unlocked\r\n"));
            Assert.False(RecoveryForm.IsBitLockerStatus("    Conversion Status:    Fully Decrypted\r\n    Lock Status:          Unlocked\r\n"));
            Assert.False(RecoveryForm.IsBitLockerStatus("ERROR: The volume C: could not be opened."));
            Assert.False(RecoveryForm.IsBitLockerStatus(null));
        }

        /// <summary>
        /// ExecuteSanitizeFlow takes whether the disk was already offline, then the offline, erase
        /// and online steps. With false and a rejected erase, the steps are offline, erase, online,
        /// and a second line is appended to the message. With true, online is skipped and a
        /// different line is appended. A failing online step becomes an IOException carrying both
        /// messages.
        /// </summary>
        [Fact]
        public void ExecuteSanitizeFlowBringsBackOnlyADiskThatWasOnline()
        {
            var steps = new List<string>();
            Action offline = () => steps.Add("offline"), online = () => steps.Add("online"), reject = () => { steps.Add("erase"); throw new SanitizeRejectedException("refused"); };
            var wasOnline = Assert.Throws<SanitizeRejectedException>(() => RecoveryForm.ExecuteSanitizeFlow(false, offline, reject, online));
            Assert.Equal(new[] { "offline", "erase", "online" }, steps);
            Assert.Equal("refused\nDisk yeniden çevrimiçi alındı. Silme yapılmadı.", wasOnline.Message);
            steps.Clear();
            var wasOffline = Assert.Throws<SanitizeRejectedException>(() => RecoveryForm.ExecuteSanitizeFlow(true, offline, reject, online));
            Assert.Equal(new[] { "offline", "erase" }, steps);
            Assert.Equal("refused\nDisk önceden çevrimdışıydı; Disk araçlarından çevrimiçi alabilirsiniz.", wasOffline.Message);
            var notRestored = Assert.Throws<IOException>(() => RecoveryForm.ExecuteSanitizeFlow(false, offline, reject, () => { throw new IOException("diskpart failed"); }));
            Assert.Equal("refused\nDisk yeniden çevrimiçi yapılamadı: diskpart failed", notRestored.Message);
            steps.Clear();
            // An exception other than SanitizeRejectedException passes through without the online
            // step, so steps gets only "offline".
            Assert.Throws<InvalidOperationException>(() => RecoveryForm.ExecuteSanitizeFlow(false, offline, () => { throw new InvalidOperationException("unconfirmed"); }, online));
            // A successful erase does not bring the disk back online either, so steps ends as
            // offline, offline, erase.
            RecoveryForm.ExecuteSanitizeFlow(false, offline, () => steps.Add("erase"), online);
            Assert.Equal(new[] { "offline", "offline", "erase" }, steps);
        }

        /// <summary>
        /// The identity is "UniqueId|SerialNumber|Size", here "U2|S2|6291456" (6 × 1,048,576
        /// bytes). The bus name is compared without regard to case, as "sata" passes.
        /// </summary>
        [Fact]
        public void ValidateEraseDiskAcceptsOnlyTheListedNonBootSsdOnTheExpectedBus()
        {
            Func<Dictionary<string, object>> ssd = () => new Dictionary<string, object> { { "UniqueId", "U2" }, { "SerialNumber", "S2" }, { "Size", 6291456L }, { "IsBoot", false }, { "IsSystem", false }, { "BusType", "SATA" }, { "MediaType", "SSD" } };
            // Calls the private static DiskIdentity so each changed disk is checked against its
            // own identity. The refusal then comes from the changed property, not from an identity
            // mismatch.
            Func<IDictionary, string> identity = d => (string)typeof(RecoveryForm).GetMethod("DiskIdentity", All).Invoke(null, new object[] { d });
            RecoveryForm.ValidateEraseDisk(ssd(), "U2|S2|6291456", "sata");
            Assert.Throws<IOException>(() => RecoveryForm.ValidateEraseDisk(ssd(), "U9|S2|6291456", "SATA"));
            // An NVMe bus, HDD media, a boot or system flag, or an empty id with a null serial
            // each make the disk unacceptable.
            foreach (Action<Dictionary<string, object>> change in new Action<Dictionary<string, object>>[] { d => d["BusType"] = "NVMe", d => d["MediaType"] = "HDD", d => d["IsBoot"] = true, d => d["IsSystem"] = true, d => { d["UniqueId"] = ""; d["SerialNumber"] = null; } })
            {
                var disk = ssd(); change(disk);
                Assert.Throws<IOException>(() => RecoveryForm.ValidateEraseDisk(disk, identity(disk), "SATA"));
            }
        }
    }
}
