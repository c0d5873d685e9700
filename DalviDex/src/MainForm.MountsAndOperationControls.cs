/*
 * Mounts encrypted images and vaults as drive letters through a separate helper process, and runs
 * the pause, resume and cancel buttons for backups in progress. MountImagePath starts
 * DalviDexMount.exe and sends the password on its standard input. It waits on a background worker
 * for the ready line, then records a MountedArchive in mountedArchives. MountedDrivesCard,
 * CloseMount and CloseMountedArchives work from that list and close a mount by writing "unmount"
 * to the same input stream. Split and vault options are saved as small files under local
 * application data, and values outside their ranges fall back when read. A 500 ms timer refreshes
 * the operation buttons from a control file, which is either the manual one made by
 * BeginOperationControl or the one named by an active scheduled run.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Security.Principal;
using System.Text;
using System.Web.Script.Serialization;
using System.Windows.Forms;

namespace DalviDex {
    internal sealed partial class MainForm : Form {
        /// <summary>
        /// A path ending in .dkv is always treated as a writable vault, whatever the caller passed.
        /// The create flag matters only for writable mounts. The capacity is sent to the helper
        /// only when create is set, and its default of 21474836480 bytes is 20 GiB.
        /// </summary>
        private void MountImagePath(string archive, bool writable = false, bool create = false, long capacity = 21474836480L) {
            writable = writable || archive.EndsWith(".dkv", StringComparison.OrdinalIgnoreCase);
            // The busy check comes before any dialog. SetBusy(true) further down keeps it set
            // until the helper reports its result, so a second mount cannot start in the meantime.
            if (busy) { MessageBox.Show(this, T("Wait for the current operation to finish, then open the vault.", "Devam eden işlem tamamlandıktan sonra kasayı açın."), "DalviDex", MessageBoxButtons.OK, MessageBoxIcon.Information); return; }
            // The archive comparison ignores case. Entries whose helper has already exited are
            // skipped, so a mount that has died does not stop the archive from being mounted
            // again.
            var existing = mountedArchives.FirstOrDefault(m => string.Equals(m.Archive, archive, StringComparison.OrdinalIgnoreCase) && !m.Process.HasExited);
            if (existing != null) { Process.Start(new ProcessStartInfo("explorer.exe", existing.Drive) { UseShellExecute = true }); return; }
            bool readOnlyVault = false;
            // Only opening an existing vault checks the license. If the remaining days are zero or
            // fewer, or the check throws, the vault opens read-only. Creating a new vault is not
            // checked here.
            if (writable && !create) {
                try { readOnlyVault = LicenseGate.RemainingDays() <= 0; }
                catch { readOnlyVault = true; }
            }
            // Read-only images go through ArchiveParts.Resolve, and a failure there is shown to
            // the user before anything else happens. Vault paths are used exactly as given.
            try { if (!writable) archive = ArchiveParts.Resolve(archive); }
            catch (Exception ex) { MessageBox.Show(this, ex.Message, "DalviDex"); return; }
            string dokan = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles), @"Dokan\Dokan Library-2.3.1\dokan2.dll");
            string system = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.System), "dokan2.dll");
            // Either location of dokan2.dll is enough to go ahead.
            if (!File.Exists(system) && !File.Exists(dokan)) { MessageBox.Show(this, T("The virtual-drive component is missing. Run the latest DalviDex installer to install the signed Dokan driver.", "Sanal sürücü bileşeni eksik. İmzalı Dokan sürücüsünü kurmak için güncel DalviDex kurulumunu çalıştırın."), "DalviDex", MessageBoxButtons.OK, MessageBoxIcon.Information); return; }
            string mount = null;
            using (var choose = new Form { Text = writable ? T("Open encrypted vault", "Şifreli kasayı aç") : T("Open encrypted image as a drive", "Şifreli imajı sürücü olarak aç"), Size = new Size(530, 245), StartPosition = FormStartPosition.CenterParent, FormBorderStyle = FormBorderStyle.FixedDialog, MaximizeBox = false, Icon = Icon }) {
                var warning = new Label { Text = readOnlyVault ? T("Your license period has ended. This vault opens read-only so you can copy and recover your files. Activate a license to edit it.", "Lisans süresi dolmuş. Dosyalarınızı kopyalayıp kurtarabilmeniz için kasa salt okunur açılır. Düzenlemek için lisansı etkinleştirin.") : writable ? T("Copy files into this drive to encrypt them as they are written. Lock the vault when finished. Other applications can access files while it is open.", "Dosyaları bu sürücüye kopyalayın; yazılırken şifrelenirler. İşiniz bitince kasayı kilitleyin. Açıkken diğer uygulamalar da dosyalara erişebilir.") : T("Browse and copy files without extracting the complete image. The backup stays read-only. NTFS and FAT are supported; encrypted BitLocker volumes and exFAT are not supported.", "İmajı tamamen çıkarmadan dosyaları görüntüleyin ve kopyalayın. Yedek salt okunur kalır. NTFS ve FAT desteklenir; BitLocker ile kilitli bölümler ve exFAT desteklenmez."), Location = new Point(20, 20), Size = new Size(470, 75) };
                var drive = new ComboBox { DropDownStyle = ComboBoxStyle.DropDownList, Location = new Point(20, 104), Width = 170 };
                // DriveInfo names have the form "M:\", which matches the candidate format below,
                // and they are upper-cased so the Contains check is exact.
                string[] used = DriveInfo.GetDrives().Select(d => d.Name.ToUpperInvariant()).ToArray();
                // Letters M through Z are offered if Windows does not use them and no tracked
                // mount holds them. For example, if M: is a USB stick and a vault is on N:, the
                // list starts at O:\.
                for (char letter = 'M'; letter <= 'Z'; letter++) {
                    string candidate = letter + @":\";
                    if (!used.Contains(candidate) && !mountedArchives.Any(m => string.Equals(m.Drive, candidate, StringComparison.OrdinalIgnoreCase))) drive.Items.Add(candidate);
                }
                // Returning here disposes the dialog through the using block, and no helper has
                // been started yet.
                if (drive.Items.Count == 0) { MessageBox.Show(this, T("No available drive letter.", "Kullanılabilir sürücü harfi yok.")); return; }
                drive.SelectedIndex = 0;
                var ok = new Button { Text = T("Open drive", "Sürücüyü aç"), Location = new Point(305, 145), Size = new Size(170, 36), DialogResult = DialogResult.OK };
                choose.Controls.AddRange(new Control[] { warning, drive, ok });
                choose.AcceptButton = ok;
                if (DialogDesign.Show(choose, this) != DialogResult.OK) return;
                // The selection is a string such as "O:\". The same string is passed to the helper
                // and later to Explorer.
                mount = Convert.ToString(drive.SelectedItem);
            }
            // A null password means the user stopped. Nothing has been started at this point, so
            // returning leaves no state behind.
            string pass = AskPassword(create);
            if (pass == null) return;
            var helper = new Process();
            // For example, creating C:\v.dkv on O:\ with the default capacity gives the arguments
            // --vault-create "C:\v.dkv" "O:\" 21474836480. A read-only image gets no mode flag,
            // only the two quoted paths.
            helper.StartInfo = new ProcessStartInfo(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "DalviDexMount.exe"),
                (writable ? (create ? "--vault-create " : readOnlyVault ? "--vault-open-ro " : "--vault-open ") : "") + Quote(archive) + " " + Quote(mount) + (create ? " " + capacity.ToString(CultureInfo.InvariantCulture) : "")) {
                // Standard input carries the password first and later the unmount command.
                // Standard output carries the status lines read by this file, and standard error
                // is collected as it arrives.
                UseShellExecute=false,CreateNoWindow=true,RedirectStandardInput=true,RedirectStandardOutput=true,RedirectStandardError=true,StandardOutputEncoding=System.Text.Encoding.UTF8,StandardErrorEncoding=System.Text.Encoding.UTF8
            };
            // This is assigned on the worker thread once the helper starts. The cancel handler
            // checks it for null because Cancel can be clicked before that happens.
            StreamWriter mountInput = null;
            StringBuilder errors = new StringBuilder();
            // This form is not in a using block because the close-after-write branch shows it
            // again after the worker finishes.
            Form waiting = new Form { Text = writable ? T("Opening encrypted vault", "Şifreli kasa açılıyor") : T("Opening encrypted image", "Şifreli imaj açılıyor"), Size = new Size(560, 260), StartPosition = FormStartPosition.CenterParent, FormBorderStyle = FormBorderStyle.FixedDialog, ControlBox = false, Icon = Icon };
            var detail = new Label { Text = writable ? T("Opening the encrypted vault…", "Şifreli kasa açılıyor…") : T("Verifying the encrypted image before opening…", "Açılmadan önce şifreli imaj doğrulanıyor…"), Location = new Point(20, 20), Size = new Size(510, 100) };
            var bar = new ProgressBar { Location = new Point(20, 134), Size = new Size(510, 18), Style = ProgressBarStyle.Marquee };
            var cancel = new Button { Text = T("Cancel", "İptal"), Location = new Point(350, 185), Size = new Size(160, 34) };
            waiting.Controls.AddRange(new Control[] { detail, bar, cancel });
            // Set only by the cancel handler. The completion handler reads it so that it does not
            // register a mount the user has cancelled.
            bool cancelledOpen = false;
            // Cancelling first writes an empty line to the helper and waits up to 5 s for it to
            // exit. Only then is the helper killed, so that it can remove the drive itself before
            // it is forced to stop.
            cancel.Click += delegate {
                if (MessageBox.Show(waiting, writable ? T("Cancel opening this vault?", "Kasayı açma işlemi iptal edilsin mi?") : T("Cancel opening this image? The backup stays unchanged.", "İmajı açma işlemi iptal edilsin mi? Yedek değiştirilmez."), T("Cancel opening", "Açmayı iptal et"), MessageBoxButtons.YesNo, MessageBoxIcon.Question) != DialogResult.Yes) return;
                cancelledOpen = true;
                waiting.Text = T("Cancelling…", "İptal ediliyor…");
                detail.Text = T("Removing the temporary drive safely…", "Geçici sürücü güvenli şekilde kaldırılıyor…");
                cancel.Enabled = false;
                try { if (mountInput != null) { mountInput.WriteLine(); mountInput.Flush(); } } catch { }
                try { if (!helper.HasExited) helper.WaitForExit(5000); } catch { }
                try { if (!helper.HasExited) helper.Kill(); } catch { }
                // Closing the modal dialog returns control from ShowDialog, but the worker's
                // completion handler still runs once the helper's output ends.
                waiting.DialogResult = DialogResult.Cancel;
                waiting.Close();
            };
            SetBusy(true);
            // Error lines come in on a thread-pool thread, so they are appended under a lock on
            // the builder.
            helper.ErrorDataReceived += delegate(object sender, DataReceivedEventArgs e) { if (e.Data != null) lock (errors) { errors.AppendLine(e.Data); } };
            // DoWork blocks on the helper's first output line away from the UI thread.
            // RunWorkerCompleted then runs back on the UI thread, because the worker was started
            // from it.
            var starter = new System.ComponentModel.BackgroundWorker();
            starter.DoWork += delegate(object sender, System.ComponentModel.DoWorkEventArgs e) {
                // Any failure to start the helper or to send the password is swallowed here. The
                // ReadLine below then returns null or throws, and either way the result is false.
                try { helper.Start(); helper.BeginErrorReadLine(); mountInput = helper.StandardInput; mountInput.WriteLine(pass); mountInput.Flush(); } catch { }
                pass = "0000000000000000";
                // The helper signals a finished mount with a first line on standard output that
                // starts DALVIDEX_MOUNT_READY (followed by =X:\). Any other line, end of stream or
                // exception is treated as a failed open.
                try { string line = helper.StandardOutput.ReadLine(); e.Result = line != null && line.StartsWith("DALVIDEX_MOUNT_READY", StringComparison.Ordinal); }
                catch { e.Result = false; }
            };
            // This runs on the UI thread once the ready line, a failure, or end of output comes
            // in.
            starter.RunWorkerCompleted += delegate(object sender, System.ComponentModel.RunWorkerCompletedEventArgs e) {
                // Calling Close on a form shown with ShowDialog hides it without disposing it,
                // which is why the same window can be shown again further down.
                SetBusy(false); waiting.Close();
                // After a cancel, only a vault that was being created has its file deleted.
                // Existing archives and vaults are left alone.
                if (cancelledOpen) { if (create) { try { File.Delete(archive); } catch { } } return; }
                if (e.Result is bool && (bool)e.Result) {
                    // The option is read at this point, not when the mount began.
                    bool closeAfterWrite = writable && chkCloseAfterVaultWrite.Checked;
                    // The helper process and its input stream are stored so that CloseMount can
                    // send "unmount" later and read the acknowledgment.
                    var mounted = new MountedArchive { Archive = archive, Drive = mount, Process = helper, Input = mountInput, Writable = writable };
                    mountedArchives.Add(mounted);
                    Job job = CurrentJob();
                    // A writable mount becomes the current job's output, and the jobs are saved
                    // right away.
                    if (writable && job != null) { job.Output = archive; SaveJobs(); }
                    Process.Start(new ProcessStartInfo("explorer.exe", mount) { UseShellExecute = true });
                    if (closeAfterWrite) {
                        waiting.Text = T("Files saved; closing vault", "Dosyalar kaydedildi; kasa kapatılıyor");
                        detail.Text = T("Waiting for applications to finish using this drive…", "Bu sürücüyü kullanan uygulamalar tamamlanmasını bekliyor…");
                        bar.Style = ProgressBarStyle.Marquee;
                        cancel.Visible = false;
                        waiting.ControlBox = false;
                        waiting.Show(this);
                        // This second worker runs while the drive stays open, so the UI thread is
                        // not blocked while it waits for the vault to close.
                        var watcher = new System.ComponentModel.BackgroundWorker();
                        watcher.DoWork += delegate {
                            // Progress code 800 shows the blocking step while it runs; a second
                            // report, once it is done, shows its result. If the deny step throws,
                            // only the first report stands, and the wait for the helper still goes
                            // ahead.
                            watcher.ReportProgress(800);
                            try { watcher.ReportProgress(100, DenyFileVaultArchiveReads(archive)); } catch { }
                            // The wait is at most 36 polls of 20 s each, which is 12 minutes. Only
                            // a line exactly equal to DALVIDEX_MOUNT_CLOSING, the helper exiting,
                            // or an exception ends it early. Any other line is read and discarded.
                            for (int i = 0; i < 36; i++) {
                                try { if (helper.HasExited || (helper.StandardOutput.Peek() >= 0 && helper.StandardOutput.ReadLine() == "DALVIDEX_MOUNT_CLOSING")) return; }
                                catch { return; }
                                System.Threading.Thread.Sleep(20000);
                            }
                            // When the time runs out, the helper itself is asked to unmount.
                            try { if (!helper.HasExited) { mountInput.WriteLine("unmount"); mountInput.Flush(); } } catch { }
                        };
                        // Only the code matters here: 800 shows the text for the blocking step,
                        // and any other code shows the final text. The result passed as user state
                        // is not shown.
                        watcher.ProgressChanged += delegate(object s, System.ComponentModel.ProgressChangedEventArgs pe) {
                            detail.Text = pe.ProgressPercentage == 800 ? T("Blocking openings of this vault…", "Bu kasayı yanlışlıkla açmayı engelliyor…") : T("Normal applications can no longer copy this vault. The drive will close automatically after active apps finish; Task Manager may still inspect it.", "Normal uygulamalar artık bu kasayı kopyalayamaz. Açık uygulamalar bitince sürücü otomatik kapanır; Görev Yöneticisi inceleyebilir.");
                        };
                        // Completion runs on the UI thread. It removes the mount through
                        // CloseMount and then hides the window.
                        watcher.RunWorkerCompleted += delegate { CloseMount(mounted); waiting.Close(); };
                        // This must be set before RunWorkerAsync, because ReportProgress throws
                        // when progress reporting is off.
                        watcher.WorkerReportsProgress = true;
                        watcher.RunWorkerAsync();
                    } else waiting.Close();
                } else MessageBox.Show(this, T("The image could not be opened. Verify the password, choose the first part, and make sure the image was not modified after its verification record was created.", "İmaj açılamadı. Şifreyi doğrulayın, ilk parçayı seçin ve doğrulama kaydı oluşturulduktan sonra imajın değiştirilmediğinden emin olun."), Text, MessageBoxButtons.OK, MessageBoxIcon.Error);
            };
            // The worker starts before ShowDialog, so the helper's output is read while the modal
            // dialog runs the message loop.
            starter.RunWorkerAsync();
            waiting.ShowDialog(this);
        }
        /// <summary>
        /// Entries whose helper has exited are removed first, so a drive that closed by itself gets
        /// no card.
        /// </summary>
        private void MountedDrivesCard() {
            mountedArchives.RemoveAll(m => m.Process.HasExited);
            if (mountedArchives.Count == 0) return;
            foreach (var mounted in mountedArchives.ToArray()) {
                // Each delegate keeps its own mount, so each card's buttons act only on that
                // drive.
                var selected = mounted;
                // The second button is labelled "Lock vault" for writable mounts and "Close drive"
                // for read-only ones, and both go through CloseMount.
                ActionCard(T("Open drive: ", "Açık sürücü: ") + selected.Drive, Path.GetFileName(selected.Archive), T("Browse files", "Dosyaları görüntüle"), delegate { Process.Start(new ProcessStartInfo("explorer.exe", selected.Drive) { UseShellExecute = true }); }, selected.Writable ? T("Lock vault", "Kasayı kilitle") : T("Close drive", "Sürücüyü kapat"), delegate {
                    CloseMount(selected);
                });
            }
        }
        /// <summary>
        /// A writable vault must confirm "DALVIDEX_MOUNT_CLOSING" within 5 seconds and then exit
        /// within 6 seconds. If it does not, the mount is kept and false is returned, so data is
        /// never cut off by a kill. A read-only mount that does not exit in time is killed instead.
        /// </summary>
        private bool CloseMount(MountedArchive mount) {
            try {
                if (!mount.Process.HasExited) {
                    // The unmount command is sent to both kinds of mount. Only writable ones wait
                    // for an acknowledgment.
                    mount.Input.WriteLine("unmount");
                    mount.Input.Flush();
                    if (mount.Writable) {
                        // A read left pending by an earlier timed-out attempt is awaited again,
                        // since a second read cannot start while it runs.
                        var acknowledgment = mount.Acknowledgment ?? mount.Process.StandardOutput.ReadLineAsync();
                        // If the read finishes within 5 s, the pending task is cleared. If not, it
                        // is kept on the mount and awaited again by the next attempt.
                        mount.Acknowledgment = acknowledgment.Wait(5000) ? null : acknowledgment;
                        // A timeout, or any line other than DALVIDEX_MOUNT_CLOSING, keeps the
                        // mount in the list and returns false after telling the user.
                        if (mount.Acknowledgment != null || acknowledgment.Result != "DALVIDEX_MOUNT_CLOSING") { MessageBox.Show(this, T("The vault is still in use. Finish copying and close documents opened from this drive, then lock it again.", "Kasa hâlâ kullanılıyor. Kopyalamayı bitirin ve bu sürücüden açılan belgeleri kapatın; ardından yeniden kilitleyin."), "DalviDex", MessageBoxButtons.OK, MessageBoxIcon.Information); return false; }
                    }
                    // A read-only helper that does not exit within 6 s is killed. A writable one
                    // stays listed and false is returned.
                    if (!mount.Process.WaitForExit(6000)) {
                        if (mount.Writable) return false;
                        mount.Process.Kill();
                    }
                }
            }
            catch (Exception ex) { if (mount.Writable) { MessageBox.Show(this, T("The vault could not be safely closed: ", "Kasa güvenli biçimde kapatılamadı: ") + ex.Message, "DalviDex"); return false; } }
            // This is reached when the helper has exited or been killed, or after a read-only
            // mount threw an exception, which is swallowed here.
            mountedArchives.Remove(mount);
            mount.Process.Dispose();
            return true;
        }
        /// <summary>
        /// All writable vaults are closed first. The first one that fails returns false at once and
        /// leaves every remaining mount open, read-only ones included. The second loop then closes
        /// what is left without checking the results and always returns true.
        /// </summary>
        private bool CloseMountedArchives() {
            foreach (var mounted in mountedArchives.Where(m => m.Writable).ToArray()) if (!CloseMount(mounted)) return false;
            foreach (var mounted in mountedArchives.ToArray()) CloseMount(mounted);
            return true;
        }

        /// <summary>
        /// A JSON object of long values stored under LocalApplicationData\DalviDex, using the keys
        /// "writable", "capacity" and "split".
        /// </summary>
        private static string FileVaultOptionsPath {
            get { return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "DalviDex", "file-vault-options.json"); }
        }
        /// <summary>
        /// A missing file, bad JSON or a missing key returns the fallback. "writable" is reduced to
        /// 0 or 1, so a stored 5 reads as 0. "split" allows 0 or values from 1 MiB to 1 TiB. Any
        /// other key allows 1 MiB to 64 TiB, so a capacity of 524288 returns the fallback.
        /// </summary>
        private static long LoadFileVaultOption(string key, long fallback) {
            try {
                var saved = new JavaScriptSerializer().Deserialize<Dictionary<string, long>>(File.ReadAllText(FileVaultOptionsPath));
                long valueRead = saved[key];
                return key == "writable" ? (valueRead == 1 ? 1 : 0) : key == "split" ? (valueRead == 0 || (valueRead >= 1048576 && valueRead <= 1099511627776) ? valueRead : fallback) : (valueRead >= 1048576 && valueRead <= 70368744177664 ? valueRead : fallback);
            }
            catch { return fallback; }
        }
        private void ConfigureFileBackupOptions(object sender, EventArgs e) {
            // The page is rebuilt only when the dialog was confirmed, so that the card shows the
            // new format.
            if (ChooseFileBackupOptions()) ShowPage("Files & Windows");
        }
        private bool ChooseFileBackupOptions() {
            using (var options = new SplitOptionsDialog(manualFileSplitBytes, Icon, true, manualWritableVault, manualVaultCapacity)) {
                if (DialogDesign.Show(options, this) != DialogResult.OK) return false;
                manualWritableVault = options.Writable;
                // A writable vault always stores a split of 0, so a saved part size only applies
                // when archives are chosen.
                manualFileSplitBytes = manualWritableVault ? 0 : options.Bytes;
                manualVaultCapacity = options.Capacity;
                Directory.CreateDirectory(Path.GetDirectoryName(FileVaultOptionsPath));
                // The three keys written here are the same ones LoadFileVaultOption reads.
                File.WriteAllText(FileVaultOptionsPath, new JavaScriptSerializer().Serialize(new Dictionary<string, long>{{"writable", manualWritableVault ? 1 : 0},{"capacity", manualVaultCapacity},{"split", manualFileSplitBytes}}));
                return true;
            }
        }
        /// <summary>
        /// Command names must stand as whole words in the arguments. For example, with
        /// manualFileSplitBytes at 4294967296, "file-backup a b" becomes "--split-bytes 4294967296
        /// file-backup a b". file-backup takes the file split before the full-backup commands are
        /// checked, and any other command passes through unchanged.
        /// </summary>
        private string ApplyBackupSplit(string arguments) {
            bool fileBackup = System.Text.RegularExpressions.Regex.IsMatch(arguments, @"(?:^|\s)file-backup(?:\s|$)");
            bool completeBackup = System.Text.RegularExpressions.Regex.IsMatch(arguments, @"(?:^|\s)(create|pack|backup-system)(?:\s|$)");
            long size = fileBackup ? manualFileSplitBytes : (completeBackup ? manualSplitBytes : 0);
            return size > 0 ? "--split-bytes " + size.ToString(CultureInfo.InvariantCulture) + " " + arguments : arguments;
        }
        private void FileBackupOptionsCard() {
            // The subtitle shows the vault capacity when a writable vault is chosen, and otherwise
            // describes the archive format and the current split.
            ActionCard(T("Advanced backup options", "Gelişmiş yedekleme seçenekleri"), manualWritableVault ? T("Files and folders will be saved as an editable .dkv vault. Maximum capacity: ", "Dosya ve klasörler düzenlenebilir .dkv kasasına kaydedilecek. En fazla kapasite: ") + SplitLabel(manualVaultCapacity) : T("Choose an encrypted backup archive, optional parts, or a writable encrypted vault. Disk and Windows backups keep their image format.", "Yedek biçimi: .dkf şifreli arşiv · " + SplitLabel(manualFileSplitBytes) + ". Dosya veya klasör seçtikten sonra biçimi değiştirebilirsiniz."), T("Backup options", "Yedekleme seçenekleri"), ConfigureFileBackupOptions);
        }
        /// <summary>
        /// Holds a single number as plain text, separate from the JSON file for file-vault options.
        /// </summary>
        private static string SplitFile { get { return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),@"DalviDex\split-options.txt"); } }
        /// <summary>
        /// Uses the same range as the file split: 0, or from 1 MiB to 1 TiB. Anything unreadable or
        /// out of range counts as 0, which means a single file.
        /// </summary>
        private static long LoadSplitBytes() {
            try { long value; return long.TryParse(File.ReadAllText(SplitFile), out value) && (value==0 || (value>=1048576 && value<=1099511627776)) ? value : 0; } catch { return 0; }
        }
        private void ConfigureSplit(object sender, EventArgs e) {
            // The dialog opens in non-file mode, and only Bytes is read back from it.
            using (var options = new SplitOptionsDialog(manualSplitBytes, Icon, false, false, 21474836480L)) {
                if (DialogDesign.Show(options, this) != DialogResult.OK) return;
                manualSplitBytes = options.Bytes;
                Directory.CreateDirectory(Path.GetDirectoryName(SplitFile));
                File.WriteAllText(SplitFile, manualSplitBytes.ToString(CultureInfo.InvariantCulture));
                MessageBox.Show(this, manualSplitBytes == 0 ? T("New manual backups will use one file.", "Yeni elle başlatılan yedekler tek dosya olacak.") : T("New manual backups will use encrypted parts. Maximum size: ", "Yeni elle başlatılan yedekler şifreli parçalara bölünecek. En fazla boyut: ") + SplitLabel(manualSplitBytes), T("Backup options", "Yedekleme seçenekleri"));
            }
        }
        /// <summary>
        /// Whole multiples of 1 GiB are shown in GB, and everything else as whole MB rounded down.
        /// For example, 3221225472 gives "3 GB" and 1610612736 gives "1536 MB".
        /// </summary>
        private string SplitLabel(long bytes) { return bytes == 0 ? T("Single file", "Tek dosya") : (bytes % (1024L * 1024L * 1024L) == 0 ? (bytes / (1024L * 1024L * 1024L)) + " GB" : (bytes / (1024L * 1024L)) + " MB"); }
        private void SplitOptionsCard() {
            ActionCard(T("Advanced options", "Gelişmiş seçenekler"), T("Choose an optional MB/GB part size for manual backups. Each scheduled plan has its own setting.", "Elle başlatılan yedekler için isteğe bağlı MB/GB parça boyutu seçin. Her otomatik planın ayarı ayrıdır."), T("Split backup / single file", "Parçalı yedek / tek dosya"), ConfigureSplit);
        }
        /// <summary>
        /// If the first 8 bytes match the ASCII marker, the rest of the file is read as JSON and
        /// its "total" is returned, and such files over 64 MiB plus 8 bytes return 0. Any other
        /// file returns its length. Every error returns 0.
        /// </summary>
        private static long ArchiveBytes(string path) {
            try {
                using (var stream = File.OpenRead(path)) {
                    byte[] header = new byte[8];
                    if (stream.Read(header, 0, 8) == 8 && System.Text.Encoding.ASCII.GetString(header) == "SDSXSPL1") {
                        if (stream.Length > 64L * 1024 * 1024 + 8) return 0;
                        // The reader continues from offset 8, so the JSON is read starting right
                        // after the marker.
                        using (var reader = new StreamReader(stream, System.Text.Encoding.UTF8))
                            return Convert.ToInt64(new JavaScriptSerializer{MaxJsonLength=64*1024*1024}.Deserialize<Dictionary<string,object>>(reader.ReadToEnd())["total"]);
                    }
                    return stream.Length;
                }
            } catch { return 0; }
        }
        /// <summary>
        /// The controls start hidden and disabled. The 500 ms timer is what shows them, through
        /// RefreshOperationControls, once a control file exists.
        /// </summary>
        private void BuildOperationControls(Panel footer) {
            operationFooter = footer;
            BuildPhaseMetrics(footer);
            operationDetail = new Label { Dock = DockStyle.Top, Height = 24, AutoEllipsis = true, ForeColor = muted };
            var row = new FlowLayoutPanel { Dock = DockStyle.Bottom, Height = 35, WrapContents = false };
            pauseOperation = OperationButton(T("Pause", "Duraklat"), "paused");
            resumeOperation = OperationButton(T("Resume", "Devam et"), "running");
            cancelOperation = OperationButton(T("Cancel backup", "Yedeği iptal et"), "cancel");
            row.Controls.AddRange(new Control[] { pauseOperation, resumeOperation, cancelOperation });
            // BringToFront changes the z-order, and the z-order decides the order in which the
            // footer's docked controls are laid out.
            footer.Controls.Add(operationDetail); footer.Controls.Add(row); operationDetail.BringToFront(); status.BringToFront();
            pauseOperation.Enabled = resumeOperation.Enabled = cancelOperation.Enabled = false;
            row.Visible = operationDetail.Visible = false; if (phaseMetrics!=null) phaseMetrics.Visible=false;
            operationTip.SetToolTip(pauseOperation, T("Pause at the next safe checkpoint. Source disk locks stay held until resume or cancel.", "Bir sonraki güvenli noktada duraklar. Kaynak disk kilidi, devam edilene veya iptal tamamlanana kadar korunur."));
            operationTimer = new Timer { Interval = 500 }; operationTimer.Tick += delegate { RefreshOperationControls(); UpdateHeartbeat(); }; operationTimer.Start();
        }
        /// <summary>
        /// The command string is kept by the click handler and later written into the control file
        /// as is. Cancel gets a wider red button.
        /// </summary>
        private Button OperationButton(string label, string command) {
            var button = new Button { Text = label, Size = new Size(command == "cancel" ? 155 : 110, 30), FlatStyle = FlatStyle.Flat, BackColor = command == "cancel" ? Color.FromArgb(184, 35, 47) : accent, ForeColor = Color.White };
            button.Click += delegate { RequestOperation(command); }; return button;
        }
        /// <summary>
        /// Only the listed commands get a control file. file-list, verify and file-verify are
        /// marked read-only, which changes the cancel wording and the phase shown on resume.
        /// </summary>
        private void BeginOperationControl(string args) {
            if (!System.Text.RegularExpressions.Regex.IsMatch(args, @"(?:^|\s)(create|pack|backup-system|file-backup|vault-backup|file-incremental|upload-ftps|upload-s3|export|verify|file-list|file-restore|file-extract|file-verify)(?:\s|$)")) return;
            manualReadOnly = System.Text.RegularExpressions.Regex.IsMatch(args, @"(?:^|\s)(file-list|verify|file-verify)(?:\s|$)");
            // The path returned by Create is stored in manualControl, which
            // RefreshOperationControls checks before it looks at scheduled runs.
            manualControl = OperationControl.Create(false); manualPaused = false; SetPhase("prepare"); operationDetail.Text = ""; RefreshOperationControls();
        }
        /// <summary>
        /// The file is removed and the field cleared, so the next timer tick can switch to a
        /// scheduled run or hide the controls.
        /// </summary>
        private void EndOperationControl() { OperationControl.Remove(manualControl); manualControl = null; manualPaused = false; RefreshOperationControls(); }
        /// <summary>
        /// Trailing separators are trimmed so that a folder shows its own name, so
        /// "C:\Data\Photos\" shows "Photos". An unknown phase shows "Processing".
        /// </summary>
        private string DetailText(string phase, string file) {
            string action = phase == "verify" || phase == "archive-verify" ? T("Verifying encrypted archive", "Şifreli arşiv doğrulanıyor") :
                phase == "decrypt-write" ? T("Decrypting and writing disk image", "Şifre çözülüyor ve disk imajı yazılıyor") :
                phase == "output-verify" ? T("Verifying written image", "Yazılan imaj doğrulanıyor") :
                phase == "scan" ? T("Scanning", "Kaynak taranıyor") : phase == "backup" ? T("Backing up", "Yedekleniyor") :
                phase == "restore" ? T("Restoring files", "Dosyalar geri yükleniyor") : phase == "compare" ? T("Comparing changes", "Değişiklikler karşılaştırılıyor") :
                phase == "verify" ? T("Verifying backup", "Yedek doğrulanıyor") : phase == "disk-plan" ? T("Preparing disk map", "Disk haritası hazırlanıyor") :
                phase == "disk-read" ? T("Reading disk sectors", "Disk sektörleri okunuyor") : T("Processing", "İşleniyor");
            return action + (string.IsNullOrEmpty(file) ? "" : " · " + Path.GetFileName(file.TrimEnd('\\','/')));
        }
        /// <summary>
        /// Returns true when the line was a progress, detail or state line, so the caller can leave
        /// it out of the normal output.
        /// </summary>
        private bool HandleOperationLine(string line) {
            if (HandleMeasuredProgress(line)) return true;
            // The prefix "DALVIDEX_DETAIL=" is 16 characters long, and the JSON follows it. UI
            // updates are marshalled with BeginInvoke because this runs on the output reader
            // thread.
            if (line.StartsWith("DALVIDEX_DETAIL=")) {
                try {
                    var detail = new JavaScriptSerializer().Deserialize<Dictionary<string,object>>(line.Substring(16));
                    string text = DetailText(Convert.ToString(detail["phase"]), Convert.ToString(detail["file"]));
                    BeginInvoke(new Action(delegate { operationDetail.Text = text; operationTip.SetToolTip(operationDetail, text + "\n" + Convert.ToString(detail["file"])); SetState(T("Working: ", "İşleniyor: ") + Convert.ToString(detail["phase"]), progress.Value); }));
                } catch { }
                return true;
            }
            if (line.StartsWith("DALVIDEX_STATE=")) {
                // Any state line containing "paused" counts as paused, and every other state line
                // counts as running.
                bool paused = line.Contains("paused");
                BeginInvoke(new Action(delegate { manualPaused = paused; SetPhase(manualReadOnly ? "verify" : "backup"); RefreshOperationControls(); }));
                return true;
            }
            return false;
        }
        /// <summary>
        /// The manual control file comes first. Without one, the run selected in the schedule list
        /// is used if it is active, and otherwise the first active run file found under
        /// CommonApplicationData\DalviDex\Runs.
        /// </summary>
        private void RefreshOperationControls() {
            if (pauseOperation == null) return;
            pauseOperation.Text = T("Pause","Duraklat"); resumeOperation.Text = T("Resume","Devam et"); cancelOperation.Text = manualReadOnly ? T("Cancel operation","İşlemi iptal et") : T("Cancel backup","Yedeği iptal et");
            string control = manualControl; bool paused = manualPaused;
            Dictionary<string,object> scheduledRun = null;
            if (string.IsNullOrEmpty(control)) {
                    try {
                        string runs=Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData),@"DalviDex\Runs");
                        if (scheduleList!=null && !scheduleList.IsDisposed && scheduleList.SelectedItems.Count>0) {
                            var selected=ReadPlanRun(PlanValue((Dictionary<string,object>)scheduleList.SelectedItems[0].Tag,"Id"));
                            if (IsActiveRun(selected)) scheduledRun=selected;
                        }
                        if (scheduledRun==null && Directory.Exists(runs)) foreach (string file in Directory.GetFiles(runs,"*.json")) {
                        var run=ReadPlanRun(Path.GetFileNameWithoutExtension(file)); if (IsActiveRun(run)) {scheduledRun=run;break;}
                    }
                    if (scheduledRun!=null) {
                        control=PlanValue(scheduledRun,"ControlFile"); paused=PlanValue(scheduledRun,"Status")=="paused";
                        UpdateScheduledActivity(scheduledRun);
                        string text=DetailText(PlanValue(scheduledRun,"Phase"),PlanValue(scheduledRun,"CurrentFile"));
                        operationDetail.Text=text; operationTip.SetToolTip(operationDetail,text+"\n"+PlanValue(scheduledRun,"CurrentFile")); SetState(T("Scheduled backup: ",	"Otomatik yedek: ")+RunLabel(scheduledRun),ReadPercent(scheduledRun));
                    }
                } catch {}
            }
            // Only a control path that is valid and still exists shows the controls.
            // RequestOperation writes to displayControl.
            displayControl = OperationControl.Valid(control) && File.Exists(control) ? control : null;
            string value = OperationControl.Read(displayControl); bool visible = displayControl != null;
            pauseOperation.Parent.Visible = visible; operationDetail.Visible = visible; if (phaseMetrics!=null) phaseMetrics.Visible = visible;
            // Row 3 of the parent table grows to 140 while the controls are visible and shrinks
            // back to 48 otherwise.
            var layout=operationFooter.Parent as TableLayoutPanel; if (layout!=null && layout.RowStyles.Count>3) layout.RowStyles[3].Height=visible?140:48;
            // For example, when the file reads "paused", Pause is off and Resume and Cancel are
            // on. When it reads "cancel", all three are off.
            pauseOperation.Enabled = visible && !paused && value != "paused" && value != "cancel"; resumeOperation.Enabled = visible && (paused || value == "paused") && value != "cancel"; cancelOperation.Enabled = visible && value != "cancel";
            if (visible && value == "cancel") status.Text = T("Cancelling backup; releasing source and restoring services…", "Yedek iptal ediliyor; kaynak erişimi ve hizmetler geri açılıyor…");
        }
        /// <summary>
        /// A missing or unreadable progress value counts as 0 percent.
        /// </summary>
        private int ReadPercent(Dictionary<string,object> run){int value;return int.TryParse(PlanValue(run,"Progress"),out value)?value:0;}
        /// <summary>
        /// A run is active only if its status is running, paused or cancelling and its control file
        /// path is valid.
        /// </summary>
        private bool IsActiveRun(Dictionary<string,object> run){ string s=PlanValue(run,"Status"); return (s=="running"||s=="paused"||s=="cancelling") && OperationControl.Valid(PlanValue(run,"ControlFile")); }
        /// <summary>
        /// Refreshing first means the command goes to the current control file. Only cancel asks
        /// for confirmation, and a failed write is shown in a message box.
        /// </summary>
        private void RequestOperation(string command) {
            RefreshOperationControls(); if (displayControl == null) return;
            if (command == "cancel" && MessageBox.Show(this, manualReadOnly ? T("Cancel archive reading? Your backup stays unchanged.","Arşiv okuma işlemi iptal edilsin mi? Yedeğiniz değiştirilmez.") : T("Cancel this running backup? An unfinished backup will be removed. Existing completed backups stay unchanged.", "Çalışan yedek iptal edilsin mi? Tamamlanmamış yedek kaldırılır. Önceden tamamlanan yedekler korunur."), T("Cancel backup", "Yedeği iptal et"), MessageBoxButtons.YesNo, MessageBoxIcon.Question) != DialogResult.Yes) return;
            try {
                OperationControl.Write(displayControl, command);
                status.Text = command == "paused" ? T("Pause requested…", "Duraklatma isteniyor…") : command == "running" ? T("Resuming backup…", "Yedek devam ettiriliyor…") : T("Cancelling backup…", "Yedek iptal ediliyor…");
                RefreshOperationControls();
            }
            catch (Exception exception) { MessageBox.Show(this, exception.Message, "DalviDex"); }
        }
        /// <summary>
        /// Returns null both when the key is missing and when its value is null. Otherwise it
        /// returns the value converted to a string.
        /// </summary>
        private static string HealthValue(Dictionary<string,object> data,string key){ object v; return data.TryGetValue(key,out v) && v!=null?Convert.ToString(v):null; }
    }
}
