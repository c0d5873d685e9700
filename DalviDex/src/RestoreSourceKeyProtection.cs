using System.Collections.Generic;
using System.IO;

namespace DalviDex {
    /// <summary>
    /// Keeps the restore source (the archive and its split parts) open for reading, sharing reads only, from its
    /// authentication until the recovery test has removed its restored files, so the archive cannot be replaced or
    /// changed between the check and the extraction.
    /// </summary>
    internal static class RestoreSourceKeyProtection {
        static readonly List<FileStream> held=new List<FileStream>();
        /// <summary>
        /// A new hold ends any earlier one first.
        /// </summary>
        public static void Hold(string archive){
            lock(held){Release();try{foreach(string path in GoogleDriveBackup.Members(archive))held.Add(new FileStream(path,FileMode.Open,FileAccess.Read,FileShare.Read));}catch{Release();throw;}}
        }
        public static void Release(){lock(held){foreach(var stream in held)stream.Dispose();held.Clear();}}
    }
}
