using System;
using System.Collections.Concurrent;
using System.ComponentModel;
using System.Drawing.Drawing2D;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Web.Script.Serialization;
using System.Windows.Forms;
namespace DalviDex
{
    internal sealed partial class MainForm : Form
    {
    private sealed partial class ScheduleWizard {
        /// <summary>
        /// Validates every input before building the command, so nothing is written or run until
        /// all checks pass; any failure re-enables Save and shows the message.
        /// </summary>
        public void SaveClick(object sender,EventArgs e){
            MainForm f=rz.rx;
            try{
                if(string.IsNullOrWhiteSpace(name.Text)||name.Text.IndexOfAny(Path.GetInvalidFileNameChars())>=0)throw new Exception(f.T("Enter a valid plan name.","Geçerli bir plan adı girin."));
                if(string.IsNullOrWhiteSpace(folder.Text)||!Path.IsPathRooted(folder.Text))throw new Exception(f.T("Choose a destination folder.","Hedef klasör seçin."));
                // The past-time check is skipped for schedule choice 4, allows 30 seconds of slack
                // for time spent in the dialog, and accepts an unchanged start minute when editing
                // so an old plan can be resaved.
                bool futureStart=repeat.SelectedIndex==4||date.Value>=DateTime.Now.AddSeconds(-30)||(rz.editing&&date.Value.Date==saved.Date&&date.Value.ToString("HH:mm")==saved.ToString("HH:mm"));
                if(!futureStart)throw new Exception(f.T("Choose a future start date and time.","İleri bir başlangıç tarihi ve saati seçin."));
                if(kind.SelectedIndex==0&&(source.SelectedItem==null||string.IsNullOrEmpty(((ScheduleDiskChoice)source.SelectedItem).Number)))throw new Exception(f.T("Select a source disk.","Kaynak disk seçin."));
                if(kind.SelectedIndex!=0&&selectedPaths.Count==0)throw new Exception(f.T("Select files or a folder.","Dosya veya klasör seçin."));
                string[] days=new[]{"SUN","MON","TUE","WED","THU","FRI","SAT"};
                // The weekday comes from the chosen start date, so a weekly plan starting on a
                // Tuesday gets TUE.
                string command=(rz.editing?"--update":rz.cloud?"--create-folder":kind.SelectedIndex==0?"--create":"--create-files")+" --id "+f.Quote(name.Text.Trim())+" --folder "+f.Quote(folder.Text)+" --retention-days "+keep.Value+" --schedule "+codes[repeat.SelectedIndex]+" --at "+date.Value.ToString("HH:mm")+" --start-date "+date.Value.ToString("yyyy-MM-dd")+" --day "+days[(int)date.Value.DayOfWeek]+" --idle-only "+idle.Checked.ToString().ToLowerInvariant();
                // Split size is written with the invariant culture so a comma decimal setting
                // cannot alter the number passed on the command line.
                command+=" --split-bytes "+planSplitBytes.ToString(CultureInfo.InvariantCulture);
                command+=" --deduplicate "+deduplicate.Checked.ToString().ToLowerInvariant();
                if(googleCopy.Checked && !new GoogleDriveClient(DriveStore.Owner).Connected)throw new Exception(f.T("Connect Google Drive from Cloud Sources before enabling this option.","Bu seçeneği açmadan önce Bulut Kaynakları bölümünden Google Drive hesabınızı bağlayın."));
                command+=" --google-drive "+googleCopy.Checked.ToString().ToLowerInvariant();
                string protectionBody="";
                // A replacement key only applies when editing; an SDXLOCK2 key is refused together
                // with the Google Drive copy, matching the rule for new plans.
                if(rz.editing && replacementProtection!=null){if(replacementProtection.StartsWith("SDXLOCK2:",StringComparison.Ordinal)&&googleCopy.Checked)throw new Exception(f.T("Turn off Google Drive copy for encryption-only protection.","Kilitleme anahtarı için Google Drive kopyasını kapatın."));command+=" --replace-protection true";protectionBody=replacementProtection+Environment.NewLine;}
                if(!rz.editing){
                    // New plans must not overwrite an existing plan file of the same trimmed name.
                    if(File.Exists(Path.Combine(f.PlansRoot,name.Text.Trim()+".json")))throw new Exception(f.T("This plan name already exists.","Bu plan adı zaten kullanılıyor."));
                    // Cancelling the key dialog returns without saving. SDXLOCK2 keys force
                    // deduplication off by appending a second flag after the earlier one.
                    var key=PublicBackupKey.Choose(ry.f);if(key==null)return;if(key.StartsWith("SDXLOCK2:",StringComparison.Ordinal)){if(googleCopy.Checked)throw new Exception(f.T("Encryption-only plans do not support cloud upload yet. Turn off this option.","Kilitleme anahtarlı plan henüz buluta yüklemeyi desteklemiyor. Bu seçeneği kapatın."));command+=" --deduplicate false";}protectionBody=key+Environment.NewLine;
                }
                // Disk plans need an explicit Yes; the default button is No, and the expected id
                // ties the plan to this exact disk even if its number changes.
                if(kind.SelectedIndex==0){var choice=(ScheduleDiskChoice)source.SelectedItem;if(MessageBox.Show(ry.f,f.T("Source: ","Kaynak: ")+choice+"\n\n"+f.T("Backup destination: ","Yedeğin kaydedileceği hedef: ")+folder.Text+"\n\n"+f.T("The source disk will be temporarily unavailable during the backup. Save this plan?","Yedek alınırken kaynak disk geçici olarak erişime kapanacak. Plan kaydedilsin mi?"),f.T("Confirm source and destination","Kaynak ve hedefi doğrulayın"),MessageBoxButtons.YesNo,MessageBoxIcon.Question,MessageBoxDefaultButton.Button2)!=DialogResult.Yes)return;command+=" --disk "+choice.Number+" --expected-id "+f.Quote(choice.UniqueId)+" --mode smart --compression balanced";}
                if(kind.SelectedIndex!=0){
                    string stopServices="";
                    // Declining the SQL Server prompt cancels the save rather than saving without
                    // stopping services.
                    if(f.ContainsDatabaseFiles(selectedPaths)){string[] names=f.AllSqlServices();if(MessageBox.Show(ry.f,f.T("Database files were found. Allow DalviDex to stop these SQL Server services during this scheduled backup and restart them afterward?","Veritabanı dosyaları bulundu. DalviDex bu plan çalışırken aşağıdaki SQL Server hizmetlerini durdurup işlem sonunda yeniden başlatsın mı?")+"\n\n"+string.Join("\n",names),f.T("Database backup approval","Veritabanı yedekleme onayı"),MessageBoxButtons.YesNo,MessageBoxIcon.Warning,MessageBoxDefaultButton.Button2)!=DialogResult.Yes)return;stopServices=string.Join(",",names);}
                    // Cloud plans pass only the first selected path; the incremental state file is
                    // named after the plan and is set only on creation.
                    if(rz.cloud){command+=" --source "+f.Quote(selectedPaths[0])+" --stop-services "+f.Quote(stopServices);if(!rz.editing)command+=" --state "+f.Quote(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData),"DalviDex","Incremental",name.Text.Trim()+".json"));}
                    else{command+=" --source-type "+(rz.smart?"smart-user":kind.SelectedIndex==1?"folder":"files")+" --stop-services "+f.Quote(stopServices);protectionBody+=new JavaScriptSerializer().Serialize(selectedPaths.ToArray())+Environment.NewLine;}
                }
                // Smart plans get a final summary confirmation; declining returns before anything
                // is executed.
                if(rz.smart && MessageBox.Show(ry.f,f.T("Folders: ","Klasörler: ")+string.Join("\n",selectedPaths)+"\n\n"+f.T("Destination: ","Hedef: ")+folder.Text+"\n"+repeat.Text+" · "+date.Value.ToString("yyyy-MM-dd HH:mm")+"\n"+(idle.Checked?f.T("Wait for idle","Boşta kalmayı bekle"):f.T("Run at scheduled time","Planlanan saatte çalış")),f.T("Confirm smart backup","Akıllı yedeği doğrulayın"),MessageBoxButtons.YesNo,MessageBoxIcon.Question)!=DialogResult.Yes)return;
                // Save is disabled before running so a second click cannot submit the plan twice
                // while it executes.
                save.Enabled=false;f.ExecuteSchedule(command,protectionBody);f.RememberBackupDirectory(Path.Combine(folder.Text,"planned.dkf"));ry.f.DialogResult=DialogResult.OK;f.LoadScheduleRows();
            }catch(Exception ex){save.Enabled=true;MessageBox.Show(ry.f,ex.Message,f.T("Backup plan","Yedekleme planı"),MessageBoxButtons.OK,MessageBoxIcon.Error);}
        }
    }
    private sealed class ProtectionReplacement {
        public ScheduleWizard Plan; public cn DialogScope; public cm OwnerScope; public Button protection;
        /// <summary>
        /// A null result means the key dialog was cancelled, so the pending replacement and button
        /// text stay as they were.
        /// </summary>
        public void Choose(object sender,EventArgs e){string value=PublicBackupKey.Choose(DialogScope.f);if(value!=null){Plan.replacementProtection=value;protection.Text=OwnerScope.rx.T("Protection will be updated","Koruma güncellenecek");}}
    }
    private sealed class DiskPreparationTask {
        public MainForm Owner; public string script; public string title;
        /// <summary>
        /// Runs on the worker thread; any exception surfaces in Completed through e.Error.
        /// </summary>
        public void DoWork(object sender,DoWorkEventArgs e){e.Result=Owner.RunPowerShell(script);}
        public void Completed(object sender,RunWorkerCompletedEventArgs e){
            Owner.SetBusy(false);
            if(e.Error!=null){Owner.SetState(Owner.T("Disk preparation failed","Disk hazırlama başarısız"),0);MessageBox.Show(Owner,e.Error.Message,title,MessageBoxButtons.OK,MessageBoxIcon.Error);return;}
            string result=(string)e.Result;Owner.SetState(title,100);Owner.RefreshDisks(null,null);
            // The script reports "DRIVE=X" when it assigned a letter; a bare "DRIVE=" or other
            // output means no letter was assigned.
            string detail=result.StartsWith("DRIVE=")&&!result.EndsWith("=")?Owner.T(" Drive letter: "," Sürücü harfi: ")+result.Substring(6)+":":Owner.T(" The disk was already online and no missing drive letter could be assigned to a visible data volume."," Disk zaten çevrimiçiydi; görünür veri bölümüne yeni bir sürücü harfi atanmadı.");
            MessageBox.Show(Owner,title+"."+detail,Owner.T("Prepare disk","Diski hazırla"),MessageBoxButtons.OK,MessageBoxIcon.Information);
        }
    }
    }
}
