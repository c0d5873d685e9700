/*
 * Builds a Windows Forms front end that lists physical disks and runs destructive disk operations:
 * archive backup and restore, system-volume and bare-metal Windows restore, boot repair, SSD
 * sanitize and partition tools. Listing, imaging and restoring go through an external engine
 * executable, while partitioning, boot files and BitLocker checks go through diskpart, PowerShell,
 * bcdboot and manage-bde. Each long step runs on a BackgroundWorker, and Busy disables the main
 * buttons until the completed handler re-enables them. Several flows chain a worker into Run and
 * then into a further worker. Before a destructive step touches a disk, the disk's identity string
 * is re-read from a fresh engine listing and compared with the one captured for its row.
 */
using System;
using System.Collections;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Text;
using System.Web.Script.Serialization;
using System.Windows.Forms;
using System.ComponentModel;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;

namespace DalviDexRecovery
{
    /// <summary>
    /// Each row in disks carries its disk number in Tag, its identity string in ImageKey and its
    /// byte size in Name. Every action handler reads those fields rather than the displayed text,
    /// except the Status and type columns.
    /// </summary>
    internal sealed class RecoveryForm : Form
    {
        /// <summary>
        /// Holds one row per physical disk from the engine's list output. The Status text "Recovery
        /// environment disk" is what Restore and RestoreBlankDisk compare against to refuse the
        /// boot or system disk.
        /// </summary>
        private readonly ListView disks = new ListView();
        /// <summary>
        /// Read-only log fed through Add from any thread; engine stdout lines appear here as they
        /// arrive.
        /// </summary>
        private readonly TextBox log = new TextBox();
        private readonly Label state = new Label();
        /// <summary>
        /// Busy toggles all eight of these buttons together. The Disk tools button added later is
        /// not among them and checks refresh.Enabled instead.
        /// </summary>
        private readonly Button refresh = new Button(), restore = new Button(), restoreSystem = new Button(), restoreBlank = new Button(), repairBoot = new Button(), backupSystemDisk = new Button(), sanitize = new Button(), sataSanitize = new Button();

        /// <summary>
        /// The path is resolved next to the running assembly on each access. Run refuses to start
        /// when the file is absent, and the X: checks elsewhere compare against this path's root.
        /// </summary>
        private string Engine { get { return Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "DalviDexEngine.exe"); } }

        /// <summary>
        /// Lays out fixed-position controls and wires each button to its handler. The first disk
        /// listing is started on Shown, after the window exists, rather than here.
        /// </summary>
        public RecoveryForm()
        {
            Text = "DalviDex Recovery";
            StartPosition = FormStartPosition.CenterScreen;
            Size = new Size(860, 570);
            MinimumSize = new Size(760, 520);
            BackColor = Color.FromArgb(248, 250, 252);
            Font = new Font("Segoe UI", 9f);
            // A failure to extract the assembly's icon is ignored, so the form still opens with
            // the default icon.
            try { Icon = Icon.ExtractAssociatedIcon(typeof(RecoveryForm).Assembly.Location); } catch { }

            Label title = new Label{Text = "DalviDex Recovery", Font = new Font("Segoe UI", 23f, FontStyle.Bold), Location = new Point(26, 20), AutoSize = true, ForeColor = Color.FromArgb(15,23,42)};
            Label sub = new Label{Text = "Restore an archive to a target disk in the recovery environment. All target data will be erased.", Location = new Point(29, 65), AutoSize = true, ForeColor = Color.FromArgb(146,64,14)};

            disks.View = View.Details; disks.FullRowSelect = true; disks.Location = new Point(26, 102); disks.Size = new Size(790, 190);
            disks.Anchor = AnchorStyles.Top | AnchorStyles.Left | AnchorStyles.Right;
            disks.Columns.Add("Disk", 55); disks.Columns.Add("Model / Serial", 270); disks.Columns.Add("Type", 75); disks.Columns.Add("Bus", 75); disks.Columns.Add("Capacity", 105); disks.Columns.Add("Status", 190);

            refresh.Text = "Refresh disks"; refresh.Location = new Point(26, 315); refresh.Size = new Size(145, 34); refresh.Click += delegate { RefreshDisks(); };
            backupSystemDisk.Text = "Create full disk backup"; backupSystemDisk.Location = new Point(26, 355); backupSystemDisk.Size = new Size(145, 34); backupSystemDisk.Click += delegate { BackupSystemDisk(); };
            sanitize.Text = "NVMe SSD Sanitize"; sanitize.Location = new Point(185, 355); sanitize.Size = new Size(170, 34);
            sanitize.BackColor = Color.FromArgb(185, 28, 28); sanitize.ForeColor = Color.White;
            sanitize.FlatStyle = FlatStyle.Flat; sanitize.FlatAppearance.BorderColor = sanitize.BackColor;
            sanitize.Click += delegate { SanitizeNvme(); };
            sataSanitize.Text = "SATA SSD Sanitize"; sataSanitize.Location = new Point(370, 355); sataSanitize.Size = new Size(170, 34);
            sataSanitize.BackColor = Color.FromArgb(185, 28, 28); sataSanitize.ForeColor = Color.White;
            sataSanitize.FlatStyle = FlatStyle.Flat; sataSanitize.FlatAppearance.BorderColor = sataSanitize.BackColor;
            sataSanitize.Click += delegate { SanitizeSata(); };
            restore.Text = "Restore disk archive"; restore.Location = new Point(185, 315); restore.Size = new Size(170, 34); restore.Click += delegate { Restore(); };
            restoreSystem.Text = "Restore system volume"; restoreSystem.Location = new Point(370, 315); restoreSystem.Size = new Size(190, 34); restoreSystem.Click += delegate { RestoreSystem(); };
            repairBoot.Text = "Repair boot"; repairBoot.Location = new Point(575, 315); repairBoot.Size = new Size(145, 34); repairBoot.Click += delegate { RepairBoot(); };
            restoreBlank.Text = "Restore Windows to disk"; restoreBlank.Location = new Point(555, 355); restoreBlank.Size = new Size(165, 34);
            restoreBlank.BackColor = Color.FromArgb(13, 148, 136); restoreBlank.ForeColor = Color.White;
            restoreBlank.FlatStyle = FlatStyle.Flat; restoreBlank.FlatAppearance.BorderColor = restoreBlank.BackColor;
            restoreBlank.Click += delegate { RestoreBlankDisk(); };

            state.Location = new Point(26, 400); state.Size = new Size(790, 22); state.Text = "Ready";
            log.Location = new Point(26, 430); log.Size = new Size(790, 85); log.Anchor = AnchorStyles.Top | AnchorStyles.Bottom | AnchorStyles.Left | AnchorStyles.Right;
            log.Multiline = true; log.ReadOnly = true; log.ScrollBars = ScrollBars.Vertical;
            log.BackColor = Color.FromArgb(15,23,42); log.ForeColor = Color.White; log.Font = new Font("Cascadia Mono", 9f);

            Controls.AddRange(new Control[]{title, sub, disks, refresh, restore, restoreSystem, restoreBlank, repairBoot, backupSystemDisk, sanitize, sataSanitize, state, log});
            // RefreshDisks runs on Shown, so the worker it starts and any message box it raises
            // have a visible owner window.
            Shown += delegate { RefreshDisks(); };
            // Localize is called after every control has been added, including the Disk tools
            // button that AddDiskTools creates.
            AddDiskTools();
            RecoveryLanguage.Localize(this);
        }

        /// <summary>
        /// Marshals to the UI thread with BeginInvoke when called from a worker, so engine output
        /// read on a background thread is appended by the UI thread. The call does not wait for the
        /// append to happen.
        /// </summary>
        private void Add(string x) { if (InvokeRequired) BeginInvoke(new Action<string>(Add), x); else log.AppendText(x + Environment.NewLine); }
        /// <summary>
        /// Passing true disables all eight main buttons and false re-enables them. Each caller that
        /// passes true pairs it with Busy(false) in a RunWorkerCompleted handler.
        /// </summary>
        private void Busy(bool value) { refresh.Enabled = restore.Enabled = restoreSystem.Enabled = restoreBlank.Enabled = repairBoot.Enabled = backupSystemDisk.Enabled = sanitize.Enabled = sataSanitize.Enabled = !value; }

        /// <summary>
        /// Runs the engine with args on a worker, writes input (if any) to its stdin and then
        /// closes it, and streams stdout lines to the log. On exit code 0 it passes the captured
        /// stdout tail to done on the UI thread. A non-zero exit raises an exception carrying
        /// stderr, and the completion handler shows that error instead of calling done. In every
        /// call here the password travels through input, not args.
        /// </summary>
        private void Run(string args, string input, Action<string> done)
        {
            // When the engine is missing, the method returns before Busy(true), so the buttons
            // stay enabled and done is never called.
            if (!File.Exists(Engine)) { MessageBox.Show(this, "DalviDexEngine.exe was not found.", "Recovery", MessageBoxButtons.OK, MessageBoxIcon.Error); return; }
            Busy(true);
            var worker = new System.ComponentModel.BackgroundWorker();
            worker.DoWork += delegate(object o, System.ComponentModel.DoWorkEventArgs e)
            {
                var psi = new ProcessStartInfo(Engine, args){UseShellExecute=false, CreateNoWindow=true, RedirectStandardInput=true, RedirectStandardOutput=true, RedirectStandardError=true, StandardOutputEncoding=Encoding.UTF8, StandardErrorEncoding=Encoding.UTF8};
                // Closing stdin after the write ends the input stream, so an engine reading the
                // password and phrase lines sees end-of-file instead of waiting for more.
                Process p = new Process(); p.StartInfo = psi; p.Start(); if (input != null) { p.StandardInput.Write(input); p.StandardInput.Close(); }
                // stderr is read asynchronously while stdout is read line by line. Reading both
                // synchronously could block if the engine fills the stderr pipe while the loop
                // below waits on stdout.
                var error = p.StandardError.ReadToEndAsync();
                // Drain stdout while the process runs so a full 64 KB pipe cannot stall
                // a long restore/backup. Keep only the bounded terminal tail.
                var captured=new StringBuilder(); string line;
                // Once captured exceeds 32,000 characters, everything but the last 16,000 is
                // removed before the next line is appended. The string passed to done therefore
                // holds only roughly the final 16,000 to 32,000 characters. Callers that parse
                // JSON from done, such as list and inspect, need that output to stay below the
                // trim point.
                while ((line=p.StandardOutput.ReadLine())!=null){ if(captured.Length>32000)captured.Remove(0,captured.Length-16000); captured.AppendLine(line); Add(line); }
                p.WaitForExit();
                string drainedError=error.Result;
                // The exception text comes from stderr only. If stderr is blank, the generic
                // message is used, while any stdout already shown in the log remains there.
                if (p.ExitCode != 0) throw new Exception(string.IsNullOrWhiteSpace(drainedError) ? "Operation failed." : drainedError.Trim());
                e.Result=captured.ToString();
            };
            // Runs on the UI thread: the buttons are re-enabled first, then either the error is
            // shown or done receives the captured stdout.
            worker.RunWorkerCompleted += delegate(object o, System.ComponentModel.RunWorkerCompletedEventArgs e)
            {
                Busy(false);
                if (e.Error != null) { state.Text = "Error"; MessageBox.Show(this, e.Error.Message, "Recovery", MessageBoxButtons.OK, MessageBoxIcon.Error); }
                else { state.Text = "Operation completed"; done((string)e.Result); }
            };
            worker.RunWorkerAsync();
        }

        private void RefreshDisks()
        {
            // list prints a JSON array of disk objects. Each object fills one row, whose Tag,
            // ImageKey and Name the action handlers read back later.
            Run("list", null, delegate(string text)
            {
                try
                {
                    IEnumerable rows = (IEnumerable)new JavaScriptSerializer().DeserializeObject(text);
                    // A deserialize or cast failure on the whole array leaves the previous rows
                    // untouched, because Clear runs only after that step. A failure on a later row
                    // leaves the list partly filled.
                    disks.Items.Clear();
                    foreach (object o in rows)
                    {
                        // A disk flagged IsSystem or IsBoot is labelled as the recovery
                        // environment disk. The restore paths refuse any row whose Status text
                        // matches that label.
                        IDictionary d = (IDictionary)o; bool sys=(bool)d["IsSystem"] || (bool)d["IsBoot"];
                        bool offline=(bool)d["IsOffline"];
                        // ImageKey holds the DiskIdentity string and Name holds the size in bytes.
                        // For example, a disk of 500107862016 bytes gets Name "500107862016" and
                        // shows 465.76 GiB in the Capacity column.
                        ListViewItem i = new ListViewItem(d["Number"].ToString()); i.Tag=d["Number"].ToString(); i.ImageKey=DiskIdentity(d); i.Name=Convert.ToInt64(d["Size"]).ToString();
                        // A missing or null MediaType or BusType becomes "Unknown", which fails
                        // the SSD, SATA and NVMe text checks in the sanitize handlers.
                        i.SubItems.Add(d["FriendlyName"] + " / " + d["SerialNumber"]); i.SubItems.Add(d.Contains("MediaType") && d["MediaType"] != null ? d["MediaType"].ToString() : "Unknown"); i.SubItems.Add(d.Contains("BusType") && d["BusType"] != null ? d["BusType"].ToString() : "Unknown"); i.SubItems.Add((Convert.ToInt64(d["Size"]) / 1073741824.0).ToString("N2") + " GiB"); i.SubItems.Add(sys ? "Recovery environment disk" : offline ? "Offline" : "Online");
                        disks.Items.Add(i);
                    }
                }
                catch (Exception e) { MessageBox.Show(this, "Could not read the disk list: " + e.Message); }
            });
        }

        /// <summary>
        /// Checks that the selected row is a SATA SSD, that the process runs in WinPE, and that the
        /// user picked a method and confirmed. A worker then takes the disk offline with identity
        /// checks and sends the sanitize command. The disk is not brought back online in this path,
        /// whatever the outcome.
        /// </summary>
        private void SanitizeSata()
        {
            if (disks.SelectedItems.Count == 0) { MessageBox.Show(this, "Select a target SATA SSD.", "SATA SSD Sanitize", MessageBoxButtons.OK, MessageBoxIcon.Information); return; }
            // Media type and bus are taken from the displayed row text, while expected is the
            // identity captured at listing time. EnsureSanitizeOffline re-reads both from the
            // engine before any command is sent.
            var item=disks.SelectedItems[0]; string disk=item.Tag.ToString(); string mediaType=item.SubItems[2].Text, bus=item.SubItems[3].Text, size=item.SubItems[4].Text; string expected=item.ImageKey;
            if(!string.Equals(mediaType,"SSD",StringComparison.OrdinalIgnoreCase) || !string.Equals(bus,"SATA",StringComparison.OrdinalIgnoreCase)) { MessageBox.Show(this, "This operation is available only for SATA SSDs.", "SATA SSD Sanitize", MessageBoxButtons.OK, MessageBoxIcon.Information); return; }
            if(!SataSanitize.IsWinPE) { MessageBox.Show(this, "SATA SSD Sanitize is available only in DalviDex Recovery running in WinPE.", "SATA SSD Sanitize", MessageBoxButtons.OK, MessageBoxIcon.Warning); return; }
            // SelectSanitizeMethod returns null on cancel and otherwise returns BLOCK or CRYPTO.
            // These map to crypto false and true.
            string choice=SelectSanitizeMethod(); if(choice==null)return; bool crypto;
            if(choice.Trim().Equals("CRYPTO",StringComparison.OrdinalIgnoreCase)) crypto=true; else if(choice.Trim().Equals("BLOCK",StringComparison.OrdinalIgnoreCase)) crypto=false; else { MessageBox.Show(this, "Enter CRYPTO or BLOCK."); return; }
            // Cancel is the default button, so pressing Enter on this warning aborts rather than
            // erases.
            if (MessageBox.Show(this, "Target: Disk " + disk + " · " + item.SubItems[1].Text + " · " + size + "\n\nThe program will take this disk offline automatically. All data on the SATA SSD will be permanently erased. Do not disconnect it during the operation.\n\nDo you want to continue?", "Confirm SSD erase", MessageBoxButtons.OKCancel, MessageBoxIcon.Warning, MessageBoxDefaultButton.Button2) != DialogResult.OK) return;
            Busy(true);
            // The offline-and-validate step must finish without throwing before Sanitize runs. An
            // exception from either step ends up in ev.Error.
            var worker=new System.ComponentModel.BackgroundWorker(); worker.DoWork+=delegate(object o,System.ComponentModel.DoWorkEventArgs ev){ EnsureSanitizeOffline(disk, expected, "SATA"); SataSanitize.Sanitize(int.Parse(disk),crypto);};
            // Success here only means the device accepted the command. The message tells the user
            // that the erase continues on the device afterwards.
            worker.RunWorkerCompleted+=delegate(object o,System.ComponentModel.RunWorkerCompletedEventArgs ev){ Busy(false); if(ev.Error!=null){state.Text="Sanitize error";MessageBox.Show(this,ev.Error.Message,"SATA SSD Sanitize",MessageBoxButtons.OK,MessageBoxIcon.Error);}else{state.Text="Sanitize command accepted";Add("The SATA Sanitize command was accepted by the device.");MessageBox.Show(this,"The SATA Sanitize command was accepted by the device. Do not shut down the computer or disconnect the SSD until it completes.","SATA SSD Sanitize",MessageBoxButtons.OK,MessageBoxIcon.Information);} };
            worker.RunWorkerAsync();
        }

        /// <summary>
        /// Uses the same checks as the SATA path, with bus NVMe. The worker goes through
        /// RunGuardedSanitize, which brings the disk back online if the device rejects the command
        /// and the disk was online before.
        /// </summary>
        private void SanitizeNvme()
        {
            if(disks.SelectedItems.Count==0){MessageBox.Show(this,"Select a target NVMe SSD.","NVMe SSD Sanitize",MessageBoxButtons.OK,MessageBoxIcon.Information);return;}
            var item=disks.SelectedItems[0]; string disk=item.Tag.ToString(),media=item.SubItems[2].Text,bus=item.SubItems[3].Text,size=item.SubItems[4].Text; string expected=item.ImageKey;
            // A SATA SSD selected here is turned away, with a pointer to the ATA module, instead
            // of being sent an NVMe command.
            if(!string.Equals(media,"SSD",StringComparison.OrdinalIgnoreCase)||!string.Equals(bus,"NVMe",StringComparison.OrdinalIgnoreCase)) { MessageBox.Show(this,"This operation is available only for NVMe SSDs. SATA SSDs require the ATA Secure Erase module.","NVMe SSD Sanitize",MessageBoxButtons.OK,MessageBoxIcon.Information);return;}
            if(!SsdSanitize.IsWinPE){MessageBox.Show(this,"NVMe Sanitize is available only in DalviDex Recovery running in WinPE.","NVMe SSD Sanitize",MessageBoxButtons.OK,MessageBoxIcon.Warning);return;}
            string choice=SelectSanitizeMethod();if(choice==null)return;bool crypto;
            if(choice.Trim().Equals("CRYPTO",StringComparison.OrdinalIgnoreCase))crypto=true;else if(choice.Trim().Equals("BLOCK",StringComparison.OrdinalIgnoreCase))crypto=false;else{MessageBox.Show(this,"Enter CRYPTO or BLOCK.");return;}
            if(MessageBox.Show(this,"Target: Disk "+disk+" · "+item.SubItems[1].Text+" · "+size+"\n\nThe program will take this disk offline automatically. All data on the NVMe SSD will be permanently erased. Do not disconnect it during the operation.\n\nDo you want to continue?","Confirm SSD erase",MessageBoxButtons.OKCancel,MessageBoxIcon.Warning,MessageBoxDefaultButton.Button2)!=DialogResult.OK)return;
            Busy(true);
            var worker=new System.ComponentModel.BackgroundWorker();
            // ExecuteSanitizeFlow invokes the erase delegate only after the offline step has
            // returned without throwing.
            worker.DoWork+=delegate(object o,System.ComponentModel.DoWorkEventArgs ev){ RunGuardedSanitize(disk, expected, "NVMe", delegate{ SsdSanitize.Sanitize(int.Parse(disk),crypto); }); };
            worker.RunWorkerCompleted+=delegate(object o,System.ComponentModel.RunWorkerCompletedEventArgs ev){Busy(false);if(ev.Error!=null){state.Text="Sanitize error";MessageBox.Show(this,ev.Error.Message,"NVMe SSD Sanitize",MessageBoxButtons.OK,MessageBoxIcon.Error);}else{state.Text="Sanitize command accepted";Add("The NVMe Sanitize command was accepted by the device.");MessageBox.Show(this,"The NVMe Sanitize command was accepted by the device. Do not shut down the computer or disconnect the SSD until it completes.","NVMe SSD Sanitize",MessageBoxButtons.OK,MessageBoxIcon.Information);} };
            worker.RunWorkerAsync();
        }

        /// <summary>
        /// Images the selected disk to a .dk2 file through the engine's create command. A "DISK n"
        /// confirmation and the password are sent over stdin, and --take-offline is passed on to
        /// the engine. No identity re-check is done in this path.
        /// </summary>
        private void BackupSystemDisk()
        {
            if (disks.SelectedItems.Count == 0) { MessageBox.Show(this, "Select the source disk."); return; }
            string disk = disks.SelectedItems[0].Tag.ToString();
            // The save dialog stays open inside the using block until Run has been started with
            // its FileName.
            using(SaveFileDialog save = new SaveFileDialog { AutoUpgradeEnabled = false, Filter = "DalviDex archive|*.dk2", DefaultExt = "dk2", AddExtension = true })
            {
            if (save.ShowDialog(this) != DialogResult.OK)return;
            string pass = Ask("Archive password", "Enter the archive password:", true);
            if (pass == null)return;
            // The engine reads this confirmation phrase, then the password, from stdin, one per line.
            string phrase="DISK "+disk;
            if(MessageBox.Show(this,"Source disk "+disk+" will be imaged in full. Source data will not be modified.\n\nDo you want to continue?","Confirm disk backup",MessageBoxButtons.OKCancel,MessageBoxIcon.Information,MessageBoxDefaultButton.Button2)!=DialogResult.OK)return;
            // Any double quote in the path is escaped as \" inside the quoted --out argument. For
            // disk 3, stdin receives "DISK 3" and a newline, then the password and a newline.
            Run("--password-stdin create --take-offline --disk " + disk + " --out \"" + save.FileName.Replace("\"", "\\\"") + "\" --mode smart --compression balanced", phrase+"\r\n"+pass+"\r\n", delegate(string x) { MessageBox.Show(this, "Full disk archive created.", "Recovery", MessageBoxButtons.OK, MessageBoxIcon.Information); });
            }
        }

        /// <summary>
        /// Restores an archive over a whole disk in two stages. First a worker runs
        /// TakeRestoreTargetOffline, which rechecks identity, WinPE, the archive location and the
        /// recovery media, and takes the disk offline. Only if that succeeds does the engine's
        /// restore start, with the password and the SIL DISK n phrase on stdin.
        /// </summary>
        private void Restore()
        {
            if (disks.SelectedItems.Count == 0) { MessageBox.Show(this, "Select the target disk."); return; }
            string disk = disks.SelectedItems[0].Tag.ToString(); string expected=disks.SelectedItems[0].ImageKey;
            // This label check uses the state from the last listing. TakeRestoreTargetOffline
            // repeats the IsBoot/IsSystem test against a fresh listing.
            if(disks.SelectedItems[0].SubItems[5].Text=="Recovery environment disk"){MessageBox.Show(this,"The recovery environment disk cannot be the target.","Recovery",MessageBoxButtons.OK,MessageBoxIcon.Warning);return;}
            string archive;
            using(OpenFileDialog open = new OpenFileDialog { AutoUpgradeEnabled = false, Filter = "DalviDex archive|*.dk2" })
            {
            if (open.ShowDialog(this) != DialogResult.OK)return;
            archive = open.FileName;
            }
            string pass = Ask("Archive password", "Enter the archive password:", true);
            if (pass == null)return;
            // Here the password is sent before the phrase, the reverse of the backup order. For
            // disk 2, stdin is the password line followed by "SIL DISK 2".
            string phrase="SIL DISK "+disk;
            if (MessageBox.Show(this, "Target: Disk " + disk + "\n\nAll partitions and data on the target disk will be permanently erased.\n\nDo you want to continue?", "Confirm restore", MessageBoxButtons.OKCancel, MessageBoxIcon.Warning, MessageBoxDefaultButton.Button2) != DialogResult.OK) return;
            Busy(true);
            state.Text="Preparing the target disk…";
            var w=new System.ComponentModel.BackgroundWorker();
            // All hazardous management happens on the worker. Target and recovery
            // media validation are rechecked immediately before the engine runs.
            w.DoWork+=delegate(object o,System.ComponentModel.DoWorkEventArgs ev){ TakeRestoreTargetOffline(disk, expected, archive); };
            // Busy(false) is followed at once by Run's own Busy(true), so the buttons are enabled
            // only for that moment between the two stages.
            w.RunWorkerCompleted+=delegate(object o,System.ComponentModel.RunWorkerCompletedEventArgs ev){ Busy(false); if(ev.Error!=null){ state.Text="Error"; MessageBox.Show(this,ev.Error.Message,"Recovery",MessageBoxButtons.OK,MessageBoxIcon.Error); } else Run("--desktop-confirm --password-stdin restore \"" + archive.Replace("\"", "\\\"") + "\" --disk " + disk, pass+"\r\n"+phrase+"\r\n", delegate(string x) { MessageBox.Show(this, "Restore completed. Shut down the computer, remove the recovery media, and restart.", "Recovery", MessageBoxButtons.OK, MessageBoxIcon.Information); }); };
            w.RunWorkerAsync();
        }

        /// <summary>
        /// Restores an archive onto one volume chosen from a dialog. A BitLocker volume is first
        /// recreated unencrypted through RestoreBitLockerVolume, which also rebuilds the boot
        /// files. A plain volume goes straight to the engine's restore-system command with an ERASE
        /// VOLUME phrase.
        /// </summary>
        private void RestoreSystem()
        {
            string archive;
            using(OpenFileDialog open = new OpenFileDialog { AutoUpgradeEnabled = false, Filter = "DalviDex archive|*.dk2" })
            {
            if (open.ShowDialog(this) != DialogResult.OK)return;
            archive = open.FileName;
            }
            // SelectTargetVolume excludes the SystemDrive volume and the drive holding the
            // archive, and it returns a two-character letter such as "D:".
            string drive = SelectTargetVolume(archive);
            if(string.IsNullOrEmpty(drive))return;

            // Detection runs before the password prompt, and declining the BitLocker warning
            // returns without ever asking for the password.
            bool bitLocker = IsBitLockerVolume(drive);
            if (bitLocker && MessageBox.Show(this, drive + " BitLocker ile şifreli. Şifreli bölümün üzerine yazılamaz.\n\nBölüm aynı yerde ve aynı boyutta şifresiz olarak yeniden oluşturulacak, yedek geri yüklenecek ve önyükleme dosyaları yenilenecek. Kurtarma anahtarı gerekmez; diskteki diğer bölümlere dokunulmaz. Windows açıldıktan sonra BitLocker'ı yeniden açın.\n\n" + drive + " is BitLocker-encrypted. It will be recreated unencrypted at the same place, restored and made bootable. Continue?", "BitLocker", MessageBoxButtons.OKCancel, MessageBoxIcon.Warning, MessageBoxDefaultButton.Button2) != DialogResult.OK) return;

            string pass = Ask("Archive password", "Enter the archive password:", true);
            if(pass==null)return;
            // For drive d:, the phrase is "ERASE VOLUME D:". ToUpperInvariant keeps it uppercase
            // whatever case the letter arrived in.
            string phrase="ERASE VOLUME "+drive.ToUpperInvariant();
            if (MessageBox.Show(this, "Target system volume: " + drive + "\n\nAll data on this volume will be permanently erased.\n\nDo you want to continue?", "Confirm system restore", MessageBoxButtons.OKCancel, MessageBoxIcon.Warning, MessageBoxDefaultButton.Button2) != DialogResult.OK) return;
            if (bitLocker) RestoreBitLockerVolume(archive, drive, pass);
            else Run("--desktop-confirm --password-stdin restore-system \"" + archive.Replace("\"", "\\\"") + "\" --drive " + drive,
                     pass+"\r\n"+phrase+"\r\n",delegate(string x){MessageBox.Show(this,"System volume restored. Remove the USB drive and restart the computer.","Recovery",MessageBoxButtons.OK,MessageBoxIcon.Information);});
        }

        /// <summary>
        /// Asks the engine which physical disk holds the volume of path, using the first two
        /// characters of its root (for example "E:" from "E:\backups\a.dk2"). Any exception,
        /// whether from the path, the tool or the JSON, yields -1, and every caller treats -1 as
        /// unverifiable and stops.
        /// </summary>
        private int DiskNumberOf(string path)
        {
            try
            {
                string root = Path.GetPathRoot(path).Substring(0,2);
                IDictionary d = (IDictionary)new JavaScriptSerializer().DeserializeObject(RunTool(Engine, "volume-info --drive " + root));
                return Convert.ToInt32(d["disk_number"]);
            }
            catch { return -1; }
        }

        /// <summary>
        /// Returns the first candidate letter not used by any current drive, with a colon appended.
        /// For example, with "WVUT" and W: in use, it returns "V:". PrepareAndRestoreBlank passes
        /// disjoint candidate sets, so its two letters cannot coincide. If every candidate is
        /// taken, it throws.
        /// </summary>
        private string FreeLetter(string candidates)
        {
            var used = new HashSet<char>(DriveInfo.GetDrives().Select(d=>char.ToUpperInvariant(d.Name[0])));
            foreach(char c in candidates) if(!used.Contains(c)) return c+":";
            throw new Exception("No free temporary drive letter is available.");
        }

        /// <summary>
        /// Runs a tool synchronously, reading both streams asynchronously so that neither pipe can
        /// fill and stall the process. On exit code 0 it returns stdout; otherwise it throws with
        /// stderr, or with stdout if stderr is blank. It blocks the calling thread, and
        /// DiskNumberOf and SelectTargetVolume call it from the UI thread.
        /// </summary>
        private string RunTool(string file, string args)
        {
            var psi = new ProcessStartInfo(file,args){UseShellExecute=false,CreateNoWindow=true,RedirectStandardOutput=true,RedirectStandardError=true,StandardOutputEncoding=Encoding.UTF8,StandardErrorEncoding=Encoding.UTF8};
            var p=Process.Start(psi); var output=p.StandardOutput.ReadToEndAsync(); var error=p.StandardError.ReadToEndAsync(); p.WaitForExit();
            if(p.ExitCode!=0)throw new Exception(string.IsNullOrWhiteSpace(error.Result)?output.Result:error.Result);
            return output.Result;
        }

        /// <summary>
        /// Performs a bare-metal restore onto a whole disk. It checks that the target is neither
        /// the recovery disk nor the archive's disk. The engine then inspects the archive to
        /// confirm it is a system-volume backup that fits. After confirmation the engine's verify
        /// runs, and only then does PrepareAndRestoreBlank take over.
        /// </summary>
        private void RestoreBlankDisk()
        {
            if(disks.SelectedItems.Count==0){MessageBox.Show(this,"Select the new blank target disk.","Bare-metal recovery",MessageBoxButtons.OK,MessageBoxIcon.Information);return;}
            var item=disks.SelectedItems[0]; if(item.SubItems[5].Text=="Recovery environment disk"){MessageBox.Show(this,"The recovery environment disk cannot be erased.","Bare-metal recovery",MessageBoxButtons.OK,MessageBoxIcon.Warning);return;}
            string disk=item.Tag.ToString();
            string archive;
            using(OpenFileDialog open=new OpenFileDialog{AutoUpgradeEnabled=false,Filter="DalviDex system archive|*.dk2"}) { if(open.ShowDialog(this)!=DialogResult.OK)return; archive=open.FileName; }
            // -1 means the archive's disk could not be resolved, so the flow stops before any
            // prompt or change.
            if(DiskNumberOf(archive)<0) { MessageBox.Show(this,"The disk containing the archive could not be verified. No target was changed.","Bare-metal recovery",MessageBoxButtons.OK,MessageBoxIcon.Error); return; }
            if(DiskNumberOf(archive).ToString()==disk) { MessageBox.Show(this,"The selected target contains the backup archive. Choose another disk.","Bare-metal recovery",MessageBoxButtons.OK,MessageBoxIcon.Warning); return; }
            string pass=Ask("Archive password","Enter the archive password:",true);if(pass==null)return;
            // inspect prints JSON metadata: source.kind must be vss-system-volume, and size gives
            // the bytes the Windows volume needs.
            Run("--password-stdin inspect \""+archive.Replace("\"","\\\"")+"\"",pass+"\r\n",delegate(string json)
            {
                try
                {
                    IDictionary info=(IDictionary)new JavaScriptSerializer().DeserializeObject(json.Trim());
                    IDictionary source=info["source"] as IDictionary;
                    if(source==null||!Convert.ToString(source["kind"]).Equals("vss-system-volume",StringComparison.OrdinalIgnoreCase))throw new Exception("This archive is not a Windows system-volume backup.");
                    long required=Convert.ToInt64(info["size"]), targetSize=long.Parse(item.Name);
                    // 335544320 bytes is 320 MiB, room for the 260 MB EFI and 16 MB MSR partitions
                    // that the diskpart script creates ahead of the Windows partition. For
                    // example, a 100 GiB source (107374182400 bytes) needs a target of at least
                    // 107709726720 bytes.
                    if(targetSize<required+335544320L)throw new Exception("The target disk is too small. It must hold the original Windows volume plus EFI/MSR boot partitions.");
                    if(MessageBox.Show(this,"Target: Disk "+disk+" · "+item.SubItems[1].Text+"\n\nThe disk will be erased, initialized as GPT, and prepared with EFI, MSR, and Windows partitions. The system archive will then be restored and boot files rebuilt automatically.\n\nContinue?","Bare-metal recovery",MessageBoxButtons.OKCancel,MessageBoxIcon.Warning,MessageBoxDefaultButton.Button2)!=DialogResult.OK)return;
                    // verify runs a second engine pass over the archive with the same password.
                    // Its output is ignored; only a zero exit lets PrepareAndRestoreBlank start.
                    Run("--password-stdin verify \""+archive.Replace("\"","\\\"")+"\"",pass+"\r\n",delegate(string verified){PrepareAndRestoreBlank(disk,archive,pass,item.ImageKey);});
                }
                catch(Exception ex){MessageBox.Show(this,ex.Message,"Bare-metal recovery",MessageBoxButtons.OK,MessageBoxIcon.Error);}
            });
        }

        /// <summary>
        /// On a worker, rechecks WinPE, identity, the boot/system flags, the archive's disk and the
        /// recovery media, then repartitions the target. On completion it runs the engine's
        /// restore-system into the new Windows letter. FinishBlankRestore then extends the
        /// filesystem and writes the boot files.
        /// </summary>
        private void PrepareAndRestoreBlank(string disk,string archive,string pass,string expected)
        {
            Busy(true);
            state.Text="Preparing the blank target disk…";
            var w=new System.ComponentModel.BackgroundWorker();
            w.DoWork+=delegate(object o,System.ComponentModel.DoWorkEventArgs e)
            {
                // Full destructive restore is limited to the WinPE recovery medium.
                if(!SsdSanitize.IsWinPE)throw new IOException("Windows disk recovery requires WinPE.");
                // A fresh listing is compared with the identity captured when the row was listed,
                // so a renumbered or swapped disk cancels the run before diskpart sees it.
                IDictionary d=ReadDisk(disk); if(DiskIdentity(d)!=expected||Convert.ToBoolean(d["IsBoot"])||Convert.ToBoolean(d["IsSystem"]))throw new IOException("Target disk changed; restore was cancelled.");
                int archiveDisk=DiskNumberOf(archive); if(archiveDisk<0||archiveDisk.ToString()==disk)throw new IOException("The backup source disk could not be protected; restore was cancelled.");
                // When the engine's path root is X:, its disk is not looked up. Otherwise the disk
                // holding the engine must resolve and must differ from the target.
                if(!Path.GetPathRoot(Engine).StartsWith("X:",StringComparison.OrdinalIgnoreCase)){ int engineDisk=DiskNumberOf(Engine); if(engineDisk<0||engineDisk.ToString()==disk)throw new IOException("The recovery media cannot be erased."); }
                // Both letters are picked before diskpart runs: win comes from W to T and efi from
                // S to P.
                string win=FreeLetter("WVUT"), efi=FreeLetter("SRQP");
                // Rebuild as EFI, MSR, then one NTFS data partition.
                string script=Path.Combine(Path.GetTempPath(),"dalvidex-diskpart-"+Guid.NewGuid().ToString("N")+".txt");
                // For disk 1, currently offline, with letters V and S, the script does the
                // following. It selects disk 1, brings it online, cleans it and converts it to
                // GPT. It creates a 260 MB FAT32 EFI partition labelled SYSTEM as S and a 16 MB
                // MSR. The rest becomes an NTFS partition labelled Windows as V. The online step
                // is emitted only when the listing reported the disk offline.
                string body="select disk "+disk+"\r\n"+(Convert.ToBoolean(d["IsOffline"])?"online disk\r\n":"")+"clean\r\nconvert gpt\r\ncreate partition efi size=260\r\nformat quick fs=fat32 label=SYSTEM\r\nassign letter="+efi[0]+"\r\ncreate partition msr size=16\r\ncreate partition primary\r\nformat quick fs=ntfs label=Windows\r\nassign letter="+win[0]+"\r\nexit\r\n";
                File.WriteAllText(script,body,Encoding.ASCII);
                // The temporary script is deleted whether or not diskpart succeeds. A diskpart
                // failure still propagates through RunTool as the worker error.
                try{RunTool("diskpart.exe","/s \""+script+"\"");}finally{try{File.Delete(script);}catch{}}
                // Both letters are returned with colons, for example {"V:","S:"}, for the
                // completion handler.
                e.Result=new string[]{win,efi};
            };
            w.RunWorkerCompleted+=delegate(object o,System.ComponentModel.RunWorkerCompletedEventArgs e)
            {
                Busy(false);
                if(e.Error!=null){MessageBox.Show(this,e.Error.Message,"Bare-metal recovery",MessageBoxButtons.OK,MessageBoxIcon.Error);return;}
                string[] vols=(string[])e.Result; string win=vols[0], efi=vols[1];
                string phrase="ERASE VOLUME "+win.ToUpperInvariant();
                // The phrase names the freshly assigned Windows letter, for example "ERASE VOLUME
                // V:".
                Run("--desktop-confirm --password-stdin restore-system \""+archive.Replace("\"","\\\"")+"\" --drive "+win,pass+"\r\n"+phrase+"\r\n",delegate(string x) { FinishBlankRestore(win,efi); });
            };
            w.RunWorkerAsync();
        }

        /// <summary>
        /// Rebuilds UEFI boot files with bcdboot, from a Windows volume onto an EFI volume, both
        /// typed by the user. The letters are only format-checked; they are not compared with the
        /// disk list.
        /// </summary>
        private void RepairBoot()
        {
            string windows=Ask("Windows volume","Restored Windows volume letter (for example C:):",false);
            if(string.IsNullOrEmpty(windows))return;
            string efi=Ask("EFI system volume","FAT32 EFI volume letter (for example S:):",false);
            if(string.IsNullOrEmpty(efi))return;
            // Trailing backslashes are stripped, so "C:\" and "C:" both pass the
            // one-letter-plus-colon pattern.
            windows=windows.TrimEnd('\\'); efi=efi.TrimEnd('\\');
            if(!Regex.IsMatch(windows,"^[A-Za-z]:$")||!Regex.IsMatch(efi,"^[A-Za-z]:$")){MessageBox.Show(this,"Enter a drive letter such as C:.","Repair boot",MessageBoxButtons.OK,MessageBoxIcon.Warning);return;}
            if(MessageBox.Show(this,"Windows boot files will be rebuilt on "+efi+" volume.","Repair boot",MessageBoxButtons.OKCancel,MessageBoxIcon.Warning)!=DialogResult.OK)return;
            Busy(true);
            var worker=new System.ComponentModel.BackgroundWorker();
            // For C: and S:, the arguments are "C:\Windows" /s S: /f UEFI. bcdboot's stdout is
            // returned so that the completion handler can log it.
            worker.DoWork+=delegate(object o,System.ComponentModel.DoWorkEventArgs e){e.Result=RunTool("bcdboot.exe","\""+windows+"\\Windows\" /s "+efi+" /f UEFI");};
            worker.RunWorkerCompleted+=delegate(object o,System.ComponentModel.RunWorkerCompletedEventArgs e)
            {
                Busy(false);
                if(e.Error!=null)MessageBox.Show(this,e.Error.Message,"Repair boot",MessageBoxButtons.OK,MessageBoxIcon.Error);
                else{Add((string)e.Result);MessageBox.Show(this,"Boot files created.","Repair boot",MessageBoxButtons.OK,MessageBoxIcon.Information);}
            };
            worker.RunWorkerAsync();
        }

        /// <summary>
        /// Runs on a worker and throws an IOException with a bilingual message at the first failed
        /// check. The checks run in order: WinPE, identity, the boot/system flags, the archive's
        /// disk (resolvable and different), and the engine's disk. Only after all of them pass is
        /// the disk offlined and re-read.
        /// </summary>
        private void TakeRestoreTargetOffline(string number,string expected,string archive)
        {
            if(!SsdSanitize.IsWinPE)throw new IOException("Disk geri yükleme yalnızca kurtarma USB'sinden yapılabilir.\nDisk restore must run from the recovery USB.");
            IDictionary disk=ReadDisk(number);
            if(DiskIdentity(disk)!=expected)throw new IOException("Disk kimliği değişti; listeyi yenileyin. Hiçbir disk değiştirilmedi.\nDisk identity changed; refresh the list.");
            if(Convert.ToBoolean(disk["IsBoot"])||Convert.ToBoolean(disk["IsSystem"]))throw new IOException("Kurtarma ortamının diski hedef seçilemez.\nThe recovery environment disk cannot be the target.");
            int archiveDisk=DiskNumberOf(archive);
            if(archiveDisk<0)throw new IOException("Yedeğin bulunduğu disk doğrulanamadı. Hiçbir disk değiştirilmedi.\nThe disk holding the archive could not be verified.");
            if(archiveDisk.ToString()==number)throw new IOException("Seçilen hedef diskte yedek arşivi var. Başka bir disk seçin.\nThe selected target contains the backup archive.");
            if(!Path.GetPathRoot(Engine).StartsWith("X:",StringComparison.OrdinalIgnoreCase)){int engineDisk=DiskNumberOf(Engine);if(engineDisk<0||engineDisk.ToString()==number)throw new IOException("Kurtarma USB'si hedef seçilemez.\nThe recovery USB cannot be the target.");}
            // Only an online disk gets the offline script; an already offline disk goes straight
            // to the re-read.
            if(!Convert.ToBoolean(disk["IsOffline"]))ExecuteDiskScript("select disk "+int.Parse(number)+"\r\noffline disk\r\nexit\r\n");
            IDictionary now=ReadDisk(number);
            // The re-read confirms that the same disk is still at this number and that diskpart
            // left it offline, before the engine is allowed to write.
            if(DiskIdentity(now)!=expected||!Convert.ToBoolean(now["IsOffline"]))throw new IOException("Hedef disk çevrimdışı yapılamadı; geri yükleme başlatılmadı.\nThe target disk could not be taken offline; nothing was written.");
        }

        /// <summary>
        /// Extends the Windows volume's filesystem into any free space, then writes UEFI boot files
        /// with bcdboot. An extend failure is only kept as a warning and appended to the final
        /// message. A bcdboot failure is reported as an error that names both letters for a retry
        /// with Repair boot. note adds an extra paragraph, used by the BitLocker path.
        /// </summary>
        private void FinishBlankRestore(string windows,string efi,string note=null)
        {
            Busy(true); state.Text="Önyükleme dosyaları yazılıyor… / Writing boot files…";
            string warning=null;
            var w=new System.ComponentModel.BackgroundWorker();
            // windows[0] is the bare letter, so for "V:" diskpart receives "select volume V". The
            // try covers only the extend step, so a bcdboot exception still becomes e.Error.
            w.DoWork+=delegate(object o,System.ComponentModel.DoWorkEventArgs e){try{ExecuteDiskScript("select volume "+windows[0]+"\r\nextend filesystem\r\nexit\r\n");}catch(Exception ex){warning=ex.Message.Trim();}Add(RunTool("bcdboot.exe","\""+windows+"\\Windows\" /s "+efi+" /f UEFI"));};
            w.RunWorkerCompleted+=delegate(object o,System.ComponentModel.RunWorkerCompletedEventArgs e)
            {
                Busy(false);
                if(e.Error!=null){state.Text="Boot files missing";MessageBox.Show(this,"Windows geri yüklendi ama önyükleme dosyaları yazılamadı:\n"+e.Error.Message.Trim()+"\n\n\"Repair boot\" düğmesiyle Windows bölümü "+windows+" ve EFI bölümü "+efi+" girerek tekrar deneyin.\n\nWindows was restored but boot files could not be written. Use Repair boot with "+windows+" and "+efi+".","Bare-metal recovery",MessageBoxButtons.OK,MessageBoxIcon.Error);return;}
                state.Text="Operation completed";
                MessageBox.Show(this,"Windows geri yüklendi ve UEFI önyükleme dosyaları yazıldı."+(note==null?"":"\n\n"+note)+(warning==null?"":"\n\nBölüm genişletilemedi; Windows açıldıktan sonra Disk Yönetimi'nden genişletebilirsiniz:\n"+warning)+"\n\nBilgisayarı kapatın, kurtarma USB'sini ve yedek diskini çıkarın, sonra açın.\n\nWindows was restored and UEFI boot files were written. Shut down, remove the recovery USB and backup drive, then start the computer.","Bare-metal recovery",MessageBoxButtons.OK,warning==null?MessageBoxIcon.Information:MessageBoxIcon.Warning);
            };
            w.RunWorkerAsync();
        }

        /// <summary>
        /// The tool is looked up in the system directory; IsBitLockerVolume treats its absence as
        /// no BitLocker.
        /// </summary>
        private static string ManageBde { get { return Path.Combine(Environment.SystemDirectory, "manage-bde.exe"); } }

        /// <summary>
        /// Parses manage-bde -status text. A Lock Status of Locked counts as BitLocker; otherwise,
        /// any Conversion Status value not starting with Fully Decrypted does. For example,
        /// "Conversion Status: Used Space Only Encrypted" returns true, "Fully Decrypted" returns
        /// false, and text with neither line returns false.
        /// </summary>
        internal static bool IsBitLockerStatus(string status)
        {
            if(string.IsNullOrEmpty(status))return false;
            Match lockStatus=Regex.Match(status,@"Lock Status:\s*(\S+)");
            if(lockStatus.Success&&lockStatus.Groups[1].Value.Equals("Locked",StringComparison.OrdinalIgnoreCase))return true;
            Match conversion=Regex.Match(status,@"Conversion Status:\s*([^\r\n]+)");
            return conversion.Success && !conversion.Groups[1].Value.Trim().StartsWith("Fully Decrypted",StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// RunTool puts stdout into the exception message when stderr is empty, so the catch can
        /// still parse any status text manage-bde printed before exiting non-zero.
        /// </summary>
        private bool IsBitLockerVolume(string drive)
        {
            if(!File.Exists(ManageBde))return false;
            // manage-bde returns a non-zero exit code for plain NTFS volumes.
            try{return IsBitLockerStatus(RunTool(ManageBde,"-status "+drive));}
            catch(Exception ex){return IsBitLockerStatus(ex.Message);}
        }

        /// <summary>
        /// Builds a PowerShell script that deletes the partition behind letter and recreates it at
        /// the same offset, size and GPT type, formatted NTFS, labelled Windows and with the same
        /// letter. It throws before any removal unless the partition is GPT and the same disk has a
        /// partition of the type the script treats as EFI. An EFI partition without a letter gets
        /// the first free of S, R, Q, P, O, N. The script's output is the EFI letter with a colon,
        /// such as "S:".
        /// </summary>
        internal static string RecreateVolumeScript(char letter)
        {
            return "$l='"+letter+"';$p=Get-Partition -DriveLetter $l;if(-not $p.GptType){throw 'Only GPT/UEFI disks are supported here. Use Restore Windows to disk.'};$d=$p.DiskNumber;$o=$p.Offset;$s=$p.Size;$t=$p.GptType;$efi=Get-Partition -DiskNumber $d|Where-Object{$_.GptType -eq '{c12a7328-f81f-11d2-ba4b-00a0c93ec93b}'}|Select-Object -First 1;if(-not $efi){throw 'No EFI system partition on this disk. Use Restore Windows to disk.'};Remove-Partition -DiskNumber $d -PartitionNumber $p.PartitionNumber -Confirm:$false;$n=New-Partition -DiskNumber $d -Offset $o -Size $s -GptType $t;$n|Format-Volume -FileSystem NTFS -NewFileSystemLabel Windows -Confirm:$false -Force|Out-Null;$n|Set-Partition -NewDriveLetter $l;$efi=Get-Partition -DiskNumber $d -PartitionNumber $efi.PartitionNumber;if(-not $efi.DriveLetter -or $efi.DriveLetter -eq [char]0){$used=(Get-PSDrive -PSProvider FileSystem).Name;$free=@('S','R','Q','P','O','N')|Where-Object{$used -notcontains $_}|Select-Object -First 1;$efi|Set-Partition -NewDriveLetter $free;$efi=Get-Partition -DiskNumber $d -PartitionNumber $efi.PartitionNumber};[string]$efi.DriveLetter+':'";
        }

        private string RecreatePlainVolume(string drive)
        {
            // RunPowerShell prepends $ErrorActionPreference='Stop', so a failing cmdlet ends the
            // script instead of letting it continue to the next step.
            string result=RunPowerShell(RecreateVolumeScript(drive[0])).Trim();
            // Any output other than a letter followed by a colon, including an empty string or
            // extra text, is treated as failure and shown to the user.
            if(result.Length!=2||!char.IsLetter(result[0])||result[1]!=':')throw new IOException("EFI bölümü bulunamadı. / The EFI system partition was not found: "+result);
            Add("BitLocker: "+drive+" şifresiz olarak yeniden oluşturuldu / recreated unencrypted. EFI: "+result);
            return result;
        }

        /// <summary>
        /// Recreates the volume on a worker, then runs the engine's restore-system into it. The
        /// returned EFI letter goes to FinishBlankRestore, along with a note to turn encryption
        /// back on. If the recreation fails, the archive is not restored.
        /// </summary>
        private void RestoreBitLockerVolume(string archive,string drive,string pass)
        {
            Busy(true); state.Text="Şifreli bölüm yeniden oluşturuluyor… / Recreating the encrypted volume…";
            var worker=new System.ComponentModel.BackgroundWorker();
            worker.DoWork+=delegate(object o,System.ComponentModel.DoWorkEventArgs e){e.Result=RecreatePlainVolume(drive);};
            worker.RunWorkerCompleted+=delegate(object o,System.ComponentModel.RunWorkerCompletedEventArgs e)
            {
                Busy(false);
                if(e.Error!=null){state.Text="Error";MessageBox.Show(this,"Bölüm yeniden oluşturulamadı; yedek geri yüklenmedi.\nThe volume could not be recreated.\n\n"+e.Error.Message.Trim(),"Recovery",MessageBoxButtons.OK,MessageBoxIcon.Error);return;}
                string efi=(string)e.Result;
                // Restore the plain backup before rebuilding boot.
                Run("--desktop-confirm --password-stdin restore-system \""+archive.Replace("\"","\\\"")+"\" --drive "+drive,
                    pass+"\r\nERASE VOLUME "+drive.ToUpperInvariant()+"\r\n",
                    delegate(string x){FinishBlankRestore(drive,efi,"Bölüm artık şifresiz. Windows açıldıktan sonra BitLocker'ı veya Cihaz şifrelemesini yeniden açın.\nThe volume is no longer encrypted; turn BitLocker or Device encryption back on in Windows.");});
            };
            worker.RunWorkerAsync();
        }

        /// <summary>
        /// When secret is true, the password dialog is shown and title and label are not used;
        /// otherwise a localized text prompt is shown. Cancel returns null, which every caller
        /// treats as an abort.
        /// </summary>
        private string Ask(string title, string label, bool secret)
        {
            if(secret){using(DalviDex.KeyPasswordDialog d=new DalviDex.KeyPasswordDialog(false)){return d.ShowDialog(this)==DialogResult.OK?d.Password:null;}}
            using(DalviDex.TextPrompt d = new DalviDex.TextPrompt(title, label, false)) { RecoveryLanguage.Localize(d); return d.ShowDialog(this) == DialogResult.OK ? d.Value : null; }
        }

        /// <summary>
        /// Maps the combo index to a method string: index 0 gives BLOCK and index 1 gives CRYPTO.
        /// Cancel or closing the dialog returns null.
        /// </summary>
        private string SelectSanitizeMethod()
        {
            using(Form dialog=new Form{Text="SSD silme yöntemi / SSD erase method",ClientSize=new Size(520,165),StartPosition=FormStartPosition.CenterParent,FormBorderStyle=FormBorderStyle.FixedDialog,MaximizeBox=false,MinimizeBox=false})
            {
                Label warning=new Label{Text="Desteklenmeyen komut reddedilirse silme tamamlandı sayılmaz.\nAn unsupported command is reported as a failure.",Location=new Point(15,12),Size=new Size(490,42)};
                ComboBox choice=new ComboBox{DropDownStyle=ComboBoxStyle.DropDownList,Location=new Point(15,62),Width=490};
                choice.Items.AddRange(new object[]{"Blok silme / Block erase","Kriptografik silme / Crypto erase"});choice.SelectedIndex=0;
                Button confirm=new Button{Text="Devam / Continue",DialogResult=DialogResult.OK,Location=new Point(265,115),Width=115};
                Button cancel=new Button{Text="Vazgeç / Cancel",DialogResult=DialogResult.Cancel,Location=new Point(390,115),Width=115};
                dialog.Controls.AddRange(new Control[]{warning,choice,confirm,cancel});dialog.AcceptButton=confirm;dialog.CancelButton=cancel;
                return dialog.ShowDialog(this)==DialogResult.OK?(choice.SelectedIndex==0?"BLOCK":"CRYPTO"):null;
            }
        }

        /// <summary>
        /// Lists every drive except those on the SystemDrive letter (X: when unset) and the
        /// archive's root. Each entry shows the disk number and partition size from the engine and,
        /// when the volume is mounted, its filesystem size. Drives the engine cannot describe are
        /// listed only when not ready, as a possibly locked volume. Select is disabled when the
        /// list is empty.
        /// </summary>
        private string SelectTargetVolume(string archive)
        {
            using(Form dialog=new Form{Text="Hedef Windows bölümü / Target Windows volume",ClientSize=new Size(620,205),StartPosition=FormStartPosition.CenterParent,FormBorderStyle=FormBorderStyle.FixedDialog,MaximizeBox=false,MinimizeBox=false})
            {
            Label description=new Label{Text="Geri yüklenecek bölümü seçin. Bu bölümün içeriği silinecek.\nSelect the target partition. Its contents will be erased.",Location=new Point(20,15),Size=new Size(580,50)};
            ComboBox choice=new ComboBox{DropDownStyle=ComboBoxStyle.DropDownList,Location=new Point(20,80),Width=580};
            // sourceRoot has the form "E:\", matching DriveInfo.Name, so the drive holding the
            // archive is not offered as a target.
            string sourceRoot=Path.GetPathRoot(archive);string pe=Environment.GetEnvironmentVariable("SystemDrive")??"X:";
            foreach(DriveInfo d in DriveInfo.GetDrives())
            {
                // Using StartsWith with a value such as "X:" also skips "X:\".
                if(d.Name.StartsWith(pe,StringComparison.OrdinalIgnoreCase)||string.Equals(d.Name,sourceRoot,StringComparison.OrdinalIgnoreCase))continue;
                try
                {
                    IDictionary v=(IDictionary)new JavaScriptSerializer().DeserializeObject(RunTool(Engine,"volume-info --drive "+d.Name.Substring(0,2)));
                    // Each entry begins with the two-character letter, and that is all the return
                    // statement keeps, for example "D:".
                    choice.Items.Add(d.Name.Substring(0,2)+" · Disk "+v["disk_number"]+" · Bölüm: "+(Convert.ToInt64(v["size"])/1073741824.0).ToString("N2")+" GiB"+(d.IsReady?" · NTFS/FS: "+(d.TotalSize/1073741824.0).ToString("N2")+" GiB":""));
                }
                catch{if(!d.IsReady)choice.Items.Add(d.Name.Substring(0,2)+" · Kilitli ya da okunamayan bölüm (BitLocker olabilir) / Locked volume");}
            }
            Button confirm=new Button{Text="Seç / Select",DialogResult=DialogResult.OK,Location=new Point(355,150),Width=120,Enabled=choice.Items.Count>0};
            Button cancel=new Button{Text="Vazgeç / Cancel",DialogResult=DialogResult.Cancel,Location=new Point(485,150),Width=115};
            if(choice.Items.Count>0)choice.SelectedIndex=0;
            dialog.Controls.AddRange(new Control[]{description,choice,confirm,cancel});dialog.AcceptButton=confirm;dialog.CancelButton=cancel;
            return dialog.ShowDialog(this)==DialogResult.OK?choice.SelectedItem.ToString().Substring(0,2):null;
            }
        }

        // Every management operation identifies the exact disk before doing anything.
        private IDictionary ReadDisk(string number)
        {
            // A fresh engine list is parsed on every call, so the checks compare against the
            // disk's current state rather than the displayed row. Numbers are compared as strings,
            // so "2" matches the Tag written by RefreshDisks.
            IEnumerable list=(IEnumerable)new JavaScriptSerializer().DeserializeObject(RunTool(Engine,"list"));
            foreach(IDictionary d in list)if(Convert.ToString(d["Number"])==number)return d;
            // A number that is no longer listed throws, which stops the caller before it acts.
            throw new IOException("Seçilen disk artık bağlı değil. / The selected disk is no longer connected.");
        }

        /// <summary>
        /// Joins UniqueId, SerialNumber and Size with '|', for example "id|SN123|500107862016"; a
        /// null value contributes an empty segment. ValidateEraseDisk and ValidateManagementTarget
        /// additionally reject a disk whose UniqueId and SerialNumber are both blank.
        /// </summary>
        private static string DiskIdentity(IDictionary d){return Convert.ToString(d["UniqueId"])+"|"+Convert.ToString(d["SerialNumber"])+"|"+Convert.ToString(d["Size"]);}
        /// <summary>
        /// Throws unless all of the following hold: the disk has a UniqueId or SerialNumber,
        /// matches expected, is neither boot nor system, reports the given bus and reports SSD
        /// media. The bus comparison ignores case, so "NVMe" and "nvme" both match.
        /// </summary>
        internal static void ValidateEraseDisk(IDictionary disk,string expected,string bus)
        {
            if((string.IsNullOrWhiteSpace(Convert.ToString(disk["UniqueId"]))&&string.IsNullOrWhiteSpace(Convert.ToString(disk["SerialNumber"])))||DiskIdentity(disk)!=expected||Convert.ToBoolean(disk["IsBoot"])||Convert.ToBoolean(disk["IsSystem"])||!string.Equals(Convert.ToString(disk["BusType"]),bus,StringComparison.OrdinalIgnoreCase)||!string.Equals(Convert.ToString(disk["MediaType"]),"SSD",StringComparison.OrdinalIgnoreCase))throw new IOException("Disk kimliği veya türü doğrulanamadı; silme iptal edildi.");
        }

        /// <summary>
        /// Validates the disk and, when the engine is not on X:, refuses the disk holding the
        /// engine. It then takes the disk offline if needed, using its own temporary diskpart
        /// script. Finally it validates a fresh read again and requires the disk to be offline.
        /// </summary>
        private void EnsureSanitizeOffline(string number,string expected,string bus)
        {
            if(!SsdSanitize.IsWinPE)throw new IOException("SSD silme yalnızca kurtarma ortamında yapılabilir.");
            IDictionary disk=ReadDisk(number);ValidateEraseDisk(disk,expected,bus);
            if(!Path.GetPathRoot(Engine).StartsWith("X:",StringComparison.OrdinalIgnoreCase)){int engineDisk=DiskNumberOf(Engine);if(engineDisk<0||engineDisk.ToString()==number)throw new IOException("Kurtarma USB'si veya doğrulanamayan disk silinemez.");}
            if(!Convert.ToBoolean(disk["IsOffline"]))
            {
                string script=Path.Combine(Path.GetTempPath(),"dalvidex-offline-"+Guid.NewGuid().ToString("N")+".txt");
                try{File.WriteAllText(script,"select disk "+int.Parse(number)+"\r\noffline disk\r\nexit\r\n",Encoding.ASCII);RunTool("diskpart.exe","/s \""+script+"\"");}
                finally{try{File.Delete(script);}catch{}}
            }
            IDictionary now=ReadDisk(number);ValidateEraseDisk(now,expected,bus);
            // The second ValidateEraseDisk already covers identity and the boot/system flags, so
            // the condition that adds something here is IsOffline.
            if(DiskIdentity(now)!=expected||!Convert.ToBoolean(now["IsOffline"])||Convert.ToBoolean(now["IsBoot"])||Convert.ToBoolean(now["IsSystem"]))throw new IOException("Disk çevrimdışı yapılamadı; silme başlatılmadı.");
        }

        /// <summary>
        /// The Disk tools button is not in Busy's list, so its handler treats a disabled Refresh
        /// button as busy and does nothing then.
        /// </summary>
        private void AddDiskTools()
        {
            Button diskTools=new Button{Text="Disk araçları",Location=new Point(725,315),Size=new Size(92,34)};
            diskTools.Click+=delegate{if(!refresh.Enabled)return;OpenDiskTools();};
            Controls.Add(diskTools);
        }
        /// <summary>
        /// Prefixes the script with stop-on-error and UTF-8 console output, then passes it through
        /// -EncodedCommand as UTF-16LE Base64. Quotes and semicolons in the script therefore need
        /// no command-line escaping. Failures surface through RunTool's exit-code check.
        /// </summary>
        private string RunPowerShell(string script)
        {
            string encoded=Convert.ToBase64String(Encoding.Unicode.GetBytes("$ErrorActionPreference='Stop';[Console]::OutputEncoding=[Text.Encoding]::UTF8;"+script));
            return RunTool("powershell.exe","-NoProfile -NonInteractive -EncodedCommand "+encoded);
        }

        // Reject a reused number after enumeration, then re-read identity immediately
        // before DiskPart sees it. Boot/system disks cannot be changed.
        private void ValidateManagementTarget(string number,string expected)
        {
            // Checks, in order: WinPE, identity, the boot/system flags, a non-blank ID, then the
            // engine's disk. Unlike EnsureSanitizeOffline, it does not check the bus and does not
            // change the online state.
            if(!SsdSanitize.IsWinPE)throw new IOException("Bu araç kurtarma USB'sinden açılmalıdır.");
            IDictionary disk=ReadDisk(number);
            if(DiskIdentity(disk)!=expected||Convert.ToBoolean(disk["IsBoot"])||Convert.ToBoolean(disk["IsSystem"])||(string.IsNullOrWhiteSpace(Convert.ToString(disk["UniqueId"]))&&string.IsNullOrWhiteSpace(Convert.ToString(disk["SerialNumber"]))))
                throw new IOException("Disk kimliği doğrulanamadı veya disk kullanımda; işlem yapılmadı.");
            if(!Path.GetPathRoot(Engine).StartsWith("X:",StringComparison.OrdinalIgnoreCase))
            {
                int engineDisk=DiskNumberOf(Engine);
                if(engineDisk<0||engineDisk.ToString()==number)throw new IOException("Kurtarma USB'si değiştirilemez.");
            }
        }

        /// <summary>
        /// Builds diskpart text for one action. online and prepare ignore partition, while delete
        /// and extend-filesystem require a partition above zero. For example, (2,"delete",3) gives
        /// select disk 2, select partition 3, delete partition override, exit. Any other action
        /// throws.
        /// </summary>
        internal static string DiskToolScript(int disk,string action,int partition)
        {
            if(disk<0)throw new ArgumentOutOfRangeException("disk");
            string target="select disk "+disk+"\r\n";
            if(action=="online")return target+"online disk noerr\r\nexit\r\n";
            // prepare wipes the disk with clean, converts it to GPT and makes one NTFS partition
            // labelled Data with an automatically assigned letter. noerr lets the script continue
            // when the disk is already online.
            if(action=="prepare")return target+"online disk noerr\r\nclean\r\nconvert gpt\r\ncreate partition primary\r\nformat quick fs=ntfs label=Data\r\nassign\r\nexit\r\n";
            if(partition<=0)throw new ArgumentOutOfRangeException("partition");
            if(action=="delete")return target+"select partition "+partition+"\r\ndelete partition override\r\nexit\r\n";
            if(action=="extend-filesystem")return target+"select partition "+partition+"\r\nextend filesystem\r\nexit\r\n";
            throw new ArgumentException("Unknown disk action");
        }

        /// <summary>
        /// Writes the script as ASCII to a uniquely named temp file, runs diskpart /s on it and
        /// logs diskpart's output. On failure RunTool throws, and the finally block still deletes
        /// the file.
        /// </summary>
        private void ExecuteDiskScript(string script)
        {
            string path=Path.Combine(Path.GetTempPath(),"dalvidex-disk-tool-"+Guid.NewGuid().ToString("N")+".txt");
            try{File.WriteAllText(path,script,Encoding.ASCII);Add(RunTool("diskpart.exe","/s \""+path+"\""));}
            finally{try{File.Delete(path);}catch{}}
        }

        /// <summary>
        /// Validates the target, runs the online script, then re-reads the disk to confirm that the
        /// same disk is now online; it throws otherwise.
        /// </summary>
        private void SetDiskOnlineVerified(string disk,string expected)
        {
            ValidateManagementTarget(disk,expected);
            ExecuteDiskScript(DiskToolScript(int.Parse(disk),"online",0));
            IDictionary current=ReadDisk(disk);
            if(DiskIdentity(current)!=expected||Convert.ToBoolean(current["IsOffline"]))throw new IOException("Disk çevrimiçi yapılamadı. Bölümler değiştirilmedi.");
        }

        /// <summary>
        /// The offline state is read before anything changes, so ExecuteSanitizeFlow knows whether
        /// bringing the disk back online restores its original state.
        /// </summary>
        private void RunGuardedSanitize(string disk,string expected,string bus,Action erase)
        {
            bool wasOffline=Convert.ToBoolean(ReadDisk(disk)["IsOffline"]);
            ExecuteSanitizeFlow(wasOffline,delegate{EnsureSanitizeOffline(disk,expected,bus);},erase,delegate{SetDiskOnlineVerified(disk,expected);});
        }

        /// <summary>
        /// offline runs outside the try, so if it throws, erase never runs. Only a
        /// SanitizeRejectedException from erase triggers recovery: a disk that was online is
        /// brought back, and the exception is rethrown with a note on the disk's state. If that
        /// online step fails, an IOException combining both messages is thrown instead. Any other
        /// exception from erase propagates unchanged and leaves the disk offline.
        /// </summary>
        internal static void ExecuteSanitizeFlow(bool wasOffline,Action offline,Action erase,Action online)
        {
            offline();
            try{erase();}
            catch(SanitizeRejectedException ex){if(!wasOffline){try{online();}catch(Exception restoreFailure){throw new IOException(ex.Message+"\nDisk yeniden çevrimiçi yapılamadı: "+restoreFailure.Message,ex);}}throw new SanitizeRejectedException(ex.Message+(wasOffline?"\nDisk önceden çevrimdışıydı; Disk araçlarından çevrimiçi alabilirsiniz.":"\nDisk yeniden çevrimiçi alındı. Silme yapılmadı."));}
        }

        /// <summary>
        /// Opens a modal dialog for one physical disk that shows its partitions and offers online,
        /// extend, delete partition and whole-disk prepare. Each action runs on a worker,
        /// revalidates the disk first, then reloads the view. RefreshDisks runs after the dialog
        /// closes so the main list reflects any change.
        /// </summary>
        private void OpenDiskTools()
        {
            if(disks.SelectedItems.Count==0){MessageBox.Show(this,"Önce listeden fiziksel diski seçin.");return;}
            string number=Convert.ToString(disks.SelectedItems[0].Tag), expected=disks.SelectedItems[0].ImageKey;
            using(Form dialog=new Form{Text="Disk ve bölüm araçları · Disk "+number,ClientSize=new Size(850,470),StartPosition=FormStartPosition.CenterParent,Font=new Font("Segoe UI",9f),MinimizeBox=false,MaximizeBox=false})
            {
                Label info=new Label{Location=new Point(18,15),Size=new Size(815,55)};
                ListView list=new ListView{View=View.Details,FullRowSelect=true,MultiSelect=false,Location=new Point(18,80),Size=new Size(815,245)};
                list.Columns.Add("Bölüm",65);list.Columns.Add("Harf",55);list.Columns.Add("Bölüm boyutu",135);list.Columns.Add("Dosya sistemi kapasitesi",185);list.Columns.Add("Tür",130);list.Columns.Add("Dosya sistemi",120);
                Label status=new Label{Location=new Point(18,330),Size=new Size(815,42)};
                Button online=new Button{Text="Çevrimiçi al",Location=new Point(18,380),Size=new Size(140,34)};
                Button extend=new Button{Text="Bölümü genişlet",Location=new Point(168,380),Size=new Size(150,34)};
                Button del=new Button{Text="Seçili bölümü sil",Location=new Point(328,380),Size=new Size(155,34)};
                Button prepare=new Button{Text="Tüm diski tek bölüm yap",Location=new Point(493,380),Size=new Size(200,34)};
                Button close=new Button{Text="Kapat",DialogResult=DialogResult.Cancel,Location=new Point(713,380),Size=new Size(120,34)};
                Button[] buttons={online,extend,del,prepare,close};bool running=false;
                // While running is set, closing is refused, so a worker's completion handler does
                // not run against a closed dialog.
                dialog.FormClosing+=delegate(object o,FormClosingEventArgs e){if(running)e.Cancel=true;};
                // enable(false) both disables every button and sets running. Each worker's
                // completion handler therefore calls enable(true), which allows closing again.
                Action<bool> enable=delegate(bool value){running=!value;foreach(Button b in buttons)b.Enabled=value;};
                // Reads the disk and its partitions on a worker. An identity mismatch throws
                // before PowerShell queries the disk, and the message appears in the status label.
                Action load=null;load=delegate
                {
                    enable(false);status.Text="Fiziksel disk ve bölümler okunuyor…";
                    var worker=new System.ComponentModel.BackgroundWorker();
                    worker.DoWork+=delegate(object o,System.ComponentModel.DoWorkEventArgs e)
                    {
                        IDictionary disk=ReadDisk(number);if(DiskIdentity(disk)!=expected)throw new IOException("Disk kimliği değişti; pencereyi yeniden açın.");
                        // Produces one JSON object with the disk fields and a Partitions array.
                        // @() keeps Partitions an array even with zero or one partition, and
                        // FileSystemSize is null for a partition without a volume.
                        string json=RunPowerShell("$d=Get-Disk -Number "+int.Parse(number)+";$p=@(Get-Partition -DiskNumber $d.Number -ErrorAction SilentlyContinue | ForEach-Object {$v=$_|Get-Volume -ErrorAction SilentlyContinue;[pscustomobject]@{Number=$_.PartitionNumber;Letter=[string]$_.DriveLetter;Size=$_.Size;Type=[string]$_.Type;FileSystem=[string]$v.FileSystem;FileSystemSize=$v.Size}});[pscustomobject]@{Disk=$d.Number;Model=[string]$d.FriendlyName;PhysicalSize=$d.Size;Offline=$d.IsOffline;Unallocated=$d.LargestFreeExtent;Partitions=$p}|ConvertTo-Json -Depth 5 -Compress");
                        e.Result=new JavaScriptSerializer().DeserializeObject(json);
                    };
                    worker.RunWorkerCompleted+=delegate(object o,System.ComponentModel.RunWorkerCompletedEventArgs e)
                    {
                        enable(true);
                        if(e.Error!=null){status.Text=e.Error.Message;return;}
                        var d=(IDictionary)e.Result;
                        info.Text="Fiziksel Disk "+number+" · "+d["Model"]+" · "+(Convert.ToInt64(d["PhysicalSize"])/1073741824.0).ToString("N2")+" GiB\n"+(Convert.ToBoolean(d["Offline"])?"Çevrimdışı":"Çevrimiçi")+" · Ayrılmamış alan: "+(Convert.ToInt64(d["Unallocated"])/1073741824.0).ToString("N2")+" GiB";
                        list.Items.Clear();
                        foreach(IDictionary p in (IEnumerable)d["Partitions"])
                        {
                            // Tag holds the partition number as an int, which run reads back for
                            // delete and extend.
                            ListViewItem item=new ListViewItem(Convert.ToString(p["Number"]));item.Tag=Convert.ToInt32(p["Number"]);item.SubItems.Add(Convert.ToString(p["Letter"]));item.SubItems.Add((Convert.ToInt64(p["Size"])/1073741824.0).ToString("N2")+" GiB");item.SubItems.Add(p["FileSystemSize"]==null?"—":(Convert.ToInt64(p["FileSystemSize"])/1073741824.0).ToString("N2")+" GiB");item.SubItems.Add(Convert.ToString(p["Type"]));item.SubItems.Add(Convert.ToString(p["FileSystem"]));list.Items.Add(item);
                        }
                        status.Text="Bölüm ile dosya sistemi boyutu farklı olabilir. Bölüm silme ve tek bölüm hazırlama veri siler.";
                    };worker.RunWorkerAsync();
                };
                // Confirms the action, then a worker revalidates the disk and performs it. online
                // brings the disk online. extend brings it online, grows the partition to its
                // supported maximum and extends NTFS. delete brings it online and removes the
                // partition, and prepare runs the wipe script. After delete and prepare, a
                // PowerShell query checks the result.
                Action<string> run=delegate(string action)
                {
                    int partition=0;
                    // Only delete and extend need a selected partition. partition stays 0 for
                    // online and prepare, which DiskToolScript accepts for those actions.
                    if(action=="delete"||action=="extend"){if(list.SelectedItems.Count==0){MessageBox.Show(dialog,"Listeden bir bölüm seçin.");return;}partition=(int)list.SelectedItems[0].Tag;}
                    string warning=action=="prepare"?"Bu fiziksel diskin TÜM BÖLÜMLERİ ve İÇERİĞİ silinecek. Diskin tamamı tek NTFS bölüm olarak hızlı biçimlendirilecek. Veriler korunarak birleştirme değildir.":action=="delete"?"Seçili bölüm ve içindeki tüm verilere erişim silinecek.":action=="extend"?"Seçili NTFS bölüm ve dosya sistemi kullanılabilir bitişik alana genişletilecek.":"Disk çevrimiçi alınacak. Biçimlendirme veya bölüm silme yapılmayacak.";
                    if(MessageBox.Show(dialog,info.Text+"\n\n"+warning+"\n\nDevam edilsin mi?","Disk "+number,MessageBoxButtons.OKCancel,MessageBoxIcon.Warning,MessageBoxDefaultButton.Button2)!=DialogResult.OK)return;
                    enable(false);status.Text="İşlem yapılıyor…";
                    var worker=new System.ComponentModel.BackgroundWorker();
                    worker.DoWork+=delegate
                    {
                        ValidateManagementTarget(number,expected);
                        if(action=="online"){SetDiskOnlineVerified(number,expected);}
                        else if(action=="extend")
                        {
                            // Extend the GPT partition first, then its NTFS.
                            SetDiskOnlineVerified(number,expected);
                            // A non-NTFS volume throws. Resize-Partition runs only when the
                            // supported maximum exceeds the current size, so an already full
                            // partition goes straight to the filesystem extend.
                            RunPowerShell("$p=Get-Partition -DiskNumber "+int.Parse(number)+" -PartitionNumber "+partition+";$v=$p|Get-Volume;if($v.FileSystem -ne 'NTFS'){throw 'Yalnızca NTFS bölüm genişletilebilir.'};$s=Get-PartitionSupportedSize -DiskNumber $p.DiskNumber -PartitionNumber $p.PartitionNumber;if($s.SizeMax -gt $p.Size){Resize-Partition -DiskNumber $p.DiskNumber -PartitionNumber $p.PartitionNumber -Size $s.SizeMax}");
                            ExecuteDiskScript(DiskToolScript(int.Parse(number),"extend-filesystem",partition));
                        }
                        else
                        {
                            // prepare is not brought online here, because its script already
                            // starts with "online disk noerr".
                            if(action=="delete")SetDiskOnlineVerified(number,expected);
                            ExecuteDiskScript(DiskToolScript(int.Parse(number),action,partition));
                            // The prepared disk must be GPT and hold exactly one partition, at
                            // least the disk size minus 16MB (16,777,216 bytes in PowerShell), and
                            // that partition must carry NTFS. Any other result throws, and the
                            // user sees a failure.
                            if(action=="prepare")RunPowerShell("$d=Get-Disk -Number "+int.Parse(number)+";$p=@(Get-Partition -DiskNumber $d.Number);if($d.PartitionStyle -ne 'GPT' -or $p.Count -ne 1 -or $p[0].Size -lt ($d.Size-16MB)){throw 'Tam kapasite bölüm hazırlığı doğrulanamadı.'};$v=$p[0]|Get-Volume;if($v.FileSystem -ne 'NTFS'){throw 'NTFS biçimlendirme doğrulanamadı.'}");
                            // Deletion is confirmed by the partition number no longer being listed
                            // on the disk.
                            if(action=="delete")RunPowerShell("$p=@(Get-Partition -DiskNumber "+int.Parse(number)+" | Where-Object PartitionNumber -eq "+partition+");if($p.Count -ne 0){throw 'Bölüm silinemedi.'}");
                        }
                    };
                    worker.RunWorkerCompleted+=delegate(object o,System.ComponentModel.RunWorkerCompletedEventArgs e)
                    {
                        enable(true);
                        if(e.Error!=null){status.Text="İşlem tamamlanamadı: "+e.Error.Message;MessageBox.Show(dialog,status.Text,"Disk araçları",MessageBoxButtons.OK,MessageBoxIcon.Error);return;}
                        // After a successful action, expected is refreshed so the next load and
                        // action compare against the disk's current identity. If that read fails,
                        // the view is not reloaded.
                        try{expected=DiskIdentity(ReadDisk(number));load();}catch(Exception ex){status.Text=ex.Message;}
                    };worker.RunWorkerAsync();
                };
                online.Click+=delegate{run("online");};extend.Click+=delegate{run("extend");};del.Click+=delegate{run("delete");};prepare.Click+=delegate{run("prepare");};
                // Partitions load when the dialog is shown. Close is the CancelButton, so Escape
                // also closes the dialog unless running is set.
                dialog.Controls.AddRange(new Control[]{info,list,status,online,extend,del,prepare,close});dialog.CancelButton=close;dialog.Shown+=delegate{load();};
                dialog.ShowDialog(this);
            }
            // Runs after the dialog closes, whatever was done inside it.
            RefreshDisks();
        }
    }
}
