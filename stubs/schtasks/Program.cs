// Stand-in for schtasks.exe, the Windows Task Scheduler's command line (the scheduler is a Windows host service).
// JaltaTec.exe registers, changes and deletes its plans' tasks through it; this program keeps each task as a file
// instead of scheduling anything: <folder of schtasks.exe>/Tasks/<task path>.xml holds the task XML as given.
//   schtasks /Create [/F] /TN <name> /XML <file>    store the task (an existing one only with /F)
//   schtasks /Change /TN <name> /ENABLE|/DISABLE     set <Enabled> in the stored task
//   schtasks /Delete [/F] /TN <name>                 remove the stored task
// Messages and exit codes (0 success, 1 failure) follow schtasks.exe.
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using System.Text.RegularExpressions;

static class Program {
    static int Main(string[] args) {
        try {
            var o = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            for (int i = 0; i < args.Length; i++) {
                string key = args[i].ToUpperInvariant();
                // /TN and /XML take a value.
                if ((key == "/TN" || key == "/XML") && i + 1 < args.Length) o[key] = args[++i]; else o[key] = "";
            }
            string name;
            if (!o.TryGetValue("/TN", out name) || name == "") throw new ArgumentException("ERROR: Invalid syntax. Mandatory option '/TN' is missing.");
            string file = TaskFile(name);
            if (o.ContainsKey("/CREATE")) {
                if (File.Exists(file) && !o.ContainsKey("/F")) throw new IOException("ERROR: Cannot create a file when that file already exists.");
                string xml = File.ReadAllText(o["/XML"]);
                Directory.CreateDirectory(Path.GetDirectoryName(file));
                File.WriteAllText(file, xml, Encoding.Unicode);
                Console.WriteLine("SUCCESS: The scheduled task \"" + name + "\" has successfully been created.");
                return 0;
            }
            if (!File.Exists(file)) throw new FileNotFoundException("ERROR: The system cannot find the file specified.");
            if (o.ContainsKey("/CHANGE")) {
                if (o.ContainsKey("/ENABLE") == o.ContainsKey("/DISABLE")) throw new ArgumentException("ERROR: Invalid syntax.");
                string xml = File.ReadAllText(file);
                string value = o.ContainsKey("/ENABLE") ? "true" : "false";
                xml = Regex.IsMatch(xml, "<Enabled>[^<]*</Enabled>") ? Regex.Replace(xml, "<Enabled>[^<]*</Enabled>", "<Enabled>" + value + "</Enabled>") : xml.Replace("</Settings>", "<Enabled>" + value + "</Enabled></Settings>");
                File.WriteAllText(file, xml, Encoding.Unicode);
                Console.WriteLine("SUCCESS: The parameters of scheduled task \"" + name + "\" have been changed.");
                return 0;
            }
            if (o.ContainsKey("/DELETE")) {
                File.Delete(file);
                Console.WriteLine("SUCCESS: The scheduled task \"" + name + "\" was successfully deleted.");
                return 0;
            }
            throw new ArgumentException("ERROR: Invalid syntax.");
        } catch (Exception e) {
            Console.Error.WriteLine(e.Message.StartsWith("ERROR:") ? e.Message : "ERROR: " + e.Message);
            return 1;
        }
    }
    // A task path such as "DalviDex\Plan 1" becomes Tasks/DalviDex/Plan 1.xml; no part may leave the Tasks folder.
    static string TaskFile(string name) {
        string path = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Tasks");
        foreach (string part in name.Split(new[] { '\\' }, StringSplitOptions.RemoveEmptyEntries)) {
            if (part == "." || part == ".." || part.IndexOfAny(new[] { '/', '\0' }) >= 0) throw new ArgumentException("ERROR: The task name is not valid.");
            path = Path.Combine(path, part);
        }
        return path + ".xml";
    }
}
