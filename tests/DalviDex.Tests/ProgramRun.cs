using System;
using System.Diagnostics;
using System.IO;

// The form tests share the process environment (DALVIDEX_STANDIN_DISKS) and the open windows.
[assembly: Xunit.CollectionBehavior(DisableTestParallelization = true)]

namespace DalviDex.Tests
{
    /// <summary>Starts a program of the suite from the test folder as a user or a caller does.</summary>
    internal static class ProgramRun
    {
        internal static int Run(string exe, string arguments, string input, out string output, params string[] environment)
        {
            ProcessStartInfo start = new ProcessStartInfo(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, exe), arguments)
            { UseShellExecute = false, RedirectStandardInput = true, RedirectStandardOutput = true, RedirectStandardError = true };
            for (int i = 0; i + 1 < environment.Length; i += 2) start.EnvironmentVariables[environment[i]] = environment[i + 1];
            using (Process process = Process.Start(start))
            {
                if (input != null) process.StandardInput.Write(input);
                process.StandardInput.Close();
                // Both streams are read while waiting, so a program that never ends (a dialog nobody answers) fails at the timeout.
                var text = process.StandardOutput.ReadToEndAsync(); var error = process.StandardError.ReadToEndAsync();
                if (!process.WaitForExit(120000)) { process.Kill(); throw new TimeoutException(exe + " " + arguments); }
                output = text.Result + error.Result;
                return process.ExitCode;
            }
        }
    }
}
