/*
 * Settings persisted by SettingsBase under a bundle name, adding the selected Erlang OTP version
 * taken from parsed arguments.
 */
using System;
using System.IO.Abstractions;
using ConfigurationApp.Utilities;

namespace Erlang_OTP_Configuration
{
   public class Settings : SettingsBase, ISettings
   {
      public Settings() : base(String.Empty, new FileSystem())
      {
      }

      internal Settings(Arguments args)
         : this(args, new FileSystem())
      {
      }

      private Settings(Arguments args, IFileSystem fileSystem) : base(args.BundleName, fileSystem)
      {
         ErlangOTPVersion = args.InstalledErlangOTPVersion;
      }

      public Version ErlangOTPVersion { get; set; }

      /// <summary>
      /// These explicit ISettings members forward to the base methods, so ActionHandler reaches
      /// SettingsBase persistence through the interface.
      /// </summary>
      void ISettings.LoadFromDisk()
      {
         base.LoadFromDisk();
      }

      void ISettings.RemoveFromDisk()
      {
         base.RemoveFromDisk();
      }

      void ISettings.SaveToDisk()
      {
         base.SaveToDisk();
      }
   }
}
