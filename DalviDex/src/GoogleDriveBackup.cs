/*
 * Uploads a finished encrypted archive to Google Drive. Members lists the archive and, for a split
 * archive, its part files after checking the split index. UploadCore opens every member and has
 * the engine check the password and backup before anything is sent. It then uploads the parts
 * first and the index file last, reporting progress summed across all of them. Checkpoint reads a
 * control file between steps to pause or cancel, and Upload holds DriveStore.Gate(owner) for the
 * whole run.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using System.Web.Script.Serialization;

namespace DalviDex {
    static class GoogleDriveBackup {
        /// <summary>
        /// A file without the "SDSXSPL1" header is returned alone. A split file is checked against
        /// its JSON index: each part needs its expected name, an existing file of exactly the
        /// listed size and a well-formed sha256 string. The sizes must add up to "total".
        /// </summary>
        internal static List<string> Members(string archive) {
            archive = Path.GetFullPath(archive);
            if(Array.IndexOf(new[] { ".dkf", ".dk2" }, Path.GetExtension(archive).ToLowerInvariant()) < 0)
                throw new InvalidDataException("Only completed .dkf and .dk2 archives can be uploaded. Close/export writable vaults first.");
            var result = new List<string> { archive };
            using(var stream = new FileStream(archive, FileMode.Open, FileAccess.Read, FileShare.Read)) {
                var m=new byte[8]; if(stream.Read(m,0,8)!=8) throw new InvalidDataException("Invalid archive.");
                if(Encoding.ASCII.GetString(m)!="SDSXSPL1") return result;
                if(stream.Length>64L<<20) throw new InvalidDataException("Split index is too large.");
                // The reader starts after the 8 header bytes, so json holds only the rest of the
                // file.
                string json; using(var reader=new StreamReader(stream,Encoding.UTF8)) json=reader.ReadToEnd();
                var s=new JavaScriptSerializer{MaxJsonLength=64<<20};
                var index=s.Deserialize<Dictionary<string,object>>(json); string id=Convert.ToString(index["id"]);
                string baseName=Path.GetFileName(archive);
                if(Convert.ToString(index["base"])!=baseName || !Regex.IsMatch(id,"^[a-f0-9]{32}$") ||
                    Convert.ToInt32(index["version"])!=1) throw new InvalidDataException("Invalid split index.");
                long total=0; int i=0;
                foreach(object x in (IEnumerable)index["parts"]) {
                    if(++i>200000) throw new InvalidDataException("Too many parts.");
                    var p=(Dictionary<string,object>)x; string name=Convert.ToString(p["name"]);
                    // For part 1 of "backup.dkf", the accepted names are
                    // "backup.dkf.<id>.part000001" and "backup.<id>.part000001.dp".
                    string expected=baseName+"."+id+".part"+i.ToString("D6");
                    string dpName=Path.GetFileNameWithoutExtension(baseName)+"."+id+".part"+i.ToString("D6")+".dp";
                    if(name!=expected && name!=dpName) throw new InvalidDataException("Unsafe split member.");
                    string path=Path.Combine(Path.GetDirectoryName(archive),name); long size=Convert.ToInt64(p["size"]);
                    if(size<=0 || new FileInfo(path).Length!=size ||
                        !Regex.IsMatch(Convert.ToString(p["sha256"]),"^[a-f0-9]{64}$"))
                        throw new InvalidDataException("Missing or invalid split part.");
                    // checked makes an overflowing sum throw instead of wrapping.
                    total=checked(total+size); result.Add(path);
                }
                if(i==0 || total!=Convert.ToInt64(index["total"])) throw new InvalidDataException("Invalid split total."); }
            return result;
        }
        internal static string VerificationCommand(string archive) {
            var members = Members(archive);
            // For a split archive the signature is read from the first part, because the index
            // file starts with the split header.
            using(var stream = new FileStream(members.Count > 1 ? members[1] : archive, FileMode.Open,
                    FileAccess.Read, FileShare.Read)) {
                byte[] marker = new byte[8];
                if(stream.Read(marker, 0, marker.Length) != marker.Length) throw new InvalidDataException("Invalid encrypted backup.");
                string signature = Encoding.ASCII.GetString(marker);
                return signature == "DKFILE01" ? "file-list" : signature == "DSKKAS02" ? "verify"
                    : throwInvalid();
            }
        }
        /// <summary>
        /// Declared as returning string so it can be an arm of the conditional expression above.
        /// </summary>
        static string throwInvalid() {
            throw new InvalidDataException("Unsupported or damaged encrypted backup.");
        }
        internal static void Verify(string archive, string password, string control) {
            var info=new ProcessStartInfo(Path.Combine(AppDomain.CurrentDomain.BaseDirectory,"DalviDexEngine.exe"),
                "--password-stdin "+VerificationCommand(archive)+" "+WindowsCommandLine.Quote(archive)){UseShellExecute=false,CreateNoWindow=true,RedirectStandardInput=true,RedirectStandardOutput=true,RedirectStandardError=true,StandardErrorEncoding=Encoding.UTF8};
            if(OperationControl.Valid(control)) info.EnvironmentVariables["DALVIDEX_CONTROL_FILE"]=control;
            // Output is drained and error text is read while the engine runs, so neither
            // redirected stream can fill up and block the process. Closing stdin ends the password
            // input.
            using(var process=Process.Start(info)){Task output=Task.Run(() => process.StandardOutput.BaseStream.CopyTo(Stream.Null));
                Task<string> error=process.StandardError.ReadToEndAsync(); process.StandardInput.WriteLine(password);
            process.StandardInput.Close(); process.WaitForExit(); output.Wait();
            // The engine's exit code 130 is treated as a cancellation.
            if(process.ExitCode==130) throw new OperationCanceledException();
            if(process.ExitCode!=0) { string detail=error.Result;
                if(detail.Contains("DALVIDEX_AUTH_FAILED") || detail.Contains("Incorrect password"))
                    throw new InvalidDataException("Incorrect password or damaged backup. Nothing was uploaded.");
                throw new InvalidDataException("Backup verification failed. Nothing was uploaded."); } }
        }
        internal static void Checkpoint(string control) {
            while(true) { string command = OperationControl.Read(control);
                if(command == "cancel") throw new OperationCanceledException();
                if(command != "paused") return;
                Thread.Sleep(300); }
        }
        public static void Upload(string archive, string password, string owner, string control,
            Action<long,long,string,string> progress) {
            using(DriveStore.Gate(owner)) { UploadCore(archive,password,owner,control,progress); }
        }
        static void UploadCore(string archive, string password, string owner, string control,
            Action<long,long,string,string> progress) {
            var members = Members(archive); var streams = new List<FileStream>();
            try {
                foreach(string path in members) {
                    // Reparse points are rejected. Every member is held open with FileShare.Read
                    // until the upload ends, so no other process can open them for writing.
                    if((File.GetAttributes(path) & FileAttributes.ReparsePoint) != 0) throw new InvalidDataException("A backup member is not a regular local file."); streams.Add(new FileStream(path,FileMode.Open,FileAccess.Read,FileShare.Read)); }
                Checkpoint(control); progress(0,0,Path.GetFileName(archive),"verify");
                Verify(archive,password,control); GoogleDriveClient d = new GoogleDriveClient(owner); if(!d.Connected) throw new InvalidOperationException("Connect your Google account first.");
                long total=0; foreach(FileStream s in streams) total=checked(total+s.Length); long done=0;
                // For a split archive the index moves from first to last, so [index, p1, p2]
                // becomes [p1, p2, index].
                var ordered=new List<string>(members); if(ordered.Count>1) { ordered.RemoveAt(0); ordered.Add(archive); }
                foreach(string path in ordered) { string current=path;
                    d.Upload(current,(bytes,length,state) => progress(done+bytes,total,Path.GetFileName(current),state),
                        () => Checkpoint(control));
                    // done grows by each finished file's length, so progress stays cumulative
                    // across members.
                    done+=new FileInfo(current).Length; }
                progress(total,total,Path.GetFileName(archive), "uploaded");
            } finally { foreach(FileStream s in streams) s.Dispose(); }
        }
    }
}
