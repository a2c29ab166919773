/*
 * Extends base argument parsing with the selected Erlang OTP version, which is required, and an
 * optional comma-separated list of installed versions; any exception is logged and reported as
 * false.
 */
using System;
using System.Collections.Generic;
using System.IO.Abstractions;
using System.Linq;
using ConfigurationApp.Utilities;
using Serilog;

namespace Erlang_OTP_Configuration
{
   internal class Arguments : ArgumentsBase
   {
      private Version _installedErlangOTPVersion;

      public Version InstalledErlangOTPVersion => _installedErlangOTPVersion;
      public IEnumerable<Version> InstalledErlangOTPVersions { get; private set; }

      internal new bool Parse(IReadOnlyCollection<string> args)
      {
         try
         {
            base.Parse(args);  //must be called first

            GetRequiredParameter(args, nameof(InstalledErlangOTPVersion), ref _installedErlangOTPVersion);
            string installedErlangOTPVersionsVal = string.Empty;
            GetParameter(args, nameof(InstalledErlangOTPVersions), ref installedErlangOTPVersionsVal);
            // Empty entries are dropped, so "22.0,,23.1" yields two versions; Version.Parse runs
            // lazily, each time the sequence is enumerated, not here.
            InstalledErlangOTPVersions = installedErlangOTPVersionsVal.Split(new[] { ',' }, StringSplitOptions.RemoveEmptyEntries).Select(Version.Parse);

            return true;
         }
         catch (Exception ex)
         {
            // The global logger is not configured yet, so a temporary one writes to the console
            // and to the log file path from the base parse.
            using (var logger = new LoggerConfiguration()
               .WriteTo.Console()
               .WriteTo.File(LogFilePath)
               .CreateLogger())
            {
               logger.Error(ex, ConfigurationApp.Utilities.Properties.Resources.Unable_to_parse_command_line, string.Join(" ", args));
            }
            return false;
         }
      }
   }
}
