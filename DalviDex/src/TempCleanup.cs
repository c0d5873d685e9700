using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Text;
using System.Web.Script.Serialization;

namespace DalviDex {
    /// <summary>
    /// A temporary folder of restored files whose removal may have to wait until the processes that used it have
    /// exited. Folders still present are kept in a per-user list and tried again whenever a cleanup runs.
    /// </summary>
    internal sealed class TempCleanup {
        public string Folder; public List<int> Processes=new List<int>();
        static readonly object gate=new object();
        static string DataFolder { get { return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),"DalviDex"); } }
        static string ListFile { get { return Path.Combine(DataFolder,"cleanup-pending.json"); } }
        /// <summary>
        /// Registers the folder before anything is written into it, so a crash leaves it listed.
        /// </summary>
        public static TempCleanup Schedule(string path){
            var item=new TempCleanup{Folder=Path.GetFullPath(path)};
            lock(gate){var list=Load();list.RemoveAll(x=>Same(x,item));list.Add(item);Save(list);}
            return item;
        }
        /// <summary>
        /// Ties the process to this folder and tries the removal again; null when the folder is gone.
        /// </summary>
        public TempCleanup Add(int pid){
            if(pid>0&&!Processes.Contains(pid))Processes.Add(pid);
            lock(gate){var list=Load();list.RemoveAll(x=>Same(x,this));list.Add(this);Save(list);}
            return Retry(new int[0]).Any(x=>Same(x,this))?this:null;
        }
        /// <summary>
        /// Waits for the processes, then tries every listed folder again; returns one that remains, or null.
        /// </summary>
        public static TempCleanup AfterProcesses(int[] pids){ return Retry(pids).FirstOrDefault(); }
        /// <summary>
        /// Logs a failed direct removal. A folder that was never created needs no cleanup and is not logged.
        /// </summary>
        public static void Report(string context,Exception error){
            if(error is DirectoryNotFoundException)return;
            try{lock(gate){Directory.CreateDirectory(DataFolder);File.AppendAllText(Path.Combine(DataFolder,"cleanup-problems.log"),DateTime.UtcNow.ToString("o")+"\t"+context+"\t"+error.Message.Replace("\r"," ").Replace("\n"," ")+Environment.NewLine,Encoding.UTF8);}}catch{}
        }
        static List<TempCleanup> Retry(int[] pids){
            // A process that has exited or cannot be opened is not waited for; a running one gets 10 seconds.
            foreach(int pid in pids.Where(x=>x>0))try{using(var process=Process.GetProcessById(pid))process.WaitForExit(10000);}catch{}
            lock(gate){var remaining=new List<TempCleanup>();
                foreach(var item in Load()){
                    if(item.Processes.Any(Running))remaining.Add(item);
                    else{try{if(Directory.Exists(item.Folder))Directory.Delete(item.Folder,true);}catch(Exception error){Report("Scheduled restore test cleanup",error);}if(Directory.Exists(item.Folder))remaining.Add(item);}
                }
                Save(remaining);return remaining;}
        }
        static bool Running(int pid){try{using(var process=Process.GetProcessById(pid))return !process.HasExited;}catch{return false;}}
        static bool Same(TempCleanup a,TempCleanup b){return string.Equals(a.Folder,b.Folder,StringComparison.OrdinalIgnoreCase);}
        static List<TempCleanup> Load(){try{if(File.Exists(ListFile))return new JavaScriptSerializer().Deserialize<List<TempCleanup>>(File.ReadAllText(ListFile))??new List<TempCleanup>();}catch{}return new List<TempCleanup>();}
        static void Save(List<TempCleanup> list){
            if(list.Count==0){if(File.Exists(ListFile))File.Delete(ListFile);return;}
            Directory.CreateDirectory(DataFolder);string temporary=ListFile+"."+Guid.NewGuid().ToString("N");
            try{File.WriteAllText(temporary,new JavaScriptSerializer().Serialize(list),new UTF8Encoding(false));if(File.Exists(ListFile))File.Replace(temporary,ListFile,null);else File.Move(temporary,ListFile);}
            finally{if(File.Exists(temporary))File.Delete(temporary);}
        }
    }
}
