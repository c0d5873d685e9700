/*
 * Tests the setup program end to end, plus InstallTransaction and SetupCoordination reached
 * through the "setup" extern alias. Each test instance makes its own temporary root, builds all
 * its folders there with Folder, and deletes the root on Dispose. One test runs the setup
 * executable as a child process. The others call Apply, WaitReady and InstallWithRetry directly,
 * with delegates that script their inputs.
 */
extern alias setup;
using System;
using System.Collections.Generic;
using System.IO;
using Xunit;
using InstallTransaction = setup::InstallTransaction;
using SetupCoordination = setup::SetupCoordination;

namespace DalviDex.Tests
{
    public class SetupTests : IDisposable
    {
        /// <summary>
        /// xUnit creates a new instance for each test, so the fresh GUID gives every test a
        /// separate root.
        /// </summary>
        readonly string root = Path.Combine(Path.GetTempPath(), "dalvidex-setup-" + Guid.NewGuid().ToString("N"));
        public SetupTests() { Directory.CreateDirectory(root); }
        /// <summary>
        /// Cleanup errors are swallowed so that a leftover or locked folder does not fail a test
        /// that already passed.
        /// </summary>
        public void Dispose() { try { Directory.Delete(root, true); } catch { } }

        string Folder(string name, params string[] files)
        {
            string path = Path.Combine(root, name); Directory.CreateDirectory(path);
            // Each file's content is the folder name, so an assert can tell where a file came
            // from; for example, target's DalviDex.exe reads "target".
            foreach (string file in files) File.WriteAllText(Path.Combine(path, file), name);
            return path;
        }

        [Fact]
        public void InstallSilentInstallsThePayloadAndASecondRunReplacesIt()
        {
            string payload = Folder("payload", "DalviDex.exe", "DalviDexEngine.exe");
            // Setup runs from the payload folder, so it and its native library are copied there
            // from the test output folder.
            foreach (string file in new[] { "DalviDex-Setup.exe", "libcfgmgr32.so" })
                File.Copy(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, file), Path.Combine(payload, file));
            string programFiles = Folder("ProgramFiles"), output;
            // The trailing name/value pair points ProgramFiles at the temporary folder, so the
            // install lands under root.
            Assert.Equal(0, ProgramRun.Run(Path.Combine(payload, "DalviDex-Setup.exe"), "--install-silent", null, out output, "ProgramFiles", programFiles));
            string installed = Path.Combine(programFiles, "DalviDex");
            Assert.Contains(installed, output);
            Assert.True(File.Exists(Path.Combine(installed, "DalviDexEngine.exe")));
            // Setup copies the rest of its folder but not itself.
            Assert.False(File.Exists(Path.Combine(installed, "DalviDex-Setup.exe")));
            File.WriteAllText(Path.Combine(payload, "DalviDex.exe"), "second");
            Assert.Equal(0, ProgramRun.Run(Path.Combine(payload, "DalviDex-Setup.exe"), "--install-silent", null, out output, "ProgramFiles", programFiles));
            Assert.Equal("second", File.ReadAllText(Path.Combine(installed, "DalviDex.exe")));
            // After the second run, no staging or backup sibling is left beside the installed
            // folder.
            Assert.Equal(new[] { installed }, Directory.GetDirectories(programFiles));
        }

        [Fact]
        public void ApplyRefusesNonSiblingLinkedAndIncompleteStagingAndKeepsTheOldFolder()
        {
            string target = Folder("target", "DalviDex.exe");
            Directory.CreateDirectory(Path.Combine(root, "elsewhere"));
            string away = Folder(Path.Combine("elsewhere", "prepared"), "DalviDex.exe", "DalviDexEngine.exe");
            // The staging folder must be a sibling of the target; the target itself fails the same
            // check.
            Assert.Contains("sibling", Assert.Throws<IOException>(() => InstallTransaction.Apply(target, away, delegate { })).Message);
            Assert.Contains("sibling", Assert.Throws<IOException>(() => InstallTransaction.Apply(target, target, delegate { })).Message);
            string incomplete = Folder("incomplete", "DalviDex.exe");
            // A staging folder without DalviDexEngine.exe counts as incomplete.
            Assert.Contains("incomplete", Assert.Throws<IOException>(() => InstallTransaction.Apply(target, incomplete, delegate { })).Message);
            string link = Path.Combine(root, "linked"), prepared = Folder("prepared", "DalviDex.exe", "DalviDexEngine.exe");
            // This needs a host with the ln command.
            using (var ln = System.Diagnostics.Process.Start("ln", "-s \"" + target + "\" \"" + link + "\"")) ln.WaitForExit();
            Assert.Contains("linked", Assert.Throws<IOException>(() => InstallTransaction.Apply(link, prepared, delegate { })).Message);
            // None of the refused calls touched the old folder.
            Assert.Equal("target", File.ReadAllText(Path.Combine(target, "DalviDex.exe")));
        }

        [Fact]
        public void AThrowingFinalizeRollsTheSwapBack()
        {
            string target = Folder("target", "DalviDex.exe");
            string prepared = Folder("prepared", "DalviDex.exe", "DalviDexEngine.exe");
            // The finalize step throws after the swap, and the exception reaches the caller only
            // after the old contents are put back.
            Assert.Throws<InvalidOperationException>(() => InstallTransaction.Apply(target, prepared, delegate { throw new InvalidOperationException(); }));
            Assert.Equal("target", File.ReadAllText(Path.Combine(target, "DalviDex.exe")));
            Assert.False(File.Exists(Path.Combine(target, "DalviDexEngine.exe")));
        }

        [Fact]
        public void WaitReadyNeedsThreeIdleProbesInARowAndTimesOut()
        {
            // Trace: null means idle. Probes 1 and 2 are idle, probe 3 reports "msi" and resets
            // the count, and probes 4 to 6 are idle, so the wait ends at six probes and "driver"
            // is never read.
            var answers = new Queue<string>(new[] { null, null, "msi", null, null, null, "driver" });
            var reports = new List<string>(); int probes = 0;
            SetupCoordination.WaitReady(() => { probes++; return answers.Dequeue(); }, reports.Add, () => false, delegate { }, TimeSpan.FromMinutes(1));
            Assert.Equal(6, probes);
            Assert.Single(reports);
            // With a zero timeout and a probe that is always busy, the call throws instead of
            // returning.
            Assert.Throws<TimeoutException>(() => SetupCoordination.WaitReady(() => "driver", delegate { }, () => false, delegate { }, TimeSpan.Zero));
        }

        [Fact]
        public void InstallWithRetryRetriesOnly1618AndGivesUpAfterTenTries()
        {
            int calls = 0, waits = 0;
            // Calls 1 and 2 return 1618 and are retried. Call 3 returns 1603, which comes back as
            // is. The third delegate ran once per attempt.
            Assert.Equal(1603u, SetupCoordination.InstallWithRetry(() => ++calls < 3 ? 1618u : 1603u, delegate { }, () => waits++, delegate { }));
            Assert.Equal(3, calls); Assert.Equal(3, waits);
            calls = 0;
            // A result that stays at 1618 is given up after ten attempts.
            Assert.Throws<InvalidOperationException>(() => SetupCoordination.InstallWithRetry(() => { calls++; return 1618u; }, delegate { }, delegate { }, delegate { }));
            Assert.Equal(10, calls);
        }
    }
}
