using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Runtime.ExceptionServices;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.Web.Script.Serialization;
using System.Windows.Forms;

namespace DalviDex
{
    internal sealed partial class MainForm : Form
    {
        // Per-plan extra settings of the editor (database file and method, Google Drive copy);
        // OpenScheduleEditor starts each dialog with a fresh one.
        private Dictionary<string, object> information = new Dictionary<string, object>();
        // One plan save at a time (Interlocked); CompleteScheduleSaveLocked clears it.
        private int schedulingInProgress;
        // The smart-backup Google Drive section (connection state and Drive destination) is not part
        // of the editor; they are read only when information holds SmartGoogleDrive = True.
        private Label googleStatus;
        private ComboBox googleControl;
        private readonly ScheduleTask prepareTask = new ScheduleTask();
        private static readonly object customSetLock = new object();

        private string FolderPath() { return ModernFolderPicker.Show(this, T("Select a folder", "Klasör seçin"), BackupDirectory()); }
        private string FilePath() { using (var d = new OpenFileDialog { Title = T("Select a file", "Dosya seçin"), CheckFileExists = true, InitialDirectory = BackupDirectory() }) return d.ShowDialog(this) == DialogResult.OK ? d.FileName : null; }
        private string ProgramDataDirectory() { string d = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "DalviDex"); Directory.CreateDirectory(d); return d; }
        private void RefreshTasks() { LoadScheduleRows(); }
        private void RunOnForeground(Action action) { if (InvokeRequired) BeginInvoke(action); else action(); }

        /// <summary>
        /// The new protection chosen while editing: element 0 is the credential line the agent takes on
        /// stdin (password, SDXKEY1:… or SDXLOCK2:…). null when the key dialog was cancelled.
        /// </summary>
        private string[] ChooseBackupProtection(Dictionary<string, object> existing, IWin32Window owner) { string value = PublicBackupKey.Choose(owner); return value == null ? null : new[] { value }; }

        /// <summary>
        /// A destination that does not exist yet: its drive must be readable, and low space (under
        /// ReliabilityData.WarningBytes) needs a Yes to go on.
        /// </summary>
        private bool EnsureEnoughSpace(string folder)
        {
            long free = ReliabilityData.FreeBytes(folder);
            if (free < 0) { MessageBox.Show(this, T("The destination drive is not connected or cannot be read:", "Hedef sürücü bağlı değil veya okunamıyor:") + "\n" + folder, Text, MessageBoxButtons.OK, MessageBoxIcon.Warning); return false; }
            long total = new DriveInfo(Path.GetPathRoot(Path.GetFullPath(folder))).TotalSize;
            return free >= ReliabilityData.WarningBytes(total) || MessageBox.Show(this, T("Backup destination space is low: ", "Yedek hedefinde boş alan azalıyor: ") + (free / 1073741824.0).ToString("N1") + T(" GiB free. Save the plan anyway?", " GiB boş. Plan yine de kaydedilsin mi?"), Text, MessageBoxButtons.YesNo, MessageBoxIcon.Warning, MessageBoxDefaultButton.Button2) == DialogResult.Yes;
        }

        /// <summary>SQL Server files, and Firebird (.fdb .gdb) or MariaDB/MySQL (.ibd .myd .frm) database files.</summary>
        private bool IsDatabaseFile(string path) { string extension = Path.GetExtension(path ?? ""); return DatabaseExtensions.Contains(extension) || new[] { ".fdb", ".gdb", ".ibd", ".myd", ".frm" }.Contains(extension, StringComparer.OrdinalIgnoreCase); }

        /// <summary>True when the path lies in DalviDex's own program folder.</summary>
        private bool IsOwnProgramPath(string path) { return BackupGuard.Within(path, AppDomain.CurrentDomain.BaseDirectory) || BackupGuard.Within(path, Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles), "DalviDex")); }

        /// <summary>
        /// True, after a message, when another saved plan (not id) already backs up this source: its
        /// folder, one of its paths, or its disk as \\.\PhysicalDriveN.
        /// </summary>
        private bool IsAlreadyScheduled(string path, IWin32Window owner, string id = null)
        {
            if (!Directory.Exists(PlansRoot)) return false;
            foreach (string file in Directory.GetFiles(PlansRoot, "*.json"))
            {
                Dictionary<string, object> plan;
                try { plan = new JavaScriptSerializer().Deserialize<Dictionary<string, object>>(File.ReadAllText(file)); } catch { continue; }
                string other = PlanValue(plan, "Id");
                if (id != null && other.Equals(id, StringComparison.OrdinalIgnoreCase)) continue;
                var sources = PlanSources(plan).Concat(new[] { PlanValue(plan, "Source") });
                if (PlanValue(plan, "Kind") != "folder" && PlanValue(plan, "Kind") != "files") sources = sources.Concat(new[] { @"\\.\PhysicalDrive" + PlanValue(plan, "Disk") });
                if (!sources.Any(s => s.Length > 0 && s.TrimEnd('\\', '/').Equals(path.TrimEnd('\\', '/'), StringComparison.OrdinalIgnoreCase))) continue;
                MessageBox.Show(owner, T("This source is already backed up by the plan ", "Bu kaynak zaten şu planla yedekleniyor: ") + other + "\n\n" + path + "\n\n" + T("Edit that plan instead of adding a second one.", "İkinci plan eklemek yerine o planı düzenleyin."), Text, MessageBoxButtons.OK, MessageBoxIcon.Information);
                return true;
            }
            return false;
        }

        /// <summary>New plans start from this split size (see OpenScheduleEditor), kept in SplitFile like ConfigureSplit.</summary>
        private void RememberSplitBytes(long bytes) { manualSplitBytes = bytes; Directory.CreateDirectory(Path.GetDirectoryName(SplitFile)); File.WriteAllText(SplitFile, bytes.ToString(CultureInfo.InvariantCulture)); }

        /// <summary>
        /// The nearest existing folder of a destination still to be created, when it is on a fixed or
        /// removable local disk; otherwise null after a message.
        /// </summary>
        private string SafeDestinationRoot(string folder)
        {
            string root = null;
            try { for (string d = Path.GetFullPath(folder); d != null && root == null; d = Path.GetDirectoryName(d)) if (Directory.Exists(d)) root = d; }
            catch (ArgumentException) { } catch (NotSupportedException) { } catch (PathTooLongException) { }
            if (root == null) { MessageBox.Show(this, T("Selected destination cannot be created. Select an existing folder on a fixed or removable local disk.", "Seçilen hedef oluşturulamadı. Sabit veya çıkarılabilir yerel diskte var olan bir klasör seçin."), Text, MessageBoxButtons.OK, MessageBoxIcon.Warning); return null; }
            return LocalBackupPath.Allows(root, T("destination", "hedef")) ? root : null;
        }

        /// <summary>
        /// Keeps the plan's source set and its database options (information) in
        /// ProgramData\DalviDex\Sets\&lt;plan&gt;.json, written whole through a temporary file.
        /// </summary>
        private void SaveCustomSetLocked(string name, List<string> paths, bool folderKind, Dictionary<string, object> information)
        {
            lock (customSetLock)
            {
                string folder = Path.Combine(ProgramDataDirectory(), "Sets"); Directory.CreateDirectory(folder);
                var set = new Dictionary<string, object>(information); set["Id"] = name.Trim(); set["Folder"] = folderKind; set["Paths"] = paths.ToArray();
                string final = Path.Combine(folder, name.Trim() + ".json"), temporary = final + ".tmp";
                File.WriteAllText(temporary, new JavaScriptSerializer().Serialize(set), Encoding.UTF8);
                if (File.Exists(final)) File.Delete(final);
                File.Move(temporary, final);
            }
        }

        /// <summary>Ends a plan save: frees the save for the next one and reloads the plan list on the UI thread.</summary>
        private void CompleteScheduleSaveLocked(bool folderKind, long splitBytes)
        {
            Interlocked.Exchange(ref schedulingInProgress, 0);
            RunOnForeground(delegate { RefreshTasks(); SetState(T("Backup plan saved", "Yedekleme planı kaydedildi") + (splitBytes > 0 ? " · " + SplitLabel(splitBytes) : ""), 100); });
        }

        /// <summary>
        /// Applies a protection changed while editing: the agent gets the update again with
        /// --replace-protection and the new credential, which the next archive uses. false (after a
        /// message) keeps the editor open.
        /// </summary>
        private bool CompleteEditDeferred(ScheduleWizard plan, string name, string source, string folder, string schedule, DateTime at, int keep, bool idle, bool cloud, bool dedup, bool split, string id, Dictionary<string, object> info)
        {
            try
            {
                plan.protection = plan.replacementProtection;
                TaskRegistrar.Register(plan, name, source, folder, schedule, at, keep, idle, cloud, null, dedup, split, id);
                SaveCustomSetLocked(name, plan.selectedPaths, plan.kind == 1, info);
                return true;
            }
            catch (Exception ex) { MessageBox.Show(this, ex.Message, T("Backup plan", "Yedekleme planı"), MessageBoxButtons.OK, MessageBoxIcon.Error); return false; }
        }

        /// <summary>
        /// Sizes of the smart backup folders, by index; -1 for more than 2 TB (counting stops there).
        /// </summary>
        private long[] EstimateFolders(string[] paths, CancellationToken token)
        {
            return paths.Select(path => { long size = BackupSizeEstimator.EstimateCapped(path, BackupFileLimits.FileSourceBytes + 1, false, token); return size > BackupFileLimits.FileSourceBytes ? -1 : size; }).ToArray();
        }

        /// <summary>
        /// Runs the plan registration on a new task; the caller waits for it, and its failure is
        /// thrown again here (RunOnForeground work queued by it runs after).
        /// </summary>
        private sealed class ScheduleTask
        {
            public void RunOnNewTask(Action work)
            {
                try { Task.Factory.StartNew(work, TaskCreationOptions.LongRunning).Wait(); }
                catch (AggregateException e) { ExceptionDispatchInfo.Capture(e.InnerException).Throw(); }
            }
        }

        /// <summary>
        /// What the schedule agent needs of one plan beyond its settings, settled on the UI thread
        /// before registration: the protection credential, the disk, the selected paths and the SQL
        /// Server services it may stop.
        /// </summary>
        private sealed class ScheduleWizard
        {
            public MainForm form; public Form dialog; public bool editing, cloud, smart, googleCopy; public int kind;
            public ScheduleDiskChoice source; public List<string> selectedPaths = new List<string>();
            public string protection, replacementProtection, stopServices = ""; public long planSplitBytes;

            /// <summary>
            /// Validates the input before anything is asked or run; a failure shows the message.
            /// </summary>
            public bool Check(string name, string folder)
            {
                try
                {
                    if(string.IsNullOrWhiteSpace(name)||name.IndexOfAny(Path.GetInvalidFileNameChars())>=0)throw new Exception(form.T("Enter a valid plan name.","Geçerli bir plan adı girin."));
                    if(string.IsNullOrWhiteSpace(folder)||!Path.IsPathRooted(folder))throw new Exception(form.T("Choose a destination folder.","Hedef klasör seçin."));
                    if(kind==0&&(source==null||string.IsNullOrEmpty(source.Number)))throw new Exception(form.T("Select a source disk.","Kaynak disk seçin."));
                    if(kind!=0&&selectedPaths.Count==0)throw new Exception(form.T("Select files or a folder.","Dosya veya klasör seçin."));
                    // New plans must not overwrite an existing plan file of the same trimmed name.
                    if(!editing&&File.Exists(Path.Combine(form.PlansRoot,name.Trim()+".json")))throw new Exception(form.T("This plan name already exists.","Bu plan adı zaten kullanılıyor."));
                    return true;
                }
                catch(Exception ex){MessageBox.Show(dialog,ex.Message,form.T("Backup plan","Yedekleme planı"),MessageBoxButtons.OK,MessageBoxIcon.Error);return false;}
            }

            /// <summary>
            /// Asks what only the user can settle: the Google Drive connection, the protection of a new
            /// plan, the disk, the database services, the smart summary. false when declined or refused.
            /// </summary>
            public bool Prepare(string name, string folder, string repeat, DateTime date, bool idle)
            {
                try
                {
                    if(googleCopy && !new GoogleDriveClient(DriveStore.Owner).Connected)throw new Exception(form.T("Connect Google Drive from Cloud Sources before enabling this option.","Bu seçeneği açmadan önce Bulut Kaynakları bölümünden Google Drive hesabınızı bağlayın."));
                    // A replacement key only applies when editing; an SDXLOCK2 key is refused together
                    // with the Google Drive copy, matching the rule for new plans.
                    if(editing && replacementProtection!=null && replacementProtection.StartsWith("SDXLOCK2:",StringComparison.Ordinal)&&googleCopy)throw new Exception(form.T("Turn off Google Drive copy for encryption-only protection.","Kilitleme anahtarı için Google Drive kopyasını kapatın."));
                    // Cancelling the key dialog returns without saving.
                    if(!editing){var key=PublicBackupKey.Choose(dialog);if(key==null)return false;if(key.StartsWith("SDXLOCK2:",StringComparison.Ordinal)&&googleCopy)throw new Exception(form.T("Encryption-only plans do not support cloud upload yet. Turn off this option.","Kilitleme anahtarlı plan henüz buluta yüklemeyi desteklemiyor. Bu seçeneği kapatın."));protection=key;}
                    // Disk plans need an explicit Yes; the default button is No.
                    if(kind==0){if(MessageBox.Show(dialog,form.T("Source: ","Kaynak: ")+source+"\n\n"+form.T("Backup destination: ","Yedeğin kaydedileceği hedef: ")+folder+"\n\n"+form.T("The source disk will be temporarily unavailable during the backup. Save this plan?","Yedek alınırken kaynak disk geçici olarak erişime kapanacak. Plan kaydedilsin mi?"),form.T("Confirm source and destination","Kaynak ve hedefi doğrulayın"),MessageBoxButtons.YesNo,MessageBoxIcon.Question,MessageBoxDefaultButton.Button2)!=DialogResult.Yes)return false;}
                    // Declining the SQL Server prompt cancels the save rather than saving without
                    // stopping services.
                    else if(form.ContainsDatabaseFiles(selectedPaths)){string[] names=form.AllSqlServices();if(MessageBox.Show(dialog,form.T("Database files were found. Allow DalviDex to stop these SQL Server services during this scheduled backup and restart them afterward?","Veritabanı dosyaları bulundu. DalviDex bu plan çalışırken aşağıdaki SQL Server hizmetlerini durdurup işlem sonunda yeniden başlatsın mı?")+"\n\n"+string.Join("\n",names),form.T("Database backup approval","Veritabanı yedekleme onayı"),MessageBoxButtons.YesNo,MessageBoxIcon.Warning,MessageBoxDefaultButton.Button2)!=DialogResult.Yes)return false;stopServices=string.Join(",",names);}
                    // Smart plans get a final summary confirmation.
                    if(smart && MessageBox.Show(dialog,form.T("Folders: ","Klasörler: ")+string.Join("\n",selectedPaths)+"\n\n"+form.T("Destination: ","Hedef: ")+folder+"\n"+repeat+" · "+date.ToString("yyyy-MM-dd HH:mm")+"\n"+(idle?form.T("Wait for idle","Boşta kalmayı bekle"):form.T("Run at scheduled time","Planlanan saatte çalış")),form.T("Confirm smart backup","Akıllı yedeği doğrulayın"),MessageBoxButtons.YesNo,MessageBoxIcon.Question)!=DialogResult.Yes)return false;
                    return true;
                }
                catch(Exception ex){MessageBox.Show(dialog,ex.Message,form.T("Backup plan","Yedekleme planı"),MessageBoxButtons.OK,MessageBoxIcon.Error);return false;}
            }
        }

        /// <summary>
        /// Registers a plan with the schedule agent JaltaTec.exe: the create/update command line and
        /// its standard input, sent through ExecuteSchedule. An empty source is a disk plan.
        /// </summary>
        private static class TaskRegistrar
        {
            public static void Register(ScheduleWizard plan, string name, string source, string folder, string schedule, DateTime at, int keepDays, bool idleOnly, bool cloud, string googleDestination, bool dedup, bool split, string editingId)
            {
                string[] agent = Command(plan, name, source, folder, schedule, at, keepDays, idleOnly, cloud, googleDestination, dedup, split, editingId);
                plan.form.ExecuteSchedule(agent[0], agent[1]);
                plan.form.RememberBackupDirectory(Path.Combine(folder,"planned.dkf"));
            }

            /// <summary>The agent's arguments (element 0) and standard input (element 1).</summary>
            internal static string[] Command(ScheduleWizard plan, string name, string source, string folder, string schedule, DateTime at, int keepDays, bool idleOnly, bool cloud, string googleDestination, bool dedup, bool split, string editingId)
            {
                MainForm f=plan.form;
                string[] days=new[]{"SUN","MON","TUE","WED","THU","FRI","SAT"};
                // The weekday comes from the start date, so a weekly plan starting on a Tuesday gets TUE.
                string command=(editingId!=null?"--update":cloud?"--create-folder":source.Length==0?"--create":"--create-files")+" --id "+f.Quote(name.Trim())+" --folder "+f.Quote(folder)+" --retention-days "+keepDays+" --schedule "+schedule+" --at "+at.ToString("HH:mm")+" --start-date "+at.ToString("yyyy-MM-dd")+" --day "+days[(int)at.DayOfWeek]+" --idle-only "+idleOnly.ToString().ToLowerInvariant();
                // Split size is written with the invariant culture so a comma decimal setting
                // cannot alter the number passed on the command line.
                command+=" --split-bytes "+(split?plan.planSplitBytes:0).ToString(CultureInfo.InvariantCulture);
                command+=" --deduplicate "+dedup.ToString().ToLowerInvariant();
                plan.googleCopy|=googleDestination!=null;
                command+=" --google-drive "+plan.googleCopy.ToString().ToLowerInvariant();
                string protectionBody="";
                // A protection on an update replaces the plan's; SDXLOCK2 keys force deduplication off
                // on new plans by appending a second flag after the earlier one.
                if(plan.protection!=null){if(editingId!=null)command+=" --replace-protection true";else if(plan.protection.StartsWith("SDXLOCK2:",StringComparison.Ordinal))command+=" --deduplicate false";protectionBody=plan.protection+Environment.NewLine;}
                // The expected id ties a disk plan to this exact disk even if its number changes.
                if(source.Length==0)command+=" --disk "+plan.source.Number+" --expected-id "+f.Quote(plan.source.UniqueId)+" --mode smart --compression balanced";
                // Cloud plans pass only their folder; the incremental state file is named after the
                // plan and is set only on creation.
                else if(cloud){command+=" --source "+f.Quote(source)+" --stop-services "+f.Quote(plan.stopServices);if(editingId==null)command+=" --state "+f.Quote(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData),"DalviDex","Incremental",name.Trim()+".json"));}
                else{command+=" --source-type "+(plan.smart?"smart-user":plan.kind==1?"folder":"files")+" --stop-services "+f.Quote(plan.stopServices);protectionBody+=new JavaScriptSerializer().Serialize(plan.selectedPaths.ToArray())+Environment.NewLine;}
                return new[]{command,protectionBody};
            }
        }
    }
}
