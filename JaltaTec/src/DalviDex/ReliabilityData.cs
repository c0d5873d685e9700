/*
 * Keeps one JSON record per backup archive holding when and how it was checked, the sample file
 * count, and the archive's size and modification time at that moment. Records live under a shared
 * Health folder, or under TestRoot when it is set, and are keyed by a hash of the full path.
 * Matches tells whether a record still describes the archive as it is now, and FreeBytes and
 * WarningBytes feed disk-space warnings.
 */
using System;
using System.IO;
using System.Text;
using System.Collections.Generic;
using System.Security.Cryptography;
using System.Web.Script.Serialization;
namespace DalviDex{
internal static class ReliabilityData{
public static string TestRoot;
public static string Root{get{
string root=TestRoot??Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData),"DalviDex","Health");
Directory.CreateDirectory(root);return root;}}
/// <summary>
/// The full path is upper-cased before hashing, so spellings that differ only in case share one
/// record.
/// </summary>
public static string Id(string path){using(SHA256 sha=SHA256.Create())return BitConverter.ToString(sha.ComputeHash(Encoding.UTF8.GetBytes(Path.GetFullPath(path).ToUpperInvariant()))).Replace("-","");}
public static void Record(string archive,string kind,int files=0){
FileInfo f=new FileInfo(archive);if(!f.Exists)throw new FileNotFoundException("Backup not found.");
Dictionary<string,object> r=new Dictionary<string,object>{{"Archive",f.FullName},{"Kind",kind},{"CheckedUtc",DateTime.UtcNow.ToString("o")},{"Length",f.Length},{"ModifiedUtc",f.LastWriteTimeUtc.ToString("o")},{"SampleFiles",files}};
string target=Path.Combine(Root,Id(archive)+".json"),tmp=target+"."+Guid.NewGuid().ToString("N");
try{File.WriteAllText(tmp,new JavaScriptSerializer().Serialize(r),new UTF8Encoding(false));
if(File.Exists(target))File.Replace(tmp,target,null);else File.Move(tmp,target);}finally{if(File.Exists(tmp))File.Delete(tmp);}
}
public static Dictionary<string,object> Read(string archive){try{string target=Path.Combine(Root,Id(archive)+".json");if(File.Exists(target))return new JavaScriptSerializer().Deserialize<Dictionary<string,object>>(File.ReadAllText(target));}catch{}return new Dictionary<string,object>();}
/// <summary>
/// Both the size and the exact round-trip write time must match; a missing key or a missing file
/// gives false.
/// </summary>
public static bool Matches(string archive,Dictionary<string,object> r){try{FileInfo f=new FileInfo(archive);return f.Exists&&Convert.ToInt64(r["Length"])==f.Length&&Convert.ToString(r["ModifiedUtc"])==f.LastWriteTimeUtc.ToString("o");}catch{return false;}}
/// <summary>
/// Returns -1 when the drive is not ready or the path cannot be resolved.
/// </summary>
public static long FreeBytes(string folder){try{DriveInfo d=new DriveInfo(Path.GetPathRoot(Path.GetFullPath(folder)));return d.IsReady?d.AvailableFreeSpace:-1;}catch{return -1;}}
/// <summary>
/// The warning threshold is 5% of the total with a floor of 1 GiB: 100 GiB gives 5 GiB, and 10 GiB
/// gives 1 GiB.
/// </summary>
public static long WarningBytes(long total){return Math.Max(1024L*1024*1024,total/20);}
}
}
