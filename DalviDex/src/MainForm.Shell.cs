/*
 * Builds the main window's shell and swaps its pages. BuildShell runs once: it lays out a fixed
 * left navigation rail and a content column, sets up the controls that several pages share (the
 * disk list, the mode and compression pickers, the activity log), and ends by showing Dashboard.
 * Each rail button calls ShowPage with its English page key. ShowPage refreshes the
 * language-dependent captions, detaches the shared controls, throws away the previous page and
 * builds a new one through the matching Build* method. The navigation dictionary, currentPage,
 * busy and the shared controls are the state that ties these methods together.
 */
using System;
using System.Drawing;
using System.IO;
using System.Runtime.InteropServices;
using System.Windows.Forms;
using System.Linq;
using System.Security.Cryptography;
using System.Collections.Generic;

namespace DalviDex {
internal sealed partial class MainForm : Form {
    /// <summary>
    /// Language is loaded before the first T(...) call below, so every caption built here is picked
    /// after it runs.
    /// </summary>
    private void BuildShell() {
        LoadLanguage();
        Text = "DalviDex";
        Font = new Font("Segoe UI", 10F); AutoScaleMode = AutoScaleMode.Dpi;
        // A failure to extract the icon is swallowed, and the window keeps its default icon.
        try { Icon = System.Drawing.Icon.ExtractAssociatedIcon(typeof(MainForm).Assembly.Location); } catch {}
        MinimumSize = new Size(1040, 720); Size = new Size(1320, 860);
        StartPosition = FormStartPosition.CenterScreen; BackColor = Color.FromArgb(233, 237, 240);
        TableLayoutPanel root = new TableLayoutPanel { Dock = DockStyle.Fill, ColumnCount = 2, RowCount = 1, Margin = Padding.Empty, Padding = Padding.Empty };
        // The rail is a fixed 236 px column; the content column takes all remaining width.
        root.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 236)); root.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100));
        Panel rail = new Panel { Dock = DockStyle.Fill, BackColor = railColor, Margin = Padding.Empty, AutoScroll = true };
        PictureBox logo = new PictureBox { Location = new Point(22,23), Size = new Size(42,42), SizeMode = PictureBoxSizeMode.Zoom };
        string logoPath = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "DalviDex.png");
        // The image is set only when DalviDex.png exists next to the executable, but the
        // PictureBox is added in every case, so a missing file leaves an empty 42×42 area rather
        // than an error.
        if (File.Exists(logoPath)) logo.Image = Image.FromFile(logoPath); rail.Controls.Add(logo);
        rail.Controls.Add(new Label { Text="DalviDex", ForeColor=Color.White, Font=new Font("Segoe UI",20,FontStyle.Bold), Location=new Point(70,23), AutoSize=true });
        rail.Controls.Add(sidebarTagline = new Label { Text = T("BACK UP  ·  PROTECT  ·  RECOVER", "YEDEKLE  ·  KORU  ·  KURTAR"), ForeColor=Color.FromArgb(185,199,212), Location=new Point(24,72), AutoSize=true, Font=new Font("Segoe UI",7.5F,FontStyle.Bold) });
        // These strings are the keys of the navigation dictionary and must match the names tested
        // in ShowPage exactly; a key that matches no branch there opens the Tools page.
        string[] pages = {"Dashboard","Disk Image","Files & Windows","Windows Backups","Browse Backups","Automatic Backup","Smart Backup","Restore","Disks","Cloud Sources","Ransomware Protection","Tools"};
        // Each button gets its own captured page name for its click handler. Buttons sit 42 px
        // apart from y=112, so the twelfth is at 112+11×42=574 and ends at 613. Adding two pages
        // with the same name would make navigation.Add throw.
        int y=112; foreach (string p in pages) { string captured = p; Button nav = new Button { Text=NavText(p), UseMnemonic=false, TextAlign=ContentAlignment.MiddleLeft, Padding=new Padding(16,0,6,0), Location=new Point(12,y), Size=new Size(212,39), FlatStyle=FlatStyle.Flat, ForeColor=Color.FromArgb(202,215,228), BackColor=railColor, Cursor=Cursors.Hand, TabStop=true }; nav.FlatAppearance.BorderSize=0; nav.FlatAppearance.MouseOverBackColor=Color.FromArgb(31,58,78); nav.Click += (_,__)=>ShowPage(captured); navigation.Add(p,nav); rail.Controls.Add(nav); y+=42; }
        // Placed at y=632, just below the last navigation button, which ends at 613; adding more
        // pages would need this and the version label moved down.
        Panel security = new Panel { Location=new Point(12,632), Size=new Size(212,92), BackColor=Color.FromArgb(30,55,75), Padding=new Padding(13) };
        security.Controls.Add(sidebarSecurityTitle = new Label { Text = T("AES-256 encrypted", "AES-256 ile şifreli"), Dock=DockStyle.None, Location=new Point(13,13), Size=new Size(186,24), ForeColor=Color.White, Font=new Font("Segoe UI",9.5F,FontStyle.Bold) });
        security.Controls.Add(sidebarSecurityDescription = new Label { Text = T("Archive passwords stay with you.", "Arşiv parolalarınız sizde kalır."), Dock=DockStyle.None, Location=new Point(13,39), Size=new Size(186,48), ForeColor=Color.FromArgb(185,199,212) });
        sidebarSecurityTitle.BringToFront();
        rail.Controls.Add(security);
        // At y=732 it sits below the security panel (632+92=724); the rail's AutoScroll keeps it
        // reachable when the window is shorter.
        rail.Controls.Add(sidebarVersion = new Label { Text = ProductRelease.Version + T("  ·  Early access", "  ·  Erken erişim"), ForeColor=Color.FromArgb(138,165,188), Anchor=AnchorStyles.Left|AnchorStyles.Top, Location=new Point(24,732), AutoSize=true });

        // Rows are fixed-height title (48), subtitle (42), a page host that takes the remaining
        // height, and a 48 px operation strip.
        TableLayoutPanel content = new TableLayoutPanel { Dock=DockStyle.Fill, RowCount=4, ColumnCount=1, Padding=new Padding(30,20,30,14), BackColor=Color.FromArgb(247,249,250) };
        content.RowStyles.Add(new RowStyle(SizeType.Absolute,48)); content.RowStyles.Add(new RowStyle(SizeType.Absolute,42)); content.RowStyles.Add(new RowStyle(SizeType.Percent,100)); content.RowStyles.Add(new RowStyle(SizeType.Absolute,48));
        pageTitle = new Label { UseMnemonic=false, Dock=DockStyle.Fill, Font=new Font("Segoe UI",24,FontStyle.Bold), ForeColor=ink, TextAlign=ContentAlignment.MiddleLeft };
        pageSubtitle = new Label { UseMnemonic=false, Dock=DockStyle.Fill, Font=new Font("Segoe UI",10F), ForeColor=muted, TextAlign=ContentAlignment.TopLeft };
        pageHost.Dock = DockStyle.Fill;
        Panel opArea = new Panel { Dock=DockStyle.Fill, BackColor=Color.Transparent };
        // UpdateSidebarLanguage compares the status against these two exact literals to decide
        // whether it may re-translate it, so changing them here means changing them there too.
        status.Text=T("Ready","Hazır"); status.ForeColor=muted; status.Dock=DockStyle.Top; status.Height=25;
        progress.Dock=DockStyle.Bottom; progress.Height=5; progress.Style=ProgressBarStyle.Continuous;
        // Status is docked to the top and progress to the bottom of the same strip before
        // BuildOperationControls adds its own controls to it.
        opArea.Controls.Add(status); opArea.Controls.Add(progress); BuildOperationControls(opArea);
        content.Controls.Add(pageTitle,0,0); content.Controls.Add(pageSubtitle,0,1); content.Controls.Add(pageHost,0,2); content.Controls.Add(opArea,0,3);
        root.Controls.Add(rail,0,0); root.Controls.Add(content,1,0); Controls.Add(root);

        disks.View=View.Details; disks.FullRowSelect=true; disks.MultiSelect=false; disks.HideSelection=false; disks.BorderStyle=BorderStyle.None; disks.BackColor=Color.White; disks.ForeColor=ink;
        // UpdateSidebarLanguage renames these columns by position, so their order must stay the
        // same.
        disks.Columns.Add("Disk",55); disks.Columns.Add("Model / serial number",360); disks.Columns.Add("Type",75); disks.Columns.Add("Capacity",115); disks.Columns.Add("Status",120);
        ContextMenuStrip menu = new ContextMenuStrip();
        // The items are renamed by index in UpdateSidebarLanguage (0, 2 and 4, with separators at
        // 1 and 3); inserting or reordering items shifts those indices. Each handler is wrapped in
        // SafeUiAction rather than called directly.
        menu.Items.Add("Make available in Windows", null, delegate(object s, EventArgs e) { SafeUiAction(new EventHandler(PrepareSelectedDisk), s, e); });
        menu.Items.Add(new ToolStripSeparator());
        menu.Items.Add("Clone disk", null, delegate(object s, EventArgs e) { SafeUiAction(new EventHandler(CloneDisk), s, e); });
        menu.Items.Add(new ToolStripSeparator());
        menu.Items.Add("Refresh list", null, delegate(object s, EventArgs e) { SafeUiAction(new EventHandler(RefreshDisks), s, e); });
        // The menu does not open while an operation is busy or when no disk row is selected.
        menu.Opening += delegate(object s, System.ComponentModel.CancelEventArgs e) {
            e.Cancel = busy || disks.SelectedItems.Count == 0;
        };
        disks.ContextMenuStrip = menu;
        // A right-click first selects the row under the pointer and clears every other selection,
        // so the menu acts on the clicked disk. A click on empty space changes nothing, and the
        // Opening check then uses whatever selection already exists.
        disks.MouseDown += delegate(object s,MouseEventArgs e) {
            if (e.Button != MouseButtons.Right) return;
            ListViewItem item=disks.GetItemAt(e.X,e.Y);
            if (item==null) return;
            foreach (ListViewItem row in disks.Items) row.Selected=false;
            item.Selected=true; item.Focused=true;
        };
        // DropDownList prevents typing free text, so only the listed entries can be chosen; index
        // 0 (Smart, Balanced) is the default.
        mode.DropDownStyle=compression.DropDownStyle=ComboBoxStyle.DropDownList;
        mode.Items.AddRange(new object[] {"Smart · used NTFS/FAT32 space","Full · every sector"}); mode.SelectedIndex=0;
        compression.Items.AddRange(new object[] {"Balanced compression","High compression","Fast compression"}); compression.SelectedIndex=0;
        activity.Multiline=true;activity.ReadOnly=true;activity.ScrollBars=ScrollBars.Vertical;activity.BackColor=Color.FromArgb(17,30,48);activity.ForeColor=Color.FromArgb(225,234,242);activity.Font=new Font("Consolas",9F);
        // Called last because ShowPage detaches and re-parents the shared controls configured
        // above.
        ShowPage("Dashboard");
    }
    /// <summary>
    /// Re-applies the current language to captions that BuildShell creates only once. ShowPage
    /// calls it first on every page switch.
    /// </summary>
    private void UpdateSidebarLanguage() {
        foreach (var item in navigation) item.Value.Text = NavText(item.Key);
        // The status is reset only when idle and when it still shows a Ready caption in either
        // language, so a progress message is never overwritten.
        if (!busy && (status.Text == "Ready" || status.Text == "Hazır")) status.Text = T("Ready", "Hazır");
        // The null checks guard against a call made before BuildShell has assigned these labels.
        if (sidebarTagline != null) sidebarTagline.Text = T("BACK UP  ·  PROTECT  ·  RECOVER", "YEDEKLE  ·  KORU  ·  KURTAR");
        if (sidebarSecurityTitle != null) sidebarSecurityTitle.Text = T("AES-256 encrypted", "AES-256 ile şifreli");
        if (sidebarSecurityDescription != null) sidebarSecurityDescription.Text = T("Archive passwords stay with you.", "Arşiv parolalarınız sizde kalır.");
        if (sidebarVersion != null) sidebarVersion.Text = ProductRelease.Version + T("  ·  Early access", "  ·  Erken erişim");
        if (disks.ContextMenuStrip != null) {
            ContextMenuStrip disksMenu = disks.ContextMenuStrip;
            disksMenu.Items[0].Text = T("Make available in Windows", "Windows'ta görünür yap");
            disksMenu.Items[2].Text = T("Clone disk", "Diski klonla");
            // Indices 0, 2 and 4 are the three commands; 1 and 3 are the separators added in
            // BuildShell.
            disksMenu.Items[4].Text = T("Refresh list", "Listeyi yenile");
        }
        // "Disk" is the same in both languages, so it is not passed through T.
        string[] diskColumns = {"Disk", T("Model / serial number", "Model / seri numarası"), T("Type", "Tür"), T("Capacity", "Kapasite"), T("Status", "Durum")};
        // The loop stops at whichever is shorter, the list's columns or this array.
        for (int index = 0; index < disks.Columns.Count && index < diskColumns.Length; index++) disks.Columns[index].Text = diskColumns[index];
        // The selections are saved first because Items.Clear resets SelectedIndex to -1.
        // Math.Max(0, …) later turns -1 into the first entry. For example, a user on "Full" (1) is
        // still on index 1 after the rebuild.
        int selectedMode = mode.SelectedIndex, selectedCompression = compression.SelectedIndex;
        mode.Items.Clear();
        mode.Items.AddRange(new object[] { T("Smart · used NTFS/FAT32 space", "Akıllı · kullanılan NTFS/FAT32 alanı"), T("Full · every sector", "Tam · tüm sektörler") });
        mode.SelectedIndex = Math.Max(0, selectedMode);
        compression.Items.Clear();
        compression.Items.AddRange(new object[] { T("Balanced compression", "Dengeli sıkıştırma"), T("High compression", "Yüksek sıkıştırma"), T("Fast compression", "Hızlı sıkıştırma") });
        compression.SelectedIndex = Math.Max(0, selectedCompression);
        // Only items 0, 1 and 3 of the tray menu are renamed; index 2 is left as it is.
        if (tray.ContextMenuStrip != null) {
            tray.ContextMenuStrip.Items[0].Text = T("Open DalviDex", "DalviDex'i aç");
            tray.ContextMenuStrip.Items[1].Text = T("Refresh disk list", "Disk listesini yenile");
            tray.ContextMenuStrip.Items[3].Text = T("Exit", "Çıkış");
        }
    }
    /// <summary>
    /// Rebuilds the page host for the named page and highlights its rail button. Every call
    /// discards the previous page's controls, so page builders must create their controls again
    /// each time.
    /// </summary>
    private void ShowPage(string name) {
        UpdateSidebarLanguage();
        currentPage = name;
        // The shared controls are detached first so that disposing the old page's containers does
        // not dispose them as well. The page builders add them back to the new page.
        disks.Parent=null;mode.Parent=null;compression.Parent=null;activity.Parent=null;
        // ToArray takes a snapshot because disposing a control removes it from the collection
        // being enumerated.
        foreach (Control old in pageHost.Controls.Cast<Control>().ToArray()) old.Dispose();
        // pageButtons holds the current page's buttons and is emptied together with the page.
        pageHost.Controls.Clear(); pageButtons.Clear();
        body = new FlowLayoutPanel { Dock=DockStyle.Fill, FlowDirection=FlowDirection.TopDown, WrapContents=false, AutoScroll=true, BackColor=Color.Transparent, Padding=new Padding(0,0,6,0) };
        pageHost.Controls.Add(body);
        // Every child of body is stretched to the body width minus 26 px, with a minimum of 560. A
        // client width of 900 gives 874; a width of 500 still gives 560, and horizontal scrolling
        // takes over.
        body.SizeChanged += delegate { foreach (Control child in body.Controls) child.Width = Math.Max(560, body.ClientSize.Width - 26); };
        // A new Font is created for every navigation button on every page switch, and the one it
        // replaces is disposed unless it is the rail's own. Bold marks the current page, and the
        // accent colour highlights it.
        foreach (var item in navigation) { bool selected = item.Key==name; item.Value.BackColor=selected?accent:railColor; item.Value.ForeColor=selected?Color.White:Color.FromArgb(202,215,228); Font replaced=item.Value.Font; item.Value.Font=new Font("Segoe UI",9.5F,selected?FontStyle.Bold:FontStyle.Regular); if (!ReferenceEquals(replaced,item.Value.Parent.Font)) replaced.Dispose(); }
        // The chain compares the English page keys; any name not listed falls through to
        // BuildTools.
        if (name=="Dashboard") BuildDashboard();
        else if (name=="Disk Image") BuildDiskImage();
        else if (name=="Files & Windows") BuildFilesWindows();
        else if (name=="Windows Backups") BuildWindowsBackups();
        else if (name=="Browse Backups") BuildBrowse();
        else if (name=="Automatic Backup") BuildAutomatic();
        else if (name=="Smart Backup") BuildSmartBackup();
        else if (name=="Restore") BuildRestore();
        else if (name=="Disks") BuildDisks();
        else if (name=="Cloud Sources") BuildCloud();
        else if (name=="Ransomware Protection") BuildRansomware();
        else BuildTools();
        // Localization runs once after the builder has finished, so it covers every control added
        // to body, including captions that were passed only in English.
        if (Turkish) LocalizeControl(body);
    }
    /// <summary>
    /// Writes the two fixed rows above the page host; every Build* method except BuildAutomatic
    /// calls this first.
    /// </summary>
    private void Header(string title,string subtitle){ pageTitle.Text=title;pageSubtitle.Text=subtitle; }
    /// <summary>
    /// Shows the license card. If RemainingDays throws for any reason, a note is shown instead and
    /// no card is built. A value of int.MaxValue means an activated license.
    /// </summary>
    private void BuildTrialCard() {
        int days;
        try { days=LicenseGate.RemainingDays(); } catch (Exception) { Note(T("License status unavailable","Lisans durumu okunamadı"),T("Open License from Tools to review activation. Check application access permissions.","Etkinleştirmeyi Araçlar > Lisans bölümünden kontrol edin. Uygulamanın erişim izinlerini kontrol edin.")); return; }
        bool licensed=days==int.MaxValue;
        SafeCard card=Card(190); card.BackColor=Color.FromArgb(225,243,243);
        Label label=new Label { Text=T("YOUR LICENSE","LİSANS DURUMUNUZ"), Dock=DockStyle.Top,Height=24,ForeColor=accent,Font=new Font("Segoe UI",9,FontStyle.Bold) };
        // Zero or negative days show "Trial ended"; any positive count is shown as is.
        Label remaining=new Label { Text=licensed?T("License active","Lisans etkin"):(days>0?T(days+" days remaining",days+" gün kaldı"):T("Trial ended","Deneme süresi sona erdi")),Dock=DockStyle.Top,Height=42,ForeColor=ink,Font=new Font("Segoe UI",24,FontStyle.Bold) };
        Label subtitle=new Label { Text=licensed?T("Your product is activated.","Ürününüz etkinleştirildi."):T("90-day trial. Restore and verification remain available after it ends.","90 günlük deneme. Süre dolunca geri yükleme ve doğrulama kullanılmaya devam eder."),Dock=DockStyle.Top,Height=32,ForeColor=muted };
        // Days are clamped into 0..90 because ProgressBar throws when Value is outside
        // Minimum..Maximum. For example, 120 days gives 90, -3 gives 0, and a licensed product
        // always shows a full bar.
        ProgressBar bar=new ProgressBar { Dock=DockStyle.Bottom,Height=8,Minimum=0,Maximum=90,Value=licensed?90:Math.Min(90,Math.Max(0,days)) }; card.Controls.Add(bar);
        card.Controls.Add(new Label { Text=T("License checks send a random installation ID and version details. No backup content is sent. Trials allow 7 days offline; annual licenses work offline until their expiry.","Lisans kontrolünde kurulum kimliği ve sürüm bilgisi gönderilir; yedek içeriği gönderilmez. İnternetsiz kullanım: denemede 7 gün, yıllık lisansta bitiş tarihine kadar."),Dock=DockStyle.Bottom,Height=38,ForeColor=muted});
        // The top-docked labels are added in reverse of their visual order, because WinForms docks
        // the last-added control first. The heading therefore ends up at the very top, then the
        // day count, then the subtitle.
        card.Controls.Add(subtitle); card.Controls.Add(remaining); card.Controls.Add(label);
        Block(card);
    }
    /// <summary>
    /// Assembles the dashboard in display order: Smart Backup status, license, reliability, the
    /// activity note, three metric tiles, a start-backup card and the unfiltered history.
    /// </summary>
    private void BuildDashboard(){
        Header(T("Your recovery, at a glance","Kurtarma durumunuz"), T("See recent activity, archive health, and the fastest path to your next backup.","Son işlemleri, arşiv sağlığını ve yeni yedek seçeneklerini görüntüleyin."));
        BuildSmartBackupStatus();
        BuildTrialCard();
        ReliabilityCard();
        Note(T("Backup activity","Yedekleme etkinliği"),T("Completed operations are listed below. Test recovery before relying on a backup.","Tamamlanan işlemler aşağıda listelenir. Yedeğe güvenmeden önce kurtarmayı test edin."));
        TableLayoutPanel stats=new TableLayoutPanel{Height=158,ColumnCount=3,RowCount=1,Margin=new Padding(0,0,0,14)};
        // Three nearly equal columns; the last is 33.34% so the three add up to exactly 100%.
        stats.ColumnStyles.Add(new ColumnStyle(SizeType.Percent,33.33F));stats.ColumnStyles.Add(new ColumnStyle(SizeType.Percent,33.33F));stats.ColumnStyles.Add(new ColumnStyle(SizeType.Percent,33.34F));
        stats.Controls.Add(Metric("LOCAL CONTROL","AES-256","Archive contents are authenticated and encrypted."),0,0);
        stats.Controls.Add(Metric("VERIFICATION","On demand","Read every encrypted block before recovery."),1,0);
        stats.Controls.Add(Metric("RECOVERY","Ready","Files, disks, and Windows recovery tools."),2,0);
        Block(stats);
        // Both buttons only navigate; ShowPage then tears down this dashboard and builds the
        // chosen page.
        ActionCard("Start a backup","Choose a complete disk image or an encrypted file and folder vault.","Disk image",delegate{ShowPage("Disk Image");},"Files & folders",delegate{ShowPage("Files & Windows");},false);
        History(null);
    }
    private void BuildDiskImage(){
        Header(T("Disk image","Disk imajı"), T("Create a compressed, encrypted and verifiable image without changing source data.","Kaynak veriyi değiştirmeden sıkıştırılmış, şifreli ve doğrulanabilir imaj oluşturun."));
        // DiskTable comes first, followed by the imaging and split options, so the action card
        // below appears under the options it uses.
        DiskTable(); OptionsCard(); SplitOptionsCard();
        ActionCard("Create image", "Smart mode stores used NTFS/FAT32 areas. Full mode records every sector.", "Back up selected disk", new EventHandler(BackupDisk), "Package raw image", new EventHandler(PackImage), false);
        Note("What happens to the source?", "DalviDex does not resize or format the source. A data disk may be taken offline briefly for a consistent image and is returned to its previous state afterward.", Color.FromArgb(214,238,240), accent);
        // The history is filtered with "backup" here, while the dashboard and Browse pass null.
        History("backup");
    }
    private void BuildFilesWindows(){
        Header(T("Files & Windows","Dosyalar ve Windows"), T("Protect individual content or capture a live Windows volume with VSS.","Dosyaları koruyun veya çalışan Windows bölümünü VSS ile yedekleyin."));
        FileBackupOptionsCard();
        ActionCard("Encrypted file vault","File names and contents are encrypted. Select several files or browse inside folders before choosing one.","Select files",new EventHandler(BackupFiles),"Select folder",new EventHandler(BackupFolder),false);
        ActionCard("Windows system backup","Capture the live Windows volume through a VSS snapshot for recovery from WinRE or WinPE.","Back up system volume",new EventHandler(SystemBackup),"Open Recovery",new EventHandler(LaunchRecovery),false);
        // This note is given its own green background and accent colour instead of the default
        // look.
        Note("Source files stay where they are", T("Creating a backup reads your files and writes a new .dkf archive or .dkv writable vault. It does not move or delete the originals.","Yedekleme dosyalarınızı okuyarak yeni bir .dkf arşivi veya .dkv yazılabilir kasa oluşturur. Kaynak dosyalar taşınmaz veya silinmez."),Color.FromArgb(215,240,227),Color.FromArgb(46,139,87));
        History("backup");
    }
    private void BuildWindowsBackups(){
        Header(T("Windows backups","Windows yedekleri"), T("Review dated Windows recovery points and prepare recovery media for the one you choose.","Tarihli Windows kurtarma noktalarını görüntüleyin ve kurtarma medyası hazırlayın."));
        // The split options are shown here as well as on the Disk Image page.
        SplitOptionsCard();
        ActionCard("System recovery points","DalviDex lists Windows-System archives in your last backup folder by date.","View recovery points",new EventHandler(ShowWindowsBackups),"Create a new system backup",new EventHandler(SystemBackup),false);
        ActionCard("Recovery USB","Select a dated backup and open the recovery-media assistant.","Prepare recovery USB",new EventHandler(PrepareRecoveryUsb),"Open Recovery",new EventHandler(LaunchRecovery),false);
        // Only one button caption and handler are passed; the second pair is null.
        ActionCard(T("Recovery rehearsal","Kurtarma provası"), T("Restore a Windows backup in a temporary Hyper-V machine and check that Windows starts. Nothing on this computer changes.","Bir Windows yedeğini geçici bir Hyper-V makinesinde geri yükleyip Windows'un açıldığını kontrol edin. Bu bilgisayarda hiçbir şey değişmez."), T("Start rehearsal","Provayı başlat"), new EventHandler(RecoveryRehearsal), null, null, false);
        Note("Bootable media requirement","Creating bootable Windows recovery media requires Microsoft Windows ADK and the WinPE add-on. DalviDex checks these components before any USB is changed.",Color.FromArgb(251,235,200),Color.FromArgb(185,122,0));
    }
    private void BuildBrowse(){
        Header(T("Browse backups","Yedekleri görüntüle"), T("Find a previous operation, verify its archive, or restore selected file content.","Arşivleri doğrulayın ve seçilen içerikleri geri yükleyin."));
        // The writable-vault card is added before the archive actions, so it appears at the top of
        // the page.
        WritableVaultCard(); ActionCard("Open an archive","Disk images can be verified or exported to a raw image. File vaults restore into a new dated folder.","Verify disk image",new EventHandler(Verify),"Open file vault",new EventHandler(RestoreFolder),false);
        ActionCard("Disk-image workspace", "Convert an existing encrypted archive into an unencrypted disk image. No new backup is created. The output is not password protected.", T("Convert to unencrypted disk image", "Şifresiz disk imajına dönüştür"), new EventHandler(ExportImage), null, null, false);
        ActionCard(T("Encrypted virtual drive","Şifreli sanal sürücü"), T("Open an NTFS or FAT disk backup without extracting the complete image. Browse and copy files; the original backup stays read-only.","NTFS veya FAT disk yedeğini imajı tamamen çıkarmadan açın. Dosyaları görüntüleyin ve kopyalayın; asıl yedek salt okunur kalır."), T("Open as a drive","Sanal disk olarak aç"), new EventHandler(MountImage), null, null, false);
        // MountedDrivesCard follows the virtual-drive card, so the drives it lists appear next to
        // the action that opens them.
        MountedDrivesCard();
        History(null);
    }
    /// <summary>
    /// No Header call is made here. The smart-backup card is added before BuildSchedulePage runs,
    /// and it uses the same CreateSmartUserBackup handler as the Smart Backup page.
    /// </summary>
    private void BuildAutomatic(){ ActionCard(T("Smart user backup", "Akıllı kullanıcı yedeği"), T("Desktop, Documents and Pictures are preselected. Choose the day, time and destination.", "Masaüstü, Belgeler ve Resimler hazır seçilir. Gün, saat ve hedefi belirleyin."), T("Create smart user backup", "Akıllı kullanıcı yedeği oluştur"), new EventHandler(CreateSmartUserBackup), null, null, false); BuildSchedulePage(); }
    /// <summary>
    /// Shows the Smart Backup status, a setup card, an explanation of changed-file backups, and a
    /// link to the Automatic Backup page for managing plans.
    /// </summary>
    private void BuildSmartBackup(){
        Header(T("Smart Backup", "Akıllı Yedek"), T("Automatically protect the personal folders you use every day.", "Her gün kullandığınız kişisel klasörleri otomatik koruyun."));
        BuildSmartBackupStatus();
        ActionCard(T("Choose protected folders", "Korunacak klasörleri seçin"), T("Desktop, Documents and Pictures are selected first. You can also add Downloads, Videos and Music, then choose the destination, day and time.", "Masaüstü, Belgeler ve Resimler başlangıçta seçilir. İndirilenler, Videolar ve Müzik klasörlerini de ekleyip hedefi, günü ve saati belirleyebilirsiniz."), T("Set up Smart Backup", "Akıllı Yedeği kur"), new EventHandler(CreateSmartUserBackup), null, null, false);
        Note(T("How changed-file backup works", "Yeni ve değişen dosya yedeği nasıl çalışır?"), T("The first run creates a complete encrypted backup for each selected folder. Later runs add only new or changed files. Existing recovery points are not rewritten; keep the first backup and its dated change archives together.", "İlk çalışma seçilen her klasör için tam ve şifreli yedek oluşturur. Sonraki çalışmalar yalnızca yeni veya değişen dosyaları ekler. Eski kurtarma noktalarının üzerine yazılmaz; ilk yedek ile tarihli değişiklik arşivlerini birlikte saklayın."), Color.FromArgb(214,238,240), accent);
        // The link passes the exact navigation key; any other spelling would make ShowPage fall
        // through to Tools and leave no rail button highlighted.
        ActionCard(T("Manage Smart Backup", "Akıllı Yedeği yönet"), T("View the next run, last result, protected folders, pause state and destination in Automatic Backup.", "Sonraki çalışmayı, son sonucu, korunan klasörleri, duraklatma durumunu ve hedefi Otomatik Yedekleme sayfasında görün."), T("Open backup plans", "Yedekleme planlarını aç"), delegate { ShowPage("Automatic Backup"); }, null, null, false);
    }
}
}
