using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading.Tasks;

namespace DalviDex {
    /// <summary>
    /// Runs a helper program (the archive engine when none is named), writes the given text to its standard input and
    /// returns its standard output. The secret is removed from any error text before it is shown or logged.
    /// </summary>
    internal static class CommandRunner {
        [ThreadStatic] static int processId;
        /// <summary>
        /// The id of the last child process started on this thread; 0 when the last start failed.
        /// </summary>
        public static int ProcessId { get { return processId; } }
        public static string InvokeSafe(string exe,string args,string stdin,string secret){
            processId=0;
            var info=new ProcessStartInfo(exe??Path.Combine(AppDomain.CurrentDomain.BaseDirectory,"DalviDexEngine.exe"),args){UseShellExecute=false,CreateNoWindow=true,RedirectStandardInput=true,RedirectStandardOutput=true,RedirectStandardError=true,StandardOutputEncoding=Encoding.UTF8,StandardErrorEncoding=Encoding.UTF8};
            using(var process=Process.Start(info)){processId=process.Id;
                // Both streams are read asynchronously, so a full pipe cannot block the helper while its input is written.
                Task<string> output=process.StandardOutput.ReadToEndAsync(),error=process.StandardError.ReadToEndAsync();
                try{if(stdin!=null)process.StandardInput.Write(stdin);process.StandardInput.Close();}catch(IOException){}
                process.WaitForExit();
                // Exit code 130 is a cancel request from the operation control file.
                if(process.ExitCode==130)throw new OperationCanceledException();
                if(process.ExitCode!=0){
                    // Progress lines are dropped and the authentication marker is turned into its message.
                    string text=string.Join("\n",error.Result.Split('\n').Select(line=>line.TrimEnd('\r')).Where(line=>line.Length>0&&!line.StartsWith("DALVIDEX_PART_PROGRESS=",StringComparison.Ordinal)).ToArray()).Replace("DALVIDEX_AUTH_FAILED:","").Trim();
                    if(!string.IsNullOrEmpty(secret))text=text.Replace(secret,"***");
                    throw new IOException(text.Length==0?DialogDesign.T("The operation could not be completed.","İşlem tamamlanamadı."):text);
                }
                return output.Result;
            }
        }
    }
}
