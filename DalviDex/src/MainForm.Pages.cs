/*
 * Builds the pages of the main window by appending cards, notes, disk tables and log toggles, in
 * order, to the shared body container through Block, so the order of calls in each Build method is
 * the order on screen. Every action button sends its click through SafeUiAction, which does
 * nothing while busy, asks LicenseGate about paid-only handlers and passes any exception to
 * Diagnostics. Operations such as file backup, network send and peer pairing collect choices
 * through dialogs and then give a command line to Run, with callbacks for success and failure.
 * SaveHistory appends finished operations to history.tsv in the data folder, and RenderHistory
 * reads them back, newest first, behind a log toggle.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.IO;
using System.Linq;
using System.Windows.Forms;

namespace DalviDex
{
    sealed partial class MainForm : Form
    {
        /// <summary>
        /// Reads every plan file in the machine-wide Plans folder and counts as Smart Backup any
        /// whose text matches "SourceType": "smart-user" by regex rather than by parsing JSON. A
        /// plan turns the state active when it lacks "Paused": true. Example: two smart-user plans,
        /// one paused, give exists, count 2 and enabled, so the title reads active and the text
        /// says "2 plan(s)". The count includes paused plans.
        /// </summary>
        void BuildSmartBackupStatus()
        {
            bool exists = false;
            bool enabled = false;
            int count = 0;
            // A failure on any file ends the scan but keeps the flags gathered so far, so the card
            // shows a partial result instead of an error.
            try
            {
                // CommonApplicationData is shared by all users, so plans created by any account
                // are counted.
                string plans = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "DalviDex", "Plans");
                if (Directory.Exists(plans))
                    foreach (string file in Directory.GetFiles(plans, "*.json"))
                    {
                        string text = File.ReadAllText(file);
                        if (!System.Text.RegularExpressions.Regex.IsMatch(text, "\\\"SourceType\\\"\\s*:\\s*\\\"smart-user\\\"", System.Text.RegularExpressions.RegexOptions.IgnoreCase)) continue;
                        exists = true;
                        count++;
                        if (!System.Text.RegularExpressions.Regex.IsMatch(text, "\\\"Paused\\\"\\s*:\\s*true", System.Text.RegularExpressions.RegexOptions.IgnoreCase)) enabled = true;
                    }
            }
            catch { }
            // Active takes priority over paused, and paused over not set up, so a single unpaused
            // plan is enough to show active.
            string title = enabled ? T("SMART BACKUP IS ACTIVE", "AKILLI YEDEK ETKİN") : exists ? T("SMART BACKUP IS PAUSED", "AKILLI YEDEK DURAKLATILDI") : T("SMART BACKUP IS NOT SET UP", "AKILLI YEDEK HENÜZ ETKİN DEĞİL");
            string status = enabled ? T(count + " plan(s) protect your personal folders. New and changed files are added on schedule.", count + " plan kişisel klasörlerinizi koruyor. Yeni ve değişen dosyalar zamanı geldiğinde eklenir.") : exists ? T("Your plan exists but is paused. Open backup plans to resume it.", "Planınız var ancak duraklatılmış. Devam ettirmek için yedekleme planlarını açın.") : T("Protect Desktop, Documents, Pictures and the other folders you choose with one daily plan.", "Masaüstü, Belgeler, Resimler ve seçeceğiniz diğer klasörleri tek bir günlük planla koruyun.");
            // Once a plan exists, the button opens the Automatic Backup page instead of creating
            // another plan. The final argument draws the green check badge only when a plan is
            // active.
            ActionCard(title, status, exists || enabled ? T("Manage Smart Backup", "Akıllı Yedeği yönet") : T("Set up Smart Backup", "Akıllı Yedeği kur"), exists || enabled ? new EventHandler((sender, e) => ShowPage("Automatic Backup")) : new EventHandler(CreateSmartUserBackup), null, null, enabled);
        }
        /// <summary>
        /// The disk table is placed before the disk-image card because that card's text tells the
        /// user to pick the target above. The history toggle comes last and shows only entries
        /// whose operation contains "restore".
        /// </summary>
        void BuildRestore()
        {
            Header(T("Restore", "Geri yükleme"), T("Recover one vault, an entire data disk, or a Windows installation from the recovery environment.", "Dosya kasasını, veri diskini veya Windows kurulumunu geri yükleyin."));
            ActionCard("Restore files and folders", "Decrypt a .dkf vault into a new empty folder.", "Open file vault", new EventHandler(RestoreFolder));
            DiskTable();
            // The second button opens the separate recovery environment, which the note below
            // requires for the system disk.
            ActionCard("Restore a disk image", "Select the target above. DalviDex verifies the archive before replacing the target disk.", "Restore selected disk", new EventHandler(Restore), "Recovery environment", new EventHandler(LaunchRecovery));
            Note("System disk recovery", "Restore a Windows system archive after booting into DalviDex Recovery. The desktop application will not overwrite the Windows disk it is currently running from.", Color.FromArgb(251, 235, 200), Color.FromArgb(185, 122, 0));
            History("restore");
        }
        /// <summary>
        /// Sections appear in call order: the shared disk table first, so the health, transfer and
        /// erase cards act on the disk selected there, and the warning note last.
        /// </summary>
        void BuildDisks()
        {
            Header(T("Disks", "Diskler"), T("Clone identical layouts or migrate NTFS data onto a smaller target.", "Diskleri klonlayın veya NTFS verilerini daha küçük hedefe taşıyın."));
            DiskTable();
            ActionCard(T("Disk health and maintenance", "Disk sağlığı ve bakım"), T("Read temperature, power-on hours and reported wear. File-system checks are available separately.", "Sıcaklık, toplam çalışma saati ve bildirilen aşınmayı görüntüleyin. Dosya sistemi denetimi ayrı olarak başlatılır."), T("View selected disk health", "Seçili diskin sağlığını gör"), new EventHandler(ShowDiskHealth));
            ActionCard("Disk transfer", "Exact clone copies the disk layout. Smart Migration keeps the source read-only and creates right-sized NTFS volumes on the target.", "Clone disk", new EventHandler(CloneDisk), "Smart Migration", new EventHandler(SmartMigration));
            Note(T("About Smart Migration", "Akıllı taşıma hakkında"), T("Supported NTFS data disks can move to a smaller disk if files and required metadata fit. The source is unchanged. All target data is erased. Windows system-disk migration is not supported.", "Desteklenen NTFS veri diskleri, dosyalar ve gerekli bilgiler sığıyorsa daha küçük diske taşınabilir. Kaynak değiştirilmez. Hedefteki tüm veriler silinir. Windows sistem diski taşıması desteklenmez."), Color.FromArgb(214, 238, 240), accent);
            ActionCard(T("Clean deleted-file traces", "Silinen dosyaların izlerini temizle"), T("Overwrite unused NTFS space on a verified HDD while keeping existing files. SSD and unknown types are blocked.", "Mevcut dosyaları koruyarak doğrulanmış HDD'nin boş NTFS alanına yazın. SSD ve türü bilinmeyen disklerde çalışmaz."), T("Clean unused HDD space", "HDD boş alanını temizle"), new EventHandler(CleanDeletedTraces));
            ActionCard("Secure erase", "HDD overwrite is available here. SSD hardware sanitize only runs when DalviDex can verify controller support.", "Securely erase selected disk", new EventHandler(WipeDisk));
            Note("Target disk warning", "Clone, migration, restore and secure erase permanently replace the selected target. DalviDex asks for confirmation immediately before starting.", Color.FromArgb(250, 218, 214), Color.FromArgb(201, 54, 43));
        }
        /// <summary>
        /// Each card gives an immediate backup handler and a schedule handler. The last card only
        /// switches to the Automatic Backup page, where the plans are managed.
        /// </summary>
        void BuildCloud()
        {
            Header(T("Cloud sources", "Bulut kaynakları"), T("Back up fully downloaded cloud folders. Account login is managed by your cloud provider's desktop application.", "Bilgisayarınıza indirilmiş bulut klasörlerini yedekleyin. Hesap bağlantısı sağlayıcının masaüstü uygulamasından yapılır."));
            SplitOptionsCard();
            GoogleDriveCard();
            ActionCard("Google Drive", T("Select your synchronized Drive folder. Online-only files must be downloaded first.", "Eşitlenen Drive klasörünüzü seçin. Yalnızca çevrimiçi dosyalar önce bilgisayara indirilmelidir."), T("Back up now", "Şimdi yedekle"), new EventHandler(BackupGoogleDrive), T("Scheduled backup", "Planlı yedekleme"), new EventHandler(ScheduleGoogleDrive));
            ActionCard(T("iCloud Drive and Photos", "iCloud Drive ve Fotoğraflar"), T("Select a fully downloaded iCloud folder and choose when changes are backed up.", "Bilgisayara indirilmiş iCloud klasörünü seçin; yeni ve değişen dosyaların yedekleneceği zamanı belirleyin."), T("Back up now", "Şimdi yedekle"), new EventHandler(BackupICloudPhotos), T("Scheduled backup", "Planlı yedekleme"), new EventHandler(ScheduleICloudPhotos));
            // The exported photo archive is an ordinary folder, so its immediate backup reuses the
            // general BackupFolder handler. Only scheduling has its own handler.
            ActionCard(T("Downloaded Google Photos archive", "İndirilmiş Google Fotoğraflar arşivi"), T("Download your Google Takeout export, extract it, then select its Photos folder. This does not connect directly to Google Photos.", "Google Takeout arşivinizi indirin, çıkarın ve Fotoğraflar klasörünü seçin. Bu seçenek Google Fotoğraflar hesabına doğrudan bağlanmaz."), T("Select export folder", "Dışa aktarma klasörünü seç"), new EventHandler(BackupFolder), T("Scheduled backup", "Planlı yedekleme"), new EventHandler(ScheduleGooglePhotos));
            Note(T("How backups work", "Yedekleme nasıl çalışır?"), T("Back up newly added files: the first run stores all files; later runs save new and changed files. The original and change archives are kept together. Manage dates, results, editing and pause from Automatic Backup.", "Yeni eklenenleri yedekle: ilk çalışmada tüm dosyalar, sonrakilerde yeni ve değişen dosyalar alınır. İlk yedek ve değişiklik arşivleri birlikte korunur. Tarihleri, sonuçları, düzenleme ve duraklatmayı Otomatik Yedekleme bölümünden yönetin."), Color.FromArgb(214, 238, 240), accent);
            ActionCard(T("Your cloud plans", "Bulut yedekleme planlarınız"), T("See the source, next schedule and last result in the plan list.", "Kaynak, çalışma zamanı ve son sonucu plan listesinden takip edin."), T("Manage plans", "Planları yönet"), new EventHandler((sender, e) => ShowPage("Automatic Backup")));
        }
        /// <summary>
        /// The status is read once while the page is built. The refresh button is how a changed
        /// setting reaches the badge.
        /// </summary>
        void BuildRansomware()
        {
            Header(T("Ransomware protection", "Fidye yazılımı koruması"), T("Use Windows Controlled Folder Access and keep recovery points verifiable.", "Windows Denetimli Klasör Erişimini kullanın ve kurtarma noktalarını doğrulanabilir tutun."));
            string protection = RansomwareProtectionStatus();
            var status = Card(132);
            // The Fill label is added before the Top badge, so the badge takes the top strip and
            // the label fills the rest. Metric, Note and ActionCard follow the same order.
            status.Controls.Add(new Label { Text = T("DalviDex allows its backup engine through Controlled Folder Access. Windows protection remains enabled during backup.", "DalviDex yedekleme motoruna Denetimli Klasör Erişimi izni verir. Windows koruması yedekleme sırasında açık kalır."), Dock = DockStyle.Fill, Padding = new Padding(0, 12, 0, 0), ForeColor = muted });
            // The badge is green only for the localized "ON" strings in either language. Any other
            // value returned by RansomwareProtectionStatus gets the amber colours.
            status.Controls.Add(Badge(T("CONTROLLED FOLDER ACCESS: ", "DENETİMLİ KLASÖR ERİŞİMİ: ") + protection, protection == "ON" || protection == "AÇIK" ? Color.FromArgb(215, 240, 227) : Color.FromArgb(251, 235, 200), protection == "ON" || protection == "AÇIK" ? Color.FromArgb(46, 139, 87) : Color.FromArgb(185, 122, 0), DockStyle.Top));
            Block(status);
            ActionCard(T("Protection controls", "Koruma denetimleri"), T("Enable or disable Microsoft Defender Controlled Folder Access. DalviDex asks for confirmation before changing it manually.", "Microsoft Defender Denetimli Klasör Erişimini açın veya kapatın. DalviDex elle değişiklikten önce onay ister."), T("Enable protection", "Korumayı etkinleştir"), new EventHandler(EnableRansomwareProtection), T("Disable protection", "Korumayı kapat"), new EventHandler(DisableRansomwareProtection));
            ActionCard(T("Windows Security", "Windows Güvenliği"), T("Open Windows Security or refresh the protection status shown above.", "Windows Güvenliği'ni açın veya yukarıdaki koruma durumunu yenileyin."), T("Open Windows Security", "Windows Güvenliği'ni aç"), new EventHandler(OpenWindowsSecurity), T("Refresh status", "Durumu yenile"), new EventHandler(RefreshRansomwareProtection));
            ActionCard(T("Check existing recovery points", "Mevcut kurtarma noktalarını denetle"), T("Read and authenticate every encrypted block in a disk archive.", "Disk arşivindeki tüm şifreli blokları okuyup doğrulayın."), T("Verify archive", "Arşivi doğrula"), new EventHandler(Verify));
            Note(T("Layered recovery", "Katmanlı kurtarma"), T("Controlled Folder Access blocks untrusted changes. Keep one backup disconnected or in retention-protected storage as a separate recovery layer.", "Denetimli Klasör Erişimi güvenilmeyen değişiklikleri engeller. Ayrı bir kurtarma katmanı için bir yedeği bağlantısız veya saklama korumalı depolamada tutun."), Color.FromArgb(215, 240, 227), Color.FromArgb(46, 139, 87));
        }
        /// <summary>
        /// The cards are fixed. Only the activity log at the bottom is added and removed on demand
        /// through the toggle.
        /// </summary>
        void BuildTools()
        {
            Header(T("Tools", "Araçlar"), T("Manage verification, remote copies, licensing, recovery and signed application updates.", "Doğrulama, uzak kopyalar, lisans, kurtarma ve güncellemeleri yönetin."));
            ActionCard(T("Clean this computer", "Bilgisayarı temizle"), T("Review old temporary files and large applications before removing anything.", "Silmeden önce eski geçici dosyaları ve büyük uygulamaları inceleyin."), T("Scan storage", "Alanı tara"), new EventHandler(ShowPcCleanup));
            ActionCard(T("Restart protection", "Yeniden başlatma koruması"), T("Return to a clean Windows state after restart with UWF on supported Enterprise, Education and IoT editions. Home and Pro are unsupported.", "Desteklenen Enterprise, Education ve IoT sürümlerinde UWF ile yeniden başlatınca temiz Windows durumuna dönün. Home ve Pro desteklenmez."), T("Manage restart protection", "Yeniden başlatma korumasını yönet"), new EventHandler(ShowRebootProtection));
            ActionCard("Remote encrypted copies", "Upload an already encrypted archive to your own server or Cloudflare R2.", "Upload to FTPS", new EventHandler(UploadFtps), "Upload to R2", new EventHandler(UploadS3));
            ActionCard("Archive verification", "Read the complete encrypted image and validate authentication tags.", "Verify disk archive", new EventHandler(Verify));
            ActionCard("License and recovery", "Review product activation or open the separate recovery application.", "License", new EventHandler((sender, e) => LicenseGate.ShowActivation(this)), "Recovery", new EventHandler(LaunchRecovery));
            ActionCard(T("Language", "Dil"), T("Choose the display language. More languages can be added through the same localization system.", "Görüntüleme dilini seçin. Aynı altyapıya ileride başka diller eklenebilir."), T("Choose language", "Dil seç"), new EventHandler(ChangeLanguage));
            ActionCard("Application updates", "Check the signed DalviDex release channel for a newer version.", "Check for updates", new EventHandler((sender, e) => UpdateGate.Check(this)));
            ActionCard("Diagnostics and privacy", "Review local reports and optionally enable automatic safe diagnostics. File contents, paths and passwords are excluded.", "Review error reports", new EventHandler((sender, e) => Diagnostics.ShowCenter(this)));
            // The activity log is a single shared control. Each time the toggle is checked it is
            // moved into a new card, and adding it to that card takes it out of any earlier
            // parent.
            AddLogToggle(() =>
            {
                var card = Card(220);
                card.Padding = new Padding(12);
                activity.Dock = DockStyle.Fill;
                card.Controls.Add(activity);
                Block(card);
            });
        }
        /// <summary>
        /// Every card starts as a SafeCard with only its height set. Callers add padding, colour
        /// and children.
        /// </summary>
        SafeCard Card(int height) { return new SafeCard { Height = height }; }
        /// <summary>
        /// Three labels stacked by docking. The caption is added last, so it sits above the large
        /// value, and the description fills what is left of the 150-pixel card.
        /// </summary>
        Control Metric(string label, string value, string description)
        { var c = Card(150); c.Margin = new Padding(0, 0, 10, 0); c.Controls.Add(new Label { Text = description, Dock = DockStyle.Fill, ForeColor = muted, Padding = new Padding(0, 7, 0, 0) }); c.Controls.Add(new Label { Text = value, Dock = DockStyle.Top, Height = 38, Font = new Font("Segoe UI", 20F, FontStyle.Bold), ForeColor = ink }); c.Controls.Add(new Label { Text = label, Dock = DockStyle.Top, Height = 23, Font = new Font("Segoe UI", 8F, FontStyle.Bold), ForeColor = accent }); return c; }
        /// <summary>
        /// AutoSize is turned off so the fixed 28-pixel height holds and the text stays centred
        /// across the docked width.
        /// </summary>
        Label Badge(string text, Color background, Color foreground, DockStyle dock) { return new Label { Text = text, Dock = dock, AutoSize = false, Height = 28, TextAlign = ContentAlignment.MiddleCenter, BackColor = background, ForeColor = foreground, Font = new Font("Segoe UI", 8F, FontStyle.Bold) }; }
        /// <summary>
        /// Adds a checkbox row to the page. Checking it calls populate and records every control
        /// that call appended to body. Unchecking removes exactly those controls and repaints the
        /// space they used, so the same toggle can be switched any number of times.
        /// </summary>
        void AddLogToggle(Action populate)
        {
            var panel = new Panel { Height = 38 };
            var toggle = new CheckBox { AutoSize = true, Text = T("Show operation logs", "İşlem kayıtlarını göster"), ForeColor = muted, Location = new Point(4, 8) };
            panel.Controls.Add(toggle);
            Block(panel);
            var added = new List<Control>();
            toggle.CheckedChanged += delegate
            {
                // Leftovers from an earlier check are removed first, so repeated checks never
                // stack duplicate cards.
                if (toggle.Checked)
                {
                    // What populate adds to the page body is kept in the list, so a later switch
                    // off removes it again.
                    foreach (Control control in added) body.Controls.Remove(control);
                    added.Clear();
                    // Recording by index assumes populate only appends to the end of body, as
                    // Block does. A control inserted elsewhere would not be tracked or removed.
                    int before = body.Controls.Count;
                    populate();
                    // The new content goes after whatever is last in body at the moment of
                    // checking.
                    for (int i = before; i < body.Controls.Count; i++) added.Add(body.Controls[i]);
                    activity.Visible = true;
                    PerformLayout();
                }
                else
                {
                    activity.Visible = false;
                    Rectangle area = body.ClientRectangle;
                    // The area starts as body's whole client rectangle and grows to cover each
                    // removed control's bounds plus one pixel on every side, so borders are
                    // repainted too.
                    foreach (Control control in added) area = Rectangle.Union(area, Rectangle.Inflate(control.Bounds, 1, 1));
                    foreach (Control control in added) body.Controls.Remove(control);
                    added.Clear();
                    // Laying out body again before invalidating lets the remaining blocks move
                    // into place before the repaint.
                    body.PerformLayout();
                    Invalidate(area, true);
                }
            };
        }
        /// <summary>
        /// The width is fixed when the block is added: the body client width minus 26, but never
        /// below 560. For example, a body 900 wide gives 874 and one 500 wide gives 560. The bottom
        /// margin of 14 spaces the blocks apart.
        /// </summary>
        void Block(Control control) { control.Width = Math.Max(560, body.ClientSize.Width - 26); control.Margin = new Padding(0, 0, 0, 14); body.Controls.Add(control); }
        /// <summary>
        /// Plain variant: a white background with the title in the ink colour.
        /// </summary>
        void Note(string title, string text) { Note(title, text, Color.White, ink); }
        void Note(string title, string text, Color background, Color titleColor)
        {
            var c = Card(112); c.BackColor = background; var heading = new Label { Text = title, Dock = DockStyle.Top, Height = 30, Font = new Font("Segoe UI", 12.5F, FontStyle.Bold), ForeColor = titleColor }; var message = new Label { Text = text, Dock = DockStyle.Fill, ForeColor = muted };
            c.Controls.Add(message); c.Controls.Add(heading); Block(c);
        }
        /// <summary>
        /// The first button is always the primary one. The second is added only when its text is
        /// given. When confirmed is true, the heading gets 32 pixels of left padding where a green
        /// check circle is drawn over it.
        /// </summary>
        void ActionCard(string title, string text, string first, EventHandler handler, string second = null, EventHandler other = null, bool confirmed = false)
        {
            var card = Card(155);
            var heading = new Label { Text = title, Dock = DockStyle.Top, Height = 30, Font = new Font("Segoe UI", 13F, FontStyle.Bold), ForeColor = ink };
            var body = new Label { Text = text, Dock = DockStyle.Top, Height = 42, ForeColor = muted };
            var buttons = new FlowLayoutPanel { Dock = DockStyle.Bottom, Height = 40, BackColor = Color.Transparent };
            buttons.Controls.Add(ActionButton(first, handler, true));
            if (second != null) buttons.Controls.Add(ActionButton(second, other, false));
            if (confirmed)
            {
                heading.Padding = new Padding(32, 0, 0, 0);
                heading.TextAlign = ContentAlignment.MiddleLeft;
                // Runs after each paint of the heading label, so the badge is redrawn whenever the
                // label repaints.
                heading.Paint += delegate(object sender, PaintEventArgs paint)
                {
                    // Saving and restoring the graphics state keeps the antialiasing from leaking
                    // into later drawing on the same Graphics.
                    GraphicsState saved = paint.Graphics.Save();
                    try
                    {
                        paint.Graphics.SmoothingMode = SmoothingMode.AntiAlias;
                        // A 22-pixel circle at (2,4) sits vertically centred in the 30-pixel
                        // heading, and the white tick inside it is drawn as three joined points.
                        using (var badge = new SolidBrush(Color.FromArgb(22, 145, 94))) paint.Graphics.FillEllipse(badge, 2, 4, 22, 22);
                        using (var pen = new Pen(Color.White, 2.3F) { StartCap = LineCap.Round, EndCap = LineCap.Round, LineJoin = LineJoin.Round }) paint.Graphics.DrawLines(pen, new PointF[] { new PointF(7, 15), new PointF(11, 19), new PointF(19, 11) });
                    }
                    finally { paint.Graphics.Restore(saved); }
                };
            }
            // Added as buttons (Bottom), then text (Top), then heading (Top). The heading, added
            // last, docks above the text, and the buttons hold the bottom strip.
            card.Controls.Add(buttons); card.Controls.Add(body); card.Controls.Add(heading); Block(card);
        }
        /// <summary>
        /// New buttons start disabled while busy. The EnabledChanged handler pushes a visible
        /// button back to !busy whenever something else changes Enabled, so the busy flag wins.
        /// When the value already matches, setting it again raises no further event.
        /// </summary>
        Button ActionButton(string text, EventHandler handler, bool primary)
        {
            var b = new Button { Text = text, AutoSize = true, MinimumSize = new Size(172, 36), Height = 36, FlatStyle = FlatStyle.Flat, BackColor = primary ? accent : Color.White, ForeColor = primary ? Color.White : ink, Margin = new Padding(0, 0, 10, 0), Enabled = !busy, Cursor = Cursors.Hand, Font = new Font("Segoe UI", 9F, FontStyle.Bold) };
            b.FlatAppearance.BorderColor = primary ? accent : line; b.FlatAppearance.MouseOverBackColor = primary ? Color.FromArgb(20, 145, 155) : Color.FromArgb(238, 243, 246);
            b.EnabledChanged += delegate { if (b.Visible) b.Enabled = !busy; };
            // The click carries the button as sender and empty event arguments, so handlers cannot
            // depend on the original click data.
            b.Click += delegate { SafeUiAction(handler, b, EventArgs.Empty); };
            // Keeping every page button in pageButtons lets other code change the buttons of the
            // current page together.
            pageButtons.Add(b);
            return b;
        }
        /// <summary>
        /// Handlers are matched by the name of the method they wrap. A name in the list needs
        /// LicenseGate.RequirePaid(this) to return true, and any other name passes. For example,
        /// CloneDisk is checked while RestoreFolder runs freely. Lambda handlers carry another
        /// method name and so are never matched. A null handler is refused.
        /// </summary>
        bool AllowLicensedAction(EventHandler action)
        {
            if (action == null) return false;
            string[] licensed = new string[] { "BackupDisk", "PackImage", "BackupFiles", "BackupFolder", "SystemBackup", "ScheduleDisk", "CreateWritableVault", "CloneDisk", "SmartMigration", "WipeDisk", "CleanDeletedTraces", "PrepareSelectedDisk", "BackupGoogleDrive", "BackupICloudPhotos", "ScheduleGoogleDrive", "ScheduleICloudPhotos", "ScheduleGooglePhotos" };
            return !licensed.Contains(action.Method.Name) || LicenseGate.RequirePaid(this);
        }
        void SafeUiAction(EventHandler action, object sender, EventArgs e)
        {
            // The busy check comes before the license check, so no license dialog appears while an
            // operation is running.
            if (busy) return;
            try
            {
                // The license check sits inside the try, so an exception from LicenseGate is also
                // sent to Diagnostics and not thrown into the message loop.
                if (!AllowLicensedAction(action)) return;
                action(sender, e);
            }
            catch (Exception ex) { Diagnostics.CaptureAndOffer(this, "ui.action", ex, false); }
        }
        /// <summary>
        /// The disks list is one shared control. Each page that calls this moves it into a new
        /// card, with a refresh button docked under it.
        /// </summary>
        void DiskTable()
        {
            var card = Card(236); card.Padding = new Padding(12);
            var button = ActionButton("Refresh disk list", new EventHandler(RefreshDisks), false); button.Dock = DockStyle.Bottom;
            disks.Dock = DockStyle.Fill; card.Controls.Add(disks); card.Controls.Add(button); Block(card);
        }
        /// <summary>
        /// Uses fixed coordinates instead of docking. The shared mode and compression controls are
        /// moved onto this card each time it is built.
        /// </summary>
        void OptionsCard()
        {
            var card = Card(86);
            var ml = new Label { Text = "Backup type", Location = new Point(18, 10), Size = new Size(275, 20), ForeColor = muted };
            mode.Location = new Point(18, 34); mode.Width = 300;
            var cl = new Label { Text = "Compression", Location = new Point(340, 10), Size = new Size(220, 20), ForeColor = muted };
            compression.Location = new Point(340, 34); compression.Width = 220;
            card.Controls.AddRange(new Control[] { ml, mode, cl, compression }); Block(card);
        }
        /// <summary>
        /// SelectedDisk returns text that is parsed as the disk number, and the list is then
        /// refreshed to show the new state. A selection that is not a number throws a
        /// FormatException, which SafeUiAction catches when the handler is run from a button.
        /// </summary>
        void OnlineSelected(object sender, EventArgs e) { SetDiskOffline(int.Parse(SelectedDisk()), false); RefreshDisks(null, null); }
        /// <summary>
        /// Each dialog or prompt can cancel the backup by returning early: file picker, options,
        /// save location, password, then database preparation. In writable-vault mode the encrypted
        /// save dialog is skipped and the chosen files go straight to BackupFilesAsWritableVault.
        /// </summary>
        void BackupFiles(object sender, EventArgs e)
        {
            using (var picker = new OpenFileDialog { Multiselect = true, Title = T("Select files to back up", "Yedeklenecek dosyaları seçin"), RestoreDirectory = true })
            {
                if (picker.ShowDialog(this) != DialogResult.OK) return;
                if (!ChooseFileBackupOptions()) return;
                if (manualWritableVault) { BackupFilesAsWritableVault(picker.FileNames); return; }
                // The suggested name is the source name, a dash, the local time as year-month-day
                // and hour-minute, and the .dkf extension.
                using (var save = BackupSaveDialog("Encrypted file vault|*.dkf", "dkf", BackupSourceName(picker.FileNames) + "-" + DateTime.Now.ToString("yyyyMMdd-HHmm") + ".dkf"))
                {
                    if (save.ShowDialog(this) != DialogResult.OK) return;
                    RememberBackupDirectory(save.FileName);
                    // The space check runs only after the folder is remembered and before the
                    // password is asked for.
                    CheckBackupSpace(save.FileName);
                    string password = AskPassword(true); if (password == null) return;
                    // A null result from PrepareDatabaseBackup means preparation was refused, and
                    // nothing is started. Its result is passed to both callbacks so
                    // CompleteDatabaseBackup always runs.
                    var stopped = PrepareDatabaseBackup(picker.FileNames); if (stopped == null) return;
                    // The password goes to the engine on standard input followed by CRLF, not in
                    // the arguments. On success a .sha256 file is written holding the trimmed
                    // result, two spaces and the vault file name. On failure
                    // CompleteDatabaseBackup gets a null path.
                    Run("--password-stdin file-backup --out " + Quote(save.FileName) + " " + string.Join(" ", picker.FileNames.Select(Quote).ToArray()), password + "\r\n",
                        result => { File.WriteAllText(save.FileName + ".sha256", result.Trim() + "  " + Path.GetFileName(save.FileName) + Environment.NewLine); CompleteDatabaseBackup(save.FileName, picker.FileNames, stopped); }, () => CompleteDatabaseBackup(null, picker.FileNames, stopped));
                }
            }
        }
        /// <summary>
        /// Each entry is one line with three tab-separated fields: local time, result and
        /// operation. Tabs and line breaks in the operation become spaces so RenderHistory's
        /// three-field split holds. The result text is localized when written, and "list"
        /// operations are never recorded.
        /// </summary>
        void SaveHistory(string operation, bool ok, bool cancelled = false)
        {
            if (operation == "list") return;
            try
            {
                Directory.CreateDirectory(dataFolder);
                File.AppendAllText(Path.Combine(dataFolder, "history.tsv"), DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss") + "\t" + (cancelled ? T("Cancelled", "İptal edildi") : ok ? T("Completed", "Tamamlandı") : T("Failed", "Başarısız")) + "\t" + operation.Replace('\t', ' ').Replace('\r', ' ').Replace('\n', ' ') + Environment.NewLine);
            }
            catch (Exception ex) { Add("History could not be saved: " + ex.Message); }
        }
        /// <summary>
        /// The history appears only when the user checks the log toggle, and it is rebuilt from the
        /// file on every check.
        /// </summary>
        void History(string filter)
        {
            AddLogToggle(() => RenderHistory(filter));
        }
        /// <summary>
        /// Takes the last 100 lines of the file and shows them newest first. Lines that do not have
        /// exactly three fields are skipped. Filters use a case-sensitive substring match on the
        /// operation field only.
        /// </summary>
        void RenderHistory(string filter)
        {
            var card = Card(244); card.Padding = new Padding(12);
            var history = new ListView { View = View.Details, FullRowSelect = true, Dock = DockStyle.Fill, BackColor = Color.White, BorderStyle = BorderStyle.None, ForeColor = ink }; history.Columns.Add(T("Date", "Tarih"), 165); history.Columns.Add(T("Result", "Sonuç"), 100); history.Columns.Add(T("Operation", "İşlem"), 650);
            string file = Path.Combine(dataFolder, "history.tsv");
            if (File.Exists(file)) foreach (string line in File.ReadAllLines(file).Reverse().Take(100))
            {
                string[] parts = line.Split('\t'); if (parts.Length != 3) continue;
                // "restore" keeps operations containing "restore". "backup" also accepts "create",
                // "pack" and "file-backup". Any other filter value shows every entry.
                if (filter == "restore" && !parts[2].Contains("restore")) continue; if (filter == "backup" && !parts[2].Contains("backup") && !parts[2].Contains("create") && !parts[2].Contains("pack") && !parts[2].Contains("file-backup")) continue;
                history.Items.Add(new ListViewItem(parts));
            }
            // When the file is missing or nothing passes the filter, a single placeholder row is
            // shown in place of an empty grid.
            if (history.Items.Count == 0) history.Items.Add(new ListViewItem(new[] { "No history yet", "", "Completed operations will appear here." }));
            card.Controls.Add(history); Block(card);
        }
        /// <summary>
        /// Sends an existing encrypted archive to a chosen network vault folder. The engine's
        /// output is shown in a message box, and no failure callback is given.
        /// </summary>
        void NetworkSend(object sender, EventArgs e)
        {
            using (var open = new OpenFileDialog { Filter = "Encrypted DalviDex archive|*.dkf;*.dk2" })
            {
                if (open.ShowDialog(this) != DialogResult.OK) return;
                // The picker opens in the user's Documents folder, and a null result means the
                // user cancelled.
                string folder = ModernFolderPicker.Show(this, "Select the network vault folder", Environment.GetFolderPath(Environment.SpecialFolder.Personal));
                if (folder == null) return;
                string command = "network-send " + Quote(open.FileName) + " --folder " + Quote(folder);
                Run(command, null, result => MessageBox.Show(this, result, "Network vault"), null);
            }
        }
        /// <summary>
        /// The pairing data lives in a private-peer folder under the application data folder.
        /// </summary>
        string PeerFolder { get { return Path.Combine(dataFolder, "private-peer"); } }
        /// <summary>
        /// Asks for this machine's address and checks it with Uri.CheckHostName. An address that is
        /// not valid throws an exception with a readable message, which goes to the caller. The
        /// engine's result is shown as the path of the invitation file.
        /// </summary>
        void PeerInit(object sender, EventArgs e)
        {
            string host = Prompt("This computer's network address", "Local IP address or computer name reachable by the paired device:");
            if (string.IsNullOrWhiteSpace(host)) return;
            if (Uri.CheckHostName(host) == UriHostNameType.Unknown) throw new Exception("Enter a valid computer name or IP address.");
            Run("peer-init --folder " + Quote(PeerFolder) + " --host " + Quote(host), null, result => MessageBox.Show(this, "Invitation file: " + result + "\nShare it only with the computer you are pairing."), null);
        }
    }
}
