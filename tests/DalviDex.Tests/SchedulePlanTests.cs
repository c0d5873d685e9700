/*
 * Tests the main window's schedule features against plan files and run records written directly
 * through the agent's Store and run-file path, and reaches the window's private members through
 * the FormTesting helpers. One MainForm is built on first use and kept in a static field for every
 * later test. Each test instance starts a 50 ms timer that records every other visible form as
 * title and texts in seen, then answers it, so dialogs the window opens do not block the test.
 * Plans are saved under fresh ids into a per-test temp folder, and Dispose deletes each plan file,
 * run record and task file by the collected ids, then the folder.
 */
extern alias agent;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text.RegularExpressions;
using System.Threading;
using System.Web.Script.Serialization;
using System.Windows.Forms;
using Xunit;
using static DalviDex.Tests.FormTesting;
using Agent = agent::JaltaTec.Program;
using Plan = agent::JaltaTec.Plan;
using Store = agent::JaltaTec.Store;

namespace DalviDex.Tests
{
    /// <summary>
    /// The backup plans in the main window (Automatic Backup, the Smart Backup card, Backup health) over plans and
    /// run records as the agent writes them, and the pieces the plan editor's Save runs (the editor itself is behind
    /// the licence gate). Plans are machine-wide: each test uses plans of its own names and removes them.
    /// </summary>
    [Collection("Plans folder")]
    public class SchedulePlanTests : IDisposable
    {
        /// <summary>
        /// As in the agent tests, the test output folder is put first on PATH for the whole
        /// process.
        /// </summary>
        static SchedulePlanTests() { Environment.SetEnvironmentVariable("PATH", AppDomain.CurrentDomain.BaseDirectory + Path.PathSeparator + Environment.GetEnvironmentVariable("PATH")); }
        // One main window for all these tests, as in the program: a closed window's timers would go on ticking.
        static MainForm shared;
        /// <summary>
        /// Always the shared window, assigned in the constructor.
        /// </summary>
        readonly MainForm form;
        /// <summary>
        /// A Windows Forms timer ticks on the UI thread, including while a modal dialog's message
        /// loop is running, and that is when dialogs get answered.
        /// </summary>
        readonly System.Windows.Forms.Timer dialogs = new System.Windows.Forms.Timer { Interval = 50 };
        /// <summary>
        /// seen gets an entry on every tick while a dialog stays visible, so one dialog can appear
        /// more than once. ids lists every plan Dispose must clean up.
        /// </summary>
        readonly List<string> seen = new List<string>(), ids = new List<string>();
        /// <summary>
        /// Unique per test instance. It serves as the plan folder, the folder source and the parent
        /// of the files sources.
        /// </summary>
        readonly string work = Path.Combine(Path.GetTempPath(), "plan-test-" + Guid.NewGuid().ToString("N"));
        // What the open dialog is given: a button to press ("Yes", "OK") or its own inspection.
        Action<Form> answer = f => Press(f, "Yes", "OK");

        public SchedulePlanTests()
        {
            Directory.CreateDirectory(work);
            // Application.OpenForms is copied to an array first, because answering a dialog can
            // close it and change the collection while it is being enumerated.
            dialogs.Tick += delegate { foreach (Form f in Application.OpenForms.Cast<Form>().ToArray()) if (!(f is MainForm) && f.Visible) { seen.Add(f.Text + "|" + Texts(f)); answer(f); } };
            dialogs.Start();
            // Only the first test builds the window. The DALVIDEX_STANDIN_DISKS variable is set to
            // an existing folder beforehand and stays set for the rest of the run.
            if (shared == null)
            {
                string disks = Path.Combine(Path.GetTempPath(), "plan-test-disks"); Directory.CreateDirectory(disks);
                Environment.SetEnvironmentVariable("DALVIDEX_STANDIN_DISKS", disks);
                shared = new MainForm(false, null); shared.Show();
            }
            // Waits, with a limit of 60, until the window's private busy field is false, so no
            // earlier work of the shared window is still running when a test starts.
            form = shared; Pump(() => !Get<bool>(form, "busy"), 60);
        }
        public void Dispose()
        {
            // The timer is stopped first so no dialog handler runs during cleanup. File.Delete
            // does nothing for a missing file, so plans a test already removed cause no error
            // here.
            dialogs.Stop(); dialogs.Dispose();
            foreach (string id in ids) { File.Delete(Store.FileFor(id)); File.Delete(Agent.RunFile(id)); File.Delete(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Tasks", "DalviDex", id + ".xml")); }
            Directory.Delete(work, true);
        }

        /// <summary>
        /// Searches only the form's direct child buttons and clicks the first whose text is among
        /// the given texts. If there is none, the form is closed, so an unexpected dialog still
        /// goes away.
        /// </summary>
        static void Press(Form f, params string[] texts) { var b = f.Controls.OfType<Button>().FirstOrDefault(x => texts.Contains(x.Text)); if (b != null) b.PerformClick(); else f.Close(); }
        // A plan saved by the agent's own store, with a run record when a status is given.
        Plan Saved(string kind, string status = null, bool paused = false, string sourceType = null, string error = "")
        {
            // Disk plans get the usb schedule and all other kinds get weekly. The protected
            // password is an empty string, and the id is recorded for Dispose only after the save.
            var plan = new Plan { Id = "plan-test-" + Guid.NewGuid().ToString("N"), Kind = kind, Folder = work, RetentionDays = 14, Schedule = kind == "disk" ? "usb" : "weekly", At = "02:00", StartDate = "2026-12-14", Day = "MON", Paused = paused, SourceType = sourceType, ProtectedPassword = "", ProtectionMode = "password" };
            if (kind == "folder") plan.Source = work;
            if (kind == "files") plan.Sources = new[] { Path.Combine(work, "a"), Path.Combine(work, "b") };
            if (kind == "disk") { plan.Disk = 3; plan.DiskUniqueId = "UID-3"; plan.DiskName = "Test HDD"; plan.DiskSerial = "S3"; }
            Store.Save(plan); ids.Add(plan.Id);
            if (status != null) Record(plan.Id, status, error: error);
            return plan;
        }
        /// <summary>
        /// Fixed start and finish times, progress 42 and archive A.dkf. A null pid is written as 0,
        /// and LastSuccessUtc is added only for a success record.
        /// </summary>
        static void Record(string id, string status, object pid = null, string error = "")
        {
            var run = new Dictionary<string, object> { { "Status", status }, { "ProcessId", pid ?? 0 }, { "Progress", 42 }, { "StartedUtc", "2026-12-01T08:00:00.0000000Z" }, { "FinishedUtc", "2026-12-01T08:30:00.0000000Z" }, { "Error", error }, { "Archive", "A.dkf" } };
            if (status == "success") run["LastSuccessUtc"] = "2026-12-01T08:30:00.0000000Z";
            File.WriteAllText(Agent.RunFile(id), new JavaScriptSerializer().Serialize(run));
        }
        ListView List { get { return Get<ListView>(form, "scheduleList"); } }
        /// <summary>
        /// Returns every cell of the row whose first column equals the id, or null when no row has
        /// that id.
        /// </summary>
        string[] Row(string id) { var item = List.Items.Cast<ListViewItem>().FirstOrDefault(i => i.Text == id); return item == null ? null : item.SubItems.Cast<ListViewItem.ListViewSubItem>().Select(s => s.Text).ToArray(); }
        /// <summary>
        /// Selects exactly that row and clears the selection of every other row.
        /// </summary>
        void Select(string id) { foreach (ListViewItem item in List.Items) item.Selected = item.Text == id; }
        /// <summary>
        /// Raises Click on the first button anywhere in the window with that text by calling its
        /// protected OnClick method through reflection. DoEvents then processes the messages the
        /// click queued.
        /// </summary>
        void Click(string text) { typeof(Button).GetMethod("OnClick", All).Invoke(Descendants(form).OfType<Button>().First(b => b.Text == text), new object[] { EventArgs.Empty }); Application.DoEvents(); }
        void Page(string name) { Call(form, "ShowPage", name); }
        /// <summary>
        /// The list and the result dialog show local time as day.month.year with a 24-hour clock.
        /// </summary>
        static string Local(string utc) { return DateTime.Parse(utc, null, System.Globalization.DateTimeStyles.RoundtripKind).ToLocalTime().ToString("dd.MM.yyyy HH:mm:ss"); }

        [Fact]
        public void AutomaticBackupListsEveryPlanWithItsStateAndLastRun()
        {
            // The three plans are a smart files plan with a successful run, a paused folder plan
            // with no run record, and a disk plan whose run failed.
            Plan smart = Saved("files", "success", sourceType: "smart-user"), folder = Saved("folder", paused: true), disk = Saved("disk", "failed");
            Page("Automatic Backup");
            // The two sources are shown as "2 folders" together with the smart type, the last-run
            // column holds the local start time, and the next run is the start date plus the time.
            // The last column is the retention days.
            Assert.Equal(new[] { smart.Id, "2 folders · smart user backup", "Enabled", "Completed", Local("2026-12-01T08:00:00Z"), work, "Weekly", "2026-12-14 02:00", "14" }, Row(smart.Id));
            // With no run record, the status and time columns fall back to their "not yet" texts.
            Assert.Equal(new[] { work, "Paused", "No run record yet", "Not recorded" }, Row(folder.Id).Skip(1).Take(4));
            // A disk plan's source column shows its disk name and serial.
            Assert.Equal(new[] { "Test HDD / S3", "Enabled", "Failed" }, Row(disk.Id).Skip(1).Take(3));
            Assert.Equal("When USB is connected", Row(disk.Id)[6]);
        }

        [Fact]
        public void TheListReadsTheRunRecordsAgainEveryFiveSeconds()
        {
            Plan plan = Saved("folder");
            Page("Automatic Backup");
            Select(plan.Id);
            Record(plan.Id, "unchanged");
            // The rewritten record must reach the row with no user action, and a limit of 12
            // allows more than one refresh. The selection must then still be on the same row.
            Pump(() => Row(plan.Id)[3] == "Unchanged · previous backup kept", 12);
            Assert.True(List.Items.Cast<ListViewItem>().Single(i => i.Text == plan.Id).Selected);
        }

        [Fact]
        public void CancelSelectedPlanRemovesThePlanAndItsTaskThroughTheAgent()
        {
            Plan plan = Saved("folder"); Agent.Register(plan);
            Page("Automatic Backup"); Select(plan.Id);
            // The timer answers the confirmation with Yes. The plan file, the task file and the
            // list row must all be gone afterwards.
            Click("Cancel selected plan");
            Assert.Contains(seen, s => s.StartsWith("Cancel backup plan|") && s.Contains(plan.Id));
            Assert.False(File.Exists(Store.FileFor(plan.Id)));
            Assert.False(File.Exists(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Tasks", "DalviDex", plan.Id + ".xml")));
            Assert.Null(Row(plan.Id));
        }

        [Fact]
        public void PauseResumeSwitchesThePlanThroughTheAgent()
        {
            Plan plan = Saved("files"); Agent.Register(plan);
            Page("Automatic Backup"); Select(plan.Id);
            Click("Pause / resume");
            Assert.True(Store.Load(plan.Id).Paused);
            // Column 2 is the plan state. Before the second click the row is selected again.
            Assert.Equal("Paused", Row(plan.Id)[2]);
            Select(plan.Id); Click("Pause / resume");
            Assert.False(Store.Load(plan.Id).Paused);
            Assert.Equal("Enabled", Row(plan.Id)[2]);
        }

        [Fact]
        public void RunNowStartsThePlanInTheAgentAndTheListShowsItsRun()
        {
            Plan plan = Saved("files"); Agent.Register(plan);
            Page("Automatic Backup"); Select(plan.Id);
            Click("Run now");
            // The start confirmation is answered by the timer, and the run then continues in the
            // agent.
            Assert.Contains(seen, s => s.StartsWith("Start backup|"));
            // Without a paid licence the agent's run ends at its licence refusal, which the list then shows.
            Pump(() => Row(plan.Id)[3] == "Failed", 60);
            // ReadPlanRun gives the error the agent recorded, which must be the licence text
            // itself.
            Assert.Equal(Agent.Licence, Convert.ToString(((Dictionary<string, object>)Call(form, "ReadPlanRun", plan.Id))["Error"]));
        }

        [Fact]
        public void ViewResultShowsTheLastRunOfTheSelectedPlan()
        {
            Plan plan = Saved("folder", "failed", error: "The destination is full.");
            Page("Automatic Backup"); Select(plan.Id);
            Click("View result");
            // Single: the result dialog must have been seen exactly once.
            string box = seen.Single(s => s.StartsWith("Backup result|"));
            // The result text must hold the plan's source, the status, local start and finish
            // times, the recorded error and the archive name.
            foreach (string part in new[] { "Source: " + work, "Failed", "Started: " + Local("2026-12-01T08:00:00Z"), "Finished: " + Local("2026-12-01T08:30:00Z"), "The destination is full.", "A.dkf" }) Assert.Contains(part, box);
        }

        [Fact]
        public void SmartBackupCardFollowsThePausedStateOfTheSmartPlans()
        {
            Plan plan = Saved("files", paused: true, sourceType: "smart-user");
            // Page is called again on every read, so the label reflects the plan as it is saved at
            // that moment.
            Func<string> title = () => { Page("Smart Backup"); return Descendants(form).OfType<Label>().First(l => l.Text.StartsWith("SMART BACKUP")).Text; };
            Assert.Equal("SMART BACKUP IS PAUSED", title());
            plan.Paused = false; Store.Save(plan);
            Assert.Equal("SMART BACKUP IS ACTIVE", title());
            Assert.Contains(Descendants(form).OfType<Button>(), b => b.Text == "Manage Smart Backup");
        }

        [Fact]
        public void BackupHealthListsThePlansWithTheirLastSuccessAndMarksAFailedRunAndTheVerificationRecords()
        {
            Plan good = Saved("folder", "success"), bad = Saved("files", "failed");
            string archive = Path.Combine(work, "checked.dkf"), check = null; File.WriteAllText(archive, "DKFILE01");
            var rows = new Dictionary<string, ListViewItem>();
            // The answer is replaced so the health dialog is read before being closed. Its first
            // list gives the plan rows keyed by id, and its second list gives the verification row
            // for the archive.
            answer = f =>
            {
                var lists = Descendants(f).OfType<ListView>().ToList();
                foreach (ListViewItem item in lists[0].Items) rows[item.Text] = item;
                check = lists[1].Items.Cast<ListViewItem>().Where(i => i.Text == archive).Select(i => i.SubItems[2].Text + "|" + i.SubItems[3].Text).SingleOrDefault();
                f.Close();
            };
            // The verification record is written before the dialog opens, and its file is deleted
            // in finally whatever the outcome.
            ReliabilityData.Record(archive, "verified");
            // Called as the window's event handler, with a null sender.
            try { Call(form, "ShowBackupHealth", null, EventArgs.Empty); }
            finally { File.Delete(Path.Combine(ReliabilityData.Root, ReliabilityData.Id(archive) + ".json")); }
            Assert.Equal("Verified|Recorded size/date match", check);
            // Columns 1 to 3 are the state, the last status, and the local time of LastSuccessUtc,
            // which Record sets to the finish time rather than the start time.
            Assert.Equal(new[] { "Enabled", "Completed", Local("2026-12-01T08:30:00Z") }, rows[good.Id].SubItems.Cast<ListViewItem.ListViewSubItem>().Skip(1).Take(3).Select(s => s.Text));
            Assert.Equal("Failed", rows[bad.Id].SubItems[2].Text);
            Assert.Equal(System.Drawing.Color.DarkRed, rows[bad.Id].ForeColor);
            Assert.NotEqual(System.Drawing.Color.DarkRed, rows[good.Id].ForeColor);
        }

        [Fact]
        public void ALiveStateWhoseAgentIsGoneReadsAsInterrupted()
        {
            Plan plan = Saved("folder");
            Func<string> status = () => Convert.ToString(((Dictionary<string, object>)Call(form, "ReadPlanRun", plan.Id))["Status"]);
            // For every live state, a process id that cannot exist and the test's own process id
            // both read as interrupted.
            foreach (string state in new[] { "running", "paused", "cancelling" })
            {
                Record(plan.Id, state, int.MaxValue); Assert.Equal("interrupted", status());
                // A process that lives but is not the agent does not keep the run alive either.
                Record(plan.Id, state, Process.GetCurrentProcess().Id); Assert.Equal("interrupted", status());
            }
            // A finished status stays as recorded whatever its process id.
            Record(plan.Id, "success", int.MaxValue); Assert.Equal("success", status());
            // An id with no run record gives an empty dictionary, not null.
            Assert.Empty((Dictionary<string, object>)Call(form, "ReadPlanRun", "plan-test-none"));
            // A running label includes the percent, here "Running · 42%".
            Assert.Equal("Running · 42%", Call(form, "RunLabel", new Dictionary<string, object> { { "Status", "running" }, { "Progress", 42 } }));
            Assert.Equal("Interrupted", Call(form, "RunLabel", new Dictionary<string, object> { { "Status", "interrupted" } }));
        }

        // The editor's choice for the agent, as Save settles it before registering.
        object Wizard(int kind, string protection = null, bool smart = false, string disk = null)
        {
            // Creates the private ScheduleWizard and sets its public fields by name. From the
            // tests below, kind 0 with a disk source gives a --create command, 1 gives
            // --create-folder, and 2 gives --create-files or --update.
            var type = typeof(MainForm).GetNestedType("ScheduleWizard", All); object plan = Activator.CreateInstance(type);
            Action<string, object> set = (n, v) => type.GetField(n).SetValue(plan, v);
            set("form", form); set("kind", kind); set("smart", smart); set("protection", protection); set("planSplitBytes", 536870912L);
            set("selectedPaths", new List<string> { Path.Combine(work, "a"), Path.Combine(work, "b") });
            // A disk source is a ScheduleDiskChoice built from the disk number, "UID-" plus the
            // number, and "Disk " plus the number.
            if (disk != null) set("source", Activator.CreateInstance(typeof(MainForm).GetNestedType("ScheduleDiskChoice", All), disk, "UID-" + disk, "Disk " + disk));
            return plan;
        }
        static Type Registrar { get { return typeof(MainForm).GetNestedType("TaskRegistrar", All); } }
        /// <summary>
        /// Every call uses plan name "Plan 1", folder work, a weekly schedule at one fixed time and
        /// 14 retention days. Only source, cloud, editing and split vary between calls.
        /// </summary>
        string[] Command(object plan, string source, bool cloud, string editing, bool split = true) { return (string[])Call(Registrar, "Command", plan, "Plan 1", source, work, "weekly", new DateTime(2026, 12, 15, 21, 5, 0), 14, true, cloud, null, true, split, editing); }
        /// <summary>
        /// A quoted run becomes one argument without its quotes, and anything else splits at
        /// whitespace. An empty pair of quotes therefore yields an empty argument: --stop-services
        /// "" gives "--stop-services" and "".
        /// </summary>
        static string[] Args(string command) { return Regex.Matches(command, "\"([^\"]*)\"|(\\S+)").Cast<Match>().Select(m => m.Groups[1].Success ? m.Groups[1].Value : m.Groups[2].Value).ToArray(); }
        // The agent's own option check must take the command, and gives the plan the fields of its kind.
        static Plan Accepted(string command, string kind)
        {
            // Deduplicate starts as true so a parsed false shows up. The create flag is false only
            // when the command is --update.
            string[] args = Args(command); var plan = new Plan { Kind = kind, Deduplicate = true };
            Agent.Apply(plan, Agent.Options(args), args[0] != "--update");
            return plan;
        }

        [Fact]
        public void EachPlanKindGetsTheAgentCommandAndInputItNeeds()
        {
            // The shared middle of every command. The start date and --day TUE both come from the
            // fixed time, which is formatted as HH:mm.
            string head = " --id \"Plan 1\" --folder " + WindowsCommandLine.Quote(work) + " --retention-days 14 --schedule weekly --at " + new DateTime(2026, 12, 15, 21, 5, 0).ToString("HH:mm") + " --start-date 2026-12-15 --day TUE --idle-only true --split-bytes 536870912 --deduplicate true --google-drive false";
            // The selected paths travel as one JSON array line after any protection line.
            string paths = new JavaScriptSerializer().Serialize(new[] { Path.Combine(work, "a"), Path.Combine(work, "b") }) + Environment.NewLine;

            string[] disk = Command(Wizard(0, "pw", disk: "2"), "", false, null);
            // The disk command has the disk options appended, and the protection is its only input
            // line.
            Assert.Equal(new[] { "--create" + head + " --disk 2 --expected-id \"UID-2\" --mode smart --compression balanced", "pw" + Environment.NewLine }, disk);
            // The agent's own parser must accept the command and set the disk number, unique id
            // and split size.
            Plan saved = Accepted(disk[0], "disk"); Assert.Equal(2, saved.Disk); Assert.Equal("UID-2", saved.DiskUniqueId); Assert.Equal(536870912L, saved.SplitBytes);

            // An encryption-only key turns deduplication off; the selected paths follow the key on standard input.
            string[] files = Command(Wizard(2, "SDXLOCK2:abc"), Path.Combine(work, "a"), false, null);
            Assert.Equal(new[] { "--create-files" + head + " --deduplicate false --source-type files --stop-services \"\"", "SDXLOCK2:abc" + Environment.NewLine + paths }, files);
            Assert.False(Accepted(files[0], "files").Deduplicate);

            // With split off and cloud on, the command has --split-bytes 0 and ends with the
            // source and a state file named after the plan under the common application data
            // folder.
            string[] cloud = Command(Wizard(1, "pw"), work, true, null, false);
            Assert.EndsWith(" --source " + WindowsCommandLine.Quote(work) + " --stop-services \"\" --state " + WindowsCommandLine.Quote(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "DalviDex", "Incremental", "Plan 1.json")), cloud[0]);
            Assert.StartsWith("--create-folder", cloud[0]); Assert.Contains("--split-bytes 0 ", cloud[0]);
            Assert.Equal(work, Accepted(cloud[0], "folder").Source);

            // An update sends no protection unless one replaces it; the paths still go along.
            string[] smart = Command(Wizard(2, smart: true), Path.Combine(work, "a"), false, "Plan 1");
            Assert.Equal(new[] { "--update" + head + " --source-type smart-user --stop-services \"\"", paths }, smart);
            Assert.Equal("smart-user", Accepted(smart[0], "files").SourceType);
            // A new protection on an update adds --replace-protection true and is sent on the
            // first input line, before the paths.
            string[] replaced = Command(Wizard(2, "new-pw"), Path.Combine(work, "a"), false, "Plan 1");
            Assert.Contains(" --replace-protection true --source-type files", replaced[0]);
            Assert.Equal("new-pw" + Environment.NewLine + paths, replaced[1]);
        }

        [Fact]
        public void SaveEndsAtTheAgentAndTheAgentsRefusalComesBackToTheEditor()
        {
            // prepareTask is a private field of the window. The test expects Register's failure to
            // come back out of RunOnNewTask as an exception.
            object plan = Wizard(2, "pw"); var prepare = typeof(MainForm).GetField("prepareTask", All).GetValue(form);
            Action register = () => Call(Registrar, "Register", plan, "plan-test-save", Path.Combine(work, "a"), work, "daily", DateTime.Now.AddHours(1), 14, false, false, null, true, false, null);
            // Without a paid licence JaltaTec.exe refuses the create; the registration task hands its message back.
            var refused = Assert.ThrowsAny<Exception>(() => Call(prepare, "RunOnNewTask", register));
            // The exception message is the agent's licence text, and no plan file is saved.
            Assert.Equal(Agent.Licence, refused.Message.Trim());
            Assert.False(File.Exists(Store.FileFor("plan-test-save")));
        }

        [Fact]
        public void ASourceThatAnotherPlanBacksUpIsRefusedExceptForThePlanItself()
        {
            Plan plan = Saved("folder");
            // A path with a trailing separator still matches the plan's source folder, and the
            // warning dialog names that plan.
            Assert.True((bool)Call(form, "IsAlreadyScheduled", work + Path.DirectorySeparatorChar, form, null));
            Assert.Contains(seen, s => s.Contains(plan.Id));
            // Giving the plan's own id as the edited plan lets its own source pass.
            Assert.False((bool)Call(form, "IsAlreadyScheduled", work, form, plan.Id));
            // A path under the source is not refused.
            Assert.False((bool)Call(form, "IsAlreadyScheduled", Path.Combine(work, "other"), form, null));
        }

        [Fact]
        public void SourcesAreSizedUpToTheirLimitWithoutFollowingLinks()
        {
            Directory.CreateDirectory(Path.Combine(work, "a", "deep"));
            // Three 10-byte files, one of them in a subfolder, plus a symbolic link back to the
            // folder itself.
            for (int i = 0; i < 3; i++) File.WriteAllBytes(Path.Combine(work, "a", i == 2 ? "deep" : "", i + ".bin"), new byte[10]);
            Process.Start("ln", "-s " + Path.Combine(work, "a") + " " + Path.Combine(work, "a", "link")).WaitForExit();
            // The estimate is 30, so the link is not followed.
            Assert.Equal(30, BackupSizeEstimator.Estimate(Path.Combine(work, "a"), false));
            // The capped estimate stops once the total passes 15, so it lands between 16 and 20
            // instead of 30.
            Assert.InRange(BackupSizeEstimator.EstimateCapped(Path.Combine(work, "a"), 15, false), 16, 20);
            // A missing folder is sized as 0, not as an error.
            Assert.Equal(new long[] { 30, 0 }, (long[])Call(form, "EstimateFolders", new[] { Path.Combine(work, "a"), Path.Combine(work, "missing") }, CancellationToken.None));
            Assert.True(BackupFileLimits.Allows(work, BackupFileLimits.FileSourceBytes));
            // A files source is allowed up to exactly FileSourceBytes and refused one byte over. A
            // physical drive path is allowed at any size.
            Assert.False(BackupFileLimits.Allows(work, BackupFileLimits.FileSourceBytes + 1));
            Assert.True(BackupFileLimits.Allows(@"\\.\PhysicalDrive2", long.MaxValue));
        }
    }
}
