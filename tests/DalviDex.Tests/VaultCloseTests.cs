extern alias vaultclose;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Windows.Forms;
using Xunit;
using VaultClose = vaultclose::DalviDex;

namespace DalviDex.Tests
{
    // DalviDexVaultClose.exe as Explorer's "Safely eject" verb starts it (and DalviDex.exe --close-drive), and the drive rule it rests on.
    [Collection("Forms")]
    public class VaultCloseTests
    {
        [Fact]
        public void AWrongArgumentCountExitsTwoWithoutADialog()
        {
            string output;
            Assert.Equal(2, ProgramRun.Run("DalviDexVaultClose.exe", "", null, out output));
            Assert.Equal(2, ProgramRun.Run("DalviDexVaultClose.exe", "E: F:", null, out output));
        }

        // DalviDexVaultClose.exe's own code, and DalviDex.exe's copy that its "--close-drive X:" start runs.
        [Fact]
        public void APathThatIsNotADriveRootShowsTheMessageAndExitsOne()
        {
            foreach (Action<string> close in new Action<string>[] { VaultClose.ExplorerVaultClose.Execute, global::DalviDex.ExplorerVaultClose.Execute })
            {
                var shown = new List<string>();
                using (var timer = new Timer { Interval = 50 })
                {
                    // Mono's message box keeps its text in msgbox_text; every box is answered, so a wrong one fails instead of waiting.
                    timer.Tick += delegate
                    {
                        foreach (Form f in Application.OpenForms.Cast<Form>().ToArray())
                        {
                            var text = f.GetType().GetField("msgbox_text", System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.NonPublic);
                            if (f.Visible && text != null) { shown.Add((string)text.GetValue(f)); f.DialogResult = DialogResult.OK; }
                        }
                    };
                    timer.Start();
                    try { close(@"E:\folder"); Assert.Equal(1, Environment.ExitCode); }
                    finally { Environment.ExitCode = 0; }
                }
                Assert.Equal("Only drive roots are accepted.", Assert.Single(shown.Distinct()));
            }
        }

        [Fact]
        public void NormalizeDriveAcceptsOnlyDriveRoots()
        {
            Assert.Equal("Drive missing.", Assert.Throws<ArgumentException>(() => VaultClose.VaultCloseProtocol.NormalizeDrive(" ")).Message);
            foreach (string path in new[] { @"\\server\share\", "folder" })
                Assert.Equal("Only drive roots are accepted.", Assert.Throws<ArgumentException>(() => VaultClose.VaultCloseProtocol.NormalizeDrive(path)).Message);
            // Drive roots exist only where paths have volumes (Windows).
            if (Path.VolumeSeparatorChar == ':') Assert.Equal(@"E:\", VaultClose.VaultCloseProtocol.NormalizeDrive("e:"));
        }
    }
}
