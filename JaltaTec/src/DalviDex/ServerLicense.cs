/*
 * Maintains a signed online lease for this machine. Refresh registers the installation or renews
 * its lease over HTTPS, Activate trades a product key for a paid lease, and Remaining and
 * TrialDays read the stored lease offline. The installation id, bearer token and lease are kept as
 * JSON encrypted with machine-scope DPAPI in one file. Sync serializes access within the process,
 * Refresh also takes a global named mutex, and RefreshInBackground repeats Refresh on a one-shot
 * timer.
 */
using System;
using System.IO;
using System.Text;
using System.Net;
using System.Reflection;
using System.Threading;
using System.Collections.Generic;
using System.Security.Cryptography;
using System.Web.Script.Serialization;
using Microsoft.Win32;
namespace DalviDex{
internal static class ServerLicense {
 const string Endpoint="https://licensing.example/api";static readonly object Sync=new object();
 /// <summary>
 /// Set by the first RefreshInBackground call; the null check there prevents a second timer.
 /// </summary>
 static Timer refreshTimer;
 /// <summary>
 /// Holds 1 while a timer callback runs Refresh; Interlocked.Exchange makes overlapping callbacks
 /// skip.
 /// </summary>
 static int refreshing;
 static string StateFile{get{return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData),"DalviDex","online-license.state");}}
 /// <summary>
 /// Any read or decrypt failure yields an empty state, which Refresh treats as unregistered.
 /// </summary>
 static Dictionary<string,string> Load(){try{return new JavaScriptSerializer().Deserialize<Dictionary<string,string>>(Encoding.UTF8.GetString(ProtectedData.Unprotect(File.ReadAllBytes(StateFile),null,DataProtectionScope.LocalMachine)));}catch{return new Dictionary<string,string>();}}
 static void Save(Dictionary<string,string> s){Directory.CreateDirectory(Path.GetDirectoryName(StateFile));string tmp=StateFile+"."+Guid.NewGuid().ToString("N")+".tmp";File.WriteAllBytes(tmp,ProtectedData.Protect(Encoding.UTF8.GetBytes(new JavaScriptSerializer().Serialize(s)),null,DataProtectionScope.LocalMachine));if(File.Exists(StateFile))File.Replace(tmp,StateFile,null);else File.Move(tmp,StateFile);}
 static string Hex(byte[] bytes){return BitConverter.ToString(bytes).Replace("-","").ToLowerInvariant();}
 /// <summary>
 /// Hashes the Windows machine GUID with a fixed prefix, so only the hash is sent; throws when the
 /// GUID cannot be read, which fails registration.
 /// </summary>
 static string DeviceHash(){string id;using(RegistryKey k=Registry.LocalMachine.OpenSubKey(@"SOFTWARE\Microsoft\Cryptography"))id=k==null?null:k.GetValue("MachineGuid") as string;if(String.IsNullOrWhiteSpace(id))throw new InvalidOperationException("Cihaz kimliği okunamadı.");using(SHA256 sha=SHA256.Create())return Hex(sha.ComputeHash(Encoding.UTF8.GetBytes("DalviDex/device/v1|"+id)));}
 /// <summary>
 /// Produces 32 random bytes as 64 hex characters, used as the bearer token.
 /// </summary>
 static string Token(){byte[] b=new byte[32];using(RandomNumberGenerator r=RandomNumberGenerator.Create())r.GetBytes(b);return Hex(b);}
 /// <summary>
 /// The signature is checked before the fields are parsed. The payload has six fields: SDX2, the
 /// installation id, trial, paid or revoked, then end, expiry and issued in Unix seconds. Expiry
 /// must lie between issued and end, and non-paid leases may expire at most 604800 seconds after
 /// issue: issued 1000 with expiry 605800 passes, 605801 fails.
 /// </summary>
 static string[] Verify(string envelope,string id){try{string[] p=envelope.Split('.');if(p.Length!=2)return null;byte[] payload=Convert.FromBase64String(p[0]);using(RSACryptoServiceProvider rsa=new RSACryptoServiceProvider()){using(Stream s=Assembly.GetExecutingAssembly().GetManifestResourceStream("DalviDex.Server.PublicKey"))using(StreamReader r=new StreamReader(s))rsa.FromXmlString(r.ReadToEnd());if(!rsa.VerifyData(payload,"SHA256",Convert.FromBase64String(p[1])))return null;}string[] f=Encoding.UTF8.GetString(payload).Split('|');long end,expiry,issued;if(f.Length!=6||f[0]!="SDX2"||f[1]!=id||(f[2]!="trial"&&f[2]!="paid"&&f[2]!="revoked")||!Int64.TryParse(f[3],out end)||!Int64.TryParse(f[4],out expiry)||!Int64.TryParse(f[5],out issued)||expiry>end||(f[2]!="paid"&&expiry>issued+604800)||expiry<issued)return null;return f;}catch{return null;}}
 static long Now(){return (long)(DateTime.UtcNow-new DateTime(1970,1,1)).TotalSeconds;}
/// <summary>
/// Only trial leases yield a value. A lease issued more than five minutes after the local now gives
/// 0. Days round up, so 1.2 days until end gives 2.
/// </summary>
public static int? TrialDays(){var state=Load();if(!state.ContainsKey("lease")||!state.ContainsKey("id"))return null;string[] f=Verify(state["lease"],state["id"]);if(f==null||f[2]!="trial")return null;long now=Now();if(now<Int64.Parse(f[5])-300)return 0;return Math.Max(0,(int)Math.Ceiling((Int64.Parse(f[3])-now)/86400.0));}
 /// <summary>
 /// Returns null only when there is no lease; a bad signature, an expired lease or a revoked one
 /// gives 0. Expiry ends the lease even when end is later, and paid maps to the Int32.MaxValue
 /// sentinel.
 /// </summary>
 public static int? Remaining(){var state=Load();if(!state.ContainsKey("lease")||!state.ContainsKey("id"))return null;string[] f=Verify(state["lease"],state["id"]);if(f==null)return 0;long now=Now();if(now<Int64.Parse(f[5])-300||now>=Int64.Parse(f[4]))return 0;if(f[2]=="paid")return Int32.MaxValue;if(f[2]=="revoked")return 0;return Math.Max(0,(int)Math.Ceiling((Int64.Parse(f[3])-now)/86400.0));}
 /// <summary>
 /// Forces TLS 1.2 and six-second timeouts; network and HTTP errors propagate to the caller.
 /// </summary>
 static Dictionary<string,object> Post(string route,Dictionary<string,object> data,string token){ServicePointManager.SecurityProtocol=SecurityProtocolType.Tls12;var request=(HttpWebRequest)WebRequest.Create(Endpoint+route);request.Method="POST";request.ContentType="application/json";request.Timeout=6000;request.ReadWriteTimeout=6000;if(token!=null)request.Headers["Authorization"]="Bearer "+token;byte[] buffer=Encoding.UTF8.GetBytes(new JavaScriptSerializer().Serialize(data));request.ContentLength=buffer.Length;using(Stream s=request.GetRequestStream())s.Write(buffer,0,buffer.Length);using(WebResponse response=request.GetResponse())using(StreamReader r=new StreamReader(response.GetResponseStream()))return new JavaScriptSerializer().Deserialize<Dictionary<string,object>>(r.ReadToEnd());}
 /// <summary>
 /// The lock covers threads in this process and the mutex covers other processes. An abandoned
 /// mutex is taken over, and a wait that times out after 10 seconds skips the refresh silently.
 /// </summary>
 public static void Refresh(DateTime first){lock(Sync){using(Mutex mutex=new Mutex(false,@"Global\DalviDexOnlineLicense")){
 bool acquired=false;try{try{acquired=mutex.WaitOne(10000);}catch(AbandonedMutexException){acquired=true;}if(!acquired)return;
 // The id and token are saved before any network call, so a failed registration reuses them on the
 // next try.
 var state=Load();if(!state.ContainsKey("id")){state["id"]=Guid.NewGuid().ToString("N");state["token"]=Token();Save(state);}
 var req=new Dictionary<string,object>{{"id",state["id"]},{"version","1.0.46"},{"os",ProductRelease.OsVersion}};string route="/v1/refresh";
 // Without a lease the device registers, sending its hash, token and first-seen time in Unix
 // seconds; after that only /v1/refresh is used.
 if(!state.ContainsKey("lease")){route="/v1/register";req["deviceHash"]=DeviceHash();req["token"]=state["token"];req["firstSeen"]=(long)(first.ToUniversalTime()-new DateTime(1970,1,1)).TotalSeconds;}
 // The new lease is saved only if it verifies for this id; otherwise the exception leaves the old
 // lease in place.
 var response=Post(route,req,state["token"]);string lease=response["lease"] as string;if(Verify(lease,state["id"])==null)throw new InvalidOperationException("Sunucu lisans imzası doğrulanamadı.");state["lease"]=lease;Save(state);}finally{if(acquired)mutex.ReleaseMutex();}}}}
 /// <summary>
 /// Requires an existing lease; the payload itself comes from TelemetrySafe.Build.
 /// </summary>
 public static void SendReport(Dictionary<string,object> report){lock(Sync){var state=Load();if(!state.ContainsKey("lease"))throw new InvalidOperationException("Lisans sunucusuna bağlanmak için uygulamayı internete bağlıyken yeniden açın.");Dictionary<string,object> payload=TelemetrySafe.Build(report);payload["id"]=state["id"];payload["consent"]=true;payload["version"]=TelemetrySafe.ReportVersion(report,"1.0.46");payload["os"]=ProductRelease.OsVersion;Post("/v1/report",payload,state["token"]);}}
 /// <summary>
 /// The first tick fires at once, and each callback then re-arms the timer: one hour after success,
 /// one minute after failure.
 /// </summary>
 public static void RefreshInBackground(DateTime first){lock(Sync){if(refreshTimer!=null)return;refreshTimer=new Timer(delegate{if(Interlocked.Exchange(ref refreshing,1)!=0)return;bool done=false;try{Refresh(first);done=true;}catch{}finally{Interlocked.Exchange(ref refreshing,0);}lock(Sync){if(refreshTimer!=null)refreshTimer.Change(done?3600000:60000,Timeout.Infinite);}},null,0,Timeout.Infinite);}}
 /// <summary>
 /// Refresh runs first so the installation is registered. Only a verified paid lease replaces the
 /// stored one, and any exception returns false.
 /// </summary>
 public static bool Activate(string key,DateTime first){try{Refresh(first);lock(Sync){var state=Load();var response=Post("/v1/activate",new Dictionary<string,object>{{"id",state["id"]},{"key",key}},state["token"]);string lease=response["lease"] as string;string[] f=Verify(lease,state["id"]);if(f==null||f[2]!="paid")return false;state["lease"]=lease;Save(state);return true;}}catch{return false;}}
}
}
