/*
 * Defines the saved backup plan record and the Store that keeps one JSON file per plan in a
 * machine-wide folder. Save and Load pass a Plan through JavaScriptSerializer, keyed by its Id.
 * Protect and Unprotect wrap secret strings with machine-scoped DPAPI as Base64 text.
 */
using System;
using System.IO;
using System.Net.NetworkInformation;
using System.Security.AccessControl;
using System.Security.Cryptography;
using System.Security.Principal;
using System.Text;
using System.Web.Script.Serialization;

namespace JaltaTec {
    /// <summary>
    /// Plain field bag serialized whole by Store.Save; every public field becomes a JSON property,
    /// so a renamed field loads as its default from existing plan files.
    /// </summary>
    internal class Plan {public string Id,Kind,Source,Folder,State,StopServices;public int Disk;public string ProtectedPassword,Mode,Compression,Schedule,At,Day,Remote,RemoteHost,RemoteUser,ProtectedRemoteSecret,RemoteFolder,RemoteEndpoint,RemoteBucket,RemoteAccessKey,RemotePrefix;public int RetentionDays;public bool IdleOnly,Paused,Deduplicate,GoogleDriveCopy;public string GoogleDriveOwner;public string UsbVolumeId,UsbDiskId,UsbRelativeFolder; public string[] Sources;public string SourceType; public string DiskUniqueId,DiskSerial,DiskName; public long DiskSize,SplitBytes; public string ProtectionMode,RecipientFingerprint,StartDate;}
    internal class Store {
        /// <summary>
        /// Every access rebuilds a protected ACL with no inheritance, granting full control only to
        /// LocalSystem, Administrators and the current user. Windows ACLs exist only on Windows (Mono
        /// implements neither WindowsIdentity.User nor SetAccessControl), so elsewhere the folder keeps its own permissions.
        /// </summary>
        internal static string Root {get{string d=Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData),"DalviDex","Plans");Directory.CreateDirectory(d);if(Environment.OSVersion.Platform!=PlatformID.Win32NT)return d;var acl=new DirectorySecurity();acl.SetAccessRuleProtection(true,false);var inherit=InheritanceFlags.ContainerInherit|InheritanceFlags.ObjectInherit;foreach(string sid in new[]{"S-1-5-18","S-1-5-32-544",WindowsIdentity.GetCurrent().User.Value})acl.AddAccessRule(new FileSystemAccessRule(new SecurityIdentifier(sid),FileSystemRights.FullControl,inherit,PropagationFlags.None,AccessControlType.Allow));Directory.SetAccessControl(d,acl);return d;}}
        /// <summary>
        /// Rejects empty IDs and any character that is invalid in a file name, including directory
        /// separators, so the plan file stays directly inside Root.
        /// </summary>
        public static string FileFor(string id){if(string.IsNullOrEmpty(id)||id.IndexOfAny(Path.GetInvalidFileNameChars())>=0)throw new ArgumentException("Invalid schedule ID.");return Path.Combine(Root,id+".json");}
        /// <summary>
        /// Writes to a uniquely named temp file beside the target, then replaces or moves it into
        /// place, so a reader never sees a half-written plan; finally removes the temp file if the
        /// swap did not happen.
        /// </summary>
        public static void Save(Plan p){string final=FileFor(p.Id),tmp=final+".tmp-"+Guid.NewGuid().ToString("N");try{File.WriteAllText(tmp,new JavaScriptSerializer().Serialize(p),Encoding.UTF8);if(File.Exists(final))File.Replace(tmp,final,null);else File.Move(tmp,final);}finally{if(File.Exists(tmp))File.Delete(tmp);}}
        /// <summary>
        /// The stored Id must exactly equal the requested one, so a plan file copied under another
        /// name is refused.
        /// </summary>
        public static Plan Load(string id){Plan p=new JavaScriptSerializer().Deserialize<Plan>(File.ReadAllText(FileFor(id),Encoding.UTF8));if(p==null||!string.Equals(p.Id,id,StringComparison.Ordinal))throw new InvalidDataException("Plan kimliği doğrulanamadı.");return p;}
        /// <summary>
        /// LocalMachine scope lets any account on this machine decrypt the value, but no other
        /// machine can; Unprotect must pass the same fixed entropy.
        /// </summary>
        public static string Protect(string value){return Convert.ToBase64String(ProtectedData.Protect(Encoding.UTF8.GetBytes(value),Encoding.UTF8.GetBytes("DalviDex schedule v1"),DataProtectionScope.LocalMachine));}
        public static string Unprotect(string value){return Encoding.UTF8.GetString(ProtectedData.Unprotect(Convert.FromBase64String(value),Encoding.UTF8.GetBytes("DalviDex schedule v1"),DataProtectionScope.LocalMachine));}
    }
}
