/*
 * Lets a mounted drive be closed from another process. A client writes close to a named pipe whose
 * name joins the current user's SID and the drive letter, and a background server replies with the
 * result of a close callback. An Explorer verb scoped to the drive launches a helper executable,
 * and a session token ties its registry key to the instance that wrote it.
 */
using System;
using System.IO;
using System.IO.Pipes;
using System.Security.AccessControl;
using System.Security.Principal;
using System.Text;
using System.Threading;
namespace DalviDex {
 /// <summary>
 /// Backslashes are counted until the next character arrives. Before a quote they are doubled plus
 /// one escaping backslash; before anything else they are kept as is; trailing ones are doubled
 /// before the closing quote. Example: a\"b becomes "a\\\"b", and C:\dir\ becomes "C:\dir\\".
 /// </summary>
 internal static class WindowsCommandLine { public static string Quote(string value) { if(value==null) throw new ArgumentNullException("value"); StringBuilder q=new StringBuilder("\""); int s=0; foreach(char c in value) { if(c=='\\') { s++; continue; } q.Append(c=='"' ? new string('\\', s*2+1) : new string('\\', s)).Append(c); s=0; } return q.Append(new string('\\', s*2)).Append('"').ToString(); } }
 /// <summary>
 /// NormalizeDrive turns e:\ into E:\ and rejects E:\folder or a UNC path, so client and server
 /// build the same pipe name. Request allows 2500 ms to connect and 5000 ms for the one-line reply,
 /// which is null if the server closes without answering.
 /// </summary>
 internal static class VaultCloseProtocol { internal static string NormalizeDrive(string path) { if(string.IsNullOrWhiteSpace(path)) throw new ArgumentException("Drive missing."); string full=Path.GetFullPath(path), root=Path.GetPathRoot(full); if(!(root!=null && root.Length==3 && root[1]==':' && root[2]=='\\' && char.IsLetter(root[0]) && string.Equals(full.TrimEnd('\\'), root.TrimEnd('\\'), StringComparison.OrdinalIgnoreCase))) throw new ArgumentException("Only drive roots are accepted."); return char.ToUpperInvariant(root[0])+":\\"; } internal static string PipeName(string drive) { return "DalviDex-VaultClose-" + WindowsIdentity.GetCurrent().User.Value + "-" + NormalizeDrive(drive)[0]; } internal static string Request(string drive) { using(NamedPipeClientStream pipe=new NamedPipeClientStream(".", PipeName(drive), PipeDirection.InOut, PipeOptions.Asynchronous)){ pipe.Connect(2500); using(StreamReader reader=new StreamReader(pipe, new UTF8Encoding(false))) using(StreamWriter writer=new StreamWriter(pipe, new UTF8Encoding(false)) { AutoFlush=true }) { writer.WriteLine("close"); var task=reader.ReadLineAsync(); if(!task.Wait(5000)) throw new IOException("Close request timed out."); return task.Result; } } } }
 /// <summary>
 /// The first pipe exists before the background thread starts, so a client can find the name as
 /// soon as the constructor returns.
 /// </summary>
 internal sealed class VaultCloseEndpoint : IDisposable { private readonly string name; private readonly Func<string> close; private readonly Action completed; private NamedPipeServerStream pipe; private readonly Thread thread; private volatile bool stopped; internal VaultCloseEndpoint(string drive, Func<string> callback, Action onClosed=null) { completed=onClosed; name=VaultCloseProtocol.PipeName(drive); close=callback; pipe=Create(); thread=new Thread(Serve) { IsBackground=true }; thread.Start(); }
 /// <summary>
 /// Inherited entries are dropped. Only the current user and LocalSystem get access, network logons
 /// are denied, and the single instance lets in one client at a time.
 /// </summary>
 private NamedPipeServerStream Create(){ PipeSecurity security=new PipeSecurity(); security.SetAccessRuleProtection(true,false); security.AddAccessRule(new PipeAccessRule(new SecurityIdentifier(WellKnownSidType.NetworkSid,null), PipeAccessRights.FullControl, AccessControlType.Deny)); security.AddAccessRule(new PipeAccessRule(WindowsIdentity.GetCurrent().User, PipeAccessRights.FullControl, AccessControlType.Allow)); security.AddAccessRule(new PipeAccessRule(new SecurityIdentifier(WellKnownSidType.LocalSystemSid,null), PipeAccessRights.FullControl, AccessControlType.Allow)); return new NamedPipeServerStream(name, PipeDirection.InOut, 1, PipeTransmissionMode.Byte, PipeOptions.Asynchronous, 1024,1024,security); }
 /// <summary>
 /// A line of exactly close gets the callback's reply, any other line gets INVALID, and a client
 /// silent for 3 seconds gets no reply. A CLOSING reply with a completion action stops the loop
 /// before that action runs. Each pipe serves one connection, and its replacement is published
 /// under the same lock that Dispose takes.
 /// </summary>
 private void Serve(){ while(!stopped) { try { NamedPipeServerStream current=pipe; current.WaitForConnection(); using(StreamReader reader=new StreamReader(current, new UTF8Encoding(false))) using(StreamWriter writer=new StreamWriter(current, new UTF8Encoding(false)) { AutoFlush=true }){ var read=reader.ReadLineAsync(); if(!read.Wait(3000)) continue; string result=read.Result=="close" ? close() : "INVALID"; writer.WriteLine(result); writer.Flush(); if(result=="CLOSING" && completed!=null) { stopped=true; completed(); } } } catch(Exception) { if(stopped) break; } finally { try { pipe.Dispose(); } catch {} } if(!stopped) { try { NamedPipeServerStream next=Create(); lock(thread) { if(stopped) next.Dispose(); else pipe=next; } } catch { break; } } } }
 /// <summary>
 /// Disposing the pipe unblocks WaitForConnection. The lock makes a pipe created by Serve either
 /// visible here or disposed there. The join is skipped when Dispose runs on the serving thread itself.
 /// </summary>
 public void Dispose(){ lock(thread) stopped=true; try{ pipe.Dispose(); }catch{} if(!ReferenceEquals(Thread.CurrentThread, thread)) thread.Join(3500); } }
 /// <summary>
 /// There is one per-user key per drive letter, and it is shown only where the item's display path
 /// equals the drive. The label is Turkish when LocalAppData\DalviDex\language.txt holds tr, and
 /// English otherwise or if the file can't be read.
 /// </summary>
 internal sealed class VaultExplorerMenu : IDisposable { private readonly string keyPath, token=Guid.NewGuid().ToString("N"); internal VaultExplorerMenu(string drive, string executable) { drive=VaultCloseProtocol.NormalizeDrive(drive); if(!File.Exists(executable)) throw new FileNotFoundException("DalviDex eject helper missing.", executable); keyPath=@"Software\Classes\Folder\shell\DalviDex.CloseVault-"+drive[0]; bool turkish=false; try { turkish=File.ReadAllText(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "DalviDex", "language.txt")).Trim()=="tr"; } catch {} string command='"'+executable+"\" \"%1.\"", label=turkish ? "DalviDex kasasını güvenle çıkar" : "Safely eject DalviDex vault"; using(var key=Microsoft.Win32.Registry.CurrentUser.CreateSubKey(keyPath)) { key.SetValue("MUIVerb", label); key.SetValue("AppliesTo", "System.ItemPathDisplay:=\""+drive+"\""); key.SetValue("Icon", Path.Combine(Path.GetDirectoryName(executable), "DalviDex.ico")+",0"); key.SetValue("DalviDexSession", token); key.SetValue("MultiSelectModel","Single"); using(var shell=key.CreateSubKey("command")) shell.SetValue("", command); } }
 /// <summary>
 /// Deletes the key only while it still holds this instance's token, so a later instance's verb for
 /// the same letter survives.
 /// </summary>
 public void Dispose(){ try { using(var key=Microsoft.Win32.Registry.CurrentUser.OpenSubKey(keyPath)) { if(key==null || Convert.ToString(key.GetValue("DalviDexSession"))!=token) return; } Microsoft.Win32.Registry.CurrentUser.DeleteSubKeyTree(keyPath, false); } catch {} } }
}
