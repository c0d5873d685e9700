/*
 * Partial main-form code that turns backup-engine reports into on-screen progress and runs the
 * engine to read vault catalogs. It also opens two modal tools: a user-folder picker that feeds
 * the schedule editor, and a cleanup window that scans and quarantines old temporary files on
 * worker tasks. Progress arrives in two ways: as plan dictionaries passed to
 * UpdateScheduledActivity, or as prefixed JSON lines read by HandlePartProgress. The activity
 * fields keep a running byte count and transfer rate between these calls. Background results are
 * always posted back to the UI thread before they touch controls.
 */
using System;
using System.Runtime.InteropServices;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using System.Windows.Forms;

namespace DalviDex {
internal sealed partial class MainForm : Form {
    /// <summary>
    /// PreserveSig keeps the raw HRESULT as the return value, so UserFolder can test for non-zero
    /// instead of catching an exception.
    /// </summary>
    [DllImport("shell32.dll", CharSet=CharSet.Unicode, PreserveSig=true)]
    private static extern int SHGetKnownFolderPath([MarshalAs(UnmanagedType.LPStruct)] Guid id, uint flags, IntPtr token, out IntPtr path);
    private const string UwfNamespace="root/standardcimv2/embedded";
    /// <summary>
    /// Together with the next three fields, this is rate-tracking state that only
    /// UpdateScheduledActivity resets. The key joins the control file and phase, and the bytes and
    /// time come from the last sample used for the rate.
    /// </summary>
    private string activityKey;
    private long activityBytes;
    private DateTime activitySample;
    private Double activityRate;
    /// <summary>
    /// Non-null only while OpenScheduleEditor runs from CreateSmartUserBackup; it holds the folders
    /// the user ticked there.
    /// </summary>
    private string[] smartPresetPaths;
    private readonly ListView disks;
    private readonly TextBox activity;
    private readonly ProgressBar progress;
    private readonly Label status;
    private readonly ComboBox mode;
    private readonly ComboBox compression;
    private readonly Button refresh;
    private readonly Button backup;
    private readonly Button image;
    private readonly Button verify;
    private readonly Button restore;
    private readonly Button schedule;
    private readonly Button upload;
    private readonly Button wipe;
    private readonly Button systemBackup;
    private readonly Button clone;
    private readonly Button fileBackup;
    private readonly Button fileRestore;
    private readonly Button googleImport;
    private readonly Button icloudImport;
    private readonly NotifyIcon tray;
    private readonly Dictionary<string,string> diskBus;
    private bool trayOnly;
    private bool allowExit;
    /// <summary>
    /// While set, the dialog openers return at once, cleanup buttons stay disabled and
    /// UpdateAllowed reports false.
    /// </summary>
    private bool busy;
    private readonly string startupArchive;
    private readonly Dictionary<string,string> diskIdentity;
    private DateTime noticeStarted;
    private DateTime phaseStarted;
    private DateTime lastProgressTime;
    private long phaseBaseDone;
    private string currentPhase;
    private Label phaseMetrics;
    private string measuredCaption;
    private readonly Queue<KeyValuePair<DateTime,long>> speedSamples;
    private readonly List<MountedArchive> mountedArchives;
    private long manualSplitBytes;
    private long manualFileSplitBytes;
    private bool manualWritableVault;
    private long manualVaultCapacity;
    private string manualControl;
    private string displayControl;
    private bool manualPaused;
    private bool manualReadOnly;
    private Label operationDetail;
    private Button pauseOperation;
    private Button resumeOperation;
    private Button cancelOperation;
    private Timer operationTimer;
    private Panel operationFooter;
    private ToolTip operationTip;
    private readonly Panel pageHost;
    private readonly Dictionary<string,Button> navigation;
    private readonly List<Button> pageButtons;
    private readonly string dataFolder;
    private readonly Color ink;
    private readonly Color muted;
    private readonly Color line;
    private readonly Color accent;
    private readonly Color railColor;
    private Label sidebarTagline;
    private Label sidebarSecurityTitle;
    private Label sidebarSecurityDescription;
    private Label sidebarVersion;
    private string currentPage;
    private string language;
    private FlowLayoutPanel body;
    private Label pageTitle;
    private Label pageSubtitle;
    private System.Diagnostics.Process privatePeer;
    private string cloudPresetSource;
    private string cloudPresetName;
    private Label scheduleDetails;
    private ListView scheduleList;
    private Timer scheduleTimer;
    /// <summary>
    /// Returns early when the phase-metrics label has not been built yet, so it is safe to call
    /// before the operation footer exists.
    /// </summary>
    private void UpdateScheduledActivity(Dictionary<string,object> run) {
        if(phaseMetrics==null)return;
        // A change of control file or phase starts a new rate series, so a rate from one stage
        // never carries into the next.
        var key=PlanValue(run,"ControlFile")+"|"+PlanValue(run,"Phase");
        long processed;long.TryParse(PlanValue(run,"ProcessedBytes"),out processed);
        long total;long.TryParse(PlanValue(run,"TotalBytes"),out total);
        var now=DateTime.UtcNow;
        // A drop in processed bytes also resets the series, since it means the counter restarted,
        // and the rate goes back to zero until a new sample arrives.
        if(key!=activityKey || processed<activityBytes){activityKey=key;activityBytes=processed;activitySample=now;activityRate=0;}
        else if(processed>activityBytes && (now-activitySample).TotalSeconds>=.1){
            activityRate=(processed-activityBytes)/(now-activitySample).TotalSeconds;activityBytes=processed;activitySample=now;}
        DateTime readAt;
        string readText=PlanValue(run,"LastActivityUtc");
        // Falls back to the file's read/write time when the run has no explicit activity stamp.
        if(string.IsNullOrEmpty(readText))readText=PlanValue(run,"_ReadWriteUtc");
        string idle=T("Activity time unavailable","Etkinlik zamanı alınamadı");
        if(DateTime.TryParse(readText,null,System.Globalization.DateTimeStyles.RoundtripKind,out readAt)){
            // RoundtripKind keeps the stamp's zone, and the age is clamped at zero so a stamp
            // slightly in the future shows 0 s.
            int seconds=Math.Max(0,(int)(now-readAt.ToUniversalTime()).TotalSeconds);
            // Under 10 s the text reads "Last activity: 3 s ago"; from 10 s it switches to "No new
            // report for 12 s" to signal a possible stall.
            idle=seconds>=10?T("No new report for ","Yeni bildirim gelmeyeli ")+seconds+T(" s"," sn"):T("Last activity: ","Son etkinlik: ")+seconds+T(" s ago"," sn önce");
        }
        string label=T("Current stage: ","Geçerli aşama: ")+ReadPercent(run)+"%";
        // Shows "processed / total" when a total is known, only the processed amount when it is
        // not, and no size at all when both are zero.
        if(total>0)label+=" · "+HumanBytes(processed)+" / "+HumanBytes(total);
        else if(processed>0)label+=" · "+HumanBytes(processed);
        if(activityRate>0)label+=" · "+(activityRate/1048576d).ToString("F1")+" MiB/s";
        label+=" · "+idle;
        phaseMetrics.Text=label;
        operationTip.SetToolTip(phaseMetrics,label);
        // A stream without a measured byte total is still alive. Do
        // not keep the stopped zero-percent segmented bar in that case.
        progress.Style=total>0?ProgressBarStyle.Continuous:ProgressBarStyle.Marquee;
    }
    /// <summary>
    /// Returns false only when the line lacks the progress prefix, so the caller can treat it as
    /// ordinary output. Malformed or out-of-range payloads still return true and are silently
    /// consumed. With a mount dialog, progress goes to that dialog's bar and label; otherwise it
    /// goes to the main form.
    /// </summary>
    private bool HandlePartProgress(string line,Label mountDetail=null,ProgressBar mountBar=null,Form mountDialog=null) {
        if(!line.StartsWith("DALVIDEX_PART_PROGRESS=",StringComparison.Ordinal))return false;
        try {
            // 23 is the length of the "DALVIDEX_PART_PROGRESS=" prefix, so the JSON payload starts
            // right after the equals sign.
            var item=new System.Web.Script.Serialization.JavaScriptSerializer().Deserialize<Dictionary<string,object>>(line.Substring(23));
            // Any missing key or bad conversion throws and is swallowed by the empty catch below,
            // so the line is consumed without a display update.
            long done=Convert.ToInt64(item["done"]),total=Convert.ToInt64(item["total"]);
            int part=Convert.ToInt32(item["part"]),parts=Convert.ToInt32(item["parts"]);
            double elapsed=Convert.ToDouble(item["elapsed"]),rate=Convert.ToDouble(item["rate"]);
            string phase=Convert.ToString(item["phase"]);
            // Rejects negative counts, done above total, a part number outside 1..parts, and
            // non-finite elapsed or rate values before anything is shown.
            if(done<0||total<0||done>total||part<1||part>parts||double.IsNaN(elapsed)||double.IsInfinity(elapsed)||double.IsNaN(rate)||double.IsInfinity(rate))return true;
            Action show=()=>{
                // The percentage is clamped to 0..100 for the progress bar. Example: done 750,
                // total 1000 gives 75.
                int percent=Math.Max(0,Math.Min(100,(int)Math.Round(done*100.0/total)));
                if(mountDialog!=null){
                    mountBar.Value=percent;
                    mountDetail.Text=phase+" · "+N(percent)+"% · "+part+"/"+parts+" · "+HumanBytes(done)+" / "+HumanBytes(total)+" · "+N(rate/1048576)+" MiB/s";
                    return;
                }
                // Part progress is passed on as a plan-style dictionary, so the main form shows it
                // the same way as scheduled-run data.
                phaseBaseDone=Math.Max(0,Math.Min(total,done-activityBytes));
                ShowPartProgress(new Dictionary<string,object>{{"Phase",phase},{"Percent",percent},{"CurrentVolume",part},{"TotalVolumes",parts},{"ProcessedBytes",done},{"TotalBytes",total},{"ElapsedSeconds",elapsed},{"BytesPerSecond",rate}});
            };
            // The display lambda is posted with BeginInvoke to the form that owns the controls,
            // and only when that form still has a live handle. This lets the method be called from
            // a reader thread.
            if(mountDialog!=null){if(!mountDialog.IsDisposed&&mountDialog.IsHandleCreated)mountDialog.BeginInvoke(show);}
            else if(!IsDisposed&&IsHandleCreated)BeginInvoke(show);
        } catch {}
        return true;
    }
    /// <summary>
    /// Resolves a known-folder GUID string to its path, or returns null when the shell call fails.
    /// </summary>
    internal static string UserFolder(string id){
        IntPtr raw;
        if(SHGetKnownFolderPath(new Guid(id),0,IntPtr.Zero,out raw)!=0)return null;
        // The shell allocates the returned string with COM task memory, so it is freed in finally
        // even if the conversion throws.
        try{return Marshal.PtrToStringUni(raw);}finally{Marshal.FreeCoTaskMem(raw);}
    }
    /// <summary>
    /// Lets the user pick user folders, then opens the schedule editor with them as preset sources.
    /// Cancelling the picker opens nothing.
    /// </summary>
    private void CreateSmartUserBackup(object sender,EventArgs e){
        if(busy)return;
        using(var dialog=new Form(){Text=T("Smart user backup","Akıllı kullanıcı yedeği"),Icon=Icon,ClientSize=new Size(760,455),StartPosition=FormStartPosition.CenterParent,Font=new Font("Segoe UI",10)}){
        var help=new Label(){Text=T("Choose your user folders. Next, choose destination, password, starting day/time and daily or weekly repetition. Each folder gets a full first backup, then new/changed file archives. Keep each folder's full backup and changes together; automatic chain deletion is disabled.","Kullanıcı klasörlerinizi seçin. Sonraki ekranda hedef, parola, başlangıç günü/saati ve günlük veya haftalık tekrar seçilir. Her klasör önce tam, sonra yeni/değişen dosya arşivleriyle yedeklenir. İlk yedek ve değişiklikleri birlikte saklayın; otomatik zincir silme kapalıdır."),Dock=DockStyle.Top,Height=95,Padding=new Padding(12)};
        var list=new ListView(){Dock=DockStyle.Fill,CheckBoxes=true,View=View.Details,FullRowSelect=true};
        list.Columns.Add(T("Folder","Klasör"),160);
        list.Columns.Add(T("Actual location","Gerçek konum"),450);
        list.Columns.Add(T("Estimated size","Tahmini boyut"),120);
        // Each id is matched by position with the display name in the next array.
        var knownIds=new[]{"B4BFCC3A-DB2C-424C-B029-7FE99A87C641","FDD39AD0-238F-46AF-ADB4-6C85480369C7","33E28130-4E1E-4676-835A-98395C3BC3BB","18989B1D-99B5-455B-841C-AB7C74E4DDFC","4BD8D571-6D19-48D3-BE97-422220080E43","374DE290-123F-4565-9164-39C4925E467B"};
        var knownNames=new[]{T("Desktop","Masaüstü"),T("Documents","Belgeler"),T("Pictures","Resimler"),T("Videos","Videolar"),T("Music","Müzik"),T("Downloads","İndirilenler")};
        for(int knownIndex=0;knownIndex<knownIds.Length;knownIndex++){
            var path=UserFolder(knownIds[knownIndex]);
            // Folders that cannot be resolved or do not exist are left out, so list rows need not
            // line up with the known-folder arrays.
            if(string.IsNullOrEmpty(path)||!Directory.Exists(path))continue;
            // Ticking depends on the position in the known arrays, not on the row number, so only
            // the first three known entries can start ticked, and only when present.
            list.Items.Add(new ListViewItem(new[]{knownNames[knownIndex],path,T("Calculating…","Hesaplanıyor…")}){Tag=path,Checked=knownIndex<3});
        }
        var bottom=new Panel(){Dock=DockStyle.Bottom,Height=95};
        bottom.Controls.Add(new Label(){Text=T("Cloud-only files must be downloaded first. Missing sources fail visibly; system and application folders are not selected.","Yalnızca bulutta bulunan dosyalar önce indirilmelidir. Eksik kaynaklar açık hata verir; sistem ve uygulama klasörleri seçilmez."),Location=new Point(12,4),Size=new Size(730,42)});
        var next=new Button(){Text=T("Next: schedule","Devam: zamanlama"),Location=new Point(530,50),Size=new Size(205,34),BackColor=accent,ForeColor=Color.White,FlatStyle=FlatStyle.Flat};
        // Refuses to continue with nothing ticked; only this path sets DialogResult.OK.
        next.Click+=(s,x)=>{if(!list.Items.Cast<ListViewItem>().Any(i=>i.Checked)){MsgBox(T("Select at least one Windows user folder.","En az bir Windows kullanıcı klasörü seçin."),MessageBoxIcon.Error);return;}dialog.DialogResult=DialogResult.OK;dialog.Close();};
        bottom.Controls.Add(next);dialog.Controls.Add(list);dialog.Controls.Add(bottom);dialog.Controls.Add(help);
        var cancelEstimates=new System.Threading.CancellationTokenSource();var estimateToken=cancelEstimates.Token;
        // Paths are captured in row order, so the estimate result at index i belongs to row i.
        var folderPaths=list.Items.Cast<ListViewItem>().Select(x=>(string)x.Tag).ToArray();
        // Closing the dialog cancels the background size estimate so it stops scanning.
        dialog.FormClosing+=(s,x)=>cancelEstimates.Cancel();
        // The estimate runs off the UI thread after the dialog appears. Any failure, including
        // posting to a dialog that has closed, is swallowed, and the rows then keep their
        // "Calculating" text.
        dialog.Shown+=(s,x)=>System.Threading.Tasks.Task.Run(()=>{try{
            var result=EstimateFolders(folderPaths,estimateToken);
            // An estimate of -1 is shown as "More than 2 TB"; other values are formatted as sizes.
            dialog.BeginInvoke(new Action(()=>{for(int i=0;i<list.Items.Count;i++)list.Items[i].SubItems[2].Text=result[i]==-1?T("More than 2 TB","2 TB'tan fazla"):HumanBytes(result[i]);}));
        }catch{}});
        if(DialogDesign.Show(dialog,this)!=DialogResult.OK)return;
        // The ticked folders are handed to the plan editor as its preset sources.
        smartPresetPaths=list.Items.Cast<ListViewItem>().Where(i=>i.Checked).Select(i=>(string)i.Tag).ToArray();}
        // The picker is disposed before the editor opens, and the finally clears the preset list
        // so a later editor run does not reuse it.
        try{OpenScheduleEditor(null);}finally{smartPresetPaths=null;}
    }
    /// <summary>
    /// Builds a modal cleanup window with a temporary-file tab and a read-only list of large
    /// applications. Scanning and moving run as cancellable tasks, and only one of them runs at a
    /// time.
    /// </summary>
    private void ShowPcCleanup(object sender,EventArgs args){
        if(busy)return;
        using(var window=new Form(){Text=T("Clean this computer","Bilgisayarı temizle"),Icon=Icon,ClientSize=new Size(960,630),Font=new Font("Segoe UI",10),BackColor=Color.FromArgb(247,249,250),StartPosition=FormStartPosition.CenterParent}){
            var tabs=new TabControl{Dock=DockStyle.Fill};
            var filesTab=new TabPage(T("Temporary files","Geçici dosyalar"));
            var appsTab=new TabPage(T("Large applications","Büyük uygulamalar"));
            var files=new ListView{Dock=DockStyle.Fill,View=View.Details,CheckBoxes=true,FullRowSelect=true};
            files.Columns.Add(T("Category","Kategori"),250);files.Columns.Add(T("Potential space","Olası alan"),150);
            files.Columns.Add(T("Files","Dosya"),100);
            var filesBottom=new FlowLayoutPanel{Dock=DockStyle.Bottom,Height=60,Padding=new Padding(8)};
            var scan=new Button{Text=T("Scan","Tara"),Width=130,Height=36};
            var clean=new Button{Text=T("Clean selected","Seçilenleri temizle"),Width=190,Height=36,Enabled=false,BackColor=accent,ForeColor=Color.White,FlatStyle=FlatStyle.Flat};
            var stop=new Button{Text=T("Stop","Durdur"),Width=130,Height=36,Enabled=false};
            var windowsCleanup=new Button{Text=T("Windows cleanup…","Windows temizliği…"),Width=190,Height=36};
            // The same window is passed to a small handler object, so the Windows cleanup tool is
            // opened in relation to this dialog.
            filesBottom.Controls.AddRange(new Control[]{scan,clean,stop,windowsCleanup});windowsCleanup.Click+=new CleanupDialogScope{window=window}.OpenDiskCleanup;
            var note=new Label{Dock=DockStyle.Top,Height=78,Padding=new Padding(10),Text=T("Only temporary files and archived Windows error reports older than 7 days are proposed. Nothing is selected automatically. Personal files, backups, cloud folders and the Recycle Bin are excluded. Locked or changed files are skipped.","Yalnızca 7 günden eski geçici dosyalar ve arşivlenmiş Windows hata raporları önerilir. Hiçbir kategori otomatik seçilmez. Kişisel dosyalar, yedekler, bulut klasörleri ve Geri Dönüşüm Kutusu dahil edilmez. Kilitli veya değişmiş dosyalar atlanır.")};
            filesTab.Controls.Add(files);filesTab.Controls.Add(filesBottom);filesTab.Controls.Add(note);
            var apps=new ListView{Dock=DockStyle.Fill,View=View.Details,FullRowSelect=true};
            apps.Columns.Add(T("Application","Uygulama"),430);apps.Columns.Add(T("Reported size","Bildirilen boyut"),170);
            apps.Columns.Add(T("Publisher","Yayıncı"),240);
            // Applications are read once when the window is built; a size of zero or less shows as
            // not reported.
            foreach(var item in PcCleanup.Applications())apps.Items.Add(new ListViewItem(new[]{
                item.Name,item.Bytes>0?CleanupSize(item.Bytes):T("Not reported","Bildirilmedi"),item.Publisher}));
            var appNote=new Label{Dock=DockStyle.Top,Height=70,Padding=new Padding(10),Text=T("Review large apps you no longer need. Sizes are reported by installers; DalviDex cannot reliably tell whether an app is unused. Removal opens Windows Installed apps; no application is automatically uninstalled.","Artık ihtiyaç duymadığınız büyük uygulamaları inceleyin. Boyutlar kurulumun bildirdiği değerlerdir; DalviDex uygulamanın kullanılmadığını kesin belirleyemez. Kaldırma Windows'un Yüklü uygulamalar ekranından yapılır; otomatik kaldırma yapılmaz.")};
            var open=new Button{Dock=DockStyle.Bottom,Height=45,Text=T("Open Windows Installed apps","Windows Yüklü uygulamalar ekranını aç")};
            open.Click+=new CleanupDialogScope{window=window}.OpenInstalledApps;
            appsTab.Controls.Add(apps);appsTab.Controls.Add(open);appsTab.Controls.Add(appNote);
            tabs.TabPages.Add(filesTab);tabs.TabPages.Add(appsTab);
            var state=new Label{Dock=DockStyle.Bottom,Height=46,Padding=new Padding(10),Text=T("Scan to see reclaimable temporary files.","Temizlenebilecek geçici dosyaları görmek için tarayın.")};
            window.Controls.Add(tabs);window.Controls.Add(state);
            // Keys are translated display names, and these names become the category text and row
            // tags after a scan.
            var roots=new Dictionary<string,string>();
            roots.Add(T("User temporary files","Kullanıcı geçici dosyaları"),System.IO.Path.GetTempPath());
            roots.Add(T("Windows temporary files","Windows geçici dosyaları"),System.IO.Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.Windows),"Temp"));
            roots.Add(T("Archived Windows error reports","Arşivlenmiş Windows hata raporları"),System.IO.Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData),"Microsoft","Windows","WER","ReportArchive"));
            // The inventory stays null until a scan succeeds, and the clean handler refuses to run
            // without it.
            List<TempCandidate> inventory=null;System.Threading.CancellationTokenSource cancellation=null;
            bool working=false,closeRequested=false;
            // Runs on the UI thread when a scan or move ends. It re-enables the file list, the
            // buttons only while the main form is not busy, and performs a close that was deferred
            // while work was running.
            Action finish=()=>{working=false;files.Enabled=true;scan.Enabled=!busy;clean.Enabled=!busy&&files.Items.Cast<ListViewItem>().Any(item=>item.Checked);stop.Enabled=false;if(closeRequested&&!window.IsDisposed)window.Close();};
            stop.Click+=delegate{if(cancellation!=null)cancellation.Cancel();};
            // While a scan or move is running, closing is cancelled and turned into a cancellation
            // request. The finish action then closes the window once the task ends.
            window.FormClosing+=delegate(object closeSender,FormClosingEventArgs closeArgs){
                if(!working)return;closeArgs.Cancel=true;closeRequested=true;
                if(cancellation!=null)cancellation.Cancel();};
            scan.Click+=delegate{if(working)return;
                files.Items.Clear();inventory=null;state.Text=T("Scanning…","Taranıyor…");
                working=true;scan.Enabled=false;stop.Enabled=true;
                cancellation=new System.Threading.CancellationTokenSource();
                var token=cancellation.Token;
                // The continuation runs on the UI synchronization context, so it can update the
                // list and labels directly.
                Task.Factory.StartNew(()=>PcCleanup.Scan(roots,token),token).ContinueWith(result=>{
                    if(result.IsCanceled){state.Text=T("Scan stopped.","Tarama durduruldu.");finish();}
                    else if(result.IsFaulted){state.Text=T("Cleanup could not be scanned.","Temizlenebilir alan taranamadı.");finish();}
                    else{
                        inventory=result.Result;files.BeginUpdate();
                        // One row per category, with summed bytes and file count; the row tag
                        // holds the category so checked rows can be mapped back to inventory
                        // items.
                        foreach(var group in inventory.GroupBy(item=>item.Kind)){
                            long bytes=group.Sum(item=>item.Bytes);
                            var row=files.Items.Add(new ListViewItem(new[]{group.Key,CleanupSize(bytes),group.Count().ToString()}));
                            row.Tag=group.Key;
                        }
                        files.EndUpdate();state.Text=inventory.Count==0?T("No temporary files older than 7 days were found.","7 günden eski geçici dosya bulunmadı."):
                            T("{0} files can be reviewed for cleanup.","{0} dosya üzerinde temizleme önerilebilir.",inventory.Count);
                        finish();}},TaskScheduler.FromCurrentSynchronizationContext());
            };
            // Clean stays disabled during work, while the main form is busy, or when no category
            // is ticked.
            files.ItemChecked+=delegate{clean.Enabled=!working&&!busy&&files.Items.Cast<ListViewItem>().Any(item=>item.Checked);};
            clean.Click+=delegate{
                if(working||inventory==null)return;
                // Checked row tags are turned back into the inventory entries of those categories.
                var selected=new HashSet<string>(files.CheckedItems.Cast<ListViewItem>().Select(item=>(string)item.Tag));
                var selection=inventory.Where(item=>selected.Contains(item.Kind)).ToList();
                if(selection.Count==0)return;
                long bytes=selection.Sum(item=>item.Bytes);
                // Only an explicit Yes starts the move; the prompt shows the file count and total
                // size.
                if(MsgBox(T("Move {0} selected files ({1}) to DalviDex quarantine? No file is permanently deleted.","Seçilen {0} dosya ({1}) DalviDex karantinasına taşınsın mı? Hiçbir dosya kalıcı olarak silinmez.",selection.Count,CleanupSize(bytes)),MessageBoxIcon.Warning,MessageBoxButtons.YesNo)!=DialogResult.Yes)return;
                working=true;files.Enabled=false;clean.Enabled=false;stop.Enabled=true;scan.Enabled=false;state.Text=T("Cleaning…","Temizleniyor…");
                cancellation=new System.Threading.CancellationTokenSource();var token=cancellation.Token;
                Task.Factory.StartNew(()=>PcCleanup.Move(selection,token),token).ContinueWith(result=>{
                    // On cancel or failure the rows and inventory stay as they were, so the list
                    // can still show categories whose files were partly moved.
                    if(result.IsCanceled)state.Text=T("Cleanup stopped. Already moved files stay in quarantine.","Temizlik durduruldu. Taşınmış dosyalar karantinada kalır.");
                    else if(result.IsFaulted)state.Text=T("Cleanup could not be completed.","Temizlik tamamlanamadı.");
                    else{state.Text=T("{0} files moved to DalviDex quarantine. Open quarantine from Options when you decide its final disposition.","{0} dosya DalviDex karantinasına taşındı. Son kararınızı Seçenekler'deki karantinadan verin.",result.Result.Files);
                        // After a successful move, the rows of moved categories are removed and
                        // the moved items are dropped from the inventory, so a second clean cannot
                        // pick them again.
                        foreach(var group in selection.GroupBy(item=>item.Kind)){var row=files.Items.Cast<ListViewItem>().First(item=>(string)item.Tag==group.Key);files.Items.Remove(row);}
                        inventory=inventory.Except(selection).ToList();}finish();},TaskScheduler.FromCurrentSynchronizationContext());
            };
            DialogDesign.Show(window,this);
        }
    }
    internal bool UpdateAllowed{get{return !busy;}}
    /// <summary>
    /// Uses GiB with two decimals from 1 GiB upward and MiB with one decimal below that. Example:
    /// 1610612736 gives "1.50 GiB", and 524288000 gives "500.0 MiB".
    /// </summary>
    private static string CleanupSize(long bytes){return bytes>=1024L*1024*1024?(bytes/1024.0/1024/1024).ToString("N2")+" GiB":(bytes/1024.0/1024).ToString("N1")+" MiB";}
    /// <summary>
    /// Handles a request passed on from another launch. An existing file path brings the window
    /// forward and queues the archive, and a path that does not exist is ignored. With no path, the
    /// window is shown unless the request only targets the tray.
    /// </summary>
    internal void AcceptInstance(string path,bool trayRequest){
        if(!string.IsNullOrWhiteSpace(path)){
            if(File.Exists(path)){Show();ShowInTaskbar=true;WindowState=FormWindowState.Normal;Activate();QueueAssociatedArchive(path);}
        }else if(!trayRequest){Show();ShowInTaskbar=true;WindowState=FormWindowState.Normal;Activate();}
    }
    private void ReliabilityCard(){
        ActionCard(T("Backup health","Yedek sağlığı"),T("See plan results, remaining space and recorded verification. Sample recovery checks actual restored files.","Plan sonuçlarını, kalan alanı ve kayıtlı doğrulamayı görün. Deneme geri yüklemesi gerçek çıkarılan dosyaları denetler."),T("View backup health","Yedek sağlığını görüntüle"),new EventHandler(ShowBackupHealth),T("Test file recovery","Dosya kurtarmasını dene"),new EventHandler(TestRecovery),false);
        ActionCard(T("Find a file in backups","Yedeklerde dosya bul"),T("Search authenticated file vaults and choose the dated copy to extract. The selected vaults must use the same password and key.","Doğrulanmış dosya kasalarında arayın; çıkarmak istediğiniz tarihli kopyayı seçin. Seçilen kasalar aynı parola ve anahtarı kullanmalıdır."),T("Search backups","Yedeklerde ara"),new EventHandler(SearchBackups),T("Recovery readiness","Kurtarma hazırlığını kontrol et"),new EventHandler(RecoveryReadiness),false);
    }
    private void CheckBackupSpace(string path){
        // Checks free space on the destination's root drive against a threshold derived from its
        // total size, and only warns. Any failure to resolve the drive is ignored.
        try{var drive=new DriveInfo(Path.GetPathRoot(Path.GetFullPath(path)));if(drive.IsReady&&drive.AvailableFreeSpace<ReliabilityData.WarningBytes(drive.TotalSize))System.Windows.Forms.MessageBox.Show(this,T("Backup destination space is low: ","Yedek hedefinde boş alan azalıyor: ")+(drive.AvailableFreeSpace/1073741824.0).ToString("N1")+T(" GiB free. No backup was deleted."," GiB boş. Hiçbir yedek silinmedi."),"DalviDex",System.Windows.Forms.MessageBoxButtons.OK,System.Windows.Forms.MessageBoxIcon.Warning);}catch{}
    }
    /// <summary>
    /// Runs the engine executable, passes the password on standard input, and returns its
    /// non-progress output. It throws OperationCanceledException for exit code 130 and
    /// InvalidOperationException for any other non-zero exit.
    /// </summary>
    private string ReliabilityEngine(string args,string password,string control){
        var info=new System.Diagnostics.ProcessStartInfo(Path.Combine(AppDomain.CurrentDomain.BaseDirectory,"DalviDexEngine.exe"),"--password-stdin "+args){UseShellExecute=false,CreateNoWindow=true,
            RedirectStandardInput=true,RedirectStandardOutput=true,RedirectStandardError=true,StandardOutputEncoding=System.Text.Encoding.UTF8,StandardErrorEncoding=System.Text.Encoding.UTF8};
        // The control file is handed over through the environment only when one is given.
        if(!string.IsNullOrEmpty(control))info.EnvironmentVariables["DALVIDEX_CONTROL_FILE"]=control;
        // Standard error is drained asynchronously while standard output is read line by line, so
        // neither pipe can fill up and block the child process. Closing stdin after the password
        // signals that no more input will come.
        using(var process=System.Diagnostics.Process.Start(info)){var error=process.StandardError.ReadToEndAsync();process.StandardInput.WriteLine(password);process.StandardInput.Close();
            var output=new System.Text.StringBuilder();string line;
            while((line=process.StandardOutput.ReadLine())!=null){
                // Large backup sets deliberately emit progress lines.
                // Ignore those machine lines instead of buffering the
                // whole process stream; every JSON catalog line remains.
                if(line.StartsWith("DALVIDEX_",StringComparison.Ordinal))continue;
                // Output is capped at 64 MiB: going over kills the process and throws instead of
                // returning a truncated catalog.
                if(output.Length+line.Length>67108864){try{process.Kill();process.WaitForExit();}catch{}throw new InvalidDataException(T("The catalog exceeds the safe display limit.","Katalog güvenli görüntüleme sınırını aşıyor."));}
                output.AppendLine(line);
            }
            process.WaitForExit();if(process.ExitCode==130)throw new OperationCanceledException();
            if(process.ExitCode!=0)throw new InvalidOperationException(T("Password/key is incorrect, archive is damaged, or the operation failed.","Parola/anahtar hatalı, arşiv bozuk veya işlem tamamlanamadı."));return output.ToString();}
    }
    private List<Dictionary<string,object>> Catalog(string path,string password,string control){
        // Very large vault catalogs are capped for display; this path
        // does not silently truncate.
        var json=ReliabilityEngine("file-list "+Quote(path),password,control);
        // The deserializer limit matches the 64 MiB output cap, so any output the engine call
        // accepts can be parsed.
        var serializer=new System.Web.Script.Serialization.JavaScriptSerializer();serializer.MaxJsonLength=64*1024*1024;
        var result=serializer.Deserialize<List<Dictionary<string,object>>>(json);
        // The vault is recorded as verified only after the engine succeeded and the JSON parsed.
        // Any earlier exception skips the record.
        ReliabilityData.Record(path,"verified",0);return result;
    }
}
}
