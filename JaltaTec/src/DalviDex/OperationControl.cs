/*
 * Passes a running, paused or cancel command between processes through small JSON files named
 * operation-<guid>.json. Scheduled work uses a machine-wide folder and other work a per-user one.
 * Create makes a file already set to running, Write replaces the command, Read returns it and
 * Remove deletes the file.
 */
using System;
using System.IO;
using System.Web.Script.Serialization;
namespace DalviDex{
internal static class OperationControl{
public static string Root(bool scheduled){return Path.Combine(Environment.GetFolderPath(scheduled?Environment.SpecialFolder.CommonApplicationData:Environment.SpecialFolder.LocalApplicationData),"DalviDex",scheduled?"Controls":"Operations");}
public static string Create(bool scheduled){string r=Root(scheduled);Directory.CreateDirectory(r);string f=Path.Combine(r,"operation-"+Guid.NewGuid().ToString("N")+".json");Write(f,"running");return f;}
/// <summary>
/// Only files with the operation- prefix and the .json extension that sit directly in one of the
/// two roots are accepted, so Read, Write and Remove touch no other paths; any path error counts as
/// invalid.
/// </summary>
public static bool Valid(string path){try{return !String.IsNullOrEmpty(path)&&Path.GetFileName(path).StartsWith("operation-",StringComparison.Ordinal)&&Path.GetExtension(path)==".json"&&(String.Equals(Path.GetDirectoryName(Path.GetFullPath(path)),Root(true),StringComparison.OrdinalIgnoreCase)||String.Equals(Path.GetDirectoryName(Path.GetFullPath(path)),Root(false),StringComparison.OrdinalIgnoreCase));}catch{return false;}}
/// <summary>
/// Returns an empty string for an invalid path, a missing file or malformed JSON.
/// </summary>
public static string Read(string path){if(!Valid(path))return "";try{return Convert.ToString(new JavaScriptSerializer().Deserialize<System.Collections.Generic.Dictionary<string,object>>(File.ReadAllText(path))["command"]);}catch{return "";}}
public static void Write(string path,string command){if(!Valid(path)||Array.IndexOf(new[]{"running","paused","cancel"},command)<0)throw new ArgumentException("Invalid operation control.");
string tmp=path+".tmp-"+Guid.NewGuid().ToString("N");
// Temp-then-replace means a reader never sees a half-written file.
try{File.WriteAllText(tmp,new JavaScriptSerializer().Serialize(new {command=command}),System.Text.Encoding.UTF8);if(File.Exists(path))File.Replace(tmp,path,null);else File.Move(tmp,path);}finally{if(File.Exists(tmp))File.Delete(tmp);}}
public static void Remove(string path){if(Valid(path)){try{File.Delete(path);}catch{}}}
}
}
