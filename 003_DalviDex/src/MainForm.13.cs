using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.IO;
using System.Drawing;
using System.Linq;
using System.Diagnostics;
using System.Text;
using System.Windows.Forms;
using System.Web.Script.Serialization;

namespace DalviDex {
sealed partial class MainForm : Form {
    void RunOperation(string arguments, string input, Action<string> done, Action cleanup) {
        var background = new BackgroundWorker();
        background.DoWork += (sender, e) => {
            var p = new Process();
            p.StartInfo = new ProcessStartInfo(backend, arguments) { UseShellExecute=false, RedirectStandardInput=true, RedirectStandardOutput=true, RedirectStandardError=true, CreateNoWindow=true, StandardOutputEncoding=Encoding.UTF8, StandardErrorEncoding=Encoding.UTF8 };
            if(manualControl!=null) p.StartInfo.EnvironmentVariables["DALVIDEX_CONTROL_FILE"]=manualControl;
            // Drain stderr while parsing progress.
            StringBuilder engineErrors=new StringBuilder();
            // Stderr is read asynchronously on its own thread while stdout is read below; reading
            // both streams synchronously could deadlock once either pipe buffer fills.
            p.ErrorDataReceived += delegate(object source, DataReceivedEventArgs message) {
                if(message.Data==null) return;
                // Progress lines on stderr are consumed here and never reach the error text shown
                // on failure.
                if(HandlePartProgress(message.Data, null, null, null)) return;
                // Captured stderr stops growing at about 16000 characters, so a chatty engine
                // cannot exhaust memory; later lines are dropped, not rotated.
                lock(engineErrors) { if(engineErrors.Length<16000) engineErrors.AppendLine(message.Data); }
            };
            p.Start(); p.BeginErrorReadLine();
            // Closing stdin after writing the password signals end of input; if it stays open, the
            // engine may wait for more input.
            if(input!=null){p.StandardInput.Write(input);p.StandardInput.Close();}
            StringBuilder operationLog=new StringBuilder();
            string line;
            while((line=p.StandardOutput.ReadLine())!=null){
                // Lines claimed by HandleOperationLine go neither into the log nor into the
                // on-screen list.
                if(HandleOperationLine(line)) continue;
                // With a control file set, the log is cut back to its last 16000 characters
                // whenever it passes 32000, so the text passed to the completion callback may be
                // truncated.
                if(manualControl!=null && operationLog.Length>32000) operationLog.Remove(0,operationLog.Length-16000);
                operationLog.AppendLine(line);
                // The list command's output is not echoed line by line; it is only collected and
                // passed whole to the callback.
                if(arguments!="list")this.Add(line);ParseProgress(line);
            }
            // WaitForExit runs after stdout reaches end of stream so that ExitCode is valid and
            // the stderr handler has finished before the error text is read.
            p.WaitForExit();
            string errors; lock(engineErrors) errors=engineErrors.ToString();
            // Exit code 130 counts as a cancellation only when stderr also carries the
            // DALVIDEX_CANCELLED marker; any other 130 falls through and is reported as a failure.
            if(p.ExitCode==130 && errors.Contains("DALVIDEX_CANCELLED")) { e.Cancel=true; return; }
            // A nonzero exit becomes an exception, which the worker surfaces as e.Error in
            // RunWorkerCompleted, on the UI thread.
            if(p.ExitCode!=0) throw new Exception(string.IsNullOrEmpty(errors)?"The operation could not be completed.":errors.Trim());
            // The callback travels with its data in e.Result, so it is invoked on the UI thread
            // rather than on the worker thread.
            e.Result=new object[] { done, operationLog.ToString() };
        };
        background.RunWorkerCompleted += (sender, e) => {
            // Cleanup runs before any outcome is handled, whether the operation succeeded, failed
            // or was cancelled; a cleanup failure is logged and does not stop the rest.
            try { if(cleanup!=null) cleanup(); }
            catch(Exception ex) { Add("Cleanup warning: "+ex.Message); Diagnostics.CaptureAndOffer(this,"service.restart",ex,false); }
            lock(defenderGate) { defenderDone=true; if(defenderWatch!=null) defenderWatch.Dispose(); EndEngineSecurityException(defenderState); }
            SetBusy(false); EndOperationControl();
            SaveHistory(arguments, e.Error==null && !e.Cancelled, e.Cancelled);
            NotifyCompletion(e.Error==null && !e.Cancelled, e.Cancelled);
            if(e.Cancelled) {
                SetState(T("Operation cancelled; source access restored","İşlem iptal edildi; kaynak erişimi geri açıldı"),0);
                operationDetail.Text="";
            } else if(e.Error!=null) {
                SetState(UiLanguage.Text("Operation failed"),0); Add("ERROR: "+e.Error.Message);
                // If AuthRetry takes over the failure, the capacity, cloud and diagnostics dialogs
                // below are skipped.
                if(AuthRetry(arguments,input,done,cleanup,e.Error)) return;
                // The capacity and cloud-offline cases are recognised by marker prefixes inside
                // the engine's stderr text.
                if(e.Error.Message.Contains("DALVIDEX_VAULT_CAPACITY:"))
                    MessageBox.Show(this,T("The selected files exceed vault capacity. Increase capacity in Advanced backup options and try again.","Seçilen dosyalar kasa kapasitesini aşıyor. Gelişmiş yedekleme seçeneklerinden kapasiteyi artırıp tekrar deneyin."),"DalviDex",MessageBoxButtons.OK,MessageBoxIcon.Information);
                else if(e.Error.Message.Contains("DALVIDEX_CLOUD_OFFLINE:"))
                    MessageBox.Show(this,T("Some cloud files are still online-only. In Explorer select Always keep on this device, wait for the download to finish, then back up again.","Bazı bulut dosyaları henüz bu bilgisayara indirilmemiş. Gezginde Her zaman bu cihazda tut seçeneğini kullanın, indirme tamamlandıktan sonra yeniden yedekleyin."),"DalviDex",MessageBoxButtons.OK,MessageBoxIcon.Information);
                else Diagnostics.CaptureAndOffer(this,"engine.operation",e.Error,false);
            } else { SetState(UiLanguage.Text("Operation completed"),100); Add("Operation completed."); object[] result=(object[])e.Result; ((Action<string>)result[0])((string)result[1]); }
        };
        background.RunWorkerAsync();
    }
    void ShowArchiveExplorer(string path) {
        string pass=AskPassword(false); if(pass==null) return;
        Run("--password-stdin file-archive-list "+Quote(path),pass+"\r\n",new Action<string>(delegate(string json){ShowVaultEntries(path,pass,json);}),null);
    }
    void ShowVaultEntries(string path,string password,string json) {
        List<Dictionary<string,object>> entries=new List<Dictionary<string,object>>();
        // Anything other than a JSON array leaves the list empty instead of throwing; each element
        // must be an object, or the cast fails.
        object[] raw=new JavaScriptSerializer().DeserializeObject(json) as object[]; if(raw!=null) entries.AddRange(raw.Cast<Dictionary<string,object>>());
        Form form=new Form(); ModernTheme.Apply(form,UiLanguage.Text(path),740,520);
        var list=new ListView{View=View.Details,FullRowSelect=true,MultiSelect=true,Left=14,Top=54,Width=696,Height=362}; list.Columns.Add(UiLanguage.Text("Name"),390); list.Columns.Add(UiLanguage.Text("Type"),110); list.Columns.Add(UiLanguage.Text("Size"),160);
        var address=new TextBox{Left=14,Top=14,Width=590,ReadOnly=true};
        string current=""; Action refreshView=null;
        var back=new Button{Text=UiLanguage.Text("Up"),Left=612,Top=13,Width=102,Height=30};
        // Going up strips the last path segment; one segment with no slash goes back to the root,
        // shown as "".
        back.Click+=delegate{int i=current.LastIndexOf('/');current=i<0?"":current.Substring(0,i);refreshView();};
        refreshView=delegate{
            list.Items.Clear(); address.Text=string.IsNullOrEmpty(current)?Path.GetFileName(path):current;
            // Names are matched case-insensitively, so entries differing only in case show as one
            // row, and only the first one is kept.
            HashSet<string> visible=new HashSet<string>(StringComparer.OrdinalIgnoreCase); string prefix=string.IsNullOrEmpty(current)?"":current+"/";
            foreach(var entry in entries){
                string p=entry["path"].ToString(); if(!p.StartsWith(prefix,StringComparison.OrdinalIgnoreCase)) continue;
                // Only direct children of the current folder are listed; deeper descendants and
                // the folder itself are skipped.
                string rest=p.Substring(prefix.Length); if(rest.Length==0 || rest.Contains("/")) continue; if(!visible.Add(rest)) continue;
                long size=Convert.ToInt64(entry["size"]); bool folder=entry["kind"].ToString()=="folder";
                var item=new ListViewItem(new[]{rest,UiLanguage.Text(folder?"Folder":"File"),folder?"":size.ToString("N0")+UiLanguage.Text(" bytes")});
                item.Tag=new object[]{p,folder}; list.Items.Add(item);
            }
            back.Enabled=!string.IsNullOrEmpty(current);
        };
        var button=new Button{Text=UiLanguage.Text("Preview"),Left=14,Top=432,Width=104,Height=32};
        button.Click+=delegate{
            if(list.SelectedItems.Count==0) return; object[] selectedInfo=(object[])list.SelectedItems[0].Tag; string selected=(string)selectedInfo[0]; bool folder=(bool)selectedInfo[1];
            if(folder){current=selected;refreshView();return;}
            // Each preview goes into a new GUID subfolder so repeated previews never collide with
            // an earlier extraction.
            string cache=Path.Combine(Path.GetTempPath(),"DalviDex Preview",Guid.NewGuid().ToString("N"));
            Run("--password-stdin file-extract "+Quote(path)+" --folder "+Quote(cache)+" --path "+Quote(selected),password+"\r\n",delegate(string x){
                // The extracted file's location is rebuilt from the archive path's '/' segments
                // under the cache folder.
                string output=Path.Combine(new[]{cache}.Concat(selected.Split('/')).ToArray());
                try { Process.Start(new ProcessStartInfo(output){UseShellExecute=true}); } catch(Exception ex) { MessageBox.Show(this,"The file was extracted, but Windows could not open it:\n"+ex.Message,UiLanguage.Text("Archive Explorer"),MessageBoxButtons.OK,MessageBoxIcon.Warning); }
            },null);
        };
        var extract=new Button{Text=UiLanguage.Text("Extract Selected"),Left=134,Top=432,Width=150,Height=32}; 
        extract.Click+=delegate{
            string target=ModernFolderPicker.Show(form,UiLanguage.Text("Select where the restored folder will be created"),Environment.GetFolderPath(Environment.SpecialFolder.Personal));
            if(target==null) return;
            // The dialog closes before the engine starts, so no further actions can use this
            // archive's password while it runs.
            target=UniqueRestoreFolder(target,path); form.Close();
            Run("--password-stdin file-restore "+Quote(path)+" --folder "+Quote(target),password+"\r\n",new Action<string>(delegate(string x){try{Process.Start(new ProcessStartInfo(target){UseShellExecute=true});}catch{}}),null);
        };
        var verify=new Button{Text=UiLanguage.Text("Verify Archive"),Left=292,Top=432,Width=138,Height=32};
        // Success here relies only on file-list exiting with code 0; the engine's output is
        // ignored.
        verify.Click+=delegate{form.Close();Run("--password-stdin file-list "+Quote(path),password+"\r\n",new Action<string>(delegate(string x){MessageBox.Show(this,UiLanguage.Text("Every file record and authentication tag is valid."),UiLanguage.Text("Archive verified"),MessageBoxButtons.OK,MessageBoxIcon.Information);}),null);};
        var close=new Button{Text=UiLanguage.Text("Close"),Left=610,Top=432,Width=104,Height=32}; close.Click+=delegate{form.Close();};
        var label=new Label{Text="",Left=14,Top=488,Width=700,Height=24,ForeColor=SystemColors.GrayText}; form.Controls.AddRange(new Control[]{address,back,list,button,extract,verify,close,label}); refreshView(); form.ShowDialog(this);
    }
    void OpenAssociatedArchive(string path) {
        if(!File.Exists(path)) return;
        try { if(WindowState==FormWindowState.Minimized) WindowState=FormWindowState.Normal; Activate(); BringToFront(); } catch {}
        // An archive opened while another operation runs is retried every 400 ms until the form is
        // idle, then opened again by the same path.
        if(busy) {
            // Keep the archive pending until the application is no longer busy.
            var pending=new System.Windows.Forms.Timer { Interval=400 };
            pending.Tick+=delegate{
                if(IsDisposed) { pending.Stop(); pending.Dispose(); return; }
                if(busy) return;
                pending.Stop(); pending.Dispose(); OpenAssociatedArchive(path);
            };
            // The timer is also released if the form closes first, so its tick never runs against
            // a disposed form.
            FormClosed+=delegate{ pending.Stop(); pending.Dispose(); };
            pending.Start();
            return;
        }
        if(Path.GetExtension(path).Equals(".sfds",StringComparison.OrdinalIgnoreCase)){MountVaultPath(path,false);return;}
        if(!Path.GetExtension(path).Equals(".sfdi",StringComparison.OrdinalIgnoreCase)) return;
        Form form=null;
        // The image mounts with a size argument of 21474836480, which is 20 × 1024³.
        var panel=BeginMountPanel(Path.GetFileName(path), delegate{form.Close();MountImagePath(path,false,false,21474836480L);},false,false);
        form=panel.Item1;
        panel.Item2.Click+=delegate{string p=AskPassword(false);if(p==null)return;form.Close();Run("--password-stdin verify "+Quote(path),p+"\r\n",new Action<string>(delegate(string x){MessageBox.Show(this,UiLanguage.Text("Disk image verified."));}),null);};
        panel.Item3.Click+=delegate{form.Close();ExportImagePath(path);};
        panel.Item4.Click+=delegate{form.Close();ShowPage("Restore");};
    }
    void ExportImagePath(string path) {
        string pass=AskPassword(false); if(pass==null)return;
        SaveFileDialog save=new SaveFileDialog();save.Filter="Raw disk image (*.img)|*.img";save.FileName=Path.GetFileNameWithoutExtension(path)+".img";if(save.ShowDialog()!=DialogResult.OK)return;
        Run("--password-stdin vault-to-image "+Quote(path)+" --image "+Quote(save.FileName),pass+"\r\n",new Action<string>(delegate(string x){MessageBox.Show(this,T("Unencrypted disk image saved to:\n","Şifresiz disk imajı kaydedildi:\n")+save.FileName,T("Image conversion","İmaj dönüştürme"),MessageBoxButtons.OK,MessageBoxIcon.Information);}),null);
    }
    void CreateSystemBackup() {
        string drive=ManagedStorageMatcher.PatternRoot(SystemExclusions.WindowsDriveRoot()).TrimEnd('\\');
        SecureInput.Value input=AskPasswordSecure(true); if(input==null)return;
        // The suggested name stamps the date and time to the minute, for example
        // PC-System-20240101-0930.sfds.
        SaveFileDialog save=new SaveFileDialog(); save.Filter="DalviDex storage (*.sfds)|*.sfds"; save.FileName=Environment.MachineName+"-System-"+DateTime.Now.ToString("yyyyMMdd-HHmm")+".sfds"; if(save.ShowDialog()!=DialogResult.OK) {input.Dispose();return;}
        // The secure input is disposed as soon as its text has been copied, and also when the save
        // dialog is cancelled.
        string pass=input.Text;input.Dispose();
        Run("--password-stdin vault "+Quote(save.FileName)+" --system",pass+"\r\n",new Action<string>(delegate(string x){MessageBox.Show(this,"Windows system backup completed.\n\nSource: "+drive+"\nArchive: "+save.FileName,"System backup",MessageBoxButtons.OK,MessageBoxIcon.Information);}),null);
    }
    void ConifyVault() {
        string pass=AskPassword(false); if(pass==null)return;
        SaveFileDialog save=new SaveFileDialog(); save.Filter="DalviDex storage (*.sfds)|*.sfds"; save.FileName=Path.GetFileNameWithoutExtension(backendOpenedArchive(lastScope))+"-encrypted.sfds"; if(save.ShowDialog()!=DialogResult.OK)return;
        // The service list is captured before the engine runs so cleanup can restart those
        // services after success, failure or cancellation.
        string[] stopped=SystemExclusions.ActiveDatabaseEngineServices();
        Run("--password-stdin conify "+Quote(backendOpenedArchive(lastScope))+" --output "+Quote(save.FileName),pass+"\r\n",new Action<string>(delegate(string x){OfferGoogleDriveCopy(save.FileName,pass);}),delegate{RestartServices(stopped);});
    }
}
}
