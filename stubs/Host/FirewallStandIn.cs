// Stand-in for the Windows Firewall: it holds rules, creates the firewall policy over them as
// AbstractionsProvider.Activator, and answers and carries out netsh as AbstractionsProvider.CommandLine.
using Lleap.Common.Abstractions;
using NetFwTypeLib;
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;

namespace Stubs.Host
{
    public class FirewallRule : INetFwRule
    {
        public string Name { get; set; } = "";
        public string? ApplicationName { get; set; }
        public NET_FW_RULE_DIRECTION_ Direction { get; set; } = NET_FW_RULE_DIRECTION_.NET_FW_RULE_DIR_IN;
        public int Profiles { get; set; } = (int)NET_FW_PROFILE_TYPE2_.NET_FW_PROFILE2_PRIVATE;
        public NET_FW_ACTION_ Action { get; set; } = NET_FW_ACTION_.NET_FW_ACTION_ALLOW;
    }

    public class FirewallStandIn : IActivator, ICommandLine, INetFwPolicy2
    {
        public List<FirewallRule> FirewallRules { get; } = new List<FirewallRule>();

        /// <summary>Every command handed to RunAs, one an entry.</summary>
        public List<string> Commands { get; } = new List<string>();

        public IEnumerable Rules => FirewallRules;

        public object? CreateInstance(Type? type)
        {
            // Gives this same object whatever the type, where System.Activator.CreateInstance
            // builds a new instance of the given type.
            return this;
        }

        public string Run(string arguments)
        {
            string name = Regex.Match(arguments, "netsh advfirewall firewall show rule name=\"([^\"]*)\"").Groups[1].Value;
            var output = new StringBuilder();
            foreach (FirewallRule rule in FirewallRules.Where(r => r.Name == name))
            {
                output.AppendLine();
                output.AppendLine($"Rule Name:                            {rule.Name}");
                output.AppendLine(new string('-', 70));
                output.AppendLine($"Direction:                            {(rule.Direction == NET_FW_RULE_DIRECTION_.NET_FW_RULE_DIR_IN ? "In" : "Out")}");
                output.AppendLine($"Profiles:                             {string.Join(",", Enum.GetValues<NET_FW_PROFILE_TYPE2_>().Where(p => (rule.Profiles & (int)p) != 0))}");
                output.AppendLine($"Action:                               {(rule.Action == NET_FW_ACTION_.NET_FW_ACTION_BLOCK ? "Block" : "Allow")}");
            }
            return output.Length == 0 ? "No rules match the specified criteria." : output.AppendLine("Ok.").ToString();
        }

        public void RunAs(string arguments)
        {
            // Only deleting all inbound rules for a program changes the rules. Every other command
            // is just recorded, where cmd.exe would run it.
            foreach (string command in Regex.Replace(arguments, "^/C ", "").Split('&'))
            {
                Commands.Add(command);
                Match delete = Regex.Match(command, "^netsh advfirewall firewall delete rule name=all program=\"([^\"]*)\" dir=in$");
                if (delete.Success)
                    FirewallRules.RemoveAll(r => r.ApplicationName == delete.Groups[1].Value && r.Direction == NET_FW_RULE_DIRECTION_.NET_FW_RULE_DIR_IN);
            }
        }
    }
}
