/*
 * Tests GoogleDriveClient, GoogleDriveBackup, GoogleDriveUploadSupervisor and MainForm's Drive
 * dialogs against FakeGoogle, an in-memory IDriveTransport that answers token, revoke, Drive
 * metadata and resumable-upload requests and records each call. The constructor points
 * GoogleDriveClient's static transport, token folder and client file at a fresh temp folder, and
 * Dispose restores the saved values, so each test starts unconnected. Connect performs the
 * loopback sign-in from the consent URL that OpenBrowser captures. Answer and Pump keep the
 * message loop running so that modal dialogs can be read and clicked. SplitArchive runs
 * DalviDexEngine.exe to produce a multi-volume backup to upload.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using System.Windows.Forms;
using DalviDex;
using Xunit;
using static DalviDex.Tests.FormTesting;

namespace DalviDex.Tests;

// GoogleDriveClient against a transport that plays Google's token, revoke and Drive endpoints.
public class GoogleDriveTests : IDisposable {
    /// <summary>
    /// Holds the state of only one resumable upload at a time, because the POST that starts a
    /// session resets name, length and received.
    /// </summary>
    sealed class FakeGoogle : IDriveTransport {
        public readonly List<string> Calls = new List<string>(); public readonly Dictionary<string, byte[]> Stored = new Dictionary<string, byte[]>();
        /// <summary>
        /// TokenForm keeps the last form body posted to the token endpoint, so it stays null if no
        /// code was ever exchanged; tests swap TokenReply to make the token endpoint refuse.
        /// </summary>
        public string TokenForm; public DriveReply TokenReply = Reply(200, "{\"access_token\":\"A1\",\"expires_in\":3600,\"refresh_token\":\"R1\"}");
        /// <summary>
        /// folder records whether the backup folder "F" has been created, so the first folder
        /// search finds nothing and later ones find it.
        /// </summary>
        public Action OnChunk = () => { }; public bool Corrupt, Hang, Aborted; bool folder; string name; long length; MemoryStream received;
        static DriveReply Reply(int code, string text) { return new DriveReply { Code = code, Text = text }; }
        public DriveReply Send(string method, string url, string token, byte[] data, Dictionary<string, string> headers) {
            // The query string is cut off, so assertions on Calls match only the method and the
            // endpoint path.
            Calls.Add(method + " " + url.Split('?')[0]);
            if (url == "https://oauth2.googleapis.com/token") { TokenForm = Encoding.ASCII.GetString(data); return TokenReply; }
            if (url == "https://oauth2.googleapis.com/revoke") return Reply(200, "{}");
            // Every Drive call, but not the token or revoke calls, must carry the access token A1
            // from the default token reply.
            Assert.Equal("A1", token);
            if (url.StartsWith("https://www.googleapis.com/drive/v3/about")) return Reply(200, "{\"user\":{\"emailAddress\":\"owner@example.com\"}}");
            // GET is the folder search and POST creates the folder; after the POST, searches
            // return id F.
            if (url.StartsWith("https://www.googleapis.com/drive/v3/files?")) { if (method == "GET") return Reply(200, folder ? "{\"files\":[{\"id\":\"F\"}]}" : "{\"files\":[]}"); folder = true; return Reply(200, "{\"id\":\"F\"}"); }
            // An upload session starts with a POST whose metadata must name parent F. The file
            // name becomes the upload id, the stored key and the file id, so "a.dkf" is later
            // deleted as files/a.dkf.
            if (method == "POST") { Assert.Contains("\"parents\":[\"F\"]", Encoding.UTF8.GetString(data)); name = Regex.Match(Encoding.UTF8.GetString(data), "\"name\":\"([^\"]+)\"").Groups[1].Value; length = long.Parse(headers["X-Upload-Content-Length"]); received = new MemoryStream(); return new DriveReply { Code = 200, Location = "https://www.googleapis.com/upload/drive/v3/files?uploadType=resumable&upload_id=" + name }; }
            // The file id is the last path segment, which is the name captured at session start.
            if (method == "DELETE") { Stored.Remove(url.Substring(url.LastIndexOf('/') + 1)); return Reply(204, ""); }
            // A stalled line: only the supervisor stopping its helper ends the request.
            if (Hang) { Assert.True(GoogleDriveClient.Stopping.WaitHandle.WaitOne(30000)); Aborted = true; throw new OperationCanceledException(); }
            // The fake appends each PUT body in arrival order and does not read a chunk's own
            // range header.
            received.Write(data, 0, data.Length); OnChunk();
            // While fewer than X-Upload-Content-Length bytes have arrived, it answers 308 with the
            // range received so far. For example, a first chunk of 1000 bytes gives "bytes=0-999".
            if (received.Length < length) return new DriveReply { Code = 308, Range = "bytes=0-" + (received.Length - 1) };
            // The checksum is lowercase hex MD5, like Drive's md5Checksum. Corrupt replaces it
            // with 32 zeros so that the client's comparison fails.
            Stored[name] = received.ToArray(); string md5; using (var h = MD5.Create()) md5 = Corrupt ? new string('0', 32) : BitConverter.ToString(h.ComputeHash(Stored[name])).Replace("-", "").ToLowerInvariant();
            return Reply(200, "{\"id\":\"" + name + "\",\"md5Checksum\":\"" + md5 + "\",\"size\":\"" + length + "\"}");
        }
    }

    /// <summary>
    /// The owner is random so that one test's saved account is never seen by another test or by
    /// real accounts.
    /// </summary>
    readonly string folder = Path.Combine(Path.GetTempPath(), "drive-test-" + Guid.NewGuid().ToString("N")); string owner = "TEST\\" + Guid.NewGuid().ToString("N");
    /// <summary>
    /// These are the process-wide settings the constructor replaces; Dispose puts them back.
    /// </summary>
    readonly string clientFile = GoogleDriveClient.ClientFile, tokenFolder = GoogleDriveClient.TokenFolder; readonly Action<string> browser = GoogleDriveClient.OpenBrowser; readonly Func<IDriveTransport> transport = GoogleDriveClient.Transport;
    readonly FakeGoogle google = new FakeGoogle();

    /// <summary>
    /// The client file is written after ClientFile is redirected, so BeginConnect finds an
    /// installed client id and secret.
    /// </summary>
    public GoogleDriveTests() {
        Directory.CreateDirectory(folder); GoogleDriveClient.Transport = () => google; GoogleDriveClient.TokenFolder = Path.Combine(folder, "tokens"); GoogleDriveClient.ClientFile = Path.Combine(folder, "google-drive-client.json");
        File.WriteAllText(GoogleDriveClient.ClientFile, "{\"installed\":{\"client_id\":\"id.apps.example\",\"client_secret\":\"s\"}}");
    }
    /// <summary>
    /// This also removes the ReliabilityData record that uploading set.dkf leaves under
    /// ReliabilityData.Root, keyed by the archive's Id.
    /// </summary>
    public void Dispose() { GoogleDriveClient.ClientFile = clientFile; GoogleDriveClient.TokenFolder = tokenFolder; GoogleDriveClient.OpenBrowser = browser; GoogleDriveClient.Transport = transport; File.Delete(Path.Combine(ReliabilityData.Root, ReliabilityData.Id(Path.Combine(folder, "set.dkf")) + ".json")); Directory.Delete(folder, true); }

    // Connects the way the settings dialog does: the browser's redirect comes back to the loopback address.
    GoogleDriveClient Connect(out Dictionary<string, string> consent) {
        // No browser opens; the consent URL is only captured, and its query gives the redirect_uri
        // and state.
        string url = null; GoogleDriveClient.OpenBrowser = u => url = u;
        string handle = GoogleDriveClient.BeginConnect();
        var query = consent = url.Substring(url.IndexOf('?') + 1).Split('&').Select(p => p.Split('=')).ToDictionary(p => p[0], p => Uri.UnescapeDataString(p[1]));
        // WaitConnect blocks until the loopback redirect arrives, so it runs on another task while
        // this thread plays the browser.
        var client = new GoogleDriveClient(owner); Task wait = Task.Run(() => client.WaitConnect(handle));
        using (var web = new WebClient()) {
            // A stray request such as favicon.ico gets an error status and must not end the wait.
            // Only the request carrying the matching state and code C1 completes it and returns a
            // page containing "DalviDex".
            Assert.Throws<WebException>(() => web.DownloadString(query["redirect_uri"] + "favicon.ico"));
            Assert.Contains("DalviDex", web.DownloadString(query["redirect_uri"] + "?state=" + query["state"] + "&code=C1&scope=x"));
        }
        Assert.True(wait.Wait(20000)); return client;
    }
    GoogleDriveClient Connect() { Dictionary<string, string> consent; return Connect(out consent); }
    /// <summary>
    /// Seeding Random with the size makes the file content the same on every run.
    /// </summary>
    string Write(string name, int size) { var data = new byte[size]; new Random(size).NextBytes(data); string path = Path.Combine(folder, name); Directory.CreateDirectory(Path.GetDirectoryName(path)); File.WriteAllBytes(path, data); return path; }

    // Runs a modal step of the main window while act answers its dialogs (the window's own dialog and message boxes).
    static void Answer(Func<Form, bool> act, Action run) {
        // A WinForms timer ticks on the UI thread inside the modal loop that run starts, so act
        // sees and drives every visible dialog except the main window. Disposing the timer in
        // finally stops the answering once run returns.
        var timer = new System.Windows.Forms.Timer { Interval = 50 };
        timer.Tick += delegate { foreach (Form f in Application.OpenForms.Cast<Form>().ToArray()) if (f.Visible && !(f is MainForm)) act(f); };
        timer.Start(); try { run(); } finally { timer.Dispose(); }
    }
    [Fact]
    public void SettingsDialogConnectsInTheBrowserShowsTheAccountAndDisconnects() {
        // DriveStore.Owner is used because MainForm connects for that owner. seen keeps each
        // distinct dialog text in order.
        owner = DriveStore.Owner; string url = null, redirect = null; GoogleDriveClient.OpenBrowser = u => url = u; var seen = new List<string>();
        var form = new MainForm(false, null);
        Answer(f => {
            string texts = Texts(f); Button button(string text) { return Descendants(f).OfType<Button>().First(b => b.Text == text); }
            if (seen.Count == 0 || seen[seen.Count - 1] != texts) seen.Add(texts);
            // The dialog moves through four states. Not connected: click Connect. Browser approval
            // open: send the redirect on a background task so the UI thread keeps pumping.
            // Connected: click Disconnect. Not connected again after the redirect: close the
            // dialog, which ends ShowGoogleDrive.
            if (texts.Contains("Not connected.") && url == null) button("Connect Google Drive").PerformClick();
            else if (texts.Contains("Browser approval is open") && redirect == null) { redirect = Regex.Match(url, "redirect_uri=([^&]+)").Groups[1].Value; Task.Run(() => new WebClient().DownloadString(Uri.UnescapeDataString(redirect) + "?state=" + Regex.Match(url, "state=([^&]+)").Groups[1].Value + "&code=C1")); }
            else if (texts.Contains("Connected: owner@example.com")) button("Disconnect").PerformClick();
            else if (texts.Contains("Not connected.") && redirect != null) f.Close();
            return true;
        }, () => Call(form, "ShowGoogleDrive", form, EventArgs.Empty));
        // Disconnecting must revoke the token at Google and forget the saved account, which a
        // fresh client confirms.
        Assert.Contains(seen, t => t.Contains("Connected: owner@example.com")); Assert.Contains("POST https://oauth2.googleapis.com/revoke", google.Calls);
        Assert.False(new GoogleDriveClient(owner).Connected);
    }

    [Fact]
    public void ConnectThroughTheLoopbackRedirectUsesPkceAndKeepsTheAccountPerOwner() {
        Dictionary<string, string> consent; var client = Connect(out consent);
        Assert.True(client.Connected); Assert.Equal("owner@example.com", new GoogleDriveClient(owner).Email);
        // Only the drive.file scope is requested, and the redirect goes to the IPv4 loopback
        // address on some port.
        Assert.Equal("https://www.googleapis.com/auth/drive.file", consent["scope"]); Assert.StartsWith("http://127.0.0.1:", consent["redirect_uri"]);
        var form = google.TokenForm.Split('&').Select(p => p.Split('=')).ToDictionary(p => p[0], p => Uri.UnescapeDataString(p[1]));
        // The code exchange must reuse the exact redirect_uri from the consent request.
        Assert.Equal("C1", form["code"]); Assert.Equal(consent["redirect_uri"], form["redirect_uri"]);
        // PKCE S256: the challenge must equal base64url(SHA-256(verifier)) with the padding
        // removed, which the test computes from the verifier posted to the token endpoint.
        using (var sha = SHA256.Create()) Assert.Equal(consent["code_challenge"], Convert.ToBase64String(sha.ComputeHash(Encoding.ASCII.GetBytes(form["code_verifier"]))).TrimEnd('=').Replace('+', '-').Replace('/', '_'));
        // Accounts are kept per owner, so another owner stays unconnected.
        Assert.False(new GoogleDriveClient("TEST\\other").Connected);
    }

    [Fact]
    public void ConnectFailsWithoutTheInstallationsClientAndWhenConsentIsRefusedOrCancelled() {
        File.Delete(GoogleDriveClient.ClientFile);
        // Without the client file, BeginConnect fails at once with "not set up".
        Assert.Contains("not set up", Assert.Throws<InvalidOperationException>(() => GoogleDriveClient.BeginConnect()).Message);
        File.WriteAllText(GoogleDriveClient.ClientFile, "{\"installed\":{\"client_id\":\"id.apps.example\",\"client_secret\":\"s\"}}");
        string url = null; GoogleDriveClient.OpenBrowser = u => url = u;
        var client = new GoogleDriveClient(owner);
        string refused = GoogleDriveClient.BeginConnect(); string redirect = Regex.Match(url, "redirect_uri=([^&]+)").Groups[1].Value, state = Regex.Match(url, "state=([^&]+)").Groups[1].Value;
        Task wait = Task.Run(() => client.WaitConnect(refused));
        using (var web = new WebClient()) web.DownloadString(Uri.UnescapeDataString(redirect) + "?state=" + state + "&error=access_denied");
        // An error=access_denied redirect fails WaitConnect; Task.Wait wraps that failure in an
        // AggregateException.
        Assert.Contains("access_denied", Assert.Throws<AggregateException>(() => wait.Wait(20000)).InnerException.Message);
        // The wait runs on this thread, so it is waiting before the cancel (from another thread) arrives.
        string cancelled = GoogleDriveClient.BeginConnect(); Task.Run(() => { System.Threading.Thread.Sleep(500); client.Cancel(cancelled); });
        // The cancel arrives about 500 ms later from another task and must end the wait with an
        // OperationCanceledException.
        Assert.ThrowsAny<OperationCanceledException>(() => client.WaitConnect(cancelled));
        // A null TokenForm shows that neither the refused nor the cancelled attempt ever reached
        // the token endpoint.
        Assert.False(client.Connected); Assert.Null(google.TokenForm);
    }

    [Fact]
    public void UploadEncryptedBackupChecksThePasswordFirstThenSendsTheSplitSetIndexLast() {
        // More than two members means the 200000-byte source was split at 90000 bytes into at
        // least three volumes.
        string archive = SplitArchive(); var members = GoogleDriveBackup.Members(archive); Assert.True(members.Count > 2);
        owner = DriveStore.Owner; var shown = new List<string>();
        // Every dialog is recorded and closed at once. Before connecting, the upload command must
        // show the connect dialog.
        var form = new MainForm(false, null); Func<Form, bool> answer = f => { shown.Add(Texts(f)); f.Close(); return true; };
        Answer(answer, () => Call(form, "UploadGoogleDrive", form, EventArgs.Empty));
        Assert.Contains(shown, t => t.Contains("Connect Google Drive") && t.Contains("Not connected."));
        Connect(); Answer(answer, () => { Call(form, "UploadGoogleDriveArchive", archive, "wrong"); Pump(form); });
        // A wrong password is rejected before any upload request is sent.
        Assert.DoesNotContain(google.Calls, c => c.Contains("/upload/")); Assert.Contains(shown, t => t.Contains("password"));
        Answer(answer, () => { Call(form, "UploadGoogleDriveArchive", archive, "right"); Pump(form); });
        Assert.Contains(shown, t => t.Contains("its uploaded bytes were checked"));
        // Each volume must arrive byte for byte, and the set's index file set.dkf must be the last
        // name stored.
        foreach (string path in members) Assert.Equal(File.ReadAllBytes(path), google.Stored[Path.GetFileName(path)]);
        Assert.Equal("set.dkf", google.Stored.Keys.Last());
    }
    [Fact]
    public void SupervisorStopsAStalledUploadAndAbortsItsRequest() {
        // The fake's Hang makes every chunk block until GoogleDriveClient.Stopping is signalled,
        // and Stall is restored in finally.
        string archive = SplitArchive(); owner = DriveStore.Owner; Connect(); google.Hang = true; var stall = GoogleDriveUploadSupervisor.Stall;
        try {
            GoogleDriveUploadSupervisor.Stall = TimeSpan.FromSeconds(2);
            // With a 2-second stall limit, Transfer must time out, and Aborted shows that the
            // blocked request was actually stopped.
            Assert.Throws<TimeoutException>(() => GoogleDriveUploadSupervisor.Transfer(archive, "right", null, false)); Assert.True(google.Aborted);
        } finally { GoogleDriveUploadSupervisor.Stall = stall; }
    }
    // A split file backup written by the engine stand-in beside DalviDex.exe, password "right".
    string SplitArchive() {
        Write(Path.Combine("source", "a.bin"), 200000); string archive = Path.Combine(folder, "set.dkf");
        // The engine reads the password "right" from stdin and writes set.dkf plus volumes of at
        // most 90000 bytes.
        var engine = new System.Diagnostics.ProcessStartInfo(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "DalviDexEngine.exe"), "--split-bytes 90000 --password-stdin file-backup --out \"" + archive + "\" \"" + Path.Combine(folder, "source") + "\"") { UseShellExecute = false, RedirectStandardInput = true, RedirectStandardOutput = true };
        // Standard output is read to the end before waiting, so a full pipe cannot block the
        // engine's exit.
        using (var run = System.Diagnostics.Process.Start(engine)) { run.StandardInput.WriteLine("right"); run.StandardInput.Close(); run.StandardOutput.ReadToEnd(); run.WaitForExit(); Assert.Equal(0, run.ExitCode); }
        return archive;
    }
    static void Pump(MainForm form) {
        // The loop waits while MainForm's private busy flag is set, for up to 120 s. It does not
        // assert, so later checks report a timeout.
        var clock = System.Diagnostics.Stopwatch.StartNew(); var busy = typeof(MainForm).GetField("busy", System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.NonPublic);
        while ((bool)busy.GetValue(form) && clock.Elapsed.TotalSeconds < 120) { Application.DoEvents(); System.Threading.Thread.Sleep(10); }
    }

    [Fact]
    public void RefusedTokenAsksToConnectAgainAndForgetsTheAccount() {
        // After a successful connect, the token endpoint starts answering 400 invalid_grant.
        Connect(); google.TokenReply = new DriveReply { Code = 400, Text = "{\"error\":\"invalid_grant\"}" };
        var client = new GoogleDriveClient(owner);
        var error = Assert.Throws<InvalidOperationException>(() => client.Upload(Write("a.dkf", 10), (d, l, s) => { }, () => { }));
        // A refused token must ask the user to connect again, drop the saved account and upload
        // nothing.
        Assert.Contains("Connect your", error.Message); Assert.False(client.Connected); Assert.Empty(google.Stored);
    }

    [Fact]
    public void ChecksumMismatchRemovesTheRemoteCopy() {
        var client = Connect(); google.Corrupt = true;
        // The checksum mismatch must raise InvalidDataException mentioning "checksum" and delete
        // the uploaded copy by its id.
        Assert.Contains("checksum", Assert.Throws<InvalidDataException>(() => client.Upload(Write("a.dkf", 3000), (d, l, s) => { }, () => { })).Message);
        Assert.Contains("DELETE https://www.googleapis.com/drive/v3/files/a.dkf", google.Calls); Assert.Empty(google.Stored);
    }

    [Fact]
    public void CancelThroughTheOperationControlFileStopsBetweenChunks() {
        var client = Connect(); string control = OperationControl.Create(false);
        try {
            // Cancel is written to the control file as soon as the first chunk is received.
            google.OnChunk = () => OperationControl.Write(control, "cancel");
            // The file is 4 MiB plus 10 bytes (4194314). The test expects the first PUT not to
            // finish the upload, and expects the checkpoint called between chunks to read the
            // cancel.
            Assert.Throws<OperationCanceledException>(() => client.Upload(Write("a.dkf", (4 << 20) + 10), (d, l, s) => { }, () => GoogleDriveBackup.Checkpoint(control)));
            // Exactly one PUT was sent and nothing was stored, so the upload stopped between
            // chunks.
            Assert.Equal(1, google.Calls.Count(c => c.StartsWith("PUT "))); Assert.Empty(google.Stored);
        } finally { OperationControl.Remove(control); }
    }
}
