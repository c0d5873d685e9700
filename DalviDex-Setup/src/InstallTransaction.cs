/*
 * Swaps a staged installation directory into place beside the current one and keeps the old copy
 * under a unique name so a failure can be rolled back. Apply validates the layout, moves the
 * target aside, moves the staged copy in, then runs the caller's finalize step. Move retries each
 * directory move briefly on two specific IO error codes.
 */
using System;
using System.IO;
using System.Threading;

internal static class InstallTransaction
{
    internal static void Move(string source, string destination)
    {
        for (int attempt = 0; ; attempt++)
        {
            try
            {
                Directory.Move(source, destination);
                return;
            }
            catch (IOException ex)
            {
                // A matching code is retried up to ten times with 500 ms sleeps, about five
                // seconds in all, before the eleventh failure rethrows. Any other code rethrows at
                // once.
                int code = ex.HResult & 0xFFFF;
                if (attempt >= 10 || code != 32 && code != 33)
                    throw;
                Thread.Sleep(500);
            }
        }
    }

    internal static string Apply(string target, string prepared, Action finalize)
    {
        target = Path.GetFullPath(target).TrimEnd(Path.DirectorySeparatorChar);
        prepared = Path.GetFullPath(prepared).TrimEnd(Path.DirectorySeparatorChar);
        string parent = Path.GetDirectoryName(target);
        if (String.Equals(target, prepared, StringComparison.OrdinalIgnoreCase) ||
            !String.Equals(parent, Path.GetDirectoryName(prepared), StringComparison.OrdinalIgnoreCase))
            throw new IOException("Setup staging must be a separate sibling directory.");
        foreach (string directory in new string[] { target, prepared })
        {
            if (Directory.Exists(directory) &&
                (File.GetAttributes(directory) & FileAttributes.ReparsePoint) != 0)
                throw new IOException("Setup cannot replace linked directories.");
        }
        if (!File.Exists(Path.Combine(prepared, "DalviDex.exe")) ||
            !File.Exists(Path.Combine(prepared, "DalviDexEngine.exe")))
            throw new IOException("Prepared setup files are incomplete.");

        string previous = target + ".previous-" + Guid.NewGuid().ToString("N");
        bool movedAway = false;
        bool movedIn = false;
        try
        {
            if (Directory.Exists(target))
            {
                Move(target, previous);
                movedAway = true;
            }
            Move(prepared, target);
            movedIn = true;
            finalize();
            // The returned path is the old installation, left for the caller to handle. Null means
            // no earlier directory existed.
            return movedAway ? previous : null;
        }
        catch (Exception ex)
        {
            try
            {
                // Rollback parks the new copy under a ".failed-" name instead of deleting it, then
                // restores the old directory. If either recovery move throws, both errors are
                // wrapped and the message names where the old files remain.
                if (movedIn && Directory.Exists(target))
                    Move(target, target + ".failed-" + Guid.NewGuid().ToString("N"));
                if (movedAway)
                    Move(previous, target);
            }
            catch (Exception recovery)
            {
                throw new AggregateException(
                    "Setup failed and automatic recovery needs attention. Previous files remain at " + previous,
                    new Exception[] { ex, recovery });
            }
            throw;
        }
    }
}
