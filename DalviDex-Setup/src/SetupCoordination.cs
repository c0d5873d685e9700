/*
 * Detects another Windows Installer session or pending driver installation and holds setup back
 * until the system looks idle. CurrentReason returns "msi", "driver", "unknown" or null, and
 * Message turns that into a localized line. WaitReady polls without UI and needs three idle probes
 * in a row, while Gate shows a dialog that polls on a timer. InstallWithRetry calls the wait step
 * before each install attempt and repeats the attempt while the installer returns 1618.
 */
using System;
using System.Diagnostics;
using System.Drawing;
using System.Runtime.InteropServices;
using System.Threading;
using System.Windows.Forms;

internal static class SetupCoordination
{
    [DllImport("cfgmgr32.dll", EntryPoint = "CMP_WaitNoPendingInstallEvents", SetLastError = true)]
    private static extern uint WaitNoPendingInstallEvents(uint timeout);

    internal static bool MutexBusy(string name)
    {
        try
        {
            // OpenExisting throws when no mutex with that name exists, and that case counts as not
            // busy.
            using (Mutex mutex = Mutex.OpenExisting(name))
            {
                bool acquired = false;
                try
                {
                    // A zero timeout only tests for ownership. An abandoned mutex is owned after
                    // the exception, so it counts as acquired and is released in finally.
                    try { acquired = mutex.WaitOne(0); }
                    catch (AbandonedMutexException) { acquired = true; }
                    return !acquired;
                }
                finally { if (acquired) mutex.ReleaseMutex(); }
            }
        }
        catch (WaitHandleCannotBeOpenedException) { return false; }
    }

    internal static string CurrentReason()
    {
        try
        {
            // Both the global and the session-local names are checked. Lacking the rights to
            // inspect them gives "unknown" instead of assuming the system is idle.
            if (MutexBusy(@"Global\_MSIExecute") || MutexBusy(@"_MSIExecute"))
                return "msi";
        }
        catch (UnauthorizedAccessException) { return "unknown"; }

        try
        {
            const uint ImmediateCheck = 0;
            const uint PendingOperation = 258;
            // A zero timeout returns at once. Zero means nothing is pending, the pending code
            // means driver work is queued, and any other status or a throwing call becomes
            // "unknown".
            uint status = WaitNoPendingInstallEvents(ImmediateCheck);
            if (status == PendingOperation)
                return "driver";
            if (status != 0)
                return "unknown";
        }
        catch { return "unknown"; }

        return null;
    }

    internal static string Message(string reason)
    {
        // Any reason other than "driver" or "msi", including "unknown" and null, gets the
        // could-not-confirm text.
        bool tr = DalviDex.LanguagePreference.Current == "tr";
        if (reason == "driver")
            return tr ? "Windows sürücü kurulumu devam ediyor. DalviDex kurulumu sırada bekliyor."
                      : "Windows is installing drivers. DalviDex setup is waiting.";
        if (reason == "msi")
            return tr ? "Başka bir programın kurulumu devam ediyor. DalviDex kurulumu sırada bekliyor."
                      : "Another program is being installed. DalviDex setup is waiting.";
        return tr ? "Windows kurulum durumunu doğrulayamıyoruz. Kontrol yeniden deneniyor; henüz değişiklik yapılmadı."
                  : "Windows installation status could not be confirmed. Retrying; no changes have been made.";
    }

    internal static void WaitReady(
        Func<string> probe, Action<string> report, Func<bool> cancel,
        Action<int> pause, TimeSpan limit)
    {
        Stopwatch watch = Stopwatch.StartNew();
        int idle = 0;
        for (;;)
        {
            if (cancel())
                throw new OperationCanceledException();
            string reason = probe();
            if (reason == null)
            {
                // A busy probe resets the count. With one-second pauses, ready is returned about
                // two seconds after the first idle probe: idle=1, pause, idle=2, pause, idle=3,
                // return.
                if (++idle >= 3)
                    return;
            }
            else
            {
                idle = 0;
                report(Message(reason));
            }
            // The limit is checked only after a probe that did not end the wait, so a third idle
            // probe returns even after the limit has passed.
            if (watch.Elapsed >= limit)
                throw new TimeoutException(DalviDex.LanguagePreference.Current == "tr"
                    ? "Diğer kurulum henüz bitmedi. DalviDex'te değişiklik yapılmadı; diğer kurulum bittikten sonra tekrar deneyin."
                    : "The other installation has not finished. DalviDex was not changed; try again when it completes.");
            pause(1000);
        }
    }

    internal static void WaitReady(Action<string> report)
    {
        // The wait never cancels, uses the real probe and sleep, and gives up after 30 minutes.
        WaitReady(CurrentReason, report, () => false, Thread.Sleep,
            TimeSpan.FromMinutes(30));
    }

    internal static bool Gate()
    {
        return Gate(CurrentReason);
    }

    internal static bool Gate(Func<string> probe)
    {
        // If the first probe is clear, the dialog is skipped. Here a single idle result is enough,
        // unlike the three the timer needs.
        if (probe() == null)
            return true;
        bool tr = DalviDex.LanguagePreference.Current == "tr";
        using (Form form = new Form {
            Text = tr ? "DalviDex · Kurulum bekleniyor" : "DalviDex · Waiting for installation",
            ClientSize = new Size(580, 245), StartPosition = FormStartPosition.CenterScreen,
            FormBorderStyle = FormBorderStyle.FixedDialog, MaximizeBox = false,
            MinimizeBox = false, Font = new Font("Segoe UI", 10F),
            BackColor = Color.FromArgb(247, 249, 250) })
        {
            Label title = new Label {
                Text = tr ? "Diğer kurulumun bitmesi bekleniyor" : "Waiting for the other installation",
                Location = new Point(24, 20), Size = new Size(535, 45),
                Font = new Font("Segoe UI", 17F, FontStyle.Bold) };
            // This probes a second time. If that probe is already clear, null maps to the
            // could-not-confirm text.
            Label detail = new Label { Text = Message(probe()), Location = new Point(24, 78),
                Size = new Size(530, 65) };
            ProgressBar progress = new ProgressBar { Style = ProgressBarStyle.Marquee,
                Location = new Point(24, 155), Size = new Size(530, 12) };
            Button cancel = new Button { Text = tr ? "Vazgeç" : "Cancel",
                DialogResult = DialogResult.Cancel, Location = new Point(434, 194),
                Size = new Size(120, 32) };
            using (System.Windows.Forms.Timer timer = new System.Windows.Forms.Timer { Interval = 1000 })
            {
                int idle = 0;
                Stopwatch clock = Stopwatch.StartNew();
                timer.Tick += delegate
                {
                    string reason = probe();
                    if (reason == null)
                    {
                        // Setting DialogResult closes the modal form, so ShowDialog returns OK.
                        if (++idle >= 3) { form.DialogResult = DialogResult.OK; return; }
                    }
                    else
                    {
                        idle = 0;
                        detail.Text = Message(reason);
                    }
                    // On timeout the dialog stays open with a static message, so Cancel or closing
                    // the form is the only way out, and Gate returns false.
                    if (clock.Elapsed > TimeSpan.FromMinutes(30))
                    {
                        timer.Stop();
                        progress.Style = ProgressBarStyle.Blocks;
                        detail.Text = tr
                            ? "Bekleme süresi doldu. Diğer kurulum tamamlandığında DalviDex kurulumunu yeniden açın."
                            : "The wait timed out. Reopen DalviDex setup after the other installation finishes.";
                    }
                };
                form.Shown += delegate { timer.Start(); };
                form.FormClosed += delegate { timer.Stop(); };
                try
                {
                    // If the icon cannot be extracted, the form keeps its default icon.
                    form.Icon = Icon.ExtractAssociatedIcon(Application.ExecutablePath);
                }
                catch
                {
                }
                form.Controls.AddRange(new Control[] { title, detail, progress, cancel });
                form.CancelButton = cancel;
                return form.ShowDialog() == DialogResult.OK;
            }
        }
    }

    internal static uint InstallWithRetry(Func<uint> install, Action<string> report,
        Action wait, Action<int> pause)
    {
        // Only 1618 leads to a retry after a 1.5 second pause. Any other code, success or failure,
        // goes straight back to the caller.
        for (int attempt = 0; attempt < 10; attempt++)
        {
            wait();
            uint code = install();
            if (code != 1618)
                return code;
            report(Message("msi"));
            pause(1500);
        }
        // This is reached after ten consecutive 1618 results.
        throw new InvalidOperationException(DalviDex.LanguagePreference.Current == "tr"
            ? "Windows Installer hâlâ meşgul. Kurulum daha sonra tekrar denenebilir."
            : "Windows Installer is still busy. Try setup again later.");
    }
}
