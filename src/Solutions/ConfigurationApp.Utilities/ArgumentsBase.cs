/*
 * Reads installer settings from command-line arguments of the form /Name=value. Names are matched
 * case-insensitively, and the last occurrence wins. Parse fills the log path, the required action,
 * and the optional installed build and bundle name. An optional parameter that is absent keeps its
 * default. A required one that is absent or unconvertible raises an ArgumentException. ConvertTo
 * is shared with SettingsBase, which uses it to read its file.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;

namespace ConfigurationApp.Utilities
{
   public enum InstallerAction
   {
      Install,
      Uninstall,
      Repair,
      RollbackInstall,
      RollbackUninstall
   }

   public class ArgumentsBase
   {
      private InstallerAction _action;
      /// <summary>
      /// Defaults to the temp folder plus the running program's friendly name without its
      /// extension, e.g. Setup.log for Setup.exe.
      /// </summary>
      private string _logFilePath = Path.Combine(Path.GetTempPath(), Path.GetFileNameWithoutExtension(AppDomain.CurrentDomain.FriendlyName) + ".log");
      private string _installedBuild;
      private string _bundleName = string.Empty;

      public InstallerAction Action => _action;
      public string LogFilePath => _logFilePath;
      public string InstalledBuild => _installedBuild;
      public string BundleName => _bundleName;

      public void Parse(IReadOnlyCollection<string> args)
      {
         GetParameter(args, nameof(LogFilePath), ref _logFilePath);
         GetRequiredParameter(args, nameof(Action), ref _action);
         GetParameter(args, nameof(InstalledBuild), ref _installedBuild);
         GetParameter(args, nameof(BundleName), ref _bundleName);
      }

      protected static void GetRequiredParameter<T>(IReadOnlyCollection<string> args, string name, ref T value)
      {
         try
         {
            // A missing value is raised as a FormatException so that it is wrapped the same way as
            // a conversion failure.
            value = (T)ConvertTo(typeof(T), FindParameter(args, name) ?? throw new FormatException("The parameter is missing."));
         }
         catch (Exception ex)
         {
            throw new ArgumentException($"The required parameter /{name} is missing or unreadable.", name, ex);
         }
      }

      protected static void GetParameter<T>(IReadOnlyCollection<string> args, string name, ref T value)
      {
         string text = FindParameter(args, name);
         if (text != null)
         {
            value = (T)ConvertTo(typeof(T), text);
         }
      }

      internal static object ConvertTo(Type type, string text)
      {
         if (type == typeof(Version))
         {
            return Version.Parse(text);
         }
         // Enum names ignore case, so "uninstall" gives Uninstall. Other types go through
         // Convert.ChangeType with the invariant culture, so a string target keeps the text
         // unchanged.
         return type.IsEnum ? Enum.Parse(type, text, true) : Convert.ChangeType(text, type, CultureInfo.InvariantCulture);
      }

      private static string FindParameter(IEnumerable<string> args, string name)
      {
         string prefix = $"/{name}=";
         // For name Action the prefix is "/Action=", so "/Action=Install" yields "Install" while a
         // longer name such as "/ActionX=1" doesn't match. "/Action=" alone yields an empty
         // string, and no match yields null.
         return args.LastOrDefault(arg => arg.StartsWith(prefix, StringComparison.OrdinalIgnoreCase))?.Substring(prefix.Length);
      }
   }
}
