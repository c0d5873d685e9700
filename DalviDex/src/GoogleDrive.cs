/*
 * Sends one HTTPS request to the two allowed Google API hosts and returns its status, body text
 * and Location and Range headers as a DriveReply. HTTP error statuses come back as ordinary
 * replies. Only transport failures throw.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Text;
using System.Threading;

namespace DalviDex {
    internal sealed class DriveReply { public int Code; public string Text; public string Location; public string Range; }
    internal sealed class DriveHttp : IDriveTransport {
        public CancellationToken Cancellation;
        public DriveReply Send(string method, string url, string token, byte[] data, Dictionary<string, string> headers) {
            var u = new Uri(url);
            // && binds tighter than ||, so the request is refused when the scheme is not https or
            // when the host is neither listed host.
            if (u.Scheme != "https" || u.Host != "www.googleapis.com" && u.Host != "oauth2.googleapis.com") throw new InvalidOperationException("Untrusted Google endpoint.");
            ServicePointManager.SecurityProtocol |= SecurityProtocolType.Tls12;
            HttpWebRequest r = (HttpWebRequest)WebRequest.Create(u);
            // The registration lets the token abort the in-flight request, and the using block
            // removes it once the reply is read.
            using (Cancellation.Register(() => r.Abort())) {
                // Redirects are not followed, so a 3xx reply reaches the caller with its Location
                // header.
                r.Method = method; r.Timeout = 120000; r.ReadWriteTimeout = 120000; r.AllowAutoRedirect = false; r.UserAgent = "DalviDex/" + ProductRelease.Version;
                if (!string.IsNullOrEmpty(token)) r.Headers["Authorization"] = "Bearer " + token;
                if (headers != null) foreach (var h in headers) if (h.Key == "Content-Type") r.ContentType = h.Value; else r.Headers[h.Key] = h.Value;
                if (data != null) { r.ContentLength = data.Length; using (Stream s = r.GetRequestStream()) s.Write(data, 0, data.Length); }
                else if (method == "POST" || method == "PUT") r.ContentLength = 0;
                // A WebException that still carries a response is returned as a normal reply. With
                // no response, a pending cancellation throws OperationCanceledException and
                // anything else throws IOException.
                HttpWebResponse res; try { res = (HttpWebResponse)r.GetResponse(); }
                catch (WebException e) { res = e.Response as HttpWebResponse; if (res == null) { Cancellation.ThrowIfCancellationRequested(); throw new IOException("Google Drive connection failed.", e); } }
                using (res) using (StreamReader rd = new StreamReader(res.GetResponseStream(), Encoding.UTF8)) return new DriveReply { Code = (int)res.StatusCode, Text = rd.ReadToEnd(), Location = res.Headers["Location"], Range = res.Headers["Range"] };
            }
        }
    }
}
