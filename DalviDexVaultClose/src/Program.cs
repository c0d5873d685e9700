/*
 * Asks a running DalviDex vault to close one of its drives. Main takes a single drive path, and
 * ExplorerVaultClose checks that the drive is a DalviDex volume. It then sends "close" over a
 * named pipe keyed to the user and drive, and polls until the drive root disappears. Any failure
 * is shown in a message box with exit code 1. VaultCloseEndpoint is the serving side: a background
 * thread answers each connection through a callback and recreates the single pipe instance after
 * every exchange.
 */
using System;
using System.IO;
using System.IO.Pipes;
using System.Runtime.InteropServices;
using System.Security.AccessControl;
using System.Security.Principal;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;

namespace DalviDex
{
    internal static class VaultCloseEntry
    {
        [STAThread]
        static void Main(string[] args)
        {
            Application.EnableVisualStyles();
            Application.SetCompatibleTextRenderingDefault(false);
            // Wrong argument count exits with code 2 and shows no dialog.
            if (args.Length != 1) { Environment.ExitCode = 2; return; }
            ExplorerVaultClose.Execute(args[0]);
        }
    }

    internal static class VaultCloseProtocol
    {
        internal static string NormalizeDrive(string path)
        {
            if (string.IsNullOrWhiteSpace(path)) throw new ArgumentException("Drive missing.");
            string full = Path.GetFullPath(path);
            string root = Path.GetPathRoot(full);
            // The path must resolve to a bare lettered root such as "e:\". A UNC root fails the
            // length check, and "E:\data" fails the comparison with its root.
            if (root.Length != 3 || root[1] != ':' || root[2] != '\\' || !char.IsLetter(root[0]) || !string.Equals(full.TrimEnd('\\'), root.TrimEnd('\\'), StringComparison.OrdinalIgnoreCase))
                throw new ArgumentException("Only drive roots are accepted.");
            // The letter is upper-cased, so "e:\" and "E:\" give the same pipe name.
            return char.ToUpperInvariant(root[0]) + ":\\";
        }

        internal static string PipeName(string drive)
        {
            // The pipe name holds the current user's SID and the drive letter. A client therefore
            // only reaches the endpoint that the same user opened for that drive, for example
            // "DalviDex-VaultClose-<sid>-E".
            return "DalviDex-VaultClose-" + WindowsIdentity.GetCurrent().User.Value + "-" + NormalizeDrive(drive)[0];
        }

        internal static string Request(string drive)
        {
            using (NamedPipeClientStream pipe = new NamedPipeClientStream(".", PipeName(drive), PipeDirection.InOut, PipeOptions.Asynchronous))
            {
                // Connect throws if no endpoint for this user and drive is listening within 2.5
                // seconds.
                pipe.Connect(2500);
                // UTF-8 without a byte order mark keeps the first line exactly "close", which the
                // server compares literally.
                UTF8Encoding encoding = new UTF8Encoding(false);
                using (StreamReader reader = new StreamReader(pipe, encoding))
                using (StreamWriter writer = new StreamWriter(pipe, encoding) { AutoFlush = true })
                {
                    writer.WriteLine("close");
                    // Reading asynchronously lets the wait for the reply be capped at 5 seconds. A
                    // null result means the server closed without answering.
                    Task<string> response = reader.ReadLineAsync();
                    if (!response.Wait(5000)) throw new IOException("Close request timed out.");
                    return response.Result;
                }
            }
        }
    }

    internal sealed class VaultCloseEndpoint : IDisposable
    {
        private readonly string name;
        /// <summary>
        /// The callback runs on the serving thread and returns the reply line, where "CLOSING"
        /// means the close has begun.
        /// </summary>
        private readonly Func<string> close;
        private readonly Action completed;
        private NamedPipeServerStream pipe;
        private readonly Thread thread;
        /// <summary>
        /// The field is volatile because the serving thread reads it while Dispose sets it from
        /// another thread.
        /// </summary>
        private volatile bool stopped;

        internal VaultCloseEndpoint(string drive, Func<string> callback, Action onClosed = null)
        {
            completed = onClosed;
            name = VaultCloseProtocol.PipeName(drive);
            close = callback;
            // The first pipe exists before the thread starts, so clients can connect as soon as
            // the constructor returns.
            pipe = Create();
            thread = new Thread(Serve) { IsBackground = true };
            thread.Start();
        }

        private NamedPipeServerStream Create()
        {
            PipeSecurity security = new PipeSecurity();
            // Inherited rules are dropped, so only the three rules below apply.
            security.SetAccessRuleProtection(true, false);
            // Denying the network SID keeps remote clients out even though the owner is also
            // allowed.
            security.AddAccessRule(new PipeAccessRule(new SecurityIdentifier(WellKnownSidType.NetworkSid, null), PipeAccessRights.FullControl, AccessControlType.Deny));
            security.AddAccessRule(new PipeAccessRule(WindowsIdentity.GetCurrent().User, PipeAccessRights.FullControl, AccessControlType.Allow));
            security.AddAccessRule(new PipeAccessRule(new SecurityIdentifier(WellKnownSidType.LocalSystemSid, null), PipeAccessRights.FullControl, AccessControlType.Allow));
            // The limit of one instance leaves room for only one listening endpoint per user and
            // drive at a time.
            return new NamedPipeServerStream(name, PipeDirection.InOut, 1, PipeTransmissionMode.Byte, PipeOptions.Asynchronous, 1024, 1024, security);
        }

        private void Serve()
        {
            while (!stopped)
            {
                try
                {
                    using (NamedPipeServerStream server = pipe)
                    {
                        // This blocks until a client connects. A Dispose from another thread
                        // disposes the pipe, and the resulting exception ends the wait.
                        pipe.WaitForConnection();
                        UTF8Encoding encoding = new UTF8Encoding(false);
                        using (StreamReader reader = new StreamReader(server, encoding))
                        using (StreamWriter writer = new StreamWriter(server, encoding) { AutoFlush = true })
                        {
                            Task<string> request = reader.ReadLineAsync();
                            // A client that sends no line within 3 seconds gets no reply, and its
                            // pipe is dropped.
                            if (!request.Wait(3000)) continue;
                            // Only the exact line "close" invokes the callback, and anything else
                            // gets "INVALID".
                            string response = request.Result == "close" ? close() : "INVALID";
                            writer.WriteLine(response);
                            writer.Flush();
                            // Without an onClosed action the endpoint keeps listening after a
                            // successful close. With one, it stops first and then runs the action
                            // on this thread.
                            if (response == "CLOSING" && completed != null) { stopped = true; completed(); }
                        }
                    }
                }
                catch (Exception)
                {
                    /* A malformed client must not stop service. */
                }
                finally
                {
                    try { pipe.Dispose(); } catch { }
                }
                if (!stopped)
                {
                    // If the pipe cannot be recreated, the thread ends quietly and the drive can
                    // no longer be closed this way. A Dispose that came meanwhile gets the new
                    // pipe disposed here, under the lock it takes.
                    try { NamedPipeServerStream next = Create(); lock (thread) { if (stopped) next.Dispose(); else pipe = next; } }
                    catch { return; }
                }
            }
        }

        public void Dispose()
        {
            // Taking the same lock as the recreation step means a pipe created during Dispose is
            // then disposed there.
            lock (thread) stopped = true;
            try { pipe.Dispose(); } catch { }
            // Joining is skipped when Dispose runs on the serving thread, for example from a
            // callback, since that thread would wait on itself.
            if (Thread.CurrentThread != thread) thread.Join(3500);
        }
    }

    internal static class ExplorerVaultClose
    {
        [DllImport("kernel32.dll", SetLastError = true, CharSet = CharSet.Unicode)]
        private static extern bool GetVolumeInformation(string root, StringBuilder volume, int size, out uint serial, out uint maximum, out uint flags, StringBuilder filesystem, int fsSize);

        internal static bool IsVaultDrive(string root)
        {
            uint serial, maximum, flags;
            StringBuilder volume = new StringBuilder(256);
            StringBuilder fileSystem = new StringBuilder(256);
            if (!GetVolumeInformation(root, volume, 256, out serial, out maximum, out flags, fileSystem, 256)) return false;
            // A failed call, such as for a drive that does not exist, counts as not a vault. Both
            // the file system name and the volume label must match.
            return fileSystem.ToString() == "DalviDex" && volume.ToString().StartsWith("DalviDex", StringComparison.Ordinal);
        }

        internal static string Close(string path)
        {
            string root = VaultCloseProtocol.NormalizeDrive(path);
            if (!IsVaultDrive(root)) throw new IOException(DialogDesign.T("This is not an open DalviDex virtual drive.", "Bu sürücü açık bir DalviDex sanal sürücüsü değil."));
            // Pipe timeouts and errors propagate as exceptions and reach the message box in
            // Execute.
            string response = VaultCloseProtocol.Request(root);
            if (response == "BUSY") throw new IOException(DialogDesign.T("The vault is in use. Finish copying and close open files, then try again.", "Kasa kullanılıyor. Kopyalama işlemini tamamlayın ve açık dosyaları kapatıp tekrar deneyin."));
            if (response != "CLOSING") throw new IOException(DialogDesign.T("The vault could not be safely closed. It was not forcibly removed.", "Kasa güvenle kapatılamadı. Zorla çıkarılmadı."));
            // After "CLOSING" the root is polled every 100 milliseconds for up to 10 seconds,
            // waiting for the drive to go away.
            DateTime deadline = DateTime.UtcNow.AddSeconds(10);
            while (Directory.Exists(root) && DateTime.UtcNow < deadline) Thread.Sleep(100);
            if (Directory.Exists(root)) throw new IOException(DialogDesign.T("Safe closing is still in progress. Check the open drives in DalviDex.", "Güvenli kapatma hâlâ sürüyor. DalviDex içindeki açık sürücüleri kontrol edin."));
            return root;
        }

        internal static void Execute(string path)
        {
            try { Close(path); }
            catch (Exception ex)
            {
                // The exception text is shown as is, so errors not raised here show the
                // framework's own message.
                MessageBox.Show(ex.Message, "DalviDex", MessageBoxButtons.OK, MessageBoxIcon.Information);
                Environment.ExitCode = 1;
            }
        }

    }
}
