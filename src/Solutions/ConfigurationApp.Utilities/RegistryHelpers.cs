/*
 * Reads and changes the Windows registry through IRegistryHelpers; the tests use this class
 * against the real registry. Each method opens the hive's base key itself. Reading, setting and
 * removing a single value use the 64-bit view, while removing keys and removing values by content
 * take the view as an argument. A missing key is tolerated by every method except
 * SetRegistryValue, which creates it.
 */
using System.Collections.Generic;
using System.Linq;
using Microsoft.Win32;
using Serilog;

namespace ConfigurationApp.Utilities
{
   public interface IRegistryHelpers
   {
      T GetRegistryValue<T>(RegistryHive hive, string keyPath, string valueName, T defaultValue);
      void SetRegistryValue(RegistryHive hive, string keyPath, string valueName, object value);
      void RemoveRegistryValue(RegistryHive hive, string keyPath, string valueName);
      void RemoveRegistryKey(RegistryHive hive, string keyPath, bool use64BitView, bool recursive);
      void RemoveRegistryKeyByValue(RegistryHive hive, string keyPath, string text, bool use64BitView);
   }

   public class RegistryHelpers : IRegistryHelpers
   {
      public T GetRegistryValue<T>(RegistryHive hive, string keyPath, string valueName, T defaultValue)
      {
         using (RegistryKey key = OpenBaseKey(hive, true).OpenSubKey(keyPath))
         {
            // Returns the default when the key or value is missing or the data isn't a T. A DWORD
            // comes back as int, so GetRegistryValue(..., 0) gives 1 for SystemComponent = 1,
            // while asking for a long would give the default.
            return key?.GetValue(valueName) is T value ? value : defaultValue;
         }
      }

      public void SetRegistryValue(RegistryHive hive, string keyPath, string valueName, object value)
      {
         Log.Information("Setting {valueName} = {value} on {hive}\\{keyPath}", valueName, value, hive, keyPath);
         using (RegistryKey key = OpenBaseKey(hive, true).CreateSubKey(keyPath))
         {
            // The stored type follows the CLR type: an int becomes a DWORD, a string a REG_SZ, and
            // a string[] a REG_MULTI_SZ.
            key.SetValue(valueName, value);
         }
      }

      public void RemoveRegistryValue(RegistryHive hive, string keyPath, string valueName)
      {
         Log.Information("Removing {valueName} from {hive}\\{keyPath}", valueName, hive, keyPath);
         using (RegistryKey key = OpenBaseKey(hive, true).OpenSubKey(keyPath, true))
         {
            key?.DeleteValue(valueName, false);
         }
      }

      public void RemoveRegistryKey(RegistryHive hive, string keyPath, bool use64BitView, bool recursive)
      {
         Log.Information("Removing {hive}\\{keyPath} (64-bit view: {use64BitView})", hive, keyPath, use64BitView);
         using (RegistryKey baseKey = OpenBaseKey(hive, use64BitView))
         {
            if (recursive)
            {
               baseKey.DeleteSubKeyTree(keyPath, false);
            }
            else
            {
               // A missing key is ignored, but a key that still has subkeys makes DeleteSubKey
               // throw.
               baseKey.DeleteSubKey(keyPath, false);
            }
         }
      }

      public void RemoveRegistryKeyByValue(RegistryHive hive, string keyPath, string text, bool use64BitView)
      {
         using (RegistryKey key = OpenBaseKey(hive, use64BitView).OpenSubKey(keyPath, true))
         {
            // Matches values whose string data, or any line of multi-string data, contains the
            // text as a case-sensitive ordinal substring. GetValueNames returns an array before
            // the loop starts, so deleting inside the loop doesn't disturb the enumeration.
            foreach (string valueName in key?.GetValueNames().Where(name => Strings(key.GetValue(name)).Any(data => data.Contains(text))) ?? Enumerable.Empty<string>())
            {
               Log.Information("Removing {valueName} from {hive}\\{keyPath}", valueName, hive, keyPath);
               key.DeleteValue(valueName);
            }
         }
      }

      private static RegistryKey OpenBaseKey(RegistryHive hive, bool use64BitView) =>
         RegistryKey.OpenBaseKey(hive, use64BitView ? RegistryView.Registry64 : RegistryView.Registry32);

      /// <summary>
      /// REG_MULTI_SZ data yields its lines, a string yields one item, and any other data, such as
      /// a DWORD, yields one empty string.
      /// </summary>
      private static IEnumerable<string> Strings(object data) => data as string[] ?? new[] { data as string ?? string.Empty };
   }
}
