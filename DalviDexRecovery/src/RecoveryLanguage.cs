using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Windows.Forms;

namespace DalviDexRecovery
{
    /// <summary>
    /// Turns the English control texts of the recovery windows into Turkish. WinPE has no user
    /// profile, so the choice comes from the language.txt that the recovery media builder copies
    /// beside the program, and from the culture when that file gives no valid value.
    /// </summary>
    internal static class RecoveryLanguage
    {
        internal static bool Turkish { get { return DalviDex.LanguagePreference.Resolve(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "language.txt"), CultureInfo.CurrentUICulture) == "tr"; } }

        /// <summary>
        /// Only exact whole-string matches are translated, once, when the form is built; texts set
        /// later (the disk status column, which Restore compares with its English value, and the
        /// state line) are not reached. "Repair boot" keeps its name, as the Turkish boot-file
        /// message calls the button by it.
        /// </summary>
        private static readonly Dictionary<string, string> Words = new Dictionary<string, string>
        {
            { "DalviDex Recovery", "DalviDex Kurtarma" },
            { "Restore an archive to a target disk in the recovery environment. All target data will be erased.", "Kurtarma ortamında arşivi hedef diske geri yükleyin. Hedefteki tüm veriler silinir." },
            { "Model / Serial", "Model / seri" }, { "Type", "Tür" }, { "Bus", "Veri yolu" }, { "Capacity", "Kapasite" }, { "Status", "Durum" },
            { "Refresh disks", "Diskleri yenile" },
            { "Create full disk backup", "Tam disk yedeği oluştur" },
            { "NVMe SSD Sanitize", "NVMe SSD güvenli silme" },
            { "SATA SSD Sanitize", "SATA SSD güvenli silme" },
            { "Restore disk archive", "Disk arşivini geri yükle" },
            { "Restore system volume", "Sistem bölümünü geri yükle" },
            { "Restore Windows to disk", "Windows'u diske geri yükle" },
            { "Ready", "Hazır" },
            { "Windows volume", "Windows bölümü" },
            { "Restored Windows volume letter (for example C:):", "Geri yüklenen Windows bölümünün harfi (örnek: C:):" },
            { "EFI system volume", "EFI sistem bölümü" },
            { "FAT32 EFI volume letter (for example S:):", "FAT32 EFI bölümünün harfi (örnek: S:):" },
            { "Continue", "Devam" },
            { "Cancel", "İptal" }
        };

        internal static void Localize(Form form) { if (Turkish) Translate(form); }

        private static void Translate(Control control)
        {
            string translated;
            // Text boxes are skipped so the log and typed input are never replaced.
            if (!(control is TextBox) && Words.TryGetValue(control.Text, out translated)) control.Text = translated;
            ListView list = control as ListView;
            if (list != null) foreach (ColumnHeader header in list.Columns) if (Words.TryGetValue(header.Text, out translated)) header.Text = translated;
            foreach (Control child in control.Controls) Translate(child);
        }
    }
}
