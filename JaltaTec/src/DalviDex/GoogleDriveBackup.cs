/*
 * Prepares a finished encrypted backup and uploads it to Google Drive. Members turns the archive
 * into the list of files to send, expanding a split index into its checked part files.
 * VerificationCommand and Verify then run DalviDexEngine.exe with the password, so a wrong
 * password or damaged backup stops the job before any upload starts. Upload takes the owner's
 * DriveStore gate, and UploadCore opens every member, verifies it, uploads the parts before the
 * index, and checks the control file between steps.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using System.Web.Script.Serialization;

namespace DalviDex
{
    static class GoogleDriveBackup
    {
        /// <summary>
        /// Returns the archive path first, then the split parts in index order; a file without the
        /// split magic yields a one-item list. Any mismatch throws InvalidDataException rather than
        /// returning a partial list.
        /// </summary>
        internal static List<string> Members(string archive)
        {
            archive=Path.GetFullPath(archive);string extension=Path.GetExtension(archive).ToLowerInvariant();
            if(Array.IndexOf(new[]{".dkf",".dk2"},extension)<0)throw new InvalidDataException("Only completed .dkf and .dk2 archives can be uploaded. Close/export writable vaults first.");
            var result=new List<string>{archive};
            using(var stream=new FileStream(archive,FileMode.Open,FileAccess.Read,FileShare.Read)){
                var magic=new byte[8];if(stream.Read(magic,0,8)!=8)throw new InvalidDataException("Invalid archive.");
                if(Encoding.ASCII.GetString(magic)!="SDSXSPL1")return result;
                if(stream.Length>64L*1024*1024)throw new InvalidDataException("Split index is too large.");
                // The reader continues after the 8 magic bytes already consumed, so only the JSON
                // body is parsed; the length check above caps the whole file at 64 MiB.
                string json;using(var reader=new StreamReader(stream,Encoding.UTF8))json=reader.ReadToEnd();
                var serializer=new JavaScriptSerializer{MaxJsonLength=64*1024*1024};var index=serializer.Deserialize<Dictionary<string,object>>(json);
                string id=Convert.ToString(index["id"]);string baseName=Path.GetFileName(archive);
                if(Convert.ToString(index["base"])!=baseName||!Regex.IsMatch(id,"^[a-f0-9]{32}$")||Convert.ToInt32(index["version"])!=1)throw new InvalidDataException("Invalid split index.");
                long total=0;int number=0;
                foreach(var item in (System.Collections.IEnumerable)index["parts"]){
                    number++;if(number>200000)throw new InvalidDataException("Too many parts.");
                    var part=(Dictionary<string,object>)item;string actual=Convert.ToString(part["name"]);
                    // Part names are recomputed rather than trusted: for base home.dk2 and part 1
                    // the only accepted names are home.dk2.<id>.part000001 or
                    // home.<id>.part000001.dp, which keeps every member beside the index.
                    string canonical=baseName+"."+id+".part"+number.ToString("D6");
                    string legacy=Path.GetFileNameWithoutExtension(baseName)+"."+id+".part"+number.ToString("D6")+".dp";
                    if(actual!=canonical&&actual!=legacy)throw new InvalidDataException("Unsafe split member.");
                    string file=Path.Combine(Path.GetDirectoryName(archive),actual);
                    long size=Convert.ToInt64(part["size"]);
                    // Each part must exist with exactly its recorded positive size; the sha256
                    // value is only checked to be 64 lowercase hex digits here.
                    if(size<=0||new FileInfo(file).Length!=size||!Regex.IsMatch(Convert.ToString(part["sha256"]),"^[a-f0-9]{64}$"))throw new InvalidDataException("Missing or invalid split part.");
                    total=checked(total+size);result.Add(file);
                }
                if(number==0||total!=Convert.ToInt64(index["total"]))throw new InvalidDataException("Invalid split total.");
            }
            return result;
        }
        internal static string VerificationCommand(string archive)
        {
            var files=Members(archive);
            // For a split archive the engine header is at the start of the first part, files[1],
            // not in the index file.
            using(var stream=new FileStream(files.Count>1?files[1]:archive,FileMode.Open,FileAccess.Read,FileShare.Read)){
                var magic=new byte[8];if(stream.Read(magic,0,8)!=8)throw new InvalidDataException("Invalid encrypted backup.");
                string value=Encoding.ASCII.GetString(magic);
                return value=="DKFILE01"?"file-list":value=="DSKKAS02"?"verify":throwInvalid();
            }
        }
        static string throwInvalid(){throw new InvalidDataException("Unsupported or damaged encrypted backup.");}
        internal static void Verify(string archive,string password,string control)
        {
            // The password goes through standard input, never the command line, and the archive
            // path is quoted for the Windows command line.
            var psi=new ProcessStartInfo(Path.Combine(AppDomain.CurrentDomain.BaseDirectory,"DalviDexEngine.exe"),"--password-stdin "+VerificationCommand(archive)+" "+WindowsCommandLine.Quote(archive)){
                UseShellExecute=false,CreateNoWindow=true,RedirectStandardInput=true,RedirectStandardOutput=true,RedirectStandardError=true,StandardErrorEncoding=Encoding.UTF8};
            if(OperationControl.Valid(control))psi.EnvironmentVariables["DALVIDEX_CONTROL_FILE"]=control;
            using(var p=Process.Start(psi)){
                // Stdout is discarded and stderr is read concurrently, so neither pipe can fill
                // and stall the engine while WaitForExit blocks.
                var draining=Task.Run(()=>p.StandardOutput.BaseStream.CopyTo(Stream.Null));
                var errorTask=p.StandardError.ReadToEndAsync();
                p.StandardInput.WriteLine(password);p.StandardInput.Close();p.WaitForExit();draining.Wait();
                // Exit code 130 is treated as a user cancellation rather than a verification
                // failure.
                if(p.ExitCode==130)throw new OperationCanceledException();
                if(p.ExitCode!=0){
                    string error=errorTask.Result;
                    if(error.Contains("DALVIDEX_AUTH_FAILED")||error.Contains("Incorrect password"))throw new InvalidDataException("Incorrect password or damaged backup. Nothing was uploaded.");
                    throw new InvalidDataException("Backup verification failed. Nothing was uploaded.");}
            }
        }
        /// <summary>
        /// Blocks while the control file reads paused, rechecking every 300 ms; cancel throws
        /// OperationCanceledException and any other value returns at once.
        /// </summary>
        internal static void Checkpoint(string control){
            while(true){string action=OperationControl.Read(control);if(action=="cancel")throw new OperationCanceledException();if(action!="paused")return;Thread.Sleep(300);}
        }
        public static void Upload(string archive,string password,string owner,string control,Action<long,long,string,string> progress)
        {
            using(DriveStore.Gate(owner)){
                UploadCore(archive,password,owner,control,progress);
            }
        }
        static void UploadCore(string archive,string password,string owner,string control,Action<long,long,string,string> progress)
        {
            var files=Members(archive);
            var streams=new List<FileStream>();
            try{
                foreach(var file in files){
                    // Reparse points such as symbolic links are refused, and each member stays
                    // open with FileShare.Read until the finally block, so no other process can
                    // open it for writing between verification and upload.
                    if((File.GetAttributes(file)&FileAttributes.ReparsePoint)!=0)throw new InvalidDataException("A backup member is not a regular local file.");
                    streams.Add(new FileStream(file,FileMode.Open,FileAccess.Read,FileShare.Read));
                }
                Checkpoint(control);progress(0,0,Path.GetFileName(archive),"verify");Verify(archive,password,control);
                var client=new GoogleDriveClient(owner);if(!client.Connected)throw new InvalidOperationException("Connect your Google account first.");
                long total=0;foreach(var value in streams)total=checked(total+value.Length);
                long done=0;
                var uploadOrder=new List<string>(files);
                // Parts go first and the index last, so [index, p1, p2] becomes [p1, p2, index]
                // and the index is uploaded only after every part it names.
                if(uploadOrder.Count>1){uploadOrder.RemoveAt(0);uploadOrder.Add(archive);}
                foreach(var path in uploadOrder){
                    // done moves each file's byte count onto the overall scale: with 100 bytes
                    // already sent, 40 bytes into the next file reports 140 of total.
                    client.Upload(path,(bytes,length,state)=>progress(done+bytes,total,Path.GetFileName(path),state),()=>Checkpoint(control));
                    done+=new FileInfo(path).Length;
                }
                progress(total,total,Path.GetFileName(archive),"uploaded");
            }finally{foreach(var value in streams)value.Dispose();}
        }
    }
}
