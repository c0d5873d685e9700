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
    // DalviDexVaultClose.exe as Explorer's "Safely eject" verb starts it, and the drive rule it rests on.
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

        [Fact]
        public void APathThatIsNotADriveRootShowsTheMessageAndExitsOne()
        {
            var shown = new List<string>();
            using (var timer = new Timer { Interval = 50 })
            {
                // Mono's message box keeps its text in msgbox_text.
                timer.Tick += delegate
                {
                    foreach (Form f in Application.OpenForms.Cast<Form>().ToArray())
                    {
                        var text = f.GetType().GetField("msgbox_text", System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.NonPublic);
                        if (f.Visible && text != null && (string)text.GetValue(f) == "Only drive roots are accepted.") { shown.Add((string)text.GetValue(f)); f.DialogResult = DialogResult.OK; }
                    }
                };
                timer.Start();
                try { VaultClose.ExplorerVaultClose.Execute(@"E:\folder"); Assert.Equal(1, Environment.ExitCode); }
                finally { Environment.ExitCode = 0; }
            }
            Assert.NotEmpty(shown);
        }

        [Fact]
        public void NormalizeDriveAcceptsOnlyDriveRoots()
        {
            Assert.Equal("Drive missing.", Assert.Throws<ArgumentException>(() => VaultClose.VaultCloseProtocol.NormalizeDrive(" ")).Message);
            foreach (string path in new[] { @"E:\folder", @"\\server\share\", "folder" })
                Assert.Equal("Only drive roots are accepted.", Assert.Throws<ArgumentException>(() => VaultClose.VaultCloseProtocol.NormalizeDrive(path)).Message);
            // Drive roots exist only where paths have volumes (Windows).
            if (Path.VolumeSeparatorChar == ':') Assert.Equal(@"E:\", VaultClose.VaultCloseProtocol.NormalizeDrive("e:"));
        }
    }
}
