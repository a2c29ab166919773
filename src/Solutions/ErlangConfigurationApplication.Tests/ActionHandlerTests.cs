/*
 * Runs ActionHandler end to end against the real registry, the local file system and
 * Firewall.Instance's rule list. The service, process and password management helpers are mocked.
 * Run parses a command line with an action, an Erlang version and a fixed bundle name, then
 * performs the action through a fresh handler and Settings. The constructor clears
 * RabbitMQ-grouped rules. Dispose restores the rule list and deletes the uninstall key and
 * settings folder. AssertInstalled checks three marks of an install together: the hidden uninstall
 * entry, the 15 RabbitMQ rules and the settings file.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Abstractions;
using System.Linq;
using ConfigurationApp.Utilities;
using Microsoft.Win32;
using Moq;
using PasswordManagement.Interfaces;
using WindowsFirewallHelper;
using WindowsFirewallHelper.FirewallAPIv2;
using WindowsFirewallHelper.FirewallAPIv2.Rules;
using Xunit;

namespace Erlang_OTP_Configuration.Tests
{
   public sealed class ActionHandlerTests : IDisposable
   {
      private const string Bundle = "ErlangConfigurationTests";
      private const string UninstallKey = ActionHandlersBase.UninstallRegistryPath + @"\Erlang OTP 21 (10.0)";
      private const string Uninstaller = @"""C:\Program Files\erl10.0\Uninstall.exe""";
      private const string ShortcutHistory = @"Software\Microsoft\Windows\CurrentVersion\UFH\SHC";
      private static readonly string SettingsFolder = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "ConfigurationApp", Bundle);
      private static readonly string StartMenuFolder = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonStartMenu), "Programs", "Erlang OTP 21 (x64)");
      /// <summary>
      /// xUnit creates one instance per test, and this snapshot is taken before the constructor
      /// body removes the RabbitMQ rules, so Dispose can put those rules back.
      /// </summary>
      private readonly IRule[] _rulesBefore = Firewall.Instance.Rules.ToArray();
      private readonly RegistryHelpers _registry = new RegistryHelpers();
      private readonly Mock<IServiceHelpers> _serviceHelpers = new Mock<IServiceHelpers>();
      private readonly Mock<IProcessHelpers> _processHelpers = new Mock<IProcessHelpers>();
      private readonly Mock<IPasswordManagementClient> _client = new Mock<IPasswordManagementClient>();

      public ActionHandlerTests()
      {
         RabbitMqRules().ToList().ForEach(rule => Firewall.Instance.Rules.Remove(rule));
      }

      public void Dispose()
      {
         Firewall.Instance.Rules.Except(_rulesBefore).ToList().ForEach(rule => Firewall.Instance.Rules.Remove(rule));
         // StandardRule doesn't override Equals, so both Except calls compare rules by reference,
         // which holds because Firewall.Instance keeps the same rule objects.
         _rulesBefore.Except(Firewall.Instance.Rules).ToList().ForEach(Firewall.Instance.Rules.Add);
         _registry.RemoveRegistryKey(RegistryHive.LocalMachine, UninstallKey, true, true);
         if (Directory.Exists(SettingsFolder))
         {
            Directory.Delete(SettingsFolder, true);
            string settingsRoot = Path.GetDirectoryName(SettingsFolder);
            // The shared ConfigurationApp folder is removed only when no other bundle has left
            // anything in it.
            if (!Directory.EnumerateFileSystemEntries(settingsRoot).Any())
            {
               Directory.Delete(settingsRoot);
            }
         }
         // Removing every rule still leaves an empty rules file behind, so when the test began
         // with no rules that file is deleted too.
         if (_rulesBefore.Length == 0)
         {
            File.Delete(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "WindowsFirewall.rules"));
         }
      }

      [Fact]
      public void InstallHidesTheUninstallEntryAddsTheRulesAndSavesTheSettings()
      {
         Assert.Equal(0, Run("Install"));
         AssertInstalled(true);
      }

      [Fact]
      public void RepairReplacesTheRulesAndHandsErlangHomeToThePasswordManagementService()
      {
         Run("Install");
         Assert.Equal(0, Run("Repair"));
         AssertInstalled(true);
         _serviceHelpers.Verify(s => s.StartService("BrimerelPasswordManagementEngine", false, TimeSpan.Zero));
         _client.Verify(c => c.Connect("localhost", PasswordManagementHelpers.MinimumServerVersion));
         _client.Verify(c => c.SetErlangHome(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles), "erl10.0")));
      }

      [Fact]
      public void UninstallRemovesErlangAndWhatInstallAddedForTheSavedVersion()
      {
         Run("Install");
         // Sets up the entries that Uninstall is expected to remove: the uninstall command, the
         // Ericsson Erlang key for ERTS 10.0, and a shortcut history value pointing into the Start
         // menu folder.
         _registry.SetRegistryValue(RegistryHive.LocalMachine, UninstallKey, "UninstallString", Uninstaller);
         _registry.SetRegistryValue(RegistryHive.LocalMachine, @"SOFTWARE\Ericsson\Erlang\10.0", "", "erl10.0");
         _registry.SetRegistryValue(RegistryHive.CurrentUser, ShortcutHistory, Bundle, new[] { StartMenuFolder + @"\Erlang.lnk" });
         Directory.CreateDirectory(StartMenuFolder);

         // The command line names 22.0, yet the asserts expect the 21.0 (ERTS 10.0) items to go,
         // so the version saved at install must win.
         Assert.Equal(0, Run("Uninstall", "22.0"));

         _processHelpers.Verify(p => p.Execute(Uninstaller, "/S"));
         AssertInstalled(false);
         Assert.Null(_registry.GetRegistryValue<string>(RegistryHive.LocalMachine, @"SOFTWARE\Ericsson\Erlang\10.0", "", null));
         Assert.Null(_registry.GetRegistryValue<string[]>(RegistryHive.CurrentUser, ShortcutHistory, Bundle, null));
         Assert.False(Directory.Exists(StartMenuFolder));
      }

      [Fact]
      public void RollbackInstallUndoesTheInstall()
      {
         Run("Install");
         Assert.Equal(0, Run("RollbackInstall"));
         AssertInstalled(false);
      }

      [Fact]
      public void RollbackUninstallRestoresWhatUninstallRemoved()
      {
         Run("Install");
         Run("Uninstall");
         Assert.Equal(0, Run("RollbackUninstall"));
         AssertInstalled(true);
      }

      [Fact]
      public void AFailingInstallIsRolledBackAndReturns1603()
      {
         _registry.SetRegistryValue(RegistryHive.LocalMachine, UninstallKey, "UninstallString", Uninstaller);
         var firewall = new Mock<IFirewall>();  // creates no rule, so adding the first one fails
         // Returning an empty list keeps this run from touching Firewall.Instance's rules.
         firewall.Setup(f => f.Rules).Returns(new List<IRule>());

         // The failure must make PerformWithRollback run RollbackInstall, which calls the
         // uninstall string set above, and then make PerformAction return 1603.
         Assert.Equal(1603, Run("Install", firewall: firewall.Object));

         _processHelpers.Verify(p => p.Execute(Uninstaller, "/S"));
         AssertInstalled(false);
      }

      [Fact]
      public void TheSelectedAndTheInstalledVersionsAreReadApart()
      {
         var arguments = new Arguments();
         // The plural argument must not be taken for the singular one; the first InlineData case
         // below checks that the plural alone leaves the singular missing.
         Assert.True(arguments.Parse(new[] { "/action=uninstall", "/InstalledErlangOTPVersion=22.0", "/InstalledErlangOTPVersions=21.3,21.0" }));
         Assert.Equal(InstallerAction.Uninstall, arguments.Action);
         Assert.Equal(new Version(22, 0), arguments.InstalledErlangOTPVersion);
         Assert.Equal(new[] { new Version(21, 3), new Version(21, 0) }, arguments.InstalledErlangOTPVersions);
      }

      [Theory]
      [InlineData("/InstalledErlangOTPVersions=22.0")]
      [InlineData("/InstalledErlangOTPVersion=22.x")]
      public void ABadCommandLineIsLoggedAndNotParsed(string versionArgument)
      {
         string logFile = Path.GetTempFileName();
         Assert.False(new Arguments().Parse(new[] { "/Action=Install", versionArgument, "/LogFilePath=" + logFile }));
         // The log path comes last on the command line, yet the error about the earlier bad
         // argument must still end up in that file.
         Assert.Contains("/InstalledErlangOTPVersion is missing or unreadable", File.ReadAllText(logFile));
         File.Delete(logFile);
      }

      /// <summary>
      /// The cast throws for any rule in Firewall.Instance that isn't a StandardRule.
      /// </summary>
      private static IEnumerable<IRule> RabbitMqRules() => Firewall.Instance.Rules.Where(rule => ((StandardRule)rule).Grouping == "RabbitMQ");

      private int Run(string action, string version = "21.0", IFirewall firewall = null)
      {
         var arguments = new Arguments();
         Assert.True(arguments.Parse(new[] { "/Action=" + action, "/InstalledErlangOTPVersion=" + version, "/BundleName=" + Bundle }));
         using (var handler = new ActionHandler("Erlang OTP Configuration", new Version(1, 0), null, "Brimerel", new Settings(arguments), _serviceHelpers.Object,
            _registry, _processHelpers.Object, new FileSystem(), _client.Object, firewall ?? Firewall.Instance))
         {
            return handler.PerformAction(arguments.Action);
         }
      }

      private void AssertInstalled(bool installed)
      {
         // 0 is also what a missing value or key reads as after an uninstall.
         Assert.Equal(installed ? 1 : 0, _registry.GetRegistryValue(RegistryHive.LocalMachine, UninstallKey, "SystemComponent", 0));
         Assert.Equal(installed ? 15 : 0, RabbitMqRules().Count());
         Assert.Equal(installed, File.Exists(Path.Combine(SettingsFolder, "Erlang_OTP_Configuration.Settings.ini")));
      }
   }
}
