/*
 * Runs one installer action for a product and turns its outcome into a process exit code.
 * PerformAction logs the request and dispatches to one of the abstract steps a subclass supplies.
 * It returns 0 on success, or 1603 after logging any exception. Install and Uninstall go through
 * PerformWithRollback, so a failure first runs the matching rollback with isInternal set to true
 * and then rethrows into PerformAction's handler. The standalone rollback actions pass false.
 * Subclasses share the injected registry helpers and can hide or show their uninstall entry
 * through its SystemComponent value.
 */
using System;
using Microsoft.Win32;
using Serilog;

namespace ConfigurationApp.Utilities
{
   public abstract class ActionHandlersBase
   {
      public const string UninstallRegistryPath = @"SOFTWARE\Microsoft\Windows\CurrentVersion\Uninstall";
      /// <summary>
      /// Returned by PerformAction for any exception, including one rethrown after a rollback.
      /// </summary>
      private const int ErrorInstallFailure = 1603;

      private readonly string _productName;
      private readonly Version _productVersion;
      private readonly string _configurationBuild;
      private readonly string _companyName;

      protected ActionHandlersBase(string productName, Version productVersion, string configurationBuild, string companyName, IRegistryHelpers registryHelpers)
      {
         _productName = productName;
         _productVersion = productVersion;
         _configurationBuild = configurationBuild;
         _companyName = companyName;
         RegistryHelpers = registryHelpers;
      }

      protected IRegistryHelpers RegistryHelpers { get; }

      public int PerformAction(InstallerAction action)
      {
         Log.Information("Performing {action} for {company} {product} {version} (build {build})", action, _companyName, _productName, _productVersion, _configurationBuild ?? "none");
         try
         {
            switch (action)
            {
               case InstallerAction.Install:
                  PerformWithRollback(Install, RollbackInstall);
                  break;
               case InstallerAction.Uninstall:
                  PerformWithRollback(Uninstall, RollbackUninstall);
                  break;
               case InstallerAction.Repair:
                  Repair();
                  break;
               case InstallerAction.RollbackInstall:
                  RollbackInstall(false);
                  break;
               case InstallerAction.RollbackUninstall:
                  RollbackUninstall(false);
                  break;
               default:
                  // An undefined enum value lands here, but the catch below turns it into 1603
                  // rather than letting it reach the caller.
                  throw new ArgumentOutOfRangeException(nameof(action), action, "Unknown action.");
            }
            Log.Information("{action} succeeded", action);
            return 0;
         }
         catch (Exception ex)
         {
            Log.Error(ex, "{action} failed", action);
            return ErrorInstallFailure;
         }
      }

      private static void PerformWithRollback(Action perform, Action<bool> rollback)
      {
         try
         {
            perform();
         }
         catch (Exception ex)
         {
            Log.Error(ex, "Rolling back after the failure");
            // If the rollback itself throws, its exception replaces the original one, which then
            // survives only in the log line above.
            rollback(true);
            throw;
         }
      }

      protected abstract void Install();
      protected abstract void Uninstall();
      protected abstract void Repair();
      protected abstract void RollbackInstall(bool isInternal);
      protected abstract void RollbackUninstall(bool isInternal);

      protected void MarkAsSystemComponent(string keyName)
      {
         // Writes SystemComponent = 1 as a DWORD in the 64-bit view, creating the key if it is
         // missing; Windows hides entries carrying this value from its installed-programs list.
         RegistryHelpers.SetRegistryValue(RegistryHive.LocalMachine, UninstallRegistryPath + @"\" + keyName, "SystemComponent", 1);
      }

      protected void ClearSystemComponent(string keyName)
      {
         // A missing key or value is ignored, so this can run on an entry that was never marked.
         RegistryHelpers.RemoveRegistryValue(RegistryHive.LocalMachine, UninstallRegistryPath + @"\" + keyName, "SystemComponent");
      }
   }
}
