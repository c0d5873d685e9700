/*
 * Supplies the interface language and a native Windows folder picker. LanguagePreference.Current
 * rereads a per-user preference file on every access and falls back to the current UI culture.
 * UiLanguage uses that result to decide whether English strings are swapped for Turkish ones from
 * a fixed lookup table. ModernFolderPicker drives the Windows common item dialog through COM
 * interop, labels it with UiLanguage text and pre-fills its name box with the commit label.
 * ResolveFolderSelection then maps the path the dialog returns back to an existing folder. Nothing
 * is cached between calls, so a language change takes effect at the next lookup.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Runtime.InteropServices;

namespace DalviDex
{
    /// <summary>
    /// Translation keys are the exact English strings shown in the interface. A lookup succeeds
    /// only on an identical match, so rewording a caller's English text without updating its key
    /// leaves that text untranslated.
    /// </summary>
    static class UiLanguage
    {
        /// <summary>
        /// Evaluated on every access, and each evaluation reads the preference file again through
        /// LanguagePreference.Current, so no result is cached.
        /// </summary>
        public static bool Turkish => LanguagePreference.Current == "tr";
        /// <summary>
        /// Returns the input unchanged when the active language is not Turkish. Otherwise it looks
        /// the input up in Words and falls back to the English input when no entry exists, so an
        /// untranslated string still shows in English instead of failing. A null value while
        /// Turkish is active makes TryGetValue throw ArgumentNullException.
        /// </summary>
        public static string Text(string value)
        {
            if (!Turkish) return value;
            String translated;
            return Words.TryGetValue(value, out translated) ? translated : value;
        }

        /// <summary>
        /// Filled by a collection initializer, which calls Add for each pair. A duplicated English
        /// key throws during type initialization and makes every UiLanguage member unusable, so
        /// each key must appear only once. The default string comparer is ordinal and
        /// case-sensitive, so keys must match the callers' text exactly, including punctuation such
        /// as the ellipsis character.
        /// </summary>
        private static readonly Dictionary<string, string> Words = new Dictionary<string, string>
        {
            { "Enter your product key. Online keys require an internet connection.", "Ürün anahtarınızı girin. Çevrimiçi anahtarlar için internet bağlantısı gerekir." },
            { "Your trial or offline license period has ended. Connect to the internet and restart DalviDex, or enter your product key. Restore and verification remain available.", "Deneme veya çevrimdışı lisans süresi doldu. İnternete bağlanıp uygulamayı yeniden açın veya ürün anahtarınızı girin. Geri yükleme ve doğrulama kullanılmaya devam eder." },
            { "Your trial or offline license period has ended. Connect to the internet or enter your product key. Restore, verification and recovery remain available.", "Deneme veya çevrimdışı lisans süresi doldu. İnternete bağlanın veya ürün anahtarınızı girin. Geri yükleme, doğrulama ve kurtarma lisans olmadan kullanılabilir." },
            { "DalviDex Activation", "DalviDex Etkinleştirme" },
            { "Activate", "Etkinleştir" },
            { "Continue limited", "Sınırlı devam et" },
            { "The product key could not be verified. Check the key and your internet connection.", "Ürün anahtarı doğrulanamadı. Anahtarı ve internet bağlantısını kontrol edin." },
            { "Convert an existing encrypted archive into an unencrypted disk image. No new backup is created. The output is not password protected.", "Mevcut şifreli yedeği şifresiz disk imajına dönüştürün. Yeni yedek alınmaz. Çıktı parola koruması taşımaz." },
            { "Dashboard", "Ana Sayfa" },
            { "Disk Image", "Disk İmajı" },
            { "Files & Windows", "Dosyalar ve Windows" },
            { "Windows Backups", "Windows Yedekleri" },
            { "Browse Backups", "Yedekleri Görüntüle" },
            { "Automatic Backup", "Otomatik Yedekleme" },
            { "Restore", "Geri Yükleme" },
            { "Disks", "Diskler" },
            { "Cloud Sources", "Bulut Kaynakları" },
            { "Ransomware Protection", "Fidye Yazılımı Koruması" },
            { "Tools", "Araçlar" },
            { "A directly writable mounted encrypted archive needs a signed virtual-storage driver. DalviDex keeps the encrypted original immutable; edits should be made in an exported VHD workspace and saved as a new archive.", "Şifreli arşivi yazılabilir sanal disk olarak bağlamak için imzalı depolama sürücüsü gerekir. Bu özellik henüz hazır değildir. Düzenlemeler dışarı aktarılan çalışma kopyasında yapılıp yeni arşiv olarak saklanmalıdır." },
            { "The Windows Task Scheduler runs DalviDex in the background. If the computer was off, Windows can run the missed task after startup.", "Windows Görev Zamanlayıcı DalviDex uygulamasını arka planda çalıştırır. Bilgisayar kapalıysa kaçırılan görev açılıştan sonra çalıştırılabilir." },
            { "Each successful job applies the selected retention period to completed DalviDex archives in that job's destination folder.", "Başarılı görevlerden sonra hedef klasördeki tamamlanmış arşivlere seçilen saklama süresi uygulanır." },
            { "Restore a Windows system archive after booting into DalviDex Recovery. The desktop application will not overwrite the Windows disk it is currently running from.", "DalviDex Recovery ortamından açıldıktan sonra Windows arşivini geri yükleyin. Çalışan Windows diskinin üzerine masaüstü uygulamasından yazılmaz." },
            { "Clone, migration, restore and secure erase permanently replace the selected target. DalviDex asks for confirmation immediately before starting.", "Klonlama, taşıma, geri yükleme ve güvenli silme hedefteki verileri kalıcı olarak değiştirir. İşlem başlamadan önce onayınız istenir." },
            { "The first job stores the complete folder. Later jobs store only new or changed files in dated encrypted vaults; existing recovery points are never rewritten.", "İlk görev klasörün tamamını saklar. Sonraki görevler yeni veya değişen dosyaları tarihli şifreli kasalarda saklar. Önceki kurtarma noktalarının üzerine yazılmaz." },
            { "Exact clone copies the disk layout. Smart Migration keeps the source read-only and creates right-sized NTFS volumes on the target.", "Klonlama disk düzenini kopyalar. Akıllı taşıma kaynağı salt okunur tutar ve hedefte uygun boyutlu NTFS bölümleri oluşturur." },
            { "Remove an existing DalviDex task by its schedule name.", "Mevcut DalviDex görevini plan adına göre kaldırın." },
            { "HDD overwrite is available here. SSD hardware sanitize only runs when DalviDex can verify controller support.", "HDD üzerine yazma kullanılabilir. SSD donanım silmesi yalnızca denetleyici desteği doğrulanırsa çalışır." },
            { "Decrypt a .dkf vault into a new empty folder.", ".dkf kasasını yeni ve boş bir klasöre çözün." },
            { "Select the target above. DalviDex verifies the archive before replacing the target disk.", "Yukarıdan hedef seçin. Hedef disk üzerine yazılmadan önce arşiv doğrulanır." },
            { "LOCAL CONTROL", "YEREL DENETİM" },
            { "VERIFICATION", "DOĞRULAMA" },
            { "RECOVERY", "KURTARMA" },
            { "On demand", "İsteğe bağlı" },
            { "Archive contents are authenticated and encrypted.", "Arşiv içeriği doğrulanır ve şifrelenir." },
            { "Read every encrypted block before recovery.", "Kurtarmadan önce tüm şifreli blokları doğrulayın." },
            { "Files, disks, and Windows recovery tools.", "Dosya, disk ve Windows kurtarma araçları." },
            { "Choose a complete disk image or an encrypted file and folder vault.", "Tam disk imajı veya şifreli dosya ve klasör kasası oluşturun." },
            { "Smart mode stores used NTFS areas. Full mode records every sector.", "Akıllı mod kullanılan NTFS/FAT32 alanını, tam mod ise bütün sektörleri kaydeder." },
            { "DalviDex does not resize or format the source. A data disk may be taken offline briefly for a consistent image and is returned to its previous state afterward.", "Kaynak disk yeniden boyutlandırılmaz veya biçimlendirilmez. Tutarlı imaj için kısa süre çevrimdışına alınabilir ve ardından önceki durumuna döndürülür." },
            { "File names and contents are encrypted. Select several files or browse inside folders before choosing one.", "Dosya adları ve içerikleri şifrelenir. Birden fazla dosya veya klasör seçebilirsiniz." },
            { "Capture the live Windows volume through a VSS snapshot for recovery from WinRE or WinPE.", "Çalışan Windows bölümünü VSS anlık görüntüsüyle yedekleyin; WinRE veya WinPE ortamından kurtarın." },
            { "Creating a vault reads your files and writes a new .dkf archive. It does not move or delete the originals.", "Kasa oluşturulurken dosyalar okunur ve yeni .dkf arşivine yazılır. Kaynak dosyalar taşınmaz veya silinmez." },
            { "DalviDex lists Windows-System archives in your last backup folder by date.", "Son yedek klasörünüzdeki Windows-System arşivleri tarihe göre listelenir." },
            { "Select a dated backup and open the recovery-media assistant.", "Tarihli bir yedek seçip kurtarma medyası yardımcısını açın." },
            { "Creating bootable Windows recovery media requires Microsoft Windows ADK and the WinPE add-on. DalviDex checks these components before any USB is changed.", "Önyüklenebilir kurtarma medyası için Windows ADK ve WinPE eklentisi gerekir. USB değiştirilmeden önce bu bileşenler kontrol edilir." },
            { "Disk images can be verified or exported to a raw image. File vaults restore into a new dated folder.", "Disk imajlarını doğrulayın veya şifresiz disk imajına dönüştürün. Dosya kasaları yeni, tarihli bir klasöre geri yüklenir." },
            { "Export an encrypted disk archive to a raw image for forensic tools or a virtual-disk workflow.", "Şifreli disk arşivini inceleme araçları veya sanal disk işlemleri için şifresiz disk imajına dönüştürün." },
            { "Back up the Google Drive desktop folder now or create a daily changed-files job.", "Google Drive masaüstü klasörünü şimdi yedekleyin veya değişen dosyalar için günlük plan oluşturun." },
            { "Protect downloaded iCloud content; daily jobs create immutable dated change sets.", "İndirilmiş iCloud içeriğini koruyun. Günlük planlar tarihli değişiklik arşivleri oluşturur." },
            { "Download Google Takeout, then select the extracted Photos folder.", "Google Takeout verilerinizi indirin ve çıkarılmış Fotoğraflar klasörünü seçin." },
            { "Upload an already encrypted archive to your own server or Cloudflare R2.", "Şifreli arşivinizi kendi sunucunuza veya Cloudflare R2'ye yükleyin." },
            { "Read the complete encrypted image and validate authentication tags.", "Şifreli imajın tamamını okuyup bütünlük etiketlerini doğrulayın." },
            { "Review product activation or open the separate recovery application.", "Ürün etkinleştirmesini inceleyin veya kurtarma uygulamasını açın." },
            { "Check the signed DalviDex release channel for a newer version.", "İmzalı DalviDex güncelleme kanalında yeni sürümü kontrol edin." },
            { "Error reports stay on this computer until you review and explicitly send one. File contents and identities are excluded.", "Hata raporları siz inceleyip göndermeyi onaylayana kadar bu bilgisayarda kalır. Dosya içerikleri ve kimlik bilgileri rapora eklenmez." },
            { "Recovery timeline", "Kurtarma zaman çizelgesi" },
            { "Start a backup", "Yedekleme başlat" },
            { "Disk image", "Disk imajı" },
            { "Files & folders", "Dosyalar ve klasörler" },
            { "Create image", "İmaj oluştur" },
            { "Back up selected disk", "Seçili diski yedekle" },
            { "Package raw image", "Ham imajı paketle" },
            { "What happens to the source?", "Kaynağa ne olur?" },
            { "Encrypted file vault", "Şifreli dosya kasası" },
            { "Select files", "Dosya seç" },
            { "Select folder", "Klasör seç" },
            { "Windows system backup", "Windows sistem yedeği" },
            { "Back up system volume", "Sistem bölümünü yedekle" },
            { "Open Recovery", "Kurtarmayı aç" },
            { "Source files stay where they are", "Kaynak dosyalar yerinde kalır" },
            { "System recovery points", "Sistem kurtarma noktaları" },
            { "View recovery points", "Kurtarma noktalarını görüntüle" },
            { "Create a new system backup", "Yeni sistem yedeği oluştur" },
            { "Recovery USB", "Kurtarma USB'si" },
            { "Prepare recovery USB", "Kurtarma USB'si hazırla" },
            { "Bootable media requirement", "Önyüklenebilir medya gereksinimi" },
            { "Open an archive", "Arşiv aç" },
            { "Verify disk image", "Disk imajını doğrula" },
            { "Open file vault", "Dosya kasasını aç" },
            { "Disk-image workspace", "Disk imajı çalışma alanı" },
            { "Export raw image", "Şifresiz disk imajına dönüştür" },
            { "Writable virtual disks", "Yazılabilir sanal diskler" },
            { "Backup schedule", "Yedekleme planı" },
            { "Create schedule", "Plan oluştur" },
            { "View schedules", "Planları görüntüle" },
            { "Manage schedules", "Planları yönet" },
            { "Remove schedule", "Planı kaldır" },
            { "Retention", "Saklama süresi" },
            { "Restore files and folders", "Dosya ve klasörleri geri yükle" },
            { "Restore a disk image", "Disk imajını geri yükle" },
            { "Restore selected disk", "Seçili diski geri yükle" },
            { "Recovery environment", "Kurtarma ortamı" },
            { "System disk recovery", "Sistem diski kurtarma" },
            { "Disk transfer", "Disk aktarımı" },
            { "Clone disk", "Diski klonla" },
            { "Smart Migration", "Akıllı taşıma" },
            { "Secure erase", "Güvenli silme" },
            { "Securely erase selected disk", "Seçili diski güvenle sil" },
            { "Target disk warning", "Hedef disk uyarısı" },
            { "Refresh disk list", "Disk listesini yenile" },
            { "Google Drive", "Google Drive" },
            { "Back up now", "Şimdi yedekle" },
            { "Daily incremental", "Günlük artımlı" },
            { "iCloud Drive and Photos", "iCloud Drive ve Fotoğraflar" },
            { "Back up Photos", "Fotoğrafları yedekle" },
            { "Google Photos export", "Google Fotoğraflar dışa aktarımı" },
            { "Select export folder", "Dışa aktarma klasörünü seç" },
            { "Incremental safety", "Artımlı yedek güvenliği" },
            { "Remote encrypted copies", "Uzak şifreli kopyalar" },
            { "Upload to FTPS", "FTPS'ye yükle" },
            { "Upload to R2", "R2'ye yükle" },
            { "Archive verification", "Arşiv doğrulama" },
            { "Verify disk archive", "Disk arşivini doğrula" },
            { "License and recovery", "Lisans ve kurtarma" },
            { "License", "Lisans" },
            { "Recovery", "Kurtarma" },
            { "Application updates", "Uygulama güncellemeleri" },
            { "Check for updates", "Güncellemeleri denetle" },
            { "Diagnostics and privacy", "Tanılama ve gizlilik" },
            { "Review error reports", "Hata raporlarını incele" },
            { "Backup type", "Yedekleme türü" },
            { "Compression", "Sıkıştırma" },
            { "Smart · used NTFS/FAT32 space", "Akıllı · kullanılan NTFS/FAT32 alanı" },
            { "Full · every sector", "Tam · tüm sektörler" },
            { "Balanced compression", "Dengeli sıkıştırma" },
            { "High compression", "Yüksek sıkıştırma" },
            { "Fast compression", "Hızlı sıkıştırma" },
            { "Ready", "Hazır" },
            { "No history yet", "Henüz geçmiş yok" },
            { "Completed operations will appear here.", "Tamamlanan işlemler burada görünecek." },
            { "Date", "Tarih" },
            { "Result", "Sonuç" },
            { "Operation", "İşlem" },
            { "English", "Türkçe" },
            { "Continue", "Devam" },
            { "Cancel", "İptal" },
            { "Close", "Kapat" },
            { "Name", "Ad" },
            { "Type", "Tür" },
            { "Size", "Boyut" },
            { "Folder", "Klasör" },
            { "File", "Dosya" },
            { "← Back", "← Geri" },
            { "Extract all…", "Tümünü çıkar…" },
            { "Verify archive", "Arşivi doğrula" },
            { "Archive password", "Arşiv parolası" },
            { "Password cannot be empty.", "Parola boş olamaz." },
            { "Passwords do not match.", "Parolalar eşleşmiyor." },
            { "Enter the password for your backup.", "Yedeğinizin şifresini girin." },
            { "Choose a long, unique archive password and keep it safe. Scheduled backup passwords are stored protected on this PC.", "Uzun ve benzersiz bir arşiv parolası seçin. Zamanlanmış görevlerin parolası bu bilgisayarda korumalı olarak saklanır." },
            { "Encrypted disk image", "Şifreli disk imajı" },
            { "Verify", "Doğrula" },
            { "Export image…", "İmajı dışarı aktar…" },
            { "Open Restore", "Geri yüklemeyi aç" },
            { "Select where the restored folder will be created", "Geri yüklenen klasörün oluşturulacağı konumu seçin" },
            { "Disk list refreshed", "Disk listesi yenilendi" },
            { "Operation failed", "İşlem başarısız" },
            { "Operation completed", "İşlem tamamlandı" },
            { "Archive Explorer", "Arşiv gezgini" },
            { "Archive verified", "Arşiv doğrulandı" },
            { "Every file record and authentication tag is valid.", "Bütün dosya kayıtları ve doğrulama etiketleri geçerli." },
            { "Disk image verified.", "Disk imajı doğrulandı." },
            { "Language", "Dil" },
            { "Apply", "Uygula" },
            { "Windows Security", "Windows Güvenliği" },
            { "Unknown", "Bilinmiyor" },
            { "Select the source data disk to migrate.", "Taşınacak kaynak veri diskini seçin." },
            { "Smart Migration target", "Akıllı taşıma hedefi" },
            { "Source disk", "Kaynak disk" },
            { "Target disk", "Hedef disk" },
            { "Username", "Kullanıcı adı" },
            { "Local folder", "Yerel klasör" },
            { "Schedule name", "Plan adı" },
            { "Frequency", "Sıklık" },
            { "Time", "Saat" },
            { "Day of week", "Haftanın günü" },
            { "Retention (days)", "Saklama (gün)" },
            { "Backup mode", "Yedekleme modu" },
            { "Remote target", "Uzak hedef" },
            { "Remote folder", "Uzak klasör" },
            { "Folder prefix", "Klasör öneki" },
            { "FTPS server", "FTPS sunucusu" },
            { "Select folder…", "Klasör seç…" },
            { "Create scheduled backup", "Otomatik yedek oluştur" },
            { "Scheduled backup", "Otomatik yedekleme" },
            { "Save a DalviDex archive locally and optionally upload it to a remote target.", "Şifreli arşivi yerel konuma kaydedin ve isterseniz uzak hedefe yükleyin." },
            { "The archive can be verified, restored to a physical disk, or exported into a virtual-disk workflow. Direct drive-letter mounting requires the DalviDex signed virtual-storage driver.", "Arşivi doğrulayabilir, fiziksel diske geri yükleyebilir veya sanal disk işlemleri için dışarı aktarabilirsiniz. Sürücü harfiyle doğrudan bağlama henüz kullanıma hazır değildir." },
            { "An operation is running. Wait for it to finish.", "Bir işlem sürüyor. Tamamlanmasını bekleyin." },
            { "Wait for the current operation to finish.", "Devam eden işlemin tamamlanmasını bekleyin." },
            { "DalviDexEngine.exe was not found. Run the installer again.", "DalviDex yedekleme bileşeni bulunamadı. Kurulumu yeniden çalıştırın." },
            { "Starting operation…", "İşlem başlatılıyor…" },
            { "Operation in progress…", "İşlem sürüyor…" },
            { "DalviDex Recovery was not found. Run the latest installer.", "DalviDex Kurtarma bulunamadı. Güncel kurulum paketini çalıştırın." },
            { "Smart Migration currently supports non-system NTFS data disks. Use system backup and DalviDex Recovery for Windows disks.", "Akıllı taşıma şu anda sistem dışındaki NTFS veri disklerini destekler. Windows için sistem yedeği ve DalviDex Kurtarma kullanın." },
            { "Enter a valid port.", "Geçerli bir bağlantı noktası girin." },
            { "Retention must be at least one day.", "Saklama süresi en az bir gün olmalıdır." },
            { "Schedule name, folder, time, and retention days are required.", "Plan adı, klasör, saat ve saklama süresi zorunludur." },
            { "FTPS server and username are required.", "FTPS sunucusu ve kullanıcı adı zorunludur." },
            { "R2 endpoint, bucket, and Access Key ID are required.", "R2 uç noktası, depolama alanı ve erişim anahtarı kimliği zorunludur." },
            { "No saved schedules.", "Kayıtlı plan yok." },
            { "Scheduled backups", "Otomatik yedekler" },
            { "Scheduling component was not found.", "Zamanlama bileşeni bulunamadı." },
            { "Scheduling component was not found. Run the latest installer.", "Zamanlama bileşeni bulunamadı. Güncel kurulum paketini çalıştırın." },
            { "Enter a server name or IP address:", "Sunucu adını veya IP adresini girin:" },
            { "FTPS username", "FTPS kullanıcı adı" },
            { "Username:", "Kullanıcı adı:" },
            { "FTPS port", "FTPS bağlantı noktası" },
            { "Port (default 21):", "Bağlantı noktası (varsayılan 21):" },
            { "FTPS password", "FTPS parolası" },
            { "FTPS user password:", "FTPS kullanıcı parolası:" },
            { "Remote folder (example: /backups):", "Uzak klasör (örnek: /backups):" },
            { "Select the folder for scheduled backups", "Otomatik yedeklerin kaydedileceği klasörü seçin" }
        };
    }

    static class LanguagePreference
    {
        /// <summary>
        /// Returns only "tr" or "en". The file's text is trimmed and lower-cased with the invariant
        /// culture, so a file holding " TR\r\n" yields "tr". Other content, or any exception while
        /// reading (missing file, denied access, bad path), falls through to the culture check: a
        /// de-DE culture gives "en" and a tr-TR culture gives "tr". The culture is read outside the
        /// try block, so a null culture throws NullReferenceException when the file gives no valid
        /// value.
        /// </summary>
        internal static string Resolve(string path, CultureInfo culture)
        {
            try
            {
                String value = File.ReadAllText(path).Trim().ToLowerInvariant();
                if (value == "tr" || value == "en") return value;
            }
            catch
            {
            }
            return culture.TwoLetterISOLanguageName == "tr" ? "tr" : "en";
        }

        /// <summary>
        /// Resolved anew on every get, so writing a new value to the file changes the language for
        /// later lookups without a restart.
        /// </summary>
        internal static string Current
        {
            get
            {
                // The choice is stored per user under LocalApplicationData\DalviDex\language.txt.
                // The current UI culture is used when that file gives no valid value.
                return Resolve(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "DalviDex", "language.txt"), CultureInfo.CurrentUICulture);
            }
        }
    }

    static partial class ModernFolderPicker
    {
        /// <summary>
        /// PreserveSig is false, so a failing HRESULT from the shell is raised as an exception
        /// instead of being returned. Show relies on this when it creates the start-folder item.
        /// </summary>
        [DllImport("shell32.dll", CharSet = CharSet.Unicode, PreserveSig = false)]
        static extern void SHCreateItemFromParsingName(
            String path,
            IntPtr bindContext,
            [MarshalAs(UnmanagedType.LPStruct)] Guid iid,
            out IShellItem item);

        /// <summary>
        /// This single member asks GetDisplayName for a file-system path, which ItemPath then reads
        /// as a Unicode string.
        /// </summary>
        enum DisplayName : uint { FileSystemPath = 0x80058000 }

        /// <summary>
        /// Bit flags that Show combines with | and clears with &amp; ~ when it adjusts the dialog's
        /// current options.
        /// </summary>
        [Flags]
        enum FileOpenOptions : uint
        {
            PickFolders = 0x00000020,
            ForceFileSystem = 0x00000040,
            NoChangeDirectory = 0x00000008,
            NoValidate = 0x00000100,
            FileMustExist = 0x00001000,
            PathMustExist = 0x00000800
        }

        /// <summary>
        /// Marshalled as two Unicode string pointers in declaration order, so the field order must
        /// not change. SetFileTypes receives an array of these.
        /// </summary>
        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
        struct FilterSpec { public String Name; public String Spec; }

        /// <summary>
        /// Methods are called through the COM vtable by position, so they must stay declared in
        /// this order even though only GetDisplayName is called here. Any ComImport method without
        /// PreserveSig turns a failing HRESULT into an exception.
        /// </summary>
        [ComImport]
        [Guid("43826D1E-E718-42EE-BC55-A1E261C37BFE")]
        [InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
        interface IShellItem
        {
            void BindToHandler(
                IntPtr bindContext,
                [MarshalAs(UnmanagedType.LPStruct)] Guid handler,
                [MarshalAs(UnmanagedType.LPStruct)] Guid iid,
                out IntPtr result);
            void GetParent(out IShellItem parent);
            void GetDisplayName(DisplayName name, out IntPtr value);
            void GetAttributes(uint mask, out uint attributes);
            void Compare(IShellItem other, uint hint, out int order);
        }

        /// <summary>
        /// Show comes first because the dialog interface inherits it from its base interface. The
        /// remaining methods follow in vtable order, and inserting, removing or reordering any of
        /// them would make calls reach the wrong native method.
        /// </summary>
        [ComImport]
        [Guid("42F85136-DB7E-439C-85F1-E4075D135FC8")]
        [InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
        interface IFileDialog
        {
            /// <summary>
            /// PreserveSig returns the raw HRESULT, so Show can tell cancellation apart from a real
            /// failure without catching an exception.
            /// </summary>
            [PreserveSig]
            int Show(IntPtr owner);
            /// <summary>
            /// SizeParamIndex ties the marshalled array length to count, so count must equal the
            /// number of filters passed.
            /// </summary>
            void SetFileTypes(uint count, [MarshalAs(UnmanagedType.LPArray, SizeParamIndex = 0)] FilterSpec[] filters);
            void SetFileTypeIndex(uint index);
            void GetFileTypeIndex(out uint index);
            void Advise(IntPtr events, out uint cookie);
            void Unadvise(uint cookie);
            void SetOptions(FileOpenOptions options);
            void GetOptions(out FileOpenOptions options);
            void SetDefaultFolder(IShellItem item);
            void SetFolder(IShellItem item);
            void GetFolder(out IShellItem item);
            void GetCurrentSelection(out IShellItem item);
            void SetFileName([MarshalAs(UnmanagedType.LPWStr)] String name);
            void GetFileName([MarshalAs(UnmanagedType.LPWStr)] out String name);
            void SetTitle([MarshalAs(UnmanagedType.LPWStr)] String title);
            void SetOkButtonLabel([MarshalAs(UnmanagedType.LPWStr)] String text);
            void SetFileNameLabel([MarshalAs(UnmanagedType.LPWStr)] String text);
            void GetResult(out IShellItem item);
            void AddPlace(IShellItem item, int location);
            void SetDefaultExtension([MarshalAs(UnmanagedType.LPWStr)] String extension);
            void Close(int errorCode);
            void SetClientGuid([MarshalAs(UnmanagedType.LPStruct)] Guid guid);
            void ClearClientData();
            void SetFilter(IntPtr filter);
        }

        /// <summary>
        /// Returns null for a null item. The shell allocates the path string with the COM task
        /// allocator, so the finally block frees it even when copying it to a managed string
        /// throws.
        /// </summary>
        static String ItemPath(IShellItem item)
        {
            if (item == null) return null;
            IntPtr value; item.GetDisplayName(DisplayName.FileSystemPath, out value);
            try { return Marshal.PtrToStringUni(value); }
            finally { Marshal.FreeCoTaskMem(value); }
        }

        /// <summary>
        /// Maps the dialog's raw result to an existing folder, checking in this order. An existing
        /// directory is returned as is, and an existing file yields its parent folder. A path whose
        /// last segment equals folderLabel (case-insensitive) yields its parent; this is the case
        /// when the user presses the button without editing the pre-filled name. Example:
        /// C:\Backups\Select this folder with that label returns C:\Backups. Anything else throws,
        /// with the message in the active language.
        /// </summary>
        internal static String ResolveFolderSelection(String accepted, String folderLabel)
        {
            if (String.IsNullOrWhiteSpace(accepted)) throw new InvalidOperationException(UiLanguage.Turkish ? "Seçilen klasör belirlenemedi. İşlem başlatılmadı." : "The selected folder could not be determined. No operation was started.");
            // Relative input is resolved against the process working directory, and full paths
            // from the dialog come through normalized.
            var fullPath = Path.GetFullPath(accepted);
            // Checked first, so a real folder that carries the label's name is returned itself and
            // not its parent.
            if (Directory.Exists(fullPath)) return fullPath;
            // A file typed or clicked in the dialog means its containing folder was wanted.
            if (File.Exists(fullPath))
            {
                var parent = Path.GetDirectoryName(fullPath);
                if (Directory.Exists(parent)) return parent;
            }
            if (String.Equals(Path.GetFileName(fullPath), folderLabel, StringComparison.OrdinalIgnoreCase))
            {
                var parent = Path.GetDirectoryName(fullPath);
                if (Directory.Exists(parent)) return parent;
            }
            throw new InvalidOperationException(UiLanguage.Turkish ? "Seçilen klasör bulunamadı. Klasörün içine girip Bu klasörü seç düğmesine basın." : "Selected folder not found. Open the folder and click Select this folder.");
        }

        /// <summary>
        /// Opens the common item dialog as a folder chooser and returns the chosen folder's full
        /// path, or null when the user cancels. Other failures surface as exceptions. The COM
        /// objects are released in finally whether the call returns normally or throws.
        /// </summary>
        public static String Show(System.Windows.Forms.IWin32Window owner, String title, String initialPath)
        {
            IFileDialog dialog = null;
            IShellItem initial = null, picked = null;
            try
            {
                dialog = (IFileDialog)new FileOpenDialogCom();
                FileOpenOptions options;
                // Starts from the dialog's current options, so only the flags named below change.
                dialog.GetOptions(out options);
                // Without FileMustExist and PickFolders the dialog accepts the preset
                // Name text and returns it joined to the current folder.
                options &= ~(FileOpenOptions.FileMustExist | FileOpenOptions.PickFolders);
                // NoChangeDirectory leaves the process working directory as it was. PathMustExist
                // still requires the folder part of a typed path to exist.
                dialog.SetOptions(options | FileOpenOptions.ForceFileSystem | FileOpenOptions.NoChangeDirectory | FileOpenOptions.NoValidate | FileOpenOptions.PathMustExist);
                // Windows shows its normal Name box and Files-of-type row.
                // Provide one universal type.
                dialog.SetFileTypes(1, new[] { new FilterSpec { Name = "All files", Spec = "*.*" } });
                // Callers pass English titles. A title missing from the lookup table appears
                // unchanged.
                dialog.SetTitle(UiLanguage.Text(title));
                // Captured once and reused for the button, the name box and the later match, so
                // all three agree even though each Turkish check rereads the preference file.
                String commitLabel = UiLanguage.Turkish ? "Bu klasörü seç" : "Select this folder";
                dialog.SetOkButtonLabel(commitLabel);
                dialog.SetFileNameLabel(UiLanguage.Turkish ? "Klasör" : "Folder");
                // Pre-filling the name box lets the user confirm with the button alone.
                // ResolveFolderSelection later strips this text back off the returned path.
                dialog.SetFileName(commitLabel);
                // An empty or missing start folder is skipped, which leaves the dialog at its own
                // default location. If the folder disappears between this check and the call,
                // SHCreateItemFromParsingName throws.
                if (!String.IsNullOrWhiteSpace(initialPath) && Directory.Exists(initialPath))
                {
                    SHCreateItemFromParsingName(initialPath, IntPtr.Zero, typeof(IShellItem).GUID, out initial);
                    // SetFolder opens the dialog at this folder on every call, not only as a
                    // fallback default.
                    dialog.SetFolder(initial);
                }

                // A null owner shows the dialog without a parent window.
                int hr = dialog.Show(owner == null ? IntPtr.Zero : owner.Handle);
                const int Canceled = unchecked((int)0x800704C7);
                // Cancellation is the only failing HRESULT treated as a normal outcome. Any other
                // negative value is thrown as an exception, and non-negative values go on to read
                // the result.
                if (hr == Canceled) return null;
                if (hr < 0) Marshal.ThrowExceptionForHR(hr);
                dialog.GetResult(out picked);
                // ItemPath may return null, which ResolveFolderSelection rejects with an
                // exception.
                return ResolveFolderSelection(ItemPath(picked), commitLabel);
            }
            finally
            {
                // Each reference is released only if it was obtained, because any earlier step may
                // have thrown before the assignment.
                if (picked != null) Marshal.ReleaseComObject(picked);
                if (initial != null) Marshal.ReleaseComObject(initial);
                if (dialog != null) Marshal.ReleaseComObject(dialog);
            }
        }
    }
}
