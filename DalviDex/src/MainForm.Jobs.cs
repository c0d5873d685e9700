/*
 * Runs the backup, restore, clone, erase, upload and scheduling commands in the main form. Each
 * handler collects its inputs through dialogs, prompts and confirmations, then calls Run with a
 * command line for the helper and text for its standard input. Passwords, secrets and typed disk
 * confirmations go through standard input, not the command line. Backups of plain folders first
 * check for database files and may stop running SQL Server services, which are handed back for
 * restart once the job ends. Service control, disk state changes and schedule listing start
 * PowerShell or the agent executable directly and turn a nonzero exit code into an exception.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.IO;
using System.Runtime.InteropServices;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Windows.Forms;
using System.Web.Script.Serialization;
using Microsoft.Win32;


namespace DalviDex
{
  internal sealed partial class MainForm : Form
  {
      /// <summary>
      /// Direct disk-to-disk clone. The source is the disk selected in the list, and the target is
      /// picked in a modal dialog built here. Nothing runs unless the user confirms both the picker
      /// and a second warning.
      /// </summary>
      private void CloneDisk(object sender, EventArgs e)
      {
          if (disks.SelectedItems.Count == 0) { MessageBox.Show(this, "Select the source disk to clone.", "Direct disk clone", MessageBoxButtons.OK, MessageBoxIcon.Information); return; }
          string sourceDisk = SelectedDisk();
          using (var picker = new Form { Text = "Select target disk", StartPosition = FormStartPosition.CenterParent, Size = new Size(790, 300), FormBorderStyle = FormBorderStyle.FixedDialog, MaximizeBox = false, MinimizeBox = false })
          {
              var label = new Label { Text = "Source Disk " + sourceDisk + " will be cloned directly to the target. All target data will be erased. A smaller target is supported only when every partition fits.", Location = new Point(20, 20), Size = new Size(730, 55) };
              var target = new ComboBox { Location = new Point(20, 75), Size = new Size(730, 30), DropDownWidth = 900, DropDownStyle = ComboBoxStyle.DropDownList };
              // Target candidates leave out the source disk and any row whose status column reads
              // "System disk". Columns 1 and 3 are copied into the label. The tag holds the disk
              // number that DiskChoice keeps in Number.
              foreach (ListViewItem item in disks.Items) if (item.Tag.ToString() != sourceDisk && item.SubItems[4].Text != "System disk") target.Items.Add(new DiskChoice(item.Tag.ToString(), "Disk " + item.Tag + " · " + item.SubItems[1].Text + " · " + item.SubItems[3].Text));
              var verify = new CheckBox { Text = "Verify with SHA-256 after cloning", Location = new Point(20, 116), Size = new Size(330, 24), Checked = true };
              var ok = new Button { Text = UiLanguage.Text("Continue"), DialogResult = DialogResult.OK, Location = new Point(310, 165), Size = new Size(80, 30) };
              var cancel = new Button { Text = UiLanguage.Text("Cancel"), DialogResult = DialogResult.Cancel, Location = new Point(400, 165), Size = new Size(80, 30) };
              picker.Controls.AddRange(new Control[] { label, target, verify, ok, cancel }); picker.AcceptButton = ok; picker.CancelButton = cancel;
              if (target.Items.Count > 0) target.SelectedIndex = 0;
              // If every other disk was filtered out, the combo box is empty and SelectedItem
              // stays null, so the method returns even after OK.
              if (picker.ShowDialog(this) != DialogResult.OK || target.SelectedItem == null) return;
              string targetDisk = ((DiskChoice)target.SelectedItem).Number;
              // The confirmation text is sent to the helper's standard input followed by a line
              // break, ahead of the clone command's work. It is not shown to the user.
              string text = "KOPYALA DISK " + sourceDisk + " HEDEF " + targetDisk;
              if (MessageBox.Show(this, "Source: Disk " + sourceDisk + "\nTarget: Disk " + targetDisk + "\n\nAll partitions and data on the target will be permanently erased. Both disks will be taken offline automatically during cloning.\n\nDo you want to continue?", "Confirm disk clone", MessageBoxButtons.OKCancel, MessageBoxIcon.Warning, MessageBoxDefaultButton.Button2) != DialogResult.OK) return;
              // Verification is on by default and adds --verify only while checked. The message
              // box is the completion callback passed to Run.
              Run("clone --take-offline --source " + sourceDisk + " --target " + targetDisk + (verify.Checked ? " --verify" : ""), text + "\r\n", delegate { MessageBox.Show(this, "Disk cloning completed. The source was restored to its previous state. Disconnect the source before using the target to avoid an identity conflict.", "Direct disk clone", MessageBoxButtons.OK, MessageBoxIcon.Information); });
          }
      }
      private void SystemBackup(object s, EventArgs e)
      {
          // Falls back to "C:" when the SystemDrive variable is missing or blank.
          string drive = Environment.GetEnvironmentVariable("SystemDrive"); if (string.IsNullOrWhiteSpace(drive)) drive = "C:";
          using (SaveFileDialog save = BackupSaveDialog("DalviDex archive|*.dk2", "dk2", "Windows-System-" + DateTime.Now.ToString("yyyyMMdd-HHmm") + ".dk2"))
          {
              if (save.ShowDialog(this) != DialogResult.OK) return;
              // The folder is remembered and the space check runs before the password prompt, so
              // cancelling the password still keeps the chosen folder as the next default.
              RememberBackupDirectory(save.FileName); CheckBackupSpace(save.FileName); string p = AskPassword(true); if (p == null) return; SetState("Creating a VSS snapshot of " + drive + "…", 0);
              // The password is the only stdin line. The empty delegate is the completion
              // callback, so no extra message follows this job.
              Run("--password-stdin backup-system --drive " + Quote(drive) + " --out " + Quote(save.FileName) + " --mode " + ModeArg() + " --compression " + CompressionArg(), p + "\r\n", delegate(string o) { });
          }
      }
      private void PackImage(object s, EventArgs e)
      {
          // Packs an existing raw image into an encrypted archive. The output name reuses the
          // image's stem, so "disk1.img" suggests "disk1.dk2".
          string source; using (OpenFileDialog open = new OpenFileDialog { Filter = "Raw disk image|*.img;*.raw;*.dd|All files|*.*", RestoreDirectory = true }) { if (open.ShowDialog(this) != DialogResult.OK) return; source = open.FileName; }
          string output; using (SaveFileDialog save = BackupSaveDialog("DalviDex archive|*.dk2", "dk2", Path.GetFileNameWithoutExtension(source) + ".dk2")) { if (save.ShowDialog(this) != DialogResult.OK) return; output = save.FileName; RememberBackupDirectory(output); CheckBackupSpace(output); }
          string p = AskPassword(true); if (p != null) Run("--password-stdin pack " + Quote(source) + " --out " + Quote(output) + " --mode " + ModeArg() + " --compression " + CompressionArg(), p + "\r\n", delegate(string o) { });
      }
      /// <summary>
      /// Each cloud entry point only supplies a display or schedule name and a suggested local
      /// folder. When that folder does not exist, the pickers fall back to the user profile.
      /// </summary>
      private void BackupGoogleDrive(object sender, EventArgs e) { BackupCloudFolder("Google Drive", Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), "Google Drive")); }
      private void BackupICloudPhotos(object sender, EventArgs e) { BackupCloudFolder("iCloud Photos", Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.MyPictures), "iCloud Photos")); }
      private void ScheduleGoogleDrive(object sender, EventArgs e) { ScheduleCloudFolder("Google-Drive", Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), "Google Drive")); }
      private void ScheduleICloudPhotos(object sender, EventArgs e) { ScheduleCloudFolder("iCloud-Photos", Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.MyPictures), "iCloud Photos")); }
      /// <summary>
      /// Searches depth-first with an explicit stack, so deep trees cannot overflow the call stack.
      /// Roots may be files or folders. The search returns at the first file whose extension,
      /// including its dot, is in DatabaseExtensions.
      /// </summary>
      private bool ContainsDatabaseFiles(IEnumerable<string> roots)
      {
          Stack<string> pending = new Stack<string>(roots);
          while (pending.Count > 0)
          {
              string path = pending.Pop();
              // An access or I/O error skips only the path that caused it. Other pending folders
              // are still searched, and a path that no longer exists is passed over.
              try
              {
                  if (File.Exists(path))
                  {
                      if (DatabaseExtensions.Contains(Path.GetExtension(path))) return true;
                  }
                  else if (Directory.Exists(path))
                  {
                      foreach (string file in Directory.EnumerateFiles(path)) if (DatabaseExtensions.Contains(Path.GetExtension(file))) return true;
                      foreach (string child in Directory.EnumerateDirectories(path)) pending.Push(child);
                  }
              }
              catch (UnauthorizedAccessException) { }
              catch (IOException) { }
          }
          return false;
      }
      private string[] RunningSqlServices()
      {
          // Lists running services whose names match MSSQL* or SQLAgent*, one per line. Console
          // output is switched to UTF-8 so non-ASCII names match the UTF-8 decoding set below.
          var psi = new ProcessStartInfo("powershell.exe", "-NoProfile -NonInteractive -Command \"[Console]::OutputEncoding=[Text.Encoding]::UTF8; @(Get-Service | Where-Object { $_.Status -eq 'Running' -and ($_.Name -like 'MSSQL*' -or $_.Name -like 'SQLAgent*') } | Select-Object -ExpandProperty Name) -join [Environment]::NewLine\"")
          { UseShellExecute = false, CreateNoWindow = true, RedirectStandardOutput = true, RedirectStandardError = true, StandardOutputEncoding = Encoding.UTF8, StandardErrorEncoding = Encoding.UTF8 };
          using (var p = Process.Start(psi)) { string output = p.StandardOutput.ReadToEnd(); string error = p.StandardError.ReadToEnd(); p.WaitForExit();
          // A nonzero exit code becomes an exception carrying the PowerShell error text. Empty
          // output yields an empty array.
          if (p.ExitCode != 0) throw new Exception(error);
          return output.Split(new[] { '\r', '\n' }, StringSplitOptions.RemoveEmptyEntries); }
      }
      /// <summary>
      /// Same query as RunningSqlServices, but without the Running filter, so stopped services are
      /// listed too.
      /// </summary>
      private string[] AllSqlServices()
      {
          var psi = new ProcessStartInfo("powershell.exe", "-NoProfile -NonInteractive -Command \"[Console]::OutputEncoding=[Text.Encoding]::UTF8; @(Get-Service | Where-Object { $_.Name -like 'MSSQL*' -or $_.Name -like 'SQLAgent*' } | Select-Object -ExpandProperty Name) -join [Environment]::NewLine\"")
          { UseShellExecute = false, CreateNoWindow = true, RedirectStandardOutput = true, RedirectStandardError = true, StandardOutputEncoding = Encoding.UTF8, StandardErrorEncoding = Encoding.UTF8 };
          using (var p = Process.Start(psi)) { string output = p.StandardOutput.ReadToEnd(); string error = p.StandardError.ReadToEnd(); p.WaitForExit();
          if (p.ExitCode != 0) throw new Exception(error);
          return output.Split(new[] { '\r', '\n' }, StringSplitOptions.RemoveEmptyEntries); }
      }
      /// <summary>
      /// Starts or stops each service in the given order, one PowerShell process each. Single
      /// quotes are doubled so a name stays inside the quoted PowerShell string, for example O'X
      /// becomes 'O''X'.
      /// </summary>
      private void SetServices(IEnumerable<string> services, bool start)
      {
          foreach (string service in services)
          {
              var psi = new ProcessStartInfo("powershell.exe", "-NoProfile -NonInteractive -Command \"" + (start ? "Start-Service" : "Stop-Service") + " -Name '" + service.Replace("'", "''") + "' -ErrorAction Stop\"")
              { UseShellExecute = false, CreateNoWindow = true, RedirectStandardError = true, StandardErrorEncoding = Encoding.UTF8 };
              using (var p = Process.Start(psi)) { string error = p.StandardError.ReadToEnd(); p.WaitForExit();
              // The first failure throws, and any services later in the sequence are left
              // untouched.
              if (p.ExitCode != 0) throw new Exception(service + ": " + error.Trim()); }
          }
      }
      /// <summary>
      /// Returns an empty array when no database files are found, so callers continue and the later
      /// restart has nothing to do. Returns null when the user cancels or stopping fails, which
      /// callers treat as abort. Otherwise returns the services that were stopped, in their
      /// original order.
      /// </summary>
      private string[] PrepareDatabaseBackup(IEnumerable<string> paths)
      {
          if (!ContainsDatabaseFiles(paths)) return new string[0];
          string[] services = RunningSqlServices();
          // Database files with no running service still require confirmation. In that case OK
          // returns the empty array.
          string message = services.Length == 0 ? "Database files were found, but no running SQL Server service was detected." : "Database files were found. DalviDex must temporarily stop these services for a consistent file copy:\n\n" + string.Join("\n", services) + "\n\nThey will be restarted even if the backup fails.";
          if (MessageBox.Show(this, message + "\n\nContinue?", "Database-aware backup", MessageBoxButtons.OKCancel, MessageBoxIcon.Warning, MessageBoxDefaultButton.Button2) != DialogResult.OK) return null;
          // Services are stopped only after the user confirms, agents (SQLAgent*, listed after
          // the MSSQL* engines they depend on) first. If a stop fails partway, the services are
          // started again and the failure is shown; the backup does not run.
          try { if (services.Length > 0) SetServices(System.Linq.Enumerable.Reverse(services), false); }
          catch (Exception ex) { try { RestartServices(services); } catch { } MessageBox.Show(this, ex.Message, "Database-aware backup", MessageBoxButtons.OK, MessageBoxIcon.Error); return null; }
          // The forward order returned here is the order RestartServices later starts them in,
          // engines before agents.
          return services;
      }
      private void RestartServices(IEnumerable<string> services) { SetServices(services, true); }
      /// <summary>
      /// Unlike the other cloud presets, this suggests the Pictures folder itself rather than a
      /// subfolder.
      /// </summary>
      private void ScheduleGooglePhotos(object sender, EventArgs e) { ScheduleCloudFolder("Google-Photos", Environment.GetFolderPath(Environment.SpecialFolder.MyPictures)); }
      private void ScheduleCloudFolder(string name, string suggested)
      {
          // Hyphens in the schedule name become spaces for the prompt, so "Google-Drive" reads
          // "Google Drive". T receives an English and a Turkish version of the same text.
          string source = ModernFolderPicker.Show(this, T("Select the fully downloaded " + name.Replace('-', ' ') + " folder", "Bilgisayara indirilmiş " + name.Replace('-', ' ') + " klasörünü seçin"), Directory.Exists(suggested) ? suggested : Environment.GetFolderPath(Environment.SpecialFolder.UserProfile));
          if (source == null) return;
          // These two fields hold the preset only while the editor call is open. The finally block
          // clears them even if the editor throws, so a later editor opening starts without a
          // preset.
          cloudPresetSource = source; cloudPresetName = name;
          try { OpenScheduleEditor(null); } finally { cloudPresetSource = null; cloudPresetName = null; }
          ShowPage("Automatic Backup");
      }
      /// <summary>
      /// Default folder for backup save dialogs. The marker file in dataFolder holds the last
      /// folder passed to RememberBackupDirectory.
      /// </summary>
      private string BackupDirectory()
      {
          string fallback = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.Personal), "DalviDex Backups");
          // A remembered folder is used only if it still exists. Any read error falls back to
          // Documents\DalviDex Backups, which is created on demand.
          try { string marker = Path.Combine(dataFolder, "last-backup-folder.txt"); if (File.Exists(marker)) { string value = File.ReadAllText(marker).Trim(); if (Directory.Exists(value)) return value; } Directory.CreateDirectory(fallback); } catch {}
          return fallback;
      }
      private void RememberBackupDirectory(string file)
      {
          // Stores the folder of the chosen file, creating dataFolder first. A bare file name with
          // no folder is ignored, and any write error is swallowed so saving a backup never fails
          // here.
          try { string folder = Path.GetDirectoryName(file); if (string.IsNullOrWhiteSpace(folder)) return; Directory.CreateDirectory(dataFolder); File.WriteAllText(Path.Combine(dataFolder, "last-backup-folder.txt"), folder); } catch {}
      }
      private SaveFileDialog BackupSaveDialog(string filter, string extension, string suggested)
      {
          // A null suggested name becomes an empty string. The initial folder comes from
          // BackupDirectory on each call.
          return new SaveFileDialog { Filter = filter, DefaultExt = extension, AddExtension = true, InitialDirectory = BackupDirectory(), FileName = suggested ?? "", RestoreDirectory = true };
      }
      private void BackupCloudFolder(string name, string suggested)
      {
          // Backs up a cloud-synced local folder into a file vault, following the same steps as
          // BackupFolder.
          string source = ModernFolderPicker.Show(this, T(name + " folder", name + " klasörü"), Directory.Exists(suggested) ? suggested : Environment.GetFolderPath(Environment.SpecialFolder.UserProfile)); if (source == null) return;
          using (SaveFileDialog save = BackupSaveDialog("DalviDex file vault|*.dkf", "dkf", name.Replace(" ", "-") + "-" + DateTime.Now.ToString("yyyyMMdd-HHmm") + ".dkf"))
          {
              if (save.ShowDialog(this) != DialogResult.OK) return;
              // Database preparation runs last, after the password, so services are stopped only
              // once every other input is settled. A null result means cancelled or failed, and
              // nothing runs.
              RememberBackupDirectory(save.FileName); CheckBackupSpace(save.FileName); string pass = AskPassword(true); if (pass == null) return; string[] stopped = PrepareDatabaseBackup(new[] { source }); if (stopped == null) return;
              // The fourth argument hands Run a callback that starts the services stopped above
              // again.
              Run("--password-stdin file-backup --out " + Quote(save.FileName) + " " + Quote(source), pass + "\r\n", delegate(string output) { }, delegate { RestartServices(stopped); });
          }
      }
      private void BackupFolder(object sender, EventArgs e)
      {
          string folder = ModernFolderPicker.Show(this, "Select a folder to back up", Environment.GetFolderPath(Environment.SpecialFolder.Personal)); if (folder == null) return;
          // ChooseFileBackupOptions can cancel the job. It is also checked before
          // manualWritableVault, which is read right after it.
          if (!ChooseFileBackupOptions()) return;
          // The writable-vault path skips the save dialog, password and database preparation in
          // this method.
          if (manualWritableVault) { BackupFilesAsWritableVault(new[] { folder }); return; }
          using (SaveFileDialog save = BackupSaveDialog("DalviDex file vault|*.dkf", "dkf", new DirectoryInfo(folder).Name + "-" + DateTime.Now.ToString("yyyyMMdd-HHmm") + ".dkf"))
          {
              // The source folder is shown in the dialog title, because the suggested name shows
              // only its last segment.
              save.Title = T("Source folder: ", "Kaynak klasör: ") + folder;
              if (save.ShowDialog(this) != DialogResult.OK) return;
              RememberBackupDirectory(save.FileName); CheckBackupSpace(save.FileName); string pass = AskPassword(true); if (pass == null) return; string[] stopped = PrepareDatabaseBackup(new[] { folder }); if (stopped == null) return;
              Run("--password-stdin file-backup --out " + Quote(save.FileName) + " " + Quote(folder), pass + "\r\n", delegate(string output) { }, delegate { RestartServices(stopped); });
          }
      }
      private string UniqueRestoreFolder(string parent, string archive)
      {
          // Builds a restore folder name that does not collide with existing entries. Characters
          // not allowed in file names are replaced with '_'.
          string name = Path.GetFileNameWithoutExtension(archive); foreach (char invalid in Path.GetInvalidFileNameChars()) name = name.Replace(invalid, '_');
          string baseName = name + " - Restored " + DateTime.Now.ToString("yyyy-MM-dd HHmmss"); string candidate = Path.Combine(parent, baseName); int index = 2;
          while (Directory.Exists(candidate) || File.Exists(candidate)) candidate = Path.Combine(parent, baseName + " (" + index++ + ")");
          return candidate;
      }
      private void RestoreFolder(object sender, EventArgs e)
      {
          using (OpenFileDialog open = new OpenFileDialog { Filter = "DalviDex file vault|*.dkf", RestoreDirectory = true })
          {
              if (open.ShowDialog(this) != DialogResult.OK) return;
              string parent = ModernFolderPicker.Show(this, UiLanguage.Text("Select where the restored folder will be created"), Environment.GetFolderPath(Environment.SpecialFolder.Personal)); if (parent == null) return;
              // The name is settled before the password prompt, and the folder is not created
              // here. The helper receives the path through --folder.
              string selected = UniqueRestoreFolder(parent, open.FileName);
              string pass = AskPassword(false); if (pass == null) return;
              Run("--password-stdin file-restore " + Quote(open.FileName) + " --folder " + Quote(selected), pass + "\r\n", delegate(string output) { });
          }
      }
      /// <summary>
      /// Verifies an archive with its password. Cancelling either the archive choice or the
      /// password ends the handler.
      /// </summary>
      private void Verify(object s, EventArgs e) { string f = SelectArchive(); if (f == null) return; string p = AskPassword(false); if (p != null) Run("--password-stdin verify " + Quote(f), p + "\r\n", delegate(string o) { }); }
      private void Restore(object s, EventArgs e)
      {
          try
          {
              if (disks.SelectedItems.Count == 0) { MessageBox.Show(this, "Select the target disk from the list.", UiLanguage.Text("Restore"), MessageBoxButtons.OK, MessageBoxIcon.Information); return; }
              // Archive choice and password come before the warning, so cancelling either leaves
              // the disk untouched.
              string d = SelectedDisk(); string f = SelectArchive(); if (f == null) return; string p = AskPassword(false); if (p == null) return;
              if (MessageBox.Show(this, "The archive will be fully verified before writing.\n\nTarget: Disk " + d + "\nAll partitions and data on the target will be permanently erased. Use DalviDex Recovery in WinRE/WinPE for system-volume archives.\n\nDo you want to continue?", "Confirm restore", MessageBoxButtons.OKCancel, MessageBoxIcon.Warning, MessageBoxDefaultButton.Button2) != DialogResult.OK) return;
              string text = "SIL DISK " + d;
              // Standard input carries two lines: the password, then the erase confirmation naming
              // the target disk. Any exception while preparing the job is reported by the catch
              // below.
              Run("--desktop-confirm --password-stdin restore " + Quote(f) + " --disk " + d, p + "\r\n" + text + "\r\n", delegate(string o) { MessageBox.Show(this, "Restore completed. The target remains offline; reconnect it after replacing the disk.", UiLanguage.Text("Restore"), MessageBoxButtons.OK, MessageBoxIcon.Information); });
          }
          catch (Exception ex) { MessageBox.Show(this, "Restore could not be started: " + ex.Message, UiLanguage.Text("Restore"), MessageBoxButtons.OK, MessageBoxIcon.Error); }
      }
      private void ScheduleDisk(object s, EventArgs e) { ShowPage("Automatic Backup"); OpenScheduleEditor(null); }

      /// <summary>
      /// Upload to an S3-compatible bucket. Endpoint, bucket and access key are required, and an
      /// empty answer to any of them cancels.
      /// </summary>
      private void UploadS3(object s, EventArgs e)
      {
          string f = SelectArchive(); if (f == null) return; string p = AskPassword(false); if (p == null) return;
          string endpoint = Prompt("Cloudflare R2", "S3-compatible HTTPS endpoint:"); if (string.IsNullOrEmpty(endpoint)) return;
          string bucket = Prompt("R2 bucket", "Bucket name:"); if (string.IsNullOrEmpty(bucket)) return;
          string key = Prompt("R2 access key", "Access Key ID:"); if (string.IsNullOrEmpty(key)) return;
          // The prefix is optional. A null or empty answer is sent as an empty quoted argument.
          string prefix = Prompt("R2 folder", "Optional folder prefix:");
          string secret = AskSecret("R2 secret key", "Secret Access Key:"); if (secret == null) return;
          // The archive password and the secret key travel as two stdin lines. Only the non-secret
          // settings appear on the command line.
          Run("--password-stdin upload-s3 " + Quote(f) + " --endpoint " + Quote(endpoint) + " --bucket " + Quote(bucket) + " --access-key " + Quote(key) + " --prefix " + Quote(prefix ?? ""), p + "\r\n" + secret + "\r\n", delegate(string o) { });
      }
      private void WipeDisk(object s, EventArgs e)
      {
          try
          {
              if (disks.SelectedItems.Count == 0) { MessageBox.Show(this, "Select a disk for secure erase.", UiLanguage.Text("Secure erase"), MessageBoxButtons.OK, MessageBoxIcon.Information); return; }
              ListViewItem item = disks.SelectedItems[0];
              string n = item.Tag.ToString();
              string status = item.SubItems[4].Text;
              string mediaType = item.SubItems[2].Text;
              // The bus is looked up by disk number and defaults to an empty string.
              string bus = diskBus.ContainsKey(n) ? diskBus[n] : "";
              if (status == "System disk") { MessageBox.Show(this, "The running Windows system disk cannot be erased.", UiLanguage.Text("Secure erase"), MessageBoxButtons.OK, MessageBoxIcon.Warning); return; }
              string text = "SIL DISK " + n;
              if (MessageBox.Show(this, "Target: Disk " + n + "\n\nAll data on the selected disk will be permanently erased. This cannot be undone.\n\nDo you want to continue?", "Confirm secure erase", MessageBoxButtons.OKCancel, MessageBoxIcon.Warning, MessageBoxDefaultButton.Button2) != DialogResult.OK) return;
              // SSDs never reach the overwrite path below. ShowSsdSanitizeNotice only shows a notice, and
              // its parameters are unused.
              if (string.Equals(mediaType, "SSD", StringComparison.OrdinalIgnoreCase)) { ShowSsdSanitizeNotice(int.Parse(n), bus, status == "Online"); return; }
              string pv = Prompt(UiLanguage.Text("Secure erase"), "Enter 1–7 overwrite passes for the HDD:");
              if (string.IsNullOrEmpty(pv)) return;
              int passes;
              // Accepts only whole numbers from 1 to 7: "0" or "8" shows the range message, while
              // "3" runs three zero-fill passes.
              if (!int.TryParse(pv, out passes) || passes < 1 || passes > 7) { MessageBox.Show(this, "Enter a value from 1 to 7."); return; }
              // Only the confirmation text is sent on stdin, since this command uses no password.
              Run("wipe --take-offline --disk " + n + " --passes " + passes + " --method zero", text + "\r\n", delegate(string o) { });
          }
          catch (Exception ex) { MessageBox.Show(this, "Secure erase could not be started: " + ex.Message, UiLanguage.Text("Secure erase"), MessageBoxButtons.OK, MessageBoxIcon.Error); }
      }
      /// <summary>
      /// Brings a disk offline or online through Set-Disk, passing $true or $false to PowerShell.
      /// Errors surface as an exception with the trimmed error output, or a generic message when
      /// that output is blank.
      /// </summary>
      private void SetDiskOffline(int disk, bool offline)
      {
          var psi = new ProcessStartInfo("powershell.exe", "-NoProfile -NonInteractive -Command \"Set-Disk -Number " + disk + " -IsOffline $" + (offline ? "true" : "false") + " -ErrorAction Stop\"") { UseShellExecute = false, CreateNoWindow = true, RedirectStandardError = true };
          using (var p = Process.Start(psi)) { string err = p.StandardError.ReadToEnd(); p.WaitForExit();
          if (p.ExitCode != 0) throw new Exception(string.IsNullOrWhiteSpace(err) ? "The disk state could not be changed." : err.Trim()); }
      }
      private void ShowSsdSanitizeNotice(int disk, string bus, bool restoreOnline)
      {
          MessageBox.Show(this, "Hardware sanitize support could not be verified for this SSD. Overwriting cannot guarantee removal from hidden or spare cells, so this build does not start an automatic SSD erase.", "SSD erase support", MessageBoxButtons.OK, MessageBoxIcon.Information);
      }
      private void UploadFtps(object s, EventArgs e)
      {
          string f = SelectArchive(); if (f == null) return; string p = AskPassword(false); if (p == null) return;
          string host = Prompt(UiLanguage.Text("FTPS server"), UiLanguage.Text("Enter a server name or IP address:")); if (string.IsNullOrEmpty(host)) return;
          string user = Prompt(UiLanguage.Text("FTPS username"), UiLanguage.Text("Username:")); if (string.IsNullOrEmpty(user)) return;
          // A blank port means 21. A value outside 1 to 65535, such as 70000, is rejected before
          // anything runs.
          string pv = Prompt(UiLanguage.Text("FTPS port"), UiLanguage.Text("Port (default 21):")); if (string.IsNullOrEmpty(pv)) pv = "21";
          int port; if (!int.TryParse(pv, out port) || port < 1 || port > 65535) { MessageBox.Show(this, UiLanguage.Text("Enter a valid port.")); return; }
          // A blank remote folder means the root "/".
          string folder = Prompt(UiLanguage.Text("Remote folder"), UiLanguage.Text("Remote folder (example: /backups):")); if (string.IsNullOrEmpty(folder)) folder = "/";
          string pass = AskSecret(UiLanguage.Text("FTPS password"), UiLanguage.Text("FTPS user password:")); if (pass == null) return;
          // The validated port string is passed as typed. The archive password and FTPS password
          // are the two stdin lines.
          Run("--password-stdin upload-ftps " + Quote(f) + " --host " + Quote(host) + " --username " + Quote(user) + " --folder " + Quote(folder) + " --port " + pv, p + "\r\n" + pass + "\r\n", delegate(string o) { });
      }
      /// <summary>
      /// Runs the agent's "list" command on a background thread and shows its output in a message
      /// box.
      /// </summary>
      private void ListSchedules(object s, EventArgs evt)
      {
          string agent = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "JaltaTec.exe");
          if (!File.Exists(agent)) { MessageBox.Show(this, UiLanguage.Text("Scheduling component was not found.")); return; }
          // Busy state is set before the worker starts, and the completion handler clears it on
          // both the success and the error path.
          SetBusy(true);
          var worker = new System.ComponentModel.BackgroundWorker();
          worker.DoWork += delegate(object sender, System.ComponentModel.DoWorkEventArgs e)
          {
              var psi = new ProcessStartInfo(agent, "list") { UseShellExecute = false, CreateNoWindow = true, RedirectStandardOutput = true, RedirectStandardError = true, StandardOutputEncoding = Encoding.UTF8, StandardErrorEncoding = Encoding.UTF8 };
              using (var p = Process.Start(psi)) { string output = p.StandardOutput.ReadToEnd(); string error = p.StandardError.ReadToEnd(); p.WaitForExit();
              // An exception thrown here does not crash the app. The worker catches it and reports
              // it through e.Error in the completion handler.
              if (p.ExitCode != 0) throw new Exception(error.Trim()); e.Result = output; }
          };
          worker.RunWorkerCompleted += delegate(object sender, System.ComponentModel.RunWorkerCompletedEventArgs e)
          {
              SetBusy(false);
              if (e.Error != null) MessageBox.Show(this, e.Error.Message, UiLanguage.Text("Scheduled backup"), MessageBoxButtons.OK, MessageBoxIcon.Error);
              else MessageBox.Show(this, string.IsNullOrWhiteSpace(e.Result as string) ? UiLanguage.Text("No saved schedules.") : "Name\tFrequency\tTime\tRetention (days)\tFolder\tRemote target\n\n" + e.Result, UiLanguage.Text("Scheduled backups"), MessageBoxButtons.OK, MessageBoxIcon.Information);
          };
          worker.RunWorkerAsync();
      }
  }
}
