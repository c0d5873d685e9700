/*
 * Lets another process ask a running vault to close its drive over a named pipe that is specific
 * to the user and the drive. It also holds helpers for reboot-protection command lists, free-space
 * overwriting and dialog styling. VaultCloseProtocol maps a drive root to a pipe name and sends
 * one "close" line. VaultCloseEndpoint answers on that pipe from a background thread with whatever
 * its callback returns. ExplorerVaultClose first checks that the volume is a DalviDex drive, then
 * sends the request and waits for the root to disappear. DialogDesign.T picks the English or
 * Turkish text for the messages shown here.
 */
using Microsoft.Win32;
using System;
using System.Drawing;
using System.IO;
using System.IO.Pipes;
using System.Linq;
using System.Runtime.InteropServices;
using System.Security.AccessControl;
using System.Security.Cryptography;
using System.Security.Principal;
using System.Text;
using System.Windows.Forms;
using System.Threading;
using System.Threading.Tasks;
using System.Web.Script.Serialization;

namespace DalviDex {
    static class VaultCloseProtocol {
        /// <summary>
        /// Accepts only a drive root and returns it as an uppercase letter, a colon and a
        /// backslash. For example, "d:" and "d:\" both give "D:\". A path such as "d:\data" throws
        /// because its full path is longer than its root, and a UNC path throws because its root is
        /// not three characters.
        /// </summary>
        internal static string NormalizeDrive(string path) {
            if(string.IsNullOrWhiteSpace(path)) throw new ArgumentException("Drive missing.");
            // A bare "d:" means the root, not the working folder that drive has.
            string full = Path.GetFullPath(path.Length == 2 && path[1] == ':' ? path + "\\" : path); string root = Path.GetPathRoot(full);
            if(root.Length != 3 || root[1] != ':' || root[2] != '\\' || !char.IsLetter(root[0])
                || !string.Equals(full.TrimEnd('\\'), root.TrimEnd('\\'), StringComparison.OrdinalIgnoreCase))
                throw new ArgumentException("Only drive roots are accepted.");
            return char.ToUpperInvariant(root[0]) + ":\\";
        }
        /// <summary>
        /// Joins the current user's SID and the drive letter, so each user and each drive get their
        /// own endpoint. Client and server must run as the same user to find each other.
        /// </summary>
        internal static string PipeName(string drive) {
            return "DalviDex-VaultClose-" + WindowsIdentity.GetCurrent().User.Value + "-"
                + NormalizeDrive(drive)[0];
        }
        /// <summary>
        /// Connects for up to 2.5 seconds, sends one "close" line and returns the single reply
        /// line. It throws if the connection or the reply times out.
        /// </summary>
        internal static string Request(string drive) {
            using(NamedPipeClientStream client=new NamedPipeClientStream(".",
                PipeName(drive),PipeDirection.InOut,PipeOptions.Asynchronous))
                { client.Connect(2500);
                    // UTF8Encoding(false) writes no byte-order mark, so the server's first line is
                    // exactly "close" with no leading marker character.
                    using(StreamReader reader=new StreamReader(client,new UTF8Encoding(false)))
                    using(StreamWriter writer=new StreamWriter(client,new UTF8Encoding(false)){AutoFlush=true}) {
                        writer.WriteLine("close");
                        Task<string> read=reader.ReadLineAsync();
                        // The wait puts a limit of 5 seconds on the reply. Result is null if the
                        // server closes the pipe without writing a line.
                        if(!read.Wait(5000)) throw new IOException("Close request timed out."); return read.Result;
                    }
                }
        }
    }
    /// <summary>
    /// Serves close requests for one drive with one pipe instance at a time and one request per
    /// connection, creating a fresh pipe after each client. When onClosed was supplied, a "CLOSING"
    /// reply ends the loop and runs onClosed on the serving thread.
    /// </summary>
    sealed class VaultCloseEndpoint : IDisposable {
        readonly string name; readonly Func<string> close; readonly Action completed;
        /// <summary>
        /// Serve replaces pipe after each connection, and Dispose disposes it to break out of
        /// WaitForConnection. stopped is volatile so the serving thread sees the change Dispose
        /// makes.
        /// </summary>
        NamedPipeServerStream pipe; readonly Thread thread; volatile bool stopped;
        internal VaultCloseEndpoint(string drive,Func<string> callback,Action onClosed=null) {
            completed=onClosed; name=VaultCloseProtocol.PipeName(drive); close=callback;
            // The first pipe is created before the thread starts, so an error such as the name
            // already being served is thrown from the constructor.
            pipe=Create(); thread=new Thread(Serve); thread.IsBackground=true; thread.Start();
        }
        NamedPipeServerStream Create() {
            // Inherited rules are dropped, so only the rules below apply. Network logons are
            // denied, and only the current user and LocalSystem are allowed.
            PipeSecurity security=new PipeSecurity(); security.SetAccessRuleProtection(true,false);
            security.AddAccessRule(new PipeAccessRule(new SecurityIdentifier(WellKnownSidType.NetworkSid,null),
                PipeAccessRights.FullControl,AccessControlType.Deny));
            security.AddAccessRule(new PipeAccessRule(WindowsIdentity.GetCurrent().User,
                PipeAccessRights.FullControl,AccessControlType.Allow));
            security.AddAccessRule(new PipeAccessRule(new SecurityIdentifier(WellKnownSidType.LocalSystemSid,null),
                PipeAccessRights.FullControl,AccessControlType.Allow));
            // maxNumberOfServerInstances is 1, so a second endpoint for the same user and drive
            // cannot open this name while this one is listening.
            return new NamedPipeServerStream(name,PipeDirection.InOut,1,PipeTransmissionMode.Byte,
                PipeOptions.Asynchronous,1024,1024,security);
        }
        /// <summary>
        /// Each pass serves one client, and finally disposes that client's pipe. Exceptions from a
        /// misbehaving client are swallowed so the loop continues. A new pipe is then made unless
        /// the endpoint has stopped, and the thread exits if creating it fails.
        /// </summary>
        void Serve() { while(!stopped) { try {
            NamedPipeServerStream current=pipe; current.WaitForConnection();
            using(StreamReader reader=new StreamReader(current,new UTF8Encoding(false)))
            using(StreamWriter writer=new StreamWriter(current,new UTF8Encoding(false)){AutoFlush=true}) {
                // A client that connects but sends no line within 3 seconds gets no reply.
                Task<string> read=reader.ReadLineAsync(); if(!read.Wait(3000)) continue;
                // Any line other than exactly "close" gets "INVALID" and the callback is not run.
                string response=read.Result=="close"?close():"INVALID"; writer.WriteLine(response);
                writer.Flush(); if(response=="CLOSING" && completed!=null) { stopped=true; completed(); }
            }
        } catch (Exception) {
                } finally {
                    try { pipe.Dispose(); } catch { }
                } if(!stopped) { try { NamedPipeServerStream next=Create(); lock(thread) { if(stopped) next.Dispose(); else pipe=next; } } catch { return; } }
        } }
        // The lock makes a pipe created by Serve either visible here or disposed there.
        public void Dispose() { lock(thread) stopped=true; try { pipe.Dispose(); } catch { }
            // Join is skipped when Dispose runs on the serving thread, for example from inside the
            // completed callback, because a thread cannot wait for itself. Otherwise Dispose waits
            // up to 3.5 seconds.
            if(!ReferenceEquals(Thread.CurrentThread,thread)) thread.Join(3500); }
    }
    static class ExplorerVaultClose {
        [DllImport("kernel32.dll",CharSet=CharSet.Unicode,SetLastError=true)]
        static extern bool GetVolumeInformation(string root,StringBuilder volume,int size,out uint serial,
            out uint maximum,out uint flags,StringBuilder filesystem,int fsSize);
        internal static bool IsVaultDrive(string root) {
            uint s,m,f; var v=new StringBuilder(256); var fs=new StringBuilder(256);
            // A drive counts as a vault only if both the filesystem name and the volume label mark
            // it as DalviDex.
            return GetVolumeInformation(root,v,256,out s,out m,out f,fs,256) && fs.ToString()=="DalviDex"
                && v.ToString().StartsWith("DalviDex",StringComparison.Ordinal);
        }
        /// <summary>
        /// Returns the normalized root once the drive is gone. "BUSY" and every other reply except
        /// "CLOSING", including null or "INVALID", become errors. It then polls every 100 ms for up
        /// to 10 seconds, and the root no longer existing counts as closed.
        /// </summary>
        internal static string Close(string path) { string root=VaultCloseProtocol.NormalizeDrive(path);
            if(!IsVaultDrive(root)) throw new IOException(DialogDesign.T("This is not an open DalviDex virtual drive.",
                "Bu sürücü açık bir DalviDex sanal sürücüsü değil."));
            string response=VaultCloseProtocol.Request(root);
            if(response=="BUSY") throw new IOException(DialogDesign.T("The vault is in use. Finish copying and close open files, then try again.",
                "Kasa kullanılıyor. Kopyalama işlemini tamamlayın ve açık dosyaları kapatıp tekrar deneyin."));
            if(response!="CLOSING") throw new IOException(DialogDesign.T("The vault could not be safely closed. It was not forcibly removed.",
                "Kasa güvenle kapatılamadı. Zorla çıkarılmadı."));
            DateTime deadline=DateTime.UtcNow.AddSeconds(10);
            while(Directory.Exists(root) && DateTime.UtcNow<deadline) Thread.Sleep(100);
            if(Directory.Exists(root)) throw new IOException(DialogDesign.T("Safe closing is still in progress. Check the open drives in DalviDex.",
                "Güvenli kapatma hâlâ sürüyor. DalviDex içindeki açık sürücüleri kontrol edin."));
            return root;
        }
        /// <summary>
        /// Shows any error in a message box and sets the process exit code to 1. On success nothing
        /// is shown and the exit code is left unchanged.
        /// </summary>
        internal static void Execute(string path) { try { Close(path); }
            catch (Exception error) { MessageBox.Show(error.Message,"DalviDex",
                MessageBoxButtons.OK,MessageBoxIcon.Information); Environment.ExitCode=1; } }
    }
    static class RebootProtectionPolicy {
        /// <summary>
        /// Uses an exact, case-sensitive match against the listed edition identifiers. Any other
        /// value, including null, returns false.
        /// </summary>
        internal static bool EditionSupported(string edition) {
       return new[] { "Enterprise", "EnterpriseN", "EnterpriseS", "EnterpriseSN", "EnterpriseG", "EnterpriseGN",
        "Education", "EducationN", "IoTEnterprise", "IoTEnterpriseS", "IoTEnterpriseK" }.Contains(edition);
        }
        /// <summary>
        /// For example, folder "E:\Data" with system "C:" compares "E:\" with "C:\" and returns
        /// true. A missing folder returns false. So does a UNC folder, because its root is longer
        /// than three characters.
        /// </summary>
        internal static bool IsOtherDrive(string folder, string system) {
            if(string.IsNullOrWhiteSpace(folder) || !Directory.Exists(folder)) return false;
            string root=Path.GetPathRoot(Path.GetFullPath(folder));
            return root.Length==3 && !string.Equals(root,Path.GetPathRoot(system+"\\"),
                StringComparison.OrdinalIgnoreCase);
        }
        /// <summary>
        /// Checks that size is from 2048 to 65536 and that system is a letter plus a colon. It then
        /// returns one argument array per command and runs none of them. In order they set the
        /// overlay type, size, non-persistence and passthrough, exclude the two data folders,
        /// protect the system volume and enable the filter last.
        /// </summary>
        internal static string[][] EnableCommands(string system,int size,string programData,string localData) {
            if(size<2048 || size>65536 || system.Length != 2 || !char.IsLetter(system[0]) || system[1]!=':')
                throw new ArgumentException("Invalid protection settings.");
            return new[] {
      new[] {
       "overlay",
       "set-type",
       "DISK"
      },
      new[] {
         "overlay",
         "set-size",
         size.ToString(
                  System.Globalization.CultureInfo.InvariantCulture
              )
         },
      new[] {
         "overlay",
         "set-persistent",
         "off"
      },
      new[] {
         "overlay",
         "set-passthrough",
         "off"
      },
      new[] {
         "file",
         "add-exclusion",
         programData
      },
      new[] {
         "file",
         "add-exclusion",
         localData
      },
      new[] {
         "volume",
         "protect",
         system
      },
      new[] {
         "filter",
         "enable"
      }
     };
        }
    }
    /// <summary>
    /// Overwrites a volume's free space by writing random bytes into a temporary file up to a byte
    /// budget, then deletes the file and its folder.
    /// </summary>
    static class FreeSpaceCleaner {
        /// <summary>
        /// 256 × 2^20 bytes, which is 256 MiB, is kept free at every write step.
        /// </summary>
        internal const long Reserve=256L<<20;
        [DllImport("kernel32.dll",CharSet=CharSet.Unicode,SetLastError=true)]
        static extern bool CreateDirectory(string path,IntPtr security);
        [DllImport("kernel32.dll",SetLastError=true)]
        static extern bool DeviceIoControl(Microsoft.Win32.SafeHandles.SafeFileHandle handle,uint code,
            ref short input,int length,IntPtr output,int outputLength,out int returned,IntPtr overlapped);
        [DllImport("kernel32.dll",CharSet=CharSet.Unicode,SetLastError=true)]
        static extern bool GetVolumeNameForVolumeMountPoint(string root,StringBuilder name,int size);
        /// <summary>
        /// Throws instead of returning an empty identity when the volume name lookup fails.
        /// </summary>
        internal static string VolumeId(string root) {
            StringBuilder id=new StringBuilder(1024);
            if(!GetVolumeNameForVolumeMountPoint(root,id,id.Capacity))
                throw new IOException("Volume identity could not be verified."); return id.ToString();
        }
        /// <summary>
        /// All comparisons are exact strings. Only online, writable NTFS volumes on an HDD over one
        /// of the listed buses qualify.
        /// </summary>
        internal static bool Supported(string media,string bus,bool online,bool readOnly,string filesystem){
            return media=="HDD" && new[]{"SATA","ATA","SAS","SCSI","USB"}.Contains(bus)
                && online && !readOnly && filesystem=="NTFS"; }
        /// <summary>
        /// validate runs before starting, before every block and before the folder is deleted.
        /// cancel is checked before every block. The method returns the number of bytes written.
        /// </summary>
        internal static long Run(string root,long budget,Func<long> free,Action validate,Func<bool> cancel,
            Action<long> progress) {
            if(budget<=0) throw new IOException("Not enough free space."); validate();
            if(cancel()) throw new OperationCanceledException();
            string temp=Path.Combine(root,"DalviDex-FreeSpace-"+Guid.NewGuid().ToString("N"));
            if(!CreateDirectory(temp,IntPtr.Zero)) throw new IOException("Cannot create temporary cleanup folder.");
            long written=0;
            try {
                string file=Path.Combine(temp,"temporary.bin");
                // DeleteOnClose removes the file whenever the stream closes, including after an
                // exception, which leaves the folder empty for the non-recursive delete in
                // finally.
                using(FileStream stream=new FileStream(file,FileMode.CreateNew,FileAccess.ReadWrite,
                        FileShare.None,1<<20,FileOptions.WriteThrough | FileOptions.DeleteOnClose))
                {
                    short none=0;int ignored;
                    // If this control call fails, the run stops and the error message carries the
                    // Win32 error code.
                    if(!DeviceIoControl(stream.SafeFileHandle,0x9C040,ref none,2,IntPtr.Zero,0,out ignored,IntPtr.Zero))
                        throw new IOException("Cannot disable compression for cleanup file: "+Marshal.GetLastWin32Error());
                    // One 1 MiB block is filled with random bytes once and reused for every write.
                    byte[] block=new byte[1<<20];
                    using(RandomNumberGenerator random=RandomNumberGenerator.Create()) {
                    random.GetBytes(block);
                    while(written<budget) { if(cancel()) throw new OperationCanceledException();
                        // For example, with a budget of 2.5 MiB and plenty of free space, the
                        // writes are 1, 1 and 0.5 MiB. If free space falls to 256 MiB or less, the
                        // run throws the "changed" marker instead of writing.
                        validate(); long allowed=free()-Reserve; if(allowed<=0) throw new IOException("DALVIDEX_FREE_SPACE_CHANGED");
                        int count=(int)Math.Min(block.Length,Math.Min(budget-written,allowed)); stream.Write(block,0,count); written+=count;
                        progress(written); }
                    // Flush(true) pushes the written data to the disk before the file is closed
                    // and deleted.
                    stream.Flush(true);
                    }
                }
                return written;
            } finally { try { validate(); Directory.Delete(temp,false); } catch { } }
        }
    }
    static class DialogDesign {
        /// <summary>
        /// Returns the Turkish text when UiLanguage.Turkish is set and the English text otherwise.
        /// </summary>
        internal static string T(string en, string tr) {
            return UiLanguage.Turkish ? tr : en; }
        internal static readonly Color Ink = Color.FromArgb(22, 43, 62);
        internal static readonly Color Accent = Color.FromArgb(11, 125, 137);
        internal static readonly Color Muted = Color.FromArgb(96, 112, 137);
        internal static DialogResult Show(Form f, IWin32Window owner) {
            Apply(f); return f.ShowDialog(owner);
        }
        internal static void Apply(Form f) {
            f.BackColor = Color.FromArgb(247,249,251); f.ShowInTaskbar=false;
            f.MinimizeBox=false;if(f.FormBorderStyle!=FormBorderStyle.Sizable)f.MaximizeBox=false;
            // A missing or unreadable icon file is ignored, and the form keeps its default icon.
            try { f.Icon=new Icon(Path.Combine(AppDomain.CurrentDomain.BaseDirectory,"DalviDex.ico")); } catch { }
            Walk(f,f);
        }
        /// <summary>
        /// Recurses through every nested control. Only the form's AcceptButton gets the accent
        /// colours.
        /// </summary>
        static void Walk(Control parent,Form f) {
            foreach(Control child in parent.Controls) {
                Button button=child as Button; if(button!=null) {
                    button.FlatStyle=FlatStyle.Flat; button.Font=new Font("Segoe UI",9F,FontStyle.Bold);
                    button.UseVisualStyleBackColor=false; bool primary=ReferenceEquals(button,f.AcceptButton);
                    button.BackColor=primary?Accent:Color.White; button.ForeColor=primary?Color.White:Ink;
                    button.FlatAppearance.BorderColor=primary?Accent:Color.FromArgb(205,216,225);
                    button.FlatAppearance.MouseOverBackColor=primary?Color.FromArgb(9,107,119)
                        :Color.FromArgb(235,242,246); button.Cursor=Cursors.Hand;
                }
                TextBox text=child as TextBox; if(text!=null && !text.Multiline) {
                    text.BorderStyle=BorderStyle.FixedSingle; text.BackColor=Color.White; text.ForeColor=Ink;
                    text.Font=new Font("Segoe UI",10F);
                }
                // Only labels still at the default text colour are recoloured. The header labels
                // set explicit colours, so this leaves them unchanged.
                Label label=child as Label; if(label!=null && label.ForeColor==SystemColors.ControlText)
                    label.ForeColor=Ink;
                Walk(child,f);
            }
        }
        /// <summary>
        /// Draws a dark band across the top of the client area, anchored so it stretches with the
        /// form. The description area is height minus 102 pixels, so a height of 150 leaves 48
        /// pixels.
        /// </summary>
        internal static void Header(Form f,string title,string description,int height) {
            Panel band=new Panel{Location=Point.Empty,Size=new Size(f.ClientSize.Width,height),BackColor=Ink,
                Anchor=AnchorStyles.Top|AnchorStyles.Left|AnchorStyles.Right};
            band.Controls.Add(new Label{Text="DalviDex",Location=new Point(28,18),Size=new Size(470,24),
                ForeColor=Color.FromArgb(107,219,226),Font=new Font("Segoe UI",10F,FontStyle.Bold)});
            band.Controls.Add(new Label{Text=title,Location=new Point(28,49),Size=new Size(f.ClientSize.Width-56,36),
                ForeColor=Color.White,Font=new Font("Segoe UI",19F,FontStyle.Bold)});
            if(!string.IsNullOrEmpty(description)) band.Controls.Add(new Label{Text=description,
                Location=new Point(28,94),Size=new Size(f.ClientSize.Width-56,height-102),
                ForeColor=Color.FromArgb(195,213,226),Font=new Font("Segoe UI",9.5F)});
            f.Controls.Add(band);
        }
    }
}
