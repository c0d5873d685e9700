/*
 * Collects backup-split and writable-vault settings in a bilingual dialog, and also holds
 * standalone helpers: JSON control files that carry a running, paused or cancel command for an
 * operation, a reader that asks a physical disk for its 512-byte NVMe health log through
 * DeviceIoControl and decodes a few fields, and two painted controls. The dialog keeps its state
 * only in its controls, and callers read the result through computed properties once it closes
 * with OK. Each control-file read, write and delete first passes the path through Valid, so only
 * operation-*.json files lying directly in one of the two roots are touched.
 */
using System;
using System.Drawing;
using System.Windows.Forms;

namespace DalviDex
{
    /// <summary>
    /// The public properties are computed from the controls on every read, so they reflect whatever
    /// the user left set when the dialog closed.
    /// </summary>
    internal sealed class SplitOptionsDialog : Form
    {
        CheckBox enabled, writable;
        NumericUpDown amount, capacityAmount;
        ComboBox unit, capacityUnit;
        /// <summary>
        /// Without allowWritable the writable checkbox is never created, and this stays false.
        /// </summary>
        public bool Writable { get { return writable != null && writable.Checked; } }
        /// <summary>
        /// Without the capacity controls the result falls back to 20 GiB. Otherwise the amount is
        /// multiplied by 1 GiB for index 1 (GB) or 1 MiB for MB, e.g. 20 GB gives 21474836480;
        /// checked makes an overflow throw instead of wrapping.
        /// </summary>
        public long Capacity { get { return capacityAmount == null ? 20L * 1024 * 1024 * 1024 : checked((long)capacityAmount.Value * (capacityUnit.SelectedIndex == 1 ? 1024L * 1024 * 1024 : 1024L * 1024)); } }
        /// <summary>
        /// Zero means "do not split", and it is returned whenever a writable vault is chosen or the
        /// split box is cleared. Example: 2 GB gives 2 * 1073741824 = 2147483648.
        /// </summary>
        public long Bytes { get { return Writable || !enabled.Checked ? 0 : checked((long)amount.Value * (unit.SelectedIndex == 1 ? 1024L * 1024 * 1024 : 1024L * 1024)); } }
        /// <summary>
        /// Picks the Turkish or English text according to UiLanguage.Turkish at the moment of the
        /// call.
        /// </summary>
        static string T(string en, string tr) { return UiLanguage.Turkish ? tr : en; }

        public SplitOptionsDialog(long current, Icon icon, bool allowWritable = false, bool currentWritable = false, long currentCapacity = 20L * 1024 * 1024 * 1024)
        {
            Text = T("Advanced backup options", "Gelişmiş yedekleme seçenekleri"); Icon = icon; StartPosition = FormStartPosition.CenterParent;
            ClientSize = new Size(570, 355); FormBorderStyle = FormBorderStyle.FixedDialog; MaximizeBox = false; MinimizeBox = false;
            Font = new Font("Segoe UI", 10); BackColor = Color.FromArgb(247, 249, 250);
            enabled = new CheckBox { Text = T("Split the backup into parts", "Yedeği parçalara böl"), Location = new Point(24, 25), Size = new Size(510, 30), Checked = current > 0 };
            var amountLabel = new Label { Text = T("Maximum part size", "En fazla parça boyutu"), Location = new Point(24, 75), Size = new Size(230, 25) };
            amount = new NumericUpDown { Location = new Point(255, 72), Size = new Size(140, 30), Minimum = 1, Maximum = 1048576, Value = 50, ThousandsSeparator = true };
            unit = new ComboBox { Location = new Point(410, 72), Size = new Size(110, 30), DropDownStyle = ComboBoxStyle.DropDownList };
            unit.Items.AddRange(new object[] { "MB", "GB" }); unit.SelectedIndex = 0;
            if (current > 0)
            {
                // An incoming size is shown in GB only when it is a whole number of GiB. Example:
                // 2147483648 shows as 2 GB, but 1.5 GiB (1610612736) shows as 1536 MB. The value
                // is then clamped into 1..Maximum.
                unit.SelectedIndex = current % (1024L * 1024 * 1024) == 0 ? 1 : 0;
                amount.Value = Math.Min(amount.Maximum, Math.Max(1, current / (unit.SelectedIndex == 1 ? 1024L * 1024 * 1024 : 1024L * 1024)));
            }
            // The size inputs are usable only while splitting is on. The handler is also run once
            // right away so the initial state matches the checkbox.
            Action change = delegate { amount.Enabled = unit.Enabled = enabled.Checked; };
            enabled.CheckedChanged += delegate { change(); };
            change();
            var sizeNote = new Label { Text = T("For example: 50 MB or 2 GB. Parts stay encrypted. Keep the first .dk2/.dkf file and all .dp parts together when restoring. MB and GB use binary sizes (1024). FAT32 targets need parts smaller than 4 GB. Split archives require DalviDex 1.0.7 or newer, including on your recovery USB.", "Örneğin 50 MB veya 2 GB. Parçalar şifreli kalır. Geri yüklerken ilk .dk2/.dkf dosyasını ve tüm .dp parçalarını aynı klasörde tutun. MB ve GB, 1024 tabanlıdır. FAT32 hedefte parçalar 4 GB'tan küçük olmalıdır. Parçalı yedekler için kurtarma USB'si de dahil DalviDex 1.0.7 veya sonrası gerekir."), Location = new Point(24, 120), Size = new Size(520, 145), ForeColor = Color.FromArgb(96, 112, 137) };
            var apply = new Button { Text = T("Apply", "Uygula"), Location = new Point(340, 302), Size = new Size(100, 34) };
            apply.Click += delegate
            {
                // The largest accepted part is exactly 1 TiB, the same as 1048576 MB, so a large
                // GB amount is refused here. Throwing keeps DialogResult unset, which leaves the
                // dialog open after the message.
                try { if (Bytes > 1024L * 1024 * 1024 * 1024) throw new Exception(T("Maximum part size is 1 TB.", "En fazla parça boyutu 1 TB olabilir.")); DialogResult = DialogResult.OK; }
                catch (Exception ex) { MessageBox.Show(this, ex.Message, Text); }
            };
            var cancelSplit = new Button { Text = T("Cancel", "Vazgeç"), Location = new Point(450, 302), Size = new Size(95, 34), DialogResult = DialogResult.Cancel };
            Controls.AddRange(new Control[] { enabled, amountLabel, amount, unit, sizeNote, apply, cancelSplit });
            AcceptButton = apply; CancelButton = cancelSplit;
            // This optional section enlarges the dialog and moves both buttons below the vault
            // controls. The writable and capacity fields stay null when it is skipped.
            if (allowWritable)
            {
                ClientSize = new Size(570, 545); apply.Top = cancelSplit.Top = 494;
                writable = new CheckBox { Text = T("Create as a writable encrypted vault", "Yazılabilir şifreli kasa olarak oluştur"), Location = new Point(24, 278), Size = new Size(520, 30), Checked = currentWritable };
                var capLabel = new Label { Text = T("Vault capacity", "Kasa kapasitesi"), Location = new Point(24, 320), Size = new Size(225, 28) };
                // The capacity amount and unit follow the same whole-GiB rule as the part size.
                // The default of 20 GiB becomes 20 GB, and 1.5 GiB becomes 1536 MB.
                capacityAmount = new NumericUpDown { Location = new Point(255, 316), Size = new Size(140, 30), Minimum = 1, Maximum = 65536, Value = 20, ThousandsSeparator = true }; capacityUnit = new ComboBox { Location = new Point(410, 316), Size = new Size(110, 30), DropDownStyle = ComboBoxStyle.DropDownList }; capacityUnit.Items.AddRange(new object[] { "MB", "GB" }); capacityUnit.SelectedIndex = currentCapacity % (1024L * 1024 * 1024) == 0 ? 1 : 0; capacityAmount.Value = Math.Min(capacityAmount.Maximum, Math.Max(1, currentCapacity / (capacityUnit.SelectedIndex == 1 ? 1024L * 1024 * 1024 : 1024L * 1024)));
                var writableNote = new Label { Text = T("For manual file/folder backups only. Creates .dkv: add, edit or delete files after opening it as a drive. Changes update the vault. It grows as needed; capacity is not reserved. Writable vaults cannot be split into parts or used for Windows system recovery.", "Yalnızca elle başlatılan dosya/klasör yedekleri içindir. .dkv oluşturur: sürücü olarak açıp dosya ekleyebilir, düzenleyebilir ve silebilirsiniz. Değişiklikler kasayı günceller. Kasa gerektiği kadar büyür; kapasite önceden ayrılmaz. Parçalara bölünemez ve Windows sistem kurtarmasında kullanılamaz."), Location = new Point(24, 365), Size = new Size(520, 118), ForeColor = Color.FromArgb(96, 112, 137) };
                // Writable and split exclude each other. A writable vault locks the split controls
                // and unlocks the capacity controls, and the reverse happens when it is cleared.
                Action refresh = delegate { enabled.Enabled = !Writable; amount.Enabled = unit.Enabled = !Writable && enabled.Checked; capacityUnit.Enabled = capacityAmount.Enabled = capLabel.Enabled = Writable; };
                bool rememberedSplit = enabled.Checked;
                // Turning writable on clears the split box but stores its previous state. Turning
                // writable off restores that state, so the user's split choice survives a round
                // trip.
                writable.CheckedChanged += delegate { if (Writable) { rememberedSplit = enabled.Checked; enabled.Checked = false; } else enabled.Checked = rememberedSplit; refresh(); };
                // A writable starting state clears the split box before the refresh handler is
                // attached. The earlier change handler still fires, and the explicit refresh below
                // then sets the final enabled states.
                if (Writable) enabled.Checked = false;
                // Both this handler and the change handler run on CheckedChanged. Refresh runs
                // later, so its result wins.
                enabled.CheckedChanged += delegate { refresh(); };
                Controls.AddRange(new Control[] { writable, capLabel, capacityAmount, capacityUnit, writableNote });
                refresh();
            }
            // Every control added so far, including the optional vault section, moves down 130
            // pixels and the client height grows by the same amount before the header call.
            foreach (Control c in Controls) c.Top += 130;
            ClientSize = new Size(ClientSize.Width, ClientSize.Height + 130);
            DialogDesign.Header(this, T("Backup options", "Yedekleme seçenekleri"), T("Choose your backup format and storage settings.", "Yedek biçimini ve saklama seçeneklerini belirleyin."), 125);
            DialogDesign.Apply(this);
        }
    }

    internal static class OperationControl
    {
        /// <summary>
        /// Scheduled operations use a machine-wide "Controls" folder, and interactive ones use a
        /// per-user "Operations" folder.
        /// </summary>
        public static string Root(bool scheduled) { return System.IO.Path.Combine(Environment.GetFolderPath(scheduled ? Environment.SpecialFolder.CommonApplicationData : Environment.SpecialFolder.LocalApplicationData), "DalviDex", scheduled ? "Controls" : "Operations"); }
        /// <summary>
        /// A new GUID-named file is created and starts with the command "running". The returned
        /// path is the handle that the other methods take.
        /// </summary>
        public static string Create(bool scheduled) { string root = Root(scheduled); System.IO.Directory.CreateDirectory(root); string path = System.IO.Path.Combine(root, "operation-" + Guid.NewGuid().ToString("N") + ".json"); Write(path, "running"); return path; }
        /// <summary>
        /// A path is accepted only if its name starts with "operation-", its extension is exactly
        /// ".json", and its fully resolved folder equals one of the two roots, compared
        /// case-insensitively. Any exception from path parsing counts as invalid.
        /// </summary>
        public static bool Valid(string path) { try { return !string.IsNullOrEmpty(path) && System.IO.Path.GetFileName(path).StartsWith("operation-", StringComparison.Ordinal) && System.IO.Path.GetExtension(path) == ".json" && (string.Equals(System.IO.Path.GetDirectoryName(System.IO.Path.GetFullPath(path)), Root(true), StringComparison.OrdinalIgnoreCase) || string.Equals(System.IO.Path.GetDirectoryName(System.IO.Path.GetFullPath(path)), Root(false), StringComparison.OrdinalIgnoreCase)); } catch { return false; } }
        /// <summary>
        /// An invalid path, an unreadable file, bad JSON or a missing "command" key all yield an
        /// empty string rather than an exception.
        /// </summary>
        public static string Read(string path) { if (!Valid(path)) return ""; try { return Convert.ToString(new System.Web.Script.Serialization.JavaScriptSerializer().Deserialize<System.Collections.Generic.Dictionary<string, object>>(System.IO.File.ReadAllText(path))["command"]); } catch { return ""; } }
        /// <summary>
        /// Only the three known commands are accepted. The JSON is written to a uniquely named temp
        /// file and then swapped in with Replace, or Move when the target does not exist yet, so
        /// readers see either the old or the new file. The finally block deletes a temp file left
        /// behind by a failure.
        /// </summary>
        public static void Write(string path, string command) { if (!Valid(path) || Array.IndexOf(new[] { "running", "paused", "cancel" }, command) < 0) throw new ArgumentException("Invalid operation control."); string temp = path + ".tmp-" + Guid.NewGuid().ToString("N"); try { System.IO.File.WriteAllText(temp, new System.Web.Script.Serialization.JavaScriptSerializer().Serialize(new { command }), System.Text.Encoding.UTF8); if (System.IO.File.Exists(path)) System.IO.File.Replace(temp, path, null); else System.IO.File.Move(temp, path); } finally { if (System.IO.File.Exists(temp)) System.IO.File.Delete(temp); } }
        /// <summary>
        /// Delete errors are swallowed, so removal is best effort.
        /// </summary>
        public static void Remove(string path) { if (Valid(path)) { try { System.IO.File.Delete(path); } catch { } } }
    }
    internal static class NvmeHealth
    {
        [System.Runtime.InteropServices.DllImport("kernel32.dll", SetLastError = true, CharSet = System.Runtime.InteropServices.CharSet.Unicode)] static extern Microsoft.Win32.SafeHandles.SafeFileHandle CreateFile(string name, uint access, uint share, IntPtr security, uint creation, uint flags, IntPtr template);
        [System.Runtime.InteropServices.DllImport("kernel32.dll", SetLastError = true)] static extern bool DeviceIoControl(Microsoft.Win32.SafeHandles.SafeFileHandle handle, uint code, IntPtr input, uint inputSize, IntPtr output, uint outputSize, out uint returned, IntPtr overlap);
        static void Put(byte[] buffer, int offset, uint value) { Array.Copy(BitConverter.GetBytes(value), 0, buffer, offset, 4); }
        /// <summary>
        /// Reads a 16-byte little-endian counter. It returns null when the high 8 bytes are nonzero
        /// or the low value exceeds long.MaxValue, so the result is either a long or null.
        /// </summary>
        static object Counter(byte[] buffer, int offset) { for (int i = 8; i < 16; i++) if (buffer[offset + i] != 0) return null; ulong value = BitConverter.ToUInt64(buffer, offset); return value <= long.MaxValue ? (object)unchecked((long)value) : null; }
        internal static System.Collections.Generic.Dictionary<string, object> Decode(byte[] log)
        {
            if (log == null || log.Length != 512) throw new ArgumentException("Invalid NVMe health log length.");
            // Bytes 1–2 hold the temperature in kelvin. Values outside 173–473 K become null, and
            // others are shifted by 273, e.g. 310 K gives 37.
            int kelvin = BitConverter.ToUInt16(log, 1);
            return new System.Collections.Generic.Dictionary<string, object> { { "Temperature", kelvin >= 173 && kelvin <= 473 ? (object)(kelvin - 273) : null }, { "Wear", (int)log[5] }, { "PowerOnHours", Counter(log, 128) }, { "MediaErrors", Counter(log, 160) }, { "Failure", log[0] != 0 } };
        }
        internal static System.Collections.Generic.Dictionary<string, object> Read(int number)
        {
            // Opens the physical disk for generic read, shared for read and write, and only if it
            // already exists. Every failure path below returns null rather than throwing.
            using (var disk = CreateFile("\\\\.\\PhysicalDrive" + number, 0x80000000, 3, IntPtr.Zero, 3, 0, IntPtr.Zero))
            {
                if (disk.IsInvalid) return null;
                IntPtr p = System.Runtime.InteropServices.Marshal.AllocHGlobal(560);
                try
                {
                    uint got;
                    byte[] q = new byte[12];
                    System.Runtime.InteropServices.Marshal.Copy(q, 0, p, 12);
                    const uint IOCTL_STORAGE_GET_DEVICE_NUMBER = 0x002D1080, IOCTL_STORAGE_QUERY_PROPERTY = 0x002D1400, NvmeQuery = 50;
                    // Confirms that the opened handle reports the same device number that was
                    // requested before any log query is sent. The first 12 bytes were zeroed
                    // beforehand.
                    if (!DeviceIoControl(disk, IOCTL_STORAGE_GET_DEVICE_NUMBER, IntPtr.Zero, 0, p, 12, out got, IntPtr.Zero) || got < 12) return null;
                    System.Runtime.InteropServices.Marshal.Copy(p, q, 0, 12);
                    if (BitConverter.ToUInt32(q, 4) != number) return null;
                    byte[] request = new byte[560];
                    // Builds a 560-byte query: the property id and query type come first, and from
                    // offset 8 a protocol-specific block whose data offset of 40 and length of 512
                    // place the log at byte 8 + 40 = 48.
                    Put(request, 0, NvmeQuery); Put(request, 4, 0); Put(request, 8, 3); Put(request, 12, 2);
                    Put(request, 16, 2); Put(request, 24, 40); Put(request, 28, 512);
                    System.Runtime.InteropServices.Marshal.Copy(request, 0, p, request.Length);
                    if (!DeviceIoControl(disk, IOCTL_STORAGE_QUERY_PROPERTY, p, 560, p, 560, out got, IntPtr.Zero) || got < 48) return null;
                    byte[] output = new byte[560];
                    System.Runtime.InteropServices.Marshal.Copy(p, output, 0, output.Length);
                    uint version = BitConverter.ToUInt32(output, 0), size = BitConverter.ToUInt32(output, 4);
                    uint protocol = BitConverter.ToUInt32(output, 8), dataType = BitConverter.ToUInt32(output, 12);
                    uint length = BitConverter.ToUInt32(output, 24), logSize = BitConverter.ToUInt32(output, 28);
                    // The reply must carry the expected 48-byte descriptor, echo the protocol and
                    // data-type values sent, and give a data offset of 40–512 and a log length of
                    // at least 512. The offset plus 8 plus 512 must fit within both the returned
                    // byte count and the buffer, so in practice only offset 40 (log at bytes
                    // 48–559) passes.
                    if (version != 48 || size != 48 || protocol != 3 || dataType != 2 || length < 40 || length > 512 || logSize < 512 || 8u + length + 512u > got || 8u + length + 512u > output.Length) return null;
                    byte[] log = new byte[512]; Array.Copy(output, 8 + (int)length, log, 0, 512);
                    return Decode(log);
                }
                finally { System.Runtime.InteropServices.Marshal.FreeHGlobal(p); }
            }
        }
    }
    internal sealed class SafeCard : Panel
    {
        public SafeCard() { BackColor = Color.White; Padding = new Padding(20); Margin = new Padding(0, 0, 0, 14); }
        /// <summary>
        /// The border is drawn at Width-1 and Height-1 so its right and bottom edges stay inside
        /// the panel.
        /// </summary>
        protected override void OnPaint(PaintEventArgs e) { base.OnPaint(e); using (var pen = new Pen(Color.FromArgb(213, 221, 228))) e.Graphics.DrawRectangle(pen, 0, 0, Width - 1, Height - 1); }
    }
    internal sealed class BackupTimeline : Control
    {
        public bool Turkish { get { return UiLanguage.Turkish; } }
        public BackupTimeline() { DoubleBuffered = true; Height = 112; BackColor = Color.White; }
        protected override void OnPaint(PaintEventArgs e)
        {
            base.OnPaint(e);
            // Twenty-four bars share the width minus 12 pixels on each side, with 5-pixel gaps.
            // Example: Width 400 gives width 376 and bar (376 - 115) / 24 = 10.
            int days = 24, gap = 5, width = Math.Max(120, Width - 24), bar = Math.Max(5, (width - (gap * (days - 1))) / days), x = 12;
            for (int i = 0; i < days; i++)
            {
                // Heights come from a fixed pattern rather than from data: 20 + (i * 17 mod 42),
                // with every seventh bar drawn 76 high in the darker color. Bars grow upward from
                // y = 82, just above the axis line at 84.
                int height = 20 + (i * 17 % 42); if (i % 7 == 0) height = 76;
                Color color = i % 7 == 0 ? Color.FromArgb(14, 124, 134) : (i % 5 == 0 ? Color.FromArgb(155, 166, 158) : Color.FromArgb(111, 183, 189));
                using (var brush = new SolidBrush(color)) e.Graphics.FillRectangle(brush, x, 82 - height, bar, height);
                x += bar + gap;
            }
            using (var line = new Pen(Color.FromArgb(213, 221, 228))) e.Graphics.DrawLine(line, 12, 84, Width - 12, 84);
            // The right-hand label is measured so that its right edge ends 12 pixels from the
            // control's edge.
            using (var brush = new SolidBrush(Color.FromArgb(95, 114, 133))) { e.Graphics.DrawString(Turkish ? "30 gün önce" : "30 days ago", Font, brush, 12, 90); string right = Turkish ? "bugün" : "today"; SizeF size = e.Graphics.MeasureString(right, Font); e.Graphics.DrawString(right, Font, brush, Width - 12 - size.Width, 90); }
        }
    }
}
