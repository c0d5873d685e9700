/*
 * Turns exceptions into sanitized JSON error reports and delivers them. Capture writes a `.sdr`
 * file under the machine-wide Diagnostics folder and hands it to QueueAutomatic. If automatic
 * sending is enabled, QueueAutomatic copies the file into a per-user Pending queue. FlushAutomatic
 * drains that queue through AutomaticSender, which is Send by default. Send passes the parsed
 * report to ReportTransport and moves the file into a Sent folder. TelemetrySafe builds a smaller
 * payload from a report, with keyword categories and allow-listed fields.
 */
using System;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Reflection;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;
using System.Windows.Forms;
using System.Threading;
using Microsoft.Win32;
using Microsoft.VisualBasic.Devices;
using System.Collections.Generic;

namespace DalviDex
{
    /// <summary>
    /// Shared static state: the automatic-send timer, the sending flag and the on-disk consent,
    /// status and queue files under AutoRoot.
    /// </summary>
    internal static class Diagnostics
    {
        /// <summary>
        /// Used by Endpoint only when no report-endpoint.txt exists under Root.
        /// </summary>
        private const string DefaultEndpoint = "https://reports.telemetry.example/v1/reports";
        /// <summary>
        /// Per-user folder for consent.txt, status.txt and the automatic Pending queue; Root is the
        /// separate machine-wide folder used by Capture and Send.
        /// </summary>
        private static readonly string AutoRoot = Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
            "DalviDex", "AutomaticReports");
        /// <summary>
        /// Created at most once by StartAutomatic and never disposed here.
        /// </summary>
        private static System.Threading.Timer autoTimer;
        /// <summary>
        /// 0 when idle and 1 while a flush runs, swapped atomically so flushes from the timer and
        /// the thread pool never overlap.
        /// </summary>
        private static int sending;
        private static string ConsentFile { get { return Path.Combine(AutoRoot, "consent.txt"); } }
        /// <summary>
        /// Consent is held only in consent.txt, so it persists across runs and is shared by every
        /// instance running as the same user.
        /// </summary>
        public static bool AutomaticEnabled
        {
            // Only the exact text "yes" counts; a missing or unreadable file, or text with a
            // trailing newline, reads as disabled.
            get { try { return File.ReadAllText(ConsentFile) == "yes"; } catch { return false; } }
            set
            {
                Directory.CreateDirectory(AutoRoot);
                File.WriteAllText(ConsentFile, value ? "yes" : "no");
                // Turning sending off leaves the timer running, but each flush returns early once
                // the file no longer says yes.
                if (value)
                {
                    StartAutomatic();
                    ThreadPool.QueueUserWorkItem(delegate { FlushAutomatic(); });
                }
            }
        }
        /// <summary>
        /// Locking on the type object keeps two callers from both seeing a null timer and creating
        /// two timers.
        /// </summary>
        private static void StartAutomatic()
        {
            lock (typeof(Diagnostics))
            {
                // The first flush comes 30 seconds after start, then one every 5 minutes.
                if (autoTimer == null)
                    autoTimer = new System.Threading.Timer(delegate { FlushAutomatic(); }, null, 30000, 300000);
            }
        }
        /// <summary>
        /// Copies a captured report into the automatic queue and triggers a background flush; it
        /// returns silently when consent is off.
        /// </summary>
        public static void QueueAutomatic(string path)
        {
            if (!AutomaticEnabled) return;
            try
            {
                string pending = Path.Combine(AutoRoot, "Pending");
                Directory.CreateDirectory(pending);
                // The queue holds at most 100 reports; beyond that new ones are dropped and the
                // status records queue_full.
                if (Directory.GetFiles(pending, "*.sdr").Length >= 100)
                { RecordAutomaticStatus("queue_full"); return; }
                string target = Path.Combine(pending, Path.GetFileName(path));
                // Copying never overwrites a file, so a report with the same name is queued only
                // once.
                if (!File.Exists(target)) File.Copy(path, target, false);
                RecordAutomaticStatus("queued");
                ThreadPool.QueueUserWorkItem(delegate { FlushAutomatic(); });
            }
            catch { RecordAutomaticStatus("queue_error"); }
        }
        private static void FlushAutomatic()
        {
            // Returns without sending if consent is off or another flush already holds the flag;
            // the finally block resets the flag only for the caller that set it.
            if (!AutomaticEnabled || Interlocked.Exchange(ref sending, 1) != 0) return;
            try
            {
                string pending = Path.Combine(AutoRoot, "Pending");
                if (!Directory.Exists(pending)) return;
                int attempts = 0;
                foreach (string file in Directory.GetFiles(pending, "*.sdr"))
                {
                    // Consent is re-checked before each file, and at most 10 sends are tried per
                    // flush, so a large queue drains over several timer ticks.
                    if (!AutomaticEnabled || attempts++ >= 10) break;
                    // The first failure stops the whole flush and leaves the rest of the queue for
                    // the next tick instead of retrying each file in turn.
                    try { RecordAutomaticStatus("sending"); AutomaticSender(file); RecordAutomaticStatus("sent"); }
                    catch { RecordAutomaticStatus("retry"); break; }
                }
            }
            finally { Interlocked.Exchange(ref sending, 0); }
        }
        /// <summary>
        /// Keeps only the latest state, as "state|ISO-8601 UTC time"; write errors are swallowed so
        /// status tracking never breaks capture or sending.
        /// </summary>
        private static void RecordAutomaticStatus(string state)
        {
            try
            {
                Directory.CreateDirectory(AutoRoot);
                File.WriteAllText(Path.Combine(AutoRoot, "status.txt"), state + "|" + DateTime.UtcNow.ToString("o"));
            }
            catch { }
        }
        /// <summary>
        /// Builds a one-line status in Turkish or English, for example "Queued reports: 3 · Last
        /// delivery succeeded · " followed by the local time.
        /// </summary>
        public static string AutomaticStatusText()
        {
            int queued = 0; string state = ""; string when = "";
            try
            {
                string pending = Path.Combine(AutoRoot, "Pending");
                if (Directory.Exists(pending)) queued = Directory.GetFiles(pending, "*.sdr").Length;
                // A missing status file throws into the empty catch, leaving queued, state and
                // when at their defaults.
                string[] parts = File.ReadAllText(Path.Combine(AutoRoot, "status.txt")).Split('|');
                state = parts[0];
                DateTime parsed;
                if (parts.Length > 1 && DateTime.TryParse(parts[1], null,
                    DateTimeStyles.RoundtripKind, out parsed))
                    when = parsed.ToLocalTime().ToString("g");
            }
            catch { }
            bool tr = UiLanguage.Turkish;
            string prefix = (tr ? "Bekleyen rapor: " : "Queued reports: ") + queued + " · ";
            if (!AutomaticEnabled) return prefix + (tr ? "Otomatik gönderim kapalı" : "Automatic sending off");
            // Any state not listed, including an empty one or "queued", shows as waiting to send.
            string result = state == "sent"
                ? tr ? "Son gönderim başarılı" : "Last delivery succeeded"
                : state == "retry" ? tr ? "Gönderilemedi; yeniden denenecek" : "Delivery failed; will retry"
                : state == "sending" ? tr ? "Gönderiliyor" : "Sending"
                : state == "queue_error" || state == "queue_full"
                    ? tr ? "Rapor kuyruğu kontrol edilmeli" : "Report queue needs attention"
                    : tr ? "Gönderim için bekliyor" : "Waiting to send";
            return prefix + result + (when.Length > 0 ? " · " + when : "");
        }
        /// <summary>
        /// Turns on exception capture for UI threads and for the whole AppDomain, and starts the
        /// automatic timer.
        /// </summary>
        public static void InstallGlobalHandlers()
        {
            // WinForms only accepts this before any window is created, so it must run early at
            // startup.
            Application.SetUnhandledExceptionMode(UnhandledExceptionMode.CatchException);
            StartAutomatic();
            Application.ThreadException += delegate(object sender, ThreadExceptionEventArgs e)
            { CaptureAndOffer(Form.ActiveForm, "ui.unhandled", e.Exception, true); };
            // Fatal non-UI exceptions are only written to disk with no dialog, and any failure
            // while capturing is swallowed.
            AppDomain.CurrentDomain.UnhandledException += delegate(object sender, UnhandledExceptionEventArgs e)
            { try { Capture(e.ExceptionObject as Exception ?? new Exception("Unknown fatal error"), "runtime.unhandled"); } catch { } };
        }
        /// <summary>
        /// Captures the error, then shows ReportOfferForm for the saved file; if the report cannot
        /// be saved, a sanitized error message box is shown instead.
        /// </summary>
        public static void CaptureAndOffer(IWin32Window owner, string area, Exception error, bool fatal)
        {
            string path;
            try { path = Capture(error, area); }
            catch (Exception failure)
            {
                MessageBox.Show(owner, "Tanılama raporu kaydedilemedi:\n" + Sanitize(failure.Message), "DalviDex", MessageBoxButtons.OK, MessageBoxIcon.Error);
                return;
            }
            using (ReportOfferForm offer = new ReportOfferForm(path, error, fatal)) DialogDesign.Show(offer, owner);
        }
        /// <summary>
        /// Writes one report and returns its full path; directory or write failures propagate to
        /// the caller.
        /// </summary>
        public static string Capture(Exception error, string area)
        {
            Directory.CreateDirectory(Pending);
            string id = Guid.NewGuid().ToString("N");
            var data = new Dictionary<string, object>();
            data["schema"] = "dalvidex.error-report.v1";
            data["report_id"] = id;
            data["created_utc"] = DateTime.UtcNow.ToString("o", CultureInfo.InvariantCulture);
            data["application"] = "DalviDex";
            data["application_version"] = ProductRelease.Version;
            data["area"] = SafeToken(area, 80);
            data["error_type"] = error == null ? "Unknown" : SafeToken(error.GetType().FullName, 160);
            data["code"] = ErrorCode(error);
            data["message"] = Sanitize(error == null ? "Unknown error" : error.Message);
            data["stack_trace"] = Sanitize(error == null ? "" : error.ToString());
            // Groups repeats of the same failure: type name plus throwing method, so the message
            // text and paths do not change the value.
            data["fingerprint"] = Fingerprint((error == null ? "Unknown" : error.GetType().FullName) + "|" + TopFrame(error));
            data["windows"] = WindowsInfo();
            data["runtime"] = Environment.Version.ToString();
            data["process_architecture"] = Environment.Is64BitProcess ? "x64" : "x86";
            data["os_architecture"] = Environment.Is64BitOperatingSystem ? "x64" : "x86";
            data["ui_culture"] = CultureInfo.CurrentUICulture.Name;
            data["memory_bucket_gib"] = MemoryBucket();
            data["privacy"] = "No file contents, passwords, archive names, disk serial numbers, user name, computer name, or persistent device identifier are included.";
            // Name is the UTC timestamp plus the first 8 hex characters of the report id, so names
            // sort by time and rarely collide.
            string name = DateTime.UtcNow.ToString("yyyyMMdd-HHmmss", CultureInfo.InvariantCulture) + "-" + id.Substring(0, 8) + ".sdr";
            string file = Path.Combine(Pending, name);
            // Encoding.UTF8 writes a byte-order mark, which Send strips before parsing.
            File.WriteAllText(file, new System.Web.Script.Serialization.JavaScriptSerializer().Serialize(data), Encoding.UTF8);
            // The copy in the Pending folder here stays put; only the queued copy is sent and
            // moved by the automatic path.
            QueueAutomatic(file);
            return file;
        }
        /// <summary>
        /// Gives a coarse kind plus the first numeric code in the message, e.g. "WinError 5: Access
        /// is denied" gives "access 5".
        /// </summary>
        private static string ErrorCode(Exception error)
        {
            string text = error == null ? "" : error.Message;
            // Accepts decimal codes of up to 5 digits or 8-digit hex with 0x; only the first match
            // is used.
            Match match = Regex.Match(text, @"(?i)(?:WinError|HRESULT|Error)\s*[\[=: ]*(0x[0-9a-f]{8}|[0-9]{1,5})");
            // Checks run in order, so a message mentioning both VSS and access is classed as vss.
            string kind = text.IndexOf("VSS", StringComparison.OrdinalIgnoreCase) >= 0 ? "vss"
                : text.IndexOf("USB", StringComparison.OrdinalIgnoreCase) >= 0 ? "usb"
                : text.IndexOf("access", StringComparison.OrdinalIgnoreCase) >= 0 || text.IndexOf("erişim", StringComparison.OrdinalIgnoreCase) >= 0 ? "access"
                : text.IndexOf("password", StringComparison.OrdinalIgnoreCase) >= 0 || text.IndexOf("parola", StringComparison.OrdinalIgnoreCase) >= 0 ? "password"
                : text.IndexOf("not found", StringComparison.OrdinalIgnoreCase) >= 0 || text.IndexOf("bulunamad", StringComparison.OrdinalIgnoreCase) >= 0 ? "missing"
                : "other";
            return kind + (match.Success ? " " + match.Groups[1].Value : "");
        }
        /// <summary>
        /// Registry values pass through SafeToken; if the key cannot be read, only the version
        /// entry is returned.
        /// </summary>
        private static Dictionary<string, object> WindowsInfo()
        {
            var info = new Dictionary<string, object>();
            info["version"] = ProductRelease.OsVersion;
            try
            {
                using (RegistryKey key = Registry.LocalMachine.OpenSubKey(@"SOFTWARE\Microsoft\Windows NT\CurrentVersion"))
                {
                    if (key != null)
                    {
                        info["product_name"] = SafeToken(Convert.ToString(key.GetValue("ProductName")), 120);
                        info["display_version"] = SafeToken(Convert.ToString(key.GetValue("DisplayVersion")), 40);
                        info["build"] = SafeToken(Convert.ToString(key.GetValue("CurrentBuildNumber")), 30);
                        // UBR defaults to 0 when absent; a value that cannot be converted throws
                        // into the catch and drops the remaining Windows fields.
                        info["ubr"] = Convert.ToInt32(key.GetValue("UBR", 0), CultureInfo.InvariantCulture);
                    }
                }
            }
            catch { }
            return info;
        }
        /// <summary>
        /// Rounds installed RAM up to a power-of-two bucket, e.g. 12 GiB gives 16; anything over 64
        /// gives 128, and a read failure gives 0.
        /// </summary>
        private static int MemoryBucket()
        {
            try
            {
                double gib = new ComputerInfo().TotalPhysicalMemory / 1073741824.0;
                if (gib <= 4) return 4; if (gib <= 8) return 8; if (gib <= 16) return 16;
                if (gib <= 32) return 32; if (gib <= 64) return 64; return 128;
            }
            catch { return 0; }
        }
        /// <summary>
        /// Returns "Type.Method" of frame 0, the frame where the exception was thrown, or an empty
        /// string if there is no usable frame.
        /// </summary>
        private static string TopFrame(Exception error)
        {
            try
            {
                StackFrame[] frames = new StackTrace(error, false).GetFrames();
                if (frames == null || frames.Length == 0) return "";
                MethodBase method = frames[0].GetMethod();
                return (method.DeclaringType == null ? "" : method.DeclaringType.FullName) + "." + method.Name;
            }
            catch { return ""; }
        }
        /// <summary>
        /// First 16 lowercase hex characters (64 bits) of SHA-256 over the UTF-8 text.
        /// </summary>
        private static string Fingerprint(string value)
        {
            using (SHA256 sha = SHA256.Create()) return BitConverter.ToString(sha.ComputeHash(Encoding.UTF8.GetBytes(value ?? ""))).Replace("-", "").Substring(0, 16).ToLowerInvariant();
        }
        /// <summary>
        /// Makes single-line fields: sanitize, flatten line breaks, then cut to limit characters.
        /// </summary>
        private static string SafeToken(string value, int limit)
        {
            value = Sanitize(value ?? "").Replace("\r", " ").Replace("\n", " ");
            return value.Length <= limit ? value : value.Substring(0, limit);
        }
        /// <summary>
        /// Matches a drive or UNC path and keeps going through spaces until a tab, line break,
        /// quote, angle bracket or pipe, so it replaces the rest of that segment.
        /// </summary>
        private static readonly Regex WindowsPath = new Regex(@"(?i)(?:[a-z]:\\|\\\\)[^\r\n\t\""<>|]+", RegexOptions.Compiled);
        private static readonly Regex Email = new Regex(@"(?i)\b[A-Z0-9._%+-]+@[A-Z0-9.-]+\.[A-Z]{2,}\b", RegexOptions.Compiled);
        public static string Sanitize(string value)
        {
            if (String.IsNullOrEmpty(value)) return "";
            string result = WindowsPath.Replace(value, "[PATH]");
            result = Email.Replace(result, "[EMAIL]");
            // User and machine names are replaced only as whole words, case-insensitively, so a
            // name inside a longer word is kept.
            foreach (string identity in new[] { Environment.UserName, Environment.MachineName })
                if (!String.IsNullOrWhiteSpace(identity))
                    result = Regex.Replace(result, @"(?<![\p{L}\p{N}_])" + Regex.Escape(identity) + @"(?![\p{L}\p{N}_])", "[REDACTED]", RegexOptions.IgnoreCase);
            // Output is capped at 12000 characters plus a marker, so a deep stack cannot grow the
            // report without limit.
            return result.Length <= 12000 ? result : result.Substring(0, 12000) + "\n[TRUNCATED]";
        }
        public static void ShowCenter(Form owner)
        {
            using (ReportCenterForm center = new ReportCenterForm()) DialogDesign.Show(center, owner);
        }
        /// <summary>
        /// Opens the machine-wide Pending folder in the shell, creating it first so the call does
        /// not fail on a fresh install.
        /// </summary>
        public static void OpenFolder()
        {
            Directory.CreateDirectory(Pending);
            Process.Start(new ProcessStartInfo(Pending) { UseShellExecute = true });
        }
        public static string[] PendingReports()
        {
            Directory.CreateDirectory(Pending);
            return Directory.GetFiles(Pending, "*.sdr");
        }
        /// <summary>
        /// Internal and assignable so code in this assembly can replace how queued files are
        /// delivered.
        /// </summary>
        internal static Action<string> AutomaticSender = Send;
        private static readonly string Root = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "DalviDex", "Diagnostics");
        private static readonly string Pending = Path.Combine(Root, "Pending");
        /// <summary>
        /// Reading this property creates Root as a side effect.
        /// </summary>
        private static string EndpointFile { get { Directory.CreateDirectory(Root); return Path.Combine(Root, "report-endpoint.txt"); } }
        /// <summary>
        /// The setter accepts only absolute https URIs and stores the normalized AbsoluteUri; the
        /// getter trims the stored text.
        /// </summary>
        public static string Endpoint { get { return File.Exists(EndpointFile) ? File.ReadAllText(EndpointFile, Encoding.UTF8).Trim() : DefaultEndpoint; } set { Uri uri; if (!Uri.TryCreate(value, UriKind.Absolute, out uri) || uri.Scheme != "https") throw new ArgumentException("Yalnızca HTTPS rapor adresi kullanılabilir."); File.WriteAllText(EndpointFile, uri.AbsoluteUri, Encoding.UTF8); } }
        /// <summary>
        /// Internal and assignable; Send hands each parsed report to it.
        /// </summary>
        internal static Action<Dictionary<string, object>> ReportTransport = ServerLicense.SendReport;
        /// <summary>
        /// Sends one report file and then moves it into Root\Sent; any failure throws before the
        /// move, so the file stays queued.
        /// </summary>
        public static void Send(string path)
        {
            byte[] bytes = File.ReadAllBytes(path);
            // Files over 256 KiB are rejected before being parsed.
            if (bytes.Length > 256 * 1024) throw new InvalidOperationException("Tanılama raporu izin verilen boyutu aşıyor.");
            // Removes the BOM that Capture's UTF-8 writer adds, since the serializer would reject
            // it.
            string json = Encoding.UTF8.GetString(bytes).TrimStart('\uFEFF');
            Dictionary<string, object> report = new System.Web.Script.Serialization.JavaScriptSerializer().Deserialize<Dictionary<string, object>>(json);
            ReportTransport(report);
            string sent = Path.Combine(Root, "Sent"); Directory.CreateDirectory(sent);
            string target = Path.Combine(sent, Path.GetFileName(path));
            // If a report of the same name was already sent, the source is deleted rather than
            // moved, so it is not sent again.
            if (File.Exists(target)) File.Delete(path); else File.Move(path, target);
        }
    }

    /// <summary>
    /// Turns a full report into a reduced payload: allow-listed characters, limited field lengths
    /// and a keyword category instead of the message.
    /// </summary>
    internal static class TelemetrySafe
    {
        /// <summary>
        /// Accepts three or four dot-separated numbers of up to 4 digits each, e.g. "1.2.3"; "1.2"
        /// or "v1.2.3" gives the fallback.
        /// </summary>
        internal static string ReportVersion(Dictionary<string, object> report, string fallback)
        {
            string version = Get(report, "application_version");
            return Regex.IsMatch(version, @"\A[0-9]{1,4}\.[0-9]{1,4}\.[0-9]{1,4}(?:\.[0-9]{1,4})?\z")
                ? version : fallback;
        }
        /// <summary>
        /// Missing keys and null values both give an empty string, so callers never handle null.
        /// </summary>
        private static string Get(Dictionary<string, object> r, string key)
        {
            object value; return r.TryGetValue(key, out value)
                ? Convert.ToString(value, CultureInfo.InvariantCulture) ?? "" : "";
        }
        /// <summary>
        /// Keeps only letters, digits and _ . space + : -, then truncates, e.g. "ui.unhandled"
        /// passes unchanged.
        /// </summary>
        private static string Token(string value, int max)
        {
            value = Regex.Replace(value ?? "", @"[^A-Za-z0-9_. +:-]", "");
            return value.Length > max ? value.Substring(0, max) : value;
        }
        /// <summary>
        /// Only the category, tokenized fields, extracted codes and numbers leave this method; the
        /// message text and stack trace are never copied out.
        /// </summary>
        internal static Dictionary<string, object> Build(Dictionary<string, object> report)
        {
            string message = Get(report, "message");
            string lower = message.ToLowerInvariant();
            string code = "operation.failed";
            // First match wins, so order sets priority: a message with both "vss" and "access is
            // denied" becomes vss.failed.
            if (lower.Contains("ntfs geometr")) code = "ntfs.geometry";
            else if (lower.Contains("mft geometr")) code = "ntfs.mft_geometry";
            else if (lower.Contains("vss") || lower.Contains("shadowcopy")) code = "vss.failed";
            else if (lower.Contains("winerror 5") || lower.Contains("access is denied") || lower.Contains("erişim engellendi")) code = "storage.access_denied";
            else if (lower.Contains("winerror 112") || lower.Contains("not enough space") || lower.Contains("yeterli alan")) code = "storage.full";
            else if (lower.Contains("password") || lower.Contains("parola") || lower.Contains("invalidtag")) code = "archive.authentication";
            else if (lower.Contains("not found") || lower.Contains("bulunamad")) code = "component.missing";
            else if (lower.Contains("kaynak") && lower.Contains("değiş")) code = "source.changed";

            string area = Token(Get(report, "area"), 80);
            string error = Token(Get(report, "error_type"), 160);
            Dictionary<string, object> details = new Dictionary<string, object>
            { { "category", code }, { "area", area }, { "error_type", error } };
            List<string> codes = new List<string>();
            // Collects at most 6 codes, in the order they appear.
            foreach (Match match in Regex.Matches(message, @"(?i)(?:WinError|HRESULT|VSS error code|error code)\s*[\[=: ]*(0x[0-9a-f]{8}|[0-9]{1,5})"))
            { if (codes.Count == 6) break; codes.Add(match.Groups[1].Value); }
            details["system_codes"] = codes;
            Dictionary<string, object> geometry = new Dictionary<string, object>();
            // Geometry numbers are read only for these two categories, as key=value pairs of up to
            // 19 digits; a value that overflows long is skipped.
            if (code == "ntfs.geometry" || code == "vss.failed")
            {
                foreach (Match match in Regex.Matches(message, @"\b(boot-sector|device-sector|cluster|filesystem-bytes|device-bytes|read-offset|requested-bytes|received-bytes)=([0-9]{1,19})\b"))
                {
                    long number;
                    if (long.TryParse(match.Groups[2].Value, out number) && number >= 0)
                        geometry[match.Groups[1].Value] = number;
                }
            }
            details["geometry"] = geometry;
            foreach (string key in new[] { "runtime", "process_architecture", "os_architecture", "ui_culture" })
                details[key] = Token(Get(report, key), 40);
            object memory;
            if (report.TryGetValue("memory_bucket_gib", out memory))
            {
                int parsed;
                // Keeps the bucket only when it parses as 0 to 128; otherwise the field is
                // omitted.
                if (int.TryParse(Convert.ToString(memory), out parsed) && parsed >= 0 && parsed <= 128)
                    details["memory_bucket_gib"] = parsed;
            }
            object windowsValue;
            if (report.TryGetValue("windows", out windowsValue))
            {
                Dictionary<string, object> source = windowsValue as Dictionary<string, object>;
                if (source != null)
                {
                    Dictionary<string, object> windows = new Dictionary<string, object>();
                    // Takes only these four keys, so product_name from WindowsInfo is never
                    // forwarded; missing keys become empty strings.
                    foreach (string key in new[] { "version", "display_version", "build", "ubr" })
                        windows[key] = Token(Get(source, key), 60);
                    details["windows"] = windows;
                }
            }
            // Fingerprint input is category, area, error type and codes, so the same failure on
            // different machines gives the same 24-hex value.
            string material = code + "|" + area + "|" + error + "|" + string.Join(",", codes);
            string fingerprint;
            using (SHA256 sha = SHA256.Create())
                fingerprint = BitConverter.ToString(sha.ComputeHash(Encoding.UTF8.GetBytes(material))).Replace("-", "").Substring(0, 24).ToLowerInvariant();
            string id = Get(report, "report_id");
            // A report id that is not exactly 32 lowercase hex characters is replaced with a new
            // one.
            if (!Regex.IsMatch(id, @"\A[a-f0-9]{32}\z")) id = Guid.NewGuid().ToString("N");
            return new Dictionary<string, object> { { "report_id", id }, { "fingerprint", fingerprint }, { "code", code }, { "details", details } };
        }
    }
}
