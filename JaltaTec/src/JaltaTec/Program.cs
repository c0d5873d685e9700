using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Security;
using System.ServiceProcess;
using System.Text;
using System.Text.RegularExpressions;
using System.Web.Script.Serialization;
using DalviDex;

namespace JaltaTec {
    /// <summary>
    /// The schedule agent DalviDex.exe starts for every plan command (list, --remove, --pause, --resume, --run-now,
    /// --create, --create-files, --create-folder, --update); the Windows task of a plan starts it with --run.
    /// </summary>
    internal static class Program {
        static string T(string en,string tr){return DialogDesign.T(en,tr);}
        internal static string Licence{get{return UiLanguage.Text("Your trial or offline license period has ended. Connect to the internet or enter your product key. Restore, verification and recovery remain available.");}}
        static string Q(string value){return WindowsCommandLine.Quote(value??"");}
        static string TaskName(string id){return "DalviDex\\"+id;}
        // DalviDex.exe reads the agent's output and errors as UTF-8.
        static int Main(string[] args){var utf8=new UTF8Encoding(false);return Execute(args,Console.In,new StreamWriter(Console.OpenStandardOutput(),utf8){AutoFlush=true},new StreamWriter(Console.OpenStandardError(),utf8){AutoFlush=true});}
        /// <summary>
        /// Every failure ends with its message on stderr and exit code 1, which ExecuteSchedule shows to the user.
        /// </summary>
        internal static int Execute(string[] args,TextReader input,TextWriter output,TextWriter error){
            try{
                string verb=args.Length>0?args[0]:"",id=args.Length==2?args[1]:null;
                if(verb=="list"&&args.Length==1){foreach(string file in Directory.GetFiles(Store.Root,"*.json")){Plan p=Store.Load(Path.GetFileNameWithoutExtension(file));output.WriteLine(string.Join("\t",p.Id,p.Schedule,p.At,p.RetentionDays,p.Folder,p.Remote));}return 0;}
                // Removing keeps every backup in the plan's folder; only the Windows task and the plan go.
                if(verb=="--remove"&&id!=null){Store.Load(id);Tasks("/Delete /F /TN "+Q(TaskName(id)));File.Delete(Store.FileFor(id));return 0;}
                if((verb=="--pause"||verb=="--resume")&&id!=null){Plan p=Store.Load(id);p.Paused=verb=="--pause";Tasks("/Change /TN "+Q(TaskName(id))+(p.Paused?" /DISABLE":" /ENABLE"));Store.Save(p);return 0;}
                // The window waits at most a minute, so the run goes on in a process of its own and records its progress.
                if(verb=="--run-now"&&id!=null){Store.Load(id);Process.Start(new ProcessStartInfo(Path.Combine(AppDomain.CurrentDomain.BaseDirectory,"JaltaTec.exe"),"--run "+Q(id)){UseShellExecute=false,CreateNoWindow=true,RedirectStandardInput=true,RedirectStandardOutput=true,RedirectStandardError=true}).Dispose();return 0;}
                if(verb=="--run"&&id!=null)return Run(Store.Load(id));
                if(Array.IndexOf(new[]{"--create","--create-files","--create-folder","--update"},verb)>=0){
                    if(!LicenseGate.HasPaidAccess())throw new UnauthorizedAccessException(Licence);
                    var o=Options(args);bool create=verb!="--update";
                    Plan p=create?new Plan{Id=o.ContainsKey("id")?o["id"]:null,Kind=verb=="--create"?"disk":verb=="--create-folder"?"folder":"files",Deduplicate=true}:Store.Load(o.ContainsKey("id")?o["id"]:null);
                    if(create&&File.Exists(Store.FileFor(p.Id)))throw new InvalidOperationException(T("This plan name already exists.","Bu plan adı zaten kullanılıyor."));
                    Apply(p,o,create);
                    // Standard input: the protection credential first (new plans, or --replace-protection true), then
                    // for file plans the JSON array of the selected paths.
                    if(create||o.ContainsKey("replace-protection")&&o["replace-protection"]=="true"){string key=input.ReadLine();if(string.IsNullOrEmpty(key))throw new ArgumentException(T("Choose the backup protection.","Yedek korumasını seçin."));p.ProtectedPassword=Store.Protect(key);p.ProtectionMode=key.StartsWith("SDXLOCK2:",StringComparison.Ordinal)?"encryption-only":key.StartsWith("SDXKEY1:",StringComparison.Ordinal)?"key-file":"password";}
                    if(p.Kind=="files"){string line=input.ReadLine();if(!string.IsNullOrEmpty(line))p.Sources=new JavaScriptSerializer().Deserialize<string[]>(line);if(p.Sources==null||p.Sources.Length==0||p.Sources.Any(s=>!Path.IsPathRooted(s)))throw new ArgumentException(T("Select files or a folder.","Dosya veya klasör seçin."));}
                    if(p.GoogleDriveCopy)p.GoogleDriveOwner=DriveStore.Owner;
                    if(p.Kind=="disk"&&o.ContainsKey("disk"))Disk(p);
                    Store.Save(p);
                    try{Register(p);}catch{if(create)File.Delete(Store.FileFor(p.Id));throw;}
                    return 0;
                }
                throw new ArgumentException("JaltaTec list | --remove|--pause|--resume|--run-now|--run <id> | --create|--create-files|--create-folder|--update --id <id> …");
            }catch(Exception e){error.WriteLine(e.Message);return 1;}
        }
        /// <summary>
        /// Options come as "--name value" pairs; a repeated option keeps its last value (--deduplicate may come twice).
        /// </summary>
        internal static Dictionary<string,string> Options(string[] args){
            var o=new Dictionary<string,string>();
            for(int i=1;i<args.Length;i+=2){if(!args[i].StartsWith("--",StringComparison.Ordinal)||i+1>=args.Length)throw new ArgumentException(T("Invalid option: ","Geçersiz seçenek: ")+args[i]);o[args[i].Substring(2)]=args[i+1];}
            return o;
        }
        static readonly Dictionary<string,string> Rules=new Dictionary<string,string>{
            {"id",".+"},{"folder","path"},{"retention-days",@"^\d{1,5}$"},{"schedule","^(daily|weekly|hourly|once|usb)$"},{"at",@"^([01]\d|2[0-3])\D[0-5]\d$"},{"start-date",@"^\d{4}-\d{2}-\d{2}$"},
            {"day","^(SUN|MON|TUE|WED|THU|FRI|SAT)$"},{"idle-only","^(true|false)$"},{"split-bytes",@"^\d{1,13}$"},{"deduplicate","^(true|false)$"},{"google-drive","^(true|false)$"},{"replace-protection","^(true|false)$"},
            {"disk",@"^\d{1,4}$"},{"expected-id",""},{"mode","^(smart|full)$"},{"compression","^(balanced|high|fast)$"},{"source","path"},{"stop-services",""},{"state","path"},{"source-type","^(smart-user|folder|files)$"}};
        /// <summary>
        /// Checks every option before anything is written and copies it into the plan's field of the same name.
        /// A new plan needs its name, destination, retention, schedule and start, and the source of its kind.
        /// </summary>
        internal static void Apply(Plan p,Dictionary<string,string> o,bool create){
            foreach(var item in o){string rule;if(!Rules.TryGetValue(item.Key,out rule))throw new ArgumentException(T("Invalid option: ","Geçersiz seçenek: ")+"--"+item.Key);
                if(rule=="path"?!Path.IsPathRooted(item.Value):!Regex.IsMatch(item.Value,rule))throw new ArgumentException(T("Invalid value for --","Geçersiz değer: --")+item.Key+": "+item.Value);}
            var need=new List<string>{"id","folder","retention-days","schedule","at","start-date"};if(p.Kind=="disk")need.AddRange(new[]{"disk","expected-id"});if(p.Kind=="folder")need.Add("source");if(p.Kind=="files")need.Add("source-type");
            foreach(string name in need)if(create&&!o.ContainsKey(name))throw new ArgumentException(T("Missing option --","Eksik seçenek --")+name);
            Func<string,string,string> s=(k,v)=>o.ContainsKey(k)?o[k]:v;
            p.Folder=s("folder",p.Folder);p.RetentionDays=int.Parse(s("retention-days",p.RetentionDays.ToString(CultureInfo.InvariantCulture)),CultureInfo.InvariantCulture);p.Schedule=s("schedule",p.Schedule);
            p.At=o.ContainsKey("at")?o["at"].Substring(0,2)+":"+o["at"].Substring(3):p.At;p.StartDate=s("start-date",p.StartDate);p.Day=s("day",p.Day);p.IdleOnly=s("idle-only",p.IdleOnly?"true":"false")=="true";
            p.SplitBytes=long.Parse(s("split-bytes",p.SplitBytes.ToString(CultureInfo.InvariantCulture)),CultureInfo.InvariantCulture);p.Deduplicate=s("deduplicate",p.Deduplicate?"true":"false")=="true";p.GoogleDriveCopy=s("google-drive",p.GoogleDriveCopy?"true":"false")=="true";
            p.Disk=int.Parse(s("disk",p.Disk.ToString(CultureInfo.InvariantCulture)),CultureInfo.InvariantCulture);p.DiskUniqueId=s("expected-id",p.DiskUniqueId);p.Mode=s("mode",p.Mode);p.Compression=s("compression",p.Compression);
            p.Source=s("source",p.Source);p.StopServices=s("stop-services",p.StopServices);p.State=s("state",p.State);p.SourceType=s("source-type",p.SourceType);
            if(p.RetentionDays<1||p.RetentionDays>36500)throw new ArgumentException(T("Invalid value for --","Geçersiz değer: --")+"retention-days: "+p.RetentionDays);
            if(p.SplitBytes!=0&&(p.SplitBytes<1048576||p.SplitBytes>1099511627776))throw new ArgumentException(T("Invalid value for --","Geçersiz değer: --")+"split-bytes: "+p.SplitBytes);
            if(!DateTime.TryParseExact(p.StartDate+" "+p.At,"yyyy-MM-dd HH:mm",CultureInfo.InvariantCulture,DateTimeStyles.None,out _))throw new ArgumentException(T("Invalid value for --","Geçersiz değer: --")+"start-date: "+p.StartDate);
        }
        /// <summary>
        /// A disk plan keeps the name, serial number and size the engine lists for its disk, whose unique id must still
        /// be the one the window chose.
        /// </summary>
        static void Disk(Plan p){
            var disk=((object[])new JavaScriptSerializer().DeserializeObject(CommandRunner.InvokeSafe(null,"list","",null))).Cast<Dictionary<string,object>>().FirstOrDefault(d=>Convert.ToString(d["Number"],CultureInfo.InvariantCulture)==p.Disk.ToString(CultureInfo.InvariantCulture));
            if(disk==null||(disk.ContainsKey("UniqueId")?Convert.ToString(disk["UniqueId"]):"")!=(p.DiskUniqueId??""))throw new InvalidOperationException(T("Select a source disk.","Kaynak disk seçin."));
            p.DiskName=Convert.ToString(disk["FriendlyName"]);p.DiskSerial=Convert.ToString(disk["SerialNumber"]);p.DiskSize=Convert.ToInt64(disk["Size"]);
        }
        /// <summary>
        /// Registers (or replaces) the plan's task: it starts "JaltaTec.exe --run id" as SYSTEM, runs a missed start
        /// after the computer comes on, waits for idle when the plan says so, and is disabled while the plan is paused.
        /// USB plans look for their target every minute.
        /// </summary>
        internal static void Register(Plan p){
            DateTime at=DateTime.ParseExact(p.StartDate+" "+p.At,"yyyy-MM-dd HH:mm",CultureInfo.InvariantCulture);string start=at.ToString("yyyy-MM-ddTHH:mm:ss",CultureInfo.InvariantCulture);
            int weekday=Array.IndexOf(new[]{"SUN","MON","TUE","WED","THU","FRI","SAT"},p.Day);string day=(weekday<0?at.DayOfWeek:(DayOfWeek)weekday).ToString();
            string trigger=p.Schedule=="daily"?"<CalendarTrigger><StartBoundary>"+start+"</StartBoundary><ScheduleByDay><DaysInterval>1</DaysInterval></ScheduleByDay></CalendarTrigger>"
                :p.Schedule=="weekly"?"<CalendarTrigger><StartBoundary>"+start+"</StartBoundary><ScheduleByWeek><WeeksInterval>1</WeeksInterval><DaysOfWeek><"+day+" /></DaysOfWeek></ScheduleByWeek></CalendarTrigger>"
                :"<TimeTrigger><StartBoundary>"+start+"</StartBoundary>"+(p.Schedule=="hourly"?"<Repetition><Interval>PT1H</Interval></Repetition>":p.Schedule=="usb"?"<Repetition><Interval>PT1M</Interval></Repetition>":"")+"</TimeTrigger>";
            string xml="<?xml version=\"1.0\" encoding=\"UTF-16\"?>\r\n<Task version=\"1.2\" xmlns=\"http://schemas.microsoft.com/windows/2004/02/mit/task\"><Triggers>"+trigger+"</Triggers>"
                +"<Principals><Principal id=\"Author\"><UserId>S-1-5-18</UserId><RunLevel>HighestAvailable</RunLevel></Principal></Principals>"
                +"<Settings><MultipleInstancesPolicy>IgnoreNew</MultipleInstancesPolicy><StartWhenAvailable>true</StartWhenAvailable><DisallowStartIfOnBatteries>false</DisallowStartIfOnBatteries><StopIfGoingOnBatteries>false</StopIfGoingOnBatteries>"
                +"<RunOnlyIfIdle>"+(p.IdleOnly?"true":"false")+"</RunOnlyIfIdle><IdleSettings><StopOnIdleEnd>false</StopOnIdleEnd><RestartOnIdle>false</RestartOnIdle></IdleSettings><ExecutionTimeLimit>PT0S</ExecutionTimeLimit><Enabled>"+(p.Paused?"false":"true")+"</Enabled></Settings>"
                +"<Actions Context=\"Author\"><Exec><Command>"+SecurityElement.Escape(Path.Combine(AppDomain.CurrentDomain.BaseDirectory,"JaltaTec.exe"))+"</Command><Arguments>"+SecurityElement.Escape("--run "+Q(p.Id))+"</Arguments></Exec></Actions></Task>";
            string file=Path.Combine(Path.GetTempPath(),"DalviDex-task-"+Guid.NewGuid().ToString("N")+".xml");
            try{File.WriteAllText(file,xml,Encoding.Unicode);Tasks("/Create /F /TN "+Q(TaskName(p.Id))+" /XML "+Q(file));}finally{File.Delete(file);}
        }
        /// <summary>
        /// schtasks.exe from the Windows system folder; a failure carries schtasks' own message.
        /// </summary>
        static void Tasks(string arguments){
            using(var process=Process.Start(new ProcessStartInfo(Path.Combine(Environment.SystemDirectory,"schtasks.exe"),arguments){UseShellExecute=false,CreateNoWindow=true,RedirectStandardOutput=true,RedirectStandardError=true})){
                var error=process.StandardError.ReadToEndAsync();string text=process.StandardOutput.ReadToEnd();process.WaitForExit();
                if(process.ExitCode!=0)throw new InvalidOperationException((error.Result.Trim()+"\n"+text.Trim()).Trim());
            }
        }
        internal static string RunFile(string id){Store.FileFor(id);string folder=Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData),"DalviDex","Runs");Directory.CreateDirectory(folder);return Path.Combine(folder,id+".json");}
        /// <summary>
        /// Written whole to a temp file and swapped in, as Store.Save does, so the window never reads half a record.
        /// </summary>
        static void Write(string id,Dictionary<string,object> run){
            run["LastActivityUtc"]=DateTime.UtcNow.ToString("o");string file=RunFile(id),tmp=file+".tmp-"+Guid.NewGuid().ToString("N");
            try{File.WriteAllText(tmp,new JavaScriptSerializer().Serialize(run),Encoding.UTF8);if(File.Exists(file))File.Replace(tmp,file,null);else File.Move(tmp,file);}finally{if(File.Exists(tmp))File.Delete(tmp);}
        }
        /// <summary>
        /// One run of a plan. The record says running, paused or cancelling with this process id while the run lives,
        /// so a run that dies shows as interrupted in the window; it ends as success, cancelled or failed.
        /// </summary>
        static int Run(Plan p){
            var previous=File.Exists(RunFile(p.Id))?new JavaScriptSerializer().Deserialize<Dictionary<string,object>>(File.ReadAllText(RunFile(p.Id))):new Dictionary<string,object>();
            object last;string lastSuccess=previous.TryGetValue("LastSuccessUtc",out last)?Convert.ToString(last):"";DateTime since;
            // A USB plan is looked at every minute: it runs when its destination is attached and has no backup from the last day.
            if(p.Schedule=="usb"&&(!Directory.Exists(Path.GetPathRoot(p.Folder))||DateTime.TryParse(lastSuccess,CultureInfo.InvariantCulture,DateTimeStyles.RoundtripKind,out since)&&since>DateTime.UtcNow.AddDays(-1)))return 0;
            var run=new Dictionary<string,object>{{"Status","running"},{"ProcessId",Process.GetCurrentProcess().Id},{"ControlFile",""},{"Phase",""},{"CurrentFile",""},{"Progress",0},{"ProcessedBytes",0L},{"TotalBytes",0L},{"StartedUtc",DateTime.UtcNow.ToString("o")},{"FinishedUtc",""},{"LastSuccessUtc",lastSuccess},{"Error",""},{"Archive",""}};
            string control=null;var stopped=new List<ServiceController>();
            try{
                if(!LicenseGate.HasPaidAccess())throw new UnauthorizedAccessException(Licence);
                control=OperationControl.Create(true);run["ControlFile"]=control;Write(p.Id,run);
                string password=Store.Unprotect(p.ProtectedPassword);Directory.CreateDirectory(p.Folder);
                string archive=Path.Combine(p.Folder,p.Id+"-"+DateTime.Now.ToString("yyyyMMdd-HHmmss",CultureInfo.InvariantCulture)+(p.Kind=="disk"?".dk2":".dkf"));
                // SQL Server services the plan names are stopped for a consistent copy and started again in any case.
                foreach(string name in (p.StopServices??"").Split(new[]{','},StringSplitOptions.RemoveEmptyEntries)){var service=new ServiceController(name.Trim());if(service.Status!=ServiceControllerStatus.Running)continue;service.Stop();stopped.Add(service);service.WaitForStatus(ServiceControllerStatus.Stopped,TimeSpan.FromMinutes(2));}
                string[] command=Command(p,password,archive);
                Engine(command[0],command[1],control,line=>{Report(run,line,control);Write(p.Id,run);});
                run["Archive"]=archive;run["Status"]="running";
                // Verified archives get a reliability record; the Drive copy verifies the archive itself before uploading.
                if(p.GoogleDriveCopy){GoogleDriveBackup.Upload(archive,password,p.GoogleDriveOwner,control,(done,total,name,state)=>{run["Phase"]=state;run["CurrentFile"]=name;run["ProcessedBytes"]=done;run["TotalBytes"]=total;Write(p.Id,run);});ReliabilityData.Record(archive,"verified");}
                else if(p.ProtectionMode!="encryption-only"){run["Phase"]="verify";Write(p.Id,run);GoogleDriveBackup.Verify(archive,password,control);ReliabilityData.Record(archive,"verified");}
                // Encryption-only plans keep their previous copies (PublicBackupKey.Choose tells the user so).
                if(p.ProtectionMode!="encryption-only")foreach(string file in Expired(p,archive,DateTime.UtcNow))File.Delete(file);
                run["Status"]="success";run["Progress"]=100;run["LastSuccessUtc"]=DateTime.UtcNow.ToString("o");
            }catch(OperationCanceledException){run["Status"]="cancelled";}
            catch(Exception e){run["Status"]="failed";run["Error"]=e.Message;}
            finally{
                foreach(var service in stopped){try{service.Start();}catch(Exception e){run["Error"]=(run["Error"]+"\n"+service.ServiceName+": "+e.Message).Trim();}}
                OperationControl.Remove(control);run["FinishedUtc"]=DateTime.UtcNow.ToString("o");Write(p.Id,run);
            }
            return (string)run["Status"]=="success"?0:(string)run["Status"]=="cancelled"?130:1;
        }
        /// <summary>
        /// The engine command and standard input for the plan's kind, as DalviDex.exe sends them for the same backup.
        /// </summary>
        internal static string[] Command(Plan p,string password,string archive){
            string split=p.SplitBytes>0?"--split-bytes "+p.SplitBytes.ToString(CultureInfo.InvariantCulture)+" ":"";
            if(p.Kind=="disk")return new[]{split+"--password-stdin create --take-offline --disk "+p.Disk+" --expected-id "+Q(p.DiskUniqueId)+" --out "+Q(archive)+" --mode "+(p.Mode??"smart")+" --compression "+(p.Compression??"balanced"),"DISK "+p.Disk+"\r\n"+password+"\r\n"};
            return new[]{split+"--password-stdin file-backup --out "+Q(archive)+" "+string.Join(" ",(p.Kind=="folder"?new[]{p.Source}:p.Sources??new string[0]).Select(Q)),password+"\r\n"};
        }
        static void Engine(string arguments,string input,string control,Action<string> line){
            var psi=new ProcessStartInfo(Path.Combine(AppDomain.CurrentDomain.BaseDirectory,"DalviDexEngine.exe"),arguments){UseShellExecute=false,CreateNoWindow=true,RedirectStandardInput=true,RedirectStandardOutput=true,RedirectStandardError=true,StandardOutputEncoding=Encoding.UTF8,StandardErrorEncoding=Encoding.UTF8};
            psi.EnvironmentVariables["DALVIDEX_CONTROL_FILE"]=control;
            using(var process=Process.Start(psi)){
                var error=process.StandardError.ReadToEndAsync();process.StandardInput.Write(input);process.StandardInput.Close();
                string text;while((text=process.StandardOutput.ReadLine())!=null)line(text);process.WaitForExit();
                if(process.ExitCode==130)throw new OperationCanceledException();
                string message=string.Join("\n",error.Result.Split('\n').Where(l=>!l.StartsWith("DALVIDEX_PART_PROGRESS=",StringComparison.Ordinal))).Trim();
                if(process.ExitCode!=0)throw new InvalidOperationException(message==""?T("The operation could not be completed.","İşlem tamamlanamadı."):message);
            }
        }
        /// <summary>
        /// Turns one engine output line into the run record: DALVIDEX_STATE gives running or paused, DALVIDEX_PROGRESS
        /// the bytes and percent, DALVIDEX_DETAIL the phase and file, an "NN%" line the percent; a cancel written to
        /// the control file makes it cancelling until the engine stops.
        /// </summary>
        internal static void Report(Dictionary<string,object> run,string line,string control){
            try{
                if(line.StartsWith("DALVIDEX_STATE=",StringComparison.Ordinal))run["Status"]=line.Contains("paused")?"paused":"running";
                else if(line.StartsWith("DALVIDEX_PROGRESS=",StringComparison.Ordinal)){var j=new JavaScriptSerializer().Deserialize<Dictionary<string,object>>(line.Substring(18));long done=Convert.ToInt64(j["done"]),total=Convert.ToInt64(j["total"]);run["ProcessedBytes"]=done;run["TotalBytes"]=total;if(total>0)run["Progress"]=(int)(done*100/total);}
                else if(line.StartsWith("DALVIDEX_DETAIL=",StringComparison.Ordinal)){var j=new JavaScriptSerializer().Deserialize<Dictionary<string,object>>(line.Substring(16));run["Phase"]=Convert.ToString(j["phase"]);run["CurrentFile"]=j.ContainsKey("file")?Convert.ToString(j["file"]):"";}
                else{var m=Regex.Match(line,@"(\d+(?:\.\d+)?)\s*%");if(m.Success)run["Progress"]=(int)double.Parse(m.Groups[1].Value,CultureInfo.InvariantCulture);}
            }catch(ArgumentException){}catch(FormatException){}catch(KeyNotFoundException){}catch(InvalidCastException){}
            if(OperationControl.Read(control)=="cancel")run["Status"]="cancelling";
        }
        /// <summary>
        /// Retention: this plan's own archives (named "id-yyyyMMdd-HHmmss.dk2/.dkf") in its folder, written more than
        /// RetentionDays ago and complete (GoogleDriveBackup.Members accepts them), with all their split parts.
        /// The archive just written is never chosen.
        /// </summary>
        internal static List<string> Expired(Plan p,string current,DateTime nowUtc){
            var files=new List<string>();
            foreach(string file in Directory.GetFiles(p.Folder)){
                if(!Regex.IsMatch(Path.GetFileName(file),"^"+Regex.Escape(p.Id)+@"-\d{8}-\d{6}\.dk[f2]$",RegexOptions.IgnoreCase)||string.Equals(Path.GetFullPath(file),Path.GetFullPath(current??""),StringComparison.OrdinalIgnoreCase)||File.GetLastWriteTimeUtc(file)>=nowUtc.AddDays(-p.RetentionDays))continue;
                try{files.AddRange(GoogleDriveBackup.Members(file));}catch(InvalidDataException){}catch(IOException){}
            }
            return files;
        }
    }
}
