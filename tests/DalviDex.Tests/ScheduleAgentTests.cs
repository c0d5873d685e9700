/*
 * Runs the schedule agent in-process through its Execute entry point and its public helpers:
 * Register, Apply, Options, Report, Command, Expired and the Store. Execute gets its standard
 * input as a string, and its output and error are collected into one string. Most tests save a
 * plan under a fresh random id, act on it, and delete the plan file, run record or task in a
 * finally block, so a failed assertion still leaves the machine-wide plans folder as it was.
 * Registered tasks are read back as XML files from Tasks\DalviDex under the test output directory.
 */
extern alias agent;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Text;
using System.Threading;
using Xunit;
using Agent = agent::JaltaTec.Program;
using Plan = agent::JaltaTec.Plan;
using Store = agent::JaltaTec.Store;
using Control = agent::DalviDex.OperationControl;

namespace DalviDex.Tests
{
    /// <summary>
    /// JaltaTec.exe, the schedule agent, through its own code. Plans live in the machine-wide plans folder, so each
    /// test uses a plan of its own name and removes it. The Task Scheduler stand-in (schtasks.exe in the test folder)
    /// is found through PATH, as on a user's machine. Other tests that read the plans folder can join the collection.
    /// </summary>
    [Collection("Plans folder")]
    public class ScheduleAgentTests
    {
        /// <summary>
        /// Runs once per test process, before the first test. The test output folder is put ahead
        /// of every other PATH entry, and the change lasts for the whole process, so child
        /// processes started later inherit it too.
        /// </summary>
        static ScheduleAgentTests() { Environment.SetEnvironmentVariable("PATH", AppDomain.CurrentDomain.BaseDirectory + Path.PathSeparator + Environment.GetEnvironmentVariable("PATH")); }

        /// <summary>
        /// Builds a complete files plan under an "agent-test-" id made from a GUID without hyphens,
        /// then saves it. The password field holds Store.Protect's output rather than the plain
        /// text. The caller must delete the plan file.
        /// </summary>
        static Plan Saved(string kind = "files")
        {
            var plan = new Plan { Id = "agent-test-" + Guid.NewGuid().ToString("N"), Kind = kind, Folder = Path.Combine(Path.GetTempPath(), "agent-test"), RetentionDays = 30, Schedule = "daily", At = "02:00", StartDate = "2026-12-14", Day = "MON", Sources = new[] { Path.GetTempPath() }, SourceType = "files", ProtectedPassword = Store.Protect("secret") };
            Store.Save(plan);
            return plan;
        }

        /// <summary>
        /// Runs the agent in-process and returns its exit code. Output and error are joined with
        /// output first, so an assertion can find a message on either stream.
        /// </summary>
        static int Send(out string output, string input, params string[] args)
        {
            var text = new StringWriter(); var error = new StringWriter();
            int code = Agent.Execute(args, new StringReader(input), text, error);
            output = text.ToString() + error.ToString();
            return code;
        }

        /// <summary>
        /// Throws if the plan has no task file, so a later Contains check on this text also proves
        /// that the task was written.
        /// </summary>
        static string TaskXml(string id) { return File.ReadAllText(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Tasks", "DalviDex", id + ".xml")); }

        [Fact]
        public void ListPrintsOneTabSeparatedRowPerPlan()
        {
            Plan plan = Saved();
            try
            {
                string output;
                Assert.Equal(0, Send(out output, "", "list"));
                // A row is the id, schedule, time, retention days and folder, each followed by a
                // tab, and the row ends with a line break. Contains is used because other plans
                // may also be listed from the machine-wide folder.
                Assert.Contains(plan.Id + "\tdaily\t02:00\t30\t" + plan.Folder + "\t" + Environment.NewLine, output);
            }
            finally { File.Delete(Store.FileFor(plan.Id)); }
        }

        [Fact]
        public void PauseAndResumeSwitchThePlanAndItsWindowsTask()
        {
            Plan plan = Saved(); string output;
            try
            {
                // The task must exist before --pause and --resume can switch it. In the task XML,
                // the quotes around the id in the arguments are escaped as &quot;.
                Agent.Register(plan);
                Assert.Contains("<Arguments>--run &quot;" + plan.Id + "&quot;</Arguments>", TaskXml(plan.Id));
                // Each command has to change two things: the saved plan's Paused flag and the
                // task's Enabled element. Both are checked after every command.
                Assert.Equal(0, Send(out output, "", "--pause", plan.Id));
                Assert.True(Store.Load(plan.Id).Paused);
                Assert.Contains("<Enabled>false</Enabled>", TaskXml(plan.Id));
                Assert.Equal(0, Send(out output, "", "--resume", plan.Id));
                Assert.False(Store.Load(plan.Id).Paused);
                Assert.Contains("<Enabled>true</Enabled>", TaskXml(plan.Id));
            }
            finally { Send(out output, "", "--remove", plan.Id); }
        }

        [Fact]
        public void RemoveDeletesThePlanAndItsWindowsTaskAndKeepsTheBackups()
        {
            // The archive name is the plan id, a timestamp and .dkf. It sits in the plan's folder
            // so the test can check that removal leaves archives in place.
            Plan plan = Saved(); string output, backup = Path.Combine(plan.Folder, plan.Id + "-20200101-000000.dkf");
            Directory.CreateDirectory(plan.Folder); File.WriteAllText(backup, "DKFILE01 archive");
            Agent.Register(plan);
            Assert.Equal(0, Send(out output, "", "--remove", plan.Id));
            Assert.False(File.Exists(Store.FileFor(plan.Id)));
            Assert.False(File.Exists(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Tasks", "DalviDex", plan.Id + ".xml")));
            Assert.True(File.Exists(backup));
            Directory.Delete(plan.Folder, true);
        }

        [Fact]
        public void RunNowReturnsAtOnceAndTheRunRecordsTheLicenceRefusal()
        {
            Plan plan = Saved(); string output;
            try
            {
                // The stopwatch runs from before the call. Execute must return within ten seconds
                // while the run itself continues in the background, so the test then polls for up
                // to a minute for the run record to appear.
                var clock = Stopwatch.StartNew();
                Assert.Equal(0, Send(out output, "", "--run-now", plan.Id));
                Assert.True(clock.Elapsed < TimeSpan.FromSeconds(10));
                string record = Agent.RunFile(plan.Id);
                while (!File.Exists(record) && clock.Elapsed < TimeSpan.FromSeconds(60)) Thread.Sleep(200);
                // The run record is JSON. Without a paid licence the run ends as failed, with the
                // agent's Licence text as its error and a finish time filled in.
                var run = new System.Web.Script.Serialization.JavaScriptSerializer().Deserialize<Dictionary<string, object>>(File.ReadAllText(record));
                Assert.Equal("failed", run["Status"]);
                Assert.Equal(Agent.Licence, run["Error"]);
                Assert.NotEqual("", run["FinishedUtc"]);
            }
            finally { File.Delete(Store.FileFor(plan.Id)); File.Delete(Agent.RunFile(plan.Id)); }
        }

        // --create, --create-folder and --update meet the same licence check before anything else.
        [Fact]
        public void CreateFilesIsRefusedWithTheLicenceMessage()
        {
            // These are the same options the next theory uses as its valid base, so exit code 1
            // comes from the licence check. Standard input carries the password line and then a
            // JSON array of paths.
            string id = "agent-test-" + Guid.NewGuid().ToString("N"), output;
            Assert.Equal(1, Send(out output, "secret\r\n[\"C:\\\\Data\"]\r\n", "--create-files", "--id", id, "--folder", Path.GetTempPath(), "--retention-days", "7", "--schedule", "daily", "--at", "02:00", "--start-date", "2026-12-14", "--source-type", "files"));
            Assert.Equal(Agent.Licence, output.Trim());
            // The refusal must not leave a plan file behind.
            Assert.False(File.Exists(Store.FileFor(id)));
        }

        [Theory]
        [InlineData("--retention-days", "0")]
        [InlineData("--schedule", "monthly")]
        [InlineData("--start-date", "2026-02-30")]
        [InlineData("--folder", "relative")]
        [InlineData("--split-bytes", "5")]
        [InlineData("--colour", "red")]
        public void InvalidOptionsAreRefusedBeforeAnythingIsSaved(string name, string value)
        {
            // Options keeps the last value of a repeated option, as
            // OptionsMapToThePlanAndNeedTheirValues shows with --deduplicate. An appended pair
            // such as --schedule monthly therefore replaces the valid value, while --split-bytes
            // and --colour are added as new options.
            var args = new List<string> { "--create-files", "--id", "x", "--folder", Path.GetTempPath(), "--retention-days", "7", "--schedule", "daily", "--at", "02:00", "--start-date", "2026-12-14", "--source-type", "files" };
            args.AddRange(new[] { name, value });
            // Only Apply is called and nothing reaches the Store, so each case checks that the
            // refusal happens during validation itself.
            Assert.Throws<ArgumentException>(() => Agent.Apply(new Plan { Kind = "files" }, Agent.Options(args.ToArray()), true));
        }

        [Fact]
        public void OptionsMapToThePlanAndNeedTheirValues()
        {
            var plan = new Plan { Kind = "disk" };
            // The time "21.30" is stored as "21:30". Of the two --deduplicate values the later
            // false wins, and --disk and --expected-id fill the disk fields.
            Agent.Apply(plan, Agent.Options(new[] { "--create", "--id", "D", "--folder", Path.GetTempPath(), "--retention-days", "14", "--schedule", "weekly", "--at", "21.30", "--start-date", "2026-12-14", "--deduplicate", "true", "--deduplicate", "false", "--disk", "2", "--expected-id", "U-1" }), true);
            Assert.Equal("21:30", plan.At);
            Assert.False(plan.Deduplicate);
            Assert.Equal(2, plan.Disk);
            Assert.Equal("U-1", plan.DiskUniqueId);
            // The same disk plan without --disk and --expected-id is refused.
            Assert.Throws<ArgumentException>(() => Agent.Apply(new Plan { Kind = "disk" }, Agent.Options(new[] { "--create", "--id", "D", "--folder", Path.GetTempPath(), "--retention-days", "14", "--schedule", "weekly", "--at", "21:30", "--start-date", "2026-12-14" }), true));
            // An option given last with no value after it fails in Options, before Apply runs.
            Assert.Throws<ArgumentException>(() => Agent.Options(new[] { "--create", "--id" }));
        }

        [Fact]
        public void PlanIdsCannotLeaveThePlansFolderOrPoseAsAnotherPlan()
        {
            string output;
            // A path that steps out of the folder and an empty id are both refused when the file
            // name is built.
            Assert.Throws<ArgumentException>(() => Store.FileFor("../x"));
            Assert.Throws<ArgumentException>(() => Store.FileFor(""));
            // From the command line, the same refusal becomes exit code 1 plus the message text.
            Assert.Equal(1, Send(out output, "", "--pause", "../x"));
            Assert.Contains("Invalid schedule ID.", output);
            // The copy keeps the original plan's content under a new file name. Load throws
            // InvalidDataException for it, so a plan file only loads under the id it was saved
            // with.
            Plan plan = Saved(); string copy = Store.FileFor(plan.Id + "-copy");
            try
            {
                File.Copy(Store.FileFor(plan.Id), copy);
                Assert.Throws<InvalidDataException>(() => Store.Load(plan.Id + "-copy"));
            }
            finally { File.Delete(copy); File.Delete(Store.FileFor(plan.Id)); }
        }

        [Fact]
        public void EngineLinesSetTheRunStatesAndProgressTheWindowReads()
        {
            // The control is written to later in the test and is always removed in finally.
            string control = Control.Create(true);
            try
            {
                var run = new Dictionary<string, object> { { "Status", "running" } };
                // A state line sets Status directly to the value after the equals sign.
                Agent.Report(run, "DALVIDEX_STATE=paused", control);
                Assert.Equal("paused", run["Status"]);
                Agent.Report(run, "DALVIDEX_STATE=running", control);
                Assert.Equal("running", run["Status"]);
                // Progress is done over total as a percent: 50 of 200 gives 25. The total is kept
                // as a long in TotalBytes.
                Agent.Report(run, "DALVIDEX_PROGRESS={\"done\":50,\"total\":200}", control);
                Assert.Equal(25, run["Progress"]); Assert.Equal(200L, run["TotalBytes"]);
                Agent.Report(run, "DALVIDEX_DETAIL={\"phase\":\"backup\",\"file\":\"a.txt\"}", control);
                Assert.Equal("backup", run["Phase"]); Assert.Equal("a.txt", run["CurrentFile"]);
                // A plain engine line that ends in a percent also sets Progress, here to 42.
                Agent.Report(run, "Backing up 42%", control);
                Assert.Equal(42, run["Progress"]);
                // Once "cancel" is in the control, the next reported line turns the status into
                // cancelling.
                Control.Write(control, "cancel");
                Agent.Report(run, "Backing up 43%", control);
                Assert.Equal("cancelling", run["Status"]);
            }
            finally { Control.Remove(control); }
        }

        [Fact]
        public void EachPlanKindGetsTheEngineCommandTheWindowSends()
        {
            // A disk plan gets --take-offline plus the quoted expected id and output name. Its
            // input is the line "DISK 1" followed by the password, each ending in CRLF.
            string[] disk = Agent.Command(new Plan { Kind = "disk", Disk = 1, DiskUniqueId = "U-1", Mode = "smart", Compression = "balanced" }, "pw", "D-1.dk2");
            Assert.Equal("--password-stdin create --take-offline --disk 1 --expected-id \"U-1\" --out \"D-1.dk2\" --mode smart --compression balanced", disk[0]);
            Assert.Equal("DISK 1\r\npw\r\n", disk[1]);
            // For a files plan, --split-bytes comes before --password-stdin and each source is
            // quoted after the output. The input is the password line alone.
            string[] files = Agent.Command(new Plan { Kind = "files", Sources = new[] { "a b", "c" }, SplitBytes = 1048576 }, "pw", "F.dkf");
            Assert.Equal("--split-bytes 1048576 --password-stdin file-backup --out \"F.dkf\" \"a b\" \"c\"", files[0]);
            Assert.Equal("pw\r\n", files[1]);
            // A folder plan passes its single Source as the only path. With SplitBytes left unset,
            // no --split-bytes option appears.
            Assert.Equal("--password-stdin file-backup --out \"C.dkf\" \"Cloud\"", Agent.Command(new Plan { Kind = "folder", Source = "Cloud" }, "pw", "C.dkf")[0]);
        }

        [Fact]
        public void RetentionChoosesOnlyThisPlansCompletedArchivesOlderThanItsDays()
        {
            // The 32-character id is used in the part names and in the manifests of the split
            // archives.
            string folder = Path.Combine(Path.GetTempPath(), "agent-retention-" + Guid.NewGuid().ToString("N")), id = new string('a', 32);
            Directory.CreateDirectory(folder);
            try
            {
                // Every file is dated 30 days back, well past the plan's 7 retention days, unless
                // it is re-dated afterwards.
                Func<string, string, string> write = (name, text) => { string path = Path.Combine(folder, name); File.WriteAllText(path, text); File.SetLastWriteTimeUtc(path, DateTime.UtcNow.AddDays(-30)); return path; };
                string plain = write("R-20200101-000000.dkf", "DKFILE01 archive");
                string part = write("R-20200102-000000.dk2." + id + ".part000001", "data");
                // This manifest lists the part written just above, so the archive is complete and
                // both the manifest and its part should expire.
                string split = write("R-20200102-000000.dk2", "SDSXSPL1{\"base\":\"R-20200102-000000.dk2\",\"id\":\"" + id + "\",\"version\":1,\"parts\":[{\"name\":\"R-20200102-000000.dk2." + id + ".part000001\",\"size\":4,\"sha256\":\"" + new string('b', 64) + "\"}],\"total\":4}");
                // Its listed part is never written, and the expected result leaves this archive
                // out.
                write("R-20200103-000000.dk2", "SDSXSPL1{\"base\":\"R-20200103-000000.dk2\",\"id\":\"" + id + "\",\"version\":1,\"parts\":[{\"name\":\"R-20200103-000000.dk2." + id + ".part000001\",\"size\":4,\"sha256\":\"" + new string('b', 64) + "\"}],\"total\":4}");
                write("Other-20200101-000000.dkf", "DKFILE01 archive");
                // The plan id "R-2" also starts with "R-", but its archive must not count as one
                // of plan R's.
                write("R-2-20200101-000000.dkf", "DKFILE01 archive");
                // This file is passed in as the current archive, and it is kept even though it is
                // old.
                string current = write("R-20200104-000000.dkf", "DKFILE01 archive");
                // Re-dated to 6 days back, which is inside the 7 days, so it stays.
                File.SetLastWriteTimeUtc(write("R-20200105-000000.dkf", "DKFILE01 archive"), DateTime.UtcNow.AddDays(-6));
                var expired = Agent.Expired(new Plan { Id = "R", Folder = folder, RetentionDays = 7 }, current, DateTime.UtcNow);
                // Ordinal order puts the plain .dkf first, then the .dk2 manifest, then its longer
                // .part name, which matches the expected array.
                expired.Sort(StringComparer.Ordinal);
                Assert.Equal(new[] { plain, split, part }, expired.ToArray());
            }
            finally { Directory.Delete(folder, true); }
        }
    }
}
