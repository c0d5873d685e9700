/*
 * Builds the backup plan editor dialog, gathers the plan's sources, destination, repeat code,
 * start time, retention, split size and options, then checks them through several gates before
 * handing the plan to task registration. It also prepares a non-system disk for Windows through
 * PowerShell, handles the main form's load, closing and closed events, and defines small holder
 * types for disk and mounted-archive choices. The editor shares state with the rest of the form:
 * the information dictionary, the schedulingInProgress flag, and the smart and cloud preset
 * fields. Disk preparation first reads the disk's layout with one PowerShell call, then runs a
 * second script on a background worker chosen from what that layout showed.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using System.Windows.Forms;

namespace DalviDex
{
    internal sealed partial class MainForm : Form
    {
        /// <summary>
        /// Opens the plan dialog for a new plan when existing is null, or for editing a saved
        /// plan's key/value map. Each control is built and filled from the saved values or the
        /// preset fields, and the Save handler does the validation and registration. Closures
        /// capture the local lists and flags, so their values when Save is clicked are what gets
        /// stored.
        /// </summary>
        private void OpenScheduleEditor(Dictionary<string, object> existing)
        {
            // Scheduling needs a paid license; without one the dialog is never built.
            if (!LicenseGate.RequirePaid(this)) return;
            bool editing = existing != null;
            string id = PlanValue(existing, "Id");
            // The shared dictionary is reset on each open so database paths and SQL options from
            // an earlier dialog do not carry into this plan; the Save handler fills it and passes
            // it to SaveCustomSetLocked and CompleteEditDeferred.
            information = new Dictionary<string, object>();
            // A plan is treated as a smart user backup either because preset paths were staged for
            // a new plan or because the saved plan's SourceType is "smart-user".
            bool smart = smartPresetPaths != null || PlanValue(existing, "SourceType") == "smart-user";
            // A plan counts as cloud when it is a saved folder plan, or when it is new and a cloud
            // preset source is waiting.
            bool cloud = PlanValue(existing, "Kind") == "folder" || (!editing && cloudPresetSource != null);
            using (var dialog = new Form {
                Text = editing ? T("Edit backup plan", "Yedekleme planını düzenle") : T("New backup plan", "Yeni yedekleme planı"),
                Icon = this.Icon,
                StartPosition = FormStartPosition.CenterParent,
                ClientSize = new Size(720, 670),
                Font = new Font("Segoe UI", 10F),
                BackColor = Color.FromArgb(247, 249, 250),
                FormBorderStyle = FormBorderStyle.FixedDialog,
                MaximizeBox = false,
                MinimizeBox = false
            })
            {
                var grid = new TableLayoutPanel { Location = new Point(24, 22), Size = new Size(670, 450), ColumnCount = 2, RowCount = 9 };
                grid.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 170));
                grid.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100));
                for (int i = 0; i < 9; i++) grid.RowStyles.Add(new RowStyle(SizeType.Absolute, 50));
                var kind = new ComboBox { Dock = DockStyle.Top, DropDownStyle = ComboBoxStyle.DropDownList };
                kind.Items.AddRange(new object[] { T("Disk", "Disk"), T("Folder", "Klasör"), T("Files", "Dosyalar") });
                string planKind = PlanValue(existing, "Kind");
                // Index 0 is Disk, 1 Folder and 2 Files. A saved plan with Kind "folder" or
                // SourceType "folder" maps to 1, Kind "files" maps to 2, and anything else maps to
                // 0. New plans start on Folder.
                kind.SelectedIndex = editing ? ((planKind == "folder" || PlanValue(existing, "SourceType") == "folder") ? 1 : planKind == "files" ? 2 : 0) : 1;
                // Smart plans reuse the third entry with a different caption, so index 2 means
                // smart user backup for them.
                if (smart) { kind.Items[2] = T("Smart user backup", "Akıllı kullanıcı yedeği"); kind.SelectedIndex = 2; }
                // The type can only be changed on a new plan that came from neither the cloud
                // preset nor the smart preset.
                kind.Enabled = !editing && !cloud && !smart;
                // Saved sources are copied into a mutable list, because the Select button and the
                // Save handler both work on this same list.
                var selectedPaths = editing ? PlanSources(existing).ToList() : new List<string>();
                if (editing && planKind == "folder") selectedPaths.Add(PlanValue(existing, "Source"));
                if (!editing && cloud) selectedPaths.Add(cloudPresetSource);
                if (!editing && smart) selectedPaths.AddRange(smartPresetPaths);
                var pathRow = new TableLayoutPanel { Dock = DockStyle.Top, ColumnCount = 2, Height = 34 };
                pathRow.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100)); pathRow.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 90));
                var pathsText = new TextBox { Dock = DockStyle.Fill, ReadOnly = true };
                var pathBrowse = new Button { Text = T("Select", "Seç"), Dock = DockStyle.Fill };
                // Shows every selected path on its own line in the read-only box. It runs after
                // each change to the list.
                Action refreshPaths = () => {
                    pathsText.Text = string.Join(Environment.NewLine, selectedPaths);
                };
                refreshPaths();
                // Folder mode opens a folder picker; the Disk and Files modes open a file picker.
                // Cancelling the picker returns null and leaves the list unchanged.
                pathBrowse.Click += delegate {
                    string selected = kind.SelectedIndex == 1 ? FolderPath() : FilePath();
                    if (selected == null) return;
                    // A pick that is the machine's users folder or a single profile is noted so
                    // that Disk mode can switch to the Files/smart slot.
                    bool nowSmart = MachineUsersFolder.IsAll(selected) || MachineUsersFolder.IsProfile(selected);
                    BackupGuard.Check(selected, "Selection", true);
                    // In Disk mode, choosing a directory or a users folder moves the dialog to
                    // index 2, which in turn runs the type-change handler.
                    if (kind.SelectedIndex == 0 && (Directory.Exists(selected) || nowSmart)) kind.SelectedIndex = 2;
                    // In Folder mode a parent of an already chosen path is refused. For example,
                    // with D:\Data\a.txt already in the list, picking D:\Data builds the prefix
                    // D:\Data\ and matches. TrimEnd keeps a drive root such as D:\ from becoming
                    // D:\\.
                    if ((kind.SelectedIndex == 1 && Array.Exists(selectedPaths.ToArray(), p => p.StartsWith(selected.TrimEnd('\\') + "\\", StringComparison.OrdinalIgnoreCase)))) {
                        MessageBox.Show(this, T("Please select the parent folder only once. DalviDex adds its files automatically.", "Lütfen üst klasörü bir kez seçin. Altındaki dosyalar DalviDex tarafından otomatik eklenir."), Text, MessageBoxButtons.OK, MessageBoxIcon.Information);
                        return;
                    }
                    // Exact duplicates are compared ignoring case and added only once.
                    if (!selectedPaths.Exists(p => p.Equals(selected, StringComparison.OrdinalIgnoreCase))) selectedPaths.Add(selected);
                    refreshPaths();
                };
                pathRow.Controls.AddRange(new Control[] { pathsText, pathBrowse });
                // A new plan's name is the cloud preset name or "Backup", followed by a
                // yyyyMMdd-HHmmss timestamp. A saved plan shows its Id and the name cannot be
                // edited.
                var name = new TextBox { Dock = DockStyle.Top, Text = editing ? PlanValue(existing, "Id") : (cloud ? cloudPresetName : T("Backup", "Yedek")) + "-" + DateTime.Now.ToString("yyyyMMdd-HHmmss"), ReadOnly = editing };
                // Start with a valid entry only. A persisted disk missing from this PC can appear
                // after the list is populated, without wiping a configuration being edited.
                var source = new ComboBox { Dock = DockStyle.Top, DropDownStyle = ComboBoxStyle.DropDownList };
                // Asks Windows for every physical disk as a compressed JSON array. The @() wrapper
                // keeps the result an array even when only one disk exists, so the deserializer
                // below always gets an array.
                string physical = PowerShell("$ErrorActionPreference='Stop'; ConvertTo-Json -InputObject @(Get-Disk | Select-Object Number,FriendlyName,UniqueId,SerialNumber,Size,BusType,IsBoot,IsSystem) -Compress");
                foreach (Dictionary<string, object> d in new System.Web.Script.Serialization.JavaScriptSerializer().Deserialize<Dictionary<string, object>[]>(physical))
                {
                    // Boot and system disks are never offered as a scheduled disk source.
                    if (Convert.ToBoolean(d["IsBoot"]) || Convert.ToBoolean(d["IsSystem"])) continue;
                    // Each entry keeps the disk number for the request and the trimmed UniqueId
                    // for matching a saved plan. Size is divided by 1073741824 to show GiB, so
                    // 500107862016 bytes shows as 465.8 GiB.
                    source.Items.Add(new ScheduleDiskChoice(Convert.ToString(d["Number"]), Convert.ToString(d["UniqueId"]).Trim(), "Disk " + d["Number"] + " · " + d["FriendlyName"] + " · " + d["BusType"] + " · " + (Convert.ToInt64(d["Size"]) / 1073741824.0).ToString("N1") + " GiB · " + Convert.ToString(d["SerialNumber"]).Trim()));
                }
                // No disk is preselected, so Save does nothing on a disk plan until the user picks
                // one.
                source.SelectedIndex = -1;
                if (editing)
                {
                    source.Enabled = true;
                    source.SelectedIndex = -1;
                    string identity = PlanValue(existing, "DiskUniqueId");
                    // A saved plan is matched by disk UniqueId, ignoring case, not by disk number,
                    // because disk numbers can change between boots. If several disks match, the
                    // last one wins.
                    for (int si = 0; si < source.Items.Count; si++) if (((ScheduleDiskChoice)source.Items[si]).UniqueId.Equals(identity, StringComparison.OrdinalIgnoreCase)) source.SelectedIndex = si;
                    // When the saved disk is absent, a placeholder with an empty number and a "not
                    // connected" label stands in for it, so editing does not lose the stored
                    // identity.
                    if (kind.SelectedIndex == 0 && source.SelectedIndex < 0 && !string.IsNullOrWhiteSpace(identity))
                    {
                        source.Items.Add(new ScheduleDiskChoice("", identity, PlanSourceLabel(existing) + T(" (not connected)", " (bağlı değil)")));
                        source.SelectedIndex = source.Items.Count - 1;
                    }
                    // For a saved folder plan the list holds only the stored source path.
                    if (PlanValue(existing, "Kind") == "folder") { source.Items.Clear(); source.Items.Add(PlanValue(existing, "Source")); source.SelectedIndex = 0; }
                }

                var destinationRow = new TableLayoutPanel { Dock = DockStyle.Top, ColumnCount = 2, Height = 34 };
                destinationRow.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100)); destinationRow.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 78));
                // The destination starts as the saved folder when editing, and as the program's
                // default backup directory otherwise.
                var folder = new TextBox { Dock = DockStyle.Fill, Text = editing ? PlanValue(existing, "Folder") : BackupDirectory() };
                var browse = new Button { Text = T("Browse", "Gözat"), Dock = DockStyle.Fill };
                browse.Click += delegate { string selected = FolderPath(); if (selected != null) folder.Text = selected; };
                destinationRow.Controls.Add(folder, 0, 0); destinationRow.Controls.Add(browse, 1, 0);
                var repeat = new ComboBox { Dock = DockStyle.Top, DropDownStyle = ComboBoxStyle.DropDownList };
                // These codes are stored in the plan and passed to TaskRegistrar in this order, so
                // the list's SelectedIndex is also the index into this array.
                string[] codes = { "daily", "weekly", "hourly", "once", "usb" };
                // A stored schedule code missing from the list gives IndexOf -1, which Math.Max
                // turns into 0 (daily).
                repeat.Items.AddRange(codes.Select(FrequencyLabel).ToArray()); repeat.SelectedIndex = editing ? Math.Max(0, Array.IndexOf(codes, PlanValue(existing, "Schedule"))) : 0;
                var date = new DateTimePicker { Dock = DockStyle.Top, Format = DateTimePickerFormat.Custom, CustomFormat = "dd.MM.yyyy HH:mm", Value = DateTime.Now.AddMinutes(10) };
                // The saved date and time are joined and parsed. If parsing fails the picker keeps
                // its default of ten minutes from now.
                DateTime saved = date.Value; if (editing && DateTime.TryParse(PlanValue(existing, "StartDate") + " " + PlanValue(existing, "At"), out saved)) date.Value = saved;
                var keep = new NumericUpDown { Dock = DockStyle.Top, Minimum = 1, Maximum = 36500, Value = 30 };
                decimal retained;
                // A stored retention value is clamped to the control's range of 1 to 36500 days,
                // so 0 becomes 1 and 40000 becomes 36500.
                if (editing && decimal.TryParse(PlanValue(existing, "RetentionDays"), out retained)) keep.Value = Math.Min(36500, Math.Max(1, retained));
                var idle = new CheckBox { Text = T("Only when the PC is idle", "Yalnızca bilgisayar boştayken"), Dock = DockStyle.Fill, Checked = PlanValue(existing, "IdleOnly").Equals("True", StringComparison.OrdinalIgnoreCase) };
                // Deduplication is on for new plans and for saved plans that have no Deduplicate
                // key; it is off only when the key holds something other than "True".
                var dedup = new CheckBox { Text = T("Do not keep duplicate backups (local full archives)", "Aynı yedeği tekrar saklama (yerel tam yedekler)"), Dock = DockStyle.Fill, Checked = !editing || !existing.ContainsKey("Deduplicate") || PlanValue(existing, "Deduplicate").Equals("True", StringComparison.OrdinalIgnoreCase) };
                if (cloud) dedup.Visible = false;
                // The labels and controls arrays are parallel, with nine entries each, to fill the
                // grid's nine rows. Cloud plans leave the Storage label empty.
                string[] labels = { T("Plan name", "Plan adı"), T("Backup type", "Yedek türü"), T("Source", "Kaynak"),
                    T("Destination folder", "Hedef klasör"), T("Repeat", "Tekrar"), T("Start date and time", "Başlangıç tarihi ve saati"),
                    !cloud && !smart ? T("Keep backups (days)", "Yedekleri sakla (gün)") : T("Recovery archives", "Kurtarma arşivleri"), T("Performance", "Performans"), cloud ? "" : T("Storage", "Depolama") };
                // Row 2 starts with the disk list in Disk mode and with the path row otherwise.
                // Row 6 shows the retention box only for plans that are neither cloud nor smart;
                // those get an explanatory label instead.
                Control[] controls = { name, kind, (kind.SelectedIndex == 0 ? source : (Control)pathRow), destinationRow, repeat, date,
                    (!cloud && !smart ? (Control)keep : new Label { Text = T("Baseline and changes kept together", "İlk yedek ve değişiklikler birlikte korunur"), Dock = DockStyle.Fill }), idle, dedup };
                for (int i = 0; i < labels.Length; i++)
                {
                    grid.Controls.Add(new Label { Text = labels[i], Dock = DockStyle.Fill, TextAlign = ContentAlignment.TopLeft, Padding = new Padding(0, 5, 0, 0) }, 0, i);
                    grid.Controls.Add(controls[i], 1, i);
                }
                dialog.Controls.Add(grid);
                // Runs whenever the backup type changes, including the Disk-to-Files switch made
                // by the Select button.
                kind.SelectedIndexChanged += delegate {
                    // Moving to Folder mode on a non-cloud plan resets the destination to the
                    // default backup directory.
                    if (kind.SelectedIndex == 1 && !cloud) folder.Text = BackupDirectory();
                    // Idle-only is offered only for folder and file plans; it is cleared and
                    // disabled for disk plans.
                    idle.Enabled = kind.SelectedIndex >= 1; if (!idle.Enabled) idle.Checked = false;
                    pathRow.Visible = kind.SelectedIndex != 0; source.Visible = kind.SelectedIndex == 0;
                    // Both candidates are placed in the same cell (the one the grid was not built
                    // with is added here), so whichever one is visible fills the Source row after a
                    // type change.
                    grid.Controls.Add(pathRow, 1, 2);
                    grid.Controls.Add(source, 1, 2);
                    // A new folder plan with an empty list redraws the path box.
                    if (kind.SelectedIndex == 1 && !editing && pathsText.Text.Length == 0) refreshPaths();
                };
                var note = new Label { Text = cloud
                        ? T("Back up newly added files: saves new and changed files. Keep all baseline/change archives together; automatic retention deletion is disabled for these plans.", "Yeni eklenenleri yedekle: yeni ve değişen dosyaları kaydeder. İlk yedek ve değişiklik arşivlerini birlikte saklayın; bu planlarda otomatik süreye göre silme uygulanmaz.")
                        : T("Weekly plans repeat on the start date's weekday. Idle-only plans start after 10 idle minutes and finish in the background so cleanup can complete.", "Haftalık plan seçilen günde tekrarlanır. Boştayken seçeneği 10 dakika boşta kaldıktan sonra başlatır; işlem, temizliğin tamamlanması için arka planda sürer."),
                    Location = new Point(24, 470), Size = new Size(670, 74), ForeColor = muted };
                // The bilingual text set here replaces the one chosen above, unless a later step
                // changes it again.
                note.Text = T("Missed schedules run when Windows is available. USB plans check the selected USB target each minute and follow its volume identity if the drive letter changes. Idle-only plans wait for 10 idle minutes.", "Kaçırılan plan Windows uygun olduğunda çalışır. USB planı seçili USB hedefini dakikada bir kontrol eder; harfi değişirse disk kimliğini izler. Boştayken seçeneği 10 dakika boşta kalmayı bekler.");
                dialog.Controls.Add(note);
                var googleCopy = new CheckBox { Text = T("After backup, send an encrypted copy to Google Drive", "Yedek tamamlanınca şifreli kopyayı Google Drive'a gönder"), Location = new Point(24, 552), Size = new Size(650, 34), Checked = PlanValue(existing, "GoogleDriveCopy").Equals("True", StringComparison.OrdinalIgnoreCase) };
                dialog.Controls.Add(googleCopy);
                // The split size chosen for this plan, in bytes, where 0 means no split. The
                // Advanced dialog updates it and the Save handler reads it.
                long planSplitBytes = 0;
                // A saved plan reads SplitBytes; when parsing fails, TryParse leaves 0. New smart
                // plans start unsplit, and other new plans reuse the last remembered size.
                if (editing) long.TryParse(PlanValue(existing, "SplitBytes"), out planSplitBytes);
                else planSplitBytes = smart ? 0 : manualSplitBytes;
                var advanced = new Button { Text = T("Advanced options", "Gelişmiş seçenekler"), Location = new Point(24, 614), Size = new Size(190, 36) };
                if (planSplitBytes > 0) advanced.Text = T("Advanced · ", "Gelişmiş · ") + SplitLabel(planSplitBytes);
                // Opens a small modal dialog with two choices, Do not split and Automatic. Only
                // Save there changes planSplitBytes and the button caption.
                advanced.Click += delegate {
                    Form ask = new Form { Text = T("Advanced options", "Gelişmiş Seçenekler"), Icon = this.Icon, StartPosition = FormStartPosition.CenterParent, ClientSize = new Size(500, 154), Font = new Font("Segoe UI", 10F), BackColor = Color.White, FormBorderStyle = FormBorderStyle.FixedDialog, MaximizeBox = false, MinimizeBox = false };
                    Label label = new Label { Text = T("Backup split", "Yedekleri bölme"), Location = new Point(20, 20), Size = new Size(170, 28) };
                    var splitMode = new ComboBox { Location = new Point(198, 18), Size = new Size(270, 30), DropDownStyle = ComboBoxStyle.DropDownList };
                    splitMode.Items.AddRange(new object[] { T("Do not split", "Bölme"), T("Automatic (internet path)", "Otomatik (internet yolu)") });
                    // A stored size of 134217728 bytes or more shows as Automatic; anything
                    // smaller, including 0, shows as Do not split.
                    splitMode.SelectedIndex = planSplitBytes >= 134217728 ? 1 : 0;
                    Label splitNote = new Label { Text = T("Automatic uses 512 MB parts for an internet-backed path. The maximum size is selected before encryption for each archive.", "Otomatik, internet destekli yollarda 512 MB parçalama kullanır. Üst sınır her arşiv için şifrelemeden önce seçilir."), Location = new Point(20, 64), Size = new Size(460, 42), ForeColor = muted };
                    Button done = new Button { Text = T("Save", "Kaydet"), DialogResult = DialogResult.OK, Location = new Point(298, 112), Size = new Size(84, 32) };
                    Button dismiss = new Button { Text = T("Cancel", "Vazgeç"), DialogResult = DialogResult.Cancel, Location = new Point(394, 112), Size = new Size(84, 32) };
                    ask.Controls.AddRange(new Control[] { label, splitMode, splitNote, done, dismiss }); ask.AcceptButton = done; ask.CancelButton = dismiss;
                    if (ask.ShowDialog(dialog) == DialogResult.OK)
                    {
                        // Automatic always stores FallbackFileSplitter.DefaultBytes, whatever size
                        // the plan held before.
                        planSplitBytes = splitMode.SelectedIndex == 0 ? 0 : FallbackFileSplitter.DefaultBytes;
                        advanced.Text = planSplitBytes > 0 ? T("Advanced · ", "Gelişmiş · ") + SplitLabel(planSplitBytes) : T("Advanced options", "Gelişmiş seçenekler");
                    }
                    ask.Dispose(); ask.Font.Dispose();
                };
                dialog.Controls.Add(advanced);
                var save = new Button { Text = T("Save plan", "Planı kaydet"), Location = new Point(448, 614), Size = new Size(145, 36), BackColor = accent, ForeColor = Color.White, FlatStyle = FlatStyle.Flat };
                var cancel = new Button { Text = T("Cancel", "Vazgeç"), Location = new Point(603, 614), Size = new Size(90, 36), DialogResult = DialogResult.Cancel };
                dialog.Controls.AddRange(new Control[] { save, cancel });
                dialog.CancelButton = cancel;
                // Holds the new protection picked for a saved plan. Both the protection button and
                // the Save handler read it, and only its first element goes to the wizard.
                string[] replacementProtection = null;
                if (editing)
                {
                    var protection = new Button { Text = T("Change backup protection", "Yedek korumasını değiştir"), Location = new Point(24, 586), Size = new Size(390, 26) };
                    protection.Click += delegate {
                        string[] replacement = ChooseBackupProtection(existing, this);
                        // The choice is kept only if the user confirms it; it takes effect on the
                        // next archive, not on archives already written.
                        if (replacement != null && MessageBox.Show(this, T("Apply this protection when the next backup runs?", "Bu koruma ikinci yedek çalıştığında uygulansın mı?"), Text, MessageBoxButtons.OKCancel, MessageBoxIcon.Information) == DialogResult.OK)
                        {
                            replacementProtection = replacement;
                            string changed = T("New protection will be applied to the next archive.", "Yeni koruma, bir sonraki arşive uygulanacak.");
                            // The notice is appended to the note only once, however many times the
                            // protection is changed.
                            if (note.Text.IndexOf(changed, StringComparison.OrdinalIgnoreCase) < 0) note.Text += Environment.NewLine + changed;
                        }
                    };
                    dialog.Controls.Add(protection);
                }
                // Save runs a series of checks in order, and any failed check returns and leaves
                // the dialog open. The checks cover name and destination, the source request, an
                // optional database method, own-program and duplicate schedules, size limits, and
                // path rules. After them comes the reentrancy gate, then destination creation, and
                // finally registration.
                save.Click += delegate {
                    // Takes a snapshot of the current choices for validation and preparation.
                    // Later edits made in the dialog are not reflected in this object.
                    var plan = new ScheduleWizard { form = this, dialog = dialog, editing = editing, cloud = cloud, smart = smart, kind = kind.SelectedIndex, source = source.SelectedItem as ScheduleDiskChoice, selectedPaths = selectedPaths, googleCopy = googleCopy.Checked, replacementProtection = replacementProtection == null ? null : replacementProtection[0] };
                    if (!plan.Check(name.Text, folder.Text)) return;
                    // A destination that does not exist yet must pass the free-space check before
                    // the plan is accepted.
                    if (!Directory.Exists(folder.Text) && !EnsureEnoughSpace(folder.Text)) return;
                    // A start time that is now or already past is moved to one minute from now, so
                    // the first run is always in the future.
                    DateTime plannedAt = date.Value <= DateTime.Now ? DateTime.Now.AddMinutes(1) : date.Value;
                    // A single existing file in Files mode, on a plan that is not smart, becomes a
                    // File request instead of a custom file set.
                    bool bareFile = kind.SelectedIndex == 2 && !smart && selectedPaths.Count == 1 && File.Exists(selectedPaths[0]);
                    BackupRequest request;
                    if (kind.SelectedIndex == 0) {
                        // A disk plan with no disk selected stops without a message.
                        if (source.SelectedIndex < 0) return;
                        string disk = ((ScheduleDiskChoice)source.Items[source.SelectedIndex]).Number; request = BackupRequest.ForPhysicalDisk(disk, folder.Text, BackupTrigger.Schedule, cloud);
                    }
                    else if (kind.SelectedIndex == 1) { if (selectedPaths.Count != 1) { MessageBox.Show(this, T("Choose one folder for a folder plan.", "Klasör planı için tek klasör seçin."), null, MessageBoxButtons.OK, MessageBoxIcon.Asterisk); return; } request = new BackupRequest(BackupKind.Folder, selectedPaths[0], folder.Text, BackupTrigger.Schedule, cloud); }
                    else if (bareFile) request = new BackupRequest(BackupKind.File, selectedPaths[0], folder.Text, BackupTrigger.Schedule, cloud);
                    else if (smart) request = BackupRequest.AccountData(folder.Text, BackupTrigger.Schedule);
                    else request = new BackupRequest(BackupKind.CustomFiles, selectedPaths, folder.Text, BackupTrigger.Schedule, cloud);
                    // A request without a source stops the save.
                    if (request.Source == null) return;
                    // Only a new single-file plan can offer the database method dialog; edits keep
                    // the method already stored.
                    if (bareFile && !editing)
                    {
                        string fileExtension = Path.GetExtension(request.Source).ToLowerInvariant();
                        // An extension that SqlActiveBackup does not support becomes ".json" when
                        // a companion JSON file is found next to the source, and becomes empty
                        // otherwise.
                        if (!SqlActiveBackup.Supports(fileExtension)) fileExtension = SqlActiveBackup.FindCompanionJson(request.Source).Length > 0 ? ".json" : "";
                        bool databaseFile = IsDatabaseFile(request.Source);
                        // Because && binds tighter than ||, the dialog opens for any supported
                        // extension, or for ".json" when IsDatabaseFile also accepts the file.
                        if (SqlActiveBackup.Supports(fileExtension) || fileExtension == ".json" && databaseFile)
                        {
                            Form chooser = new Form { Text = T("Database backup method", "Veritabanı yedek yöntemi"), Icon = Icon, StartPosition = FormStartPosition.CenterParent, ClientSize = new Size(560, 180), Font = new Font("Segoe UI", 10F), BackColor = Color.White, FormBorderStyle = FormBorderStyle.FixedDialog, MaximizeBox = false, MinimizeBox = false };
                            Label info = new Label { Text = T("Selected database file:", "Seçilen veritabanı dosyası:") + "\r\n" + request.Source, Location = new Point(20, 16), Size = new Size(515, 42) };
                            RadioButton cold = new RadioButton { Text = T("Consistent file mode (recommended)", "Tutarlı dosya modu (önerilir)"), Location = new Point(20, 64), Size = new Size(230, 34) };
                            RadioButton safe = new RadioButton { Text = T("Normal file copy (SQL services stop)", "Normal dosya kopyası (SQL hizmetleri durur)"), Location = new Point(270, 64), Size = new Size(265, 34) };
                            TextBox windowText = new TextBox { Text = "01:00-05:00", Location = new Point(20, 120), Size = new Size(120, 28) };
                            CheckBox windowOption = new CheckBox { Text = T("Permit this database only between", "Bu veritabanını yalnızca şu aralıkta al:"), Location = new Point(148, 116), Size = new Size(392, 28) };
                            string safeHint = fileExtension == ".json" ? T("This is a Firebird metadata file. Closing Firebird is recommended for a consistent full-database backup.", "Bu dosya Firebird üst verisidir. Tam ve tutarlı yedek için Firebird'ün kapatılması önerilir.") : T("Use this only if you do not want to use Microsoft SQL Server. Require SQL Server writes to stop for a full-database snapshot during the selected window.", "Yalnızca Microsoft SQL Server kullanılmıyorsa önerilir. Seçili aralıkta tam veritabanı anlık görüntüsü için SQL'e yazmayı durdurur.");
                            Label detail = new Label { Text = T("Consistent file mode uses VSS and automatically adds its active log folder. DalviDex reads the database shadow, so it does not create a second database or separate database files.", "Tutarlı dosya modu Gölge Kopyayı ve etkin log klasörünü ekler. DalviDex veritabanı gölgesinden okuduğu için ikinci veritabanı veya ayrı dosya oluşturmaz."), Location = new Point(20, 148), Size = new Size(515, 22), ForeColor = muted };
                            Label safeDetail = new Label { Text = safeHint + "\r\n" + T("A periodic low-load snapshot is not an uninterrupted log chain; point-in-time coverage between snapshots is not guaranteed.", "Düzenli düşük etkili anlık görüntü; kesintisiz log zinciri değildir, aralar arası tam anlık durum garanti edilmez."), Location = new Point(20, 178), Size = new Size(515, 34), ForeColor = System.Drawing.Color.FromArgb(140, 82, 0), Visible = false };
                            cold.Click += (s, ev) => { safeDetail.Visible = false; windowOption.Text = T("Permit log-aware mode only between", "Günlük farkı alma sırasında günlük-farkı modunu yalnızca şu aralıkta kullan:"); detail.Text = T("VSS is created before work in the window, stops SQL Server for the SQL full backup, writes the differential, then removes the snapshot.", "Gölge kopya pencere içinde başlatılır, SQL tam yedeği öncesi hizmet durdurulur, fark arşivi yazılır, sonra gölge silinir."); };
                            safe.Click += (s, ev) => { safeDetail.Visible = true; windowOption.Text = T("Permit normal file copy only between", "Normal dosya kopyasını yalnızca şu aralıkta yap:"); detail.Text = T("Selected files are copied when the database is not locked. An edge window during copying is rejected; use consistent mode for a guaranteed point-in-time archive.", "Kilit yoksa seçili dosyalar kopyalanır. Kopya sırasında aralık sınırı geçilirse iptal edilir; garanti anlık görüntü için tutarlı modu seçin."); };
                            Button ok = new Button { Text = T("Start scheduled backup", "Zamanlanan yedeği başlat"), Location = new Point(260, 138), Size = new Size(190, 28), DialogResult = DialogResult.OK };
                            Button no = new Button { Text = T("Cancel", "Vazgeç"), Location = new Point(463, 138), Size = new Size(77, 28), DialogResult = DialogResult.Cancel };
                            chooser.Controls.AddRange(new Control[] { info, cold, safe, detail, safeDetail, windowOption, windowText, ok, no });
                            chooser.AcceptButton = ok; chooser.CancelButton = no;
                            // Consistent mode is checked by default, but setting Checked in code
                            // does not fire the Click handlers, so the first-shown texts stay
                            // until the user clicks a choice.
                            cold.Checked = true;
                            if (chooser.ShowDialog(this) != DialogResult.OK) return;
                            bool logAware = cold.Checked;
                            // The time window is stored only when its box is ticked; otherwise it
                            // is an empty string.
                            string activeWindow = windowOption.Checked ? windowText.Text : "";
                            bool safeDatabaseMethod = safe.Checked;
                            // When normal copy is chosen without a window, the user must confirm;
                            // answering No cancels the save, and the default button is No.
                            if (!logAware && activeWindow.Length == 0 && MessageBox.Show(this, T("Without an active window, database files still need exclusive locks. Require backups to fit an outside window instead?", "Etkin aralık seçilmezse dosyalara yine özel kilit gerekir. Yedeğin aralık dışında bitmesini devam ettirmemi ister misiniz?"), Text, MessageBoxButtons.YesNo, MessageBoxIcon.Question, MessageBoxDefaultButton.Button2) == DialogResult.No) return;
                            // Normal file copy needs a second explicit Yes, because the database
                            // service may be stopped during the copy.
                            if (safeDatabaseMethod && MessageBox.Show(this, T("Use normal file copy for this schedule? A database service may stop, and writes during copy can make the archive inconsistent if consistency is not verified.", "Bu planda normal dosya kopyası kullanılsın mı? Veritabanı hizmeti kısa süre durabilir ve yazma yapılırsa kopya güvenilirliği doğrulanmadan etkilenebilir."), Text, MessageBoxButtons.YesNo, MessageBoxIcon.Question, MessageBoxDefaultButton.Button2) != DialogResult.Yes) return;
                            // The source is stored under the key for its engine: ".json" is
                            // Firebird, a SqlActiveBackup extension is SQL, and anything else
                            // reaching this line is MariaDB.
                            information[fileExtension == ".json" ? "FirebirdFilePath" : (SqlActiveBackup.Supports(fileExtension) ? "SqlFilePath" : "MariaDbFilePath")] = request.Source;
                            information["SqlLogAware"] = logAware ? "True" : "False";
                            information["SqlActiveWindow"] = activeWindow;
                        }
                    }
                    string candidate = request.Source;
                    if (IsOwnProgramPath(candidate)) { MessageBox.Show(this, T("DalviDex cannot schedule its own program files. Schedule only your data files or folders.", "DalviDex kendi uygulama dosyalarını zamanlayamaz. Yalnızca verilerinizi ya da klasörlerinizi seçin."), Text, MessageBoxButtons.OK, MessageBoxIcon.Warning); return; }
                    // When editing, the plan's own id is passed so the plan is not reported as a
                    // duplicate of itself.
                    if (IsAlreadyScheduled(candidate, this, id: editing ? id : null)) return;
                    {
                        // The size limit is looked up for the request root when there is one, and
                        // for the source otherwise.
                        string limitSource = request.Root ?? request.Source;
                        long limit = BackupFileLimits.MaximumBytesForSource(limitSource);
                        // With a finite limit the estimate may stop once it passes limit + 1
                        // bytes, which is enough to decide. An unlimited source uses the full
                        // estimate, since limit + 1 would overflow at long.MaxValue.
                        long estimate = limit == long.MaxValue ? BackupSizeEstimator.Estimate(limitSource, false) : BackupSizeEstimator.EstimateCapped(limitSource, limit + 1, false);
                        if (!BackupFileLimits.Allows(limitSource, estimate)) { MessageBox.Show(this, BackupFileLimits.ForSource(limitSource).Message, "DalviDex", MessageBoxButtons.OK, MessageBoxIcon.Warning); return; }
                    }
                    // The split flag is taken before the minimum below is applied, so it reflects
                    // whether the user asked for splitting at all.
                    bool splitArchive = planSplitBytes > 0;
                    // Non-smart plans remember their split size for the next new plan. Disk plans
                    // that split use parts of at least 1073741824 bytes, so a size such as
                    // 536870912 is raised to 1073741824.
                    if (!smart) { RememberSplitBytes(planSplitBytes); if (kind.SelectedIndex == 0 && planSplitBytes > 0) planSplitBytes = Math.Max(1024L*1024*1024, planSplitBytes); }
                    // Saving stops when the labelled destination check fails, when any of the
                    // three database path keys is missing and the plain destination check fails,
                    // or when the source path check fails.
                    if (!LocalBackupPath.Allows(folder.Text, T("backups", "yedekler")) ||
                        !information.TryGetValue("SqlFilePath", out object guardValue) && !LocalBackupPath.Allows(folder.Text) ||
                        !information.TryGetValue("MariaDbFilePath", out guardValue) && !LocalBackupPath.Allows(folder.Text) ||
                        !information.TryGetValue("FirebirdFilePath", out guardValue) && !LocalBackupPath.Allows(folder.Text) ||
                        !LocalBackupPath.Allows(request.Source)) return;
                    // A Google Drive target is picked only for smart plans that requested it, and
                    // only while the status label reads as connected; in every other case it is
                    // null.
                    string googleDestination = smart && information.TryGetValue("SmartGoogleDrive", out object googleValue) && googleValue.ToString() == "True"
                        && googleStatus.Text.StartsWith(T("Connected", "Bağlı"), StringComparison.OrdinalIgnoreCase)
                        ? googleControl.SelectedItem.ToString() : null;
                    plan.planSplitBytes = planSplitBytes;
                    // Preparation receives the final split size and the adjusted start time.
                    if (!plan.Prepare(name.Text, folder.Text, repeat.Text, plannedAt, idle.Checked)) return;
                    // The flag moves from 0 to 1 in a single atomic step, so two saves cannot run
                    // at once. Each error path below sets it back to 0 before returning.
                    if (System.Threading.Interlocked.CompareExchange(ref schedulingInProgress, 1, 0) != 0) {
                        MessageBox.Show(this, T("Another schedule operation is still running. Wait until the previous plan save or repair has completed.", "Başka bir zamanlama işlemi hâlâ sürüyor. Önce önceki plan kaydı veya onarım işlemi bitmelidir."), Text, MessageBoxButtons.OK, MessageBoxIcon.Information);
                        return;
                    }
                    // Edits write their Google Drive record to the plan's previous folder; new
                    // plans use the chosen folder.
                    string reportFolder = editing ? PlanValue(existing, "Folder") : folder.Text;
                    // A missing destination is created only when the folder cannot be reused,
                    // which happens for new plans or when an edited plan's old folder is gone.
                    if ((!editing || !Directory.Exists(reportFolder)) && !Directory.Exists(folder.Text)) {
                        // When SafeDestinationRoot returns null, the save stops without creating
                        // anything and the flag is released.
                        string creationRoot = SafeDestinationRoot(folder.Text);
                        if (creationRoot == null) { System.Threading.Interlocked.Exchange(ref schedulingInProgress, 0); return; }
                        try { Directory.CreateDirectory(folder.Text); }
                        catch {
                            System.Threading.Interlocked.Exchange(ref schedulingInProgress, 0);
                            MessageBox.Show(this, T("Selected destination cannot be created. Select an existing folder on a fixed or removable local disk.", "Seçilen hedef oluşturulamadı. Sabit veya çıkarılabilir yerel diskte var olan bir klasör seçin."), Text, MessageBoxButtons.OK, MessageBoxIcon.Warning);
                            return;
                        }
                        WindowsSafeLocation.Secure(folder.Text);
                    }
                    // Registration, the Google Drive record, the custom source set and the
                    // completion step all run inside the delegate. An exception thrown by this
                    // call releases the flag and is shown as a message.
                    try { prepareTask.RunOnNewTask(delegate { TaskRegistrar.Register(plan, name.Text, kind.SelectedIndex == 0 ? "" : request.Source, folder.Text, codes[repeat.SelectedIndex], plannedAt, (int)keep.Value, idle.Checked, cloud, googleDestination, dedup.Checked, splitArchive, editing ? id : null); RunOnForeground(delegate { GooglePlanStore.SaveForArchive(reportFolder, googleDestination); }); SaveCustomSetLocked(name.Text, selectedPaths, kind.SelectedIndex == 1, information); smartPresetPaths = null; CompleteScheduleSaveLocked(kind.SelectedIndex == 1, planSplitBytes); }); }
                    catch (Exception ex) { System.Threading.Interlocked.Exchange(ref schedulingInProgress, 0); MessageBox.Show(this, ex.Message, "DalviDex"); return; }
                    information.Remove("GoogleDriveCopyFolder");
                    // The chosen Google destination is also written to a text file in the program
                    // data directory, but only when the default backup directory exists.
                    if (googleDestination != null) { information["GoogleDriveCopy"] = "True"; if (Directory.Exists(BackupDirectory())) File.WriteAllText(Path.Combine(ProgramDataDirectory(), "latest-google-destination.txt"), googleDestination); }
                    // A saved plan whose protection changed takes a separate completion path that
                    // receives the collected information; when that path reports failure the
                    // dialog stays open.
                    if (editing && replacementProtection != null)
                    {
                        if (!CompleteEditDeferred(plan, name.Text, kind.SelectedIndex == 0 ? "" : request.Source, folder.Text, codes[repeat.SelectedIndex], plannedAt, (int)keep.Value, idle.Checked, cloud, dedup.Checked, splitArchive, id, information))
                            return;
                        RefreshTasks();
                        dialog.DialogResult = DialogResult.OK;
                        dialog.Close();
                        return;
                    }
                    dialog.DialogResult = DialogResult.OK;
                    dialog.Close();
                };
                if (smart && !editing) {
                    // A new smart plan defaults to a daily, idle-only run at 20:00 today, or at
                    // 20:00 tomorrow if that time has passed. For example, at 21:15 the start
                    // becomes tomorrow at 20:00.
                    name.Text = "User-" + DateTime.Now.ToString("yyyyMMdd-HHmmss"); date.Value = DateTime.Today.AddHours(20) > DateTime.Now ? DateTime.Today.AddHours(20) : DateTime.Today.AddDays(1).AddHours(20); repeat.SelectedIndex = 0; idle.Checked = true;
                }
                // Smart plans keep their whole chain, so retention cannot be changed and
                // deduplication is switched off and hidden.
                if (smart) { keep.Enabled = false; dedup.Checked = false; dedup.Visible = false; }
                if (smart) note.Text = T("First full backup, then new/changed files per folder. Keep all chain archives together. Choose a start day/time; weekly repeats on that weekday. Idle-only waits for 10 idle minutes.", "Her klasör önce tam, sonra yeni/değişen dosyalarla yedeklenir. Zincir arşivlerini birlikte tutun. Başlangıç gün/saatini seçin; haftalık aynı gün tekrarlar. Boştayken seçeneği 10 dakika boşta kalmayı bekler.");
                DialogDesign.Show(dialog, this);
            }
        }

        /// <summary>
        /// Runs a script in a hidden PowerShell process and returns its trimmed standard output.
        /// -EncodedCommand expects Base64 of UTF-16LE text, which is what Encoding.Unicode
        /// produces. Prefixing the Stop preference turns script errors into failures that end the
        /// process with a nonzero exit code.
        /// </summary>
        private string RunPowerShell(string script)
        {
            string encoded = Convert.ToBase64String(Encoding.Unicode.GetBytes("$ErrorActionPreference='Stop';" + script));
            var info = new ProcessStartInfo("powershell.exe", "-NoProfile -NonInteractive -ExecutionPolicy Bypass -EncodedCommand " + encoded) {
                UseShellExecute = false, CreateNoWindow = true, RedirectStandardOutput = true, RedirectStandardError = true,
                StandardOutputEncoding = Encoding.UTF8, StandardErrorEncoding = Encoding.UTF8
            };
            using (var process = Process.Start(info))
            {
                // Both streams are read asynchronously before waiting for exit. A process blocked
                // on a full output or error pipe would otherwise never exit.
                var output = process.StandardOutput.ReadToEndAsync();
                var error = process.StandardError.ReadToEndAsync();
                process.WaitForExit();
                string result = output.Result;
                string failure = error.Result;
                // A nonzero exit throws with the trimmed error text, or with a generic
                // disk-operation message when the error stream was empty.
                if (process.ExitCode != 0) throw new Exception(string.IsNullOrWhiteSpace(failure) ? T("The Windows disk operation failed.", "Windows disk işlemi başarısız oldu.") : failure.Trim());
                return result.Trim();
            }
        }

        /// <summary>
        /// Returns one line in the form PartitionStyle|partition count|unreadable
        /// volumes|IsBoot|IsSystem. A volume counts as unreadable when it has no file system name
        /// or its file system is RAW.
        /// </summary>
        private string InspectDiskForWindows(int disk)
        {
            return RunPowerShell("$d=Get-Disk -Number " + disk + ";$p=@(Get-Partition -DiskNumber " + disk + " -ErrorAction SilentlyContinue);$raw=0;" +
                "foreach($x in $p){$v=$x|Get-Volume -ErrorAction SilentlyContinue;if($v -and ([string]::IsNullOrWhiteSpace($v.FileSystem)-or $v.FileSystem-eq'RAW')){$raw++}};" +
                "'{0}|{1}|{2}|{3}|{4}'-f $d.PartitionStyle,$p.Count,$raw,$d.IsBoot,$d.IsSystem");
        }

        /// <summary>
        /// Reads the selected disk's layout and picks one of three outcomes. A disk with no
        /// structure can be initialized and formatted after confirmation, a disk with unreadable
        /// volumes only gets a warning, and any other disk has drive letters assigned to its
        /// readable volumes.
        /// </summary>
        private void PrepareSelectedDisk(object sender, EventArgs e)
        {
            if (disks.SelectedItems.Count == 0) { MessageBox.Show(this, T("Select the disk to prepare for Windows.", "Windows için hazırlanacak diski seçin."), T("Prepare disk", "Diski hazırla"), MessageBoxButtons.OK, MessageBoxIcon.Asterisk); return; }
            ListViewItem item = disks.SelectedItems[0];
            // The list item's Tag holds the disk number as text; a non-numeric tag makes int.Parse
            // throw.
            int disk = int.Parse(item.Tag.ToString());
            // Compares the fifth column with a Turkish caption, so the check depends on the
            // language that list was filled in.
            if (item.SubItems[4].Text == "Sistem diski") { MessageBox.Show(this, T("The running Windows system disk cannot be changed by this tool.", "Çalışan Windows sistem diski bu araçla değiştirilemez."), T("Prepare disk", "Diski hazırla"), MessageBoxButtons.OK, MessageBoxIcon.Warning); return; }
            SetState(T("Disk " + disk + " partition layout is being inspected…", "Disk " + disk + " bölüm düzeni inceleniyor…"), 5);
            // The PowerShell call runs on the UI thread before any confirmation, so Windows
            // reports the current state.
            string[] status = InspectDiskForWindows(disk).Split('|');
            if (status.Length < 5) throw new Exception(T("The disk state could not be read from Windows.", "Disk durumu Windows'tan okunamadı."));
            // The boot and system flags from Windows are checked again here, so a system disk is
            // refused even when the list caption did not show it.
            if (string.Equals(status[3], "True", StringComparison.OrdinalIgnoreCase) || string.Equals(status[4], "True", StringComparison.OrdinalIgnoreCase)) throw new Exception(T("The running Windows disk cannot be changed.", "Çalışan Windows diski değiştirilemez."));
            int partitions, rawPartitions;
            if (!int.TryParse(status[1], out partitions) || !int.TryParse(status[2], out rawPartitions)) throw new Exception(T("Partition information could not be read.", "Bölüm bilgisi okunamadı."));
            // A disk with partition style RAW, or with no partitions at all, counts as having no
            // usable structure.
            bool noUsableStructure = string.Equals(status[0], "RAW", StringComparison.OrdinalIgnoreCase) || partitions == 0;
            if (noUsableStructure)
            {
                string details = item.SubItems[1].Text + " · " + item.SubItems[3].Text;
                if (MessageBox.Show(this, T("This disk does not contain a Windows-ready volume:\n\n", "Diskte Windows için hazır bir bölüm yok:\n\n") + details + T("\n\nDalviDex will initialize the disk as GPT, quick-format one NTFS volume, and assign a drive letter. Existing data will be erased.\n\nDo you want to continue?", "\n\nDalviDex diski GPT olarak hazırlayıp bir NTFS bölümü hızlı biçimlendirir ve sürücü harfi atar. Mevcut veriler silinir.\n\nDevam etmek istiyor musunuz?"), T("Make available in Windows", "Windows'ta görünür yap"), MessageBoxButtons.YesNo, MessageBoxIcon.Warning, MessageBoxDefaultButton.Button2) != System.Windows.Forms.DialogResult.Yes) { SetState(UiLanguage.Text("Ready"), 0); return; }
                // The script brings the disk online and clears read-only, then initializes it as
                // GPT only if it is still RAW. It then creates one partition at maximum size with
                // a drive letter, quick-formats it as NTFS labelled DalviDex, and prints DRIVE=
                // followed by the letter.
                string prepareScript = "$d=Get-Disk -Number "+disk+";if($d.IsOffline){Set-Disk -Number "+disk+" -IsOffline $false};if($d.IsReadOnly){Set-Disk -Number "+disk+" -IsReadOnly $false};$d=Get-Disk -Number "+disk+";if($d.PartitionStyle-eq'RAW'){Initialize-Disk -Number "+disk+" -PartitionStyle GPT};$p=New-Partition -DiskNumber "+disk+" -UseMaximumSize -AssignDriveLetter;$v=$p|Format-Volume -FileSystem NTFS -NewFileSystemLabel 'DalviDex' -Force -Confirm:$false;Update-HostStorageCache; 'DRIVE='+$p.DriveLetter";
                RunStorageTask(prepareScript, T("Disk is ready", "Disk hazır"));
            }
            else if (rawPartitions > 0) MessageBox.Show(this, T("The disk contains a RAW or unreadable volume. Do not format it if data recovery may be required.", "Diskte RAW veya okunamayan bir bölüm var. Veri kurtarma gerekiyorsa biçimlendirmeyin."), T("RAW volume found", "RAW bölüm bulundu"), MessageBoxButtons.OK, MessageBoxIcon.Warning);
            else
            {
                // Assigns letters only to Basic or IFS partitions that lack one and hold a
                // readable, non-RAW file system. It prints DRIVE= with the new letters joined by
                // commas, or NOCHANGE when none were assigned.
                string assignLettersScript = "$d=Get-Disk -Number "+disk+";if($d.IsOffline){Set-Disk -Number "+disk+" -IsOffline $false};if($d.IsReadOnly){Set-Disk -Number "+disk+" -IsReadOnly $false};$letters=@();Get-Partition -DiskNumber "+disk+"|Where-Object{!$_.DriveLetter-and($_.Type-eq'Basic'-or$_.Type-eq'IFS')}|ForEach-Object{$v=$_|Get-Volume -ErrorAction SilentlyContinue;if($v-and$v.FileSystem-and$v.FileSystem-ne'RAW'){Add-PartitionAccessPath -DiskNumber "+disk+" -PartitionNumber $_.PartitionNumber -AssignDriveLetter;$letters+=(Get-Partition -DiskNumber "+disk+" -PartitionNumber $_.PartitionNumber).DriveLetter}};Update-HostStorageCache;if($letters.Count){'DRIVE='+($letters-join',')}else{'NOCHANGE'}";
                RunStorageTask(assignLettersScript, T("Disk denetlendi", "Disk denetlendi"));
            }
        }

        /// <summary>
        /// Runs a storage script on a BackgroundWorker so the form stays responsive, then reports
        /// the result with the given title. The UI stays busy until the worker completes, whether
        /// it succeeds or fails.
        /// </summary>
        private void RunStorageTask(string script, string title)
        {
            SetBusy(true);
            SetState(T("Preparing the Windows disk layout…", "Windows disk düzeni hazırlanıyor…"), 15);
            var worker = new System.ComponentModel.BackgroundWorker();
            worker.DoWork += delegate {
                string output = RunPowerShell(script);
                string drive = "";
                // Only the first DRIVE= line is used, and only its first letter.
                foreach (string raw in output.Split(new[] { '\r', '\n' }, StringSplitOptions.RemoveEmptyEntries))
                {
                    string line = raw.Trim();
                    if (!line.StartsWith("DRIVE=", StringComparison.OrdinalIgnoreCase)) continue;
                    line = line.Substring(6);
                    // The script prints bare letters; the root gets its colon and backslash here.
                    drive = line.Split(',')[0] + @":\";
                    break;
                }
                // The new root is passed to WindowsSafeLocation.Secure, and the secure backup path
                // becomes a folder under it: E:\ gives E:\DalviDex-Secure\. NOCHANGE output leaves
                // both untouched.
                if (drive.Length > 0) { WindowsSafeLocation.Secure(drive); BackupRoot.SecurePath = drive + (drive.EndsWith(@"\") ? "" : @"\") + "DalviDex-Secure\\"; }
            };
            worker.RunWorkerCompleted += delegate(object s, System.ComponentModel.RunWorkerCompletedEventArgs ev) {
                SetBusy(false); RefreshDisks(null, null);
                // Errors from DoWork arrive here. A wrapped error shows its inner message, and on
                // failure the success state is not set.
                if (ev.Error != null) { MessageBox.Show(this, ev.Error.InnerException != null ? ev.Error.InnerException.Message : ev.Error.Message, title); return; }
                SetState(title, 0);
                MessageBox.Show(this, title + ". " + T("It is ready in Windows and backup planning.", "Windows ve yedek planlamasında görünür."), title);
            };
            worker.RunWorkerAsync();
        }

        /// <summary>
        /// The owner argument is ignored; the restriction message is shown through the
        /// parameterless overload.
        /// </summary>
        private void ShowLicenseRestrictionFor(System.Windows.Forms.Form owner) {
            ShowLicenseRestriction();
        }

        /// <summary>
        /// On close, mounted archives are released first. Then a running peer process is killed and
        /// waited on, so it does not outlive the form.
        /// </summary>
        private void MainFormClosed(object sender, System.Windows.Forms.FormClosedEventArgs e)
        {
            CloseMountedArchives();
            if (privatePeer != null && !privatePeer.HasExited)
            {
                privatePeer.Kill();
                privatePeer.WaitForExit();
            }
        }

        private void MainFormLoaded(object sender, EventArgs e)
        {
            RefreshDisks(null, null);
            EnsureRansomwareAllowedApplications();
            UpdateGate.CheckAtStartup(this);
            // A startup archive that still exists is queued for opening. Otherwise a tray-only
            // start hides the window and removes it from the taskbar.
            if (!string.IsNullOrWhiteSpace(startupArchive) && File.Exists(startupArchive)) QueueAssociatedArchive(startupArchive);
            else if (trayOnly) { Hide(); ShowInTaskbar = false; Opacity = 1; }
        }

        /// <summary>
        /// Closing is refused while an operation is running. An exit the user allowed is cancelled,
        /// and the tray icon shown again, if mounted archives cannot be closed. A user close
        /// without permission hides the form to the tray instead of exiting.
        /// </summary>
        private void MainFormClosing(object sender, FormClosingEventArgs e) {
            if (busy) { e.Cancel = true; MessageBox.Show(this, UiLanguage.Text("An operation is running. Wait for it to finish.")); }
            else if (allowExit && e.CloseReason == CloseReason.UserClosing && !CloseMountedArchives()) { e.Cancel = true; allowExit = false; tray.Visible = true; }
            else if (!allowExit && e.CloseReason == CloseReason.UserClosing) { e.Cancel = true; Hide(); ShowInTaskbar = false; }
        }
        /// <summary>
        /// Pairs a disk number with its display text. ToString returns the label, so list controls
        /// show the label.
        /// </summary>
        private sealed class DiskChoice
        {
            public readonly string Number;
            public readonly string Label;

            public DiskChoice(string number, string label)
            {
                Number = number;
                Label = label;
            }

            public override string ToString()
            {
                return Label;
            }
        }
        /// <summary>
        /// Tracks one mounted archive: its helper process, the writer for that process's input, the
        /// assigned drive, the archive path, whether it is writable, and a pending acknowledgment
        /// text.
        /// </summary>
        private sealed class MountedArchive
        {
            public Process Process;
            public StreamWriter Input;
            public string Drive;
            public string Archive;
            public bool Writable;
            public System.Threading.Tasks.Task<string> Acknowledgment;

            public override string ToString()
            {
                // Displays as the drive followed by the archive's file name, so X: with
                // C:\b\data.zip shows as "X:  data.zip".
                return Drive + "  " + Path.GetFileName(Archive);
            }
        }

        /// <summary>
        /// A case-insensitive set of the SQL Server data and log file extensions, so .MDF and .mdf
        /// both match.
        /// </summary>
        private static readonly HashSet<string> DatabaseExtensions = new HashSet<string>(new[] { ".mdf", ".ndf", ".ldf" }, StringComparer.OrdinalIgnoreCase);

        private sealed partial class ScheduleDiskChoice
        {
            /// <summary>
            /// Number feeds the physical-disk request, UniqueId matches a saved plan to a connected
            /// disk, and Label is the text shown in the Source list. A disconnected placeholder has
            /// an empty Number.
            /// </summary>
            public readonly string Number;
            public readonly string UniqueId;
            public readonly string Label;
        }
    }
}
