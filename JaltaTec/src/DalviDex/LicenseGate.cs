/*
 * Decides whether the program runs licensed, in a 90-day local trial, or in recovery mode, by
 * combining an offline signed key with the online lease kept by ServerLicense. Local state is a
 * string dictionary serialized to JSON, encrypted with machine-scope DPAPI, and written both to a
 * file under common application data and to a registry value; the registry copy is read only when
 * the file cannot be. RemainingDays and HasPaidAccess both go through LocalRemainingDays, which
 * saves the last-seen time, so each status query also writes state. LicenseForm collects a key and
 * hands it to Activate.
 */
using System;
using System.IO;
using System.Text;
using System.Drawing;
using System.Windows.Forms;
using System.Security.Cryptography;
using Microsoft.Win32;
namespace DalviDex{
internal static class LicenseGate {
    private const string RegistryPath="Software\\DalviDex";
    /// <summary>
    /// Optional callback that RequirePaid invokes when access is refused; while it is null the
    /// refusal shows nothing.
    /// </summary>
    public static Action<Form> RestrictionNotice=null;
    /// <summary>
    /// Creates the folder on every access, so callers can write to the path without checking that
    /// it exists.
    /// </summary>
    private static string FileName {get{string dir=Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData),"DalviDex");Directory.CreateDirectory(dir);return Path.Combine(dir,"license.state");}}
    /// <summary>
    /// Reads the embedded RSA public key in XML form for ValidKey; it is re-read on each
    /// validation.
    /// </summary>
    private static string PublicKey {get{using(Stream s=System.Reflection.Assembly.GetExecutingAssembly().GetManifestResourceStream("DalviDex.License.PublicKey"))using(StreamReader r=new StreamReader(s))return r.ReadToEnd();}}
    /// <summary>
    /// Reverses Save's encoding (base64, machine-scope DPAPI, UTF-8, JSON); any failure yields
    /// null, so Load can move on to the next source.
    /// </summary>
    private static System.Collections.Generic.Dictionary<string,string> Decode(string value){try{return new System.Web.Script.Serialization.JavaScriptSerializer().Deserialize<System.Collections.Generic.Dictionary<string,string>>(Encoding.UTF8.GetString(ProtectedData.Unprotect(Convert.FromBase64String(value),null,DataProtectionScope.LocalMachine)));}catch{return null;}}
    /// <summary>
    /// The file copy wins, and the registry is tried only when the file is absent or does not
    /// decode. When neither decodes, an empty dictionary comes back, which LocalRemainingDays
    /// treats as a first run.
    /// </summary>
    private static System.Collections.Generic.Dictionary<string,string> Load(){System.Collections.Generic.Dictionary<string,string> state=null;try{if(File.Exists(FileName))state=Decode(File.ReadAllText(FileName));}catch{}if(state==null){try{using(RegistryKey key=Registry.LocalMachine.OpenSubKey(RegistryPath))if(key!=null)state=Decode(key.GetValue("State","") as string);}catch{}}return state??new System.Collections.Generic.Dictionary<string,string>();}
    private static void Save(System.Collections.Generic.Dictionary<string,string> s){
        string enc=Convert.ToBase64String(ProtectedData.Protect(Encoding.UTF8.GetBytes(new System.Web.Script.Serialization.JavaScriptSerializer().Serialize(s)),null,DataProtectionScope.LocalMachine));
        // The data is written to a uniquely named temp file and then replaced or moved onto the
        // target, so a failed write leaves the target whole; the finally removes the temp file if
        // the swap never happened.
        string target=FileName,tmp=target+".tmp-"+Guid.NewGuid().ToString("N");
        try{File.WriteAllText(tmp,enc);if(File.Exists(target))File.Replace(tmp,target,null);else File.Move(tmp,target);}finally{if(File.Exists(tmp))File.Delete(tmp);}
        // The registry mirror is best effort and its failures are ignored, while file write
        // failures propagate to the caller.
        try{using(RegistryKey key=Registry.LocalMachine.CreateSubKey(RegistryPath))key.SetValue("State",enc,RegistryValueKind.String);}catch{}
    }
    /// <summary>
    /// A key is base64(payload) '.' base64(signature). The payload needs exactly three '|' fields:
    /// SDX1 or DK2, a non-blank second field, and the literal unlimited, and its SHA-256 RSA
    /// signature must verify. For example, "SDX1|A|unlimited" passes the field checks but
    /// "SDX1|A|30" fails. Any parse or crypto exception counts as invalid.
    /// </summary>
    private static bool ValidKey(string key){ try{string[] p=key.Split('.');if(p.Length!=2)return false;byte[] payload=Convert.FromBase64String(p[0]),sig=Convert.FromBase64String(p[1]);string text=Encoding.UTF8.GetString(payload);string[] f=text.Split('|');if(f.Length!=3||(f[0]!="SDX1"&&f[0]!="DK2")||String.IsNullOrWhiteSpace(f[1])||f[2]!="unlimited")return false;using(RSACryptoServiceProvider rsa=new RSACryptoServiceProvider()){rsa.FromXmlString(PublicKey);return rsa.VerifyData(payload,"SHA256",sig);}}catch{return false;}}
    private static int LocalRemainingDays(){
        var state=Load();DateTime now=DateTime.UtcNow;string key;
        // A stored valid offline key skips the trial and returns Int32.MaxValue, which callers
        // treat as the licensed sentinel.
        if(state.TryGetValue("license",out key)&&ValidKey(key))return Int32.MaxValue;
        string first;
        // First run: both timestamps are set to now in round-trip format, and the full 90 days are
        // returned.
        if(!state.TryGetValue("first",out first)){state["first"]=now.ToString("o");state["last"]=now.ToString("o");Save(state);return 90;}
        DateTime firstTime,lastTime;
        // A missing or unparsable timestamp marks the state as tampered.
        if(!DateTime.TryParse(first,System.Globalization.CultureInfo.InvariantCulture,System.Globalization.DateTimeStyles.RoundtripKind,out firstTime)
            ||!state.ContainsKey("last")||!DateTime.TryParse(state["last"],System.Globalization.CultureInfo.InvariantCulture,System.Globalization.DateTimeStyles.RoundtripKind,out lastTime)){
            state["tampered"]="1";Save(state);return 0;
        }
        // The tampered flag is sticky. A clock more than five minutes behind the last recorded
        // time also sets it: with last at 12:00, a now of 11:54 returns 0, while 11:56 passes.
        if(state.ContainsKey("tampered")||now<lastTime.AddMinutes(-5)){state["tampered"]="1";Save(state);return 0;}
        // Elapsed days are truncated, so after 10.9 days (int) gives 10 and 80 remain; past 90
        // days the result clamps to 0.
        state["last"]=now.ToString("o");Save(state);return Math.Max(0,90-(int)(now-firstTime).TotalDays);
    }
    /// <summary>
    /// Supplies the trial start sent to the server, falling back to now, without saving it, when no
    /// valid value is stored.
    /// </summary>
    private static DateTime FirstSeen(){DateTime first;var state=Load();return state.ContainsKey("first")&&DateTime.TryParse(state["first"],System.Globalization.CultureInfo.InvariantCulture,System.Globalization.DateTimeStyles.RoundtripKind,out first)?first:DateTime.UtcNow;}
    /// <summary>
    /// An offline license wins, then a paid server lease; otherwise an expired or tampered local
    /// trial returns 0 whatever the server says. After that, the result is the smaller of the local
    /// count and the server trial days, then of the local count and Remaining, and finally local
    /// alone. For example, local 40 with server trial 12 gives 12.
    /// </summary>
    public static int RemainingDays(){int local=LocalRemainingDays();if(local==Int32.MaxValue)return local;int? server=ServerLicense.Remaining();if(server==Int32.MaxValue)return Int32.MaxValue;if(local==0)return 0;int? refreshedTrial=ServerLicense.TrialDays();return refreshedTrial.HasValue?Math.Min(local,refreshedTrial.Value):server.HasValue?Math.Min(local,server.Value):local;}
    /// <summary>
    /// Synchronous refresh; network and verification errors are swallowed.
    /// </summary>
    public static void RefreshOnlineNow(){try{ServerLicense.Refresh(FirstSeen());}catch{}}
    /// <summary>
    /// Starts the timer-driven refresh; once the timer exists, further calls do nothing.
    /// </summary>
    public static void RefreshOnline(){ServerLicense.RefreshInBackground(FirstSeen());}
    public static void ShowActivation(Form owner){using(var form=new LicenseForm("Enter your product key. Online keys require an internet connection.","Close")){DialogDesign.Show(form,owner);}}
    public static bool Activate(string key){
        // Keys starting with SDX- go to the server; any other key is checked as an offline signed
        // key and stored only if valid.
        if(key.StartsWith("SDX-",StringComparison.Ordinal))return ServerLicense.Activate(key,FirstSeen());
        if(!ValidKey(key))return false;var state=Load();state["license"]=key;Save(state);return true;
    }
    /// <summary>
    /// Paid access needs a stored lease: a paid lease alone is enough, a trial lease counts only
    /// while both the local and server trials have days left, and with no lease the answer is
    /// false.
    /// </summary>
    public static bool HasPaidAccess(){int local=LocalRemainingDays();if(local==Int32.MaxValue)return true;int? server=ServerLicense.Remaining();return server.HasValue&&((server.Value==Int32.MaxValue)||(local>0&&server.Value>0));}
    /// <summary>
    /// On refusal it starts a background refresh, so a later call may succeed, and then shows the
    /// notice.
    /// </summary>
    public static bool RequirePaid(Form owner){if(HasPaidAccess())return true;RefreshOnline();if(RestrictionNotice!=null)RestrictionNotice(owner);return false;}
    /// <summary>
    /// Only schedules the refresh and returns true without checking anything.
    /// </summary>
    public static bool Ensure(){RefreshOnline();return true;}
    /// <summary>
    /// Maps the sentinel, a positive count and zero to the three status labels.
    /// </summary>
    public static string StatusText(){int days=RemainingDays();return days==Int32.MaxValue?"Licensed":days>0?"Trial · "+days+" days left":"Recovery mode";}
}
/// <summary>
/// Activation dialog. A failed Activate leaves it open with a message; success closes it with OK.
/// </summary>
internal sealed class LicenseForm:Form{
    private TextBox key=new TextBox();private Label info=new Label();
    public LicenseForm(string message,string cancelText){
        Text=UiLanguage.Text("DalviDex Activation");StartPosition=FormStartPosition.CenterScreen;ClientSize=new Size(540,205);
        info.Text=UiLanguage.Text(message);info.Location=new Point(20,20);info.Size=new Size(500,55);key.Location=new Point(20,86);key.Width=500;
        Button activate=new Button{Text=UiLanguage.Text("Activate"),Location=new Point(330,140),Size=new Size(85,30)};
        activate.Click+=delegate{if(LicenseGate.Activate(key.Text.Trim()))DialogResult=DialogResult.OK;else MessageBox.Show(this,UiLanguage.Text("The product key could not be verified. Check the key and your internet connection."));};
        Button cancel=new Button{Text=UiLanguage.Text(cancelText),DialogResult=DialogResult.Cancel,Location=new Point(425,140),Size=new Size(95,30)};
        Controls.AddRange(new Control[]{info,key,activate,cancel});AcceptButton=activate;CancelButton=cancel;FormBorderStyle=FormBorderStyle.FixedDialog;MaximizeBox=false;
// These values replace the earlier layout so the controls sit below the header that
// DialogDesign.Header adds.
ClientSize=new Size(560,355);
info.Location=new Point(28,148);info.Size=new Size(504,70);key.Location=new Point(28,225);key.Width=504;
activate.Location=new Point(362,297);activate.Size=new Size(170,36);cancel.Location=new Point(240,297);cancel.Size=new Size(110,36);
DialogDesign.Header(this,DialogDesign.T("Activate DalviDex","DalviDex’i etkinleştirin"),DialogDesign.T("Manage your product license.","Ürün lisansınızı yönetin."),125);DialogDesign.Apply(this);
    }
}
}
