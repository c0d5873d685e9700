/*
 * Collects the password that protects or opens a backup, optionally bound to a key file, and
 * offers a chooser for scheduled-backup protection. KeyPasswordDialog validates the input and
 * exposes the result through Password. That result is the plain password, the value from
 * KeyFileSecurity.Combine when creating, or an SDXOPEN2 string from PublicBackupKey.Opening when
 * unlocking. PublicBackupKey.Choose drives the scheduled-plan flow. It imports an .sdxlock through
 * Read, builds one by running DalviDexEngine.exe with an SDXOPEN2 value from an unlock dialog, or
 * falls back to a confirm-mode dialog, and returns the chosen credential or null.
 */
using System;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Windows.Forms;
namespace DalviDex {
    /// <summary>
    /// Password is set only on the path that also sets DialogResult to OK, so callers must check
    /// the result before reading it.
    /// </summary>
    internal class KeyPasswordDialog : Form {
        private readonly TextBox pass = new TextBox(), repeat = new TextBox();
        private readonly TextBox path = new TextBox();
        private readonly CheckBox key = new CheckBox();
        private readonly Label error = new Label();
        public string Password { get; private set; }
        private static string T(string en, string tr) { return UiLanguage.Turkish ? tr : en; }
        /// <summary>
        /// When confirm is true, the form adds a repeat field, a visible Create key button and a
        /// taller client area (610 instead of 535). The bottom buttons are placed from
        /// ClientSize.Height, so they stay below the extra row.
        /// </summary>
        public KeyPasswordDialog(bool confirm) {
            Text = "DalviDex · " + T(confirm ? "Protect your backup" : "Unlock your backup", confirm ? "Yedeğinizi koruyun" : "Yedeğinizi açın");
            ClientSize = new Size(600, confirm ? 610 : 535); StartPosition = FormStartPosition.CenterParent; FormBorderStyle = FormBorderStyle.FixedDialog; MaximizeBox = MinimizeBox = false; Font = new Font("Segoe UI", 10);
            BackColor = Color.FromArgb(247, 249, 250);
            Controls.Add(new Label { Text = T(confirm ? "Create a password" : "Enter your password", confirm ? "Parola oluşturun" : "Parolanızı girin"), Location = new Point(24, 22), Size = new Size(550, 46), Font = new Font("Segoe UI", 22, FontStyle.Bold), ForeColor = Color.FromArgb(21, 40, 59) });
            Controls.Add(new Label { Text = T("Password", "Parola"), Location = new Point(24, 87), Size = new Size(550, 24) });
            pass.SetBounds(24, 115, 550, 30); pass.UseSystemPasswordChar = true; Controls.Add(pass);
            // y is the top of the next free row. Each block adds its own height, so the key
            // controls and notes shift down by 75 pixels in confirm mode.
            int y = 160;
            if (confirm) { Controls.Add(new Label { Text = T("Repeat password", "Parolayı tekrar girin"), Location = new Point(24, y), Size = new Size(550, 24) }); repeat.SetBounds(24, y + 28, 550, 30); repeat.UseSystemPasswordChar = true; Controls.Add(repeat); y += 75; }
            // repeat is toggled too, although in unlock mode it was never added to the form.
            CheckBox show = new CheckBox { Text = T("Show password", "Parolayı göster"), Location = new Point(24, y), Size = new Size(550, 26) }; show.CheckedChanged += delegate { pass.UseSystemPasswordChar = repeat.UseSystemPasswordChar = !show.Checked; }; Controls.Add(show); y += 40;
            key.Text = T("Require password + key file", "Parola + anahtar dosyası kullan"); key.SetBounds(24, y, 550, 26); Controls.Add(key); y += 34;
            // The path box is read-only, so its text comes only from the Select and Create
            // buttons.
            path.SetBounds(24, y, 340, 30); path.ReadOnly = true;
            Button select = new Button { Text = T("Select key", "Anahtar seç"), Location = new Point(376, y - 2), Size = new Size(95, 34), Enabled = false };
            Button create = new Button { Text = T("Create key", "Oluştur"), Location = new Point(479, y - 2), Size = new Size(95, 34), Enabled = false, Visible = confirm };
            path.Enabled = false;
            // Enabling create has no visible effect in unlock mode, because it stays hidden.
            key.CheckedChanged += delegate { path.Enabled = select.Enabled = create.Enabled = key.Checked; };
            select.Click += delegate {
                using (OpenFileDialog d = new OpenFileDialog { AutoUpgradeEnabled = false, Filter = "DalviDex key|*.sdxkey|All files|*.*", Title = T("Select your original key file", "Asıl anahtar dosyanızı seçin") }) if (d.ShowDialog(this) == DialogResult.OK) path.Text = d.FileName;
            };
            create.Click += delegate {
                // The suggested name carries a timestamp down to the second, so two keys created
                // in different seconds get different default names.
                using (SaveFileDialog d = new SaveFileDialog { AutoUpgradeEnabled = false, Filter = "DalviDex key|*.sdxkey", DefaultExt = "sdxkey", FileName = "DalviDex-key-" + DateTime.Now.ToString("yyyyMMdd-HHmmss") + ".sdxkey", OverwritePrompt = true }) {
                    if (d.ShowDialog(this) != DialogResult.OK) return;
                    // OverwritePrompt would still let the user confirm a replacement. This check
                    // refuses any existing file, so an earlier key is never replaced.
                    if (File.Exists(d.FileName)) { MessageBox.Show(this, T("Choose a new file name; existing keys are never overwritten.", "Yeni dosya adı seçin; var olan anahtarın üzerine yazılmaz.")); return; }
                    // If creation fails, the warning is shown and path keeps its previous text.
                    try { KeyFileSecurity.Create(d.FileName); path.Text = d.FileName; } catch (Exception ex) { MessageBox.Show(this, ex.Message, "DalviDex", MessageBoxButtons.OK, MessageBoxIcon.Warning); }
                }
            };
            Controls.AddRange(new Control[] { path, select, create }); y += 48;
            Controls.Add(new Label { Text = T("Optional key file: both the password and this exact file are required. If the key is lost, the password alone cannot recover the backup. Keep a separate safe copy. Plans store the combined credential with Windows protection on this PC.", "Anahtar seçerseniz hem parola hem aynı anahtar dosyası gerekir. Anahtar kaybolursa parola tek başına yedeği kurtaramaz. Ayrı, güvenli bir kopya saklayın. Planlar birleşik erişim bilgisini bu bilgisayarda Windows korumasıyla saklar."), Location = new Point(24, y), Size = new Size(550, 92), ForeColor = Color.FromArgb(95, 114, 133) });
            error.SetBounds(24, y + 96, 550, 40); error.ForeColor = Color.DarkRed; Controls.Add(error);
            Button ok = new Button {
                Text = T(confirm ? "Continue" : "Unlock", confirm ? "Devam" : "Yedeği aç"), Location = new Point(394, ClientSize.Height - 58), Size = new Size(180, 36),
                BackColor = Color.FromArgb(14, 124, 134), ForeColor = Color.White, FlatStyle = FlatStyle.Flat
            };
            // The checks run in order: empty password, then a mismatch (confirm mode only), then a
            // missing key path. The first failure is shown and the dialog stays open, because
            // DialogResult is not set.
            ok.Click += delegate {
                if (string.IsNullOrEmpty(pass.Text)) error.Text = T("Enter a password.", "Parola girin.");
                else if (confirm && pass.Text != repeat.Text) error.Text = T("Passwords do not match.", "Parolalar eşleşmiyor.");
                else if (key.Checked && string.IsNullOrEmpty(path.Text)) error.Text = T("Select your key file.", "Anahtar dosyanızı seçin.");
                else try {
                    // Any exception while reading the key file, such as a missing or short file,
                    // becomes one generic damaged-key message. Password keeps its old value.
                    Password = key.Checked ? (confirm ? KeyFileSecurity.Combine(pass.Text, path.Text) : PublicBackupKey.Opening(pass.Text, path.Text)) : pass.Text;
                    // Setting DialogResult on a modal form closes it and returns OK to ShowDialog.
                    DialogResult = DialogResult.OK;
                } catch { error.Text = T("The key file could not be read or is damaged.", "Anahtar dosyası okunamadı veya bozuk."); }
            };
            // Cancel closes the form through its DialogResult without touching Password.
            Button cancel = new Button { Text = T("Cancel", "Vazgeç"), DialogResult = DialogResult.Cancel, Location = new Point(270, ClientSize.Height - 58), Size = new Size(110, 36) };
            foreach (Button b in new[] { select, create, cancel }) { b.FlatStyle = FlatStyle.Flat; b.FlatAppearance.BorderColor = Color.FromArgb(205, 216, 223); b.ForeColor = Color.FromArgb(21, 40, 59); b.BackColor = Color.White; }
            Controls.AddRange(new Control[] { ok, cancel }); AcceptButton = ok; CancelButton = cancel;
            // Focus is requested on Shown, because the text box cannot take focus before the form
            // is displayed.
            Shown += delegate { pass.Focus(); };
        }
    }
    internal static class PublicBackupKey {
        internal static string T(string en, string tr) { return UiLanguage.Turkish ? tr : en; }
        /// <summary>
        /// Combine's result is discarded, so the call matters only when it throws for a bad file or
        /// password. The value built here packs bytes 8 through 39 of the key file as base64,
        /// together with the plain password, into JSON. That JSON is UTF-8 encoded and
        /// base64-wrapped behind the SDXOPEN2: prefix, which Choose's export handler requires. A
        /// file shorter than 40 bytes makes BlockCopy throw.
        /// </summary>
        internal static string Opening(string password, string path) {
            KeyFileSecurity.Combine(password, path);
            byte[] all = File.ReadAllBytes(path);
            byte[] canary = new byte[32]; Buffer.BlockCopy(all, 8, canary, 0, 32);
            try { return "SDXOPEN2:" + Convert.ToBase64String(System.Text.Encoding.UTF8.GetBytes(new System.Web.Script.Serialization.JavaScriptSerializer().Serialize(new { canary = Convert.ToBase64String(canary), password }))); }
            finally { Array.Clear(all, 0, all.Length); Array.Clear(canary, 0, canary.Length); }
        }

        internal static string Read(string path, out string fingerprint) {
            var json = new System.Web.Script.Serialization.JavaScriptSerializer();
            string raw = File.ReadAllText(path, System.Text.Encoding.UTF8);
            var value = json.Deserialize<System.Collections.Generic.Dictionary<string, object>>(raw);
            // The lookups run before validation, so a missing "public" entry or bad base64 throws
            // here rather than giving the InvalidDataException message.
            byte[] pub = Convert.FromBase64String(Convert.ToString(value["public"]));
            string computed;
            using (var sha = System.Security.Cryptography.SHA256.Create()) computed = BitConverter.ToString(sha.ComputeHash(pub)).Replace("-", "").ToLowerInvariant();
            // The file is accepted only if it has exactly four entries, a 32-byte public key,
            // version 2, this exact suite name, and a fingerprint equal to the lowercase
            // 64-hex-character SHA-256 of the public bytes.
            if (pub.Length != 32 || value.Count != 4 || Convert.ToInt32(value["version"]) != 2 || Convert.ToString(value["suite"]) != "X25519-HKDF-SHA256-AES256GCM" || Convert.ToString(value["fingerprint"]) != computed) throw new InvalidDataException(T("Invalid encryption-only key.", "Geçersiz kilitleme anahtarı."));
            // The raw file text is wrapped unchanged behind SDXLOCK2:, and the verified
            // fingerprint is handed back for the user to confirm.
            fingerprint = computed; return "SDXLOCK2:" + Convert.ToBase64String(System.Text.Encoding.UTF8.GetBytes(raw));
        }
        /// <summary>
        /// Each button that closes the form with OK sets result first. Any other close returns
        /// null.
        /// </summary>
        internal static string Choose(IWin32Window owner) {
            using (Form f = new Form { Text = T("Scheduled backup protection", "Otomatik yedek koruması"), ClientSize = new Size(620, 460), StartPosition = FormStartPosition.CenterParent, FormBorderStyle = FormBorderStyle.FixedDialog, MaximizeBox = false, MinimizeBox = false, BackColor = Color.FromArgb(247, 249, 250), Font = new Font("Segoe UI", 10) }) {
                // A missing or unreadable executable only leaves the default icon.
                try { f.Icon = System.Drawing.Icon.ExtractAssociatedIcon(System.IO.Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "DalviDex.exe")); } catch { }
                string result = null;
                Label title = new Label { Text = T("Keep the opening key off this PC", "Açma anahtarını bu bilgisayarda tutmayın"), Location = new Point(24, 22), Size = new Size(570, 60), Font = new Font("Segoe UI", 19, FontStyle.Bold) };
                Label sub = new Label { Text = T("An encryption-only .sdxlock can create backups but cannot open them. Keep the original .sdxkey and password separately. Create the .sdxlock once from your opening key.", "Kilitleme dosyası (.sdxlock) yedek oluşturur, yedekleri açamaz. Asıl .sdxkey dosyasını ve parolayı ayrı güvenli yerde tutun. Kilitleme dosyasını açma anahtarınızdan bir kez oluşturun."), Location = new Point(24, 94), Size = new Size(570, 96) };
                Label note = new Label { Text = T("This mode creates full backups. Previous copies are kept; automatic deletion, duplicate removal and cloud upload are unavailable in this version.", "Bu mod tam yedek oluşturur. Eski kopyalar korunur; bu sürümde otomatik silme, aynı yedeği kaldırma ve buluta yükleme uygulanmaz."), Location = new Point(24, 200), Size = new Size(570, 75), ForeColor = Color.FromArgb(95, 114, 133) };
                // The click handler imports a key only after the user confirms the shown
                // fingerprint with OK. A parse or validation error is shown as a message and the
                // form stays open for another try.
                Button import = new Button { Text = T("Select encryption-only key", "Kilitleme anahtarını seç"), Location = new Point(24, 292), Size = new Size(275, 42), BackColor = Color.Teal, ForeColor = Color.White, FlatStyle = FlatStyle.Flat };
                import.Click += delegate { using (OpenFileDialog d = new OpenFileDialog { Filter = "DalviDex encryption-only key|*.sdxlock" }) if (d.ShowDialog(f) == DialogResult.OK) try { string fp; string v = Read(d.FileName, out fp); if (MessageBox.Show(f, T("Confirm recipient fingerprint:", "Alıcı parmak izini doğrulayın:") + "\n\n" + fp + "\n\n" + note.Text, "DalviDex", MessageBoxButtons.OKCancel, MessageBoxIcon.Information) == DialogResult.OK) { result = v; f.DialogResult = DialogResult.OK; } } catch (Exception ex) { MessageBox.Show(f, ex.Message); } };
                Button export = new Button { Text = T("Create encryption-only key", "Kilitleme anahtarı oluştur"), Location = new Point(315, 292), Size = new Size(275, 42) };
                // An unlock-mode dialog is reused here to collect the opening key. A plain
                // password has no SDXOPEN2: prefix, so it is rejected, and the user must tick the
                // key-file option and pick the original file.
                export.Click += delegate {
                    using (KeyPasswordDialog open = new KeyPasswordDialog(false)) {
                        if (open.ShowDialog(f) != DialogResult.OK) return;
                        if (!open.Password.StartsWith("SDXOPEN2:", StringComparison.Ordinal)) { MessageBox.Show(f, T("Select the original .sdxkey and enter its password.", "Asıl .sdxkey dosyasını seçip parolasını girin.")); return; }
                        using (SaveFileDialog sfd = new SaveFileDialog { Filter = "DalviDex encryption-only key|*.sdxlock", DefaultExt = "sdxlock", FileName = "DalviDex.sdxlock" }) {
                            if (sfd.ShowDialog(f) != DialogResult.OK) return;
                            if (File.Exists(sfd.FileName)) { MessageBox.Show(f, T("Choose a new filename.", "Yeni bir dosya adı seçin.")); return; }
                            try {
                                export.Enabled = false;
                                // The credential travels over standard input because of
                                // --password-stdin. Only the quoted output path appears on the
                                // command line.
                                ProcessStartInfo si = new ProcessStartInfo(System.IO.Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "DalviDexEngine.exe"), "--password-stdin export-lock --out " + WindowsCommandLine.Quote(sfd.FileName)) {
                                    UseShellExecute = false, CreateNoWindow = true, RedirectStandardInput = true, RedirectStandardOutput = true, RedirectStandardError = true
                                };
                                using (System.Diagnostics.Process p = System.Diagnostics.Process.Start(si)) {
                                    // Both output streams are drained asynchronously before stdin
                                    // is written, so a full pipe cannot stall the engine while
                                    // this side waits. Closing stdin marks the end of the
                                    // credential.
                                    var err = p.StandardError.ReadToEndAsync(); var sout = p.StandardOutput.ReadToEndAsync(); p.StandardInput.WriteLine(open.Password); p.StandardInput.Close();
                                    // After 60 seconds the engine is killed, with any kill failure
                                    // ignored, and the TimeoutException is shown by the catch
                                    // below.
                                    if (!p.WaitForExit(60000)) { try { p.Kill(); } catch { } throw new TimeoutException(); }
                                    // err.Result waits for the error stream to finish, so the
                                    // message holds the engine's full stderr text.
                                    if (p.ExitCode != 0) throw new IOException(err.Result);
                                }
                                // Creating the .sdxlock does not select it. The user still has to
                                // pick it with the import button, which verifies its fingerprint.
                                MessageBox.Show(f, T("Encryption-only key created. Select it to protect this plan.", "Kilitleme anahtarı oluşturuldu. Plan için bu dosyayı seçin."));
                            } catch (Exception ex) { MessageBox.Show(f, ex.Message); } finally { export.Enabled = true; }
                        }
                    }
                };
                // This falls back to a confirm-mode dialog, whose Password is either the plain
                // password or the combined key-file credential.
                Button password = new Button { Text = T("Use password / legacy key instead", "Parola / eski anahtar yöntemini kullan"), Location = new Point(24, 356), Size = new Size(390, 36) };
                password.Click += delegate { using (KeyPasswordDialog d = new KeyPasswordDialog(true)) if (d.ShowDialog(f) == DialogResult.OK) { result = d.Password; f.DialogResult = DialogResult.OK; } };
                Button cancel = new Button { Text = T("Cancel", "Vazgeç"), Location = new Point(474, 402), Size = new Size(116, 34), DialogResult = DialogResult.Cancel };
                foreach (Button b in new[] { export, password, cancel }) { b.FlatStyle = FlatStyle.Flat; b.FlatAppearance.BorderColor = Color.FromArgb(205, 216, 223); b.ForeColor = Color.FromArgb(21, 40, 59); b.BackColor = Color.White; }
                // Escape cancels through CancelButton. No AcceptButton is set, so Enter does not
                // close the chooser.
                f.Controls.AddRange(new Control[] { title, sub, note, import, export, password, cancel }); f.CancelButton = cancel; return f.ShowDialog(owner) == DialogResult.OK ? result : null;
            }
        }
    }
}
