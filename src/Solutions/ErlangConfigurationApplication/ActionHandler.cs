/*
 * Carries out install, repair, uninstall and their rollbacks for an Erlang OTP runtime, as
 * overrides of the base action handler. Each action combines a few steps: marking or clearing the
 * uninstall entry as a system component, adding or removing inbound firewall rules, persisting
 * settings, running the program's own uninstaller, and pointing the password management service at
 * the Erlang home. The install folder, uninstall key name and firewall program paths all derive
 * from the selected OTP version through the ERTS version lookup, so settings must hold the right
 * version before those steps run. Firewall rules share one grouping string so removal can find
 * them again.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using System.Linq;
using System.IO;
using System.IO.Abstractions;
using Microsoft.Win32;
using Serilog;
using WindowsFirewallHelper;
using ConfigurationApp.Utilities;
using PasswordManagement.Client;
using PasswordManagement.Interfaces;

namespace Erlang_OTP_Configuration
{
   internal class ActionHandler : ActionHandlersBase, IDisposable
   {
      private readonly IFileSystem _fileSystem;
      private readonly IFirewall _firewall;
      private readonly IPasswordManagementClient _passwordManagementClient;
      private readonly IProcessHelpers _processHelpers;
      private readonly IServiceHelpers _serviceHelpers;
      private readonly ISettings _settings;

      [ExcludeFromCodeCoverage]
      public ActionHandler(string productName, Version productVersion, string configurationBuild, string companyName, ISettings settings)
         : this(productName, productVersion, configurationBuild, companyName, settings, new ServiceHelpers(), new RegistryHelpers(),
            new ProcessHelpers(), new FileSystem(), new PasswordManagementClient(), WindowsFirewallHelper.FirewallAPIv2.Firewall.Instance)
      {
      }

      /// <summary>
      /// Every dependency except registryHelpers is rejected when null here; registryHelpers goes
      /// straight to the base class. The public constructor supplies the concrete helpers, the
      /// firewall singleton and a new password client.
      /// </summary>
      protected internal ActionHandler(string productName, Version productVersion, string configurationBuild, string companyName, 
         ISettings settings, IServiceHelpers serviceHelpers, IRegistryHelpers registryHelpers, IProcessHelpers processHelpers, 
         IFileSystem fileSystem, IPasswordManagementClient passwordManagementClient, IFirewall firewall) 
         : base(productName, productVersion, configurationBuild, companyName, registryHelpers)
      {
         _settings = settings ?? throw new ArgumentNullException(nameof(settings));
         _serviceHelpers = serviceHelpers ?? throw new ArgumentNullException(nameof(serviceHelpers));
         _processHelpers = processHelpers ?? throw new ArgumentNullException(nameof(processHelpers));
         _fileSystem = fileSystem ?? throw new ArgumentNullException(nameof(fileSystem));
         _passwordManagementClient = passwordManagementClient ?? throw new ArgumentNullException(nameof(passwordManagementClient));
         _firewall = firewall ?? throw new ArgumentNullException(nameof(firewall));
      }

      /// <summary>
      /// Program Files folder plus "erl" and the ERTS version mapped from the selected OTP version,
      /// so an ERTS version of 10.4 gives &lt;Program Files&gt;\erl10.4. It is recomputed on every
      /// read and follows the settings' current version.
      /// </summary>
      private string ErlangHome => Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles), $"erl{ErlangHelpers.ErlangToErtsLookup[_settings.ErlangOTPVersion]}");

      /// <summary>
      /// With OTP major 22 mapped to ERTS 10.4 this is "Erlang OTP 22 (10.4)"; UninstallErlangOTP
      /// reads UninstallString under this entry, and the other actions pass it to the base
      /// system-component helpers.
      /// </summary>
      internal string UninstallKeyName => $"Erlang OTP {_settings.ErlangOTPVersion.Major} ({ErlangHelpers.ErlangToErtsLookup[_settings.ErlangOTPVersion]})";

      /// <summary>
      /// Only the password client is disposed, and only when its implementation is disposable; the
      /// firewall and helpers are left alone.
      /// </summary>
      public void Dispose()
      {
         (_passwordManagementClient as IDisposable)?.Dispose();
      }

      private bool PrepareInstallation()
      {
         Log.Information("Begin preparing installation environment for erlang.");
         try
         {
            if (File.Exists(@"C:\Program Files\erl10.4\erts-10.4\bin\empd.exe"))
            {
               Log.Information(@"C:\Program Files\erl10.4\erts - 10.4\bin\empd.exe is still existed.");
               _processHelpers.Kill("epmd");
               _processHelpers.WaitForExit("erl", TimeSpan.FromSeconds(30));
               File.Delete(@"C:\Program Files\erl10.4\");
            }
         }
         catch (Exception ex)
         {
            Log.Warning(ex, "Failed preparing installation environment for erlang.");
            return false;
         }
         Log.Information("Begin preparing installation environment for erlang.");
         return true;
      }

      /// <summary>
      /// Settings are saved last, after the entry and rules exist; Repair and Uninstall read them
      /// back with LoadFromDisk.
      /// </summary>
      protected override void Install()
      {
         Log.Information("MarkAsSystemComponent");
         MarkAsSystemComponent(UninstallKeyName);

         Log.Information("AddFirewallRules");

         AddFirewallRules();


         Log.Information("SaveToDisk");

         _settings.SaveToDisk();
      }

      /// <summary>
      /// Removing every rule with the shared grouping before adding them again keeps repeated
      /// repairs from stacking duplicate rules.
      /// </summary>
      protected override void Repair()
      {
         _settings.LoadFromDisk();

         MarkAsSystemComponent(UninstallKeyName);
         RemoveFirewallRules();
         AddFirewallRules();
         // Changes the password service's Erlang home only when the process ERLANG_HOME differs
         // from the computed one.
         UpdateEnvironmentVariables();
      }

      /// <summary>
      /// Loads settings from disk only when isInternal is false, then runs the full Uninstall.
      /// </summary>
      protected override void RollbackInstall(bool isInternal)
      {
         if (!isInternal)
         {
            _settings.LoadFromDisk();
         }

         Uninstall();
      }

      /// <summary>
      /// Reapplies the firewall rules, saved settings and system-component mark, but does not
      /// reinstall the Erlang program itself.
      /// </summary>
      protected override void RollbackUninstall(bool isInternal)
      {
         Log.Information("AddFirewallRules");
         AddFirewallRules();
         Log.Information("SaveToDisk");
         _settings.SaveToDisk();
         Log.Information("UninstallKeyName");
         MarkAsSystemComponent(UninstallKeyName);
      }


      /// <summary>
      /// Settings are loaded before anything derives names from the OTP version, and the uninstall
      /// command is read and run before the entry is passed to ClearSystemComponent.
      /// </summary>
      protected override void Uninstall()
      {
         Log.Information("LoadFromDisk");
         _settings.LoadFromDisk();
         Log.Information("UninstallErlangOTP");
         UninstallErlangOTP();
         Log.Information("RemoveFirewallRules");
         RemoveFirewallRules();
         Log.Information("RemoveFromDisk");
         _settings.RemoveFromDisk();
         Log.Information("ClearSystemComponent");
         ClearSystemComponent(UninstallKeyName);
         DeleteRegistryInCurrentUser();
      }

      /// <summary>
      /// Five AddRule calls each create three rules, one per profile, so 15 rules in all. Client
      /// and console ports are opened for both bin\erl.exe and the erl.exe inside the erts folder
      /// under the same rule name; EPMD is opened only for its erts executable.
      /// </summary>
      private void AddFirewallRules()
      {
         Version ertsVersion = ErlangHelpers.ErlangToErtsLookup[_settings.ErlangOTPVersion];
         Log.Information("Adding rule for Peer Discovery (EPMD)");
         AddRule("RabbitMQ - Peer Discovery (EPMD)",
            null,
            Path.Combine(ErlangHome, $@"erts-{ertsVersion}\bin\epmd.exe"),
            FirewallProtocol.TCP,
            new ushort[] { 4369 });
         Log.Information("Rule added");
         Log.Information("Adding rules for Client Connection (ERL)");
         AddRule("RabbitMQ - Client Connection (erl)",
            null,
            Path.Combine(ErlangHome, @"bin\erl.exe"),
            FirewallProtocol.TCP,
            new ushort[] { 5671, 5672, 5676 });
         Log.Information("Rule added");
         AddRule("RabbitMQ - Client Connection (erl)",
            null,
            Path.Combine(ErlangHome, $@"erts-{ertsVersion}\bin\erl.exe"),
            FirewallProtocol.TCP,
            new ushort[] { 5671, 5672, 5676 });
         Log.Information("Rule added");
         Log.Information("Adding rules for Management Console (ERL)");
         AddRule("RabbitMQ - Management Console (erl)",
            null,
            Path.Combine(ErlangHome, @"bin\erl.exe"),
            FirewallProtocol.TCP,
            new ushort[] { 15672, 15676 });
         Log.Information("Rule added");
         AddRule("RabbitMQ - Management Console (erl)",
            null,
            Path.Combine(ErlangHome, $@"erts-{ertsVersion}\bin\erl.exe"),
            FirewallProtocol.TCP,
            new ushort[] { 15672, 15676 });
         Log.Information("Rule added");
      }

      /// <summary>
      /// Builds one inbound allow rule per firewall profile for the given program, protocol and
      /// local ports, and adds each to the firewall. Domain accepts any remote address, while
      /// Private and Public are limited to the local subnet.
      /// </summary>
      private void AddRule(string name, string description, string program, FirewallProtocol protocol, ushort[] ports)
      {
         IEnumerable<ProfileScope> profileScopes = new[]
                                                   {
                                                      new ProfileScope { Profile = FirewallProfiles.Domain, Scope = FirewallScope.All },
                                                      new ProfileScope { Profile = FirewallProfiles.Private, Scope = FirewallScope.LocalSubnet },
                                                      new ProfileScope { Profile = FirewallProfiles.Public, Scope = FirewallScope.LocalSubnet }
                                                   };

         foreach (ProfileScope profileScope in profileScopes)
         {
            IRule rule = _firewall.CreateApplicationRule(profileScope.Profile, name, FirewallAction.Allow, program, protocol);
            rule.Direction = FirewallDirection.Inbound;
            rule.LocalPorts = ports;
            rule.Scope = profileScope.Scope;
            // Description and grouping are set only on the StandardRule type; any other rule type
            // is added without the grouping, so RemoveFirewallRules will not match it.
            if (rule is WindowsFirewallHelper.FirewallAPIv2.Rules.StandardRule standardRule)
            {
               standardRule.Description = description;
               standardRule.Grouping = "RabbitMQ";
            }
            _firewall.Rules.Add(rule);
         }
      }

      private void RemoveFirewallRules()
      {
         // Matches every StandardRule with the shared grouping, including rules this code did not
         // create. ToList copies the matches first, so removing from the rule collection does not
         // disturb the enumeration.
         List<IRule> appRules = _firewall.Rules.Where(rule => rule is WindowsFirewallHelper.FirewallAPIv2.Rules.StandardRule standardRule && standardRule.Grouping == "RabbitMQ").ToList();
         foreach (IRule appRule in appRules)
         {
            Log.Information("Removing firewall rule {name}", appRule.Name);
            _firewall.Rules.Remove(appRule);
         }
      }
      
      private void UninstallErlangOTP()
      {
         string uninstallRegistryPath = UninstallRegistryPath + @"\" + UninstallKeyName;
         string uninstallCommand = RegistryHelpers.GetRegistryValue<string>(RegistryHive.LocalMachine, uninstallRegistryPath, "UninstallString", null);
         // A missing value is taken as not installed, and the folder, registry and Start menu
         // cleanup below is skipped as well.
         if (uninstallCommand == null)
         {
            //not installed
            return;
         }
         Log.Information(ConfigurationApp.Utilities.Properties.Resources.UninstallBegin, "Erlang OTP", _settings.ErlangOTPVersion);
         // The uninstaller runs with /S; a folder still present afterwards is only logged, not
         // deleted.
         _processHelpers.Execute(uninstallCommand, "/S");
         if (Directory.Exists(ErlangHome))
         {
            Log.Warning("{directory} remains after uninstall", ErlangHome);
         }
         // The HKLM key is removed once with each value of the third argument.
         RegistryHelpers.RemoveRegistryKey(RegistryHive.LocalMachine, @"SOFTWARE\Ericsson", true, true);
         RegistryHelpers.RemoveRegistryKey(RegistryHive.LocalMachine, @"SOFTWARE\Ericsson", false, true);
         RemoveErlangOTPStartMenu();
         Log.Information(ConfigurationApp.Utilities.Properties.Resources.UninstallEnd, "Erlang OTP", _settings.ErlangOTPVersion);
      }

      private void RemoveErlangOTPStartMenu()
      {
         // Named by major version only, e.g. "Erlang OTP 22 (x64)" under the common Programs
         // folder, and deleted recursively through the file system abstraction.
         string erlangOtpStartMenuPath = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonStartMenu), "Programs", $"Erlang OTP {_settings.ErlangOTPVersion.Major} (x64)");
         Log.Information("ErLangOTPStartMenu:" + erlangOtpStartMenuPath);
         if (_fileSystem.Directory.Exists(erlangOtpStartMenuPath))
         {
            _fileSystem.Directory.Delete(erlangOtpStartMenuPath, true);
         }
      }

      private void UpdateEnvironmentVariables()
      {
         // Only the current process's ERLANG_HOME is compared; a null or different value leads to
         // the update below.
         string erlangHomeEnvVar = Environment.GetEnvironmentVariable("ERLANG_HOME", EnvironmentVariableTarget.Process);
         if (erlangHomeEnvVar != null && erlangHomeEnvVar == ErlangHome)
         {
            return;
         }
         Log.Information("Setting ERLANG_HOME to \"{value}\" for the password management service", ErlangHome);
         // The service is started, connected to on localhost with at least the helper's minimum
         // server version, and then given the new Erlang home.
         _serviceHelpers.StartService("BrimerelPasswordManagementEngine", false, TimeSpan.Zero);
         _passwordManagementClient.Connect("localhost", PasswordManagementHelpers.MinimumServerVersion);
         _passwordManagementClient.SetErlangHome(ErlangHome);
      }

      private void DeleteRegistryInCurrentUser()
      {
         // Removes HKCU entries under UFH\SHC matched by the value "Erlang OTP", once with each
         // flag value, then repeats the HKLM key removal, which still runs here when
         // UninstallErlangOTP returned early.
         RegistryHelpers.RemoveRegistryKeyByValue(RegistryHive.CurrentUser, @"Software\Microsoft\Windows\CurrentVersion\UFH\SHC", "Erlang OTP", true);
         RegistryHelpers.RemoveRegistryKeyByValue(RegistryHive.CurrentUser, @"Software\Microsoft\Windows\CurrentVersion\UFH\SHC", "Erlang OTP", false);
         RegistryHelpers.RemoveRegistryKey(RegistryHive.LocalMachine, @"SOFTWARE\Ericsson", true, true);
         RegistryHelpers.RemoveRegistryKey(RegistryHive.LocalMachine, @"SOFTWARE\Ericsson", false, true);
      }

      /// <summary>
      /// Pairs a firewall profile with the remote-address scope AddRule applies to it.
      /// </summary>
      private struct ProfileScope
      {
         internal FirewallProfiles Profile;
         internal FirewallScope Scope;
      }
   }
}
