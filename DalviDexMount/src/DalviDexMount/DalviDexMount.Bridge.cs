/*
 * Mounts an archive or vault image as a Windows drive by running a reader child process and
 * serving its contents through Dokan. Bridge starts the reader, passes the password as the first
 * stdin line and reads a JSON header. After that it exchanges one JSON request line for one reply
 * line under a lock. ReadOnlyTree turns Dokan callbacks into stat, list and read requests and
 * refuses every change. Main mounts the drive, publishes the close pipe and Explorer verb, prints
 * a ready line, and blocks until a close request, stdin input or the reader's exit.
 */
using System;
using System.Diagnostics;
using System.Runtime.InteropServices;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using System.Collections.Generic;
using System.Security.AccessControl;
using System.Security.Cryptography;
using System.Text.RegularExpressions;
using System.Threading;
using System.Web.Script.Serialization;
namespace DalviDexMount {
 /// <summary>
 /// Places the reader process in a job object whose handle this class owns, with the limit
 /// structure applied before the process is assigned.
 /// </summary>
 internal class ChildJob:IDisposable {
  private IntPtr job=IntPtr.Zero;
  /// <summary>
  /// These sequential layouts mirror the native limit records field by field, and Marshal.SizeOf of
  /// Extended gives the byte count passed to the native call.
  /// </summary>
  [StructLayout(LayoutKind.Sequential)] private struct Basic { public long PerProcess,PerJob; public uint Flags; public UIntPtr Min,Max; public uint Limit; public UIntPtr Affinity; public uint Priority,Scheduling; }
  [StructLayout(LayoutKind.Sequential)] private struct Io { public ulong Read,Write,Other,ReadBytes,WriteBytes,OtherBytes; }
  [StructLayout(LayoutKind.Sequential)] private struct Extended { public Basic Basic; public Io Io; public UIntPtr ProcessMemory,JobMemory,PeakProcess,PeakJob; }
  [DllImport("kernel32.dll", CharSet=CharSet.Unicode)] private static extern IntPtr CreateJobObject(IntPtr a, string n);
  [DllImport("kernel32.dll")] private static extern bool SetInformationJobObject(IntPtr h, int cls, IntPtr p, uint size);
  [DllImport("kernel32.dll")] private static extern bool AssignProcessToJobObject(IntPtr h, IntPtr p);
  [DllImport("kernel32.dll")] private static extern bool CloseHandle(IntPtr h);
  public ChildJob(Process process) {
   job=CreateJobObject(IntPtr.Zero,null); Extended limit=new Extended(); limit.Basic.Flags=0x2000; IntPtr block=Marshal.AllocHGlobal(Marshal.SizeOf(limit));
   // The unmanaged copy is freed in finally. A null job handle, a failed limit call or a failed
   // assignment each close any handle and throw IOException.
   try { Marshal.StructureToPtr(limit,block,false); if(job==IntPtr.Zero || !SetInformationJobObject(job,9,block,(uint)Marshal.SizeOf(limit)) || !AssignProcessToJobObject(job,process.Handle)) throw new IOException("Cannot protect archive reader lifetime."); } catch { Dispose(); throw; } finally { Marshal.FreeHGlobal(block); }
  }
  public void Dispose() { if(job!=IntPtr.Zero) { CloseHandle(job); job=IntPtr.Zero; } }
 }
 /// <summary>
 /// Carries the reader's error code as both Message and Code; Detail is empty when the reply has
 /// none.
 /// </summary>
 internal sealed class VaultRemoteException:IOException { public readonly string Code,Detail; public VaultRemoteException(string code,string detail):base(code){Code=code;Detail=detail;} }
 internal class Bridge:IDisposable {
  public readonly Process Process; public long Size;
  /// <summary>
  /// This lock is held for each request so that a request line is followed by reading its own
  /// reply; interleaved calls would read each other's replies.
  /// </summary>
  private readonly object gate=new object();
  /// <summary>
  /// A 1 MiB read reply is about 1.4 MiB of base64, so reply lines are allowed up to 64 MiB of JSON
  /// characters.
  /// </summary>
  private readonly JavaScriptSerializer json=new JavaScriptSerializer { MaxJsonLength=64*1024*1024 };
  private ChildJob job; private StreamWriter input;
  /// <summary>
  /// Runs DalviDexMountReader.exe from the application folder with the action, the quoted image
  /// path and the capacity in invariant digits. The default of 21474836480 is 20 GiB.
  /// </summary>
  public Bridge(string image,string password,string action="mount-session",long capacity=21474836480L) {
   Process = new Process(); Process.StartInfo=new ProcessStartInfo(Path.Combine(AppDomain.CurrentDomain.BaseDirectory,"DalviDexMountReader.exe"),"--password-stdin "+action+" "+DalviDex.WindowsCommandLine.Quote(image)+" --capacity "+capacity.ToString(CultureInfo.InvariantCulture)); Process.StartInfo.UseShellExecute=false; Process.StartInfo.RedirectStandardInput=true; Process.StartInfo.RedirectStandardOutput=true; Process.StartInfo.RedirectStandardError=true; Process.StartInfo.CreateNoWindow=true; Process.StartInfo.StandardOutputEncoding=Encoding.UTF8; Process.StartInfo.StandardErrorEncoding=Encoding.UTF8;
   Process.Start(); input=new StreamWriter(Process.StandardInput.BaseStream,new UTF8Encoding(false)) { AutoFlush=true };
   // Stderr is drained asynchronously to this process's stderr. The header must carry size and an
   // unsupported list, and a nonempty list is reported as DALVIDEX_MOUNT_UNSUPPORTED=a, b. A
   // missing header line or any failure here disposes the bridge, which stops the reader, before
   // the exception is rethrown.
   try { job=new ChildJob(Process); Process.ErrorDataReceived += delegate(object sender,DataReceivedEventArgs e) { if(e.Data!=null) Console.Error.WriteLine(e.Data); }; Process.BeginErrorReadLine(); input.WriteLine(password); input.Flush(); string line=Process.StandardOutput.ReadLine(); if(line==null) throw new IOException("Archive mount initialization failed."); var header=json.Deserialize<Dictionary<string,object>>(line); Size=Convert.ToInt64(header["size"]); var unsupported=(System.Collections.IEnumerable)header["unsupported"]; var items=new List<string>(); foreach(object value in unsupported) items.Add(Convert.ToString(value)); if(items.Count>0) Console.Error.WriteLine("DALVIDEX_MOUNT_UNSUPPORTED="+string.Join(", ",items.ToArray())); } catch { Dispose(); throw; }
  }
  /// <summary>
  /// Every request carries op, path, offset and size, with the last two set to 0 when omitted.
  /// </summary>
  public object Call(string op,string path,long offset=0,int size=0) { var request=new Dictionary<string,object> { {"op",op},{"path",path},{"offset",offset},{"size",size} }; return Request(request); }
  /// <summary>
  /// Throws early if the reader has exited. A reply with ok false becomes a VaultRemoteException;
  /// otherwise its result value is returned as deserialized, for example a string, a dictionary or
  /// a list.
  /// </summary>
  public object Request(Dictionary<string,object> request) { lock(gate) { if(Process.HasExited) throw new IOException("Archive reader stopped."); input.WriteLine(json.Serialize(request)); input.Flush(); string line=Process.StandardOutput.ReadLine(); if(line==null) throw new IOException("Archive reader stopped."); var result=json.Deserialize<Dictionary<string,object>>(line); if(!Convert.ToBoolean(result["ok"])) throw new VaultRemoteException(Convert.ToString(result["error"]), result.ContainsKey("detail")?Convert.ToString(result["detail"]):""); return result["result"]; } }
  /// <summary>
  /// Asks the reader to close, closes its stdin, and kills it if it hasn't exited after 5 seconds.
  /// Errors there are ignored, so the job handle and the Process are still released.
  /// </summary>
  public void Dispose() { try { if(!Process.HasExited) { input.WriteLine("{\"op\":\"close\"}"); input.Flush(); input.Close(); if(!Process.WaitForExit(5000)) Process.Kill(); } } catch {} if(job!=null) job.Dispose(); Process.Dispose(); }
 }
 internal class ReadOnlyTree:DokanNet.IDokanOperations {
  private readonly Bridge bridge;
  public ReadOnlyTree(Bridge b) { bridge=b; }
  /// <summary>
  /// A null or unparseable timestamp falls back to a fixed default date.
  /// </summary>
  private static DateTime Time(object x) { DateTime t; return DateTime.TryParse(Convert.ToString(x), out t) ? t : new DateTime(1980,1,1); }
  /// <summary>
  /// Expects the keys folder, name, size, created, modified and accessed; hidden is optional and
  /// adds Hidden and System. Every entry is marked ReadOnly.
  /// </summary>
  private static DokanNet.FileInformation Info(object raw){ var d=(IDictionary<string,object>)raw; bool folder=Convert.ToBoolean(d["folder"]); return new DokanNet.FileInformation { FileName=Convert.ToString(d["name"]), Attributes=(folder?FileAttributes.Directory:FileAttributes.Normal)|FileAttributes.ReadOnly|(d.ContainsKey("hidden")&&Convert.ToBoolean(d["hidden"])?FileAttributes.Hidden|FileAttributes.System:0), Length=Convert.ToInt64(d["size"]), CreationTime=Time(d["created"]), LastWriteTime=Time(d["modified"]), LastAccessTime=Time(d["accessed"]) }; }
  /// <summary>
  /// Only Open and OpenOrCreate pass. Access bits in 0x50010116 or a pending delete are refused
  /// with the same status that write calls return. Existence comes from stat, so OpenOrCreate on a
  /// missing name returns ObjectNameNotFound. On success the name is kept as the handle's context.
  /// </summary>
  public DokanNet.NtStatus CreateFile(string name,DokanNet.FileAccess access,FileShare share,FileMode mode,FileOptions options,FileAttributes attributes,DokanNet.IDokanFileInfo info){ if(mode!=FileMode.Open && mode!=FileMode.OpenOrCreate) return (DokanNet.NtStatus)0xC00000A2L; if(((long)access & 0x50010116)!=0 || info.DeletePending) return (DokanNet.NtStatus)0xC00000A2L; DokanNet.FileInformation f; DokanNet.NtStatus result=GetFileInformation(name,out f,info); if(result==DokanNet.NtStatus.Success) { info.IsDirectory=(f.Attributes&FileAttributes.Directory)!=0; info.Context=name; } return result; }
  public void Cleanup(string n,DokanNet.IDokanFileInfo i) { }
  public void CloseFile(string n,DokanNet.IDokanFileInfo i) { i.Context=null; }
  /// <summary>
  /// Reads in slices of at most 1 MiB at offset+count, each returned as base64; a slice shorter
  /// than requested marks the end. Example: a 2.5 MiB buffer at offset 0 on a 1,200,000-byte file
  /// gets 1,048,576 bytes, then 151,424 of another 1,048,576 requested, and stops with count
  /// 1,200,000. Any failure returns Error.
  /// </summary>
  public DokanNet.NtStatus ReadFile(string name,byte[] buffer,out int count,long offset,DokanNet.IDokanFileInfo info){ count=0; if(offset<0) return DokanNet.NtStatus.InvalidParameter; try { while(count<buffer.Length) { int wanted=Math.Min(1048576,buffer.Length-count); byte[] part=Convert.FromBase64String(Convert.ToString(bridge.Call("read",name,offset+count,wanted))); Buffer.BlockCopy(part,0,buffer,count,part.Length); count+=part.Length; if(part.Length<wanted) break; } return DokanNet.NtStatus.Success; } catch { return DokanNet.NtStatus.Error; } }
  public DokanNet.NtStatus WriteFile(string n,byte[] b,out int c,long o,DokanNet.IDokanFileInfo i){c=0;return (DokanNet.NtStatus)0xC00000A2L;} public DokanNet.NtStatus FlushFileBuffers(string n,DokanNet.IDokanFileInfo i){return DokanNet.NtStatus.Success;}
  /// <summary>
  /// Any bridge failure, not only a missing path, is reported as ObjectNameNotFound.
  /// </summary>
  public DokanNet.NtStatus GetFileInformation(string n,out DokanNet.FileInformation f,DokanNet.IDokanFileInfo i){f=new DokanNet.FileInformation();try{f=Info(bridge.Call("stat",n));return DokanNet.NtStatus.Success;}catch{return DokanNet.NtStatus.ObjectNameNotFound;}}
  /// <summary>
  /// The list reply is enumerated as entry dictionaries, and any failure returns
  /// ObjectPathNotFound.
  /// </summary>
  public DokanNet.NtStatus FindFiles(string n,out System.Collections.Generic.IList<DokanNet.FileInformation> files,DokanNet.IDokanFileInfo i){files=new System.Collections.Generic.List<DokanNet.FileInformation>();try{foreach(object value in (System.Collections.IEnumerable)bridge.Call("list",n)) files.Add(Info(value));return DokanNet.NtStatus.Success;}catch{return DokanNet.NtStatus.ObjectPathNotFound;}}
  /// <summary>
  /// Filters the full listing locally. The pattern is regex-escaped, then * becomes .* and ?
  /// becomes ., matched case-insensitively against the whole name. *.* is treated as *, so names
  /// without a dot also match. Example: a?.txt becomes ^a.\.txt$.
  /// </summary>
  public DokanNet.NtStatus FindFilesWithPattern(string n,string pattern,out System.Collections.Generic.IList<DokanNet.FileInformation> files,DokanNet.IDokanFileInfo i){DokanNet.NtStatus s=FindFiles(n,out files,i);if(s==DokanNet.NtStatus.Success)files=files.Where(d=>Regex.IsMatch(d.FileName,"^"+Regex.Escape(pattern=="*.*"?"*":pattern).Replace("\\*",".*").Replace("\\?",".")+"$",RegexOptions.IgnoreCase)).ToList();return s;}
  /// <summary>
  /// Lock and unlock succeed without doing anything; every other call here is refused.
  /// </summary>
  public DokanNet.NtStatus SetFileAttributes(string n,FileAttributes a,DokanNet.IDokanFileInfo i){return (DokanNet.NtStatus)0xC00000A2L;}public DokanNet.NtStatus SetFileTime(string n,DateTime? c,DateTime? a,DateTime? w,DokanNet.IDokanFileInfo i){return (DokanNet.NtStatus)0xC00000A2L;}public DokanNet.NtStatus DeleteFile(string n,DokanNet.IDokanFileInfo i){return (DokanNet.NtStatus)0xC00000A2L;}public DokanNet.NtStatus DeleteDirectory(string n,DokanNet.IDokanFileInfo i){return (DokanNet.NtStatus)0xC00000A2L;}public DokanNet.NtStatus MoveFile(string n,string to,bool r,DokanNet.IDokanFileInfo i){return (DokanNet.NtStatus)0xC00000A2L;}public DokanNet.NtStatus SetEndOfFile(string n,long l,DokanNet.IDokanFileInfo i){return (DokanNet.NtStatus)0xC00000A2L;}public DokanNet.NtStatus SetAllocationSize(string n,long l,DokanNet.IDokanFileInfo i){return (DokanNet.NtStatus)0xC00000A2L;}public DokanNet.NtStatus LockFile(string n,long o,long l,DokanNet.IDokanFileInfo i){return DokanNet.NtStatus.Success;}public DokanNet.NtStatus UnlockFile(string n,long o,long l,DokanNet.IDokanFileInfo i){return DokanNet.NtStatus.Success;}
  /// <summary>
  /// Reports the header size as the total, with no free space.
  /// </summary>
  public DokanNet.NtStatus GetDiskFreeSpace(out long free, out long total, out long totalFree, DokanNet.IDokanFileInfo i){free=totalFree=0;total=bridge.Size;return DokanNet.NtStatus.Success;}
  public DokanNet.NtStatus GetVolumeInformation(out string label, out DokanNet.FileSystemFeatures features, out string system, out uint max, DokanNet.IDokanFileInfo i){label="DalviDex Read-only";features=DokanNet.FileSystemFeatures.ReadOnlyVolume|DokanNet.FileSystemFeatures.CasePreservedNames|DokanNet.FileSystemFeatures.UnicodeOnDisk;system="DalviDex";max=255;return DokanNet.NtStatus.Success;}
  public DokanNet.NtStatus GetFileSecurity(string n, out FileSystemSecurity security, AccessControlSections sections, DokanNet.IDokanFileInfo i){security=null;return DokanNet.NtStatus.NotImplemented;}
  public DokanNet.NtStatus SetFileSecurity(string n, FileSystemSecurity security, AccessControlSections s, DokanNet.IDokanFileInfo i){return (DokanNet.NtStatus)0xC00000A2L;}
  public DokanNet.NtStatus Mounted(string p, DokanNet.IDokanFileInfo i){return DokanNet.NtStatus.Success;}public DokanNet.NtStatus Unmounted(DokanNet.IDokanFileInfo i){return DokanNet.NtStatus.Success;}public DokanNet.NtStatus FindStreams(string n, out System.Collections.Generic.IList<DokanNet.FileInformation> streams, DokanNet.IDokanFileInfo i){streams=new System.Collections.Generic.List<DokanNet.FileInformation>();return DokanNet.NtStatus.NotImplemented;}
 }
 internal class Program {
  /// <summary>
  /// Accepts image drive for a read-only session, --vault-open or --vault-open-ro image drive, or
  /// --vault-create image drive capacity. The vault flags count only when there are at least three
  /// arguments, and the password is read from the first stdin line.
  /// </summary>
  private static int Main(string[] args) {
   // UTF-8 without a BOM keeps any marker bytes from preceding the password or status lines.
   Console.InputEncoding=new UTF8Encoding(false); Console.OutputEncoding=new UTF8Encoding(false);
   // The drive must be exactly X:\ and not already in use. A writable tree, with Dokan's write
   // protection off, is used only for --vault-open and --vault-create. The pipe answers BUSY, and
   // stdin gets DALVIDEX_VAULT_BUSY, when the writable tree refuses TryBeginClose. After
   // DALVIDEX_MOUNT_READY, closed is set by a CLOSING pipe reply, an accepted stdin line, end of
   // input, or the reader's exit. The mount point is then removed, and the bridge is disposed
   // last. Any error prints DALVIDEX_MOUNT_ERROR= and returns 1.
   try { bool writable=args.Length>=3 && (args[0]=="--vault-create" || args[0]=="--vault-open" || args[0]=="--vault-open-ro"); bool createRequested=writable && args[0]=="--vault-create"; bool readOnlyVault=writable && args[0]=="--vault-open-ro"; if(!writable && args.Length!=2 || writable && args.Length!=(createRequested?4:3)) throw new ArgumentException("Invalid mount arguments."); string image=args[writable?1:0], drive=args[writable?2:1]; long capacity=createRequested ? long.Parse(args[3], CultureInfo.InvariantCulture) : 21474836480L; if(drive.Length!=3 || !char.IsLetter(drive[0]) || drive.Substring(1)!=":\\") throw new ArgumentException("Invalid mount point."); if(Directory.Exists(drive)) throw new IOException("Drive letter is already in use."); string password=Console.ReadLine(); if(string.IsNullOrEmpty(password)) throw new ArgumentException("Password missing."); var bridge=new Bridge(image,password,writable ? (createRequested ? "vault-create" : readOnlyVault ? "vault-readonly" : "vault-open") : "mount-session",capacity); try { using(var dokan=new DokanNet.Dokan(new DokanNet.Logging.NullLogger())) { password=null; DokanNet.IDokanOperations operations=!writable || readOnlyVault ? new ReadOnlyTree(bridge) : new WritableTree(bridge); var builder=new DokanNet.DokanInstanceBuilder(dokan).ConfigureOptions(delegate(DokanNet.Native.DOKAN_OPTIONS options) { options.MountPoint=drive; options.Options=DokanNet.DokanOptions.MountManager | (writable && !readOnlyVault ? 0 : DokanNet.DokanOptions.WriteProtection); options.SingleThread=true; }); using(var instance=builder.Build(operations)) { var closed=new ManualResetEvent(false); Func<string> close=delegate { WritableTree writer=operations as WritableTree; return writer!=null && !writer.TryBeginClose() ? "BUSY" : "CLOSING"; }; using(new DalviDex.VaultCloseEndpoint(drive, close, delegate { closed.Set(); })) using(new DalviDex.VaultExplorerMenu(drive, Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "DalviDexVaultClose.exe"))) { Console.WriteLine("DALVIDEX_MOUNT_READY="+drive); Console.Out.Flush(); ThreadPool.QueueUserWorkItem(delegate { try { while(true) { string line=Console.ReadLine(); WritableTree writer=operations as WritableTree; if(line!=null && writer!=null && !writer.TryBeginClose()) { Console.WriteLine("DALVIDEX_VAULT_BUSY"); Console.Out.Flush(); continue; } if(writer!=null) { Console.WriteLine("DALVIDEX_MOUNT_CLOSING"); Console.Out.Flush(); } break; } } catch {} closed.Set(); }); ThreadPool.QueueUserWorkItem(delegate { try { bridge.Process.WaitForExit(); } catch {} closed.Set(); }); closed.WaitOne(); dokan.RemoveMountPoint(drive); instance.WaitForFileSystemClosed(5000); } } } } finally { if(bridge!=null) bridge.Dispose(); } return 0; } catch(Exception ex) { Console.Error.WriteLine("DALVIDEX_MOUNT_ERROR="+ex.Message); return 1; }
  }
 }
}
