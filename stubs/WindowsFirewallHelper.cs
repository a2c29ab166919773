// Stand-in for the WindowsFirewallHelper package and the Windows Firewall behind it, neither of which can be had here.
// It keeps the firewall's rules in one plain file, a line a rule, in the user's local application data folder.
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.IO;
using System.Linq;
using WindowsFirewallHelper.FirewallAPIv2.Rules;

namespace WindowsFirewallHelper
{
   public enum FirewallProtocol { TCP }

   [Flags]
   public enum FirewallProfiles { Domain = 1, Private = 2, Public = 4 }

   public enum FirewallScope { All, LocalSubnet }

   public enum FirewallAction { Allow }

   public enum FirewallDirection { Inbound }

   public interface IRule
   {
      string Name { get; }
      FirewallDirection Direction { get; set; }
      ushort[] LocalPorts { get; set; }
      FirewallScope Scope { get; set; }
   }

   public interface IFirewall
   {
      IRule CreateApplicationRule(FirewallProfiles profile, string name, FirewallAction action, string filename, FirewallProtocol protocol);
      ICollection<IRule> Rules { get; }
   }
}

namespace WindowsFirewallHelper.FirewallAPIv2
{
   public class Firewall : IFirewall
   {
      private static readonly string RulesFile = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "WindowsFirewall.rules");

      /// <summary>
      /// Rules are loaded from a tab-separated file in local application data, and the whole file
      /// is rewritten after every Add or Remove, unlike the WindowsFirewallHelper library, whose
      /// Rules reflect the Windows Firewall itself.
      /// </summary>
      private Firewall()
      {
         var rules = new ObservableCollection<IRule>(File.Exists(RulesFile) ? File.ReadAllLines(RulesFile).Select(StandardRule.Parse) : Enumerable.Empty<IRule>());
         rules.CollectionChanged += (sender, e) =>
         {
            Directory.CreateDirectory(Path.GetDirectoryName(RulesFile));
            File.WriteAllLines(RulesFile, rules.Select(rule => rule.ToString()));
         };
         Rules = rules;
      }

      public static Firewall Instance { get; } = new Firewall();

      public ICollection<IRule> Rules { get; }

      public IRule CreateApplicationRule(FirewallProfiles profile, string name, FirewallAction action, string filename, FirewallProtocol protocol) =>
         new StandardRule(name, profile, action, filename, protocol);
   }
}

namespace WindowsFirewallHelper.FirewallAPIv2.Rules
{
   public class StandardRule : IRule
   {
      internal StandardRule(string name, FirewallProfiles profile, FirewallAction action, string applicationName, FirewallProtocol protocol)
      {
         Name = name;
         Profile = profile;
         Action = action;
         ApplicationName = applicationName;
         Protocol = protocol;
      }

      public string Name { get; }
      private FirewallProfiles Profile { get; }
      private FirewallAction Action { get; }
      private string ApplicationName { get; }
      private FirewallProtocol Protocol { get; }
      public FirewallDirection Direction { get; set; }
      public ushort[] LocalPorts { get; set; } = new ushort[0];
      public FirewallScope Scope { get; set; }
      public string Description { get; set; }
      public string Grouping { get; set; }

      public override string ToString() =>
         string.Join("\t", Name, Grouping, Description, Profile, Action, Direction, Protocol, Scope, string.Join(",", LocalPorts), ApplicationName);

      internal static StandardRule Parse(string line)
      {
         string[] fields = line.Split('\t');
         return new StandardRule(fields[0], Parse<FirewallProfiles>(fields[3]), Parse<FirewallAction>(fields[4]), fields[9], Parse<FirewallProtocol>(fields[6]))
         {
            Grouping = fields[1],
            Description = fields[2],
            Direction = Parse<FirewallDirection>(fields[5]),
            Scope = Parse<FirewallScope>(fields[7]),
            LocalPorts = fields[8].Split(new[] { ',' }, StringSplitOptions.RemoveEmptyEntries).Select(ushort.Parse).ToArray()
         };
      }

      private static T Parse<T>(string text) => (T)Enum.Parse(typeof(T), text);
   }
}
