using System;
using System.Collections.Generic;
using System.IO;
using System.Security.Cryptography;
using System.Text;
using System.Web.Script.Serialization;

namespace DalviDex {
    internal static class ReliabilityData {
        public static string TestRoot;
        /// <summary>
        /// The folder is created on every access so callers can write without checking.
        /// </summary>
        public static string Root { get { string path=TestRoot??Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData),"DalviDex","Health"); Directory.CreateDirectory(path); return path; } }
        /// <summary>
        /// The marker name is a hash of the full path in upper case, so differently cased or
        /// relative paths to one archive share a marker.
        /// </summary>
        public static string Id(string path){ using(SHA256 sha=SHA256.Create())return BitConverter.ToString(sha.ComputeHash(Encoding.UTF8.GetBytes(Path.GetFullPath(path).ToUpperInvariant()))).Replace("-","");}
        public static void Record(string archive,string kind,int files=0){
            var info=new FileInfo(archive);if(!info.Exists)throw new FileNotFoundException("Backup not found.");
            var value=new Dictionary<string,object>{{"Archive",info.FullName},{"Kind",kind},{"CheckedUtc",DateTime.UtcNow.ToString("o")},{"Length",info.Length},{"ModifiedUtc",info.LastWriteTimeUtc.ToString("o")},{"SampleFiles",files}};
            // Writes to a unique temporary file and then replaces or moves it, so a reader never
            // sees a half-written marker; leftovers are deleted in finally.
            string final=Path.Combine(Root,Id(archive)+".json"),temporary=final+"."+Guid.NewGuid().ToString("N");
            try{File.WriteAllText(temporary,new JavaScriptSerializer().Serialize(value),new UTF8Encoding(false));if(File.Exists(final))File.Replace(temporary,final,null);else File.Move(temporary,final);}
            finally{if(File.Exists(temporary))File.Delete(temporary);}
        }
        /// <summary>
        /// A missing or unreadable marker yields an empty dictionary, never an exception.
        /// </summary>
        public static Dictionary<string,object> Read(string archive){try{string p=Path.Combine(Root,Id(archive)+".json");if(File.Exists(p))return new JavaScriptSerializer().Deserialize<Dictionary<string,object>>(File.ReadAllText(p));}catch{}return new Dictionary<string,object>();}
        // A size/time mismatch invalidates a stale marker instead of granting false assurance.
        public static bool Matches(string archive,Dictionary<string,object> r){try{var i=new FileInfo(archive);return i.Exists&&Convert.ToInt64(r["Length"])==i.Length&&Convert.ToString(r["ModifiedUtc"])==i.LastWriteTimeUtc.ToString("o");}catch{return false;}}
        /// <summary>
        /// Returns -1 when the drive is not ready or the path cannot be resolved.
        /// </summary>
        public static long FreeBytes(string folder){try{var d=new DriveInfo(Path.GetPathRoot(Path.GetFullPath(folder)));return d.IsReady?d.AvailableFreeSpace:-1;}catch{return -1;}}
        /// <summary>
        /// Warns below 5% of total or 1 GiB, whichever is larger; 100 GiB gives 5 GiB.
        /// </summary>
        public static long WarningBytes(long total){return Math.Max(1073741824L,total/20);}
        /// <summary>
        /// A search stops with an error at the 10001st match in one archive rather than returning a cut-off list.
        /// </summary>
        public const int MatchLimit=10000;
        /// <summary>
        /// Authenticates the archive with the password before a recovery test or an upload, records it as verified and
        /// returns a summary. A wrong password or a damaged archive throws, so nothing after it runs. Before a recovery
        /// test the archive stays held open for reading until RestoreSourceKeyProtection.Release, so the copy that was
        /// authenticated is the one extracted.
        /// </summary>
        public static string ValidateFile(string archive,string password,string control,bool turkish,bool forUpload){
            string command=GoogleDriveBackup.VerificationCommand(archive),summary;
            if(forUpload){GoogleDriveBackup.Verify(archive,password,control);summary=turkish?"Yedek parola/anahtar ile doğrulandı.":"Backup authenticated with the password/key.";}
            else{RestoreSourceKeyProtection.Hold(archive);
                try{string output=Engine(command+" "+WindowsCommandLine.Quote(archive),password,control);
                    if(command!="file-list")summary=turkish?"Disk arşivi ve doğrulama etiketleri geçerli.":"Disk archive and its authentication tags are valid.";
                    else{int files=0;long bytes=0;foreach(var entry in Catalog(output))if(Value(entry,"kind")=="file"){files++;bytes+=Convert.ToInt64(entry["size"]);}
                        summary=string.Format(turkish?"Yedek doğrulandı: katalogda {0} dosya, {1} MiB.":"Backup authenticated: {0} files, {1} MiB in the catalog.",files,(bytes/1048576.0).ToString("N1"));}
                }catch{RestoreSourceKeyProtection.Release();throw;}}
            Record(archive,"verified",0);return summary;
        }
        /// <summary>
        /// Lists the authenticated catalog and returns the files whose path contains the query, ignoring case, with the
        /// archive's file name and its last write time.
        /// </summary>
        public static IEnumerable<Dictionary<string,object>> Search(string archive,string password,string control,string query){
            var catalog=Catalog(Engine("file-list "+WindowsCommandLine.Quote(archive),password,control));Record(archive,"verified",0);
            var info=new FileInfo(archive);var result=new List<Dictionary<string,object>>();
            foreach(var entry in catalog){string path=Value(entry,"path");if(Value(entry,"kind")!="file"||path.IndexOf(query,StringComparison.OrdinalIgnoreCase)<0)continue;
                if(result.Count>=MatchLimit)throw new InvalidOperationException(DialogDesign.T("Too many matches; narrow the search.","Çok fazla sonuç; aramayı daraltın."));
                result.Add(new Dictionary<string,object>{{"Archive",info.Name},{"Size",Convert.ToInt64(entry["size"])},{"ModifiedUtc",info.LastWriteTimeUtc.ToString("yyyy-MM-dd HH:mm")},{"Name",path}});}
            return result;
        }
        /// <summary>
        /// Compares every restored file by SHA-256 with the file at the same relative path in the originals folder, or in
        /// its parent when the archive keeps the folder's own name, and counts same, missing and changed files.
        /// </summary>
        public static string Compare(string restoredFolder,string originalsFolder,bool turkish){
            int same=0,missing=0,changed=0;string restored=Path.GetFullPath(restoredFolder).TrimEnd(Path.DirectorySeparatorChar),parent=Directory.GetParent(originalsFolder)==null?originalsFolder:Directory.GetParent(originalsFolder).FullName;
            foreach(string file in Directory.GetFiles(restored,"*",SearchOption.AllDirectories)){string relative=file.Substring(restored.Length+1),candidate=Path.Combine(originalsFolder,relative);if(!File.Exists(candidate))candidate=Path.Combine(parent,relative);
                if(!File.Exists(candidate))missing++;else if(Hash(candidate)==Hash(file))same++;else changed++;}
            return string.Format(turkish?"Asıllarla karşılaştırma: {0} aynı, {1} bulunamadı, {2} değişmiş.":"Compared with the originals: {0} same, {1} missing, {2} changed.",same,missing,changed);
        }
        static string Hash(string path){using(var sha=SHA256.Create())using(var stream=File.OpenRead(path))return BitConverter.ToString(sha.ComputeHash(stream)).Replace("-","");}
        static string Value(Dictionary<string,object> entry,string key){object value;return entry.TryGetValue(key,out value)?Convert.ToString(value):"";}
        // The engine's DALVIDEX_ progress lines are skipped; every other line belongs to the JSON catalog.
        static List<Dictionary<string,object>> Catalog(string output){
            var json=new StringBuilder();foreach(string line in output.Split('\n'))if(!line.StartsWith("DALVIDEX_",StringComparison.Ordinal))json.Append(line).Append('\n');
            return new JavaScriptSerializer{MaxJsonLength=64*1024*1024}.Deserialize<List<Dictionary<string,object>>>(json.ToString());
        }
        // The control file goes to the engine as its own flag, the password on standard input only.
        static string Engine(string arguments,string password,string control){return CommandRunner.InvokeSafe(null,"--password-stdin "+(OperationControl.Valid(control)?"--control-file "+WindowsCommandLine.Quote(control)+" ":"")+arguments,password+"\r\n",password);}
    }
}
