/*
 * Runs as one Windows Forms instance: a failed license check stops startup, the first launch
 * builds the main form, and later launches pass their archive argument and --tray flag to that
 * form.
 */
using System;
using System.Linq;
using System.Text.RegularExpressions;
using Microsoft.VisualBasic.ApplicationServices;
using System.Windows.Forms;
using System.Collections.Generic;

namespace DalviDex {
    internal sealed class SingleInstanceApp : WindowsFormsApplicationBase {
        public SingleInstanceApp(){IsSingleInstance=true;ShutdownStyle=ShutdownMode.AfterMainFormCloses;EnableVisualStyles=true;}
        /// <summary>
        /// Picks the first argument not starting with -- that ends in an archive extension or in
        /// .part plus six digits, or null if none.
        /// </summary>
        internal static string Archive(IEnumerable<string> args){return args.FirstOrDefault(a=>!a.StartsWith("--")&&(a.EndsWith(".dkv",StringComparison.OrdinalIgnoreCase)||a.EndsWith(".dkf",StringComparison.OrdinalIgnoreCase)||a.EndsWith(".dk2",StringComparison.OrdinalIgnoreCase)||a.EndsWith(".dp",StringComparison.OrdinalIgnoreCase)||Regex.IsMatch(a,@"\.part[0-9]{6}$")));}
        protected override bool OnStartup(StartupEventArgs e){if(!LicenseGate.Ensure())return false;return base.OnStartup(e);}
        protected override void OnCreateMainForm(){MainForm=new MainForm(CommandLineArgs.Contains("--tray"),Archive(CommandLineArgs));}
        protected override void OnStartupNextInstance(StartupNextInstanceEventArgs e){e.BringToForeground=false;base.OnStartupNextInstance(e);((MainForm)MainForm).AcceptInstance(Archive(e.CommandLine),e.CommandLine.Contains("--tray"));}
    }
}
