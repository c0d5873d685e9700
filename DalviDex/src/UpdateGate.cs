/*
 * Checks for application updates, verifies them, downloads them and launches the installer; the
 * file also defines the dialog that edits the metadata address and an error-report dialog. Check
 * and CheckAtStartup run Fetch on a BackgroundWorker. Fetch reads the metadata address from a file
 * under common application data, or uses the built-in one. It downloads a signed envelope,
 * verifies it with an embedded RSA public key and validates the version, hash and package URL.
 * Back on the UI thread, a newer version goes to DownloadAndLaunch, either at once or through
 * OfferWhenIdle, which waits until no operation or helper process is running. DownloadAndLaunch
 * downloads the setup with a progress dialog, checks its SHA-256 and file version against the
 * signed data, then starts it silently.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.IO;
using System.Net;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Runtime.Serialization.Formatters.Binary;
using System.Security.Authentication;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Security.Principal;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Web.Script.Serialization;
using System.Windows.Forms;
using Microsoft.VisualBasic;
using Microsoft.Win32;
using Microsoft.Win32.SafeHandles;

namespace DalviDex
{
    internal static class UpdateGate
    {
        /// <summary>
        /// Compared as a Version against the fetched version and sent in the User-Agent header.
        /// </summary>
        private const string Current = ProductRelease.Version;
        /// <summary>
        /// Used whenever no update.url file exists.
        /// </summary>
        private const string OfficialUrl = "https://updates.example/stable/update.json.sig";

        /// <summary>
        /// Picks Turkish or English text depending on UiLanguage.Turkish; every user-facing message
        /// in this class goes through it.
        /// </summary>
        private static string T(string en, string tr)
        {
            return UiLanguage.Turkish ? tr : en;
        }

        /// <summary>
        /// Path of the file holding an override metadata address, read by both Configure and Fetch;
        /// the getter creates the DalviDex folder on every access so reads and writes always have a
        /// directory.
        /// </summary>
        private static string UrlFile
        {
            get
            {
                string dir = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "DalviDex");
                Directory.CreateDirectory(dir);
                return Path.Combine(dir, "update.url");
            }
        }

        /// <summary>
        /// Reads the embedded resource as an XML RSA key string each time Verify runs.
        /// </summary>
        private static string PublicKey
        {
            get
            {
                using (Stream s = Assembly.GetExecutingAssembly().GetManifestResourceStream("DalviDex.License.PublicKey"))
                using (StreamReader r = new StreamReader(s))
                    return r.ReadToEnd();
            }
        }

        /// <summary>
        /// The envelope is "payload.signature", both parts Base64. The signature must be an RSA
        /// SHA-256 signature over the raw payload bytes, which are then parsed as a UTF-8 JSON
        /// object of strings. Returns true only when the keys version, url and sha256 are all
        /// present. Any exception, such as bad Base64 or non-string JSON values, returns false.
        /// data can be non-null on a false result when keys are missing.
        /// </summary>
        private static bool Verify(string envelope, out Dictionary<string, string> data)
        {
            data = null;
            try
            {
                string[] p = envelope.Trim().Split('.');
                // Base64 has no dots, so exactly two parts means one payload and one signature.
                if (p.Length != 2) return false;
                byte[] payload = Convert.FromBase64String(p[0]), sig = Convert.FromBase64String(p[1]);
                RSACryptoServiceProvider rsa = new RSACryptoServiceProvider();
                rsa.FromXmlString(PublicKey);
                // The signature is checked before deserialising, so JSON that fails verification
                // is never parsed.
                if (!rsa.VerifyData(payload, "SHA256", sig)) return false;
                data = new JavaScriptSerializer().Deserialize<Dictionary<string, string>>(Encoding.UTF8.GetString(payload));
                return data.ContainsKey("version") && data.ContainsKey("url") && data.ContainsKey("sha256");
            }
            catch { return false; }
        }

        /// <summary>
        /// Shows the stored or official address. On OK it saves only an absolute https URI,
        /// normalised through AbsoluteUri. Other input throws ArgumentException to the caller and
        /// leaves the file unchanged, as Cancel does.
        /// </summary>
        public static void Configure(Form owner)
        {
            string current = File.Exists(UrlFile) ? File.ReadAllText(UrlFile).Trim() : OfficialUrl;
            using (UpdateUrlForm form = new UpdateUrlForm(current))
            { if (form.ShowDialog(owner) != DialogResult.OK) return;
              Uri u; if (!Uri.TryCreate(form.Value, UriKind.Absolute, out u) || u.Scheme != "https") throw new ArgumentException(T("Only HTTPS update metadata is accepted.", "Yalnızca HTTPS güncelleme adresi kabul edilir.")); File.WriteAllText(UrlFile, u.AbsoluteUri, Encoding.UTF8); }
        }

        /// <summary>
        /// Runs on a worker thread and throws on any failure; Check reports the exception and
        /// CheckAtStartup ignores it.
        /// </summary>
        private static Dictionary<string, string> Fetch()
        {
            // Sets the process-wide protocol list to TLS 1.2 only, which affects every later
            // ServicePointManager-based request in the process.
            ServicePointManager.SecurityProtocol = SecurityProtocolType.Tls12;
            string url = File.Exists(UrlFile) ? File.ReadAllText(UrlFile).Trim() : OfficialUrl;
            // The stored file can be edited outside Configure, so the scheme is checked again
            // here.
            Uri source; if (!Uri.TryCreate(url, UriKind.Absolute, out source) || source.Scheme != "https") throw new InvalidOperationException(T("Only HTTPS update metadata is accepted.", "Yalnızca HTTPS güncelleme adresi kabul edilir."));
            string envelope;
            // no-cache asks intermediaries not to serve a stale copy of the metadata.
            using (TimedClient c = new TimedClient()) { c.Headers[HttpRequestHeader.UserAgent] = "DalviDex/" + Current; c.Headers[HttpRequestHeader.CacheControl] = "no-cache"; envelope = c.DownloadString(source); }
            Dictionary<string, string> item;
            if (!Verify(envelope, out item)) throw new InvalidOperationException(T("The update metadata signature is invalid.", "Güncelleme bildiriminin imzası doğrulanamadı."));
            Version v = null; Uri package;
            // version must parse as System.Version, e.g. "2.4.1". sha256 must be exactly 64 hex
            // characters; \A and \z anchor the whole string, so a trailing newline fails.
            if (!Version.TryParse(item["version"], out v) || !Regex.IsMatch(item["sha256"], "\\A[0-9a-fA-F]{64}\\z")) throw new InvalidOperationException(T("The update metadata is invalid.", "Güncelleme bildiriminin içeriği geçersiz."));
            if (!Uri.TryCreate(item["url"], UriKind.Absolute, out package) || package.Scheme != "https") throw new InvalidOperationException(T("The update package URL is invalid.", "Güncelleme paketinin adresi geçersiz."));
            return item;
        }

        /// <summary>
        /// WebClient with 90-second request and read/write timeouts (milliseconds); the read/write
        /// limit applies only to HttpWebRequest.
        /// </summary>
        private sealed class TimedClient : WebClient
        {
            protected override WebRequest GetWebRequest(Uri uri)
            {
                WebRequest request = base.GetWebRequest(uri);
                request.Timeout = 90000;
                HttpWebRequest http = request as HttpWebRequest;
                if (http != null) http.ReadWriteTimeout = 90000;
                return request;
            }
        }

        /// <summary>
        /// True when a MainForm owner reports UpdateAllowed as false, or when any listed helper
        /// process is running (matched by process name without extension). Owners that are not
        /// MainForm skip the first check.
        /// </summary>
        private static bool OperationRunning(Form owner)
        {
            MainForm app = owner as MainForm;
            if (app != null && !app.UpdateAllowed) return true;
            string[] worker = new string[] { "DalviDexEngine", "DalviDexMount", "DalviDexMountReader", "JaltaTec", "DalviDexRecovery" };
            foreach (string name in worker) if (Process.GetProcessesByName(name).Length > 0) return true;
            return false;
        }

        /// <summary>
        /// A visible, idle owner gets the offer at once, and exceptions from that path reach
        /// CheckAtStartup's handler. Otherwise a UI timer re-checks every 30 seconds and offers the
        /// update once. The timer is disposed when it fires, when the owner is disposed, or when
        /// the owner closes.
        /// </summary>
        private static void OfferWhenIdle(Form owner, Dictionary<string, string> item)
        {
            if (owner.Visible && !OperationRunning(owner)) { DownloadAndLaunch(owner, item); return; }
            System.Windows.Forms.Timer timer = new System.Windows.Forms.Timer { Interval = 30000 };
            timer.Tick += delegate
            {
                if (owner.IsDisposed) { timer.Stop(); timer.Dispose(); return; }
                if (!owner.Visible || OperationRunning(owner)) return;
                // Stopped before DownloadAndLaunch so that ticks during its modal dialogs cannot
                // start a second offer.
                timer.Stop(); timer.Dispose();
                try { DownloadAndLaunch(owner, item); }
                catch (Exception ex) { MessageBox.Show(owner, ex.Message, T("DalviDex Update", "DalviDex Güncelleme")); }
            };
            // Covers the owner closing before the offer is ever made.
            owner.FormClosed += delegate { timer.Stop(); timer.Dispose(); };
            timer.Start();
        }

        /// <summary>
        /// Order: busy check, user confirmation, download with progress, hash check, second busy
        /// check, version check, launch. Every failed check deletes the downloaded file and throws,
        /// except the postponement case, which only shows a message.
        /// </summary>
        private static void DownloadAndLaunch(Form owner, Dictionary<string, string> item)
        {
            if (OperationRunning(owner))
            { MessageBox.Show(owner, T("Finish the current operation and close mounted drives before updating.", "Güncellemeden önce devam eden işlemi tamamlayın ve açık sanal sürücüleri kapatın."), "DalviDex"); return; }
            if (MessageBox.Show(owner, "DalviDex " + item["version"] + T(" is available. Download and install it?", " sürümü hazır. İndirip kurulsun mu?"), T("DalviDex Update", "DalviDex Güncelleme"), MessageBoxButtons.YesNo, MessageBoxIcon.Information) != DialogResult.Yes) return;
            // A new GUID-named folder per attempt keeps separate downloads from colliding.
            string folder = Path.Combine(Path.GetTempPath(), "DalviDex-Update-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(folder);
            string path = Path.Combine(folder, "DalviDex-Setup.exe");
            using (Form form = new Form
            {
                Text = T("DalviDex Update", "DalviDex Güncelleme"),
                ClientSize = new Size(470, 180),
                StartPosition = FormStartPosition.CenterParent,
                FormBorderStyle = FormBorderStyle.FixedDialog,
                MaximizeBox = false,
                MinimizeBox = false
            })
            {
                Label text = new Label { Text = T("Downloading the update…", "Güncelleme indiriliyor…"), Location = new Point(22, 22), Size = new Size(420, 36) };
                ProgressBar bar = new ProgressBar { Location = new Point(22, 65), Size = new Size(420, 24) };
                Button cancel = new Button { Text = T("Cancel", "İptal"), Location = new Point(332, 112), Size = new Size(110, 34) };
                form.Controls.AddRange(new Control[] { text, bar, cancel });

                // Until finished is set, closing the dialog only requests cancellation, and
                // DownloadFileCompleted closes it afterwards. launch is true only for a completed
                // download that was not cancelled and had no error.
                bool finished = false, launch = false;
                Exception failure = null;
                using (TimedClient client = new TimedClient())
                {
                    // DownloadFileAsync is started from the UI thread in Shown, so these events
                    // run on the UI thread and can touch controls directly. CancelAsync does not
                    // close the dialog itself; the completion event does.
                    cancel.Click += delegate { client.CancelAsync(); cancel.Enabled = false; text.Text = T("Cancelling…", "İptal ediliyor…"); };
                    form.FormClosing += delegate(object sender, FormClosingEventArgs e) { if (!finished) { e.Cancel = true; client.CancelAsync(); } };
                    // Clamped to 0–100 because ProgressBar.Value throws outside its
                    // Minimum–Maximum range.
                    client.DownloadProgressChanged += delegate(object sender, DownloadProgressChangedEventArgs e) { bar.Value = Math.Max(0, Math.Min(100, e.ProgressPercentage)); text.Text = T("Downloading update: ", "Güncelleme indiriliyor: ") + e.ProgressPercentage + "%"; };
                    client.DownloadFileCompleted += delegate(object sender, AsyncCompletedEventArgs e) { finished = true; failure = e.Error; launch = !e.Cancelled && e.Error == null; form.Close(); };
                    // Starting in Shown means the dialog is already open when completion calls
                    // form.Close.
                    form.Shown += delegate
                    {
                        client.Headers[HttpRequestHeader.UserAgent] = "DalviDex/" + Current;
                        try { client.DownloadFileAsync(new Uri(item["url"]), path); }
                        catch (Exception ex) { failure = ex; finished = true; form.Close(); }
                    };
                    form.ShowDialog(owner);
                    // On cancel or error the partial file is deleted, ignoring delete errors, and
                    // any download error is rethrown; a plain cancel just returns.
                    if (!launch) { try { File.Delete(path); } catch { } if (failure != null) throw failure; return; }
                }
            }

            using (SHA256 sha = SHA256.Create())
            using (FileStream stream = File.OpenRead(path))
            {
                // Hex digest: bytes 0xAB 0x01 become "AB-01", then "ab01", which is compared with
                // the lower-cased signed value.
                string actual = BitConverter.ToString(sha.ComputeHash(stream)).Replace("-", "").ToLowerInvariant();
                // The stream is closed first because an open handle would block the delete.
                if (actual != item["sha256"].ToLowerInvariant()) { stream.Close(); File.Delete(path); throw new InvalidOperationException(T("The downloaded update failed SHA-256 verification.", "İndirilen güncelleme SHA-256 doğrulamasını geçemedi.")); }
            }
            // Checked again because an operation may have started while the download dialog was
            // open.
            if (OperationRunning(owner))
            { File.Delete(path); MessageBox.Show(owner, T("An operation started. Update installation was postponed; check again when it finishes.", "Bir işlem başladı. Güncelleme kurulumu ertelendi; işlem bitince yeniden kontrol edin.")); return; }
            string version = FileVersionInfo.GetVersionInfo(path).FileVersion; Version installed;
            if (!Version.TryParse(version, out installed) || installed != new Version(item["version"] + ".0")) { File.Delete(path); throw new InvalidOperationException(T("The package version does not match the signed update. The current installation was preserved.", "Kurulum sürümü imzalı güncellemeyle eşleşmiyor. Mevcut kurulum korundu.")); }
            // Shell execute lets Windows show an elevation prompt if the setup needs one; the
            // method returns without waiting for the setup to finish.
            Process.Start(new ProcessStartInfo(path, "--install-silent") { UseShellExecute = true, WorkingDirectory = Path.GetDirectoryName(path) });
        }

        /// <summary>
        /// Silent check: fetch errors and up-to-date results show nothing. Only a newer version is
        /// offered, and only when the app is idle; only errors raised while offering are shown.
        /// </summary>
        public static void CheckAtStartup(Form owner)
        {
            BackgroundWorker worker = new BackgroundWorker();
            worker.DoWork += delegate(object s, DoWorkEventArgs e)
            {
                e.Result = Fetch();
            };
            worker.RunWorkerCompleted += delegate(object s, RunWorkerCompletedEventArgs e)
            {
                if (owner.IsDisposed || e.Error != null) return;
                Dictionary<string, string> item = (Dictionary<string, string>)e.Result;
                // Strictly greater. Version treats missing parts as -1, so "2.4.0" counts as newer
                // than "2.4", while an equal version is not offered.
                if (new Version(item["version"]) > new Version(Current))
                {
                    try { OfferWhenIdle(owner, item); }
                    catch (Exception ex) { MessageBox.Show(owner, ex.Message, T("DalviDex Update", "DalviDex Güncelleme"), MessageBoxButtons.OK, MessageBoxIcon.Error); }
                }
            };
            worker.RunWorkerAsync();
        }

        /// <summary>
        /// Manual check: shows fetch errors and the up-to-date state in message boxes and offers a
        /// newer version without waiting for idle; DownloadAndLaunch still refuses while busy.
        /// </summary>
        public static void Check(Form owner)
        {
            BackgroundWorker worker = new BackgroundWorker();
            worker.DoWork += delegate(object sender, DoWorkEventArgs e)
            {
                e.Result = Fetch();
            };
            worker.RunWorkerCompleted += delegate(object sender, RunWorkerCompletedEventArgs e)
            {
                if (owner.IsDisposed) return;
                try
                {
                    // Rethrowing the worker's exception routes it to the same message box as
                    // download failures.
                    if (e.Error != null) throw e.Error;
                    Dictionary<string, string> item = (Dictionary<string, string>)e.Result;
                    if (new Version(item["version"]) <= new Version(Current))
                    {
                        MessageBox.Show(owner, T("DalviDex is up to date (", "DalviDex güncel (") + Current + ").", "DalviDex");
                        return;
                    }
                    DownloadAndLaunch(owner, item);
                }
                catch (Exception ex) { MessageBox.Show(owner, ex.Message, T("Update check", "Güncelleme kontrolü"), MessageBoxButtons.OK, MessageBoxIcon.Error); }
            };
            worker.RunWorkerAsync();
        }
    }

    /// <summary>
    /// Modal prompt whose Value is the trimmed text; Configure does the validation.
    /// </summary>
    internal sealed class UpdateUrlForm : Form
    {
        private static string T(string en, string tr)
        {
            return UiLanguage.Turkish ? tr : en;
        }
        private TextBox box = new TextBox();
        public string Value { get { return box.Text.Trim(); } }
        public UpdateUrlForm(string value)
        {
            Text = T("Update URL", "Güncelleme adresi");
            this.StartPosition = FormStartPosition.CenterParent;
            this.ClientSize = new System.Drawing.Size(520, 165);
            this.FormBorderStyle = FormBorderStyle.FixedDialog;
            this.MaximizeBox = false;
            this.MinimizeBox = false;
            Label label = new Label { Text = T("HTTPS address for signed update metadata:", "İmzalı güncelleme bildiriminin HTTPS adresi:"), Location = new Point(18, 18), AutoSize = true };
            box.Location = new Point(18, 52); box.Width = 480; box.Text = value;
            Button save = new Button { Text = T("Save", "Kaydet"), DialogResult = DialogResult.OK, Location = new Point(322, 105) };
            Button cancel = new Button { Text = UiLanguage.Text("Cancel"), DialogResult = DialogResult.Cancel, Location = new Point(412, 105) };
            // Enter saves and Escape cancels, and ShowDialog returns the chosen button's
            // DialogResult.
            Controls.AddRange(new Control[] { label, box, save, cancel }); AcceptButton = save; CancelButton = cancel;
        }
    }

    /// <summary>
    /// Shows a sanitized error message followed by the saved report file, with buttons that open
    /// the reports folder or the report center and a checkbox that toggles automatic diagnostics.
    /// </summary>
    internal sealed class ReportOfferForm : Form
    {
        public ReportOfferForm(string path, Exception error, bool fatal)
        {
            Text = "DalviDex hata raporu"; StartPosition = FormStartPosition.CenterParent; ClientSize = new Size(720, 470); MinimizeBox = false; MaximizeBox = false; Font = new Font("Segoe UI", 9f);
            Label title = new Label { Text = fatal ? "DalviDex beklenmeyen bir hatayla karşılaştı" : "İşlem tamamlanamadı", Font = new Font("Segoe UI", 16f, FontStyle.Bold), Location = new Point(20, 18), AutoSize = true };
            Label info = new Label { Text = "Tanılama raporu bilgisayarınıza kaydedildi. Dosya içeriği, parola, kullanıcı adı, bilgisayar adı ve disk seri numarası rapora eklenmez. Göndermeden önce raporu görebilirsiniz.", Location = new Point(22, 56), Size = new Size(670, 55) };
            TextBox box = new TextBox { Location = new Point(22, 118), Size = new Size(670, 285), Multiline = true, ReadOnly = true, ScrollBars = ScrollBars.Both, WordWrap = true, Font = new Font("Consolas", 9f) };
            // If the report cannot be read, falls back to the sanitized full exception text.
            try { box.Text = Diagnostics.Sanitize(error == null ? "" : error.Message) + Environment.NewLine + Environment.NewLine + System.IO.File.ReadAllText(path, Encoding.UTF8); }
            catch { box.Text = Diagnostics.Sanitize(error == null ? "" : error.ToString()); }

            Button folder = new Button { Text = "Raporları aç", Location = new Point(22, 417), Size = new Size(120, 32) };
            folder.Click += delegate { Diagnostics.OpenFolder(); };
            Button center = new Button { Text = "Rapor merkezini aç", Location = new Point(150, 417), Size = new Size(150, 32) };
            center.Click += delegate { using (ReportCenterForm form = new ReportCenterForm()) { DialogDesign.Show(form, this); } };
            Button close = new Button { Text = "Kapat", DialogResult = DialogResult.OK, Location = new Point(602, 417), Size = new Size(90, 32) };
            // Placed where box was first positioned, so box is moved down and shortened below to
            // make room.
            CheckBox automatic = new CheckBox { Text = UiLanguage.Turkish ? "Bu ve sonraki hataların güvenli tanılama bilgilerini otomatik gönder" : "Automatically send safe diagnostics for this and future errors", Checked = Diagnostics.AutomaticEnabled, Location = new Point(22, 112), Size = new Size(670, 30) };
            // Turning it on also queues this report for automatic sending; turning it off only
            // changes the setting.
            automatic.CheckedChanged += delegate { Diagnostics.AutomaticEnabled = automatic.Checked; if (automatic.Checked) Diagnostics.QueueAutomatic(path); };
            box.Location = new Point(22, 150); box.Height = 253;
            // Replaces the earlier info text and picks the language through UiLanguage.Turkish.
            info.Text = UiLanguage.Turkish ? "Rapor yerelde saklanır. İzin verirseniz hata kategorisi, sayısal hata kodları, Windows ve uygulama sürümü gönderilir. Ham hata mesajı, dosya yolları, içerikler ve parolalar gönderilmez. Otomatik göndermeyi rapor merkezinden kapatabilirsiniz." : "Reports stay local unless you allow sending safe error categories, numeric codes, Windows and app versions. Raw messages, paths, file contents and passwords are not sent. Disable automatic reporting in the report center.";
            Controls.AddRange(new Control[] { title, info, automatic, box, folder, center, close }); AcceptButton = close;
        }
    }
}
