/*
 * Builds a bootable recovery USB stick or ISO image from Windows ADK and WinPE components, driven
 * by a WinForms dialog. When the dialog is shown, it checks the ADK files, probes the Secure Boot
 * database through PowerShell and lists the USB disks. Create or save-as-ISO resets the per-run
 * fields and runs Build on a BackgroundWorker. Build has copype make a workspace, then DISM mounts
 * boot.wim, adds packages or falls back to a console-only image, writes startnet.cmd and commits,
 * and the program files are added to the media folder. Build then either writes an ISO with
 * oscdimg, or wipes, partitions and formats the chosen disk, copies the media with robocopy and
 * verifies it, while SetStage sends progress text back to the UI thread.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.ComponentModel;
using System.Drawing;
using System.Diagnostics;
using System.IO;
using System.Security.Cryptography;
using System.Text;
using System.Web.Script.Serialization;
using System.Windows.Forms;

namespace DalviDex
{
    internal sealed class RecoveryMediaBuilder : Form
    {
        /// <summary>
        /// Path of the backup archive passed in by the caller; it is only shown in the header and
        /// named in README.txt, never opened here.
        /// </summary>
        private readonly string archive;
        private readonly ComboBox devices = new ComboBox();
        private readonly Label requirement = new Label();
        private readonly Label status = new Label();
        private readonly ProgressBar progress = new ProgressBar();
        private readonly Button refresh = new Button();
        private readonly Button create = new Button();
        private readonly Button iso = new Button();
        private readonly Button microsoft = new Button();
        private readonly Button close = new Button();
        private readonly CheckBox bootEx = new CheckBox();
        /// <summary>
        /// These five fields are written by Build on the worker thread and read by the completion
        /// handlers on the UI thread; CreateMedia and CreateIso reset them before each run so one
        /// run's fallback or warnings never carry into the next.
        /// </summary>
        private bool consoleFallback;
        /// <summary>
        /// Snapshot of the checkbox taken on the UI thread before the worker starts, so Build never
        /// reads the control itself.
        /// </summary>
        private bool useBootEx;
        /// <summary>
        /// Set only by ApplyBootEx once the 2023 boot loader is copied; it chooses the oscdimg EFI
        /// boot file and the boot manager line in README.txt.
        /// </summary>
        private bool bootExApplied;
        private string fallbackReason;
        /// <summary>
        /// Collects one line per optional BitLocker-related package that was missing or failed, in
        /// the form "name: reason".
        /// </summary>
        private readonly StringBuilder optionalWarnings = new StringBuilder();

        /// <summary>
        /// One row of the USB list built by LoadDevices; Number is the disk number later passed to
        /// Get-Disk, and UniqueId, Serial and Size are compared again just before wiping to make
        /// sure the number still names the same disk.
        /// </summary>
        private sealed class UsbDisk
        {
            public int Number;
            public long Size;
            public string Name;
            public string UniqueId;
            public string Serial;
            public override string ToString()
            {
                // Shown in the combo box and in the wipe confirmation; size is in binary
                // gigabytes, e.g. 16,008,609,792 bytes / 1,073,741,824 = 14.9 GiB.
                return "Disk " + Number + " · " + Name + " · " + (Size / 1073741824.0).ToString("N1") + " GiB";
            }
        }

        /// <summary>
        /// Fixed location of the Windows 10 ADK under the 32-bit Program Files folder; every tool
        /// path below is derived from it, so an ADK installed elsewhere is reported as missing.
        /// </summary>
        private string AdkRoot
        {
            get { return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ProgramFilesX86), "Windows Kits", "10", "Assessment and Deployment Kit"); }
        }

        private string WinPeRoot
        {
            get { return Path.Combine(AdkRoot, "Windows Preinstallation Environment"); }
        }

        private string CopyPe
        {
            get { return Path.Combine(WinPeRoot, "copype.cmd"); }
        }

        private string MakeMedia
        {
            get { return Path.Combine(WinPeRoot, "MakeWinPEMedia.cmd"); }
        }

        private string AdkEnvironment
        {
            get { return Path.Combine(AdkRoot, "Deployment Tools", "DandISetEnv.bat"); }
        }

        private string AdkDism
        {
            get { return Path.Combine(AdkRoot, "Deployment Tools", "amd64", "DISM", "dism.exe"); }
        }

        private string Oscdimg
        {
            get { return Path.Combine(AdkRoot, "Deployment Tools", "amd64", "Oscdimg", "oscdimg.exe"); }
        }

        /// <summary>
        /// Folder holding the WinPE optional component .cab files that AddPackage installs, with
        /// their language packs in an en-us subfolder.
        /// </summary>
        private string OcRoot
        {
            get { return Path.Combine(WinPeRoot, "amd64", "WinPE_OCs"); }
        }

        /// <summary>
        /// Evaluated fresh on every read, so installing the ADK while the dialog is open is picked
        /// up by the next check; oscdimg is tested separately because only the ISO path needs it.
        /// </summary>
        private bool Ready
        {
            get { return File.Exists(CopyPe) && File.Exists(AdkEnvironment) && File.Exists(AdkDism) && Directory.Exists(OcRoot); }
        }

        public RecoveryMediaBuilder(string selectedArchive)
        {
            archive = selectedArchive;
            Text = "DalviDex Recovery Media Builder";
            StartPosition = FormStartPosition.CenterParent;
            ClientSize = new Size(690, 430);
            MinimumSize = new Size(690, 430);
            BackColor = Color.FromArgb(248, 250, 252);
            Font = new Font("Segoe UI", 9F);
            try { Icon = Icon.ExtractAssociatedIcon(Application.ExecutablePath); } catch { }

            Controls.Add(new Label {
                Text = "Kurtarma medyası oluştur",
                Font = new Font("Segoe UI", 22, FontStyle.Bold),
                ForeColor = Color.FromArgb(15, 23, 42),
                Location = new Point(28, 22), AutoSize = true
            });
            Controls.Add(new Label {
                Text = "DalviDex Recovery, bilgisayar Windows açılmadığında bu USB bellekten çalışır.",
                ForeColor = Color.FromArgb(71, 85, 105), Location = new Point(31, 67), AutoSize = true
            });
            Controls.Add(new Label { Text = "Seçili yedek: " + archive, Location = new Point(30, 105), Size = new Size(625, 44), BorderStyle = BorderStyle.FixedSingle, Padding = new Padding(8), AutoEllipsis = true, BackColor = Color.White });
            requirement.Location = new Point(30, 160); requirement.Size = new Size(625, 48);
            requirement.ForeColor = Color.FromArgb(146, 64, 14); Controls.Add(requirement);
            Controls.Add(new Label { Text = "USB bellek", Location = new Point(30, 224), AutoSize = true, Font = new Font("Segoe UI", 9, FontStyle.Bold) });
            devices.Location = new Point(130, 219); devices.Size = new Size(400, 28);
            devices.DropDownStyle = ComboBoxStyle.DropDownList; Controls.Add(devices);
            refresh.Text = "Yenile"; refresh.Location = new Point(540, 218); refresh.Size = new Size(115, 30);
            refresh.Click += delegate { LoadDevices(); }; Controls.Add(refresh);
            bootEx.Location = new Point(30, 252); bootEx.AutoSize = true;
            bootEx.Text = "2023 Secure Boot imzalı önyükleme (Windows UEFI CA 2023)";
            Controls.Add(bootEx);
            new ToolTip().SetToolTip(bootEx, "Güncel Secure Boot ayarlı bilgisayarlar eski (2011) imzalı USB'yi reddedebilir.\nKurtaracağınız bilgisayarda 2023 sertifikası yoksa bu seçeneği kapatın.");
            progress.Location = new Point(30, 279); progress.Size = new Size(625, 18); progress.Style = ProgressBarStyle.Continuous;
            Controls.Add(progress);
            status.Location = new Point(30, 306); status.Size = new Size(625, 44); status.Text = "Hazır"; Controls.Add(status);
            microsoft.Text = "Microsoft bileşenleri"; microsoft.Location = new Point(30, 367); microsoft.Size = new Size(165, 34);
            microsoft.Click += delegate { Process.Start(new ProcessStartInfo("https://learn.microsoft.com/windows-hardware/get-started/adk-install/") { UseShellExecute = true }); };
            Controls.Add(microsoft);
            create.Text = "USB'yi oluştur"; create.Location = new Point(410, 367); create.Size = new Size(125, 34);
            create.BackColor = Color.FromArgb(13, 148, 136); create.ForeColor = Color.White;
            create.FlatStyle = FlatStyle.Flat; create.FlatAppearance.BorderColor = create.BackColor;
            create.Click += CreateMedia; Controls.Add(create);
            iso.Text = "ISO olarak kaydet"; iso.Location = new Point(270, 367); iso.Size = new Size(130, 34);
            iso.Click += CreateIso; Controls.Add(iso);
            close.Text = "Kapat"; close.Location = new Point(545, 367); close.Size = new Size(110, 34);
            close.Click += delegate { Close(); }; Controls.Add(close);
            // Runs after the form is visible, in this order: ADK check, Secure Boot probe, USB
            // list; the two PowerShell calls run on the UI thread, so the dialog waits for each of
            // them.
            Shown += delegate { UpdateRequirements(); DetectSecureBootCa(); LoadDevices(); };
        }

        private void UpdateRequirements()
        {
            // Also sets the buttons' enabled state, which is why the click handlers call this when
            // Ready has turned false.
            requirement.Text = Ready
                ? "Windows ADK ve WinPE bileşenleri hazır. USB oluşturulduğunda üzerindeki tüm veriler silinir."
                : "Windows ADK Deployment Tools ve eşleşen WinPE eklentisi bulunamadı. Önce Microsoft bileşenlerini kurun.";
            create.Enabled = Ready;
            iso.Enabled = Ready && File.Exists(Oscdimg);
        }

        /// <summary>
        /// Reads the firmware Secure Boot db variable and tests whether its bytes, read as ASCII,
        /// contain the 2023 CA name; the script prints yes, no or unknown, and any error inside it
        /// or in starting PowerShell leaves unknown.
        /// </summary>
        private void DetectSecureBootCa()
        {
            string r = "unknown";
            try
            {
                r = PowerShell("try{if([Text.Encoding]::ASCII.GetString((Get-SecureBootUEFI -Name db).Bytes) -match 'Windows UEFI CA 2023'){'yes'}else{'no'}}catch{'unknown'}");
            }
            catch { }
            // Ticks the 2023 option only on a confirmed yes; the label then shows var, yok or
            // bilinmiyor for yes, no and anything else.
            bootEx.Checked = r == "yes"; bootEx.Text = "2023 Secure Boot imzalı önyükleme · bu bilgisayarda 2023 sertifikası: " + (r == "yes" ? "var" : r == "no" ? "yok" : "bilinmiyor");
        }

        /// <summary>
        /// Runs a script in a hidden PowerShell and returns its trimmed standard output. The script
        /// is prefixed so errors stop it and output is UTF-8, then Base64-encoded from UTF-16LE as
        /// -EncodedCommand expects, which avoids quoting the script for the command line.
        /// </summary>
        private static string PowerShell(string script)
        {
            string encoded = Convert.ToBase64String(Encoding.Unicode.GetBytes("$ErrorActionPreference='Stop'; [Console]::OutputEncoding=[Text.Encoding]::UTF8; " + script));
            ProcessStartInfo info = new ProcessStartInfo("powershell.exe", "-NoProfile -NonInteractive -EncodedCommand " + encoded);
            info.UseShellExecute = false; info.CreateNoWindow = true; info.RedirectStandardOutput = true; info.RedirectStandardError = true;
            info.StandardOutputEncoding = Encoding.UTF8; info.StandardErrorEncoding = Encoding.UTF8;
            using (Process process = Process.Start(info)) {
            // Read both pipes concurrently so that PowerShell cannot deadlock
            // while waiting for either pipe to drain.
            var outputTask = process.StandardOutput.ReadToEndAsync();
            var errorTask = process.StandardError.ReadToEndAsync();
            // Waits at most 300,000 ms, five minutes, then kills the process and throws.
            if (!process.WaitForExit(300000))
            {
                try { process.Kill(); } catch { }
                throw new TimeoutException("USB disk hazırlama işlemi 5 dakika içinde tamamlanamadı ve güvenli biçimde durduruldu.");
            }
            string output = outputTask.Result, error = errorTask.Result;
            // A nonzero exit code becomes an exception whose message is the error stream, or the
            // standard output when the error stream is blank.
            if (process.ExitCode != 0) throw new Exception(string.IsNullOrWhiteSpace(error) ? output : error);
            return output.Trim(); }
        }

        private static string Q(string value)
        {
            return WindowsCommandLine.Quote(value);
        }

        /// <summary>
        /// Runs a tool hidden and returns its raw, untrimmed output; used for DISM, the cmd
        /// wrappers and oscdimg. Any nonzero exit code throws with the tool's file name and its
        /// error text, and a run over 1,800,000 ms, thirty minutes, is killed.
        /// </summary>
        private static string RunProcess(string file, string args)
        {
            ProcessStartInfo info = new ProcessStartInfo(file, args);
            info.UseShellExecute = false; info.CreateNoWindow = true;
            info.RedirectStandardOutput = true; info.RedirectStandardError = true;
            info.StandardOutputEncoding = Encoding.UTF8; info.StandardErrorEncoding = Encoding.UTF8;
            using (Process process = Process.Start(info)) {
            // Standard output and error must be drained while the tool runs;
            // otherwise verbose DISM output can fill the pipe buffer and
            // leave the tool deadlocked.
            var outputTask = process.StandardOutput.ReadToEndAsync();
            var errorTask = process.StandardError.ReadToEndAsync();
            if (!process.WaitForExit(1800000))
            {
                try { process.Kill(); } catch { }
                throw new TimeoutException(Path.GetFileName(file) + " 30 dakika içinde tamamlanamadı ve durduruldu.");
            }
            string output = outputTask.Result, error = errorTask.Result;
            if (process.ExitCode != 0) throw new Exception(Path.GetFileName(file) + " başarısız oldu:\n" + (string.IsNullOrWhiteSpace(error) ? output : error));
            return output; }
        }

        /// <summary>
        /// Copies the whole media tree onto the USB root with robocopy: /E includes empty folders,
        /// /R:2 /W:1 retries twice one second apart, /XJ skips junctions, and the /NFL /NDL /NP
        /// switches keep the output short.
        /// </summary>
        private static void CopyRecoveryMedia(string source, string destination)
        {
            // Combining the root with "." gives a path such as E:\. so the destination argument
            // does not end in a bare backslash.
            ProcessStartInfo info = new ProcessStartInfo("robocopy.exe",
                Q(source) + " " + Q(Path.Combine(destination, ".")) + " /E /COPY:DAT /DCOPY:DAT /R:2 /W:1 /NFL /NDL /NP /XJ");
            info.UseShellExecute = false;
            info.CreateNoWindow = true;
            info.RedirectStandardOutput = true;
            info.RedirectStandardError = true;
            info.StandardOutputEncoding = Encoding.UTF8;
            info.StandardErrorEncoding = Encoding.UTF8;
            using (Process process = Process.Start(info)) {
            var outputTask = process.StandardOutput.ReadToEndAsync();
            var errorTask = process.StandardError.ReadToEndAsync();
            if (!process.WaitForExit(1800000))
            {
                try { process.Kill(); } catch { }
                throw new TimeoutException("Kurtarma dosyaları 30 dakika içinde USB belleğe yazılamadı.");
            }
            string output = outputTask.Result, error = errorTask.Result;
            // Robocopy uses exit codes 0 to 7 as flags for copied, extra or mismatched files; only
            // 8 and above mean a copy failure, so the usual nonzero success code does not throw
            // here.
            if (process.ExitCode >= 8) throw new Exception("Kurtarma dosyaları USB belleğe kopyalanamadı:\n" + (string.IsNullOrWhiteSpace(error) ? output : error)); }
        }

        /// <summary>
        /// Returns the file's SHA-256 as hex without separators, 64 characters for the 32-byte
        /// digest.
        /// </summary>
        private static string Sha256(string path)
        {
            using (FileStream stream = File.OpenRead(path))
            using (SHA256 sha = SHA256.Create())
            {
                return BitConverter.ToString(sha.ComputeHash(stream)).Replace("-", "");
            }
        }

        private static void VerifyRecoveryMedia(string source, string destination)
        {
            // The files needed to boot the media must exist with matching
            // sizes; the WinPE image is also hashed so a corrupt USB is never
            // reported as ready.
            string[] criticalFiles = {
                "bootmgr",
                Path.Combine("EFI", "Boot", "bootx64.efi"),
                Path.Combine("EFI", "Microsoft", "Boot", "BCD"),
                Path.Combine("sources", "boot.wim"),
                Path.Combine("DalviDex", "DalviDexRecovery.exe"),
                Path.Combine("DalviDex", "DalviDexEngine.exe")
            };
            // Each listed file must exist on both sides with equal length; the first miss or
            // mismatch throws with its relative path.
            foreach (string relative in criticalFiles)
            {
                string sourceFile = Path.Combine(source, relative);
                string destinationFile = Path.Combine(destination, relative);
                if (!File.Exists(sourceFile) || !File.Exists(destinationFile)) throw new IOException("Kurtarma USB'sinde gerekli dosya bulunamadı: " + relative);
                FileInfo local = new FileInfo(sourceFile), remote = new FileInfo(destinationFile);
                if (local.Length != remote.Length) throw new IOException("Kurtarma USB'sindeki dosyanın boyutu hatalı: " + relative);
            }

            // Only boot.wim is hashed in full, read once from the workspace and once back from the
            // USB; the comparison ignores letter case.
            string sourceBoot = Path.Combine(source, "sources", "boot.wim");
            string destinationBoot = Path.Combine(destination, "sources", "boot.wim");
            if (!string.Equals(Sha256(sourceBoot), Sha256(destinationBoot), StringComparison.OrdinalIgnoreCase))
                throw new IOException("USB bellekteki WinPE imajı bütünlük doğrulamasını geçemedi.");
        }

        /// <summary>
        /// Fills the combo box with USB-bus disks that are neither the boot nor the system disk,
        /// via Get-Disk piped to compact JSON; a failure is shown in the status line and the list
        /// stays cleared.
        /// </summary>
        private void LoadDevices()
        {
            try
            {
                devices.Items.Clear();
                string json = PowerShell("Get-Disk | Where-Object {$_.BusType -eq 'USB' -and -not $_.IsBoot -and -not $_.IsSystem} | Select-Object Number,FriendlyName,Size,UniqueId,SerialNumber | ConvertTo-Json -Compress");
                // Blank output, when no disk matches, is treated as an empty JSON array.
                object raw = new JavaScriptSerializer().DeserializeObject(string.IsNullOrWhiteSpace(json) ? "[]" : json);
                Action<IDictionary> add = delegate(IDictionary d) {
                    devices.Items.Add(new UsbDisk {
                        Number = Convert.ToInt32(d["Number"]), Name = Convert.ToString(d["FriendlyName"]),
                        Size = Convert.ToInt64(d["Size"]), UniqueId = Convert.ToString(d["UniqueId"]), Serial = Convert.ToString(d["SerialNumber"])
                    });
                };
                // ConvertTo-Json emits a bare object for one disk and an array for several; the
                // dictionary test comes first because a dictionary is itself enumerable and would
                // otherwise be walked entry by entry.
                IDictionary single = raw as IDictionary;
                if (single != null) add(single);
                else if (raw is IEnumerable) foreach (object item in (IEnumerable)raw) { IDictionary d = item as IDictionary; if (d != null) add(d); }
                // The first disk is preselected; it still has to pass the size check and the
                // confirmation before anything is written.
                if (devices.Items.Count > 0) devices.SelectedIndex = 0;
                status.Text = devices.Items.Count == 0 ? "Uygun USB bellek bulunamadı." : devices.Items.Count + " USB bellek bulundu. Harici yedek diskinizi seçmeyin.";
            }
            catch (Exception exception)
            {
                status.Text = "USB listesi okunamadı: " + exception.Message;
            }
        }

        /// <summary>
        /// Checks the selection, asks for confirmation, then runs Build for the chosen disk on a
        /// background worker; only an OK answer proceeds, and Cancel is the default button.
        /// </summary>
        private void CreateMedia(object sender, EventArgs e)
        {
            if (!Ready) { UpdateRequirements(); return; }
            UsbDisk usb = devices.SelectedItem as UsbDisk;
            if (usb == null) { MessageBox.Show(this, "Bir USB bellek seçin.", Text, MessageBoxButtons.OK, MessageBoxIcon.Information); return; }
            // 4L * 1,073,741,824 is 4,294,967,296 bytes; any disk reporting fewer bytes is refused
            // before anything is written.
            if (usb.Size < 4L * 1073741824L) { MessageBox.Show(this, "Kurtarma medyası için en az 4 GB USB bellek gerekir.", Text, MessageBoxButtons.OK, MessageBoxIcon.Warning); return; }
            if (MessageBox.Show(this, usb + "\n\nBu aygıttaki bütün bölümler ve dosyalar kalıcı olarak silinecek. Kurtarma arşivinizin bulunduğu harici diski seçmediğinizden emin olun.\n\nDevam edilsin mi?", "USB belleği sil", MessageBoxButtons.OKCancel, MessageBoxIcon.Warning, MessageBoxDefaultButton.Button2) != DialogResult.OK) return;

            // Per-run state is reset here on the UI thread, before the worker starts, because
            // Build only ever sets these fields.
            consoleFallback = false;
            bootExApplied = false;
            useBootEx = bootEx.Checked;
            fallbackReason = null;
            optionalWarnings.Clear();
            SetBusy(true);
            BackgroundWorker worker = new BackgroundWorker();
            worker.DoWork += delegate { Build(usb, null); };
            // RunWorkerCompleted is raised on the UI thread, so the handler can touch controls and
            // read the fields Build set; a.Error carries any exception thrown by Build.
            worker.RunWorkerCompleted += delegate(object o, RunWorkerCompletedEventArgs a) {
                    SetBusy(false);
                    if (a.Error != null) { status.Text = "Kurtarma USB'si oluşturulamadı"; MessageBox.Show(this, a.Error.Message, Text, MessageBoxButtons.OK, MessageBoxIcon.Error); return; }
                    progress.Value = 100; status.Text = consoleFallback ? "DalviDex konsol kurtarma USB'si hazır." : "DalviDex kurtarma USB'si hazır.";
                    // The final message is built from up to three optional parts: the fallback
                    // note with its first-line reason, the optional packages that failed, and the
                    // 2023 boot note.
                    string mode = consoleFallback ? "Microsoft WinPE bileşenleri eklenemediği için konsol kurtarma modu kullanıldı. USB'den açıldığında ekrandaki Türkçe adımları izleyin.\nHata: " + fallbackReason + "\n\n" : "";
                    if (optionalWarnings.Length > 0) mode += "İsteğe bağlı bileşenler eklenemedi (BitLocker kilidi açma çalışmayabilir):\n" + optionalWarnings + "\n";
                    if (bootExApplied) mode += "USB, 2023 imzalı önyükleme dosyalarıyla hazırlandı.\n\n";
                    MessageBox.Show(this, mode + "Kurtarma USB'si hazırlandı. Yedek arşivini NTFS biçimli ayrı bir harici diskte saklayın ve USB'den açılışı test edin.", Text, MessageBoxButtons.OK, MessageBoxIcon.Information);
                };
            worker.RunWorkerAsync();
        }

        /// <summary>
        /// Same flow as CreateMedia, but it asks for a target file and calls Build with no disk, so
        /// no device is touched; it also refuses to start when oscdimg is missing.
        /// </summary>
        private void CreateIso(object sender, EventArgs e)
        {
            if (!Ready || !File.Exists(Oscdimg)) { UpdateRequirements(); return; }
            using (SaveFileDialog dialog = new SaveFileDialog())
            {
                dialog.Filter = "ISO dosyası|*.iso"; dialog.DefaultExt = "iso"; dialog.AddExtension = true; dialog.FileName = "DalviDex-Kurtarma.iso";
                if (dialog.ShowDialog(this) != DialogResult.OK) return;
                string target = dialog.FileName;
                consoleFallback = false;
                bootExApplied = false;
                useBootEx = bootEx.Checked;
                fallbackReason = null;
                optionalWarnings.Clear();
                SetBusy(true);
                BackgroundWorker worker = new BackgroundWorker();
                worker.DoWork += delegate { Build(null, target); };
                worker.RunWorkerCompleted += delegate(object o, RunWorkerCompletedEventArgs a) {
                    SetBusy(false);
                    if (a.Error != null) { status.Text = "Kurtarma ISO'su oluşturulamadı"; MessageBox.Show(this, a.Error.Message, Text, MessageBoxButtons.OK, MessageBoxIcon.Error); return; }
                    progress.Value = 100; status.Text = "Kurtarma ISO'su hazır.";
                    string mode = consoleFallback ? "Microsoft WinPE bileşenleri eklenemediği için konsol kurtarma modu kullanıldı.\nHata: " + fallbackReason + "\n\n" : "";
                    MessageBox.Show(this, mode + "Kurtarma ISO'su kaydedildi:\n" + target + "\n\nSanal makinede, Ventoy USB'de ya da Rufus ile yazılmış bir USB'de kullanabilirsiniz. Yedek arşivini ayrı bir diskte saklayın.", Text, MessageBoxButtons.OK, MessageBoxIcon.Information);
                };
                worker.RunWorkerAsync();
            }
        }

        /// <summary>
        /// Locks every input while a build runs and shows a marquee bar; on release, create and ISO
        /// return to what Ready and oscdimg allow rather than simply being enabled.
        /// </summary>
        private void SetBusy(bool value)
        {
            refresh.Enabled = !value; create.Enabled = !value && Ready; microsoft.Enabled = !value; close.Enabled = !value;
            devices.Enabled = !value; bootEx.Enabled = !value; iso.Enabled = !value && Ready && File.Exists(Oscdimg);
            progress.Style = value ? ProgressBarStyle.Marquee : ProgressBarStyle.Continuous;
            status.Text = value ? "WinPE hazırlanıyor ve USB yazılıyor…" : "Hazır";
        }

        /// <summary>
        /// Build runs on the worker thread, so calls from there are posted to the UI thread with
        /// BeginInvoke and return at once; a call made on the UI thread sets the text directly.
        /// </summary>
        private void SetStage(string text)
        {
            if (InvokeRequired) BeginInvoke(new Action<string>(SetStage), text);
            else status.Text = text;
        }

        /// <summary>
        /// Runs an ADK batch tool inside a temporary .cmd that first calls DandISetEnv.bat, so the
        /// tool sees the ADK environment; if that setup returns an error level, the tool is never
        /// started. The wrapper gets a random name in the temp folder and is deleted whether or not
        /// the tool succeeds.
        /// </summary>
        private void RunAdkTool(string tool, string arguments)
        {
            string wrapper = Path.Combine(Path.GetTempPath(), "dalvidex-adk-" + Guid.NewGuid().ToString("N") + ".cmd");
            try
            {
                string text = "@echo off\r\ncall \"" + AdkEnvironment + "\"\r\nif errorlevel 1 exit /b %errorlevel%\r\n" +
                              "call \"" + tool + "\" " + arguments + "\r\nexit /b %errorlevel%\r\n";
                File.WriteAllText(wrapper, text, Encoding.ASCII);
                // /d skips AutoRun commands and /c ends cmd when the wrapper finishes; the
                // wrapper's exit code reaches RunProcess, which throws on nonzero.
                RunProcess("cmd.exe", "/d /c " + Q(wrapper));
            }
            finally { try { File.Delete(wrapper); } catch { } }
        }

        /// <summary>
        /// Cuts a possibly multi-line error down to its first line for dialogs and README.txt; null
        /// becomes an empty string and "a\r\nb" becomes "a".
        /// </summary>
        private static string FirstLine(string text)
        {
            text = (text ?? "").Trim();
            int index = text.IndexOfAny(new[] { '\r', '\n' });
            return index < 0 ? text : text.Substring(0, index);
        }

        /// <summary>
        /// Sets the booted WinPE's writable scratch space to 512 MB in the mounted image.
        /// </summary>
        private void SetScratchSpace(string mount)
        {
            RunProcess(AdkDism, "/Image:" + Q(mount) + " /Set-ScratchSpace:512");
        }

        /// <summary>
        /// Installs one optional component into the mounted image, then its en-us language pack if
        /// that file exists. A missing base .cab throws when required and returns false otherwise;
        /// DISM failures throw in both cases, and the callers handle those differently.
        /// </summary>
        private bool AddPackage(string mount, string package, bool required)
        {
            string packagePath = Path.Combine(OcRoot, package);
            if (!File.Exists(packagePath)) { if (required) throw new FileNotFoundException("Gerekli WinPE bileşeni bulunamadı: " + package, packagePath); return false; }
            RunProcess(AdkDism, "/Image:" + Q(mount) + " /Add-Package /PackagePath:" + Q(packagePath));
            // The language pack name is derived from the package name, e.g. WinPE-WMI.cab becomes
            // en-us\WinPE-WMI_en-us.cab.
            string localized = Path.Combine(OcRoot, "en-us", Path.GetFileNameWithoutExtension(package) + "_en-us.cab");
            if (File.Exists(localized)) RunProcess(AdkDism, "/Image:" + Q(mount) + " /Add-Package /PackagePath:" + Q(localized));
            return true;
        }

        /// <summary>
        /// Replaces the media's UEFI boot loader with bootmgfw_EX.efi taken from the mounted image,
        /// so it must run before unmount. Fonts_EX files are copied under their own name and again
        /// with _EX removed, e.g. abc_EX.ttf also as abc.ttf. A missing loader throws and fails the
        /// build.
        /// </summary>
        private void ApplyBootEx(string mount, string media)
        {
            string efi = Path.Combine(mount, "Windows", "Boot", "EFI_EX", "bootmgfw_EX.efi");
            if (!File.Exists(efi)) throw new FileNotFoundException("Bu Windows ADK sürümünde 2023 imzalı önyükleme dosyası yok. ADK ve WinPE eklentisini güncelleyin ya da 2023 seçeneğini kapatın.", efi);
            File.Copy(efi, Path.Combine(media, "EFI", "Boot", "bootx64.efi"), true);

            string fonts = Path.Combine(mount, "Windows", "Boot", "Fonts_EX");
            string target = Path.Combine(media, "EFI", "Microsoft", "Boot", "Fonts");
            if (Directory.Exists(fonts))
            {
                Directory.CreateDirectory(target);
                foreach (string source in Directory.GetFiles(fonts))
                {
                    string name = Path.GetFileName(source);
                    File.Copy(source, Path.Combine(target, name), true);
                    string fallback = name.Replace("_EX.", ".");
                    if (fallback != name) File.Copy(source, Path.Combine(target, fallback), true);
                }
            }
            // Set only after all copies succeed, so the ISO step and README.txt match what is on
            // the media.
            bootExApplied = true;
        }

        /// <summary>
        /// Does the whole build on the worker thread. With isoPath set, it stops after writing the
        /// ISO and never reads usb; otherwise it writes to usb. The workspace is deleted only on
        /// success, so a failed build leaves its folder under the common application data folder.
        /// </summary>
        private void Build(UsbDisk usb, string isoPath = null)
        {
            string safeRoot = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "DalviDex", "RecoveryMedia");
            // Only the parent folder is created; copype creates the workspace itself and refuses a
            // folder that already exists, so each run gets a new GUID-named path.
            string workspace = Path.Combine(safeRoot, "build-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(safeRoot);
            // failed stays true until the ISO or USB path finishes; full drops to false when the
            // required packages cannot be added.
            bool failed = true; bool full = true;
            try
            {
                SetStage("1/4 · WinPE çalışma dosyaları hazırlanıyor…");
                RunAdkTool(CopyPe, "amd64 " + Q(workspace));

                string mount = Path.Combine(workspace, "mount");
                string boot = Path.Combine(workspace, "media", "sources", "boot.wim");
                Directory.CreateDirectory(mount);
                bool mounted = false;
                try
                {
                    SetStage("2/4 · Kurtarma bileşenleri WinPE imajına ekleniyor…");
                    // mounted tracks whether the image must be discarded if a later step throws.
                    RunProcess(AdkDism, "/Mount-Image /ImageFile:" + Q(boot) + " /Index:1 /MountDir:" + Q(mount));
                    mounted = true;
                    SetScratchSpace(mount);
                    try
                    {
                        // The required packages are added in this order, and the first failure
                        // stops the loop, leaving any that were already added in the mount.
                        foreach (string package in new[] { "WinPE-WMI.cab", "WinPE-NetFX.cab", "WinPE-Scripting.cab", "WinPE-PowerShell.cab", "WinPE-StorageWMI.cab" })
                            AddPackage(mount, package, true);
                    }
                    catch (Exception baseError)
                    {
                        // If the managed WinPE packages cannot be added, the
                        // .NET-free recovery console remains available, so
                        // create it instead of failing the whole media.
                        full = false; consoleFallback = true; fallbackReason = FirstLine(baseError.Message);
                        SetStage("Microsoft WinPE paketleri kullanılamadı; güvenli konsol kurtarma modu hazırlanıyor…");
                        // Discarding and remounting returns a clean base image, dropping any
                        // packages added before the failure.
                        RunProcess(AdkDism, "/Unmount-Image /MountDir:" + Q(mount) + " /Discard");
                        mounted = false;
                        RunProcess(AdkDism, "/Mount-Image /ImageFile:" + Q(boot) + " /Index:1 /MountDir:" + Q(mount));
                        mounted = true;
                        SetScratchSpace(mount);
                    }
                    if (full)
                    {
                        // BitLocker helpers are desirable, but their absence
                        // must not discard the already-added recovery engine.
                        foreach (string package in new[] { "WinPE-SecureStartup.cab", "WinPE-EnhancedStorage.cab" })
                        {
                            // A missing optional package records "bulunamadı", and a DISM error
                            // records the first line of its message; neither stops the build.
                            try { if (!AddPackage(mount, package, false)) optionalWarnings.Append(package + ": bulunamadı\n"); }
                            catch (Exception componentError) { optionalWarnings.Append(package + ": " + FirstLine(componentError.Message) + "\n"); }
                        }
                    }

                    // Runs while the image is still mounted, because ApplyBootEx reads the 2023
                    // files from it.
                    if (useBootEx) ApplyBootEx(mount, Path.Combine(workspace, "media"));

                    // Keep the startup script .NET-free. A full PE launches the graphical
                    // recovery; a base PE calls Recover.cmd and otherwise opens a console.
                    string script = full
                        ? "@echo off\r\nwpeinit\r\nfor %%D in (C D E F G H I J K L M N O P Q R S T U V W Y Z) do if exist %%D:\\DalviDex\\DalviDexRecovery.exe (start \"\" %%D:\\DalviDex\\DalviDexRecovery.exe & exit /b)\r\ncmd.exe\r\n"
                        : "@echo off\r\nwpeinit\r\nfor %%D in (C D E F G H I J K L M N O P Q R S T U V W Y Z) do if exist %%D:\\DalviDex\\Recover.cmd (call %%D:\\DalviDex\\Recover.cmd & exit /b)\r\ncmd.exe\r\n";
                    // startnet.cmd is run by WinPE at startup; the loop checks drive letters C to
                    // Z except X, where WinPE mounts its own boot image, and starts the first
                    // match. %% is the batch-file form of a loop variable.
                    File.WriteAllText(Path.Combine(mount, "Windows", "System32", "startnet.cmd"), script, Encoding.ASCII);
                    // /Commit writes the changes back into boot.wim; until then the media folder
                    // still holds the unmodified image.
                    RunProcess(AdkDism, "/Unmount-Image /MountDir:" + Q(mount) + " /Commit");
                    mounted = false;
                }
                catch
                {
                    // A failure while mounted discards the mount so the folder is not left holding
                    // a mounted image; a discard error is swallowed so the original exception is
                    // rethrown.
                    if (mounted) { try { RunProcess(AdkDism, "/Unmount-Image /MountDir:" + Q(mount) + " /Discard"); } catch { } }
                    throw;
                }

                // The program files go beside the boot files on the media, not into boot.wim, so
                // the startup script finds them on the USB or ISO drive letter.
                string payload = Path.Combine(workspace, "media", "DalviDex");
                Directory.CreateDirectory(payload);
                // All four files must exist next to the running executable; a missing one fails
                // the build.
                foreach (string file in new[] { "DalviDexRecovery.exe", "DalviDex.exe", "DalviDexEngine.exe", "DalviDex.ico" })
                {
                    string source = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, file);
                    if (!File.Exists(source)) throw new FileNotFoundException(file + " kurulum klasöründe bulunamadı.", source);
                    File.Copy(source, Path.Combine(payload, file), true);
                }
                // Console mode only: Recover.cmd switches to its own folder, starts the engine
                // with recovery-console, then pauses so the last messages stay readable.
                if (!full) File.WriteAllText(Path.Combine(payload, "Recover.cmd"), "@echo off\r\ntitle DalviDex Recovery\r\ncolor 1F\r\ncd /d %~dp0\r\nDalviDexEngine.exe recovery-console\r\necho.\r\necho Kurtarma konsolu kapandi.\r\npause\r\n", Encoding.ASCII);
                File.WriteAllText(Path.Combine(payload, "language.txt"), UiLanguage.Turkish ? "tr" : "en", Encoding.ASCII);
                // README.txt records the archive's file name, the mode, the fallback reason when
                // there is one, and which boot manager certificate was used.
                File.WriteAllText(Path.Combine(payload, "README.txt"), "DalviDex Recovery boot media. Keep the .dk2 backup on a separate NTFS external drive.\r\nSelected backup when this media was created: " + Path.GetFileName(archive) + "\r\nMode: " + (full ? "graphical" : "console fallback") + (fallbackReason == null ? "" : "\r\nFallback reason: " + fallbackReason) + "\r\nBoot manager: " + (bootExApplied ? "Windows UEFI CA 2023" : "Microsoft Windows Production PCA 2011") + "\r\n", Encoding.UTF8);

                if (isoPath != null)
                {
                    SetStage("3/3 · ISO dosyası yazılıyor…");
                    // The EFI boot sector file must match the boot loader: the _EX variant after
                    // ApplyBootEx, the standard one otherwise.
                    string efiBoot = Path.Combine(Path.GetDirectoryName(Oscdimg), bootExApplied ? "efisys_noprompt_EX.bin" : "efisys_noprompt.bin");
                    if (!File.Exists(efiBoot)) throw new FileNotFoundException("ISO önyükleme dosyası bulunamadı: " + Path.GetFileName(efiBoot), efiBoot);
                    // The ISO is first written as name.iso.partial and renamed only after oscdimg
                    // succeeds, so an existing file at the target is replaced only by a complete
                    // image.
                    string partial = isoPath + ".partial";
                    try { File.Delete(partial); } catch { }
                    // -bootdata:1#pEF,e,b gives one UEFI boot entry without emulation, using the
                    // given boot sector file; -u2 -udfver102 writes a UDF file system, -o stores
                    // duplicate files once and -m lifts the image size limit.
                    RunProcess(Oscdimg, "-m -o -u2 -udfver102 -bootdata:1#pEF,e,b" + Q(efiBoot) + " " + Q(Path.Combine(workspace, "media")) + " " + Q(partial));
                    if (File.Exists(isoPath)) File.Delete(isoPath);
                    File.Move(partial, isoPath);
                    failed = false; return;
                }

                // From here on usb must be non-null; CreateMedia starts Build only with a selected
                // disk.
                SetStage("3/4 · USB bölümleniyor ve FAT32 olarak biçimlendiriliyor…");
                if (string.IsNullOrWhiteSpace(usb.UniqueId)) throw new InvalidOperationException("USB kimliği okunamadı. Listeyi yenileyin.");
                // UniqueId is checked for blank just above. A disk without a serial number lists
                // it as null, stored here as empty text, so the script compares it as [string].
                string expectedUnique = usb.UniqueId.Replace("'", "''"), expectedSerial = usb.Serial.Replace("'", "''");
                // Rechecks identity, size and eligibility by disk number before wiping, because
                // the number may name another disk since the list was read. It clears the disk,
                // makes it MBR, creates one partition of min(16 GB, size − 64 MB), formats FAT32,
                // marks it active for BIOS boot and prints its letter. An 8 GiB stick gets
                // 8,589,934,592 − 67,108,864 = 8,522,825,728 bytes, and a 32 GiB stick is capped
                // at 16 GiB.
                string drive = PowerShell("$d=Get-Disk -Number " + usb.Number + "; if($d.UniqueId -ne '" + expectedUnique + "' -or [string]$d.SerialNumber -ne '" + expectedSerial + "' -or $d.Size -ne " + usb.Size + "){throw 'USB identity changed; refresh the device list.'}; if($d.BusType -ne 'USB' -or $d.IsBoot -or $d.IsSystem){throw 'Selected disk is no longer an eligible USB device.'}; if($d.Size -lt 4GB){throw 'A USB drive of at least 4 GB is required.'}; if($d.IsOffline){Set-Disk -Number $d.Number -IsOffline $false}; if($d.IsReadOnly){Set-Disk -Number $d.Number -IsReadOnly $false}; Clear-Disk -Number $d.Number -RemoveData -RemoveOEM -Confirm:$false; $d=Get-Disk -Number $d.Number; if($d.PartitionStyle -eq 'RAW'){Initialize-Disk -Number $d.Number -PartitionStyle MBR | Out-Null} elseif($d.PartitionStyle -eq 'GPT'){Set-Disk -Number $d.Number -PartitionStyle MBR}; $usable=[Math]::Min([Int64](16GB),[Int64]($d.Size-64MB)); $p=New-Partition -DiskNumber $d.Number -Size $usable -AssignDriveLetter; Format-Volume -Partition $p -FileSystem FAT32 -NewFileSystemLabel 'DalviDex Recovery' -Confirm:$false -Force | Out-Null; Set-Partition -DiskNumber $d.Number -PartitionNumber $p.PartitionNumber -IsActive $true; ($p|Get-Volume).DriveLetter");
                if (string.IsNullOrWhiteSpace(drive)) throw new Exception("USB sürücü harfi alınamadı.");
                SetStage("4/4 · Önyükleme dosyaları USB belleğe yazılıyor…");
                // The output is expected as a single letter such as E; a trailing colon is
                // accepted, and anything else is rejected before paths are built from it.
                string driveLetter = drive.Trim().TrimEnd(':');
                if (driveLetter.Length != 1 || !char.IsLetter(driveLetter[0]))
                    throw new Exception("USB sürücü harfi geçersiz: " + drive);
                string usbRoot = char.ToUpperInvariant(driveLetter[0]) + ":\\";
                string media = Path.Combine(workspace, "media");

                // Robocopy retries failed writes and preserves timestamps
                // and attributes on the copied media.
                CopyRecoveryMedia(media, usbRoot);
                SetStage("4/4 · USB kurtarma imajının bütünlüğü doğrulanıyor…");
                // Verification reads the files back from the USB and throws on any mismatch, so
                // the success message appears only for matching media.
                VerifyRecoveryMedia(media, usbRoot);

                failed = false;
            }
            finally
            {
                // The workspace is removed only after success; errors while deleting it are
                // ignored.
                if (!failed) { try { Directory.Delete(workspace, true); } catch { } }
            }
        }
    }
}
