/*
 * Runs the Windows Forms handlers for a private peer node and for automatic backup plans. The peer
 * handlers collect file paths through dialogs and either start one long-lived backend process
 * (peer-serve) tracked in privatePeer, or pass peer-send, peer-get and network-get command lines
 * to Run. The schedule page reads each plan from a JSON file under the machine-wide Plans folder
 * and its latest run state from a matching file under Runs. Plan changes go through
 * ExecuteSchedule, which runs JaltaTec.exe with arguments, after which the list is rebuilt. A
 * five-second timer also rebuilds the list while the page is showing and the form is not busy.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading.Tasks;
using System.Web.Script.Serialization;
using System.Windows.Forms;
using Microsoft.VisualBasic;


namespace DalviDex
{
    internal sealed partial class MainForm : Form
    {
        /// <summary>
        /// Only one node process is tracked at a time. Checking HasExited lets a node that has died
        /// be started again without first clicking stop.
        /// </summary>
        private void PeerStart(object sender, EventArgs e)
        {
            if (privatePeer != null && !privatePeer.HasExited)
            {
                MessageBox.Show(this, "The private node is already running.");
            }
            else
            {
                // The node folder must already contain node.json, so creating the node has to
                // happen before starting it.
                if (!File.Exists(Path.Combine(PeerFolder, "node.json")))
                {
                    throw new System.Exception("Create the node first.");
                }

                privatePeer = Process.Start(new ProcessStartInfo(backend,
                    "peer-serve --folder " + Quote(PeerFolder) + " --bind 0.0.0.0")
                {
                    UseShellExecute = false,
                    CreateNoWindow = true,
                    RedirectStandardError = true
                });
                // EnableRaisingEvents must be set for Exited to fire. Stderr is drained while the
                // node runs, so a full pipe buffer cannot block it; the handler adds it once the
                // node dies.
                var stderr = privatePeer.StandardError.ReadToEndAsync();
                privatePeer.EnableRaisingEvents = true;
                privatePeer.Exited += (exitSender, exitArgs) =>
                {
                    // Result waits for the read started above. By the time Exited fires the
                    // process's stderr has closed, so the read has finished and this does not
                    // hang.
                    var log = stderr.Result;
                    // Output that is empty or only whitespace is not added.
                    if (!string.IsNullOrWhiteSpace(log)) Add(log);
                };
                SetState("Private node started · TCP 48731 · Windows network permission may be required",
                    0);
            }
        }

        /// <summary>
        /// WaitForExit after Kill makes sure the process has really ended before the status line
        /// says so. The status is set even when no node was running.
        /// </summary>
        private void PeerStop(object sender, EventArgs e)
        {
            if (privatePeer != null && !privatePeer.HasExited)
            {
                privatePeer.Kill();
                privatePeer.WaitForExit();
            }

            SetState("Private node stopped", 0);
        }

        /// <summary>
        /// Asks for three paths in turn (archive, invitation, receipt to save) and then builds one
        /// peer-send command from them. Nothing runs unless all three dialogs return OK.
        /// </summary>
        private void PeerSend(object sender, EventArgs e)
        {
            using (var archive = new OpenFileDialog())
            {
                archive.Filter = "Encrypted archive|*.dkf;*.dk2";
                using (var invitation = new OpenFileDialog())
                {
                    invitation.Filter = "Peer invitation|*.dkpeer";
                    using (var receipt = new SaveFileDialog())
                    {
                        receipt.Filter = "P2P recovery receipt|*.dkreceipt";
                        // With AddExtension on, a receipt name typed without an extension gets
                        // .dkreceipt appended.
                        receipt.DefaultExt = "dkreceipt";
                        receipt.AddExtension = true;
                        // Because || short-circuits, a later dialog never opens once an earlier
                        // one is cancelled.
                        if (archive.ShowDialog(this) != DialogResult.OK ||
                            invitation.ShowDialog(this) != DialogResult.OK ||
                            receipt.ShowDialog(this) != DialogResult.OK) return;
                        // Builds the form peer-send <archive> --invite <invitation> --receipt
                        // <receipt>, with each path passed through Quote.
                        string args = "peer-send " + Quote(archive.FileName) + " --invite " +
                                      Quote(invitation.FileName) + " --receipt " + Quote(receipt.FileName);
                        Run(args, null,
                            s =>
                                MessageBox.Show(this,
                                    "Chunks were uploaded and read back successfully. Keep the receipt and archive password safe."), null);
                    }
                }
            }
        }

        private void PeerGet(object sender, EventArgs e)
        {
            using (var receiptDialog = new OpenFileDialog())
            {
                receiptDialog.Filter = "P2P receipt|*.dkreceipt";
                using (var invitation = new OpenFileDialog())
                {
                    invitation.Filter = "Device invitation|*.dkpeer";
                    using (var download = new SaveFileDialog())
                    {
                        download.Filter = "Encrypted vault|*.dkf|Disk image|*.dk2";
                        download.AddExtension = true;
                        if (receiptDialog.ShowDialog(this) != DialogResult.OK ||
                            invitation.ShowDialog(this) != DialogResult.OK ||
                            download.ShowDialog(this) != DialogResult.OK) return;
                        string args = "peer-get " + Quote(receiptDialog.FileName) + " --invite " +
                                      Quote(invitation.FileName) + " --out " + Quote(download.FileName);
                        Run(args, null,
                            s =>
                                MessageBox.Show(this,
                                    "The encrypted archive was recovered. Open it from Restore."), null);
                    }
                }
            }
        }

        private void NetworkReceive(object sender, EventArgs e)
        {
            using (var receipt = new OpenFileDialog())
            {
                receipt.Filter = "Vault transfer receipt|*.dkr";
                using (var dialog = new SaveFileDialog())
                {
                    dialog.Filter = "Encrypted archive|*.dkf;*.dk2";
                    if (receipt.ShowDialog(this) != DialogResult.OK ||
                        dialog.ShowDialog(this) != DialogResult.OK) return;
                    string args = "network-get " + Quote(receipt.FileName) + " --out " +
                                  Quote(dialog.FileName);
                    Run(args, null,
                        s =>
                            MessageBox.Show(this,
                                "The archive was verified and recovered. Open it from Restore."), null);
                }
            }
        }

        /// <summary>
        /// Recomputed on every read. It sits under CommonApplicationData, so every Windows user on
        /// the machine sees the same plans. ReadPlanRun builds its Runs folder next to it the same
        /// way.
        /// </summary>
        private string PlansRoot
        {
            get
            {
                return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData),
                    "DalviDex", "Plans");
            }
        }

        /// <summary>
        /// Can be called again each time the page is built. The old timer is stopped and disposed
        /// first, so repeated builds do not leave several timers reloading the list.
        /// </summary>
        private void BuildSchedulePage()
        {
            if (scheduleTimer != null)
            {
                scheduleTimer.Stop();
                scheduleTimer.Dispose();
            }

            scheduleTimer = new System.Windows.Forms.Timer { Interval = 5000 };
            scheduleTimer.Tick += (tickSender, tickArgs) =>
            {
                // A tick does nothing when another page is current or an operation is busy. It
                // only reloads, so work in progress is never interrupted.
                if (currentPage == "Automatic Backup" && !busy) LoadScheduleRows();
            };
            scheduleTimer.Start();

            Header(T("Automatic backup", "Otomatik yedekleme"),
                T("Choose a start date, then manage your backup plans here.",
                    "Başlangıç tarihini seçin ve yedekleme planlarınızı buradan yönetin."));

            var actionsCard = Card(94);
            var actions = new FlowLayoutPanel { Dock = DockStyle.Fill };
            actions.Controls.Add(ActionButton(T("New backup plan", "Yeni yedekleme planı"),
                (object sender, EventArgs e) => OpenScheduleEditor(null), true));
            actions.Controls.Add(ActionButton(T("Refresh", "Yenile"),
                (object sender, EventArgs e) => LoadScheduleRows(), false));
            actionsCard.Controls.Add(actions);
            Block(actionsCard);

            var listCard = Card(320);
            scheduleList = new ListView()
            {
                Dock = DockStyle.Fill,
                View = View.Details,
                FullRowSelect = true,
                MultiSelect = false,
                HideSelection = false,
                BorderStyle = BorderStyle.None
            };
            // The column order must match the order of the sub-item strings built in
            // LoadScheduleRows. Changing one without the other puts values under the wrong
            // headers.
            string[] columns = new string[]
            {
                T("Name", "Ad"), T("Source", "Kaynak"), T("Status", "Durum"),
                T("Last result", "Son sonuç"), T("Last run", "Son çalışma"),
                T("Destination", "Hedef"), T("Repeat", "Tekrar"),
                T("Start", "Başlangıç"), T("Keep (days)", "Saklama (gün)")
            };
            // The Destination column is 220 pixels wide and every other column is 125. The
            // comparison repeats the same T call, so it matches whichever header text was produced
            // above.
            for (int i = 0; i < columns.Length; i++)
            {
                string c = columns[i];
                scheduleList.Columns.Add(c,
                    c == T("Destination", "Hedef") ? 220 : 125);
            }

            scheduleDetails = new Label()
            {
                Dock = DockStyle.Bottom,
                Height = 76,
                ForeColor = muted,
                Padding = new Padding(0, 10, 0, 0),
                Text = T("Select a plan to see its full source, destination and latest result.",
                    "Kaynağı, hedefi ve son sonucu görmek için bir plan seçin.")
            };
            scheduleList.ShowItemToolTips = true;
            listCard.Controls.Add(scheduleList);
            listCard.Controls.Add(scheduleDetails);
            Block(listCard);

            var actionCard = Card(130);
            var planActions = new FlowLayoutPanel { Dock = DockStyle.Fill };
            // Each list item's Tag is the plan dictionary set in LoadScheduleRows, so this cast
            // holds for every row.
            Button edit = ActionButton(T("Edit selected", "Seçileni düzenle"),
                (object sender, EventArgs e) =>
                {
                    if (scheduleList.SelectedItems.Count > 0)
                        OpenScheduleEditor((Dictionary<string, object>)
                            scheduleList.SelectedItems[0].Tag);
                }, false);
            // The five buttons are declared first and captured by the SelectedIndexChanged handler
            // below, which switches them on and off together.
            Button remove = null;
            Button pause = null;
            Button run = null;
            Button result = null;
            // Asks for confirmation, showing the plan Id, then runs --remove <id> with empty
            // standard input. If ExecuteSchedule throws, the reload after it is skipped.
            remove = ActionButton(T("Cancel selected plan", "Seçili planı iptal et"),
                (object sender, EventArgs e) =>
                {
                    if (scheduleList.SelectedItems.Count == 0) return;
                    Dictionary<string, object> plan =
                        (Dictionary<string, object>)scheduleList.SelectedItems[0].Tag;
                    string id = PlanValue(plan, "Id");
                    if (MessageBox.Show(this,
                        T("Cancel this plan? Existing backups will be kept.",
                            "Bu plan iptal edilsin mi? Mevcut yedekler korunacak.") + "\n\n" + id,
                        T("Cancel backup plan", "Yedekleme planını iptal et"),
                        MessageBoxButtons.YesNo, MessageBoxIcon.Question) != DialogResult.Yes)
                        return;
                    ExecuteSchedule("--remove " + Quote(id), "");
                    LoadScheduleRows();
                }, false);
            pause = ActionButton(T("Pause / resume", "Duraklat / sürdür"),
                (object sender, EventArgs e) =>
                {
                    if (scheduleList.SelectedItems.Count == 0) return;
                    Dictionary<string, object> plan =
                        (Dictionary<string, object>)scheduleList.SelectedItems[0].Tag;
                    // Toggles on the stored Paused value. Convert.ToString of a JSON boolean true
                    // gives "True", which matches case-insensitively and sends --resume. Any other
                    // value, including a missing key, sends --pause.
                    ExecuteSchedule((PlanValue(plan, "Paused")
                        .Equals("True", StringComparison.OrdinalIgnoreCase) ? "--resume " : "--pause ") +
                        Quote(PlanValue(plan, "Id")), "");
                    LoadScheduleRows();
                }, false);
            // The confirmation shows "<source label> → <Folder>" so the user can see what is about
            // to be backed up. Run now then sends --run-now <id> and reloads.
            run = ActionButton(T("Run now", "Şimdi çalıştır"),
                (object sender, EventArgs e) =>
                {
                    if (scheduleList.SelectedItems.Count == 0) return;
                    Dictionary<string, object> plan =
                        (Dictionary<string, object>)scheduleList.SelectedItems[0].Tag;
                    if (MessageBox.Show(this,
                        T("Start this backup now? The selected source disk will be temporarily unavailable.",
                            "Bu yedek şimdi başlatılsın mı? Disk yedeğinde kaynak disk geçici olarak erişime kapanır.") +
                        "\n\n" + PlanSourceLabel(plan) + " → " + PlanValue(plan, "Folder"),
                        T("Start backup", "Yedeği başlat"), MessageBoxButtons.YesNo,
                        MessageBoxIcon.Question) != DialogResult.Yes) return;
                    ExecuteSchedule("--run-now " + Quote(PlanValue(plan, "Id")), "");
                    LoadScheduleRows();
                }, true);
            result = ActionButton(T("View result", "Sonucu görüntüle"),
                (object sender, EventArgs e) => ShowPlanResult(), false);
            // All plan buttons start disabled, because none of their actions can work without a
            // selected row.
            result.Enabled = run.Enabled = pause.Enabled = remove.Enabled =
                edit.Enabled = false;
            scheduleList.DoubleClick += (clickSender, clickArgs) =>
            {
                if (scheduleList.SelectedItems.Count > 0)
                    OpenScheduleEditor((Dictionary<string, object>)
                        scheduleList.SelectedItems[0].Tag);
            };
            // When nothing is selected, the buttons are disabled again. Otherwise they are
            // enabled, and the details label is filled from the plan plus run state read fresh
            // from disk, so it can show a newer result than the row does.
            scheduleList.SelectedIndexChanged += (selectSender, selectArgs) =>
            {
                if (scheduleList.SelectedItems.Count == 0)
                {
                    result.Enabled = run.Enabled = pause.Enabled = remove.Enabled =
                        edit.Enabled = false;
                    return;
                }
                Dictionary<string, object> plan =
                    (Dictionary<string, object>)scheduleList.SelectedItems[0].Tag;
                Dictionary<string, object> state = ReadPlanRun(PlanValue(plan, "Id"));
                result.Enabled = run.Enabled = pause.Enabled = remove.Enabled =
                    edit.Enabled = true;
                scheduleDetails.Text = T("Source: ", "Kaynak: ") + PlanSourceLabel(plan) +
                    "\n" + T("Destination: ", "Hedef: ") + PlanValue(plan, "Folder") +
                    " · " + RunLabel(state);
            };
            planActions.Controls.Add(edit);
            planActions.Controls.Add(remove);
            planActions.Controls.Add(pause);
            planActions.Controls.Add(run);
            planActions.Controls.Add(result);
            actionCard.Controls.Add(planActions);
            Block(actionCard);
            // Fills the list once straight away instead of waiting for the first timer tick.
            LoadScheduleRows();
        }

        /// <summary>
        /// Returns "" when the dictionary is null, the key is missing or the value is null.
        /// Otherwise it returns the value's Convert.ToString text; for example {"RetentionDays":
        /// 30} gives "30".
        /// </summary>
        private static string PlanValue(Dictionary<string, object> p, string key)
        {
            object value;
            return p != null && p.TryGetValue(key, out value) ? Convert.ToString(value) : "";
        }

        /// <summary>
        /// Any value not listed, including empty, falls through to the Daily label.
        /// </summary>
        private string FrequencyLabel(string v)
        {
            return v == "usb" ? T("When USB is connected", "USB takılınca")
                : v == "hourly" ? T("Hourly", "Saatlik")
                : v == "weekly" ? T("Weekly", "Haftalık")
                : v == "once" ? T("Once", "Bir kez")
                : T("Daily", "Günlük");
        }

        /// <summary>
        /// Rebuilds the whole list from every *.json in PlansRoot. The selected plan Id is
        /// remembered before the clear and reselected by Id afterwards, so a refresh keeps the
        /// user's selection. It returns at once if the list was never built or has been disposed.
        /// If the folder is missing, the list is left empty.
        /// </summary>
        private void LoadScheduleRows()
        {
            if (scheduleList == null || scheduleList.IsDisposed) return;
            string selected = scheduleList.SelectedItems.Count > 0
                ? PlanValue(
                    (Dictionary<string, object>)scheduleList.SelectedItems[0].Tag,
                    "Id")
                : "";
            scheduleList.Items.Clear();
            if (!Directory.Exists(PlansRoot)) return;
            foreach (string f in Directory.GetFiles(PlansRoot, "*.json"))
            {
                try
                {
                    // A file that fails to read or parse, or whose values break a label, lands in
                    // the catch below. That file gets no row and the loop goes on with the next
                    // one.
                    Dictionary<string, object> plan =
                        new System.Web.Script.Serialization.JavaScriptSerializer()
                            .Deserialize<Dictionary<string, object>>(File.ReadAllText(f));
                    string sourceLabel = PlanSourceLabel(plan);
                    Dictionary<string, object> run = ReadPlanRun(PlanValue(plan, "Id"));
                    var item = new ListViewItem(new[]
                    {
                        PlanValue(plan, "Id"), sourceLabel,
                        PlanValue(plan, "Paused")
                            .Equals("True", StringComparison.OrdinalIgnoreCase)
                            ? T("Paused", "Duraklatıldı") : T("Enabled", "Etkin"),
                        RunLabel(run), RunDate(PlanValue(run, "StartedUtc")),
                        PlanValue(plan, "Folder"),
                        FrequencyLabel(PlanValue(plan, "Schedule")),
                        PlanValue(plan, "StartDate") + " " + PlanValue(plan, "At"),
                        PlanValue(plan, "RetentionDays")
                    });
                    item.Tag = plan;
                    item.ToolTipText = PlanValue(plan, "Id") + "\n" +
                        sourceLabel + " → " + PlanValue(plan, "Folder");
                    scheduleList.Items.Add(item);
                    if (PlanValue(plan, "Id") == selected) item.Selected = true;
                }
                catch (Exception)
                {
                    // Every unreadable file sets the same status message, so several bad files
                    // show as one message.
                    SetState(T("A saved plan could not be read.",
                        "Kayıtlı planlardan biri okunamadı."), 0);
                }
            }
        }

        /// <summary>
        /// Loads Runs\&lt;id&gt;.json and corrects a stale status before returning it. A run
        /// recorded as running, paused or cancelling with a positive ProcessId is checked against
        /// the live process list. If that process no longer exists, or its name is not JaltaTec,
        /// the status becomes "interrupted". For example, a record
        /// {"Status":"running","ProcessId":4120} where 4120 now belongs to another program reads as
        /// interrupted. The correction is made only in the returned dictionary, never in the file.
        /// </summary>
        private Dictionary<string, object> ReadPlanRun(string id)
        {
            try
            {
                string path = Path.Combine(
                    Environment.GetFolderPath(
                        Environment.SpecialFolder.CommonApplicationData), "DalviDex", "Runs",
                    id + ".json");
                if (File.Exists(path))
                {
                    Dictionary<string, object> state =
                        new System.Web.Script.Serialization.JavaScriptSerializer()
                            .Deserialize<Dictionary<string, object>>(File.ReadAllText(path));
                    int pid;
                    if ((PlanValue(state, "Status") == "running" ||
                         PlanValue(state, "Status") == "paused" ||
                         PlanValue(state, "Status") == "cancelling") &&
                        int.TryParse(PlanValue(state, "ProcessId"), out pid) && pid > 0)
                    {
                        try
                        {
                            // GetProcessById throws when no process has that id, which the catch
                            // below treats as interrupted. ProcessName has no .exe suffix, so it
                            // is compared with "JaltaTec".
                            using (Process process = Process.GetProcessById(pid))
                            {
                                if (!process.ProcessName.Equals("JaltaTec",
                                    StringComparison.OrdinalIgnoreCase))
                                    state["Status"] = "interrupted";
                            }
                        }
                        catch
                        {
                            state["Status"] = "interrupted";
                        }
                    }

                    // Adds the run file's last write time in round-trip "o" format under a key
                    // starting with an underscore, beside the fields read from JSON.
                    state["_ReadWriteUtc"] = File.GetLastWriteTimeUtc(path).ToString("o");
                    return state;
                }
            }
            catch
            {
            }

            // A missing file or any read or parse failure gives an empty dictionary, which
            // RunLabel shows as "No run record yet".
            return new Dictionary<string, object>();
        }

        /// <summary>
        /// Parses with the invariant culture and RoundtripKind, so a value ending in Z is read as
        /// UTC and converted to local time. A value with no offset has an unspecified kind, which
        /// ToLocalTime also treats as UTC. Empty or unparsable input gives "Not recorded". The
        /// output uses the fixed pattern dd.MM.yyyy HH:mm:ss whatever the UI culture is.
        /// </summary>
        private string RunDate(string value)
        {
            DateTime utc;
            return DateTime.TryParse(value, CultureInfo.InvariantCulture,
                DateTimeStyles.RoundtripKind, out utc)
                ? utc.ToLocalTime().ToString("dd.MM.yyyy HH:mm:ss")
                : T("Not recorded", "Kayıt yok");
        }

        /// <summary>
        /// Maps the status string to a display label. For "running" it adds the Progress value when
        /// one is present; for example Progress 42 gives "Running · 42%". A missing or unknown
        /// status falls to the no-record label.
        /// </summary>
        private string RunLabel(Dictionary<string, object> state)
        {
            string st = PlanValue(state, "Status");
            return st == "cancelled" ? T("Cancelled", "İptal edildi")
                : st == "paused" ? T("Backup paused", "Yedek duraklatıldı")
                : st == "cancelling" ? T("Cancelling", "İptal ediliyor")
                : st == "unchanged" ? T("Unchanged · previous backup kept", "Değişiklik yok · önceki yedek korundu")
                : st == "success" ? T("Completed", "Tamamlandı")
                : st == "failed" ? T("Failed", "Başarısız")
                : st == "running" ? T("Running", "Çalışıyor") + (string.IsNullOrEmpty(PlanValue(state, "Progress")) ? "" : " · " + PlanValue(state, "Progress") + "%")
                : st == "interrupted" ? T("Interrupted", "Kesildi")
                : T("No run record yet", "Henüz çalışma kaydı yok");
        }

        /// <summary>
        /// Reads the run state again at click time. Error and Archive are appended as they are, and
        /// each becomes an empty line when the record does not have it.
        /// </summary>
        private void ShowPlanResult()
        {
            if (scheduleList.SelectedItems.Count == 0) return;
            Dictionary<string, object> plan =
                (Dictionary<string, object>)scheduleList.SelectedItems[0].Tag;
            Dictionary<string, object> state = ReadPlanRun(PlanValue(plan, "Id"));
            MessageBox.Show(this,
                T("Source: ", "Kaynak: ") + PlanSourceLabel(plan) + "\n" +
                T("Destination: ", "Hedef: ") + PlanValue(plan, "Folder") + "\n\n" +
                RunLabel(state) + "\n" + T("Started: ", "Başlangıç: ") +
                RunDate(PlanValue(state, "StartedUtc")) + "\n" +
                T("Finished: ", "Bitiş: ") +
                RunDate(PlanValue(state, "FinishedUtc")) + "\n\n" +
                PlanValue(state, "Error") + "\n" + PlanValue(state, "Archive"),
                T("Backup result", "Yedekleme sonucu"),
                MessageBoxButtons.OK, MessageBoxIcon.Information);
        }

        /// <summary>
        /// Accepts any enumerable Sources value and converts each element with Convert.ToString. A
        /// missing or null value gives an empty array. A value that is not enumerable makes the
        /// cast throw.
        /// </summary>
        private string[] PlanSources(Dictionary<string, object> p)
        {
            object v;
            return p != null && p.TryGetValue("Sources", out v) && v != null
                ? ((System.Collections.IEnumerable)v).Cast<object>().Select<object, string>(Convert.ToString).ToArray()
                : new string[0];
        }

        /// <summary>
        /// Kind "folder" shows the single Source path. Kind "files" shows a folder count for
        /// smart-user plans, the path itself when there is exactly one source, and otherwise a file
        /// count, which is "0 files" when there are none. Any other Kind is shown as a disk, by
        /// name and serial, or asks for the disk to be selected again when DiskUniqueId is empty.
        /// </summary>
        private string PlanSourceLabel(Dictionary<string, object> p)
        {
            if (PlanValue(p, "Kind") == "folder") return PlanValue(p, "Source");
            else if (PlanValue(p, "Kind") == "files")
            {
                string[] sources = PlanSources(p);
                return PlanValue(p, "SourceType") == "smart-user"
                    ? sources.Length + T(" folders · smart user backup", " klasör · akıllı kullanıcı yedeği")
                    : sources.Length == 1
                        ? sources[0] : sources.Length + T(" files", " dosya");
            }
            else
                return string.IsNullOrEmpty(PlanValue(p, "DiskUniqueId"))
                    ? T("Reselect source disk", "Kaynak yeniden seçilmeli")
                    : PlanValue(p, "DiskName") + " / " + PlanValue(p, "DiskSerial");
        }

        /// <summary>
        /// Runs JaltaTec.exe from the application's base folder with the given arguments and waits
        /// for it. The input string is written to its standard input. A run that takes longer than
        /// 60 seconds, or ends with a nonzero exit code, is turned into an exception for the
        /// caller. The wait blocks the calling thread.
        /// </summary>
        private void ExecuteSchedule(string args, string input)
        {
            var psi = new ProcessStartInfo(
                Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "JaltaTec.exe"), args)
            {
                UseShellExecute = false,
                CreateNoWindow = true,
                RedirectStandardInput = true,
                RedirectStandardOutput = true,
                RedirectStandardError = true,
                StandardOutputEncoding = Encoding.UTF8,
                StandardErrorEncoding = Encoding.UTF8
            };
            using (Process process = Process.Start(psi))
            {
                // Both output streams are read asynchronously before stdin is written and before
                // the wait. A child that fills a pipe buffer therefore cannot stall while this
                // side waits on it.
                Task<string> output = process.StandardOutput.ReadToEndAsync();
                Task<string> error = process.StandardError.ReadToEndAsync();
                process.StandardInput.Write(input);
                // Closing stdin signals end of input to the child, including when the input is the
                // empty string.
                process.StandardInput.Close();
                if (!process.WaitForExit(60000))
                {
                    try
                    {
                        // Kill can fail if the process exits in the meantime. That failure is
                        // ignored so the timeout exception is still thrown.
                        process.Kill();
                    }
                    catch
                    {
                    }

                    throw new TimeoutException(T("The schedule operation timed out.",
                        "Plan işlemi zaman aşımına uğradı."));
                }

                // The process has exited by this point, so the stderr read has completed. Its
                // text, possibly empty, becomes the exception message.
                if (process.ExitCode != 0) throw new System.Exception(error.Result);
            }
        }
    }
}
