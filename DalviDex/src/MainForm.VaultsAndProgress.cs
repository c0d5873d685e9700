/*
 * Handles the main form's work around scheduled backups, image export, Windows recovery points,
 * recovery rehearsals, writable encrypted vaults, password retries and progress display. Long jobs
 * run on BackgroundWorker threads or through Run, bracketed by SetBusy, and report back on the UI
 * thread. Progress lines from a child process go through HandleMeasuredProgress, which posts them
 * to ShowMeasuredProgress; SetPhase, RecentSpeed and UpdateHeartbeat share phase timing, speed
 * samples and the last progress time. A completion balloon appears only if MarkOperationStart ran
 * before NotifyCompletion.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.Drawing;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading;
using System.Windows.Forms;
using System.Web.Script.Serialization;
using System.Text.RegularExpressions;
using System.Drawing.Drawing2D;

namespace DalviDex
{
internal sealed partial class MainForm : Form
{
 void RemoveSchedule(object s, EventArgs e){
  // A cancelled or empty prompt returns without asking for confirmation. After OK, the quoted name
  // goes to the agent with an empty input string, so nothing is written to its standard input.
  string name=Prompt(UiLanguage.Text("Remove schedule"),"Enter the schedule name to remove:"); if(string.IsNullOrEmpty(name))return;
  if(MessageBox.Show(this,"The schedule and Windows task will be removed: "+name,UiLanguage.Text("Scheduled backup"),MessageBoxButtons.OKCancel,MessageBoxIcon.Warning)==DialogResult.OK) RunSchedule("--remove "+Quote(name),"");
 }
 /// <summary>
 /// Runs the scheduling agent next to the executable on a worker thread. If the agent is missing, a
 /// message is shown and SetBusy is never set, so there is nothing to undo. Otherwise SetBusy(true)
 /// here is paired with SetBusy(false) in the completion handler.
 /// </summary>
 void RunSchedule(string arguments,string input){
  var agent=Path.Combine(AppDomain.CurrentDomain.BaseDirectory,"JaltaTec.exe");
  if(!File.Exists(agent)){MessageBox.Show(this,UiLanguage.Text("Scheduling component was not found. Run the latest installer."));return;}
  SetBusy(true); var worker=new BackgroundWorker();
  // Input is written only when it is non-empty, and standard input is closed either way so the
  // agent sees end of input. A non-zero exit code becomes an exception carrying the trimmed
  // stderr, or a generic text when stderr is blank. That exception reaches the completion handler
  // as e.Error.
  worker.DoWork+=delegate(object sender,DoWorkEventArgs e){var p=new ProcessStartInfo(agent,arguments){UseShellExecute=false,CreateNoWindow=true,RedirectStandardInput=true,RedirectStandardOutput=true,RedirectStandardError=true,StandardOutputEncoding=Encoding.UTF8,StandardErrorEncoding=Encoding.UTF8,WorkingDirectory=AppDomain.CurrentDomain.BaseDirectory};using(var q=Process.Start(p)){if(input!="")q.StandardInput.Write(input+"\n");q.StandardInput.Close();string stdout=q.StandardOutput.ReadToEnd(),stderr=q.StandardError.ReadToEnd();q.WaitForExit();if(q.ExitCode!=0)throw new Exception(string.IsNullOrWhiteSpace(stderr)?"Schedule update failed.":stderr.Trim());e.Result=(stdout==null?"":stdout.Trim());}};
  // Runs on the UI thread. The success text depends on whether the arguments begin with "--remove
  // ", and the agent's trimmed stdout is appended to it.
  worker.RunWorkerCompleted+=delegate(object sender,RunWorkerCompletedEventArgs e){SetBusy(false);if(e.Error!=null)MessageBox.Show(this,e.Error.Message,UiLanguage.Text("Scheduled backup"),MessageBoxButtons.OK,MessageBoxIcon.Error);else MessageBox.Show(this,(arguments.StartsWith("--remove ")?"Schedule removed. ":"Schedule created. ")+e.Result,UiLanguage.Text("Scheduled backup"),MessageBoxButtons.OK,MessageBoxIcon.Information);};
  worker.RunWorkerAsync();
 }
 void ExportImage(object sender,EventArgs e){string s=SelectArchive();if(s!=null)ExportImagePath(s);} 
 /// <summary>
 /// The default file name is the archive's base name with .img. The password goes to the tool
 /// through standard input with CRLF, not on the command line. On success, the resulting image path
 /// is handed to ShowImageSetup.
 /// </summary>
 void ExportImagePath(string source){using(var save=new SaveFileDialog{Filter=T("Unencrypted disk image|*.img","Şifresiz disk imajı|*.img"),DefaultExt="img",AddExtension=true,InitialDirectory=BackupDirectory(),FileName=Path.GetFileNameWithoutExtension(source)+".img",RestoreDirectory=true}){if(save.ShowDialog(this)!=DialogResult.OK)return;var pass=AskPassword(false);if(pass==null)return;Run("--password-stdin export "+Quote(source)+" --out "+Quote(save.FileName),pass+"\r\n",delegate(string image){ShowImageSetup(this,image);},null);}}

 /// <summary>
 /// Lists Windows-System-*.dk2 archives from the backup directory, newest by last write time first.
 /// Returns the chosen full path, or null on cancel or when nothing is selected. If the directory
 /// is missing, the list is empty.
 /// </summary>
 string ChooseWindowsBackup(){
  using(var form=new Form{Text="Windows recovery points",StartPosition=FormStartPosition.CenterParent,Size=new Size(760,430),MinimizeBox=false,MaximizeBox=false}){
   var list=new ListView{Dock=DockStyle.Fill,View=View.Details,FullRowSelect=true,MultiSelect=false};
   list.Columns.Add("Backup date",180);list.Columns.Add("Archive",360);list.Columns.Add(UiLanguage.Text("Size"),130);
   string dir=BackupDirectory();
   if(Directory.Exists(dir)) foreach(string f in Directory.GetFiles(dir,"Windows-System-*.dk2").OrderByDescending(File.GetLastWriteTime)){
    var info=new FileInfo(f);
    // Size comes from ArchiveBytes shown in GiB with two decimals, so 3221225472 bytes shows as
    // "3.00 GiB".
    var item=new ListViewItem(new[]{info.LastWriteTime.ToString("yyyy-MM-dd HH:mm"),info.Name,(ArchiveBytes(f)/1024d/1024d/1024d).ToString("0.00")+" GiB"});
    // The Tag keeps the full path, because the Archive column holds only the file name.
    item.Tag=f; list.Items.Add(item);
   }
   var choose=new Button{Text="Use selected backup",Location=new Point(560,10),Size=new Size(165,32),DialogResult=DialogResult.OK};
   var buttons=new Panel{Dock=DockStyle.Bottom,Height=52}; buttons.Controls.Add(choose);
   form.Controls.Add(list);form.Controls.Add(buttons);form.AcceptButton=choose;
   // Preselecting the first row means pressing Enter picks the newest recovery point.
   if(list.Items.Count>0) list.Items[0].Selected=true;
   return form.ShowDialog(this)==DialogResult.OK && list.SelectedItems.Count>0?(string)list.SelectedItems[0].Tag:null;
  }
 }
 void ShowWindowsBackups(object sender,EventArgs e){string s=ChooseWindowsBackup();if(s!=null)MessageBox.Show(this,"Selected recovery point:\n"+s,"Windows backups",MessageBoxButtons.OK,MessageBoxIcon.Information);}
 /// <summary>
 /// Does nothing when no recovery point is chosen. The builder dialog receives the archive path and
 /// is disposed after it closes.
 /// </summary>
 void PrepareRecoveryUsb(object sender,EventArgs e){string source=ChooseWindowsBackup();if(source==null)return;using(var dialog=new RecoveryMediaBuilder(source))dialog.ShowDialog(this);}

 string SelectArchive(){using(var dlg=new OpenFileDialog{Filter="DalviDex archive|*.dk2"})return dlg.ShowDialog(this)==DialogResult.OK?dlg.FileName:null;}
 /// <summary>
 /// Returns null when the dialog is not confirmed with OK.
 /// </summary>
 string Prompt(string title,string text){using(var dialog=new TextPrompt(title,text,false))return DialogDesign.Show(dialog,this)==DialogResult.OK?dialog.Value:null;}

 /// <summary>
 /// Stores a UTC start time, which NotifyCompletion uses to measure how long the operation took.
 /// </summary>
 void MarkOperationStart(){noticeStarted=DateTime.UtcNow;}
 void NotifyCompletion(bool succeeded,bool cancelled){
  try{
   // DateTime.MinValue means no operation is being tracked. The field is reset right after
   // reading, so each start produces at most one notification.
   if(noticeStarted==DateTime.MinValue)return;
   double seconds=(DateTime.UtcNow-noticeStarted).TotalSeconds; noticeStarted=DateTime.MinValue;
   // Balloons are skipped for cancelled runs, for runs under 30 seconds, and when the form is
   // active and not minimized.
   if(cancelled||seconds<30d)return;
   if(WindowState!=FormWindowState.Minimized&&Form.ActiveForm==this)return;
   var icon=new NotifyIcon{Icon=Icon??SystemIcons.Application,Visible=true,Text="DalviDex"};
   string title=succeeded?T("DalviDex · Completed","DalviDex · Tamamlandı"):T("DalviDex · Failed","DalviDex · Başarısız");
   string text=succeeded?T("The operation finished in ","İşlem tamamlandı. Süre: ")+Duration(seconds)+T(". Open DalviDex to see the result.",". Sonucu görmek için DalviDex'i açın."):T("The operation did not complete. Open DalviDex for details.","İşlem tamamlanamadı. Ayrıntılar için DalviDex'i açın.");
   EventHandler show=delegate{if(WindowState==FormWindowState.Minimized)WindowState=FormWindowState.Normal;Activate();};
   icon.BalloonTipClicked+=show;icon.Click+=show;
   // Clicking the balloon or the tray icon restores the form and activates it.
   icon.ShowBalloonTip(10000,title,text,succeeded?ToolTipIcon.Info:ToolTipIcon.Error);
   var timer=new System.Windows.Forms.Timer{Interval=30000};
   // Removes and disposes the tray icon 30 seconds later, after the 10-second balloon. Any
   // exception in this method is swallowed so a notification problem cannot disturb completion
   // handling.
   timer.Tick+=delegate{timer.Stop();timer.Dispose();icon.Visible=false;icon.Dispose();};
   timer.Start();
  }catch{}
 }
 /// <summary>
 /// Values are truncated, not rounded, so 3725 s gives "1 h 2 min", 125 s gives "2 min 5 s" and
 /// 45.7 s gives "45 s".
 /// </summary>
 string Duration(double seconds){
  var span=TimeSpan.FromSeconds(seconds);
  if(span.TotalHours>=1d)return (int)span.TotalHours+T(" h "," sa ")+span.Minutes+T(" min"," dk");
  if(span.TotalMinutes>=1d)return (int)span.TotalMinutes+T(" min "," dk ")+span.Seconds+T(" s"," sn");
  return (int)span.TotalSeconds+T(" s"," sn");
 }

 void RecoveryRehearsal(object sender,EventArgs e){
  // Ignored while another operation is busy. Otherwise the user confirms, then chooses the archive
  // and password before any work starts.
  if(busy)return;
  if(MessageBox.Show(this,T("DalviDex will restore a Windows system backup inside a temporary Hyper-V virtual machine and check that Windows starts from it. Nothing on this computer is changed; the test machine is deleted afterwards.\n\nRequirements: Windows Pro or higher with Hyper-V turned on, Windows ADK with the WinPE add-on, about 4 GB free memory, and free space roughly the size of the backup. It usually takes 10–40 minutes.\n\nContinue?","DalviDex, bir Windows sistem yedeğini geçici bir Hyper-V sanal makinesinde geri yükler ve Windows'un bu yedekten açıldığını kontrol eder. Bu bilgisayarda hiçbir şey değişmez; test makinesi sonunda silinir.\n\nGereksinimler: Hyper-V'nin açık olduğu Windows Pro veya üstü, Windows ADK ve WinPE eklentisi, yaklaşık 4 GB boş bellek ve yedeğin boyutu kadar boş disk alanı. Genellikle 10–40 dakika sürer.\n\nDevam edilsin mi?"),T("Recovery rehearsal","Kurtarma provası"),MessageBoxButtons.OKCancel,MessageBoxIcon.Information)!=DialogResult.OK)return;
  string archive,pass;
  using(var open=new OpenFileDialog{Title=T("Choose a Windows system backup","Windows sistem yedeğini seçin"),Filter=T("Windows system backup","Windows sistem yedeği")+"|*.dk2",InitialDirectory=BackupDirectory()}){if(open.ShowDialog(this)!=DialogResult.OK)return;archive=open.FileName;}
  using(var key=new KeyPasswordDialog(false)){if(key.ShowDialog(this)!=DialogResult.OK)return;pass=key.Password;}
  string script=Path.Combine(AppDomain.CurrentDomain.BaseDirectory,"RecoveryRehearsal.ps1");
  if(!File.Exists(script)){MessageBox.Show(this,T("RecoveryRehearsal.ps1 is missing. Reinstall DalviDex.","RecoveryRehearsal.ps1 bulunamadı. DalviDex'i yeniden kurun."),"DalviDex",MessageBoxButtons.OK,MessageBoxIcon.Error);return;}
  // The working folder sits next to the chosen archive, on the same drive.
  string work=Path.Combine(Path.GetDirectoryName(archive),"DalviDex-Kurtarma-Provasi");
  // The progress bar uses marquee style because this step reports no measured progress.
  SetBusy(true); progress.Style=ProgressBarStyle.Marquee;
  SetState(T("Recovery rehearsal is starting…","Kurtarma provası başlıyor…"),0);
  Add(T("Recovery rehearsal: ","Kurtarma provası: ")+archive);
  string error=null; bool ok=false;
  var worker=new BackgroundWorker();
  // ok and error are captured locals. DoWork sets them and RunWorkerCompleted reads them after the
  // worker ends, and we.Error carries any exception thrown by RunRecoveryRehearsal.
  worker.DoWork+=delegate{ok=RunRecoveryRehearsal(script,archive,pass,work,out error);};
  worker.RunWorkerCompleted+=delegate(object ws,RunWorkerCompletedEventArgs we){FinishRecoveryRehearsal(ok,error,work,we.Error);};
  worker.RunWorkerAsync();
 }

 void BackupFilesAsWritableVault(string[] sources){
  // The default name is the source-derived name plus a local yyyyMMdd-HHmm stamp, for example
  // "Photos-20240101-0930.dkv".
  using(var save=BackupSaveDialog(T("DalviDex writable encrypted vault|*.dkv","DalviDex yazılabilir şifreli kasa|*.dkv"),"dkv",BackupSourceName(sources)+"-"+DateTime.Now.ToString("yyyyMMdd-HHmm")+".dkv")){
   save.Title=T("Source: ","Kaynak: ")+string.Join("; ",sources);
   if(save.ShowDialog(this)!=DialogResult.OK)return;
   string target=save.FileName;
   // An existing file is refused even if the save dialog allowed it to be chosen.
   if(File.Exists(target)){MessageBox.Show(this,T("Choose a new name. Existing vaults are not overwritten.","Yeni bir ad seçin. Mevcut kasanın üzerine yazılmaz."),"DalviDex");return;}
   var pass=AskPassword(true); if(pass==null)return;
   // A null result from PrepareDatabaseBackup aborts. Otherwise the same value is passed to
   // RestoreDatabaseServices through Run's cleanup delegate.
   var stopped=PrepareDatabaseBackup(sources); if(stopped==null)return;
   RememberBackupDirectory(target);
   // Capacity is formatted with the invariant culture so the argument does not depend on locale.
   // The password goes to the tool through stdin.
   Run("--password-stdin vault-backup --capacity "+manualVaultCapacity.ToString(CultureInfo.InvariantCulture)+" --out "+Quote(target)+" "+string.Join(" ",sources.Select(Quote)),pass+"\r\n",
    delegate(string result){MessageBox.Show(this,T("Writable encrypted backup created. Double-click the .dkv file or use Open encrypted vault to add, edit and remove files. Lock the vault before copying its container.","Yazılabilir şifreli yedek oluşturuldu. .dkv dosyasına çift tıklayarak veya Şifreli kasayı aç seçeneğiyle dosya ekleyebilir, düzenleyebilir ve silebilirsiniz. Kasa dosyasını kopyalamadan önce kasayı kilitleyin."),"DalviDex",MessageBoxButtons.OK,MessageBoxIcon.Information);},
    delegate{RestoreDatabaseServices(stopped);});
  }
 }
 /// <summary>
 /// Throws for a null or empty array. Examples: "C:\Data\Photos\" gives "Photos",
 /// "C:\a\report.docx" gives "report", and the root "D:\" trims to "D:" with no file name, so it
 /// becomes "Disk-D". Characters invalid in file names become '-'. With three sources, "Photos"
 /// becomes "Photos-3-files".
 /// </summary>
 string BackupSourceName(string[] sources){
  if(sources==null||sources.Length==0)throw new ArgumentException("Backup source missing");
  string full=Path.GetFullPath(sources[0]).TrimEnd(Path.DirectorySeparatorChar,Path.AltDirectorySeparatorChar);
  string name=Directory.Exists(sources[0])?Path.GetFileName(full):Path.GetFileNameWithoutExtension(full);
  if(string.IsNullOrWhiteSpace(name))name="Disk-"+Path.GetPathRoot(full).TrimEnd('\\',':');
  foreach(char c in Path.GetInvalidFileNameChars())name=name.Replace(c,'-');
  if(sources.Length>1)name=name+"-"+sources.Length+T("-files","-dosya");
  return name;
 }

 void WritableVaultCard(){ActionCard(T("Writable encrypted vault","Yazılabilir şifreli kasa"),T("Store and edit files in a .dkv drive. Contents and names are encrypted as written. Close the vault before copying its container for backup.","Dosyalarınızı .dkv kasasında saklayın ve düzenleyin. İçerik ve adlar yazılırken şifrelenir. Kasa dosyasını yedeklemeden önce kasayı kilitleyin."),T("Create encrypted vault","Şifreli kasa oluştur"),CreateWritableVault,T("Open encrypted vault","Şifreli kasayı aç"),OpenWritableVault,false);}
 void CreateWritableVault(object sender,EventArgs e){
  long capacity;
  // Asks for the vault's maximum size before the file location is chosen.
  using(var form=new Form{Text=T("Vault capacity","Kasa kapasitesi"),Icon=Icon,StartPosition=FormStartPosition.CenterParent,ClientSize=new Size(500,235),FormBorderStyle=FormBorderStyle.FixedDialog,MaximizeBox=false,MinimizeBox=false}){
   var note=new Label{Text=T("Maximum space for your files. The container grows as you add files; this space is not reserved in advance.","Dosyalarınızın kullanabileceği en fazla alan. Kasa dosya ekledikçe büyür; bu alan önceden ayrılmaz."),Location=new Point(20,20),Size=new Size(455,66)};
   var amount=new NumericUpDown{Minimum=1,Maximum=65536,Value=20,Location=new Point(20,101),Size=new Size(215,30)};
   var unit=new ComboBox{DropDownStyle=ComboBoxStyle.DropDownList,Location=new Point(250,101),Width=90};
   unit.Items.AddRange(new object[]{"MB","GB"}); unit.SelectedIndex=1;
   var ok=new Button{Text=T("Continue","Devam"),Location=new Point(280,171),Size=new Size(94,34),DialogResult=DialogResult.OK};
   var cancel=new Button{Text=T("Cancel","İptal"),Location=new Point(385,171),Size=new Size(94,34),DialogResult=DialogResult.Cancel};
   form.Controls.AddRange(new Control[]{note,amount,unit,ok,cancel}); form.AcceptButton=ok; form.CancelButton=cancel;
   if(DialogDesign.Show(form,this)!=DialogResult.OK)return;
   // Units are binary, so the default 20 GB is 21474836480 bytes. The largest input, 65536 GB,
   // still fits in a long.
   capacity=checked((long)amount.Value*(unit.SelectedIndex==0?1048576L:1073741824L));
  }
  using(var save=BackupSaveDialog(T("DalviDex encrypted vault|*.dkv","DalviDex şifreli kasa|*.dkv"),"dkv","Vault-"+DateTime.Now.ToString("yyyyMMdd-HHmm")+".dkv")){
   save.Title=T("Save the new encrypted vault","Yeni şifreli kasayı kaydet");
   if(save.ShowDialog(this)!=DialogResult.OK)return;
   // Existing files are refused, so a new container is never written over an old one.
   if(File.Exists(save.FileName)){MessageBox.Show(this,T("Choose a new file name. Existing containers are never overwritten.","Yeni bir dosya adı seçin. Mevcut kasanın üzerine yazılmaz."),"DalviDex",MessageBoxButtons.OK,MessageBoxIcon.Information);return;}
   RememberBackupDirectory(save.FileName);
   MountImagePath(save.FileName,true,true,capacity);
  }
 }
 /// <summary>
 /// The capacity passed here, 21474836480, is the same byte value as the create dialog's default of
 /// 20 GB.
 /// </summary>
 void OpenWritableVault(object sender,EventArgs e){using(var open=new OpenFileDialog{Title=T("Open encrypted vault","Şifreli kasayı aç"),Filter=T("DalviDex encrypted vault|*.dkv","DalviDex şifreli kasa|*.dkv"),InitialDirectory=BackupDirectory(),RestoreDirectory=true}){if(open.ShowDialog(this)==DialogResult.OK)MountImagePath(open.FileName,true,false,21474836480L);}}

 bool AuthRetry(string args,string input,Action<string> done,Action cleanup,Exception error){
  // Returns false, leaving the caller to handle the error, unless the message marks an
  // authentication failure.
  if(!error.Message.Contains("DALVIDEX_AUTH_FAILED")&&!error.Message.Contains("Incorrect password or a damaged/modified image"))return false;
  // The verb must stand alone as a token, so "export" matches but "vault-backup" does not. Only
  // the listed commands are offered a retry.
  if(!Regex.IsMatch(args,@"(?:^|\s)(file-list|file-restore|file-extract|file-verify|verify|inspect|export)(?:\s|$)"))return false;
  using(var form=new Form{Text="DalviDex",Size=new Size(530,220),StartPosition=FormStartPosition.CenterParent,FormBorderStyle=FormBorderStyle.FixedDialog,MaximizeBox=false,MinimizeBox=false,Icon=Icon}){
   form.Controls.Add(new Label{Text=T("The password is incorrect or the backup may be damaged. You can enter the password again.","Parola hatalı veya yedek dosyası bozulmuş olabilir. Parolayı yeniden girebilirsiniz."),Location=new Point(22,22),Size=new Size(475,75)});
   var retry=new Button{Text=T("Enter password again","Parolayı yeniden gir"),DialogResult=DialogResult.Retry,Location=new Point(22,115),Size=new Size(230,36)};
   var cancel=new Button{Text=T("Cancel","Vazgeç"),DialogResult=DialogResult.Cancel,Location=new Point(275,115),Size=new Size(200,36)};
   form.Controls.AddRange(new Control[]{retry,cancel}); form.AcceptButton=retry; form.CancelButton=cancel;
   // On Retry, the same arguments run again with the new password and the original done and
   // cleanup delegates. The method returns true even when the user cancels, so the caller treats
   // the error as handled.
   if(DialogDesign.Show(form,this)==DialogResult.Retry){var pass=AskPassword(false);if(pass!=null)Run(args,pass+"\r\n",done,cleanup);}
  }
  return true;
 }

 void BuildPhaseMetrics(Panel footer){
  phaseMetrics=new Label{Dock=DockStyle.Top,Height=24,AutoEllipsis=true,ForeColor=muted};
  // BringToFront changes the label's z-order, which decides where it docks among the footer's
  // other controls.
  footer.Controls.Add(phaseMetrics); phaseMetrics.BringToFront();
 }
 /// <summary>
 /// Keeps a sliding window of (time, bytes done) samples, dropping those older than 15 seconds but
 /// always keeping at least two. Once the window spans 3 seconds or more, the speed is the bytes
 /// gained since the oldest sample divided by that span, floored at 0. For example, 100 MB to 300
 /// MB over 10 s gives 20 MB/s.
 /// </summary>
 double RecentSpeed(long done,double stageSeconds){
  var now=DateTime.UtcNow; speedSamples.Enqueue(new KeyValuePair<DateTime,long>(now,done));
  while(speedSamples.Count>2&&(now-speedSamples.Peek().Key).TotalSeconds>15d)speedSamples.Dequeue();
  // Before 3 seconds of samples exist, speed falls back to the average since the phase began, with
  // the stage time held to at least 0.1 s.
  var first=speedSamples.Peek(); double span=(now-first.Key).TotalSeconds;
  return span>=3d?Math.Max(0d,(done-first.Value)/span):done/Math.Max(0.1,stageSeconds);
 }
 void UpdateHeartbeat(){
  // Runs only while busy and while both the manual control and the metrics label exist.
  if(!busy||manualControl==null||phaseMetrics==null)return;
  int quiet=Math.Max(0,(int)(DateTime.UtcNow-lastProgressTime).TotalSeconds);
  // After 10 quiet seconds, the seconds since the last progress are appended to the last measured
  // caption, so the user can tell work is still running.
  if(quiet>=10)phaseMetrics.Text=measuredCaption+T(" · Last progress: "," · Son ilerleme: ")+quiet+T(" seconds ago"," saniye önce");
 }
 /// <summary>
 /// Thresholds are binary powers of 1024: 1536 gives "1.5 KB" and 5368709120 gives "5.00 GiB". The
 /// number format follows the current culture.
 /// </summary>
 string HumanBytes(long bytes){return bytes>=1073741824L?(bytes/1073741824d).ToString("F2")+" GiB":bytes>=1048576L?(bytes/1048576d).ToString("F1")+" MB":bytes>=1024L?(bytes/1024d).ToString("F1")+" KB":bytes+" B";}
 void SetPhase(string phase){
  // Repeating the current phase only refreshes the heartbeat timestamp.
  if(phase==currentPhase){lastProgressTime=DateTime.UtcNow;return;}
  // A new phase resets its start time, baseline and speed samples, so speeds from the previous
  // phase do not carry over.
  currentPhase=phase; phaseStarted=DateTime.UtcNow; phaseBaseDone=0; speedSamples.Clear();
  // The bar stays in marquee style and the caption says progress is being calculated until
  // measured values arrive.
  lastProgressTime=DateTime.UtcNow; progress.Style=ProgressBarStyle.Marquee;
  measuredCaption=T("Calculating progress and remaining time…","İlerleme ve kalan süre hesaplanıyor…");
  if(phaseMetrics!=null)phaseMetrics.Text=measuredCaption;
 }
 bool HandleMeasuredProgress(string line){
  // Returns false for any other line so the caller handles it as ordinary output.
  if(!line.StartsWith("DALVIDEX_PROGRESS="))return false;
  try{
   // 18 is the length of "DALVIDEX_PROGRESS=", so only the JSON after the prefix is parsed. A
   // malformed line is swallowed, but the method still returns true, so a prefixed line is never
   // treated as ordinary output.
   var values=new JavaScriptSerializer().Deserialize<Dictionary<string,object>>(line.Substring(18));
   // Convert.ToInt64 accepts whichever numeric type the serializer produced. A missing key throws,
   // and that exception is swallowed.
   long done=Convert.ToInt64(values["done"]),total=Convert.ToInt64(values["total"]);
   // BeginInvoke posts the update to the UI thread without blocking the thread that read the line.
   BeginInvoke(new Action(delegate{ShowMeasuredProgress(done,total);}));
  }catch{}
  return true;
 }

 /// <summary>
 /// The first filter entry covers all three extensions. The caller owns the returned dialog and
 /// must dispose it.
 /// </summary>
 OpenFileDialog MountFilePicker(){return new OpenFileDialog{Title=T("Open backup as a drive","Yedeği sürücü olarak aç"),Filter=T("DalviDex images and writable vaults|*.dk2;*.dp;*.dkv|Writable encrypted vault|*.dkv|Disk image|*.dk2;*.dp","DalviDex imajları ve yazılabilir kasalar|*.dk2;*.dp;*.dkv|Yazılabilir şifreli kasa|*.dkv|Disk imajı|*.dk2;*.dp"),InitialDirectory=BackupDirectory(),RestoreDirectory=true};}
 void MountImage(object sender,EventArgs e){using(var open=MountFilePicker()){if(open.ShowDialog(this)==DialogResult.OK)MountImagePath(open.FileName,false,false,21474836480L);}}
}
}
