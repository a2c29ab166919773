/*
 * Entry point: parses arguments, sets up a global Serilog logger writing to console and file, logs
 * package and Erlang OTP details, then runs the requested action through ActionHandler and returns
 * its result as the exit code. A parse failure returns 160 before this logger exists; any
 * exception after that is logged as fatal and returns -1.
 */
using System;
using System.Diagnostics;
using System.Diagnostics.CodeAnalysis;
using System.IO.Abstractions;
using System.Linq;
using System.Reflection;
using ConfigurationApp.Utilities;
using Serilog;

namespace Erlang_OTP_Configuration
{
   [ExcludeFromCodeCoverage]
   [SuppressMessage("Microsoft.Design", "CA1031:DoNotCatchGeneralExceptionTypes", Justification = "Allow all of the installation to fail gracefully.")]
   internal static class Program
   {
      private static int Main(string[] args)
      {
         var arguments = new Arguments();
         if (!arguments.Parse(args))
         {
            return 160;
         }


         using (var logger = new LoggerConfiguration()
            .MinimumLevel.Debug()
            .WriteTo.Console()
            .WriteTo.File(arguments.LogFilePath)
            .CreateLogger())
         {
            // Static Log calls in ActionHandler go through this logger until it is disposed at the
            // end of the using block.
            Log.Logger = logger;
            
            try
            {
               var fileVersionInfo = FileVersionInfo.GetVersionInfo(Assembly.GetExecutingAssembly().Location);
               Log.Information(new string('*', 60));
               Log.Information("Package Details:");
               Log.Information("    Name:                       {packageName}", fileVersionInfo.ProductName);
               Log.Information("    Version:                    {packageVersion}", fileVersionInfo.ProductVersion);
               Log.Information("    Installed Build:          {packageBuild}", arguments.InstalledBuild?.ToString() ?? "none");
               Log.Information(string.Empty);
               Log.Information("Erlang OTP Details:");
               Log.Information("    Installed Versions:");
               // Enumerating here runs the lazy Version.Parse over the installed list, so a
               // malformed entry throws into the catch below.
               if (!arguments.InstalledErlangOTPVersions.Any())
               {
                  Log.Information("        none");
               }
               else
               {
                  foreach (Version version in arguments.InstalledErlangOTPVersions)
                  {
                     Log.Information("        {version}", version);
                  }
               }
               Log.Information("    Selected Version:           {version}", arguments.InstalledErlangOTPVersion);
               Log.Information(new string('*', 60));
               Log.Information(string.Empty);
               var settings = new Settings(arguments);
               // Product name, version and company come from the executable's file version info; a
               // product version Version.Parse cannot read throws and ends in the -1 path.
               return new ActionHandler(fileVersionInfo.ProductName, Version.Parse(fileVersionInfo.ProductVersion), arguments.InstalledBuild, fileVersionInfo.CompanyName, settings).PerformAction(arguments.Action);
            }
            catch (Exception ex)
            {
               Log.Fatal(ex, "!!!!Unhandled exception!!!!");
               return -1;
            }
         }
      }
   }
}
