using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Security;
using Microsoft.Win32;

namespace DalviDex {
    internal sealed class TempCandidate { public string Path, Root, Kind; public long Bytes; public DateTime Modified; }
    internal sealed class QuarantineResult { public int Files; }
    internal sealed class LargeApp { public string Name, Publisher; public long Bytes; }

    internal static class PcCleanup {
        [StructLayout(LayoutKind.Sequential, CharSet=CharSet.Unicode)]
        private struct Disposition { [MarshalAs(UnmanagedType.Bool)] public bool Delete; }
        [StructLayout(LayoutKind.Sequential)]
        private struct FileInfoNative {
            public uint Attributes; public System.Runtime.InteropServices.ComTypes.FILETIME Creation, Access, Write;
            public uint Volume, High, Low, Links, IndexHigh, IndexLow;
        }
        [DllImport("kernel32.dll", CharSet=CharSet.Unicode, SetLastError=true)]
        static extern Microsoft.Win32.SafeHandles.SafeFileHandle CreateFile(string name,uint access,uint share,IntPtr security,uint creation,uint flags,IntPtr template);
        [DllImport("kernel32.dll", SetLastError=true)]
        static extern bool GetFileInformationByHandle(Microsoft.Win32.SafeHandles.SafeFileHandle handle,out FileInfoNative info);
        [DllImport("kernel32.dll", SetLastError=true)]
        static extern bool SetFileInformationByHandle(Microsoft.Win32.SafeHandles.SafeFileHandle handle,int type,ref Disposition info,uint size);

        /// <summary>
        /// Backup archives, disk images, key files and database or mail stores are never offered
        /// for cleanup, whatever their age.
        /// </summary>
        internal static bool Excluded(string path){ return new[]{".dkf",".dk2",".dkv",".dp",".sdxkey",".img",".vhd",".vhdx",".partial",".mdf",".ldf",".bak",".pst",".ost"}.Contains(Path.GetExtension(path),StringComparer.OrdinalIgnoreCase); }
        /// <summary>
        /// True only when the path lies under root and neither it nor any parent up to root is a
        /// reparse point, so links cannot lead deletion outside root. Any error counts as unsafe.
        /// </summary>
        internal static bool SafePath(string path,string root){
            // Adding a trailing separator to root stops C:\Temp from matching C:\Temp2.
            try{root=Path.GetFullPath(root).TrimEnd(Path.DirectorySeparatorChar)+Path.DirectorySeparatorChar;path=Path.GetFullPath(path);if(!path.StartsWith(root,StringComparison.OrdinalIgnoreCase))return false;
                for(string current=path;current!=null;current=Path.GetDirectoryName(current)){if((File.GetAttributes(current)&FileAttributes.ReparsePoint)!=0)return false;if(string.Equals(current.TrimEnd(Path.DirectorySeparatorChar),root.TrimEnd(Path.DirectorySeparatorChar),StringComparison.OrdinalIgnoreCase))return true;}return false;
            }catch{return false;}
        }
        internal static List<TempCandidate> Scan(Dictionary<string,string> roots,System.Threading.CancellationToken cancel){
            // Only files last written more than seven days ago are collected.
            var result=new List<TempCandidate>();DateTime cutoff=DateTime.UtcNow.AddDays(-7);
            foreach(var pair in roots){
                // An explicit stack avoids recursion depth limits on deep trees.
                if(!Directory.Exists(pair.Value))continue;var pending=new Stack<string>();pending.Push(pair.Value);
                while(pending.Count>0){cancel.ThrowIfCancellationRequested();string path=pending.Pop();
                    // Reparse point directories are not entered, so junctions cannot pull in
                    // folders outside the root.
                    try{if((File.GetAttributes(path)&FileAttributes.ReparsePoint)!=0)continue;
                        foreach(string file in Directory.GetFiles(path)){cancel.ThrowIfCancellationRequested();
                            // Scanning stops with an exception at 100000 entries to bound memory;
                            // unreadable files are skipped.
                            try{var info=new FileInfo(file);if(Excluded(file)||info.LastWriteTimeUtc>=cutoff||!SafePath(file,pair.Value))continue;result.Add(new TempCandidate{Path=file,Root=pair.Value,Kind=pair.Key,Bytes=info.Length,Modified=info.LastWriteTimeUtc});if(result.Count>=100000)throw new InvalidOperationException("Scan limit reached; clean a smaller selection first.");
                            }catch(IOException){}catch(UnauthorizedAccessException){}
                        }
                        foreach(string dir in Directory.GetDirectories(path))pending.Push(dir);
                    }catch(IOException){}catch(UnauthorizedAccessException){}
                }
            }
            return result;
        }
        internal static bool DeleteScanned(TempCandidate file){
            // Revalidate immediately before deletion and delete the already-open handle.
            if(Excluded(file.Path)||!SafePath(file.Path,file.Root))return false;
            // Opens with delete access, no sharing and without following reparse points, so checks
            // and deletion apply to the same file.
            using(var handle=CreateFile(file.Path,0x00010000|0x00000080,0,IntPtr.Zero,3,0x00200000,IntPtr.Zero)){
                if(handle.IsInvalid)return false; FileInfoNative info;
                const uint protectedAttrs=(uint)(FileAttributes.Offline|FileAttributes.ReparsePoint|FileAttributes.Directory|FileAttributes.System|FileAttributes.ReadOnly);
                // Files marked as system, read-only, offline, directory or reparse point, and files with more than one
                // hard link, are refused because deleting a name would not free the data or could
                // affect another path.
                if(!GetFileInformationByHandle(handle,out info)||(info.Attributes&protectedAttrs)!=0||info.Links>1)return false;
                var size=((long)info.High<<32)|info.Low;var modified=((long)(uint)info.Write.dwHighDateTime<<32)|(uint)info.Write.dwLowDateTime;
                // Size and write time must still equal the scanned values, and the file must still
                // be over seven days old, otherwise it changed since the scan.
                if(size!=file.Bytes||DateTime.FromFileTimeUtc(modified)!=file.Modified||file.Modified>=DateTime.UtcNow.AddDays(-7))return false;
                var disposition=new Disposition{Delete=true};
                // Class 4 sets the delete disposition; the file is removed when this handle
                // closes.
                return SetFileInformationByHandle(handle,4,ref disposition,(uint)Marshal.SizeOf(typeof(Disposition)));
            }
        }
        /// <summary>
        /// Selected files are moved, never deleted, into a new dated folder of the per-user DalviDex quarantine, under
        /// their category and their path below the scanned root; manifest.tsv there lists each original path. A stop
        /// request ends the loop between files, and files already moved stay in quarantine.
        /// </summary>
        internal static QuarantineResult Move(List<TempCandidate> items,System.Threading.CancellationToken cancel){
            var result=new QuarantineResult();string batch=Path.Combine(QuarantineRoot,DateTime.UtcNow.ToString("yyyyMMdd-HHmmss-fff"));
            foreach(var item in items){cancel.ThrowIfCancellationRequested();
                // Each file is checked again right before it moves, with the same rules as DeleteScanned; a refused,
                // locked or vanished file is skipped.
                try{if(!Unchanged(item))continue;
                    string root=Path.GetFullPath(item.Root).TrimEnd(Path.DirectorySeparatorChar),category=string.Join("_",item.Kind.Split(Path.GetInvalidFileNameChars()));
                    string target=Path.Combine(batch,category,Path.GetFullPath(item.Path).Substring(root.Length+1));
                    Directory.CreateDirectory(Path.GetDirectoryName(target));File.Move(item.Path,target);
                    File.AppendAllText(Path.Combine(batch,"manifest.tsv"),item.Path+"\t"+target+Environment.NewLine);result.Files++;
                }catch(IOException){}catch(UnauthorizedAccessException){}
            }
            return result;
        }
        internal static string QuarantineRoot{get{return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),"DalviDex","Quarantine");}}
        /// <summary>
        /// False for excluded types, unsafe paths, offline, system and read-only files and links, more than one hard link, and
        /// files whose size or write time differ from the scan or that are no longer over seven days old.
        /// </summary>
        internal static bool Unchanged(TempCandidate file){
            if(Excluded(file.Path)||!SafePath(file.Path,file.Root))return false;var info=new FileInfo(file.Path);
            if(!info.Exists||(info.Attributes&(FileAttributes.Offline|FileAttributes.ReparsePoint|FileAttributes.System|FileAttributes.ReadOnly))!=0)return false;
            return info.Length==file.Bytes&&info.LastWriteTimeUtc==file.Modified&&file.Modified<DateTime.UtcNow.AddDays(-7)&&Links(file.Path)==1;
        }
        /// <summary>
        /// The hard link count from the file's own handle on Windows, from the file system (Mono.Unix) elsewhere.
        /// </summary>
        static long Links(string path){
            if(Environment.OSVersion.Platform!=PlatformID.Win32NT){var type=Type.GetType("Mono.Unix.UnixFileInfo, Mono.Posix, Version=4.0.0.0, Culture=neutral, PublicKeyToken=0738eb9f132ed756",true);return Convert.ToInt64(type.GetProperty("LinkCount").GetValue(Activator.CreateInstance(type,path),null));}
            using(var handle=CreateFile(path,0x00000080,7,IntPtr.Zero,3,0x00200000,IntPtr.Zero)){FileInfoNative info;if(handle.IsInvalid||!GetFileInformationByHandle(handle,out info))throw new IOException("File information could not be read.");return info.Links;}
        }
        internal static List<LargeApp> Applications(){
            var apps=new Dictionary<string,LargeApp>(StringComparer.OrdinalIgnoreCase);
            // Both hives and both registry views are read so 32-bit and 64-bit installs are both
            // listed.
            foreach(var hive in new[]{RegistryHive.LocalMachine,RegistryHive.CurrentUser})foreach(var view in new[]{RegistryView.Registry64,RegistryView.Registry32}){
                try{using(var baseKey=RegistryKey.OpenBaseKey(hive,view))using(var root=baseKey.OpenSubKey(@"Software\Microsoft\Windows\CurrentVersion\Uninstall")){if(root==null)continue;
                    // Entries are keyed by name plus publisher; duplicates keep the largest size.
                    // EstimatedSize is in KB, so 2048 becomes 2097152 bytes; negative or
                    // unparsable sizes count as 0.
                    foreach(var name in root.GetSubKeyNames()){using(var key=root.OpenSubKey(name)){if(key==null||Convert.ToString(key.GetValue("SystemComponent","0"))=="1")continue;string display=Convert.ToString(key.GetValue("DisplayName"));if(string.IsNullOrWhiteSpace(display))continue;long kb;long.TryParse(Convert.ToString(key.GetValue("EstimatedSize",0)),out kb);if(kb<0)kb=0;string publisher=Convert.ToString(key.GetValue("Publisher"));string id=display+"|"+publisher;LargeApp existing;if(!apps.TryGetValue(id,out existing)||existing.Bytes<kb*1024)apps[id]=new LargeApp{Name=display,Publisher=publisher,Bytes=kb*1024};}}
                }}catch{}}
            return apps.Values.OrderByDescending(x=>x.Bytes).ThenBy(x=>x.Name).ToList();
        }
    }
}
