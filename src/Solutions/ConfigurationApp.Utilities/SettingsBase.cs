/*
 * Persists a subclass's public read-write properties as Name=value lines through an injected
 * IFileSystem. SaveToDisk writes every such property. LoadFromDisk reads each line back and
 * converts its value with ArgumentsBase.ConvertTo, leaving current values alone when the file is
 * absent. RemoveFromDisk deletes the file.
 */
using System;
using System.IO;
using System.IO.Abstractions;
using System.Linq;
using System.Reflection;
using Serilog;

namespace ConfigurationApp.Utilities
{
   public abstract class SettingsBase
   {
      private readonly IFileSystem _fileSystem;
      private readonly string _filePath;

      protected SettingsBase(string bundleName, IFileSystem fileSystem)
      {
         _fileSystem = fileSystem;
         // Settings of type Erlang_OTP_Configuration.Settings with bundle ErlangConfigurationTests
         // land in
         // ConfigurationApp\ErlangConfigurationTests\Erlang_OTP_Configuration.Settings.ini, as the
         // tests check.
         _filePath = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "ConfigurationApp", bundleName, GetType().FullName + ".ini");
      }

      private PropertyInfo[] SettingProperties => GetType().GetProperties().Where(property => property.CanRead && property.CanWrite).ToArray();

      protected void LoadFromDisk()
      {
         if (!_fileSystem.File.Exists(_filePath))
         {
            Log.Warning("No settings at {path}; keeping the command line's", _filePath);
            return;
         }
         Log.Information("Loading settings from {path}", _filePath);
         foreach (string[] pair in _fileSystem.File.ReadAllLines(_filePath).Select(line => line.Split(new[] { '=' }, 2)))
         {
            // Every line needs a matching property and an = sign. An unknown name makes Single
            // throw, and a line without = makes pair[1] throw. Splitting into at most two parts
            // lets values contain =.
            PropertyInfo property = SettingProperties.Single(p => p.Name == pair[0]);
            property.SetValue(this, ArgumentsBase.ConvertTo(property.PropertyType, pair[1]));
         }
      }

      protected void SaveToDisk()
      {
         Log.Information("Saving settings to {path}", _filePath);
         _fileSystem.Directory.CreateDirectory(_fileSystem.Path.GetDirectoryName(_filePath));
         // A null property is written as "Name=", which reads back as an empty string for a string
         // property but fails for a Version.
         _fileSystem.File.WriteAllLines(_filePath, SettingProperties.Select(property => $"{property.Name}={property.GetValue(this)}"));
      }

      protected void RemoveFromDisk()
      {
         Log.Information("Removing settings {path}", _filePath);
         _fileSystem.File.Delete(_filePath);
      }
   }
}
