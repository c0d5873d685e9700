/*
 * Runs the external engine program for each user action and builds the dialogs that start those
 * actions: listing disks, backing up a disk, smart migration, opening vaults and disk images, and
 * turning Defender Controlled Folder Access on or off. Most actions end in Run. Run refuses to
 * start while another operation is busy, prepares a Defender permission for the engine, runs
 * RunProcess on a BackgroundWorker with command-line arguments and stdin text, and hands the
 * engine's output to the caller's done callback once it has finished. A polling timer and the
 * worker's finally block share a lock and a flag, so at most one of them removes that permission.
 * PowerShell runs the Defender setting scripts synchronously and turns a nonzero exit code into an
 * exception.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.Web.Script.Serialization;
using System.Windows.Forms;
using System.Windows.Forms.VisualStyles;

namespace DalviDex
{
    sealed partial class MainForm : Form
    {
        /// <summary>
        /// Starts one engine operation. The input text (usually one or more CRLF-terminated lines,
        /// such as a password) goes to RunProcess together with the arguments. done gets the
        /// engine's string result only on success. cleanup runs on the worker thread after the
        /// process ends, whether it succeeded or not.
        /// </summary>
        void Run(string arguments, string input, Action<string> done, Action cleanup = null)
        {
            // The arguments are rewritten first, so the security preparation, the log line, the
            // history entry and any AuthRetry all use the rewritten form.
            arguments = ApplyBackupSplit(arguments);
            // Only one operation may run at a time. The busy flag is set by SetBusy(true) below
            // and cleared when the worker completes.
            if (busy) { MessageBox.Show(this, UiLanguage.Text("Wait for the current operation to finish.")); return; }
                if (!File.Exists(backend)) { MessageBox.Show(this, UiLanguage.Text("DalviDexEngine.exe was not found. Run the installer again."), "DalviDex", MessageBoxButtons.OK, MessageBoxIcon.Error); return; }

                // A value of -1 means no permission watch is needed. Any value of 0 or more is the
                // state that the timer passes to IsProcessAdmitted and IsDefenderProcessActive. If
                // preparation throws, the operation never starts and the busy state is left
                // untouched.
                int defenderState = -1;
                try { defenderState = BeginEngineSecurityException(arguments); }
                catch (Exception ex) { MessageBox.Show(this, T("Protected-folder permission could not be prepared, so the operation was not started:\n", "Korumalı klasör izni hazırlanamadığı için işlem başlatılmadı:\n") + ex.Message, "DalviDex", MessageBoxButtons.OK, MessageBoxIcon.Error); return; }
                // defenderGate and defenderDone are shared by the timer callback (a thread-pool
                // thread) and the worker's finally block. The flag ensures the permission is
                // removed at most once.
                object defenderGate = new object();
                bool defenderDone = false;
                System.Threading.Timer defenderWatch = null;
                // Polls every 5 seconds, starting 5 seconds after launch. If the process is
                // admitted, polling ends and the permission stays in place. If the process is no
                // longer active, the permission is removed. Otherwise the next tick checks again.
                if (defenderState >= 0) defenderWatch = new System.Threading.Timer(delegate(object sender)
                {
                    lock (defenderGate)
                    {
                        if (defenderDone) return;
                        if (IsProcessAdmitted(defenderState)) defenderDone = true;
                        else if (!IsDefenderProcessActive(defenderState)) { defenderDone = true; RemoveEngineSecurityException(); }
                        else return;
                    }
                    if (defenderDone) { try { ((System.Threading.Timer)sender).Dispose(); } catch { } }
                }, null, 5000, 5000);

                // The UI is marked busy and the echoed arguments are logged before the worker
                // exists, so a second click is already refused by the busy check.
                SetBusy(true); MarkOperationStart(); Add("> " + arguments); SetState(UiLanguage.Text("Starting operation…"), 0);
                BeginOperationControl(arguments);
                BackgroundWorker worker = new BackgroundWorker();
                // Runs on a thread-pool thread. RunProcess's return value becomes e.Result, and
                // any exception it throws reaches RunWorkerCompleted as e.Error.
                worker.DoWork += delegate(object s, DoWorkEventArgs e){
            try { e.Result = RunProcess(arguments, input, ParseProgress); }
            finally
            {
                // Takes the same lock as the timer, so a tick cannot remove the permission while
                // this block is doing the same. The timer is disposed here, which stops any
                // further polling.
                lock (defenderGate)
                {
                    if (!defenderDone) { defenderDone = true; RemoveEngineSecurityException(); }
                    if (defenderWatch != null) defenderWatch.Dispose();
                    // cleanup failures are swallowed so they cannot replace the engine's own
                    // result or error.
                    if (cleanup != null) try { cleanup(); } catch { }
                }
            }
        };
            // Runs on the thread that started the worker. The busy flag is cleared first, so
            // AuthRetry or the done callback can start another Run from inside this handler.
            worker.RunWorkerCompleted += delegate(object s, RunWorkerCompletedEventArgs e)
            {
                SetBusy(false); Log("", true); EndOperationControl();
                // A cancel is recognised only by the OperationCanceledException type. It is saved
                // to history as unsuccessful and cancelled, and no error dialog appears.
                bool cancelled = e.Error is OperationCanceledException;
                SaveHistory(arguments, e.Error == null, cancelled);
                NotifyCompletion(e.Error == null, cancelled);
                if (cancelled) {
                    SetState(T("Operation cancelled; source access restored","İşlem iptal edildi; kaynak erişimi geri açıldı"),0);
                    operationDetail.Text="";
                    return;
                }
                if (e.Error != null) {
                    SetState(UiLanguage.Text("The operation did not finish."), 0); Add("ERROR: "+e.Error.Message);
                    // If AuthRetry takes over the failure, no further error is shown.
                    if(AuthRetry(arguments,input,done,cleanup,e.Error)) return;
                    MessageBox.Show(this, EngineError(e.Error), "DalviDex", MessageBoxButtons.OK, MessageBoxIcon.Error); return; }
                // done runs only after a clean exit. If it throws (for example, RefreshDisks
                // rethrows JSON read failures), the error dialog replaces the success message.
                try { done((string)e.Result); SetState(UiLanguage.Text("Completed"), 100); MessageBox.Show(this, UiLanguage.Text("The operation completed."), "DalviDex", MessageBoxButtons.OK, MessageBoxIcon.Information); }
                catch (Exception ex) { SetState(UiLanguage.Text("The operation was not completed"), 0); MessageBox.Show(this, EngineError(ex), "DalviDex", MessageBoxButtons.OK, MessageBoxIcon.Error); }
            };
            worker.RunWorkerAsync();
        }

        /// <summary>
        /// Takes the first '%' in a line and walks left over digits, dots and spaces. For "Copying
        /// 42.5 % done" the slice is " 42.5 ", which trims to 42.5 and is shown as 42. A '%' at
        /// index 0 is ignored. The invariant culture makes '.' the decimal separator whatever the
        /// locale.
        /// </summary>
        void ParseProgress(string line)
        {
            int pct = line.IndexOf('%');
            if (pct <= 0) return;
            // start begins one character before '%' without checking that character, so in "x%"
            // the slice is "x" and the parse simply fails.
            int start = pct - 1; while (start > 0 && (char.IsDigit(line[start - 1]) || line[start - 1] == '.' || line[start - 1] == ' ')) start--;
            double value;
            if (double.TryParse(line.Substring(start, pct - start).Trim(), System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out value)) SetState(UiLanguage.Text("Operation in progress…"), (int)value);
        }

        /// <summary>
        /// Defers opening by 150 ms with a UI-thread timer. The timer stops and disposes itself on
        /// its first tick, so the path opens once. The FormClosed handler stops the timer if the
        /// window closes before it fires.
        /// </summary>
        void QueueAssociatedArchive(string path)
        {
            System.Windows.Forms.Timer pending = new System.Windows.Forms.Timer { Interval = 150 };
            pending.Tick += delegate { pending.Stop(); pending.Dispose(); OpenAssociatedArchive(path); };
            FormClosed += delegate { if (pending.Enabled) pending.Stop(); pending.Dispose(); };
            pending.Start();
        }

        void OpenAssociatedArchive(string path)
        {
            // .dkv files are mounted directly, without going through ArchiveParts.Resolve or the
            // disk-image chooser.
            if (path.EndsWith(".dkv", StringComparison.OrdinalIgnoreCase)) { Show(); ShowInTaskbar = true; WindowState = FormWindowState.Normal; Activate(); MountImagePath(path, true, false, 20L * 1024 * 1024 * 1024); return; }
            // Resolve may replace the path or throw. On failure its message is shown as
            // information, and the window is not brought forward.
            try { path = ArchiveParts.Resolve(path); }
            catch (Exception ex) { MessageBox.Show(this, ex.Message, "DalviDex", MessageBoxButtons.OK, MessageBoxIcon.Information); return; }
            Show(); ShowInTaskbar = true; WindowState = FormWindowState.Normal; Activate();
            // .dkf opens the vault explorer. Any other resolved path gets the disk-image action
            // dialog.
            if (path.EndsWith(".dkf", StringComparison.OrdinalIgnoreCase)) BrowseVault(path); else OpenDiskArchive(path);
        }

        /// <summary>
        /// A null password means the prompt was cancelled. The engine's file-list output is JSON,
        /// and the same password is captured for later extract and verify runs.
        /// </summary>
        void BrowseVault(string path)
        {
            string password = AskPassword(false); if (password == null) return;
            Run("--password-stdin file-list " + Quote(path), password + "\r\n", delegate(string json) { ShowVaultEntries(path, password, json); });
        }

        /// <summary>
        /// Expects a JSON array of objects, each with Path, IsFolder and Size keys. Path uses '/'
        /// separators. This runs as Run's done callback, so a parse or cast failure surfaces
        /// through Run's error dialog.
        /// </summary>
        void ShowVaultEntries(string path, string password, string json)
        {
                JavaScriptSerializer serializer = new JavaScriptSerializer();
                IEnumerable parsed = (IEnumerable)serializer.DeserializeObject(json);
                List<Dictionary<string, object>> entries = new List<Dictionary<string, object>>();
                // Copies each entry into a string-keyed dictionary so later lookups by key name do
                // not depend on the serializer's dictionary type.
                foreach (object rawEntry in parsed) { IDictionary item = (IDictionary)rawEntry; Dictionary<string, object> entry = new Dictionary<string, object>(); foreach (DictionaryEntry property in item) entry[property.Key.ToString()] = property.Value; entries.Add(entry); }

                Form explorer = new Form { Text = T("DalviDex Archive Explorer · ", "DalviDex Arşiv Gezgini · ") + Path.GetFileName(path), StartPosition = FormStartPosition.CenterParent, Size = new System.Drawing.Size(920, 620), MinimumSize = new System.Drawing.Size(720, 450), Icon = Icon };
                ListView list = new ListView { Dock = DockStyle.Fill, View = View.Details, FullRowSelect = true, GridLines = false, MultiSelect = false }; list.Columns.Add(UiLanguage.Text("Name"), 570); list.Columns.Add(UiLanguage.Text("Type"), 110); list.Columns.Add(UiLanguage.Text("Size"), 150);
                TextBox folderAddress = new TextBox { Dock = DockStyle.Top, Height = 30, ReadOnly = true, BackColor = Color.White };
                Panel folderBar = new Panel { Dock = DockStyle.Top, Height = 38 };
                Button back = new Button { Text = UiLanguage.Text("← Back"), Location = new Point(6, 4), Size = new Size(90, 30), Enabled = false };
                folderBar.Controls.Add(back);
                // The open folder: "" at the vault root, otherwise a prefix ending in '/', such as
                // "docs/2020/".
                string current = "";
                Action refreshView = delegate
                {
                    list.Items.Clear();
                    folderAddress.Text = string.IsNullOrEmpty(current) ? (T("Vault · ", "Kasa · ") + Path.GetFileName(path)) : (Path.GetFileName(path) + " › " + current.Replace("/", " › "));
                    HashSet<string> shownRows = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
                    foreach (Dictionary<string, object> entry in entries)
                    {
                        string itemPath = Convert.ToString(entry["Path"]);
                        // A case-insensitive prefix test selects the entries under the open
                        // folder, at any depth.
                        if (!itemPath.StartsWith(current, StringComparison.OrdinalIgnoreCase)) continue;
                        string rest = itemPath.Substring(current.Length).TrimEnd('/');
                        bool folder = Convert.ToBoolean(entry["IsFolder"]);
                        // Each row is one path segment below the open folder: an entry deeper down
                        // shows as the folder that holds it, once, with its trailing '/'.
                        int split = rest.IndexOf('/');
                        // With current "docs/" and Path "docs/2020/a.txt", rest is "2020/a.txt",
                        // so the row becomes the folder "2020". Its itemPath is "docs/2020", and
                        // it is shown as "2020/".
                        if (split >= 0) { rest = rest.Substring(0, split); folder = true; }
                        // rest is empty for the open folder's own entry. The case-insensitive set
                        // keeps a folder that is implied by many files to a single row, and the
                        // first entry seen wins.
                        if (rest.Length == 0 || !shownRows.Add(rest)) continue;
                        if (folder) { itemPath = current + rest; rest += "/"; }
                        // Sizes are bytes divided by 1024 and rounded to whole KiB in the current
                        // culture. For example, 1,536 bytes gives 1.5, shown as "2 KiB". Folders
                        // leave the size blank.
                        ListViewItem item = new ListViewItem(rest); item.SubItems.Add(folder ? T("Folder", "Klasör") : T("File", "Dosya")); item.SubItems.Add(folder ? "" : ((Convert.ToInt64(entry["Size"]) / 1024.0).ToString("N0") + " KiB"));
                        // The Tag holds the full path (no trailing '/') and the folder flag. The
                        // double-click handler reads both.
                        item.Tag = new object[] { itemPath, folder }; list.Items.Add(item);
                    }
                    back.Enabled = current.Length > 0;
                    SetState(T("Archive opened", "Arşiv açıldı"), 0);
                };
                // Goes up one level. "docs/2020/" is trimmed to "docs/2020", and the last '/' at
                // index 4 gives "docs/". "docs/" has no '/' after trimming, so it returns to "".
                back.Click += delegate { current = current.TrimEnd('/'); int split = current.LastIndexOf('/'); current = split < 0 ? "" : current.Substring(0, split + 1); refreshView(); };
                // Only folder rows navigate. Adding '/' to the stored path rebuilds the prefix
                // form that current requires.
                list.DoubleClick += delegate { if (list.SelectedItems.Count == 0) return; object[] tag = (object[])list.SelectedItems[0].Tag; if ((bool)tag[1]) { current = tag[0] + "/"; refreshView(); } };
                Panel actions = new Panel { Dock = DockStyle.Bottom, Height = 60, Width = explorer.ClientSize.Width, Padding = new Padding(10) };
                Button extractAll = new Button { Text = UiLanguage.Text("Extract all…"), Location = new System.Drawing.Point(10, 11), Size = new System.Drawing.Size(150, 36) };
                Button verifyAll = new Button { Text = UiLanguage.Text("Verify archive"), Location = new System.Drawing.Point(170, 11), Size = new System.Drawing.Size(150, 36) };
                Button closeExplorer = new Button { Text = UiLanguage.Text("Close"), Location = new System.Drawing.Point(760, 11), Size = new System.Drawing.Size(120, 36), Anchor = AnchorStyles.Top | AnchorStyles.Right };
                extractAll.Click += delegate
                {
                    SaveFileDialog save = new SaveFileDialog { Filter = "Zip archive|*.zip", FileName = Path.GetFileNameWithoutExtension(path) + ".zip" };
                    if (save.ShowDialog(this) != DialogResult.OK) return;
                    // Sends the chosen zip path and the password captured when the vault was
                    // opened. The confirmation message is owned by the explorer window rather than
                    // the main form.
                    RunOrAdmit(UiLanguage.Text("Extracting archive…"), "--password-stdin file-extract " + Quote(path) + " " + Quote(save.FileName), password + "\r\n", delegate(string ignored) { MessageBox.Show(explorer, UiLanguage.Text("Archive extraction completed."), "DalviDex", MessageBoxButtons.OK, MessageBoxIcon.Information); });
                };
                verifyAll.Click += delegate
                {
                    RunOrAdmit(UiLanguage.Text("Verifying archive…"), "--password-stdin file-verify " + Quote(path), password + "\r\n", delegate(string ignored) { MessageBox.Show(explorer, UiLanguage.Text("Archive check completed. No problem was found."), "DalviDex", MessageBoxButtons.OK, MessageBoxIcon.Information); }, "");
                };
                closeExplorer.Click += delegate { explorer.Close(); };
                actions.Controls.AddRange(new Control[] { extractAll, verifyAll, closeExplorer });
                // The fill-docked list is added first. Later-added docked controls claim their
                // edges before it, which puts the actions bar at the bottom and folderBar above
                // folderAddress at the top. refreshView fills the root listing before the window
                // is shown.
                explorer.Controls.Add(list); explorer.Controls.Add(folderAddress); explorer.Controls.Add(folderBar); explorer.Controls.Add(actions); refreshView(); DialogDesign.Show(explorer, this);
        }


        /// <summary>
        /// Offers four actions for a disk image. Each button closes the chooser before starting its
        /// action, so any dialog the action opens is not stacked on top of the chooser.
        /// </summary>
        void OpenDiskArchive(string path)
        {
            using (Form confirm = new Form { Text = T("DalviDex Disk Image · ", "DalviDex Disk İmajı · ") + Path.GetFileName(path), StartPosition = FormStartPosition.CenterParent, Size = new Size(690, 320), FormBorderStyle = FormBorderStyle.FixedDialog, MaximizeBox = false, Icon = Icon })
            {
                confirm.Controls.Add(new Label { Text = T("Encrypted disk image", "Şifreli disk imajı"), Font = new Font("Segoe UI", 18f, FontStyle.Bold), Location = new Point(24,24), AutoSize = true });
                confirm.Controls.Add(new Label { Text = T("Open as a read-only drive to browse and copy files. You can also verify, convert or restore the image.", "Dosyaları görüntülemek ve kopyalamak için salt okunur sürücü olarak açın. İmajı doğrulayabilir, dönüştürebilir veya geri yükleyebilirsiniz."), Location = new Point(27,70), Size = new Size(620,55) });
                Button browse = new Button { Text = T("Open as a drive", "Sanal disk olarak aç"), Location = new Point(27,137), Size = new Size(250,38) }; browse.Click += delegate { confirm.Close(); MountImagePath(path); };
                // The password is asked for only after the chooser closes. Cancelling the prompt
                // does nothing.
                Button verifyImage = new Button { Text = UiLanguage.Text("Verify"), Location = new Point(27,190), Size = new Size(140,38) }; verifyImage.Click += delegate { confirm.Close(); string p=AskPassword(false); if(p!=null) Run("--password-stdin verify "+Quote(path),p+"\r\n",delegate(string x){MessageBox.Show(this,UiLanguage.Text("Disk image verified."));}); };
                Button convert = new Button { Text = T("Convert to unencrypted image…", "Şifresiz imaja dönüştür…"), Location = new Point(177,190), Size = new Size(250,38) }; convert.Click += delegate { confirm.Close(); ExportImagePath(path); };
                Button openRestore = new Button { Text = UiLanguage.Text("Open Restore"), Location = new Point(437,190), Size = new Size(190,38) }; openRestore.Click += delegate { confirm.Close(); ShowPage("Restore"); };
                confirm.Controls.AddRange(new Control[] { browse, verifyImage, convert, openRestore });
                DialogDesign.Show(confirm, this);
            }
        }

        /// <summary>
        /// The signature matches an event handler so that it can be wired to a button. The engine's
        /// "list" output is JSON. The list view and both lookup dictionaries are cleared together,
        /// so all three stay keyed by the same disk numbers.
        /// </summary>
        void RefreshDisks(Object sender = null, EventArgs e = null)
        {
            Run("list", null, delegate(string json)
            {
                try
                {
                    JavaScriptSerializer serializer = new JavaScriptSerializer();
                    IEnumerable parsed = (IEnumerable)serializer.DeserializeObject(json);
                    disks.Items.Clear();
                    diskBus.Clear();
                    diskIdentity.Clear();
                    foreach (object raw in parsed)
                    {
                        IDictionary item = (IDictionary)raw;
                        // Direct casts: an entry without a boolean value for any of these flags
                        // throws. The catch below wraps that failure, and Run then shows it.
                        bool isBoot = (bool)item["IsBoot"], isSystem = (bool)item["IsSystem"], offline = (bool)item["IsOffline"];
                        // Boot or system takes priority over offline. SmartMigration compares the
                        // literal text "System disk" in this column, so the two must stay
                        // identical.
                        string status = isBoot || isSystem ? "System disk" : (offline ? "Offline" : "Online");
                        ListViewItem row = new ListViewItem(item["Number"].ToString());
                        row.SubItems.Add(item["FriendlyName"] + " / " + item["SerialNumber"]);
                        row.SubItems.Add(item.Contains("MediaType") && item["MediaType"] != null ? item["MediaType"].ToString() : "Unknown");
                        // Bytes are shown as GiB with two decimals. For example, 500,107,862,016
                        // bytes gives 465.76 GiB.
                        row.SubItems.Add((Convert.ToInt64(item["Size"]) / 1024.0 / 1024.0 / 1024.0).ToString("N2") + " GiB");
                        row.SubItems.Add(status);
                        // The disk number string is the row key. diskIdentity and diskBus are
                        // looked up by it, and SmartMigration reads it as the disk number.
                        row.Tag = item["Number"].ToString();
                        // A missing UniqueId or BusType is stored as an empty string, so every
                        // listed disk has an entry in both dictionaries.
                        diskIdentity[(string)row.Tag] = item.Contains("UniqueId") ? Convert.ToString(item["UniqueId"]) : "";
                        diskBus[(string)row.Tag] = item.Contains("BusType") && item["BusType"] != null ? item["BusType"].ToString() : "";
                        disks.Items.Add(row);
                    } SetState(UiLanguage.Text("Disk list refreshed"), 0);
                }
                catch (Exception error) { throw new Exception("Could not read the disk list: " + error.Message); }
            });
        }

        /// <summary>
        /// Index 0 maps to "smart". Any other index, including no selection, maps to "full".
        /// </summary>
        string ModeArg() { return mode.SelectedIndex == 0 ? "smart" : "full"; }
        /// <summary>
        /// The array order must match the compression list's item order. The list must have a
        /// selection from 0 to 2.
        /// </summary>
        string CompressionArg() { return new[] { "balanced", "high", "fast" }[compression.SelectedIndex]; }
        /// <summary>
        /// Looks for the recovery program in the application's base directory and starts it through
        /// the shell without waiting for it.
        /// </summary>
        void LaunchRecovery(object s, EventArgs e)
        {
            string recovery = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "DalviDexRecovery.exe");
            if (!File.Exists(recovery)) { MessageBox.Show(this, UiLanguage.Text("DalviDex Recovery was not found. Run the latest installer."), "DalviDex", MessageBoxButtons.OK, MessageBoxIcon.Error); return; }
            Process.Start(new ProcessStartInfo(recovery) { UseShellExecute = true });
        }
        /// <summary>
        /// Order of steps: choose the output file, record its folder and run the space check, ask
        /// for the password, confirm, then run the engine's create command. Returning at any prompt
        /// leaves nothing started. The default file name is "Disk-" plus the disk number plus a
        /// local yyyyMMdd-HHmm timestamp.
        /// </summary>
        void BackupDisk(object s, EventArgs e)
        {
            string disk = SelectedDisk();
            // The result of ExpectedSourceId for the selected disk is passed to the engine as
            // --expected-id.
            string expected = ExpectedSourceId(SelectedDisk());
            string filter = "DalviDex archive|*.dk2";
            string ext = "dk2";
            string defaultName = "Disk-" + disk + "-" + DateTime.Now.ToString("yyyyMMdd-HHmm") + ".dk2";
            string output;
            using (SaveFileDialog save = BackupSaveDialog(filter, ext, defaultName))
            {
                if (save.ShowDialog(this) != DialogResult.OK) return;
                output = save.FileName;
                RememberBackupDirectory(output);
                CheckBackupSpace(output);
            }
            string password = AskPassword(true); if (password == null) return;
            if (MessageBox.Show(this, T("Disk ", "Disk ") + disk + T(" will be backed up. The source data is not changed. It is temporarily locked during the backup.", " yedeklenecek. Kaynak veriler değiştirilmez; yedekleme sırasında disk geçici olarak kilitlenir."), UiLanguage.Text("Source disk"), MessageBoxButtons.OKCancel, MessageBoxIcon.Information) != DialogResult.OK) return;
            // stdin carries a "DISK n" line before the password line, each terminated with CRLF.
            // The done callback is empty, so the only completion feedback comes from Run itself.
            Run("--password-stdin create --take-offline --disk " + disk + " --expected-id " + Quote(expected) + " --out " + Quote(output) + " --mode " + ModeArg() + " --compression " + CompressionArg(), "DISK " + disk + "\r\n" + password + "\r\n", delegate(string result)
            {
            });
        }

        /// <summary>
        /// The wrapper makes errors stop the script and makes output UTF-8. -EncodedCommand takes
        /// Base64 of UTF-16LE text, which is why Encoding.Unicode is used. This call blocks the
        /// calling thread until PowerShell exits.
        /// </summary>
        string PowerShell(string script)
        {
            string wrapped = "$ErrorActionPreference='Stop';[Console]::OutputEncoding=[Text.Encoding]::UTF8; " + script;
            string encoded = Convert.ToBase64String(Encoding.Unicode.GetBytes(wrapped));
            using (Process process = Process.Start(new ProcessStartInfo("powershell.exe", "-NoProfile -NonInteractive -EncodedCommand " + encoded) { UseShellExecute = false, CreateNoWindow = true, RedirectStandardOutput = true, RedirectStandardError = true, StandardOutputEncoding = Encoding.UTF8, StandardErrorEncoding = Encoding.UTF8 }))
            {
                // Both streams are read asynchronously before WaitForExit, so neither pipe can
                // fill up and stall the child process.
                Task<string> outTask = process.StandardOutput.ReadToEndAsync(), errTask = process.StandardError.ReadToEndAsync(); process.WaitForExit();
                // On a nonzero exit code the message is stderr, or stdout when stderr is blank.
                if (process.ExitCode != 0) throw new Exception(string.IsNullOrWhiteSpace(errTask.Result) ? outTask.Result : errTask.Result);
                return outTask.Result.Trim();
            }
        }

        /// <summary>
        /// Maps the EnableControlledFolderAccess value: 1 is ON, 2 is AUDIT, and any other integer
        /// is OFF. Non-numeric output or a failed script gives UNAVAILABLE.
        /// </summary>
        string RansomwareProtectionStatus()
        {
            try
            {
                string value = PowerShell("$ErrorActionPreference='Stop'; (Get-MpPreference).EnableControlledFolderAccess");
                int mode; if (!int.TryParse(value, out mode)) return T("UNAVAILABLE", "KULLANILAMIYOR");
                return mode == 1 ? T("ON", "AÇIK") : mode == 2 ? T("AUDIT", "DENETİM") : T("OFF", "KAPALI");
            }
            catch { return T("UNAVAILABLE", "KULLANILAMIYOR"); }
        }

        /// <summary>
        /// Protects the backup folder under Controlled Folder Access. The dialog's default button
        /// is Cancel.
        /// </summary>
        void EnableRansomwareProtection(object sender, EventArgs e)
        {
            string folder = BackupDirectory();
            if (MessageBox.Show(this,
                T("Microsoft Defender Controlled Folder Access will be enabled and this folder will be protected:\n\n", "Microsoft Defender Denetimli Klasör Erişimi etkinleştirilecek ve şu klasör korunacak:\n\n") +
                folder + "\n\n" + T("DalviDex will be allowed to save backups there. Continue?", "DalviDex'in buraya yedek kaydetmesine izin verilecek. Devam edilsin mi?"),
                T("Ransomware protection", "Fidye yazılımı koruması"), MessageBoxButtons.OKCancel, MessageBoxIcon.Information, MessageBoxDefaultButton.Button2) != DialogResult.OK) return;
            try
            {
                // Doubles single quotes so the path stays one PowerShell single-quoted literal.
                // For example, "it's" becomes "it''s".
                string escaped = folder.Replace("'", "''");
                PowerShell("$ErrorActionPreference='Stop'; Set-MpPreference -EnableControlledFolderAccess Enabled; Add-MpPreference -ControlledFolderAccessProtectedFolders '" + escaped + "'; " + DefenderApplicationCommand("Add"));
                // The marker file is written only after the script succeeds. It holds a UTC
                // round-trip timestamp and is deleted when protection is disabled.
                Directory.CreateDirectory(Path.GetDirectoryName(defenderMarker)); File.WriteAllText(defenderMarker, DateTime.UtcNow.ToString("o"));
                MessageBox.Show(this, T("Ransomware protection is enabled and DalviDex is allowed.", "Fidye yazılımı koruması etkin ve DalviDex'e izin verildi."), "DalviDex", MessageBoxButtons.OK, MessageBoxIcon.Information); ShowPage("Ransomware Protection");
            }
            catch (Exception ex) { MessageBox.Show(this, T("Windows Defender could not enable protection:\n", "Windows Defender korumayı etkinleştiremedi:\n") + ex.Message, "DalviDex", MessageBoxButtons.OK, MessageBoxIcon.Error); }
        }

        void DisableRansomwareProtection(object sender, EventArgs e)
        {
            if (MessageBox.Show(this, T("Microsoft Defender Controlled Folder Access will be turned off. Continue?", "Microsoft Defender Denetimli Klasör Erişimi kapatılacak. Devam edilsin mi?"), T("Ransomware protection", "Fidye yazılımı koruması"), MessageBoxButtons.OKCancel, MessageBoxIcon.Warning, MessageBoxDefaultButton.Button2) != DialogResult.OK) return;
            try
            {
                // The script re-reads the setting and throws unless it is 0. That gives a nonzero
                // exit code, so PowerShell throws here and the marker file is kept.
                PowerShell("$ErrorActionPreference='Stop'; Set-MpPreference -EnableControlledFolderAccess Disabled; if((Get-MpPreference).EnableControlledFolderAccess -ne 0){throw 'Controlled Folder Access could not be disabled.'}");
                // A failure to delete the marker is ignored, because protection is already off at
                // this point.
                try { File.Delete(defenderMarker); } catch { }
                MessageBox.Show(this, T("Ransomware protection is disabled.", "Fidye yazılımı koruması kapatıldı."), "DalviDex", MessageBoxButtons.OK, MessageBoxIcon.Information); ShowPage("Ransomware Protection");
            }
            catch (Exception ex) { MessageBox.Show(this, T("Windows Defender could not disable protection:\n", "Windows Defender korumayı kapatamadı:\n") + ex.Message, "DalviDex", MessageBoxButtons.OK, MessageBoxIcon.Error); }
        }

        /// <summary>
        /// Refreshing simply reloads the page so its status is read again.
        /// </summary>
        void RefreshRansomwareProtection(object sender, EventArgs e) { ShowPage("Ransomware Protection"); }

        void OpenWindowsSecurity(object sender, EventArgs e)
        {
            // The windowsdefender: URI is handed to the shell. Any failure to open it is shown
            // with its raw message.
            try { Process.Start(new ProcessStartInfo("windowsdefender:") { UseShellExecute = true }); }
            catch (Exception ex) { MessageBox.Show(this, ex.Message, UiLanguage.Text("Windows Security"), MessageBoxButtons.OK, MessageBoxIcon.Error); }
        }

        /// <summary>
        /// A data disk must be selected, and system disks are rejected. The target list excludes
        /// the source and all system disks. The engine receives the confirmation phrase "MIGRATE
        /// DISK s TARGET t" on stdin, and --verify when the box stays checked.
        /// </summary>
        void SmartMigration(object sender, EventArgs e)
        {
            if (disks.SelectedItems.Count == 0) { MessageBox.Show(this, UiLanguage.Text("Select the source data disk to migrate."), UiLanguage.Text("Smart Migration"), MessageBoxButtons.OK, MessageBoxIcon.Information); return; }
            string source = SelectedDisk();
            // Relies on the "System disk" text that RefreshDisks writes in status column 4.
            if (disks.SelectedItems[0].SubItems[4].Text == "System disk") { MessageBox.Show(this, UiLanguage.Text("Smart Migration currently supports non-system NTFS data disks. Use system backup and DalviDex Recovery for Windows disks."), UiLanguage.Text("Smart Migration"), MessageBoxButtons.OK, MessageBoxIcon.Information); return; }
            using (Form dialog = new Form { Text = UiLanguage.Text("Smart Migration target"), StartPosition = FormStartPosition.CenterParent, Size = new Size(790, 320), FormBorderStyle = FormBorderStyle.FixedDialog, MaximizeBox = false, MinimizeBox = false, Icon = Icon })
            {
                Label message = new Label { Text = T("Supported NTFS data disks can move to a smaller target if files and metadata fit. Source unchanged; all target data is erased. Windows system-disk migration is not supported.", "NTFS veri diskleri, dosyalar ve gerekli bilgiler sığıyorsa küçük hedefe taşınabilir. Kaynak değiştirilmez; hedefteki tüm veriler silinir. Windows sistem diski taşıması desteklenmez."), Location = new Point(20, 20), Size = new Size(730, 65) };
                ComboBox target = new ComboBox { Location = new Point(20, 92), Size = new Size(730, 30), DropDownWidth = 900, DropDownStyle = ComboBoxStyle.DropDownList };
                // Column 1 holds the name and serial, and column 3 holds the size. DiskChoice
                // keeps the disk number for later.
                foreach (ListViewItem item in disks.Items) if (item.Tag.ToString() != source && item.SubItems[4].Text != "System disk")
                    target.Items.Add(new DiskChoice(item.Tag.ToString(), "Disk " + item.Tag + " · " + item.SubItems[1].Text + " · " + item.SubItems[3].Text));
                CheckBox verify = new CheckBox { Text = "Verify files and metadata after migration", Location = new Point(20, 135), Size = new Size(360, 24), Checked = true };
                Button ok = new Button { Text = UiLanguage.Text("Continue"), DialogResult = DialogResult.OK, Location = new Point(310, 185), Size = new Size(80, 30) };
                Button cancel = new Button { Text = UiLanguage.Text("Cancel"), DialogResult = DialogResult.Cancel, Location = new Point(400, 185), Size = new Size(80, 30) };
                dialog.Controls.AddRange(new Control[] { message, target, verify, ok, cancel }); dialog.AcceptButton = ok; dialog.CancelButton = cancel;
                if (target.Items.Count > 0) target.SelectedIndex = 0;
                // With no eligible target, the list is empty and SelectedItem is null, so even
                // Continue returns without doing anything.
                if (dialog.ShowDialog(this) != DialogResult.OK || target.SelectedItem == null) return;
                string chosen = ((DiskChoice)target.SelectedItem).Number;
                if (MessageBox.Show(this, "Source: Disk " + source + " (read-only)\nTarget: Disk " + chosen + " (will be erased)\n\nThe source disk is not resized, formatted, or taken offline. Smart Migration supports mounted NTFS data volumes in this release.\n\nDo you want to continue?", "Confirm Smart Migration", MessageBoxButtons.OKCancel, MessageBoxIcon.Warning, MessageBoxDefaultButton.Button2) != DialogResult.OK) return;
                string confirmation = "MIGRATE DISK " + source + " TARGET " + chosen;
                Run("smart-migrate --source " + source + " --target " + chosen + (verify.Checked ? " --verify" : ""), confirmation + "\r\n", delegate(string result) { MessageBox.Show(this, "Smart Migration completed. The source disk was not modified.", UiLanguage.Text("Smart Migration"), MessageBoxButtons.OK, MessageBoxIcon.Information); });
            }
        }
    }
}
