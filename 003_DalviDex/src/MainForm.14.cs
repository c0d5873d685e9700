using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Text;
using System.Web.Script.Serialization;
using System.Windows.Forms;

namespace DalviDex
{
    internal sealed partial class MainForm : Form
    {
        private async void MountImagePath(string selected, bool writable, bool create, long capacity)
        {
            // Only a writable open of an existing file marked read-only is downgraded; the helper
            // is told readOnly and the drive is later listed as not writable.
            bool readOnlyVault=writable&&File.Exists(selected)&&(File.GetAttributes(selected)&FileAttributes.ReadOnly)!=0;
            string mountPoint=null;
            // Letters D to Z are tried in order; a letter is skipped if Windows already has it as
            // a root or this window has already mounted it.
            for(char letter='D';letter<='Z'&&mountPoint==null;letter++){string candidate=letter+":";if(!Directory.Exists(candidate+@"\")&&!mountedArchives.Any(m=>m.Drive==candidate))mountPoint=candidate;}
            if(mountPoint==null){MessageBox.Show(T("No drive letter is available. Free D: to Z: and try again.","Boş sürücü harfi kalmadı. D: ile Z: arasında serbest bir harf açıp tekrar deneyin."),"DalviDex",MessageBoxButtons.OK,MessageBoxIcon.Warning);return;}
            bool vhdMount=!FileKinds.IsRawDevice(selected)&&FileKinds.IsWriteableVaultImage(selected);
            Process helper=EngineLayout.CreateHelper("mount");
            var mountInput=new StreamWriter(helper.StandardInput.BaseStream,UTF8ExceptionFree(),4096);
            if(writable)
            {
                // Platform-protected images skip the prompt and send a null password; for all
                // others a null result means the user cancelled.
                string key=vhdMount?null:ReadVisiblePassword(T("Unlock encrypted vault — DalviDex","Şifreli kasayı aç — DalviDex"),T("Enter the vault password and choose the letter for mounting.","Açmak için kasa şifresini girin ve bağlama harfini seçin."),mountPoint);
                if(key==null){try{if(!helper.HasExited)helper.Kill();}catch{}helper.Dispose();return;}
                // A capacity is sent only when creating a vault at a path that does not yet exist;
                // otherwise 0.
                mountInput.WriteLine(new JavaScriptSerializer().Serialize(new Dictionary<string,object>{{"operation","openWritable"},{"archive",selected},{"protectionMode",vhdMount?"platform":"password"},{"password",key},{"driveLetter",mountPoint.Substring(0,1)},{"readOnly",readOnlyVault},{"create",create},{"capacity",(create&&!File.Exists(selected)&&!Directory.Exists(selected))?capacity:0L}}));
                mountInput.Flush();
            }
            else mountInput.WriteLine((selected.StartsWith("\\\\?\\UserRaw-",StringComparison.OrdinalIgnoreCase)?"raw\t":"")+selected+"\t"+mountPoint);
            Form waiting=WaitingDialog(T("Encrypted vault opening: ","Şifreli kasa açılıyor: ")+Path.GetFileName(selected));
            bool cancelled=false;StringBuilder errors=new StringBuilder();
            var worker=new BackgroundWorker();
            // The loop ends only when the helper closes its output, so the 30-minute wait mostly
            // covers a helper that closed output but is still running; a false result counts as
            // failure.
            worker.DoWork+=(s,ev)=>{string line;while((line=helper.StandardOutput.ReadLine())!=null)lock(errors)errors.Append(line).Append(' ');ev.Result=helper.WaitForExit(1800000);};
            // Success needs the helper to exit within the wait with no worker exception and no
            // cancel; the mount is then kept with its live process and input stream.
            worker.RunWorkerCompleted+=(s,ev)=>{waiting.Close();SetBusy(false);if(!cancelled&&ev.Error==null&&Equals(ev.Result,true)){
            var mount=new MountedArchive{Process=helper,Input=mountInput,Drive=mountPoint,Archive=selected,Writable=writable&&!readOnlyVault};
            mountedArchives.Add(mount);
            helper.EnableRaisingEvents=true;
            // Remove returns false when CloseMount already dropped this entry, which keeps the
            // process and stream from being disposed twice; the marshalled call is skipped once
            // the form is disposed.
            helper.Exited+=(sender,args)=>{try{if(!IsDisposed)BeginInvoke(new Action(()=>{if(mountedArchives.Remove(mount)){try{mount.Input.Dispose();mount.Process.Dispose();}catch{}}if(currentPage=="Browse Backups")ShowPage("Browse Backups");}));}catch{}};
            // The helper's output is scanned for marker text; other output is shown to the user
            // only on an unrecognised failure.
            string e;lock(errors)e=errors.ToString();
            if(e.Contains("DALVIDEX_MOUNT_UNSUPPORTED="))MessageBox.Show(this,T("Some partitions use an unsupported file system or are locked by BitLocker. Only supported NTFS/FAT partitions are shown in this drive.","Bazı bölümlerin dosya sistemi desteklenmiyor veya BitLocker ile kilitli. Bu sürücüde yalnızca desteklenen NTFS/FAT bölümleri gösterilir."),"DalviDex",MessageBoxButtons.OK,MessageBoxIcon.Information);
            SetState((writable&&!readOnlyVault?T("Encrypted vault opened: ","Şifreli kasa açıldı: "):T("Read-only drive opened: ","Salt okunur sürücü açıldı: "))+mountPoint,100);Process.Start(new ProcessStartInfo("explorer.exe",mountPoint){UseShellExecute=true});ShowPage("Browse Backups");}
            else{try{if(!helper.HasExited)helper.Kill();}catch{}helper.Dispose();if(!cancelled){string e;lock(errors)e=errors.ToString();bool auth=e.Contains("DALVIDEX_AUTH_FAILED");
            // Retry starts a fresh mount with the same arguments, so a new letter search and a new
            // helper are used.
            if(auth){if(MessageBox.Show(this,T("The password is incorrect or the archive is damaged. Enter the password again?","Parola hatalı veya yedek dosyası bozulmuş olabilir. Parolayı tekrar girmek ister misiniz?"),"DalviDex",MessageBoxButtons.RetryCancel,MessageBoxIcon.Warning)==DialogResult.Retry)MountImagePath(selected,writable,create,capacity);}
            else if(writable&&e.Contains("DALVIDEX_VAULT_BUSY"))MessageBox.Show(this,T("This vault is already open. Lock it before opening it again.","Bu kasa zaten açık. Yeniden açmadan önce açık kasayı kilitleyin."),"DalviDex",MessageBoxButtons.OK,MessageBoxIcon.Information);
            else if(writable&&e.Contains("DALVIDEX_VAULT_STORAGE_ERROR"))MessageBox.Show(this,T("The vault could not be read or written. Check the location, available disk space, and application permission in Windows Security.","Kasa okunamadı veya yazılamadı. Konumu, boş disk alanını ve Windows Güvenliği içindeki uygulama iznini kontrol edin."),"DalviDex",MessageBoxButtons.OK,MessageBoxIcon.Warning);
            else MessageBox.Show(this,T("The drive could not be opened. ","Sürücü açılamadı. ")+e,"DalviDex",MessageBoxButtons.OK,MessageBoxIcon.Warning);}}};
            // Closing the waiting dialog for any reason, including the normal Close in the
            // completion handler, sets cancelled, so the handler reads the flag before closing the
            // dialog.
            waiting.FormClosed+=(s,ev)=>{cancelled=true;try{if(!helper.HasExited)helper.Kill();}catch{}};
            SetBusy(true);waiting.Show(this);worker.RunWorkerAsync();
        }
        private void CloseMount(MountedArchive mount)
        {
            // The helper is asked to quit first and given 15 seconds; only if it is still running
            // is the user asked to force the close.
            try{mount.Input.WriteLine("quit");mount.Input.Flush();}catch{}
            if(!mount.Process.WaitForExit(15000)){
            // Any answer but Yes leaves the drive listed and the helper running.
            DialogResult answer=ConfirmClose(mount.Drive+"\\   "+mount.Archive);if(answer!=DialogResult.Yes)return;
            try{mount.Input.WriteLine("close-force");mount.Input.Flush();}catch{}}
            mountedArchives.Remove(mount);mount.Input.Dispose();mount.Process.Dispose();
        }
        private Panel EmptyState(string title,string text)
        {
            Panel p=new Panel{Height=165,Width=760,BackColor=Color.FromArgb(250,251,252),BorderStyle=BorderStyle.FixedSingle,Margin=new Padding(0,18,0,0)};
            Label t=Label(title,12,FontStyle.Bold);t.Top=36;t.Left=24;t.Width=710;t.TextAlign=ContentAlignment.MiddleCenter;p.Controls.Add(t);
            Label l=Label(text,10,FontStyle.Regular);l.ForeColor=Color.FromArgb(90,103,118);l.Top=76;l.Left=110;l.Width=540;l.Height=48;l.TextAlign=ContentAlignment.MiddleCenter;p.Controls.Add(l);
            return p;
        }
        private Panel MountedDrive(MountedArchive mount)
        {
            Panel p=new Panel{Width=760,Height=88,BackColor=Color.FromArgb(250,251,252),BorderStyle=BorderStyle.FixedSingle,Margin=new Padding(0,12,0,0)};
            Label title=Label(mount.Drive+@"\",11,FontStyle.Bold);title.Left=18;title.Top=12;title.Width=360;p.Controls.Add(title);
            Label source=Label(T("Opened encrypted archive","Yedek dosyası şifreli olarak açıldı"),9,FontStyle.Regular);source.Left=18;source.Top=38;source.Width=520;source.ForeColor=Muted;source.AutoEllipsis=true;p.Controls.Add(source);
            Label verify=Label(T("Integrity checked on opening","Yedek dosyası bütünlüğü açılışta kontrol edildi"),9,FontStyle.Regular);verify.Left=18;verify.Top=60;verify.Width=520;verify.ForeColor=Muted;verify.AutoEllipsis=true;p.Controls.Add(verify);
            Button volume=Button(mount.Writable?T("Encrypted vault","Şifreli kasa"):T("Encrypted mirrored volume","Şifreli aynı ayna hacmi"),540,24,101,false);p.Controls.Add(volume);
            ToolTip volTip=new ToolTip();volTip.SetToolTip(volume,mount.Archive);
            Button open=Button(T("Open",""),647,8,49,false);open.Click+=(s,e)=>{Process.Start(new ProcessStartInfo("explorer.exe",mount.Drive){UseShellExecute=true});};p.Controls.Add(open);
            Button close=Button(T("Lock","Kilitle"),647,53,103,false);close.Click+=(s,e)=>{CloseMount(mount);ShowPage("Browse Backups");};p.Controls.Add(close);
            return p;
        }
    }
}
