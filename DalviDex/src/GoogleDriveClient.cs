using System;
using System.Collections;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Runtime.ExceptionServices;
using System.Security.Cryptography;
using System.Security.Principal;
using System.Text;
using System.Threading;
using System.Web.Script.Serialization;

namespace DalviDex {
    /// <summary>
    /// Google Drive for one Windows account (the owner): consent in the user's browser with a loopback
    /// redirect, tokens kept with DPAPI for the current Windows user, and resumable uploads into
    /// "DalviDex Backups" that are checked against the md5Checksum and size Google reports. Every
    /// request goes through IDriveTransport.
    /// </summary>
    internal sealed class GoogleDriveClient {
        const string Scope = "https://www.googleapis.com/auth/drive.file", FolderName = "DalviDex Backups", Files = "https://www.googleapis.com/drive/v3/files", TokenUrl = "https://oauth2.googleapis.com/token";
        // Resumable uploads need chunks in multiples of 256 KiB; 4 MiB stays well inside DriveHttp's
        // two-minute timeout on slow lines.
        const int Chunk = 4 << 20;
        // The installation's OAuth client: the JSON Google issues for a desktop client, beside the program.
        internal static string ClientFile = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "google-drive-client.json");
        internal static string TokenFolder = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "DalviDex", "GoogleDrive");
        internal static Action<string> OpenBrowser = url => Process.Start(new ProcessStartInfo(url) { UseShellExecute = true });
        // Set by GoogleDriveUploadSupervisor on its helper thread, so stopping the helper aborts the request in flight.
        [ThreadStatic] internal static CancellationToken Stopping;
        internal static Func<IDriveTransport> Transport = () => new DriveHttp { Cancellation = Stopping };
        sealed class Pending { public TcpListener Listener; public string Redirect, State, Verifier, Id, Secret; public volatile bool Cancelled; }
        static readonly Dictionary<string, Pending> pending = new Dictionary<string, Pending>();
        static readonly Dictionary<string, string> FormHeaders = new Dictionary<string, string> { { "Content-Type", "application/x-www-form-urlencoded" } };
        readonly string owner; readonly IDriveTransport http; string access; DateTime accessUntil;

        public GoogleDriveClient(string owner) { this.owner = owner; http = Transport(); }

        public bool Connected { get { var t = Load(); return t != null && Value(t, "refresh_token") != ""; } }
        public string Email { get { var t = Load(); return t == null ? "" : Value(t, "email"); } }

        /// <summary>
        /// Opens Google's consent page in the browser with a PKCE challenge and a loopback redirect to a
        /// free local port, and returns the handle WaitConnect and Cancel take.
        /// </summary>
        public static string BeginConnect() {
            var client = ClientIdentity();
            var listener = new TcpListener(IPAddress.Loopback, 0); listener.Start();
            var p = new Pending { Listener = listener, Redirect = "http://" + IPAddress.Loopback + ":" + ((IPEndPoint)listener.LocalEndpoint).Port + "/", State = Random(16), Verifier = Random(32), Id = client[0], Secret = client[1] };
            string challenge; using (var sha = SHA256.Create()) challenge = Base64Url(sha.ComputeHash(Encoding.ASCII.GetBytes(p.Verifier)));
            // prompt=consent makes Google issue a refresh token again when the account was connected before.
            string url = "https://accounts.google.com/o/oauth2/v2/auth?response_type=code&access_type=offline&prompt=consent&client_id=" + E(p.Id) + "&redirect_uri=" + E(p.Redirect) + "&scope=" + E(Scope) + "&state=" + p.State + "&code_challenge=" + challenge + "&code_challenge_method=S256";
            try { OpenBrowser(url); } catch { listener.Stop(); throw; }
            string handle = Random(16); lock (pending) pending[handle] = p; return handle;
        }

        /// <summary>
        /// Waits for the browser to come back to the loopback address, exchanges the code for tokens
        /// and stores them for this owner.
        /// </summary>
        public void WaitConnect(string authorization) {
            Pending p; lock (pending) if (authorization == null || !pending.TryGetValue(authorization, out p)) throw new InvalidOperationException("The Google authorization is no longer pending. Connect your Google account again.");
            string code; try { code = Redirected(p); } finally { lock (pending) pending.Remove(authorization); p.Listener.Stop(); }
            var t = Granted(Grant("grant_type=authorization_code&code=" + E(code) + "&client_id=" + E(p.Id) + "&client_secret=" + E(p.Secret) + "&redirect_uri=" + E(p.Redirect) + "&code_verifier=" + p.Verifier));
            if (Value(t, "refresh_token") == "") throw new InvalidOperationException("Google returned no lasting authorization. Connect your Google account again.");
            t["client_id"] = p.Id; t["client_secret"] = p.Secret; t["email"] = "";
            DriveReply about = http.Send("GET", "https://www.googleapis.com/drive/v3/about?fields=user(emailAddress)", Value(t, "access_token"), null, null);
            if (about.Code == 200) { var user = Parse(about.Text)["user"] as Dictionary<string, object>; if (user != null) t["email"] = Value(user, "emailAddress"); }
            Save(t);
        }

        public void Cancel(string authorization) {
            Pending p; lock (pending) { if (authorization == null || !pending.TryGetValue(authorization, out p)) return; pending.Remove(authorization); }
            p.Cancelled = true; p.Listener.Stop();
        }

        /// <summary>
        /// Forgets the tokens of this owner and asks Google to revoke the grant; the local tokens are gone
        /// even when Google cannot be reached.
        /// </summary>
        public void Disconnect() {
            var t = Load(); File.Delete(StoreFile); if (t == null) return;
            try { http.Send("POST", "https://oauth2.googleapis.com/revoke", null, Encoding.ASCII.GetBytes("token=" + E(Value(t, "refresh_token"))), FormHeaders); } catch (IOException) { }
        }

        /// <summary>
        /// Sends one file into "DalviDex Backups" as a resumable upload, calling checkpoint before every
        /// chunk, and accepts it only when Google's md5Checksum and size match the local file.
        /// </summary>
        public void Upload(string path, Action<long, long, string> progress, Action checkpoint) {
            string name = Path.GetFileName(path);
            using (var file = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read)) using (var md5 = MD5.Create()) {
                long length = file.Length, offset = 0, hashed = 0; byte[] buffer = new byte[Chunk]; int failures = 0; bool ask = false;
                checkpoint(); progress(0, length, "upload");
                var metadata = new Dictionary<string, object> { { "name", name }, { "parents", new[] { FolderId() } } };
                DriveReply r = Call("POST", "https://www.googleapis.com/upload/drive/v3/files?uploadType=resumable&fields=id,md5Checksum,size", Encoding.UTF8.GetBytes(new JavaScriptSerializer().Serialize(metadata)),
                    new Dictionary<string, string> { { "Content-Type", "application/json; charset=UTF-8" }, { "X-Upload-Content-Type", "application/octet-stream" }, { "X-Upload-Content-Length", length.ToString() } });
                if (r.Code != 200 || string.IsNullOrEmpty(r.Location)) throw Failed("upload start", r);
                string session = r.Location;
                // Only bytes Google confirmed are hashed, read again from the held file in order.
                void HashTo(long end) { for (; hashed < end; hashed += Chunk) { file.Position = hashed; md5.TransformBlock(buffer, 0, Fill(file, buffer, (int)Math.Min(Chunk, end - hashed)), null, 0); } hashed = end; }
                while (true) {
                    checkpoint();
                    try {
                        // After a broken connection Google is asked how many bytes it kept, and the
                        // upload goes on from there.
                        if (ask || offset == length) r = Call("PUT", session, null, new Dictionary<string, string> { { "Content-Range", "bytes */" + length } });
                        else { file.Position = offset; int count = Fill(file, buffer, (int)Math.Min(Chunk, length - offset)); byte[] data = new byte[count]; Buffer.BlockCopy(buffer, 0, data, 0, count);
                            r = Call("PUT", session, data, new Dictionary<string, string> { { "Content-Range", "bytes " + offset + "-" + (offset + count - 1) + "/" + length } }); }
                        ask = false; failures = 0;
                    } catch (IOException) when (++failures <= 3) { ask = true; Thread.Sleep(failures * 3000); continue; }
                    if (r.Code == 308) {
                        long kept = string.IsNullOrEmpty(r.Range) ? 0 : long.Parse(r.Range.Substring(r.Range.IndexOf('-') + 1)) + 1;
                        if (kept < hashed || kept > length) throw new IOException("Google Drive lost part of the upload of " + name + ".");
                        HashTo(offset = kept); progress(offset, length, "upload"); continue;
                    }
                    if (r.Code != 200 && r.Code != 201) throw Failed("upload", r);
                    HashTo(length); md5.TransformFinalBlock(buffer, 0, 0);
                    var remote = Parse(r.Text); string local = BitConverter.ToString(md5.Hash).Replace("-", "").ToLowerInvariant();
                    if (Value(remote, "md5Checksum").ToLowerInvariant() != local || Value(remote, "size") != length.ToString()) {
                        // A copy whose bytes differ is removed, so Drive never holds a damaged backup.
                        try { Call("DELETE", Files + "/" + E(Value(remote, "id")), null, null); } catch (IOException) { }
                        throw new InvalidDataException("Google Drive reported a different checksum or size for " + name + ". The remote copy was removed and the local backup is unchanged; retry the upload.");
                    }
                    progress(length, length, "verified"); return;
                }
            }
        }

        /// <summary>
        /// The id of the "DalviDex Backups" folder; it is created when this app does not see one yet
        /// (drive.file only shows the app's own files).
        /// </summary>
        string FolderId() {
            DriveReply r = Call("GET", Files + "?spaces=drive&fields=files(id)&q=" + E("name='" + FolderName + "' and mimeType='application/vnd.google-apps.folder' and trashed=false"), null, null);
            if (r.Code != 200) throw Failed("folder lookup", r);
            foreach (object f in (IEnumerable)Parse(r.Text)["files"]) return Value((Dictionary<string, object>)f, "id");
            r = Call("POST", Files + "?fields=id", Encoding.UTF8.GetBytes(new JavaScriptSerializer().Serialize(new Dictionary<string, object> { { "name", FolderName }, { "mimeType", "application/vnd.google-apps.folder" } })), new Dictionary<string, string> { { "Content-Type", "application/json; charset=UTF-8" } });
            if (r.Code != 200) throw Failed("folder creation", r);
            return Value(Parse(r.Text), "id");
        }

        // An expired access token is renewed once and the request repeated.
        DriveReply Call(string method, string url, byte[] data, Dictionary<string, string> headers) {
            DriveReply r = http.Send(method, url, Access(false), data, headers);
            return r.Code == 401 ? http.Send(method, url, Access(true), data, headers) : r;
        }

        string Access(bool renew) {
            if (!renew && access != null && DateTime.UtcNow < accessUntil) return access;
            var t = Load(); if (t == null || Value(t, "refresh_token") == "") throw new InvalidOperationException("Connect your Google account first.");
            DriveReply r = Grant("grant_type=refresh_token&refresh_token=" + E(Value(t, "refresh_token")) + "&client_id=" + E(Value(t, "client_id")) + "&client_secret=" + E(Value(t, "client_secret")));
            // A refused refresh token (revoked, expired, or a changed client) is dropped, so the
            // account shows as not connected until it is connected again.
            if (r.Code == 400 || r.Code == 401) File.Delete(StoreFile);
            var g = Granted(r); if (Value(g, "refresh_token") != "") { t["refresh_token"] = Value(g, "refresh_token"); Save(t); }
            access = Value(g, "access_token"); accessUntil = DateTime.UtcNow.AddSeconds(Convert.ToDouble(g.ContainsKey("expires_in") ? g["expires_in"] : 0) - 60);
            return access;
        }

        DriveReply Grant(string form) { return http.Send("POST", TokenUrl, null, Encoding.ASCII.GetBytes(form), FormHeaders); }
        static Dictionary<string, object> Granted(DriveReply r) {
            if (r.Code == 200) return Parse(r.Text);
            string error = ""; try { error = Value(Parse(r.Text), "error"); } catch (ArgumentException) { }
            if (r.Code == 400 || r.Code == 401) throw new InvalidOperationException("Google refused the authorization" + (error == "" ? "" : " (" + error + ")") + ". Connect your Google account again.");
            throw new IOException("Google sign-in failed (HTTP " + r.Code + ").");
        }
        static Exception Failed(string what, DriveReply r) {
            if (r.Code == 401) return new InvalidOperationException("Google Drive refused the authorization. Connect your Google account again.");
            string message = ""; try { message = Value((Dictionary<string, object>)Parse(r.Text)["error"], "message"); } catch (Exception) { }
            return new IOException("Google Drive " + what + " failed (HTTP " + r.Code + ")" + (message == "" ? "." : ": " + message));
        }

        /// <summary>
        /// Answers requests on the loopback port until Google's redirect with this authorization's state
        /// arrives (a browser may also ask for other paths, such as a favicon).
        /// </summary>
        static string Redirected(Pending p) {
            while (true) {
                TcpClient c;
                try { c = p.Listener.AcceptTcpClient(); }
                catch (Exception) when (p.Cancelled) { throw new OperationCanceledException("The Google authorization was cancelled."); }
                using (c) {
                    var query = new Dictionary<string, string>(); NetworkStream s = c.GetStream(); s.ReadTimeout = 10000;
                    try {
                        var reader = new StreamReader(s, Encoding.ASCII); string[] line = (reader.ReadLine() ?? "").Split(' ');
                        while (!string.IsNullOrEmpty(reader.ReadLine())) { }
                        string target = line.Length > 1 ? line[1] : ""; int q = target.IndexOf('?');
                        if (q >= 0) foreach (string pair in target.Substring(q + 1).Split('&')) { int eq = pair.IndexOf('='); if (eq > 0) query[pair.Substring(0, eq)] = Uri.UnescapeDataString(pair.Substring(eq + 1).Replace('+', ' ')); }
                    } catch (IOException) { continue; }
                    string state, code, error; query.TryGetValue("state", out state); query.TryGetValue("code", out code); query.TryGetValue("error", out error);
                    bool ours = state == p.State && (code != null || error != null);
                    string text = !ours ? "" : error == null ? (UiLanguage.Turkish ? "DalviDex Google onayını aldı. Bu sayfayı kapatıp DalviDex'e dönebilirsiniz." : "DalviDex received Google's approval. You can close this page and return to DalviDex.")
                        : (UiLanguage.Turkish ? "Google Drive erişimi verilmedi. Bu sayfayı kapatabilirsiniz." : "Google Drive access was not granted. You can close this page.");
                    byte[] body = Encoding.UTF8.GetBytes("<!DOCTYPE html><html><head><meta charset=\"utf-8\"><title>DalviDex</title></head><body><p>" + text + "</p></body></html>");
                    byte[] head = Encoding.ASCII.GetBytes("HTTP/1.1 " + (ours ? "200 OK" : "404 Not Found") + "\r\nContent-Type: text/html; charset=utf-8\r\nContent-Length: " + body.Length + "\r\nConnection: close\r\n\r\n");
                    try { s.Write(head, 0, head.Length); s.Write(body, 0, body.Length); } catch (IOException) { }
                    if (!ours) continue;
                    if (error != null) throw new InvalidOperationException("Google authorization was not granted (" + error + ").");
                    return code;
                }
            }
        }

        static string[] ClientIdentity() {
            if (!File.Exists(ClientFile)) throw new InvalidOperationException("Google Drive is not set up: " + Path.GetFileName(ClientFile) + " is missing.");
            var json = Parse(File.ReadAllText(ClientFile)); object inner;
            if (json.TryGetValue("installed", out inner) && inner is Dictionary<string, object>) json = (Dictionary<string, object>)inner;
            if (Value(json, "client_id") == "") throw new InvalidDataException("Google Drive is not set up: " + Path.GetFileName(ClientFile) + " has no client_id.");
            return new[] { Value(json, "client_id"), Value(json, "client_secret") };
        }

        // One file per owner, readable only by the Windows user who connected it.
        string StoreFile { get { return Path.Combine(TokenFolder, DriveStore.Key(owner) + ".token"); } }
        byte[] Entropy { get { return Encoding.UTF8.GetBytes("DalviDex Google Drive|" + owner); } }
        Dictionary<string, object> Load() {
            try { return Parse(Encoding.UTF8.GetString(ProtectedData.Unprotect(File.ReadAllBytes(StoreFile), Entropy, DataProtectionScope.CurrentUser))); }
            catch (IOException) { return null; } catch (CryptographicException) { return null; }
        }
        void Save(Dictionary<string, object> t) {
            var kept = new Dictionary<string, object>(); foreach (string k in new[] { "refresh_token", "client_id", "client_secret", "email" }) kept[k] = Value(t, k);
            Directory.CreateDirectory(TokenFolder); string tmp = StoreFile + "." + Guid.NewGuid().ToString("N") + ".tmp";
            File.WriteAllBytes(tmp, ProtectedData.Protect(Encoding.UTF8.GetBytes(new JavaScriptSerializer().Serialize(kept)), Entropy, DataProtectionScope.CurrentUser));
            if (File.Exists(StoreFile)) File.Replace(tmp, StoreFile, null); else File.Move(tmp, StoreFile);
        }

        static Dictionary<string, object> Parse(string json) { return new JavaScriptSerializer().Deserialize<Dictionary<string, object>>(json) ?? new Dictionary<string, object>(); }
        static string Value(Dictionary<string, object> d, string key) { object v; return d.TryGetValue(key, out v) && v != null ? Convert.ToString(v, System.Globalization.CultureInfo.InvariantCulture) : ""; }
        static string E(string value) { return Uri.EscapeDataString(value ?? ""); }
        static string Base64Url(byte[] bytes) { return Convert.ToBase64String(bytes).TrimEnd('=').Replace('+', '-').Replace('/', '_'); }
        static string Random(int size) { var b = new byte[size]; using (var rng = RandomNumberGenerator.Create()) rng.GetBytes(b); return Base64Url(b); }
        static int Fill(Stream s, byte[] buffer, int count) {
            int done = 0; while (done < count) { int n = s.Read(buffer, done, count - done); if (n == 0) throw new EndOfStreamException("A backup member became shorter during the upload."); done += n; }
            return done;
        }
    }

    internal static class DriveStore {
        /// <summary>
        /// The token store key for the Windows account running DalviDex; scheduled plans keep it as
        /// GoogleDriveOwner.
        /// </summary>
        public static string Owner { get { return WindowsIdentity.GetCurrent().Name; } }
        /// <summary>
        /// A machine-wide named mutex per owner, held for a whole upload so two uploads for one account
        /// never interleave.
        /// </summary>
        public static IDisposable Gate(string owner) {
            var mutex = new Mutex(false, @"Global\DalviDex.GoogleDrive." + Key(owner));
            try { mutex.WaitOne(); } catch (AbandonedMutexException) { }
            return new Held { Mutex = mutex };
        }
        sealed class Held : IDisposable { public Mutex Mutex; public void Dispose() { Mutex.ReleaseMutex(); Mutex.Dispose(); } }
        internal static string Key(string owner) { using (var sha = SHA256.Create()) return BitConverter.ToString(sha.ComputeHash(Encoding.UTF8.GetBytes((owner ?? "").ToUpperInvariant()))).Replace("-", "").Substring(0, 32).ToLowerInvariant(); }
    }

    internal static class GoogleDriveUploadSupervisor {
        // Outside verification and pauses, an upload that reports no progress for this long is stopped.
        internal static TimeSpan Stall = TimeSpan.FromMinutes(5);
        /// <summary>
        /// Runs GoogleDriveBackup.Upload on a helper thread and watches it; when Google stops answering,
        /// the request in flight is aborted and TimeoutException tells the window the helper was stopped.
        /// </summary>
        public static void Transfer(string archive, string password, string control, bool turkish) {
            var stop = new CancellationTokenSource(); Exception failure = null; string phase = "verify"; long last = DateTime.UtcNow.Ticks;
            var helper = new Thread(() => {
                GoogleDriveClient.Stopping = stop.Token;
                try { GoogleDriveBackup.Upload(archive, password, DriveStore.Owner, control, (done, total, name, state) => { Volatile.Write(ref phase, state); Interlocked.Exchange(ref last, DateTime.UtcNow.Ticks); }); }
                catch (Exception e) { failure = e; }
            }) { IsBackground = true, Name = "Google Drive upload" };
            helper.Start();
            while (!helper.Join(1000)) {
                if (Volatile.Read(ref phase) == "verify" || OperationControl.Read(control) == "paused") Interlocked.Exchange(ref last, DateTime.UtcNow.Ticks);
                else if (DateTime.UtcNow.Ticks - Interlocked.Read(ref last) > Stall.Ticks) {
                    stop.Cancel(); helper.Join(10000);
                    throw new TimeoutException(turkish ? "Google Drive " + Stall.TotalMinutes + " dakikadır yanıt vermiyor; yükleme yardımcısı durduruldu." : "Google Drive did not answer for " + Stall.TotalMinutes + " minutes; the upload helper was stopped.");
                }
            }
            if (failure != null) ExceptionDispatchInfo.Capture(failure).Throw();
        }
    }

    /// <summary>
    /// The Google Drive destination chosen for the archives a plan writes into its folder.
    /// </summary>
    internal static class GooglePlanStore {
        static string StoreFile { get { return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "DalviDex", "google-plans.json"); } }
        public static void SaveForArchive(string folder, string googleDestination) {
            if (string.IsNullOrEmpty(folder)) return;
            // Keyed by the full folder path; a plan without a Google copy removes its entry.
            var plans = Load(); string key = Path.GetFullPath(folder).TrimEnd('\\', '/');
            if (googleDestination == null) plans.Remove(key); else plans[key] = googleDestination;
            Directory.CreateDirectory(Path.GetDirectoryName(StoreFile)); File.WriteAllText(StoreFile, new JavaScriptSerializer().Serialize(plans), Encoding.UTF8);
        }
        static Dictionary<string, string> Load() { return (File.Exists(StoreFile) ? new JavaScriptSerializer().Deserialize<Dictionary<string, string>>(File.ReadAllText(StoreFile, Encoding.UTF8)) : null) ?? new Dictionary<string, string>(); }
    }
}
