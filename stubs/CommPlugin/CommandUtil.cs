// Stand-in for the host program's plug-in SDK (CommPlugin), which can't be had here:
// runs a shell command and captures what it prints, handing on to System.Diagnostics.Process.
using System.Diagnostics;
using System.Runtime.InteropServices;
using System.Threading.Tasks;

namespace CommPlugin
{
    public static class CommandUtil
    {
        public static bool IsWindows()
        {
            return RuntimeInformation.IsOSPlatform(OSPlatform.Windows);
        }

        public static void RunCmdAndWait(string cmd, ref string stdOut, ref string errOut)
        {
            ProcessStartInfo info = IsWindows() ? new ProcessStartInfo("cmd.exe") : new ProcessStartInfo("/bin/sh");
            info.ArgumentList.Add(IsWindows() ? "/c" : "-c");
            info.ArgumentList.Add(cmd);
            info.RedirectStandardOutput = true;
            info.RedirectStandardError = true;
            using (Process process = Process.Start(info))
            {
                Task<string> outTask = process.StandardOutput.ReadToEndAsync();
                Task<string> errTask = process.StandardError.ReadToEndAsync();
                process.WaitForExit();
                stdOut = outTask.Result;
                errOut = errTask.Result;
            }
        }
    }
}
