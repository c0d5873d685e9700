/*
 * Handles three jobs on the main form: restarting SQL Server services stopped for a database
 * backup exactly once per backup, a dialog for the Windows Unified Write Filter restart
 * protection, and a PowerShell recovery rehearsal whose progress is relayed to the form. The
 * restart bookkeeping is shared across threads through databaseRestarts under its own lock. In the
 * dialog, the locals state and working are shared by the refresh action, the change runner and the
 * button handlers. refresh must run before Enable is clicked, because validation uses the state it
 * read. The rehearsal runner returns its result and error text for FinishRecoveryRehearsal to
 * report.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Text;
using System.Windows.Forms;

namespace DalviDex {
internal sealed partial class MainForm : Form {
 // Services already restarted, keyed by the array PrepareDatabaseBackup returned (arrays compare by reference), so
 // the two calls that end one backup restart them once; the value tells whether the restart worked.
 readonly Dictionary<string[],bool> databaseRestarts=new Dictionary<string[],bool>();
 /// <summary>
 /// Run calls this twice for one successful backup: from cleanup on the worker thread with a null archive, then from
 /// done on the UI thread with the archive; after a failure only the first call comes. The first call restarts the
 /// stopped services and, since Run swallows errors thrown from cleanup, shows a restart that failed itself.
 /// </summary>
 void CompleteDatabaseBackup(string archive,string[] sources,string[] stopped){
  bool first,restarted;
  // The first caller stores a false placeholder while holding the lock, so a later call finds an
  // entry and skips the restart; the restart itself runs outside the lock.
  lock(databaseRestarts){first=!databaseRestarts.TryGetValue(stopped,out restarted);if(first)databaseRestarts[stopped]=false;}
  if(first){
   // When this throws, restarted keeps the false that TryGetValue gave it on the first call.
   try{RestartServices(stopped);restarted=true;}
   catch(Exception error){string text=error.Message;if(IsHandleCreated)BeginInvoke(new Action(()=>MessageBox.Show(this,T("These SQL Server services could not be restarted. Start them in Windows Services:\n\n","Şu SQL Server hizmetleri yeniden başlatılamadı. Windows Hizmetler'den başlatın:\n\n")+text,"DalviDex",MessageBoxButtons.OK,MessageBoxIcon.Warning)));}
   // The outcome is stored so the later call that carries the archive can decide whether to log.
   lock(databaseRestarts)databaseRestarts[stopped]=restarted;
  }
  // The cleanup call has a null archive and stops here, leaving the entry in place for the done
  // call.
  if(archive==null)return;
  // The call with the archive removes the entry, so the same array is not remembered after the
  // backup ends.
  lock(databaseRestarts)databaseRestarts.Remove(stopped);
  // Nothing is logged when the restart failed or when no services were stopped (an empty array).
  if(restarted&&stopped.Length>0)Add(T("Database files backed up from ","Veritabanı dosyaları yedeklendi: ")+string.Join("; ",sources)+T("; services restarted: ","; yeniden başlatılan hizmetler: ")+string.Join(", ",stopped));
 }
 void RestoreDatabaseServices(string[] stopped){RestartServices(stopped);}

 /// <summary>
 /// While another operation is busy, the dialog does not open.
 /// </summary>
 void ShowRebootProtection(object sender,EventArgs e){
  if(busy)return;
  using(var dialog=new Form{Text=T("Restart protection","Yeniden başlatma koruması"),Icon=Icon,ClientSize=new Size(720,470),Font=new Font("Segoe UI",10F),StartPosition=FormStartPosition.CenterParent,FormBorderStyle=FormBorderStyle.FixedDialog}){
   var status=new Label{Location=new Point(20,16),Size=new Size(680,210)};
   var sizeLabel=new Label{Text=T("Change space for the session (MB):","Oturum için değişiklik alanı (MB):"),Location=new Point(20,236),Size=new Size(330,26)};
   // The session change space runs from 2048 to 65536 MB in 1024 MB steps and is passed to
   // EnableCommands as an int.
   var size=new NumericUpDown{Minimum=2048,Maximum=65536,Value=4096,Increment=1024,Location=new Point(360,234),Size=new Size(140,28)};
   var folderLabel=new Label{Text=T("Persistent data folder on another internal NTFS drive. Backups default to it, so they survive a restart:","Başka bir dahili NTFS sürücüde kalıcı veri klasörü. Yedekler varsayılan olarak buraya yazılır, böylece yeniden başlatmada kaybolmaz:"),Location=new Point(20,272),Size=new Size(680,46)};
   var folder=new TextBox{Location=new Point(20,322),Size=new Size(540,28)};
   var browse=new Button{Text=T("Browse…","Gözat…"),Location=new Point(570,320),Size=new Size(130,32)};
   var install=new Button{Text=T("Install feature","Özelliği kur"),Location=new Point(20,410),Size=new Size(160,40)};
   var enable=new Button{Text=T("Enable","Etkinleştir"),Location=new Point(190,410),Size=new Size(160,40)};
   var disable=new Button{Text=T("Disable","Devre dışı bırak"),Location=new Point(360,410),Size=new Size(160,40)};
   var close=new Button{Text=T("Close","Kapat"),Location=new Point(540,410),Size=new Size(160,40),DialogResult=DialogResult.Cancel};
   dialog.Controls.AddRange(new Control[]{status,sizeLabel,size,folderLabel,folder,browse,install,enable,disable,close});dialog.CancelButton=close;
   // state stays null until refresh reads it, and it is set back to null after a read error;
   // working is true while a change runs on the worker.
   Dictionary<string,object> state=null;bool working=false;
   Action refresh=()=>{
    try{state=ReadUwf();status.Text=RebootProtectionText(state);}
    catch(Exception error){state=null;status.Text=T("The protection state could not be read: ","Koruma durumu okunamadı: ")+error.Message;}
    // Current and Next go through UwfFlag, so a missing or null value counts as off.
    bool installed=state!=null&&Convert.ToBoolean(state["Installed"]),current=installed&&UwfFlag(state,"Current"),next=installed&&UwfFlag(state,"Next");
    // Install is offered only on a supported edition where the feature is not yet installed.
    install.Enabled=!working&&state!=null&&Convert.ToBoolean(state["Supported"])&&!installed;
    // Enable and its inputs need the feature installed and protection not already set for the next
    // session. Disable needs protection on now or next. For example, Current on and Next off
    // allows both Enable and Disable. Every button is locked while working.
    enable.Enabled=browse.Enabled=folder.Enabled=size.Enabled=!working&&installed&&!next;disable.Enabled=!working&&installed&&(current||next);close.Enabled=!working;};
   // The change runs on a worker so the window stays responsive; the dialog cannot close until it ends, then the
   // state is read again and a restart is offered, because UWF changes apply after a restart.
   Action<Action> change=work=>{
    // working is set and refresh runs before the worker starts, so all buttons grey out at once.
    working=true;refresh();dialog.Cursor=Cursors.WaitCursor;var worker=new BackgroundWorker();
    worker.DoWork+=delegate{work();};
    // The completion handler runs on the dialog's thread. It clears working and refreshes before
    // any message, so the shown state is current even after an error.
    worker.RunWorkerCompleted+=delegate(object ws,RunWorkerCompletedEventArgs we){working=false;dialog.Cursor=Cursors.Default;refresh();
     if(we.Error!=null){MessageBox.Show(dialog,we.Error.Message,"DalviDex",MessageBoxButtons.OK,MessageBoxIcon.Warning);return;}
     // A restart is offered only after the work succeeded; a failure returns above.
     if(MessageBox.Show(dialog,T("The change takes effect after Windows restarts. Restart now?","Değişiklik Windows yeniden başlatıldığında geçerli olur. Şimdi yeniden başlatılsın mı?"),"DalviDex",MessageBoxButtons.YesNo,MessageBoxIcon.Question)==DialogResult.Yes)
      try{Process.Start(new ProcessStartInfo("shutdown.exe","/r /t 0"){UseShellExecute=false,CreateNoWindow=true});}catch(Exception error){MessageBox.Show(dialog,error.Message,"DalviDex",MessageBoxButtons.OK,MessageBoxIcon.Warning);}};
    worker.RunWorkerAsync();};
   // Cancelling FormClosing blocks the title-bar close and Escape while a change is running.
   dialog.FormClosing+=delegate(object cs,FormClosingEventArgs ce){if(working)ce.Cancel=true;};
   browse.Click+=delegate{string chosen=ModernFolderPicker.Show(dialog,T("Choose the persistent data folder","Kalıcı veri klasörünü seçin"),folder.Text);if(chosen!=null)folder.Text=chosen;};
   // -NoRestart leaves the restart to the prompt that change shows.
   install.Click+=delegate{change(()=>PowerShell("Enable-WindowsOptionalFeature -Online -FeatureName Client-UnifiedWriteFilter -All -NoRestart | Out-Null"));};
   enable.Click+=delegate{
    string system="",chosen=folder.Text.Trim();string[][] commands;
    // system becomes the system drive root without its trailing backslash, for example "C:". The
    // chosen folder is checked against the state from the last refresh.
    try{system=Path.GetPathRoot(Environment.SystemDirectory).TrimEnd('\\');ValidateUwfPersistentFolder(chosen,system,state);
     // Any exception from validation or from building the commands shows a warning, and nothing
     // runs.
     commands=RebootProtectionPolicy.EnableCommands(system,(int)size.Value,Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData),"DalviDex"),Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),"DalviDex"));}
    catch(Exception error){MessageBox.Show(dialog,error.Message,"DalviDex",MessageBoxButtons.OK,MessageBoxIcon.Warning);return;}
    if(MessageBox.Show(dialog,T("After the next restart, changes on ","Bir sonraki yeniden başlatmadan sonra ")+system+T(" are discarded at every restart, except DalviDex's own data. Keep documents and backups in the persistent folder. Continue?"," üzerindeki değişiklikler DalviDex'in kendi verileri dışında her yeniden başlatmada silinir. Belgeleri ve yedekleri kalıcı klasörde tutun. Devam edilsin mi?"),"DalviDex",MessageBoxButtons.OKCancel,MessageBoxIcon.Warning)!=DialogResult.OK)return;
    // The commands run in order on the worker. The persistent folder becomes the backup directory
    // only if the loop finishes without throwing.
    change(()=>{foreach(string[] command in commands)UwfCommand(command);RememberBackupDirectory(Path.Combine(chosen,"DalviDex"));});};
   disable.Click+=delegate{change(()=>UwfCommand("filter","disable"));};
   // refresh runs before the dialog appears, so the buttons match the current state.
   refresh();DialogDesign.Show(dialog,this);
  }
 }
 /// <summary>
 /// A missing key, a null value or a false value all give false.
 /// </summary>
 static bool UwfFlag(Dictionary<string,object> state,string key){object value;return state.TryGetValue(key,out value)&&value!=null&&Convert.ToBoolean(value);}
 /// <summary>
 /// The state as ReadUwf gives it: edition and support, then the feature, then the filter, its volumes and overlay.
 /// </summary>
 string RebootProtectionText(Dictionary<string,object> state){
  string edition=Convert.ToString(state["Edition"]);var text=new StringBuilder();
  text.AppendLine(T("Windows edition: ","Windows sürümü: ")+(string.IsNullOrEmpty(edition)?T("could not be read","okunamadı"):edition));
  // On an unsupported edition, the text ends after the edition line with the explanation.
  if(!Convert.ToBoolean(state["Supported"]))return text.AppendLine().Append(T("Restart protection (UWF) is not available here. It needs Windows Enterprise, Education or IoT Enterprise; Home and Pro are unsupported.","Yeniden başlatma koruması (UWF) burada kullanılamaz. Windows Enterprise, Education veya IoT Enterprise gerekir; Home ve Pro desteklenmez.")).ToString();
  object feature;if(state.TryGetValue("FeatureState",out feature))text.AppendLine(T("Unified Write Filter feature: ","Birleşik Yazma Filtresi özelliği: ")+feature);
  // Without the feature installed, the protection, volume and overlay lines are left out.
  if(!Convert.ToBoolean(state["Installed"]))return text.Append(T("Install the feature and restart before turning protection on.","Korumayı açmadan önce özelliği kurun ve yeniden başlatın.")).ToString();
  text.AppendLine(T("Protection now: ","Şu anki koruma: ")+(UwfFlag(state,"Current")?T("On","Açık"):T("Off","Kapalı"))+T("   After restart: ","   Yeniden başlatmadan sonra: ")+(UwfFlag(state,"Next")?T("On","Açık"):T("Off","Kapalı")));
  var volumes=new List<string>();object list;
  // Only entries that are dictionaries with Protected true add their DriveLetter; other entries
  // are skipped.
  if(state.TryGetValue("Volumes",out list)&&list is System.Collections.IEnumerable)foreach(object item in (System.Collections.IEnumerable)list){var volume=item as Dictionary<string,object>;if(volume!=null&&UwfFlag(volume,"Protected"))volumes.Add(Convert.ToString(volume["DriveLetter"]));}
  text.AppendLine(T("Protected volumes: ","Korunan birimler: ")+(volumes.Count==0?T("none","yok"):string.Join(", ",volumes)));
  // Each overlay entry adds one line. CurrentSession picks the now or after-restart label, and a
  // Type of "1" reads as on disk, while any other value reads as in memory.
  if(state.TryGetValue("Overlay",out list)&&list is System.Collections.IEnumerable)foreach(object item in (System.Collections.IEnumerable)list){var overlay=item as Dictionary<string,object>;if(overlay!=null)text.AppendLine((UwfFlag(overlay,"CurrentSession")?T("Change space now: ","Şu anki değişiklik alanı: "):T("Change space after restart: ","Yeniden başlatmadan sonraki değişiklik alanı: "))+Convert.ToString(overlay["MaximumSize"])+" MB"+(Convert.ToString(overlay["Type"])=="1"?T(" on disk"," diskte"):T(" in memory"," bellekte")));}
  object used;if(state.TryGetValue("Consumption",out used)&&used!=null)text.AppendLine(T("Change space in use: ","Kullanılan değişiklik alanı: ")+used+" MB");
  return text.ToString();
 }

 /// <summary>
 /// Runs RecoveryRehearsal.ps1 with the archive and work folder; the password goes to the script on standard input.
 /// Lines "PROGRESS <percent> <text>" move the progress bar, every other line goes to the activity log. The script
 /// exits with 0 when Windows started from the restored backup and writes the reason to standard error otherwise.
 /// </summary>
 bool RunRecoveryRehearsal(string script,string archive,string password,string work,out string error){
  // Only the paths go on the command line, each quoted; the password is written to standard input
  // below.
  var info=new ProcessStartInfo("powershell.exe","-NoProfile -NonInteractive -ExecutionPolicy Bypass -File "+Quote(script)+" -Archive "+Quote(archive)+" -WorkFolder "+Quote(work)){UseShellExecute=false,CreateNoWindow=true,RedirectStandardInput=true,RedirectStandardOutput=true,RedirectStandardError=true,StandardOutputEncoding=Encoding.UTF8,StandardErrorEncoding=Encoding.UTF8};
  Process process;
  try{process=Process.Start(info);}catch(Exception startError){error=T("PowerShell could not be started: ","PowerShell başlatılamadı: ")+startError.Message;return false;}
  using(process){
   // Standard error is drained asynchronously before anything else, so a script that fills that
   // pipe cannot stall while standard output is read line by line. Closing standard input ends it
   // after the one password line.
   var errors=process.StandardError.ReadToEndAsync();process.StandardInput.WriteLine(password);process.StandardInput.Close();
   string line,last="";
   while((line=process.StandardOutput.ReadLine())!=null){
    // The split makes at most three parts, so the caption keeps its spaces: "PROGRESS 42 Restoring
    // disk" gives percent 42 and caption "Restoring disk".
    if(line.Trim().Length==0)continue;string[] parts=line.Split(new[]{' '},3);int percent;
    // The percent is clamped to 0–100, so 150 shows as 100. The update is queued with BeginInvoke
    // onto the form's thread.
    if(parts.Length==3&&parts[0]=="PROGRESS"&&int.TryParse(parts[1],out percent)){string caption=parts[2];BeginInvoke(new Action(()=>{progress.Style=ProgressBarStyle.Continuous;SetState(caption,Math.Max(0,Math.Min(100,percent)));}));}
    else{last=line;string logged=line;BeginInvoke(new Action(()=>Add(logged)));}
   }
   // The error text is chosen in order: trimmed standard error, then the last non-progress output
   // line, then a generic message. It is null when the exit code is 0.
   process.WaitForExit();error=process.ExitCode==0?null:(errors.Result.Trim().Length>0?errors.Result.Trim():last.Length>0?last:T("The rehearsal script failed.","Prova betiği başarısız oldu."));
   return process.ExitCode==0;
  }
 }
 void FinishRecoveryRehearsal(bool ok,string error,string work,Exception workerError){
  SetBusy(false);progress.Style=ProgressBarStyle.Continuous;
  // An exception from the worker overrides the script result and its message becomes the error.
  if(workerError!=null){ok=false;error=workerError.Message;}
  // The history entry is saved for both outcomes before any cleanup.
  SaveHistory(T("Recovery rehearsal","Kurtarma provası"),ok);
  if(ok){
   // A passed rehearsal leaves nothing to inspect, so its work folder is removed; a failed one keeps it.
   try{if(Directory.Exists(work))Directory.Delete(work,true);}catch(Exception cleanupError){Add(T("The rehearsal work folder could not be removed: ","Prova çalışma klasörü kaldırılamadı: ")+cleanupError.Message);}
   SetState(T("Recovery rehearsal passed","Kurtarma provası başarılı"),100);
   MessageBox.Show(this,T("Windows started from the restored backup in the test machine. The test machine was deleted.","Windows, test makinesinde geri yüklenen yedekten açıldı. Test makinesi silindi."),T("Recovery rehearsal","Kurtarma provası"),MessageBoxButtons.OK,MessageBoxIcon.Information);
  }else{
   // A failed rehearsal sets the progress to 0.
   SetState(T("Recovery rehearsal did not pass","Kurtarma provası başarısız"),0);
   MessageBox.Show(this,T("The recovery rehearsal did not pass:\n\n","Kurtarma provası başarısız oldu:\n\n")+error+(Directory.Exists(work)?T("\n\nThe work folder was kept for review: ","\n\nÇalışma klasörü inceleme için bırakıldı: ")+work:""),T("Recovery rehearsal","Kurtarma provası"),MessageBoxButtons.OK,MessageBoxIcon.Warning);
  }
 }
}
}
