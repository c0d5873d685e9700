/*
 * Switches the form's interface text between English and Turkish, and shows a health and
 * file-system dialog for one selected disk. The `language` field drives `T`, `NavText` and
 * `TranslateUi`, which return Turkish text only when that field is "tr". `LocalizeControl` walks a
 * control tree replacing known English captions. `ChangeLanguage` stores the choice in
 * language.txt, then relabels navigation and redraws the current page. `ShowDiskHealth` reads disk
 * data on a thread-pool thread through `ReadDiskHealth`, brings the result back to the UI thread,
 * grades it with `HealthAssessment` and can run chkdsk on a lettered volume. `ReadDiskHealth` runs
 * one PowerShell script that checks the disk's UniqueId before and after reading, and merges NVMe
 * data when the bus reports NVMe.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Runtime.ExceptionServices;
using System.Security.Cryptography;
using System.Threading;
using System.Windows.Forms;

namespace DalviDex
{
    internal sealed partial class MainForm : Form
    {
        /// <summary>
        /// Copies the preference into the `language` field that `Turkish` and every translation
        /// helper read, so it must run before any text is built.
        /// </summary>
        void LoadLanguage() { language = LanguagePreference.Current; }
        /// <summary>
        /// Only the exact code "tr" selects Turkish; any other value, including "TR" or null, falls
        /// back to English.
        /// </summary>
        bool Turkish { get { return language == "tr"; } }
        /// <summary>
        /// Both strings are always evaluated by the caller, and the choice is made per call, so
        /// text built before a language change keeps the old language until it is rebuilt.
        /// </summary>
        string T(string english, string turkish) { return Turkish ? turkish : english; }
        /// <summary>
        /// Maps a navigation key to its Turkish label; in English the key itself is the display
        /// text, which is why `ChangeLanguage` can pass `pair.Key` straight in.
        /// </summary>
        string NavText(string key)
        {
            if (!Turkish) return key;
            var values = new System.Collections.Generic.Dictionary<string, string> {
                {"Dashboard","Ana Sayfa"},{"Disk Image","Disk İmajı"},{"Files & Windows","Dosyalar ve Windows"},
                {"Windows Backups","Windows Yedekleri"},{"Browse Backups","Yedekleri Görüntüle"},{"Automatic Backup","Otomatik Yedekleme"},{"Smart Backup","Akıllı Yedek"},{"Restore","Geri Yükleme"},
                {"Disks","Diskler"},{"Cloud Sources","Bulut Kaynakları"},{"Ransomware Protection","Fidye Yazılımı Koruması"},{"Tools","Araçlar"}
            };
            // A key missing from the table is shown unchanged, so a new navigation entry appears
            // in English until a pair is added here.
            return values.ContainsKey(key) ? values[key] : key;
        }
        /// <summary>
        /// Looks up an English caption in a fixed table and returns its Turkish form, used by
        /// `LocalizeControl` for labels, combo items and column headers.
        /// </summary>
        string TranslateUi(string value)
        {
            // Null and empty captions pass through untouched, which also keeps `TryGetValue` from
            // receiving a null key.
            if (!Turkish || string.IsNullOrEmpty(value)) return value;
            var values = new System.Collections.Generic.Dictionary<string, string> {
                {"A directly writable mounted encrypted archive needs a signed virtual-storage driver. DalviDex keeps the encrypted original immutable; edits should be made in an exported VHD workspace and saved as a new archive.","Şifreli arşivi yazılabilir sanal disk olarak bağlamak için imzalı depolama sürücüsü gerekir. Bu özellik henüz hazır değildir. Düzenlemeler dışarı aktarılan çalışma kopyasında yapılıp yeni arşiv olarak saklanmalıdır."},
                {"The Windows Task Scheduler runs DalviDex in the background. If the computer was off, Windows can run the missed task after startup.","Windows Görev Zamanlayıcı DalviDex uygulamasını arka planda çalıştırır. Bilgisayar kapalıysa kaçırılan görev açılıştan sonra çalıştırılabilir."},
                {"Each successful job applies the selected retention period to completed DalviDex archives in that job's destination folder.","Başarılı görevlerden sonra hedef klasördeki tamamlanmış arşivlere seçilen saklama süresi uygulanır."},
                {"Restore a Windows system archive after booting into DalviDex Recovery. The desktop application will not overwrite the Windows disk it is currently running from.","DalviDex Recovery ortamından açıldıktan sonra Windows arşivini geri yükleyin. Çalışan Windows diskinin üzerine masaüstü uygulamasından yazılmaz."},
                {"Clone, migration, restore and secure erase permanently replace the selected target. DalviDex asks for confirmation immediately before starting.","Klonlama, taşıma, geri yükleme ve güvenli silme hedefteki verileri kalıcı olarak değiştirir. İşlem başlamadan önce onayınız istenir."},
                {"The first job stores the complete folder. Later jobs store only new or changed files in dated encrypted vaults; existing recovery points are never rewritten.","İlk görev klasörün tamamını saklar. Sonraki görevler yeni veya değişen dosyaları tarihli şifreli kasalarda saklar. Önceki kurtarma noktalarının üzerine yazılmaz."},
                {"Exact clone copies the disk layout. Smart Migration keeps the source read-only and creates right-sized NTFS volumes on the target.","Klonlama disk düzenini kopyalar. Akıllı taşıma kaynağı salt okunur tutar ve hedefte uygun boyutlu NTFS bölümleri oluşturur."},
                {"Remove an existing DalviDex task by its schedule name.","Mevcut DalviDex görevini plan adına göre kaldırın."},
                {"HDD overwrite is available here. SSD hardware sanitize only runs when DalviDex can verify controller support.","HDD üzerine yazma kullanılabilir. SSD donanım silmesi yalnızca denetleyici desteği doğrulanırsa çalışır."},
                {"Decrypt a .dkf vault into a new empty folder.",".dkf kasasını yeni ve boş bir klasöre çözün."},
                {"Select the target above. DalviDex verifies the archive before replacing the target disk.","Yukarıdan hedef seçin. Hedef disk üzerine yazılmadan önce arşiv doğrulanır."},
                {"Model / serial number","Model / seri numarası"},{"Type","Tür"},{"Capacity","Kapasite"},{"Status","Durum"},
                {"LOCAL CONTROL","YEREL DENETİM"},{"VERIFICATION","DOĞRULAMA"},{"RECOVERY","KURTARMA"},{"On demand","İsteğe bağlı"},
                {"Archive contents are authenticated and encrypted.","Arşiv içeriği doğrulanır ve şifrelenir."},
                {"Read every encrypted block before recovery.","Kurtarmadan önce tüm şifreli blokları doğrulayın."},
                {"Files, disks, and Windows recovery tools.","Dosya, disk ve Windows kurtarma araçları."},
                {"Choose a complete disk image or an encrypted file and folder vault.","Tam disk imajı veya şifreli dosya ve klasör kasası oluşturun."},
                {"Smart mode stores used NTFS/FAT32 areas. Full mode records every sector.","Akıllı mod kullanılan NTFS/FAT32 alanını, tam mod ise bütün sektörleri kaydeder."},
                {"DalviDex does not resize or format the source. A data disk may be taken offline briefly for a consistent image and is returned to its previous state afterward.","Kaynak disk yeniden boyutlandırılmaz veya biçimlendirilmez. Tutarlı imaj için kısa süre çevrimdışına alınabilir ve ardından önceki durumuna döndürülür."},
                {"File names and contents are encrypted. Select several files or browse inside folders before choosing one.","Dosya adları ve içerikleri şifrelenir. Birden fazla dosya veya klasör seçebilirsiniz."},
                {"Capture the live Windows volume through a VSS snapshot for recovery from WinRE or WinPE.","Çalışan Windows bölümünü VSS anlık görüntüsüyle yedekleyin; WinRE veya WinPE ortamından kurtarın."},
                {"Creating a vault reads your files and writes a new .dkf archive. It does not move or delete the originals.","Kasa oluşturulurken dosyalar okunur ve yeni .dkf arşivine yazılır. Kaynak dosyalar taşınmaz veya silinmez."},
                {"DalviDex lists Windows-System archives in your last backup folder by date.","Son yedek klasörünüzdeki Windows-System arşivleri tarihe göre listelenir."},
                {"Select a dated backup and open the recovery-media assistant.","Tarihli bir yedek seçip kurtarma medyası yardımcısını açın."},
                {"Creating bootable Windows recovery media requires Microsoft Windows ADK and the WinPE add-on. DalviDex checks these components before any USB is changed.","Önyüklenebilir kurtarma medyası için Windows ADK ve WinPE eklentisi gerekir. USB değiştirilmeden önce bu bileşenler kontrol edilir."},
                {"Disk images can be verified or exported to a raw image. File vaults restore into a new dated folder.","Disk imajlarını doğrulayın veya şifresiz disk imajına dönüştürün. Dosya kasaları yeni, tarihli bir klasöre geri yüklenir."},
                {"Convert an existing encrypted archive into an unencrypted disk image. No new backup is created. The output is not password protected.","Mevcut şifreli yedeği şifresiz disk imajına dönüştürün. Yeni yedek alınmaz. Çıktı parola koruması taşımaz."},
                {"Back up the Google Drive desktop folder now or create a daily changed-files job.","Google Drive masaüstü klasörünü şimdi yedekleyin veya değişen dosyalar için günlük plan oluşturun."},
                {"Protect downloaded iCloud content; daily jobs create immutable dated change sets.","İndirilmiş iCloud içeriğini koruyun. Günlük planlar tarihli değişiklik arşivleri oluşturur."},
                {"Download Google Takeout, then select the extracted Photos folder.","Google Takeout verilerinizi indirin ve çıkarılmış Fotoğraflar klasörünü seçin."},
                {"Upload an already encrypted archive to your own server or Cloudflare R2.","Şifreli arşivinizi kendi sunucunuza veya Cloudflare R2'ye yükleyin."},
                {"Read the complete encrypted image and validate authentication tags.","Şifreli imajın tamamını okuyup bütünlük etiketlerini doğrulayın."},
                {"Review product activation or open the separate recovery application.","Ürün etkinleştirmesini inceleyin veya kurtarma uygulamasını açın."},
                {"Check the signed DalviDex release channel for a newer version.","İmzalı DalviDex güncelleme kanalında yeni sürümü kontrol edin."},
                {"Review local reports and optionally enable automatic safe diagnostics. File contents, paths and passwords are excluded.","Yerel raporları inceleyin; isterseniz güvenli tanılama bilgilerini otomatik gönderin. Dosya içerikleri, yolları ve parolalar gönderilmez."},
                {"Recovery timeline","Kurtarma zaman çizelgesi"},{"Start a backup","Yedekleme başlat"},{"Disk image","Disk imajı"},{"Files & folders","Dosyalar ve klasörler"},
                {"Create image","İmaj oluştur"},{"Back up selected disk","Seçili diski yedekle"},{"Package raw image","Ham imajı paketle"},{"What happens to the source?","Kaynağa ne olur?"},
                {"Encrypted file vault","Şifreli dosya kasası"},{"Select files","Dosya seç"},{"Select folder","Klasör seç"},{"Windows system backup","Windows sistem yedeği"},
                {"Back up system volume","Sistem bölümünü yedekle"},{"Open Recovery","Kurtarmayı aç"},{"Source files stay where they are","Kaynak dosyalar yerinde kalır"},{"System recovery points","Sistem kurtarma noktaları"},
                {"View recovery points","Kurtarma noktalarını görüntüle"},{"Create a new system backup","Yeni sistem yedeği oluştur"},{"Recovery USB","Kurtarma USB'si"},{"Prepare recovery USB","Kurtarma USB'si hazırla"},
                {"Bootable media requirement","Önyüklenebilir medya gereksinimi"},{"Open an archive","Arşiv aç"},{"Verify disk image","Disk imajını doğrula"},{"Open file vault","Dosya kasasını aç"},
                {"Disk-image workspace","Disk imajı çalışma alanı"},{"Export raw image","Şifresiz disk imajına dönüştür"},{"Writable virtual disks","Yazılabilir sanal diskler"},
                {"Backup schedule","Yedekleme planı"},{"Create schedule","Plan oluştur"},{"View schedules","Planları görüntüle"},{"Manage schedules","Planları yönet"},{"Remove schedule","Planı kaldır"},{"Retention","Saklama süresi"},
                {"Restore files and folders","Dosya ve klasörleri geri yükle"},{"Restore a disk image","Disk imajını geri yükle"},{"Restore selected disk","Seçili diski geri yükle"},{"Recovery environment","Kurtarma ortamı"},
                {"System disk recovery","Sistem diski kurtarma"},{"Disk transfer","Disk aktarımı"},{"Clone disk","Diski klonla"},{"Smart Migration","Akıllı taşıma"},{"Secure erase","Güvenli silme"},
                {"Securely erase selected disk","Seçili diski güvenle sil"},{"Target disk warning","Hedef disk uyarısı"},
                {"Refresh disk list","Disk listesini yenile"},{"Google Drive","Google Drive"},{"Back up now","Şimdi yedekle"},{"Daily incremental","Günlük artımlı"},
                {"iCloud Drive and Photos","iCloud Drive ve Fotoğraflar"},{"Back up Photos","Fotoğrafları yedekle"},
                {"Google Photos export","Google Fotoğraflar dışa aktarımı"},{"Select export folder","Dışa aktarma klasörünü seç"},
                {"Incremental safety","Artımlı yedek güvenliği"},{"Remote encrypted copies","Uzak şifreli kopyalar"},{"Upload to FTPS","FTPS'ye yükle"},{"Upload to R2","R2'ye yükle"},
                {"Archive verification","Arşiv doğrulama"},{"Verify disk archive","Disk arşivini doğrula"},{"License and recovery","Lisans ve kurtarma"},{"License","Lisans"},{"Recovery","Kurtarma"},{"Application updates","Uygulama güncellemeleri"},{"Check for updates","Güncellemeleri denetle"},{"Diagnostics and privacy","Tanılama ve gizlilik"},{"Review error reports","Hata raporlarını incele"},
                {"Backup type","Yedekleme türü"},{"Compression","Sıkıştırma"},{"Smart · used NTFS/FAT32 space","Akıllı · kullanılan NTFS/FAT32 alanı"},{"Full · every sector","Tam · tüm sektörler"},{"Balanced compression","Dengeli sıkıştırma"},
                {"High compression","Yüksek sıkıştırma"},{"Fast compression","Hızlı sıkıştırma"},{"Ready","Hazır"},{"No history yet","Henüz geçmiş yok"},
                {"Completed operations will appear here.","Tamamlanan işlemler burada görünecek."},{"Date","Tarih"},{"Result","Sonuç"},{"Operation","İşlem"}
            };
            // Matching is exact and case-sensitive, so a caption whose spelling, punctuation or
            // the "·" separator differs from its entry stays in English.
            string translated;
            // Unknown text is returned as given, so calling this on text that is already Turkish
            // leaves it unchanged.
            return values.TryGetValue(value, out translated) ? translated : value;
        }
        /// <summary>
        /// Recursively translates every descendant of `root` in place; `root`'s own Text is not
        /// changed, only its children and deeper controls.
        /// </summary>
        void LocalizeControl(Control root)
        {
            foreach (Control child in root.Controls)
            {
                // TextBoxes are skipped so that text typed by the user or shown as output is not
                // replaced by a dictionary match.
                if (!(child is TextBox)) child.Text = TranslateUi(child.Text);
                var combo = child as ComboBox;
                if (combo != null)
                {
                    // The selected item is captured before the items are replaced, because
                    // replacing entries can leave the combo with no selection.
                    object selected = combo.SelectedItem;
                    for (int i = 0; i < combo.Items.Count; i++) combo.Items[i] = TranslateUi(combo.Items[i].ToString());
                    // If something had been selected and no index remains selected after the swap,
                    // the first item is selected rather than the earlier position.
                    if (selected != null && combo.Items.Count > 0 && combo.SelectedIndex < 0) combo.SelectedIndex = 0;
                }
                var list = child as ListView;
                // ListView column captions are not part of `Controls`, so they are translated here
                // separately.
                if (list != null) { foreach (ColumnHeader header in list.Columns) header.Text = TranslateUi(header.Text); }
                // Recursion reaches controls inside panels, group boxes and layout tables at any
                // depth.
                if (child.HasChildren) LocalizeControl(child);
            }
        }
        /// <summary>
        /// Shows a small modal picker and, on Apply, switches the interface language, persists it
        /// and rebuilds the visible UI.
        /// </summary>
        void ChangeLanguage(object sender, EventArgs e)
        {
            using (var form = new Form { Text = T("Language", "Dil"), StartPosition = FormStartPosition.CenterParent, Size = new Size(410, 190), FormBorderStyle = FormBorderStyle.FixedDialog, MaximizeBox = false, MinimizeBox = false })
            {
                var combo = new ComboBox { Location = new Point(24, 38), Size = new Size(340, 28), DropDownStyle = ComboBoxStyle.DropDownList };
                combo.Items.AddRange(new object[] { "English", "Türkçe" });
                combo.SelectedIndex = Turkish ? 1 : 0;
                var apply = new Button { Text = T("Apply", "Uygula"), Location = new Point(200, 92), Size = new Size(80, 32), DialogResult = DialogResult.OK };
                var cancel = new Button { Text = T("Cancel", "İptal"), Location = new Point(288, 92), Size = new Size(80, 32), DialogResult = DialogResult.Cancel };
                form.Controls.AddRange(new Control[] { combo, apply, cancel });
                // Cancel or closing the dialog leaves the language and stored file untouched.
                if (DialogDesign.Show(form, this) != DialogResult.OK) return;
                language = combo.SelectedIndex == 1 ? "tr" : "en";
                // The language file lives in `dataFolder` and holds only the code "tr" or "en".
                // Any I/O failure is swallowed, so the switch still applies for this session but
                // is not kept.
                try { Directory.CreateDirectory(dataFolder); File.WriteAllText(Path.Combine(dataFolder, "language.txt"), language); } catch { }
                // Navigation captions are regenerated from their English keys, which works in both
                // directions: a switch back to English restores the key text.
                foreach (var pair in navigation) pair.Value.Text = NavText(pair.Key);
                UpdateSidebarLanguage();
                // Redrawing `currentPage` rebuilds its controls so they pick up the new language.
                ShowPage(currentPage);
            }
        }
        /// <summary>
        /// Opens a modal dialog for the disk selected in `disks`, showing reliability counters, an
        /// overall assessment and optional chkdsk scan or repair of its lettered volumes.
        /// </summary>
        void ShowDiskHealth(object sender, EventArgs e)
        {
            if (disks.SelectedItems.Count == 0) { MessageBox.Show(this, T("Select a disk first.", "Önce bir disk seçin.")); return; }
            // The disk number and its expected identity are captured once when the dialog opens.
            // Every later read and refresh uses these same values, so `ReadDiskHealth` can refuse
            // if a different disk now has that number.
            var number = int.Parse(SelectedDisk()); var identity = ExpectedSourceId(number.ToString());
            using (var form = new Form { Text = T("Disk health and maintenance", "Disk sağlığı ve bakım"), Icon = Icon, StartPosition = FormStartPosition.CenterParent, ClientSize = new Size(760, 690), Font = new Font("Segoe UI", 10), BackColor = Color.FromArgb(247, 249, 250), MinimizeBox = false, MaximizeBox = false })
            {
                var title = new Label { Text = disks.SelectedItems[0].SubItems[1].Text, Location = new Point(24, 18), Size = new Size(710, 42), ForeColor = ink, Font = new Font("Segoe UI", 14, FontStyle.Bold) };
                var progress = new Label { Text = T("Reading health information…", "Sağlık bilgileri okunuyor…"), Location = new Point(24, 64), Size = new Size(710, 46), ForeColor = accent };
                var grid = new TableLayoutPanel { Location = new Point(24, 114), Size = new Size(710, 275), ColumnCount = 2, RowCount = 9 };
                grid.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 300)); grid.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100));
                // These keys must match the property names in the JSON built by `ReadDiskHealth`
                // or merged from NVMe data; `names` and `values` are aligned with them by index.
                string[] keys = { "Temperature", "PowerOnHours", "Wear", "ReadErrors", "WriteErrors", "Reallocated", "Pending", "Uncorrectable", "MediaErrors" };
                string[] names =
                {
                    T("Temperature", "Sıcaklık"), T("Total powered-on time", "Toplam çalışma süresi"), T("Reported SSD endurance used", "Bildirilen SSD dayanıklılığı kullanımı"),
                    T("Uncorrected read errors", "Düzeltilemeyen okuma hataları"), T("Uncorrected write errors", "Düzeltilemeyen yazma hataları"),
                    T("Reallocated blocks/sectors", "Yeniden ayrılan blok/sektör"), T("Pending sectors", "Bekleyen sektörler"),
                    T("Offline uncorrectable sectors", "Çevrimdışı düzeltilemeyen sektörler"), T("Media / data integrity errors", "Medya / veri bütünlüğü hataları")
                };
                // The grid stays hidden until the first read finishes, so placeholder values are
                // not mistaken for results.
                grid.Visible = false;
                var values = new Label[keys.Length];
                for (int i = 0; i < keys.Length; i++)
                {
                    grid.RowStyles.Add(new RowStyle(SizeType.Absolute, 30));
                    grid.Controls.Add(new Label { Text = names[i], Dock = DockStyle.Fill }, 0, i);
                    // Each value label starts as "unavailable" and is overwritten by the read;
                    // `values[i]` pairs with `keys[i]`.
                    values[i] = new Label { Text = T("Information unavailable", "Bilgi alınamıyor"), Dock = DockStyle.Fill }; grid.Controls.Add(values[i], 1, i);
                }
                var note = new Label { Text = T("These values come from the disk/controller. USB adapters may hide them. Wear is an estimate, not a remaining-life countdown. Health reads do not modify the disk.", "Değerler disk/denetleyici tarafından bildirilir. USB kutuları bunları gizleyebilir. Aşınma bir tahmindir; kalan ömür sayacı değildir. Sağlık okumaları diski değiştirmez."), Location = new Point(24, 393), Size = new Size(710, 64), ForeColor = muted };
                var volumes = new ComboBox { Location = new Point(24, 460), Size = new Size(100, 30), DropDownStyle = ComboBoxStyle.DropDownList, Enabled = false };
                var scan = new Button { Text = T("Check file system", "Dosya sistemini denetle"), Location = new Point(138, 460), Size = new Size(204, 32), Enabled = false };
                var repair = new Button { Text = T("Repair with approval", "Onay vererek onar"), Location = new Point(354, 460), Size = new Size(190, 32), Enabled = false };
                var refreshHealth = new Button { Text = T("Refresh", "Yenile"), Location = new Point(556, 460), Size = new Size(110, 32) };
                var output = new TextBox { Multiline = true, ReadOnly = true, ScrollBars = ScrollBars.Vertical, Location = new Point(24, 507), Size = new Size(710, 155), BackColor = Color.White, Visible = false };
                form.Controls.AddRange(new Control[] { title, progress, grid, note, volumes, scan, repair, refreshHealth, output });
                // `load` and `check` are declared as null first so the click handlers wired below
                // can refer to them before they are assigned; they are only invoked after both
                // assignments have run.
                Action load = null;
                Action<bool> check = null;
                // Starts as true, treating the disk as a system disk until a read says otherwise.
                bool system = true;
                // The base note is kept so each read rebuilds the note from it instead of
                // appending another suffix to the previous one.
                string healthNote = note.Text;
                scan.Click += delegate { check(false); };
                repair.Click += delegate
                {
                    // Repair only proceeds after an explicit OK naming the chosen volume; Cancel
                    // returns without running chkdsk.
                    if (MessageBox.Show(form, T("Allow Windows to schedule a repair for ", "Windows'un aşağıdaki birim için onarım planlamasına izin verilsin mi: ") + volumes.SelectedItem + "?", T("Repair approval", "Onarım onayı"), MessageBoxButtons.OKCancel, MessageBoxIcon.Warning) != DialogResult.OK) return;
                    check(true);
                };
                refreshHealth.Click += delegate
                {
                    title.Text = disks.SelectedItems[0].SubItems[1].Text;
                    progress.Text = T("Reading health information…", "Sağlık bilgileri okunuyor…");
                    progress.ForeColor = accent;
                    grid.Visible = false;
                    note.Text = healthNote;
                    // Refresh is disabled until the read completes or fails, which prevents
                    // overlapping reads from both filling the same controls.
                    refreshHealth.Enabled = false;
                    // Volumes added by the earlier load are cleared, so the list is read anew.
                    volumes.Items.Clear();
                    load();
                };
                load = delegate
                {
                    // The PowerShell read can take a while, so it runs on a pool thread. Any
                    // exception, including the identity-change errors thrown by the script, is
                    // caught and shown in the progress label.
                    ThreadPool.QueueUserWorkItem(delegate { try
                    {
                        var d = ReadDiskHealth(number, identity);
                        // `BeginInvoke` on the main form queues the update onto the UI thread,
                        // which owns the dialog's controls as well.
                        BeginInvoke(new Action(delegate
                        {
                            // The flag is true if the JSON value deserialized as a boolean true,
                            // or if `HealthValue` renders it as the text "True" in any case.
                            system = (d["IsSystem"] as bool? ?? false) || string.Equals(HealthValue(d, "IsSystem"), "True", StringComparison.OrdinalIgnoreCase);
                            progress.Text = HealthAssessment(d);
                            // The colour is chosen by comparing against the start of the one
                            // no-warning message from `HealthAssessment`. Any other result,
                            // including "information unavailable", is shown in red.
                            progress.ForeColor = progress.Text.StartsWith(T("No reported warning","Bildirilen uyarı yok")) ? accent : Color.Firebrick;
                            // The volume holding the Windows system folder is left out. For
                            // example, with volumes "C:" and "D:" and Windows on C:\, the root
                            // "C:\" trims to "C:" and only "D:" is listed.
                            foreach (string volume in HealthList(d["Volumes"])) if (!string.IsNullOrEmpty(volume) && volume != System.IO.Path.GetPathRoot(Environment.SystemDirectory).TrimEnd('\\')) volumes.Items.Add(volume);
                            if (volumes.Items.Count > 0) volumes.SelectedIndex = 0;
                            // Scan, repair and the volume list are usable only when at least one
                            // lettered volume survived the filter.
                            volumes.Enabled = scan.Enabled = repair.Enabled = volumes.Items.Count > 0;
                            grid.Visible = true;
                            // Formats each value. For example, a temperature of 41 becomes "41
                            // °C", power-on hours of 1200 becomes "1200 hours", and wear of 3
                            // becomes "3%". A bare "0" is shown as "None reported", so zero error
                            // counts read that way, while a wear of 0 shows as "0%" and zero hours
                            // as "0 hours" because the suffix is added first. Keys absent or null
                            // stay "unavailable".
                            for (int i = 0; i < keys.Length; i++) { object raw = null; string value = d.TryGetValue(keys[i], out raw) && raw != null ? raw.ToString() : T("Information unavailable", "Bilgi alınamıyor"); if (keys[i] == "Temperature" && value != T("Information unavailable","Bilgi alınamıyor") && value != "0") value += " °C"; if (keys[i] == "PowerOnHours" && value != T("Information unavailable","Bilgi alınamıyor")) value += T(" hours", " saat"); if (keys[i] == "Wear" && value != T("Information unavailable","Bilgi alınamıyor")) value += "%"; values[i].Text = value == "0" ? T("None reported", "Bildirilmedi") : value; }
                            note.Text = healthNote + (system ? T(" File-system checks are not offered for the active Windows system disk.", " Çalışan Windows sistem disku için dosya sistemi denetimi sunulmaz.") : T(" File-system checks run only when you click check/repair.", " Dosya sistemi denetimi yalnızca denetle/onar düğmesine basınca çalışır."));
                            refreshHealth.Enabled = true;
                        }));
                    }
                    catch (Exception ex) { BeginInvoke(new Action(delegate { progress.Text = T("Health could not be read: ", "Sağlık okunamadı: ") + CompactError(ex); progress.ForeColor = Color.Firebrick; refreshHealth.Enabled = true; })); } });
                };
                // Runs chkdsk on the chosen volume, with `repairPass` adding the spot-fix switch.
                // It is used by both Scan and the approved Repair.
                check = delegate(bool repairPass)
                {
                    // The trailing colon is removed and re-added in the argument, so "D:" becomes
                    // "D: /scan", or "D: /scan /spotfix" for a repair.
                    var selected = volumes.SelectedItem as string; if (string.IsNullOrEmpty(selected)) return; var letter = selected.TrimEnd(':');
                    // All actions are disabled while chkdsk runs so a second scan, a refresh or a
                    // volume change cannot start mid-run. The output box becomes visible for the
                    // result.
                    scan.Enabled = repair.Enabled = refreshHealth.Enabled = volumes.Enabled = false; output.Visible = true;
                    ThreadPool.QueueUserWorkItem(delegate
                    {
                        try
                        {
                            var psi = new ProcessStartInfo();
                            // The full path into the Windows system folder is used rather than
                            // relying on a PATH search.
                            psi.FileName = Environment.GetFolderPath(Environment.SpecialFolder.System) + "\\chkdsk.exe";
                            psi.Arguments = letter + ": /scan" + (repairPass ? " /spotfix" : "");
                            // Shell execution is off so both output streams can be redirected and
                            // read, and no console window appears.
                            psi.UseShellExecute = false; psi.CreateNoWindow = true; psi.RedirectStandardOutput = true; psi.RedirectStandardError = true;
                            // Standard output is read to its end before standard error, and the
                            // process exit is awaited before the combined text is posted back.
                            string text; using (var process = Process.Start(psi)) { text = process.StandardOutput.ReadToEnd() + Environment.NewLine + process.StandardError.ReadToEnd(); process.WaitForExit(); }
                            // The dialog's actions are enabled again whatever the exit code; the
                            // output shows chkdsk's own result.
                            BeginInvoke(new Action(delegate { output.Text = text; scan.Enabled = repair.Enabled = refreshHealth.Enabled = volumes.Enabled = true; }));
                        }
                        catch (Exception ex) { BeginInvoke(new Action(delegate { output.Text = ex.Message; scan.Enabled = repair.Enabled = refreshHealth.Enabled = volumes.Enabled = true; })); }
                    });
                };
                // The first read starts only once the dialog is shown, so the progress label is
                // visible while data loads.
                form.Shown += delegate { load(); };
                // The form is modal; this call returns only when the user closes the dialog.
                DialogDesign.Show(form, this);
            }
        }
        /// <summary>
        /// Gathers health data for disk `number` through one PowerShell script, refusing if the
        /// disk's UniqueId no longer equals `identity`. The result is a dictionary keyed by the
        /// names in the script's JSON.
        /// </summary>
        Dictionary<string, object> ReadDiskHealth(int number, string identity)
        {
            // The script checks UniqueId at the start and again after all reads, and throws if
            // either differs. Reliability counters and failure-prediction data are optional and
            // skipped on error. Media type is SSD for an NVMe bus, otherwise taken from a physical
            // disk matched by UniqueId or serial, and only when exactly one matches. Wear is
            // reported only for SSDs with a positive temperature, and a temperature of zero or
            // less becomes null.
            string script = "$ErrorActionPreference='Stop'; $d=Get-Disk -Number NUMBER; if($d.UniqueId.Trim() -ne 'IDENTITY'){throw 'Selected disk changed.'}; $r=$null;try{$r=Get-StorageReliabilityCounter -Disk $d -ErrorAction Stop}catch{}; $predict=$null;$raw=$null;try{$w=Get-CimInstance Win32_DiskDrive -Filter 'Index=NUMBER';if($w.PNPDeviceID){$predict=@(Get-CimInstance -Namespace root/wmi -ClassName MSStorageDriver_FailurePredictStatus -ErrorAction Stop | Where-Object {$_.InstanceName.StartsWith($w.PNPDeviceID,[StringComparison]::OrdinalIgnoreCase)});$raw=@(Get-CimInstance -Namespace root/wmi -ClassName MSStorageDriver_FailurePredictData -ErrorAction Stop | Where-Object {$_.InstanceName.StartsWith($w.PNPDeviceID,[StringComparison]::OrdinalIgnoreCase)})}}catch{};$media='Unknown';if($d.BusType.ToString() -eq 'NVMe'){$media='SSD'}else{try{$pd=@(Get-PhysicalDisk | Where-Object {($_.UniqueId -and $_.UniqueId -eq $d.UniqueId) -or ($d.SerialNumber -and $_.SerialNumber.Trim() -eq $d.SerialNumber.Trim())});if($pd.Count -eq 1){$media=$pd[0].MediaType.ToString()}}catch{}};$wear=$null;if($media -eq 'SSD' -and $r.Temperature -gt 0){$wear=$r.Wear};$temperature=$r.Temperature;if($temperature -le 0){$temperature=$null};$hours=$r.PowerOnHours;$reallocated=$null;$pending=$null;$uncorrectable=$null;if(@($raw).Count -eq 1 -and $raw[0]){$a=$raw[0].VendorSpecific;for($i=2;$i+11 -lt $a.Length;$i+=12){$id=$a[$i];$v=[UInt64]0;for($j=0;$j -lt 6;$j++){$v=$v -bor ([UInt64]$a[$i+5+$j] -shl (8*$j))};if($id -eq 9 -and $null -eq $hours -and $v -lt 2000000){$hours=$v};if($id -eq 5){$reallocated=$v};if($id -eq 197){$pending=$v};if($id -eq 198){$uncorrectable=$v}}};$failure=$null;if(@($predict).Count -eq 1 -and $predict[0]){$failure=$predict[0].PredictFailure};$volumes=@(Get-Partition -DiskNumber NUMBER | Where-Object DriveLetter | ForEach-Object {$_.DriveLetter.ToString()+':' });$end=Get-Disk -Number NUMBER;if($end.UniqueId.Trim() -ne 'IDENTITY'){throw 'Disk changed during health read.'};ConvertTo-Json -InputObject @{Model=$d.FriendlyName;Health=$d.HealthStatus.ToString();BusType=$d.BusType.ToString();MediaType=$media;IsSystem=($d.IsBoot -or $d.IsSystem);Temperature=$temperature;PowerOnHours=$hours;Wear=$wear;ReadErrors=$r.ReadErrorsUncorrected;WriteErrors=$r.WriteErrorsUncorrected;Failure=$failure;Reallocated=$reallocated;Pending=$pending;Uncorrectable=$uncorrectable;Volumes=$volumes} -Compress";
            // NUMBER and IDENTITY are literal placeholders in the script. The identity is inserted
            // inside a single-quoted PowerShell string, so each quote is doubled; for example, a'b
            // becomes a''b and stays one literal.
            var result = new System.Web.Script.Serialization.JavaScriptSerializer().Deserialize<Dictionary<string, object>>(PowerShell(script.Replace("NUMBER", number.ToString()).Replace("IDENTITY", identity.Replace("'", "''"))));
            // Only NVMe disks get the second read; for other buses the script's values are
            // returned as they are.
            if (HealthValue(result, "BusType") == "NVMe")
            {
                var nvme = NvmeHealth.Read(number);
                if (nvme != null)
                {
                    // Each NVMe entry overwrites the script's value for the same key, so NVMe
                    // figures take precedence where both exist.
                    foreach (var pair in nvme) result[pair.Key] = pair.Value;
                    // The identity is checked again after the NVMe read; on a mismatch the script
                    // throws 'Disk identity changed.'.
                    PowerShell("$ErrorActionPreference='Stop'; if((Get-Disk -Number " + number + ").UniqueId.Trim() -ne '" + identity.Replace("'", "''") + "'){throw 'Disk identity changed.'}");
                }
            }
            return result;
        }
        /// <summary>
        /// Reduces the health dictionary to one summary line, checking conditions in a fixed
        /// priority order and returning the first that matches.
        /// </summary>
        string HealthAssessment(Dictionary<string, object> d)
        {
            long value;
            // A failure prediction of true, or a Windows health status of "Unhealthy", outranks
            // every other finding.
            if (string.Equals(HealthValue(d, "Failure"), "True", StringComparison.OrdinalIgnoreCase) || HealthValue(d, "Health") == "Unhealthy") return T("Critical · back up your data now", "Kritik · verilerinizi hemen yedekleyin");
            // Any positive count among these keys gives the error message. For example, Pending
            // "3" returns this even if the temperature is 80, because the temperature test comes
            // later. "MediaErrors" is not produced by the script and can only come from the NVMe
            // merge.
            foreach (string key in new[] { "Pending", "Uncorrectable", "MediaErrors", "ReadErrors", "WriteErrors", "Reallocated" }) if (long.TryParse(HealthValue(d, key), out value) && value > 0) return T("Attention · the disk reports errors", "Dikkat · disk hata bildiriyor");
            // Wear of 100 or more is treated as consumed endurance. The value must parse as a
            // whole number, so a non-integer value is ignored here.
            if (long.TryParse(HealthValue(d, "Wear"), out value) && value >= 100) return T("Attention · estimated SSD endurance consumed", "Dikkat · tahmini SSD dayanıklılığı tüketilmiş");
            if (HealthValue(d, "Health") == "Warning") return T("Attention · Windows reports a warning", "Dikkat · Windows uyarı bildiriyor");
            // 70 or more triggers the temperature message. Temperatures at or below zero were
            // nulled by the script and never reach this test.
            if (long.TryParse(HealthValue(d, "Temperature"), out value) && value >= 70) return T("Attention · high temperature", "Dikkat · sıcaklık yüksek");
            // If temperature, hours, wear and failure are all empty, the data is reported as
            // unavailable, even when error counters were present and zero.
            if (new[] { "Temperature", "PowerOnHours", "Wear", "Failure" }.All(delegate (string k) { return string.IsNullOrEmpty(HealthValue(d, k)); })) return T("Detailed health information unavailable", "Ayrıntılı sağlık bilgisi alınamıyor");
            // The caller in `ShowDiskHealth` colours only this result in the accent colour, by
            // matching the start of this text.
            return T("No reported warning · not a guarantee against failure", "Bildirilen uyarı yok · arızalanmayacağı anlamına gelmez");
        }
    }
}
