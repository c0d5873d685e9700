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
    }
}
