using System;
using System.Diagnostics;
using System.IO;
using System.Threading;
using System.Windows.Forms;

internal static class SetupProgram
{
    /// <summary>
    /// Installs the program files found beside the setup into %ProgramFiles%\DalviDex: waits for
    /// other installations, stages a sibling copy, swaps it in and removes the previous folder.
    /// "--install-silent" (the form UpdateGate starts) reports on the console instead of dialogs.
    /// </summary>
    [STAThread]
    private static int Main(string[] args)
    {
        bool silent = args.Length > 0 && args[0] == "--install-silent";
        bool tr = DalviDex.LanguagePreference.Current == "tr";
        Action<string> report = Console.WriteLine;
        try
        {
            if (silent)
                SetupCoordination.WaitReady(report);
            else if (!SetupCoordination.Gate())
                return 1;
            string source = AppDomain.CurrentDomain.BaseDirectory.TrimEnd(Path.DirectorySeparatorChar);
            string target = Path.Combine(Environment.GetEnvironmentVariable("ProgramFiles")
                ?? Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles), "DalviDex");
            string prepared = target + ".setup-" + Guid.NewGuid().ToString("N");
            Copy(source, prepared, Path.GetFileNameWithoutExtension(Application.ExecutablePath));
            string previous;
            try
            {
                previous = InstallTransaction.Apply(target, prepared, delegate
                {
                    // A driver installer package in the payload (the Dokan MSI) is installed once
                    // the new files are in place; a failure rolls the swap back.
                    foreach (string package in Directory.GetFiles(target, "*.msi"))
                    {
                        uint code = SetupCoordination.InstallWithRetry(() => Msiexec(package), report,
                            () => SetupCoordination.WaitReady(report), Thread.Sleep);
                        if (code != 0 && code != 3010)
                            throw new IOException("msiexec " + Path.GetFileName(package) + ": " + code);
                    }
                });
            }
            finally
            {
                if (Directory.Exists(prepared))
                    Directory.Delete(prepared, true);
            }
            if (previous != null)
                Directory.Delete(previous, true);
            string done = (tr ? "DalviDex kuruldu: " : "DalviDex was installed to ") + target;
            if (silent)
                report(done);
            else
                MessageBox.Show(done, "DalviDex");
            return 0;
        }
        catch (Exception ex)
        {
            if (silent)
                Console.Error.WriteLine(ex.Message);
            else
                MessageBox.Show(ex.Message, "DalviDex", MessageBoxButtons.OK, MessageBoxIcon.Error);
            return 1;
        }
    }

    /// <summary>
    /// Copies the payload tree, leaving out the setup program's own files.
    /// </summary>
    private static void Copy(string source, string destination, string self)
    {
        Directory.CreateDirectory(destination);
        foreach (string file in Directory.GetFiles(source))
            if (!Path.GetFileName(file).StartsWith(self + ".", StringComparison.OrdinalIgnoreCase))
                File.Copy(file, Path.Combine(destination, Path.GetFileName(file)));
        foreach (string folder in Directory.GetDirectories(source))
            Copy(folder, Path.Combine(destination, Path.GetFileName(folder)), self);
    }

    private static uint Msiexec(string package)
    {
        using (Process process = Process.Start(new ProcessStartInfo("msiexec.exe",
            "/i \"" + package + "\" /qn /norestart") { UseShellExecute = false }))
        {
            process.WaitForExit();
            return (uint)process.ExitCode;
        }
    }
}
