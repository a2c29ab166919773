/*
 * Wraps process control behind IProcessHelpers so callers can be given a mock. Kill kills every
 * process with a given name. WaitForExit polls until no such process is left or a timeout passes.
 * Execute runs a command line to completion.
 */
using System;
using System.Diagnostics;
using System.Linq;
using System.Threading;
using Serilog;

namespace ConfigurationApp.Utilities
{
   public interface IProcessHelpers
   {
      void Kill(string processName);
      void WaitForExit(string processName, TimeSpan timeout);
      void Execute(string command, string arguments);
   }

   public class ProcessHelpers : IProcessHelpers
   {
      public void Kill(string processName)
      {
         foreach (Process process in Process.GetProcessesByName(processName))
         {
            using (process)
            {
               Log.Information("Killing {processName} ({id})", processName, process.Id);
               process.Kill();
            }
         }
      }

      public void WaitForExit(string processName, TimeSpan timeout)
      {
         Stopwatch stopwatch = Stopwatch.StartNew();
         // Polls every 100 ms and returns without error once the timeout passes, whether or not
         // the processes are gone.
         while (Process.GetProcessesByName(processName).Any() && stopwatch.Elapsed < timeout)
         {
            Thread.Sleep(100);
         }
      }

      public void Execute(string command, string arguments)
      {
         string fileName = command.Trim();
         // A quoted command such as "C:\Program Files\erl10.0\Uninstall.exe" /X with arguments /S
         // becomes the file C:\Program Files\erl10.0\Uninstall.exe and the arguments "/X /S". An
         // unquoted command is used whole as the file name.
         if (fileName.StartsWith("\"", StringComparison.Ordinal))
         {
            int closingQuote = fileName.IndexOf('"', 1);
            arguments = $"{fileName.Substring(closingQuote + 1).Trim()} {arguments}".Trim();
            fileName = fileName.Substring(1, closingQuote - 1);
         }
         Log.Information("Executing {fileName} {arguments}", fileName, arguments);
         using (Process process = Process.Start(new ProcessStartInfo(fileName, arguments) { UseShellExecute = false }))
         {
            // Waits with no timeout. The exit code is only logged, never checked.
            process.WaitForExit();
            Log.Information("{fileName} exited with {exitCode}", fileName, process.ExitCode);
         }
      }
   }
}
