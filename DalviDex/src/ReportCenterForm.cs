/*
 * Shows locally stored diagnostic reports in a list with a read-only text preview, and lets the
 * user send, export or delete the selected one or change the report server address. Every action
 * works on the full path taken from the selected list item, and send and delete call LoadReports
 * afterwards so the list and preview match the files Diagnostics lists again. A checkbox writes
 * the automatic-reporting setting straight to Diagnostics, while a two-second timer refreshes the
 * delivery status label until the form closes. DiagnosticEndpointForm is the small dialog that
 * collects a trimmed address, which the endpoint handler assigns to Diagnostics.Endpoint.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Text;
using System.Windows.Forms;

namespace DalviDex
{
    /// <summary>
    /// Kullanıcının alınmış hataları internetten bağımsız şekilde görmesini,
    /// istediğinde bilgileri dışarı aktarmasını ve seçili raporu onunla göndermesini
    /// sağlayan ana tanılama merkezi.
    /// </summary>
    internal sealed class ReportCenterForm : Form
    {
        /// <summary>
        /// Each item is a KeyValuePair whose key is the file name shown in the list and whose value
        /// is the full path that the preview and every button use.
        /// </summary>
        private readonly ListBox reports = new ListBox();
        private readonly TextBox preview = new TextBox();

        public ReportCenterForm()
        {
            Text = "DalviDex Tanılama ve Hata Raporları";
            StartPosition = FormStartPosition.CenterParent;
            ClientSize = new Size(900, 560);
            MinimumSize = new Size(760, 480);
            Font = new Font("Segoe UI", 9F);
            var info = new Label
                {
                    Text = "Raporlar otomatik gönderilmez. Seçtiğiniz raporun hata türü ve sürüm bilgileri yalnızca Gönder düğmesiyle iletilir. Mesaj ve dosya yolları gönderilmez.",
                    Dock = DockStyle.Top,
                    Height = 48,
                    Padding = new Padding(12, 12, 12, 0)
                };
            // The left panel with the report list starts about 270 pixels wide, and the preview
            // fills the right panel.
            var split = new SplitContainer { Dock = DockStyle.Fill, SplitterDistance = 270 };
            reports.Dock = DockStyle.Fill;
            preview.Dock = DockStyle.Fill;
            preview.Multiline = true;
            preview.ReadOnly = true;
            preview.ScrollBars = ScrollBars.Both;
            preview.WordWrap = true;
            preview.Font = new Font("Consolas", 9F);
            split.Panel1.Controls.Add(reports);
            split.Panel2.Controls.Add(preview);
            // The bar starts at the form's width, so the right-anchored close button keeps its
            // 12-pixel margin when the docked bar follows the form.
            var bottom = new Panel { Dock = DockStyle.Bottom, Height = 52, Width = ClientSize.Width };
            // Fixed locations place the four action buttons left to right with 9 pixels between
            // them: 12 + 165 + 9 = 186, 186 + 120 + 9 = 315, and 315 + 75 + 9 = 399.
            var send = new Button { Text = "Seçili raporu gönder", Location = new Point(12, 10), Size = new Size(165, 32) };
            var export = new Button { Text = "Dışarı aktar…", Location = new Point(186, 10), Size = new Size(120, 32) };
            var delete = new Button { Text = "Sil", Location = new Point(315, 10), Size = new Size(75, 32) };
            var endpoint = new Button { Text = "Sunucu adresi", Location = new Point(399, 10), Size = new Size(120, 32) };
            var close = new Button { Text = "Kapat", DialogResult = DialogResult.OK, Anchor = AnchorStyles.Top | AnchorStyles.Right, Location = new Point(798, 10), Size = new Size(90, 32) };
            bottom.Controls.AddRange(new Control[] { send, export, delete, endpoint, close });
            // Starts from the current automatic setting; the handler below stores each change at
            // once, with no confirmation or save step.
            var automatic = new CheckBox { Text = UiLanguage.Turkish ? "Güvenli hata bilgilerini otomatik gönder (isteğe bağlı)" : "Automatically send safe diagnostics (optional)", Checked = Diagnostics.AutomaticEnabled, Dock = DockStyle.Top, Height = 34, Padding = new Padding(12, 0, 0, 0) };
            automatic.CheckedChanged += delegate { Diagnostics.AutomaticEnabled = automatic.Checked; };
            // The label's first text is replaced here by a language-dependent one.
            info.Text = UiLanguage.Turkish
                ? "Hata kategorisi, sayısal kodlar, Windows ve sürüm bilgileri paylaşılır. Ham mesaj, yollar, parolalar ve dosya içeriği gönderilmez. Otomatik gönderim varsayılan olarak kapalıdır."
                : "Shared diagnostics contain error categories, numeric codes, Windows and app versions. Raw messages, paths, passwords and file contents are excluded. Automatic reporting is off by default.";
            var delivery = new Label { Text = Diagnostics.AutomaticStatusText(), Dock = DockStyle.Top, Height = 38, Padding = new Padding(12, 4, 0, 0) };
            // Polls the status text every 2000 ms; stopping and disposing the timer on close ends
            // updates to the closed form's label.
            var statusTimer = new Timer { Interval = 2000 };
            statusTimer.Tick += delegate { delivery.Text = Diagnostics.AutomaticStatusText(); };
            FormClosed += delegate { statusTimer.Stop(); statusTimer.Dispose(); };
            statusTimer.Start();
            // Docking is laid out from the last added control backwards: first the bottom bar,
            // then info, the checkbox and the status label stacked from the top, so the split
            // added first fills whatever space is left.
            Controls.Add(split);
            Controls.Add(delivery);
            Controls.Add(automatic);
            Controls.Add(info);
            Controls.Add(bottom);
            // Reads the whole selected file as UTF-8 on every selection change; when the list is
            // cleared and nothing is selected, the preview is emptied instead. Read errors are not
            // caught here.
            reports.SelectedIndexChanged += delegate { preview.Text = Selected() == null ? "" : File.ReadAllText(Selected(), Encoding.UTF8); };
            send.Click += delegate
            {
                string value = Selected();
                // Nothing happens without a selection, and nothing is sent unless the user answers
                // Yes.
                if (value == null) return;
                if (MessageBox.Show(this, "Hata alanı, hata türü, uygulama ve Windows sürümü DalviDex destek sunucusuna gönderilsin mi? Mesaj, dosya yolları ve dosya içerikleri gönderilmez.", "Hata raporu", MessageBoxButtons.YesNo, MessageBoxIcon.Question) != DialogResult.Yes) return;
                try
                {
                    // On success the list is reloaded, which also clears the preview and reselects
                    // the first report; any exception is shown with its message passed through
                    // Diagnostics.Sanitize.
                    Diagnostics.Send(value);
                    LoadReports();
                    MessageBox.Show(this, "Rapor gönderildi.");
                }
                catch (Exception ex)
                {
                    MessageBox.Show(this, "Rapor gönderilemedi ve bilgisayarda saklanmaya devam edecek:\n" + Diagnostics.Sanitize(ex.Message), "DalviDex", MessageBoxButtons.OK, MessageBoxIcon.Error);
                }
            };
            export.Click += delegate
            {
                string value = Selected();
                if (value == null) return;
                // Suggests the report's own file name; the copy overwrites an existing target, and
                // the local report stays where it is.
                using (var dialog = new SaveFileDialog { Filter = "DalviDex diagnostic report|*.sdr", FileName = Path.GetFileName(value) })
                    if (dialog.ShowDialog(this) == DialogResult.OK) File.Copy(value, dialog.FileName, true);
            };
            delete.Click += delegate
            {
                string value = Selected();
                if (value == null) return;
                // The file is deleted only after a Yes, and the list is then reloaded so the
                // removed path cannot stay selected.
                if (MessageBox.Show(this, "Seçili yerel rapor silinsin mi?", "DalviDex", MessageBoxButtons.YesNo, MessageBoxIcon.Warning) == DialogResult.Yes)
                {
                    File.Delete(value);
                    LoadReports();
                }
            };
            endpoint.Click += delegate
            {
                // The dialog is prefilled with the current address; the setter may throw for a
                // value it refuses, and that message is shown to the user.
                using (var form = new DiagnosticEndpointForm(Diagnostics.Endpoint))
                    if (DialogDesign.Show(form, this) == DialogResult.OK)
                        try { Diagnostics.Endpoint = form.Value; }
                        catch (Exception ex) { MessageBox.Show(this, ex.Message); }
            };
            LoadReports();
        }

        private string Selected()
        {
            // Returns the full path of the selected item, or null when nothing is selected, which
            // every handler checks first.
            return reports.SelectedItem == null ? null : ((KeyValuePair<string, string>)reports.SelectedItem).Value;
        }

        private void LoadReports()
        {
            // Clearing the items and the preview first means a run with no pending reports leaves
            // both empty.
            reports.Items.Clear();
            preview.Clear();
            foreach (string path in Diagnostics.PendingReports())
                reports.Items.Add(new KeyValuePair<string, string>(Path.GetFileName(path), path));
            // DisplayMember makes the list show only the file name; selecting index 0 fires the
            // selection handler and fills the preview.
            reports.DisplayMember = "Key";
            if (reports.Items.Count > 0) reports.SelectedIndex = 0;
        }
    }

    internal sealed class DiagnosticEndpointForm : Form
    {
        private readonly TextBox value = new TextBox();

        /// <summary>
        /// Leading and trailing spaces are trimmed each time the value is read.
        /// </summary>
        public string Value { get { return value.Text.Trim(); } }

        public DiagnosticEndpointForm(string current)
        {
            Text = "Hata raporu sunucusu";
            StartPosition = FormStartPosition.CenterParent;
            ClientSize = new Size(560, 160);
            FormBorderStyle = FormBorderStyle.FixedDialog;
            MinimizeBox = false;
            MaximizeBox = false;
            Controls.Add(new Label { Text = "HTTPS rapor adresi:", Location = new Point(18, 18), AutoSize = true });
            value.Location = new Point(18, 48);
            value.Width = 520;
            value.Text = current;
            // The buttons' DialogResult values close the dialog with OK or Cancel, and
            // AcceptButton and CancelButton bind them to Enter and Escape.
            Button save = new Button { Text = "Kaydet", DialogResult = DialogResult.OK, Location = new Point(358, 105), Size = new Size(85, 30) };
            Button cancel = new Button { Text = "İptal", DialogResult = DialogResult.Cancel, Location = new Point(453, 105), Size = new Size(85, 30) };
            Controls.AddRange(new Control[] { value, save, cancel });
            AcceptButton = save;
            CancelButton = cancel;
        }
    }
}
