/*
 * Exposes a remote vault as a writable Dokan file system: each callback is turned into a request
 * dictionary with an "op" and a canonical "path", which is sent through Bridge, and the reply is
 * mapped back to Dokan results. Open handles are kept in a local table so that sharing modes,
 * deferred deletes and renames can be enforced locally. Any state change to that table happens
 * under lifecycleGate. TryBeginClose sets closing, and from then on CreateFile refuses every new
 * open.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Security.AccessControl;
using System.Text.RegularExpressions;
using DokanNet;

namespace DalviDexMount {
sealed class WritableTree : IDokanOperations {
  readonly Bridge bridge;
  /// <summary>
  /// Open handles, keyed by the Id taken from ++next in CreateCore.
  /// </summary>
  readonly Dictionary<long, Handle> handles = new Dictionary<long, Handle>();
  /// <summary>
  /// Paths marked for deletion whose remote delete waits until their last handle is gone; while a
  /// path is listed, opens of it return DeletePending.
  /// </summary>
  readonly HashSet<string> pending = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
  readonly object lifecycleGate = new object();
  long next;
  /// <summary>
  /// Set only by TryBeginClose and never reset here, so once it is true every later CreateFile
  /// returns AccessDenied.
  /// </summary>
  bool closing;
  public WritableTree(Bridge value) { bridge = value; }
  /// <summary>
  /// Normalises slashes and always gives exactly one leading backslash: "dir/sub\" becomes
  /// "\dir\sub", and an empty name becomes "\".
  /// </summary>
  static string Canonical(string path) { return @"\" + path.Replace('/', '\\').Trim('\\'); }
  static NtStatus Failure(Exception error) {
    var remote = error as VaultRemoteException;
    // Remote Detail markers are checked before the error Code, so a vault-full report wins over
    // its Code; any exception that is not a VaultRemoteException becomes Unsuccessful.
    if (remote == null) return NtStatus.Unsuccessful; if (remote.Detail == "DALVIDEX_VAULT_FULL") return DokanResult.DiskFull; if (remote.Detail == "DALVIDEX_DIRECTORY_NOT_EMPTY") return DokanResult.DirectoryNotEmpty;
    switch (remote.Code) { case "FileNotFoundError": return DokanResult.FileNotFound; case "FileExistsError": return DokanResult.FileExists; case "PermissionError": return DokanResult.AccessDenied; case "IsADirectoryError": return (NtStatus)0xC00000BAL; case "NotADirectoryError": return NtStatus.NotADirectory; case "ValueError": return DokanResult.InvalidParameter; default: return NtStatus.Unsuccessful; }
  }
  /// <summary>
  /// The pairs must alternate key, value; an odd count would index past the end of the array.
  /// </summary>
  object Call(string op, string path, params object[] pairs) {
    var request = new Dictionary<string, object>{{"op", op}, {"path", path}};
    for (int i = 0; i < pairs.Length; i += 2) request[(string)pairs[i]] = pairs[i + 1];
    return bridge.Request(request);
  }
  /// <summary>
  /// RoundtripKind keeps the offset or "Z" kind of the remote ISO timestamp instead of
  /// reinterpreting it as local time.
  /// </summary>
  static DateTime Time(object x) { return DateTime.Parse(Convert.ToString(x), null, System.Globalization.DateTimeStyles.RoundtripKind); }
  static FileInformation Info(object raw) {
    var d = (IDictionary<string, object>)raw;
    return new FileInformation { FileName = Convert.ToString(d["name"]), Attributes = (FileAttributes)Convert.ToInt32(d["attrs"]), Length = Convert.ToInt64(d["size"]), CreationTime = Time(d["created"]), LastWriteTime = Time(d["modified"]), LastAccessTime = Time(d["accessed"]) };
  }
  /// <summary>
  /// The handle path is preferred over the name because MoveFile rewrites handle paths, so an open
  /// handle follows a rename.
  /// </summary>
  string PathOf(string n, IDokanFileInfo i) { var h = i.Context as Handle; return h == null ? Canonical(n) : h.Path; }
  /// <summary>
  /// The check runs both ways: the new access must be allowed by every existing handle's share
  /// mode, and every existing handle's access must be allowed by the new share mode. For example,
  /// if an existing reader shared only Read, a new writer fails. The root always passes.
  /// </summary>
  bool Shared(string path, bool read, bool write, bool delete, FileShare share) {
    if (path == @"\") return true;
    foreach (var h in handles.Values.Where(x => String.Equals(x.Path, path, StringComparison.OrdinalIgnoreCase))) if (!((!read || (h.Share & FileShare.Read) != 0) && (!write || (h.Share & FileShare.Write) != 0) && (!delete || (h.Share & FileShare.Delete) != 0) && (!h.Read || (share & FileShare.Read) != 0) && (!h.Write || (share & FileShare.Write) != 0) && (!h.Delete || (share & FileShare.Delete) != 0))) return false;
    return true;
  }
  /// <summary>
  /// The gate serialises opens with Cleanup, MoveFile, Delete and TryBeginClose, so the handle
  /// table and the pending set stay consistent.
  /// </summary>
  public NtStatus CreateFile(string name, DokanNet.FileAccess access, FileShare share, FileMode mode, FileOptions options, FileAttributes attributes, IDokanFileInfo info) { lock (lifecycleGate) { if (closing) return DokanResult.AccessDenied; return CreateCore(name, access, share, mode, options, attributes, info); } }
  NtStatus CreateCore(string name, DokanNet.FileAccess access, FileShare share, FileMode mode, FileOptions options, FileAttributes attributes, IDokanFileInfo info) {
    // GenericAll counts as read, write and delete at once. A stat failing with FileNotFoundError
    // means the entry is absent; any other remote error is rethrown into Failure.
    try { string path=Canonical(name); bool read=(access & (DokanNet.FileAccess.ReadData|DokanNet.FileAccess.GenericRead|DokanNet.FileAccess.GenericAll))!=0, write=(access & (DokanNet.FileAccess.WriteData|DokanNet.FileAccess.AppendData|DokanNet.FileAccess.GenericWrite|DokanNet.FileAccess.GenericAll))!=0, delete=(access & (DokanNet.FileAccess.Delete|DokanNet.FileAccess.GenericAll))!=0; if(pending.Contains(path)) return NtStatus.DeletePending; if(!Shared(path,read,write,delete,share)) return DokanResult.SharingViolation; FileInformation current; bool exists=true; try{current=Info(Call("stat",path));}catch(VaultRemoteException x){if(x.Code!="FileNotFoundError")throw;exists=false;current=new FileInformation();}
      // The open is a directory if the caller asked for one, requested the Directory attribute, or
      // the existing entry already is one.
      bool folder = info.IsDirectory || (attributes & FileAttributes.Directory) != 0 || (exists && (current.Attributes & FileAttributes.Directory) != 0);
      // Write access to an existing read-only entry is refused before anything is created or
      // opened, for folders as well as files.
      if (exists && (current.Attributes & FileAttributes.ReadOnly) != 0 && write) return DokanResult.AccessDenied;
      // A missing folder opened with Open or Truncate gives PathNotFound; otherwise it is created.
      // For files, an existing directory yields the same status Failure uses for
      // IsADirectoryError. Create is called only when the file is missing or the mode is
      // CreateNew, Create or Truncate.
      if (folder) { if (!exists) { if (mode == FileMode.Open || mode == FileMode.Truncate) return DokanResult.PathNotFound; current = Info(Call("create", path, "folder", true, "mode", (int)mode)); } else { if ((current.Attributes & FileAttributes.Directory) == 0) return NtStatus.NotADirectory; if (mode == FileMode.CreateNew) return DokanResult.FileExists; } }
      else { if (exists && (current.Attributes & FileAttributes.Directory) != 0) return (NtStatus)0xC00000BAL; if (!exists || mode == FileMode.CreateNew || mode == FileMode.Create || mode == FileMode.Truncate) current = Info(Call("create", path, "folder", false, "mode", (int)mode)); }
      // The handle goes into info.Context so that later callbacks from the same open reach its
      // path and flags through PathOf.
      var handle = new Handle { Id = ++next, Path = path, Read = read, Write = write, Delete = delete, Share = share, Directory = folder }; handles[handle.Id] = handle; info.Context = handle; info.IsDirectory = folder; return DokanResult.Success; }
    catch (Exception error) { return Failure(error); }
  }
  public void Cleanup(string n, IDokanFileInfo i) { lock (lifecycleGate) CleanupCore(n, i); }
  void CleanupCore(string n, IDokanFileInfo i) {
    // A delete-on-close flag moves the path into pending; the real removal waits until no handle
    // on that path remains.
    var h = i.Context as Handle; if (h == null) return; if (i.DeletePending) pending.Add(h.Path);
    handles.Remove(h.Id);
    // If the remote delete fails, the path stays pending and only a marker line is logged, so
    // later opens keep getting DeletePending.
    if (pending.Contains(h.Path) && !handles.Values.Any(x => String.Equals(x.Path, h.Path, StringComparison.OrdinalIgnoreCase))) { try { Call("delete", h.Path); pending.Remove(h.Path); } catch (Exception error) { Console.Error.WriteLine("DALVIDEX_VAULT_DELETE_FAILED=" + error.GetType().Name); } }
  }
  /// <summary>
  /// Removing an Id that Cleanup already removed is harmless; clearing Context stops later calls
  /// from using a stale handle.
  /// </summary>
  public void CloseFile(string n, IDokanFileInfo i) { lock (lifecycleGate) { var h = i.Context as Handle; if (h != null) handles.Remove(h.Id); i.Context = null; } }
  /// <summary>
  /// Closing is refused while any file handle is open or while the root flush fails; in both cases
  /// closing stays false.
  /// </summary>
  public bool TryBeginClose() {
    lock (lifecycleGate) {
      if (closing) return false;
      if (handles.Values.Any(h => !h.Directory)) return false;
      try { Call("flush", @"\"); } catch { return false; }
      closing = true;
      return true;
    }
  }
  /// <summary>
  /// Reads in chunks of at most 1 MiB, decoding base64 replies. A 3,000,000-byte buffer asks for
  /// 1048576, 1048576 and then 902848 bytes. A short chunk means end of data and stops the loop.
  /// </summary>
  public NtStatus ReadFile(string n,byte[] b,out int count,long offset,IDokanFileInfo i){count=0; if(offset<0)return DokanResult.InvalidParameter; try { while(count<b.Length){int part=Math.Min(1048576,b.Length-count); byte[] data=Convert.FromBase64String(Convert.ToString(Call("read",PathOf(n,i),"offset",offset+count,"size",part))); Buffer.BlockCopy(data,0,b,count,data.Length); count+=data.Length; if(data.Length<part)break;} return DokanResult.Success; } catch(Exception e){return Failure(e);} }
  /// <summary>
  /// An append sends offset 0 together with the append flag. Paging I/O is clipped to the current
  /// length: with length 100, offset 80 and a 50-byte buffer, only 20 bytes are written. A short
  /// remote write returns Error, with count holding what was written so far.
  /// </summary>
  public NtStatus WriteFile(string n,byte[] b,out int count,long offset,IDokanFileInfo i){count=0; try { string path=PathOf(n,i); bool append=i.WriteToEndOfFile || offset==-1; if(offset<0&&!append)return DokanResult.InvalidParameter; int length=b.Length; if(i.PagingIo){FileInformation current=Info(Call("stat",path));if(offset>=current.Length)return DokanResult.Success;length=(int)Math.Min(length,current.Length-offset);} while(count<length){int part=Math.Min(1048576,length-count); byte[] chunk=new byte[part]; Buffer.BlockCopy(b,count,chunk,0,part); int wrote=Convert.ToInt32(Call("write",path,"offset",append?0:offset+count,"append",append,"data",Convert.ToBase64String(chunk))); count+=wrote; if(wrote!=part)return DokanResult.Error;} return DokanResult.Success; } catch(Exception e){return Failure(e);} }
  public NtStatus FlushFileBuffers(string n,IDokanFileInfo i){ try { Call("flush",PathOf(n,i)); return DokanResult.Success; } catch(Exception e){return Failure(e);} }
  /// <summary>
  /// On failure, f is left as an empty FileInformation.
  /// </summary>
  public NtStatus GetFileInformation(string n,out FileInformation f,IDokanFileInfo i){f=new FileInformation();try{ f=Info(Call("stat",PathOf(n,i))); return DokanResult.Success;}catch(Exception e){return Failure(e);} }
  public NtStatus FindFiles(string n,out IList<FileInformation> files,IDokanFileInfo i){files=new List<FileInformation>(); try{ foreach(object raw in (System.Collections.IEnumerable)Call("list",PathOf(n,i))) files.Add(Info(raw)); return DokanResult.Success;}catch(Exception e){return Failure(e);} }
  /// <summary>
  /// Filters the full listing locally. "*.*" is treated as "*", and the escaped wildcards become
  /// regex: "a?.txt" turns into "^a.\.txt$", matched ignoring case.
  /// </summary>
  public NtStatus FindFilesWithPattern(string n,string p,out IList<FileInformation> files,IDokanFileInfo i){ NtStatus r=FindFiles(n,out files,i); if(r==DokanResult.Success) files=files.Where(f=>Regex.IsMatch(f.FileName,"^"+Regex.Escape(p=="*.*"?"*":p).Replace(@"\*",".*").Replace(@"\?",".")+"$",RegexOptions.IgnoreCase)).ToList(); return r; }
  public NtStatus SetFileAttributes(string n,FileAttributes a,IDokanFileInfo i){ try{ Call("attributes",PathOf(n,i),"value",(int)a); return DokanResult.Success;}catch(Exception e){return Failure(e);} }
  /// <summary>
  /// Absent times are sent as null; the others are sent as UTC ISO-8601 round-trip strings.
  /// </summary>
  public NtStatus SetFileTime(string n,DateTime? c,DateTime? a,DateTime? w,IDokanFileInfo i){ try{ Call("times",PathOf(n,i),"created",c==null?null:c.Value.ToUniversalTime().ToString("o"),"accessed",a==null?null:a.Value.ToUniversalTime().ToString("o"),"modified",w==null?null:w.Value.ToUniversalTime().ToString("o")); return DokanResult.Success;}catch(Exception e){return Failure(e);} }
  /// <summary>
  /// Only a remote "delete-check" runs here. Other handles that lack FileShare.Delete block the
  /// request, while the caller's own handle is exempt. The removal itself happens in Cleanup.
  /// </summary>
  NtStatus Delete(string n, bool folder, IDokanFileInfo i){ lock (lifecycleGate) try{string path=PathOf(n,i); Handle own=i.Context as Handle; if(handles.Values.Any(h=>h!=own&&String.Equals(h.Path,path,StringComparison.OrdinalIgnoreCase)&&(h.Share&FileShare.Delete)==0)) return DokanResult.SharingViolation; Call("delete-check",path,"folder",folder); return DokanResult.Success;}catch(Exception e){return Failure(e);} }
  public NtStatus DeleteFile(string n,IDokanFileInfo i){return Delete(n,false,i);} public NtStatus DeleteDirectory(string n,IDokanFileInfo i){return Delete(n,true,i);}
  /// <summary>
  /// The target is blocked by any open handle unless it differs from the source only by case. After
  /// the move, open handles on the path and beneath it are rebased: with "\a" moved to "\b", "\a\c"
  /// becomes "\b\c".
  /// </summary>
  public NtStatus MoveFile(string n,string to,bool replace,IDokanFileInfo i){ lock (lifecycleGate) try{ string path=PathOf(n,i), target=Canonical(to); Handle own=i.Context as Handle; if(handles.Values.Any(h=>h!=own&&String.Equals(h.Path,path,StringComparison.OrdinalIgnoreCase)&&(h.Share&FileShare.Delete)==0)) return DokanResult.SharingViolation; if(!String.Equals(path,target,StringComparison.OrdinalIgnoreCase)&&handles.Values.Any(h=>String.Equals(h.Path,target,StringComparison.OrdinalIgnoreCase))) return DokanResult.SharingViolation; Call("move",path,"target",target,"replace",replace); foreach(var h in handles.Values){ if(String.Equals(h.Path,path,StringComparison.OrdinalIgnoreCase))h.Path=target; else if(h.Path.StartsWith(path+"\\",StringComparison.OrdinalIgnoreCase))h.Path=target+h.Path.Substring(path.Length); } return DokanResult.Success;}catch(Exception e){return Failure(e);} }
  public NtStatus SetEndOfFile(string n,long size,IDokanFileInfo i){ try{ Call("truncate",PathOf(n,i),"length",size);return DokanResult.Success;}catch(Exception e){return Failure(e);} }
  /// <summary>
  /// Only shrinking truncates; a request larger than the current length leaves the file unchanged.
  /// </summary>
  public NtStatus SetAllocationSize(string n,long size,IDokanFileInfo i){ try{ if(size<0)return DokanResult.InvalidParameter;FileInformation current=Info(Call("stat",PathOf(n,i)));if(size<current.Length)Call("truncate",PathOf(n,i),"length",size);return DokanResult.Success;}catch(Exception e){return Failure(e);} }
  /// <summary>
  /// Byte-range locks are accepted without being recorded.
  /// </summary>
  public NtStatus LockFile(string n,long o,long l,IDokanFileInfo i){return DokanResult.Success;} public NtStatus UnlockFile(string n,long o,long l,IDokanFileInfo i){return DokanResult.Success;}
  public NtStatus GetDiskFreeSpace(out long free,out long total,out long available,IDokanFileInfo i){available=total=free=0; try {
    // Free and available space are reported as the same remote "free" value.
    var d=(IDictionary<string,object>)Call("space",""); total=Convert.ToInt64(d["total"]); available=free=Convert.ToInt64(d["free"]); return DokanResult.Success;
  } catch(Exception e){return Failure(e);} }
  /// <summary>
  /// The maximum component name length is fixed at 255.
  /// </summary>
  public NtStatus GetVolumeInformation(out string label,out FileSystemFeatures features,out string system,out uint max,IDokanFileInfo i){label="DalviDex Encrypted Vault";system="DalviDex";max=255;features=FileSystemFeatures.CasePreservedNames|FileSystemFeatures.UnicodeOnDisk;return DokanResult.Success;}
  public NtStatus GetFileSecurity(string n,out FileSystemSecurity s,AccessControlSections a,IDokanFileInfo i){s=null;return DokanResult.NotImplemented;}
  public NtStatus SetFileSecurity(string n,FileSystemSecurity s,AccessControlSections a,IDokanFileInfo i){return DokanResult.NotImplemented;}
  public NtStatus Mounted(string p,IDokanFileInfo i){return DokanResult.Success;} public NtStatus Unmounted(IDokanFileInfo i){return DokanResult.Success;}
  public NtStatus FindStreams(string n,out IList<FileInformation> streams,IDokanFileInfo i){streams=new List<FileInformation>();return DokanResult.NotImplemented;}
  /// <summary>
  /// These flags record the access and share mode of one open, for use by Shared, Delete and
  /// MoveFile.
  /// </summary>
  sealed class Handle { public long Id; public string Path; public bool Read, Write, Delete, Directory; public FileShare Share; }
}
}
