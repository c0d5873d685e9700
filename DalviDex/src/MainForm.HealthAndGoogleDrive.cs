/*
 * Runs the main window's backup-health, sample-recovery, file-search and Google Drive upload
 * actions, plus helpers that read and change the Windows Unified Write Filter (UWF). Each action
 * handler returns early while `busy` is set. It then collects an archive path and a password from
 * dialogs, calls SetBusy and BeginOperationControl, and moves the slow work into a
 * BackgroundWorker. That worker's completion handler undoes both calls before it shows a result or
 * an error. UploadGoogleDrive and OfferGoogleDriveCopy both end in UploadGoogleDriveArchive, and
 * each opens ShowGoogleDrive first when no account is connected. ReadUwf builds a state dictionary
 * that ValidateUwfPersistentFolder later reads for its list of protected volumes.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Text;
using System.Threading.Tasks;
using System.Web.Script.Serialization;
using System.Windows.Forms;
using Microsoft.Win32;

namespace DalviDex
{
    internal sealed partial class MainForm : Form
    {
        /// <summary>
        /// Runs a sample restore: it validates the chosen backup, extracts it into a new temporary
        /// folder, and compares the extracted files either with a source folder or with the
        /// archive's recorded fingerprints. It then deletes the temporary folder and reports the
        /// combined text.
        /// </summary>
        private void TestRecovery(object sender, EventArgs e)
        {
            // While another operation holds the window, a second one would share the same progress
            // bar and operation control, so the handler does nothing.
            if (busy)
            {
                return;
            }

            string archive;
            using (OpenFileDialog dialog = new OpenFileDialog())
            {
                dialog.Filter = T("File backups|*.dkf;*.dp", "Dosya yedekleri|*.dkf;*.dp");
                dialog.InitialDirectory = BackupDirectory();
                dialog.Title = T("Select a file backup for sample recovery", "Deneme kurtarması için dosya yedeği seçin");
                if (dialog.ShowDialog(this) != DialogResult.OK)
                {
                    return;
                }

                // The resolved path, not the raw dialog selection, is used for validation,
                // extraction and comparison.
                archive = ArchiveParts.Resolve(dialog.FileName);
            }

            string password = AskPassword(false);
            if (password == null)
            {
                return;
            }

            // Cancelling the folder picker is allowed; the IsNullOrWhiteSpace check below treats
            // any blank result as "compare against recorded fingerprints only".
            string originals = ModernFolderPicker.Show(this,
                T("Optional: select the original source folder; Cancel tests archive contents only", "İsteğe bağlı: asıl kaynak klasörü seçin; Vazgeç yalnızca arşiv içeriğini sınar"),
                Environment.GetFolderPath(Environment.SpecialFolder.Personal));

            SetBusy(true);
            BeginOperationControl("file-extract");
            // `manualControl` is read right after BeginOperationControl and captured in a local,
            // so the worker keeps this operation's control file even if the field changes later.
            string control = manualControl;
            SetState(T("Verifying and testing recovery…", "Doğrulama ve deneme kurtarması yapılıyor…"), 0);
            // Marquee style is used because neither validation nor extraction reports a
            // percentage.
            progress.Style = ProgressBarStyle.Marquee;
            System.ComponentModel.BackgroundWorker worker = new System.ComponentModel.BackgroundWorker();
            worker.DoWork += delegate(object s, System.ComponentModel.DoWorkEventArgs args)
            {
                // The validation text comes first and becomes the opening part of the final
                // message; if validation throws, extraction never starts and the error reaches
                // RunWorkerCompleted.
                string result = ReliabilityData.ValidateFile(archive, password, control, Turkish, false);
                // The folder name is "DalviDexRecovery-" plus the first 8 hex digits of a new GUID,
                // so concurrent or repeated tests never share an extraction folder.
                string temporary = Path.Combine(Path.GetTempPath(), "DalviDexRecovery-" + Guid.NewGuid().ToString("N").Substring(0, 8));
                TempCleanup cleanup = null;
                try
                {
                    // The password goes to the runner's standard input with a trailing CRLF for
                    // `--password-stdin`. It is also passed on its own as the last argument. Every
                    // path is wrapped by Quote so spaces survive.
                    CommandRunner.InvokeSafe(null, "--password-stdin --control-file " + Quote(control) + " file-extract " + Quote(archive) + " " + Quote(temporary), password + "\r\n", password);
                    // Cleanup is only scheduled once extraction has returned; if extraction
                    // throws, `cleanup` stays null and the finally block creates it instead.
                    cleanup = TempCleanup.Schedule(temporary);
                    // When a source folder was picked, ReliabilityData.Compare produces the
                    // comparison text; otherwise a fixed "contents match" sentence stands in its
                    // place.
                    string comparison = string.IsNullOrWhiteSpace(originals)
                        ? T("Archive contents match their recorded fingerprints.", "Arşiv içeriği kayıtlı imzalarla eşleşiyor.")
                        : ReliabilityData.Compare(temporary, originals, Turkish);
                    // The result is the validation text, a blank line, then the comparison text,
                    // and the completion handler shows it as is.
                    args.Result = result + "\n\n" + comparison;
                }
                finally
                {
                    // The finally block runs after success and after any failure above. A failed
                    // delete is only reported here; whether the folder is really gone is decided
                    // by the cleanup object on the next line.
                    try { Directory.Delete(temporary, true); } catch (Exception cleanupError) { TempCleanup.Report("Direct restore test cleanup", cleanupError); }
                    // With no cleanup yet, one is created that waits on the runner's process ID;
                    // otherwise that process ID is added to the existing one. A non-null result
                    // means leftovers remain, and the thrown IOException replaces any earlier
                    // exception, so the user sees the cleanup message.
                    cleanup = cleanup == null ? TempCleanup.AfterProcesses(new[] { CommandRunner.ProcessId }) : cleanup.Add(CommandRunner.ProcessId);
                    if (cleanup != null)
                    {
                        throw new IOException(T("Restore verification finished, but temporary restored files could not be removed. Open Settings > Cleanup problem files and remove the listed path after the shown process closes.", "Kurtarma doğrulaması bitti; geçici geri yüklenen dosyalar silinemedi. Listelenen yol, gösterilen süreç kapandıktan sonra Ayarlar > Sorunlu temizlik dosyaları bölümünden kaldırılabilir."));
                    }
                    RestoreSourceKeyProtection.Release();
                }
            };
            worker.RunWorkerCompleted += delegate(object s, System.ComponentModel.RunWorkerCompletedEventArgs result)
            {
                // The operation control and busy flag are released before any message box, so the
                // window is usable again as soon as the user dismisses the result.
                EndOperationControl();
                SetBusy(false);
                progress.Style = ProgressBarStyle.Continuous;
                if (result.Error != null)
                {
                    SetState(T("Recovery test did not complete", "Kurtarma testi tamamlanmadı"), 0);
                    MessageBox.Show(this, result.Error.Message, "DalviDex", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                }
                else
                {
                    SetState(T("Sample recovery completed", "Deneme kurtarması tamamlandı"), 100);
                    MessageBox.Show(this, Convert.ToString(result.Result) + "\n\n" + T("This is a sample test, not a full Windows recovery test. Temporary extracted files were removed.", "Bu örnek dosya testidir; tam Windows kurtarma testi değildir. Geçici çıkarılan dosyalar temizlendi."), "DalviDex", MessageBoxButtons.OK, MessageBoxIcon.Information);
                }
            };
            worker.RunWorkerAsync();
        }

        /// <summary>
        /// Searches the catalogs of one or more selected .dkf backups for file names containing a
        /// query, using one password for all of them. It lists each match as archive, size,
        /// modified time and name.
        /// </summary>
        private void SearchBackups(object sender, EventArgs e)
        {
            if (busy)
            {
                return;
            }

            string[] archives;
            using (OpenFileDialog dialog = new OpenFileDialog())
            {
                dialog.Filter = T("File backups|*.dkf", "Dosya yedekleri|*.dkf"); dialog.Multiselect = true;
                dialog.InitialDirectory = BackupDirectory(); dialog.Title = T("Select dated backups to search", "Aranacak tarihli yedekleri seçin");
                if (dialog.ShowDialog(this) != DialogResult.OK) return;
                archives = dialog.FileNames;
            }

            string query = Prompt(T("Find a file", "Dosya bul"), T("Enter part of the file name:", "Dosya adının bir bölümünü girin:"));
            // An empty or whitespace query stops here, before a password is asked for.
            if (string.IsNullOrWhiteSpace(query)) return;
            string password = AskPassword(false);
            if (password == null) return;
            SetBusy(true); BeginOperationControl("file-list");
            string control = manualControl; progress.Style = ProgressBarStyle.Marquee;
            SetState(T("Authenticating backup catalogs…", "Yedek katalogları doğrulanıyor…"), 0);
            System.ComponentModel.BackgroundWorker worker = new System.ComponentModel.BackgroundWorker();
            worker.DoWork += delegate(object s, System.ComponentModel.DoWorkEventArgs args)
            {
                StringBuilder result = new StringBuilder(); int found = 0;
                // Archives are searched in selection order, so the first 300 rows favour the
                // archives picked first.
                foreach (String archive in archives)
                    foreach (System.Collections.Generic.Dictionary<string,object> item in ReliabilityData.Search(archive, password, control, query))
                    {
                        // Every match is counted but only the first 300 are written. For example,
                        // 450 matches give 300 rows followed by "... 150 more matches were
                        // omitted."
                        found++; if (found <= 300) result.Append(PlanValue(item, "Archive")).Append("  ").Append(PlanValue(item, "Size")).Append("  ").Append(PlanValue(item, "ModifiedUtc")).Append("  ").Append(PlanValue(item, "Name")).Append("\n");
                    }
                if (found == 0) result.Append(T("No matching file was found in the selected backups.", "Seçilen yedeklerde eşleşen dosya bulunamadı."));
                else if (found > 300) result.Append("... ").Append(found - 300).Append(T(" more matches were omitted.", " eşleşme daha gösterilmedi."));
                args.Result = result.ToString();
            };
            // Errors from any archive, such as a wrong password, end the whole search; partial
            // rows are not shown.
            worker.RunWorkerCompleted += delegate(object s, System.ComponentModel.RunWorkerCompletedEventArgs result)
            {
                EndOperationControl(); SetBusy(false); progress.Style = ProgressBarStyle.Continuous;
                if (result.Error != null) MessageBox.Show(this, result.Error.Message, "DalviDex", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                else ShowDrillResult(T("Find a file", "Dosya bul"), Convert.ToString(result.Result));
            };
            worker.RunWorkerAsync();
        }

        /// <summary>
        /// Builds a modal report with two tabs: one row per plan JSON in PlansRoot, and one row per
        /// verification record JSON in ReliabilityData.Root. All files are read on the UI thread.
        /// </summary>
        private void ShowBackupHealth(object sender, EventArgs e)
        {
            if (busy) return;
            using (Form dialog = new Form())
            {
                dialog.Text = T("Backup health", "Yedek sağlığı"); dialog.Icon = Icon; dialog.Size = new Size(1020, 660); dialog.StartPosition = FormStartPosition.CenterParent; dialog.Font = new Font("Segoe UI", 10F);
                TabControl tabs = new TabControl { Dock = DockStyle.Fill };
                TabPage plans = new TabPage(T("Plans and space", "Planlar ve alan")), records = new TabPage(T("Verification records", "Doğrulama kayıtları"));
                ListView planList = new ListView { Dock = DockStyle.Fill, View = View.Details, FullRowSelect = true };
                // Columns are matched by their translated text, so the Destination header gets 230
                // pixels and every other header gets 150.
                foreach (string header in new string[] { T("Plan","Plan"), T("Status","Durum"), T("Last result","Son sonuç"), T("Last successful backup","Son başarılı yedek"), T("Free space","Boş alan"), T("Destination","Hedef") }) planList.Columns.Add(header, header == T("Destination","Hedef") ? 230 : 150);
                DateTime? latest = null;
                if (Directory.Exists(PlansRoot))
                    foreach (string path in Directory.GetFiles(PlansRoot, "*.json"))
                    {
                        try {
                            // Every step up to adding the row is inside the try, so a malformed
                            // plan or a failing lookup yields a two-cell "Cannot read plan" row
                            // named after the file.
                            Dictionary<string,object> item = new JavaScriptSerializer().Deserialize<Dictionary<string,object>>(File.ReadAllText(path));
                            Dictionary<string,object> run = ReadPlanRun(PlanValue(item,"Id")); string success = PlanValue(run, "LastSuccessUtc");
                            // The last successful time is LastSuccessUtc. When that is missing,
                            // FinishedUtc is used, but only if the last status was "success" or
                            // "unchanged"; a failed run with no success time shows no date.
                            if (string.IsNullOrEmpty(success) && (PlanValue(run,"Status") == "success" || PlanValue(run,"Status") == "unchanged")) success = PlanValue(run, "FinishedUtc");
                            // The latest value is computed here but is not read.
                            DateTime parsed; if (DateTime.TryParse(success, out parsed) && (!latest.HasValue || parsed > latest.Value)) latest = parsed;
                            // A negative value from FreeBytes means the destination could not be
                            // read. Otherwise bytes are divided by 1073741824 (2^30); for example,
                            // 5368709120 bytes shows as "5.0 GiB".
                            long free = ReliabilityData.FreeBytes(PlanValue(item,"Folder")); string space = free < 0 ? T("Not connected / unavailable","Bağlı değil / okunamıyor") : (free / 1073741824.0).ToString("N1") + " GiB";
                            ListViewItem row = new ListViewItem(new []{PlanValue(item,"Id"), PlanValue(item,"Paused") == "True" ? T("Paused","Duraklatıldı") : T("Enabled","Etkin"), RunLabel(run), RunDate(success), space, PlanValue(item,"Folder")});
                            // A row turns dark red if the last run failed or if known free space
                            // is under 1 GiB; an unreadable destination (negative) does not colour
                            // it by itself.
                            if (PlanValue(run,"Status") == "failed" || (free >= 0 && free < 1073741824)) row.ForeColor = Color.DarkRed;
                            planList.Items.Add(row);
                        } catch { planList.Items.Add(new ListViewItem(new []{Path.GetFileNameWithoutExtension(path), T("Cannot read plan","Plan okunamıyor")})); }
                    }
                plans.Controls.Add(planList);
                ListView checkList = new ListView { Dock = DockStyle.Fill, View = View.Details, FullRowSelect = true };
                foreach (string header in new string[] { T("Archive","Arşiv"), T("Last check","Son kontrol"), T("Check type","Kontrol türü"), T("File state","Dosya durumu") }) checkList.Columns.Add(header, header == T("Archive","Arşiv") ? 430 : 170);
                if (Directory.Exists(ReliabilityData.Root))
                    foreach (string path in Directory.GetFiles(ReliabilityData.Root, "*.json"))
                    {
                        try
                        {
                            Dictionary<string,object> item = new JavaScriptSerializer().Deserialize<Dictionary<string,object>>(File.ReadAllText(path));
                            string archive = PlanValue(item,"Archive");
                            // Kind "sample-recovery" gets its own label and any other kind is
                            // shown as Verified. The last column depends on
                            // ReliabilityData.Matches comparing the archive with the record.
                            checkList.Items.Add(new ListViewItem(new []{archive, RunDate(PlanValue(item,"CheckedUtc")), PlanValue(item,"Kind") == "sample-recovery" ? T("Sample recovery","Deneme kurtarması") : T("Verified","Doğrulandı"), ReliabilityData.Matches(archive,item) ? T("Recorded size/date match","Kayıtlı boyut/tarih eşleşiyor") : T("Changed or unavailable","Değişmiş veya erişilemiyor")}));
                        } catch { }
                    }
                records.Controls.Add(checkList);
                tabs.TabPages.Add(plans); tabs.TabPages.Add(records);
                Label note = new Label { Dock = DockStyle.Bottom, Height = 78, Padding = new Padding(10), Text = T("Recorded verification is a past check, not a guarantee that an archive cannot change. Sample recovery tests files; Windows boot recovery needs a separate hardware test.", "Kayıtlı doğrulama geçmiş kontroldür; arşivin değişmeyeceği garantisi değildir. Deneme kurtarması dosyaları sınar; Windows açılış kurtarması ayrı donanım testi gerektirir.") };
                // Docked controls are laid out from the end of the collection, so the note, added
                // last, takes the bottom strip and the tab control fills the rest.
                dialog.Controls.Add(tabs); dialog.Controls.Add(note);
                DialogDesign.Show(dialog, this);
            }
        }

        /// <summary>
        /// Runs a quick readiness check on one archive. .dkf archives are listed with file-list and
        /// other accepted types go through verify; .dkv vaults are turned away with a pointer to
        /// opening them as a drive.
        /// </summary>
        private void RecoveryReadiness(object sender, EventArgs e)
        {
            if (busy) return;
            string archive;
            using (OpenFileDialog dialog = new OpenFileDialog()) { dialog.Filter = "DalviDex|*.dkf;*.dk2;*.dkv;*.dp"; dialog.InitialDirectory = BackupDirectory(); if (dialog.ShowDialog(this) != DialogResult.OK) return; archive = ArchiveParts.Resolve(dialog.FileName); }
            string password = AskPassword(false); if (password == null) return;
            // The password is asked for before this extension check, so choosing a .dkv still
            // prompts for it and then shows the message without using it.
            if (Path.GetExtension(archive).Equals(".dkv", StringComparison.OrdinalIgnoreCase)) { MessageBox.Show(this, T("Use Open as a drive to validate a writable vault and test copying a file out. This checklist verifies file/disk archives.", "Yazılabilir kasayı Sanal disk olarak aç ile açıp bir dosyayı dışarı kopyalayarak sınayın. Bu kontrol dosya/disk arşivlerini doğrular.")); return; }
            // For example, "C:\b\x.dk2" gives `--password-stdin verify` plus the quoted path, and
            // the password reaches stdin followed by CRLF.
            Run((Path.GetExtension(archive).Equals(".dkf", StringComparison.OrdinalIgnoreCase) ? "--password-stdin file-list " : "--password-stdin verify ") + Quote(archive), password + "\r\n", delegate(string result) { ShowDrillResult(T("Recovery readiness", "Kurtarma hazırlığı"), result + "\n\n" + T("Also keep the Master Key, test a real encrypted-disk recovery before relying on this backup, and do not leave the backup on the damaged boot disk.", "Ayrıca Master Key'i saklayın, bu yedeğe güvenmeden önce gerçek şifreli-disk kurtarma diskiyle deneme yapın ve yedeği hasar görebilecek açılış diskinde bırakmayın.")); }, null);
        }

        private void GoogleDriveCard()
        {
            ActionCard(T("Google Drive backup copy", "Google Drive yedek kopyası"),
                T("Keep an additional encrypted copy in your Google account. Local archives are preserved; uploads are checked against Google's checksum.", "Google hesabınızda ek bir şifreli kopya saklayın. Yerel arşiv korunur; yüklenen dosyanın bütünlüğü Google'daki değerle karşılaştırılır."),
                T("Google Drive settings", "Google Drive bağlantısı"), new EventHandler(ShowGoogleDrive),
                T("Upload encrypted backup", "Şifreli yedeği gönder"), new EventHandler(UploadGoogleDrive), false);
        }

        /// <summary>
        /// Shows Drive connection status with connect, disconnect and upload buttons. Connecting
        /// has two stages: BeginConnect returns an authorization string, and a second worker waits
        /// on it with WaitConnect. `authorization` holds that string while approval is pending.
        /// </summary>
        private void ShowGoogleDrive(object sender, EventArgs e)
        {
            if (busy)
            {
                return;
            }

            string authorization = null;
            using (Form dialog = new Form())
            {
                dialog.Text = T("Google Drive backup copies", "Google Drive yedek kopyaları"); dialog.Icon = Icon; dialog.ClientSize = new Size(680, 440);
                dialog.StartPosition = FormStartPosition.CenterParent; dialog.BackColor = Color.FromArgb(247, 249, 250);
                dialog.Font = new Font("Segoe UI", 10F); dialog.MaximizeBox = false; dialog.MinimizeBox = false; dialog.FormBorderStyle = FormBorderStyle.FixedDialog;

                Label title = new Label { Text = "Google Drive", Location = new Point(24, 20), Size = new Size(610, 44), Font = new Font("Segoe UI", 22F, FontStyle.Bold), ForeColor = ink };
                Label info = new Label { Text = T("Access permission: DalviDex requests access to encrypted backups it creates and files you explicitly open with this app, not your other personal Drive files. Google bundles viewing, editing and deleting these files in one permission. Backups go to DalviDex Backups; your local copy is kept.", "Erişim izni: DalviDex, oluşturduğu şifreli yedeklere ve bu uygulamayla açmayı açıkça seçtiğiniz dosyalara erişim ister. Drive içindeki diğer kişisel dosyalarınıza erişim istemez. Google, bu dosyaları görüntüleme, değiştirme ve silme yetkilerini tek izinde sunar. Yerel yedeğiniz korunur."), Location = new Point(24, 74), Size = new Size(630, 100), ForeColor = muted };
                Label state = new Label { Location = new Point(24, 174), Size = new Size(630, 32), ForeColor = accent };
                // Each refresh builds a new client from DriveStore.Owner, so the label reflects
                // the stored connection, not one cached in the dialog. An empty Email shows plain
                // "Connected".
                Action refresh = delegate()
                {
                    GoogleDriveClient client = new GoogleDriveClient(DriveStore.Owner);
                    state.Text = client.Connected ? (client.Email == "" ? T("Connected", "Bağlı") : T("Connected: ", "Bağlı: ") + client.Email) : T("Not connected.", "Bağlı değil.");
                };
                refresh();
                Button connect = new Button { Text = T("Connect Google Drive", "Google Drive'a bağlan"), Location = new Point(24, 216), Size = new Size(290, 42), BackColor = accent, ForeColor = Color.White, FlatStyle = FlatStyle.Flat };
                Button disconnect = new Button { Text = T("Disconnect", "Bağlantıyı kaldır"), Location = new Point(334, 216), Size = new Size(290, 42) };
                Button upload = new Button { Text = T("Upload encrypted backup / retry", "Şifreli yedeği gönder / yeniden dene"), Location = new Point(24, 278), Size = new Size(600, 42) };
                Button close = new Button { Text = T("Close", "Kapat"), Location = new Point(514, 382), Size = new Size(110, 36), DialogResult = DialogResult.Cancel };
                // Closing while approval is still pending cancels that authorization; any failure
                // to cancel is ignored so the dialog can always close.
                dialog.FormClosing += delegate(object s, FormClosingEventArgs closing)
                {
                    if (authorization != null)
                    {
                        try { new GoogleDriveClient(DriveStore.Owner).Cancel(authorization); } catch {}
                    }
                };
                connect.Click += delegate
                {
                    // A non-null `authorization` means a wait is already running, so a second
                    // click would start a competing approval.
                    if (authorization != null)
                    {
                        return;
                    }

                    // Close is disabled until BeginConnect returns, so the dialog cannot close
                    // before the authorization string exists to be cancelled.
                    connect.Enabled = false; upload.Enabled = false; close.Enabled = false;
                    state.Text = T("Waiting for Google authorization in your browser…", "Google'daki yetkilendirme bekleniyor…");
                    System.ComponentModel.BackgroundWorker worker = new System.ComponentModel.BackgroundWorker();
                    worker.DoWork += delegate(object s, System.ComponentModel.DoWorkEventArgs args) { args.Result = GoogleDriveClient.BeginConnect(); };
                    worker.RunWorkerCompleted += delegate(object s, System.ComponentModel.RunWorkerCompletedEventArgs result)
                    {
                        connect.Enabled = true; upload.Enabled = true; close.Enabled = true;
                        if (result.Error != null)
                        {
                            state.Text = T("Connection failed: ", "Bağlantı başarısız: ") + DriveError(result.Error);
                            return;
                        }

                        // The string is stored before the waiter starts, which lets FormClosing
                        // cancel it during the browser approval.
                        authorization = (string)result.Result;
                        state.Text = T("Browser approval is open. Return here after approving.", "Tarayıcıdaki onay açıldı. Onayladıktan sonra buraya dönün.");
                        System.ComponentModel.BackgroundWorker waiter = new System.ComponentModel.BackgroundWorker();
                        waiter.DoWork += delegate(object w, System.ComponentModel.DoWorkEventArgs args) { new GoogleDriveClient(DriveStore.Owner).WaitConnect(authorization); };
                        waiter.RunWorkerCompleted += delegate(object w, System.ComponentModel.RunWorkerCompletedEventArgs done)
                        {
                            // The pending marker is cleared whether the wait succeeded or failed,
                            // so Connect can be tried again; refresh runs before the error text so
                            // the error stays visible.
                            authorization = null;
                            refresh();
                            if (done.Error != null)
                            {
                                state.Text = T("Connection failed: ", "Bağlantı başarısız: ") + DriveError(done.Error);
                            }
                        };
                        waiter.RunWorkerAsync();
                    };
                    worker.RunWorkerAsync();
                };
                // Refresh runs in finally so the label is updated even when Disconnect throws; the
                // exception still leaves the click handler.
                disconnect.Click += delegate { try { new GoogleDriveClient(DriveStore.Owner).Disconnect(); } finally { refresh(); } };
                // Upload is started from the open dialog; UploadGoogleDriveArchive's own busy
                // check blocks a second upload.
                upload.Click += delegate { UploadGoogleDrive(this, EventArgs.Empty); };
                dialog.Controls.AddRange(new Control[] { title, info, state, connect, disconnect, upload, close });
                DialogDesign.Show(dialog, this);
            }
        }

        /// <summary>
        /// Turns a Drive exception into user text. In English mode the exception message is
        /// returned unchanged. In Turkish mode fixed texts are picked by checks in a set order:
        /// cancellation type, message words "password", "authorization" or "Connect your", timeout
        /// type, "checksum", then a general text. Because of this order, a TimeoutException whose
        /// message contains "password" gets the password text.
        /// </summary>
        private string DriveError(Exception e)
        {
            if (!Turkish)
            {
                return e.Message;
            }

            if (e is OperationCanceledException)
            {
                return "Yükleme iptal edildi; yerel yedek korundu.";
            }

            if (e.Message.Contains("password"))
            {
                return "Parola hatalı veya yedek bozuk. Hiçbir dosya yüklenmedi.";
            }

            if (e.Message.Contains("authorization") || e.Message.Contains("Connect your"))
            {
                return "Google bağlantısı gerekli veya izin süresi dolmuş. Hesabınızı yeniden bağlayın.";
            }

            if (e is TimeoutException)
            {
                return "Google bağlantısı zaman aşımına uğradı. Yeniden deneyin.";
            }

            if (e.Message.Contains("checksum"))
            {
                return "Yüklenen dosyanın bütünlüğü doğrulanamadı. Yerel yedek korundu; yeniden deneyin.";
            }

            return "Google Drive işlemi tamamlanamadı. İnternet bağlantısını, hesabın depolama alanını ve bağlantı iznini kontrol edin. Yerel yedek korundu.";
        }

        /// <summary>
        /// If no account is connected, the settings dialog opens and the handler stops; the user
        /// starts the upload again from there. Vault (.dkv) files are not offered in the file
        /// filter.
        /// </summary>
        private void UploadGoogleDrive(object sender, EventArgs e)
        {
            if (busy)
            {
                return;
            }

            if (!(new GoogleDriveClient(DriveStore.Owner).Connected))
            {
                ShowGoogleDrive(sender, e);
                return;
            }

            string archive;
            using (OpenFileDialog dialog = new OpenFileDialog())
            {
                dialog.Title = T("Select encrypted backup", "Şifreli yedeği seçin");
                dialog.Filter = T("DalviDex backups|*.dkf;*.dk2;*.dp", "DalviDex yedekleri|*.dkf;*.dk2;*.dp");
                dialog.InitialDirectory = BackupDirectory();
                dialog.RestoreDirectory = true;
                if (dialog.ShowDialog(this) != DialogResult.OK)
                {
                    return;
                }

                archive = ArchiveParts.Resolve(dialog.FileName);
            }

            string password = AskPassword(false);
            if (password == null)
            {
                return;
            }

            UploadGoogleDriveArchive(archive, password);
        }

        /// <summary>
        /// Called with a finished archive and its password to offer an optional Drive copy. A
        /// missing file or a running operation skips the offer silently.
        /// </summary>
        private void OfferGoogleDriveCopy(string archive, string password)
        {
            if (!File.Exists(archive) || busy)
            {
                return;
            }

            if (MessageBox.Show(this,
                    T("Your encrypted backup is ready. Send an additional copy to Google Drive? Your local backup will be kept.", "Şifreli yedeğiniz hazır. Google Drive hesabınıza ek bir kopyasını göndermek ister misiniz? Yerel yedeğiniz korunacak.") + "\n\n" + Path.GetFileName(archive),
                    "Google Drive", MessageBoxButtons.YesNo, MessageBoxIcon.Question) != DialogResult.Yes)
            {
                return;
            }

            if (!(new GoogleDriveClient(DriveStore.Owner).Connected))
            {
                ShowGoogleDrive(this, EventArgs.Empty);
                // The settings dialog is modal, so after it closes the code checks again: an
                // upload started from inside the dialog sets `busy`, and a connection that still
                // failed ends the offer.
                if (busy || !(new GoogleDriveClient(DriveStore.Owner).Connected))
                {
                    return;
                }
            }

            UploadGoogleDriveArchive(archive, password);
        }

        /// <summary>
        /// Validates the archive and then hands it to GoogleDriveUploadSupervisor.Transfer on a
        /// worker thread. Any exception from either step is shown through DriveError.
        /// </summary>
        private void UploadGoogleDriveArchive(string archive, string password)
        {
            if (busy)
            {
                return;
            }

            SetBusy(true);
            BeginOperationControl("upload-s3");
            string control = manualControl;
            SetState(T("Verifying backup before Google Drive upload…", "Google Drive'a göndermeden önce yedek doğrulanıyor…"), 0);
            System.ComponentModel.BackgroundWorker worker = new System.ComponentModel.BackgroundWorker();
            worker.DoWork += delegate(object sender, System.ComponentModel.DoWorkEventArgs e)
            {
                // The validation result text is discarded; only an exception matters. A throw here
                // stops the upload before any bytes are sent.
                ReliabilityData.ValidateFile(archive, password, control, Turkish, true);
                GoogleDriveUploadSupervisor.Transfer(archive, password, control, Turkish);
            };
            worker.RunWorkerCompleted += delegate(object sender, System.ComponentModel.RunWorkerCompletedEventArgs result)
            {
                EndOperationControl();
                SetBusy(false);
                if (result.Error != null)
                {
                    // A timeout gets its own status line and an extra retry hint, because the
                    // transfer may still finish on Google's side.
                    if (result.Error is TimeoutException)
                    {
                        SetState(T("Google Drive may finish in the background; DalviDex stopped its helper to keep the window responsive.", "Google Drive arka planda tamamlayabilir; pencere kapanmasın diye yardımcı işlem durduruldu."), 0);
                    }
                    else
                    {
                        SetState(T("Google Drive upload not completed.", "Google Drive yüklemesi tamamlanmadı."), 0);
                    }

                    MessageBox.Show(this,
                        DriveError(result.Error) + (result.Error is TimeoutException ? "\n\n" + T("The local backup is unchanged. After reconnecting, use 'Upload encrypted backup / retry' to confirm whether Google finished.", "Yerel yedek değişmedi. Bağlantıyı düzelttikten sonra Google işlemi tamamladı mı görmek için 'Şifreli yedeği gönder / yeniden dene' seçeneğini kullanın.") : ""),
                        "DalviDex", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                    return;
                }

                SetState(T("Google Drive copy verified", "Google Drive kopyası doğrulandı"), 100);
                MessageBox.Show(this, T("The encrypted backup is available in your Google Drive and its uploaded bytes were checked. Your local copy was not deleted.", "Şifreli yedek Google Drive'ınızda hazır; yüklenen bayt bütünlüğü kontrol edildi. Yerel yedeğiniz silinmedi."),
                    "Google Drive", MessageBoxButtons.OK, MessageBoxIcon.Information);
            };
            worker.RunWorkerAsync();
        }
        /// <summary>
        /// uwfmgr.exe is looked up in the Windows system folder; its presence is one of the
        /// conditions for treating UWF as installed.
        /// </summary>
        private string UwfExecutable { get { return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.System), "uwfmgr.exe"); } }
        private string WindowsEdition()
        {
            using (RegistryKey key = Registry.LocalMachine.OpenSubKey("SOFTWARE\\Microsoft\\Windows NT\\CurrentVersion"))
            {
                // Convert.ToString turns a missing key or value into an empty string, so callers
                // always get a non-null edition.
                return Convert.ToString(key == null ? null : key.GetValue("EditionID"));
            }
        }

        /// <summary>
        /// Builds the UWF state in stages and returns early. An unsupported edition gives only
        /// Edition, Supported and Installed, the last meaning just that uwfmgr.exe exists. A
        /// supported edition adds FeatureState and recomputes Installed. An installed filter also
        /// merges the keys Current, Next, Volumes, Overlay and Consumption from PowerShell JSON.
        /// </summary>
        private Dictionary<string,object> ReadUwf()
        {
            string edition = WindowsEdition();
            Dictionary<string,object> state = new Dictionary<string,object>{{"Edition",edition},{"Supported",RebootProtectionPolicy.EditionSupported(edition)},{"Installed",File.Exists(UwfExecutable)}};
            if (!Convert.ToBoolean(state["Supported"])) return state;
            string feature = PowerShell("(Get-WindowsOptionalFeature -Online -FeatureName Client-UnifiedWriteFilter -ErrorAction Stop).State.ToString()") ;
            state["FeatureState"] = feature;
            // Installed becomes true only when the feature state is exactly "Enabled" and the
            // executable exists; any other state string leaves it false.
            state["Installed"] = feature == "Enabled" && File.Exists(UwfExecutable);
            if (!Convert.ToBoolean(state["Installed"])) return state;
            // Volumes and Overlay are wrapped in @() so a single volume still serializes as a JSON
            // array. Consumption is read inside its own try, so a failing UWF_Overlay query leaves
            // it null instead of failing the whole command.
            string command = "$filter=Get-CimInstance -Namespace 'root/standardcimv2/embedded' -ClassName UWF_Filter -ErrorAction Stop;" +
                "$vol=@(Get-CimInstance -Namespace 'root/standardcimv2/embedded' -ClassName UWF_Volume -ErrorAction Stop | Select-Object CurrentSession,DriveLetter,Protected);" +
                "$overlay=@(Get-CimInstance -Namespace 'root/standardcimv2/embedded' -ClassName UWF_OverlayConfig -ErrorAction Stop | Select-Object CurrentSession,MaximumSize,Type);" +
                "$consumption=$null;try{$o=Get-CimInstance -Namespace 'root/standardcimv2/embedded' -ClassName UWF_Overlay -ErrorAction Stop;$consumption=$o.OverlayConsumption}catch{};" +
                "ConvertTo-Json -InputObject @{Current=$filter.CurrentEnabled;Next=$filter.NextEnabled;Volumes=$vol;Overlay=$overlay;Consumption=$consumption} -Depth 5 -Compress";
            foreach (KeyValuePair<string,object> item in new JavaScriptSerializer().Deserialize<Dictionary<string,object>>(PowerShell(command))) state[item.Key] = item.Value;
            return state;
        }

        /// <summary>
        /// Runs uwfmgr.exe with each argument passed through Quote and joined by spaces. Any
        /// timeout or non-zero exit code becomes an IOException.
        /// </summary>
        private void UwfCommand(params string[] args)
        {
            Process process = Process.Start(new ProcessStartInfo(UwfExecutable, string.Join(" ", Array.ConvertAll(args, Quote))) { UseShellExecute = false, CreateNoWindow = true, RedirectStandardOutput = true, RedirectStandardError = true, StandardOutputEncoding = Encoding.Default, StandardErrorEncoding = Encoding.Default });
            try {
                // Both streams are read asynchronously before waiting, so a child that fills one
                // output pipe cannot block waiting for a reader.
                Task<string> output = process.StandardOutput.ReadToEndAsync(), error = process.StandardError.ReadToEndAsync();
                // After 60000 ms (60 s) the wait gives up and throws, but the child process is not
                // stopped; the message tells the user to check the state first.
                if (!process.WaitForExit(60000)) throw new IOException(T("Windows protection command is still running. Check its state before trying again.", "Windows koruma komutu hâlâ çalışıyor. Tekrar denemeden önce durumu kontrol edin."));
                if (process.ExitCode != 0) throw new IOException(T("Windows rejected the protection change: ", "Windows koruma değişikliğini reddetti: ") + output.Result + error.Result);
            } finally { process.Dispose(); }
        }

        /// <summary>
        /// Accepts a UWF persistent-data folder only if it passes every check in turn. It must be
        /// on another drive than `system` and on a ready, fixed NTFS volume. Neither it nor any
        /// parent may be a reparse point. Its volume identifier must differ from the system
        /// volume's, and its drive must not be listed as protected in `state["Volumes"]`.
        /// </summary>
        private void ValidateUwfPersistentFolder(string folder, string system, Dictionary<string,object> state)
        {
            if (!RebootProtectionPolicy.IsOtherDrive(folder, system)) throw new IOException(T("Choose an existing folder on a different internal NTFS drive.", "Başka bir dahili NTFS sürücüde mevcut bir klasör seçin."));
            string drive = Path.GetPathRoot(folder); DriveInfo info = new DriveInfo(drive);
            // IsReady is tested first, and because || short-circuits, DriveFormat is never read on
            // a drive that is not ready.
            if (!info.IsReady || info.DriveType != DriveType.Fixed || info.DriveFormat != "NTFS") throw new IOException(T("The persistent data location must be on an internal NTFS drive.", "Kalıcı veri konumu dahili NTFS sürücüde olmalıdır."));
            // The walk runs from the folder up to the root, so a junction anywhere on the path,
            // not only at the folder itself, is rejected.
            for (DirectoryInfo directory = new DirectoryInfo(folder); directory != null; directory = directory.Parent) if ((directory.Attributes & FileAttributes.ReparsePoint) != 0) throw new IOException(T("Choose a real folder, not a junction or linked folder.", "Bağlantı veya yönlendirilmiş klasör yerine gerçek bir klasör seçin."));
            // This compares volume identifiers rather than path text, checking the volumes
            // themselves.
            if (FreeSpaceCleaner.VolumeId(drive) == FreeSpaceCleaner.VolumeId(system + "\\")) throw new IOException("Persistent and protected volumes must differ.");
            object volumes;
            // Drive letters are compared with trailing backslashes removed and without regard to
            // case, so a protected "d:" matches a folder root of "D:\". A `state` without Volumes,
            // as ReadUwf returns when UWF is not installed, skips this check.
            if (state.TryGetValue("Volumes", out volumes)) foreach (object item in (System.Collections.IEnumerable)volumes) { Dictionary<string,object> volume = (Dictionary<string,object>)item; if (Convert.ToBoolean(volume["Protected"]) && string.Equals(Convert.ToString(volume["DriveLetter"]).TrimEnd('\\'), drive.TrimEnd('\\'), StringComparison.OrdinalIgnoreCase)) throw new IOException(T("The selected data drive is also protected by UWF.", "Seçili veri sürücüsü de UWF tarafından korunuyor.")); }
        }
    }
}
