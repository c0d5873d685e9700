/*
 * Nested helper classes give MainForm's dialogs and long operations their state and event
 * handlers: progress display, folder preset selection with size estimates, temporary-file cleanup,
 * sample recovery tests, archive search, verify reports and an upload prompt. Each helper holds a
 * reference to the form plus the controls it updates, so a handler can be attached directly to a
 * control or worker event. Slow work runs in BackgroundWorker DoWork handlers off the UI thread
 * and returns its data through the event's Result. The RunWorkerCompleted handlers then fill
 * lists, labels and buttons from that result.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Threading;
using System.Windows.Forms;

namespace DalviDex {
    internal sealed partial class MainForm : Form  {
        private sealed partial class ScheduleDiskChoice {
            public ScheduleDiskChoice(string number, string id, string label) { Number=number; UniqueId=id; Label=label; }
            /// <summary>
            /// List and combo controls show the Label text, because they display items through
            /// ToString.
            /// </summary>
            public override string ToString() { return Label; }
        }
        /// <summary>
        /// Groups the form with the optional mount dialog controls; when mountDialog is null,
        /// progress goes to the main form's own controls instead.
        /// </summary>
        private sealed class MountContext {
            public MainForm form;
            public Label mountDetail;
            public ProgressBar mountBar;
            public Form mountDialog;
        }
        /// <summary>
        /// Carries one snapshot of byte counts, part numbers, seconds elapsed and bytes-per-second
        /// rate. Apply writes those controls and is meant to run on the UI thread.
        /// </summary>
        private sealed class ProgressReport {
            public MountContext context;
            public long done; public long total; public int part; public int parts; public double elapsed; public double rate;
            public string phase;

            public void Apply() {
                // A report that arrives after the mount dialog was closed and disposed is dropped
                // rather than written to disposed controls.
                if (context.mountDialog!=null && context.mountDialog.IsDisposed) return;
                // The phase "part-verify" selects the checking label; any other phase, including
                // null, selects the reading label.
                string stage = phase=="part-verify" ? context.form.T("Checking backup part","Yedek parçası doğrulanıyor") : context.form.T("Reading encrypted archive","Şifreli arşiv okunuyor");
                string line=stage+" · "+context.form.T("Part ","Parça ")+part+" / "+parts;
                // Elapsed time is clamped below TimeSpan.MaxValue seconds because
                // TimeSpan.FromSeconds throws OverflowException for larger values.
                string metrics=context.form.HumanBytes(done)+" / "+context.form.HumanBytes(total)+" · "+context.form.T("Elapsed: ","Geçen: ")+TimeSpan.FromSeconds(Math.Min(elapsed,TimeSpan.MaxValue.TotalSeconds-1)).ToString(@"hh\:mm\:ss");
                // Speed and remaining time appear only when the rate is positive and at least 3
                // seconds have passed. Example: 524288000 bytes left at 10485760 bytes/s shows
                // "10.0 MiB/s" and 00:00:50 remaining.
                if (rate>0 && elapsed>=3) { double left=(total-done)/rate; metrics+=" · "+(rate/1048576.0).ToString("F1")+" MiB/s"; if (left>=0 && left<TimeSpan.MaxValue.TotalSeconds) metrics+=" · "+context.form.T("Approx. stage remaining: ","Aşamanın yaklaşık kalanı: ")+TimeSpan.FromSeconds(left).ToString(@"hh\:mm\:ss"); }
                // Example: done 300, total 1200 gives 25. A total of 0 gives 0, and the value is
                // capped at 100.
                int percent=total==0?0:(int)Math.Min(100,done*100d/total);
                // With a mount dialog, only its bar and detail label change. Otherwise the form's
                // phase, state, bar, last-progress time and caption are set, and phaseMetrics and
                // operationDetail are set only when they exist.
                if (context.mountDialog!=null) { context.mountBar.Style=ProgressBarStyle.Continuous; context.mountBar.Value=percent; context.mountDetail.Text=line+"\n"+metrics; }
                else { context.form.SetPhase(phase); context.form.SetState(line,percent); context.form.progress.Style=ProgressBarStyle.Continuous; context.form.lastProgressTime=DateTime.UtcNow; context.form.measuredCaption=metrics; if(context.form.phaseMetrics!=null){context.form.phaseMetrics.Text=metrics;context.form.operationTip.SetToolTip(context.form.phaseMetrics,metrics);} if(context.form.operationDetail!=null)context.form.operationDetail.Text=line; }
            }
        }
        /// <summary>
        /// Holds the preset dialog window, so handlers can parent message boxes on it and set its
        /// DialogResult.
        /// </summary>
        private sealed class PresetDialogScope {
            public Form window;
        }
        /// <summary>
        /// Each list item's Tag is a folder path from folderPaths. The estimate cancellation source
        /// is shared between the estimate worker's completion handler, which disposes it, and the
        /// closing handler, which cancels it.
        /// </summary>
        private sealed class PresetDialogHandlers {
            public PresetDialogScope scope; public ListView list; public System.Threading.CancellationTokenSource estimateCancel; public System.Threading.CancellationToken estimateToken;
            public string[] folderPaths; public MainForm form;
            public void AcceptSelection(object sender, System.EventArgs e) {
                // At least one folder must be checked. Checked paths are deduplicated
                // case-insensitively before they are stored on the form, and the DialogResult of
                // OK ends the modal dialog.
                if(list.CheckedItems.Count==0){MessageBox.Show(scope.window,form.T("Select at least one folder.","En az bir klasör seçin."));return;}form.smartPresetPaths=list.CheckedItems.Cast<ListViewItem>().Select(x=>(string)x.Tag).Distinct(StringComparer.OrdinalIgnoreCase).ToArray();scope.window.DialogResult=DialogResult.OK;
            }
            public void CancelEstimate(object sender, FormClosingEventArgs e) {
                // The completion handler may already have disposed the source, so the
                // ObjectDisposedException that Cancel then throws is swallowed.
                try { estimateCancel.Cancel(); } catch(ObjectDisposedException) {}
            }
            /// <summary>
            /// Totals the file sizes under each folder on a background worker, then writes them
            /// into the list's third column.
            /// </summary>
            public void StartEstimate(object sender, System.EventArgs e) {
                var w=new System.ComponentModel.BackgroundWorker();
                w.DoWork+=delegate(object ss,System.ComponentModel.DoWorkEventArgs ev){
                    // The tree is walked with an explicit stack instead of recursion, so deep
                    // folder trees cannot exhaust the call stack.
                    var results=new Dictionary<string,long>();foreach(string folder in folderPaths){long size=0;bool incomplete=false;var pending=new Stack<string>();pending.Push(folder);
                        // Cancellation is checked per directory and per file, and a null Result
                        // means the estimate was abandoned. Reparse-point folders are not entered,
                        // and they mark the total incomplete, as does any unreadable file or
                        // directory.
                        while(pending.Count>0){if(estimateToken.IsCancellationRequested){ev.Result=null;return;}string directory=pending.Pop();try{foreach(string file in Directory.GetFiles(directory)){if(estimateToken.IsCancellationRequested){ev.Result=null;return;}try{size+=new FileInfo(file).Length;}catch{incomplete=true;}}foreach(string child in Directory.GetDirectories(directory))if((File.GetAttributes(child)&FileAttributes.ReparsePoint)==0)pending.Push(child);else incomplete=true;}catch{incomplete=true;}}
                        // An incomplete total is stored as -size-1, so even an incomplete total of
                        // 0 stays negative. Example: 500 bytes becomes -501, which decodes back to
                        // 500.
                        results[folder]=incomplete?-size-1:size;}ev.Result=results;};
                w.RunWorkerCompleted+=delegate(object ss,System.ComponentModel.RunWorkerCompletedEventArgs ev){
                    // The source is disposed before any exit. Nothing is shown if the window is
                    // gone, the worker failed, or the estimate was cancelled. Every item's Tag
                    // must be a key of the results, and negative values are shown with an "At
                    // least" prefix.
                    estimateCancel.Dispose();if(scope.window.IsDisposed || !scope.window.IsHandleCreated || ev.Error!=null||ev.Result==null)return;var values=(Dictionary<string,long>)ev.Result;foreach(ListViewItem item in list.Items){long raw=values[(string)item.Tag];item.SubItems[2].Text=(raw<0?form.T("At least ","En az "):"")+CleanupSize(raw<0?-raw-1:raw);}
                };
                w.RunWorkerAsync();
            }
        }
        /// <summary>
        /// Opens the Windows installed-apps settings page or Disk Cleanup through the shell; a
        /// launch failure is shown in a message box over the window.
        /// </summary>
        private sealed class CleanupDialogScope {
            public Form window;
            public void OpenInstalledApps(object sender, System.EventArgs e) {
                try{Process.Start(new ProcessStartInfo("ms-settings:appsfeatures"){UseShellExecute=true});}catch(Exception ex){MessageBox.Show(window,ex.Message);}
            }
            public void OpenDiskCleanup(object sender, System.EventArgs e) {
                try{Process.Start(new ProcessStartInfo("cleanmgr.exe"){UseShellExecute=true});}catch(Exception ex){MessageBox.Show(window,ex.Message);}
            }
        }
        /// <summary>
        /// Scan and Clean share the cancellation source, the working flag and closeRequested. Both
        /// workers end by invoking the finish delegate from their completion handlers.
        /// </summary>
        private sealed class CleanupDialogHandlers {
            public ListView files; public Button scan; public Button clean; public Button stop; public Label state;
            public Dictionary<string,string> roots; public List<TempCandidate> inventory; public CancellationTokenSource cancellation; public bool working; public bool closeRequested; public Action finish;
            public CleanupDialogScope scope;
            public MainForm form;
            /// <summary>
            /// Clean stays enabled only while a non-empty inventory exists. If a close was deferred
            /// during work, it happens here, after working is cleared, so Closing lets it through.
            /// </summary>
            public void Finish() { working=false; form.SetBusy(false); scan.Enabled=true; stop.Enabled=false; clean.Enabled=inventory!=null&&inventory.Count>0; if(cancellation!=null){cancellation.Dispose();cancellation=null;} if(closeRequested)scope.window.Close(); }
            public void Stop(object sender, System.EventArgs e) { if(cancellation!=null)cancellation.Cancel(); }
            /// <summary>
            /// Closing during work is refused and cancellation is requested instead; Finish closes
            /// the window once the worker stops.
            /// </summary>
            public void Closing(object s, System.Windows.Forms.FormClosingEventArgs ev) { if(working){closeRequested=true;cancellation.Cancel();ev.Cancel=true;} }
            public void Scan(object sender, System.EventArgs e) {
                // Earlier results are cleared first. The candidates are grouped by Kind into one
                // row per category, showing kind, total size and count, with the group's list in
                // Tag. An OperationCanceledException from the scan is reported as stopped rather
                // than failed.
                inventory=null;files.Items.Clear();working=true;form.SetBusy(true);scan.Enabled=clean.Enabled=false;stop.Enabled=true;cancellation=new CancellationTokenSource();var token=cancellation.Token;state.Text=form.T("Scanning temporary folders…","Geçici klasörler taranıyor…");var w=new BackgroundWorker();w.DoWork+=delegate(object s,DoWorkEventArgs ev){ev.Result=PcCleanup.Scan(roots,token);};w.RunWorkerCompleted+=delegate(object s,RunWorkerCompletedEventArgs result){if(result.Error==null){inventory=(List<TempCandidate>)result.Result;foreach(IGrouping<string,TempCandidate> g in inventory.GroupBy(x=>x.Kind)){ListViewItem category=new ListViewItem(new[]{g.Key,CleanupSize(g.Sum(x=>x.Bytes)),g.Count().ToString()});category.Tag=g.ToList();files.Items.Add(category);}state.Text=form.T("Scan finished. Select categories to clean.","Tarama bitti. Temizlenecek kategorileri seçin.");}else state.Text=result.Error is OperationCanceledException?form.T("Scan stopped.","Tarama durduruldu."):form.T("Scan failed: ","Tarama tamamlanamadı: ")+result.Error.Message;finish();};w.RunWorkerAsync();
            }
            public void Clean(object sender, System.EventArgs e) {
                // Checked categories are flattened into one list, and the confirmation defaults to
                // No. Items are deleted one at a time, and cancellation is checked between items.
                // Freed bytes, deleted count and skipped count return as a long[]. Afterwards the
                // list and inventory are always cleared, so a new scan is needed before cleaning
                // again.
                List<TempCandidate> selected=files.CheckedItems.Cast<ListViewItem>().SelectMany(x=>(List<TempCandidate>)x.Tag).ToList();if(selected.Count==0){MessageBox.Show(scope.window,form.T("Select a category first.","Önce bir kategori seçin."));return;}if(MessageBox.Show(scope.window,form.T("Permanently delete the selected temporary files? They will not go to the Recycle Bin. Potential space: ","Seçilen geçici dosyalar kalıcı silinsin mi? Geri Dönüşüm Kutusu'na taşınmazlar. Olası alan: ")+CleanupSize(selected.Sum(x=>x.Bytes)),"DalviDex",MessageBoxButtons.YesNo,MessageBoxIcon.Warning,MessageBoxDefaultButton.Button2)!=DialogResult.Yes)return;working=true;form.SetBusy(true);scan.Enabled=clean.Enabled=false;stop.Enabled=true;cancellation=new CancellationTokenSource();var token=cancellation.Token;var w=new BackgroundWorker();w.DoWork+=delegate(object s,DoWorkEventArgs ev){long freed=0;int deleted=0,skipped=0;foreach(TempCandidate item in selected){if(token.IsCancellationRequested)break;if(PcCleanup.DeleteScanned(item)){freed+=item.Bytes;deleted++;}else skipped++;}ev.Result=new long[]{freed,deleted,skipped};};w.RunWorkerCompleted+=delegate(object s,RunWorkerCompletedEventArgs result){inventory=null;files.Items.Clear();if(result.Error==null){long[]r=(long[])result.Result;state.Text=form.T("Completed/stopped. Deleted: ","Tamamlandı/durduruldu. Silinen: ")+r[1]+form.T("; skipped: ","; atlanan: ")+r[2]+form.T("; file bytes removed: ","; silinen dosya boyutu: ")+CleanupSize(r[0])+form.T(". Scan again for remaining files.",". Kalan dosyalar için yeniden tarayın.");}else state.Text=form.T("Cleanup failed: ","Temizlik tamamlanamadı: ")+result.Error.Message;finish();};w.RunWorkerAsync();
            }
        }
        /// <summary>
        /// Extracts a few small catalog files into a temporary folder and checks each one's SHA-256
        /// against the catalog. When originals is set, it also compares the matching source files.
        /// </summary>
        private sealed class SampleRecoveryTest {
            public string archive, password, originals;
            public string control;
            public MainForm form;
            public void TestSamples(object s, DoWorkEventArgs ev){
                List<Dictionary<string,object>> catalog=form.Catalog(this.archive,this.password,this.control); long total=0; var samples=new List<Dictionary<string,object>>();
                // Only file entries of up to 16777216 bytes are taken, with a running total of up
                // to 33554432 bytes and at most three files. Example: with files of 10, 20, 15 and
                // 5 MiB, the 10, 15 and 5 MiB files are taken and the 20 MiB file is skipped.
                foreach(var e in catalog){ if(MainForm.PlanValue(e,"kind")!="file") continue; long n=Convert.ToInt64(e["size"]); if(n>16777216L || total+n>33554432L) continue; samples.Add(e); total+=n; if(samples.Count==3) break; }
                if(samples.Count==0) throw new InvalidOperationException(form.T("No sample files of 16 MB or less were found. Use normal extraction to test larger files.","16 MB veya daha küçük örnek dosya yok. Büyük dosyaları normal çıkarma ile sınayın."));
                // A GUID in the folder name keeps each test run in its own temporary directory.
                string temp=Path.Combine(Path.GetTempPath(),"DalviDex-Recovery-Test-"+Guid.NewGuid().ToString("N")), restored=Path.Combine(temp,"restored"); Directory.CreateDirectory(temp); int same=0,missing=0,changed=0;
                // One --path argument is passed per sample. Each catalog path must resolve inside
                // the restored folder, so a path containing ".." cannot escape it. The hash is
                // lowercase hex without dashes for the comparison. An original is looked up under
                // originals, then under its parent folder, and "same" counts every original found,
                // changed or not.
                try{ string args="file-extract "+form.Quote(this.archive)+" --folder "+form.Quote(restored)+string.Join("",samples.Select(PathArgument).ToArray()); form.ReliabilityEngine(args,this.password,this.control); foreach(var e in samples){ string rel=MainForm.PlanValue(e,"path").Replace('/',Path.DirectorySeparatorChar), actual=Path.GetFullPath(Path.Combine(restored,rel)); if(!actual.StartsWith(restored+Path.DirectorySeparatorChar,StringComparison.OrdinalIgnoreCase)) throw new InvalidDataException("Unsafe sample path."); string expected=MainForm.PlanValue(e,"sha256"); using(SHA256 h=SHA256.Create()) using(FileStream f=File.OpenRead(actual)) { string got=BitConverter.ToString(h.ComputeHash(f)).Replace("-","").ToLowerInvariant(); if(got!=expected) throw new InvalidDataException(form.T("Restored content differs from the authenticated archive.","Çıkarılan içerik doğrulanmış arşivle uyuşmuyor.")); } if(!string.IsNullOrEmpty(originals)){ string candidate=Path.Combine(originals,rel); if(!File.Exists(candidate)){ string parent=Directory.GetParent(originals)==null?originals:Directory.GetParent(originals).FullName; candidate=Path.Combine(parent,rel);} if(!File.Exists(candidate)) missing++; else using(SHA256 h=SHA256.Create()) using(FileStream f=File.OpenRead(candidate)){ same++; if(BitConverter.ToString(h.ComputeHash(f)).Replace("-","").ToLowerInvariant()!=expected) changed++; } } }
                    // The finally block removes the temporary folder whether the test passes or
                    // throws.
                    ReliabilityData.Record(archive,"sample-recovery",samples.Count); ev.Result=samples.Count+form.T(" files restored and matched to the archive.", " dosya çıkarıldı ve arşivle eşleşti.")+"\n"+form.T("Original comparisons / unavailable / changed: ","Asılla karşılaştırılan / bulunamayan / değişmiş: ")+same+" / "+missing+" / "+changed;
                }finally{ if(Directory.Exists(temp)) Directory.Delete(temp,true); }
            }
            string PathArgument(Dictionary<string,object> x)=> " --path "+form.Quote(MainForm.PlanValue(x,"path"));
        }
        /// <summary>
        /// Across all archives, collects file entries whose path contains the query, ignoring case.
        /// Each match row holds the archive path, entry path, size and the archive file's last
        /// write time, which is shown as the backup date.
        /// </summary>
        private sealed class ArchiveSearch {
            public string[] archives; public string query, password, control;
            public MainForm form;
            /// <summary>
            /// The limit is checked before each add, so the result never exceeds MatchLimit rows,
            /// and one further match aborts the whole search.
            /// </summary>
            public void Search(object s, DoWorkEventArgs ev){ var result=new List<object[]>(); foreach(string ap in archives){ foreach(Dictionary<string,object> e in form.Catalog(ap,password,control)) { if(MainForm.PlanValue(e,"kind")=="file" && MainForm.PlanValue(e,"path").IndexOf(query,StringComparison.OrdinalIgnoreCase)>=0) { if(result.Count>=ReliabilityData.MatchLimit) throw new InvalidOperationException(form.T("Too many matches; narrow the search.","Çok fazla sonuç; aramayı daraltın.")); result.Add(new object[]{ap,MainForm.PlanValue(e,"path"),MainForm.PlanValue(e,"size"),File.GetLastWriteTime(ap).ToString("yyyy-MM-dd HH:mm")});} } } ev.Result=result; }
            /// <summary>
            /// The operation controls are reset before the error check, so the form leaves its busy
            /// state even when the search failed.
            /// </summary>
            public void ShowResults(object s, RunWorkerCompletedEventArgs result){ form.EndOperationControl(); form.SetBusy(false); form.progress.Style=ProgressBarStyle.Continuous; if(result.Error!=null){MessageBox.Show(form,result.Error.Message,"DalviDex",MessageBoxButtons.OK,MessageBoxIcon.Warning); return;}
                using(Form r=new Form()) { r.Text=form.T("Files found in backups","Yedeklerde bulunan dosyalar"); r.Icon=form.Icon; r.Size=new Size(950,540); r.StartPosition=FormStartPosition.CenterParent;
                    ListView list=new ListView{Dock=DockStyle.Fill,View=View.Details,FullRowSelect=true,MultiSelect=false}; foreach(string c in new[]{form.T("File","Dosya"),form.T("Backup date","Yedek tarihi"),form.T("Bytes","Bayt"),form.T("Archive","Arşiv")}) list.Columns.Add(c,c==form.T("File","Dosya")?380:170);
                    // Columns are reordered from the row array (path, date, size, archive file
                    // name), and Tag keeps the full row for extraction.
                    foreach(var m in (List<object[]>)result.Result) { var item=new ListViewItem(new[]{(string)m[1],(string)m[3],(string)m[2],Path.GetFileName((string)m[0])}); item.Tag=m; list.Items.Add(item); }
                    Button choose=new Button{Text=form.T("Extract selected file","Seçili dosyayı çıkar"),Dock=DockStyle.Bottom,Height=46};
                    // Does nothing without a selection. The folder picker starts in Documents, and
                    // cancelling it returns null.
                    choose.Click+=delegate{ if(list.SelectedItems.Count==0)return; object[] m=(object[])list.SelectedItems[0].Tag; string archive=(string)m[0], path=(string)m[1];
                        // The results window is closed before extraction starts. The password goes
                        // in as standard input followed by CRLF, and the callback opens the target
                        // folder in the shell.
                        string o=ModernFolderPicker.Show(r,form.T("Choose extraction destination","Çıkarma hedefini seçin"),Environment.GetFolderPath(Environment.SpecialFolder.Personal)); if(o==null)return; string target=form.UniqueRestoreFolder(o,archive); r.Close(); form.Run("--password-stdin file-extract "+form.Quote(archive)+" --folder "+form.Quote(target)+" --path "+form.Quote(path),password+"\r\n",new Action<string>(delegate{ Process.Start(new ProcessStartInfo{UseShellExecute=true,FileName=target});}),null);
                    };
                    r.Controls.Add(list); r.Controls.Add(choose); DialogDesign.Show(r,form); }
            }
        }
        /// <summary>
        /// Records the verification, then lists ready removable drives and whether the recovery
        /// workspace folder exists under the common application data folder.
        /// </summary>
        private sealed class VerifyReport {
            public string archive;
            public MainForm form;
            public void Show(string output) {
                ReliabilityData.Record(archive,"verified",0);
                bool recoveryMedia = Directory.Exists(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData),"DalviDex","RecoveryMedia"));
                string[] removable=DriveInfo.GetDrives().Where(x=>x.DriveType==DriveType.Removable && x.IsReady).Select(x=>x.Name).ToArray();
                MessageBox.Show(form,form.T("Archive and supplied password/key: verified.\nConnected removable drives: ","Arşiv ve girilen parola/anahtar: doğrulandı.\nBağlı çıkarılabilir sürücüler: ")+string.Join(", ",removable)+"\n"+form.T("Recovery build workspace exists: ","Kurtarma oluşturma klasörü mevcut: ")+(recoveryMedia?form.T("Yes","Evet"):form.T("No","Hayır"))+"\n\n"+form.T("Workspace presence does not prove a bootable USB. Boot the recovery media on your PC and confirm it can see this backup before relying on Windows recovery.","Klasörün varlığı USB açılışını kanıtlamaz. Windows kurtarmasına güvenmeden önce medyadan açıp bu yedeğin görüldüğünü kontrol edin."),"DalviDex",MessageBoxButtons.OK,MessageBoxIcon.Information);
            }
        }
        /// <summary>
        /// Keeps the sender and event arguments of the original click, so the upload can be started
        /// later with the same values.
        /// </summary>
        private sealed class UploadRequest {
            public MainForm form;
            public object sender;
            public EventArgs e;
        }
        private sealed class UploadPrompt {
            public UploadRequest request;
            public Form window;
            /// <summary>
            /// The prompt window is closed before the Google Drive upload begins.
            /// </summary>
            public void Upload(object sender, EventArgs e) {
                window.Close();
                request.form.UploadGoogleDrive(request.sender, request.e);
            }
        }
    }
}
