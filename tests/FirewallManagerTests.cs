using Lleap.Common.Abstractions;
using NetFwTypeLib;
using Newtonsoft.Json.Linq;
using Stubs.Host;
using System;
using System.IO;
using Xunit;

namespace LLEAP.ClientServer.Util.Tests
{
    public class FirewallManagerTests
    {
        private const string SCRIPT_RULE = "SimSWIAx64Bonjour";
        private const string URL_RESERVATION = "http://+:15020/SapsServices/";

        private readonly FirewallStandIn _firewall = new FirewallStandIn();
        private readonly string _programFolder = Path.Combine(Path.GetDirectoryName(typeof(FirewallManager).Assembly.Location)!, "Programs");

        public FirewallManagerTests()
        {
            AbstractionsProvider.Activator = _firewall;
            AbstractionsProvider.CommandLine = _firewall;
            UseRegistry(URL_RESERVATION, 1);
            Directory.CreateDirectory(_programFolder);
        }

        /// <summary>
        /// Builds the two registry branches FirewallManager reads: the UrlAclInfo key under HTTP
        /// Parameters, and EnableFirewall under the standard firewall profile. A null reservation
        /// leaves Parameters without a UrlAclInfo key at all.
        /// </summary>
        private static void UseRegistry(string? urlReservation, int enableFirewall)
        {
            var parameters = new JObject();
            if (urlReservation != null)
                parameters["UrlAclInfo"] = new JObject { [urlReservation] = "D:(A;;GX;;;WD)" };
            // The doubled braces are literal JSON braces in the interpolated string.
            // EnableFirewall is a JSON integer, which JsonRegistryKey returns as int.
            var root = JObject.Parse($@"{{""SYSTEM"": {{""ControlSet001"": {{""services"": {{""HTTP"": {{}}}}}},
                ""CurrentControlSet"": {{""Services"": {{""SharedAccess"": {{""Parameters"": {{""FirewallPolicy"": {{""StandardProfile"": {{""EnableFirewall"": {enableFirewall}}}}}}}}}}}}}}}}}");
            root["SYSTEM"]!["ControlSet001"]!["services"]!["HTTP"]!["Parameters"] = parameters;
            RegistryAccessor.LocalMachine = new JsonRegistryKey(root);
        }

        /// <summary>
        /// Adds a rule that blocks a program inside _programFolder, for one profile and one
        /// direction, and returns the program's full path.
        /// </summary>
        private string BlockProgram(string name, NET_FW_PROFILE_TYPE2_ profile = NET_FW_PROFILE_TYPE2_.NET_FW_PROFILE2_DOMAIN, NET_FW_RULE_DIRECTION_ direction = NET_FW_RULE_DIRECTION_.NET_FW_RULE_DIR_IN)
        {
            string program = Path.Combine(_programFolder, name);
            _firewall.FirewallRules.Add(new FirewallRule { Name = name, ApplicationName = program, Direction = direction, Profiles = (int)profile, Action = NET_FW_ACTION_.NET_FW_ACTION_BLOCK });
            return program;
        }

        [Fact]
        public void ClientCheckFindsTheScriptRuleAndEachProgramBlockedInboundOnce()
        {
            _firewall.FirewallRules.Add(new FirewallRule { Name = SCRIPT_RULE });
            string blocked = BlockProgram("SimServer.exe");
            // SimServer.exe is blocked a second time, under the private profile. The test expects
            // it to be listed only once.
            BlockProgram("SimServer.exe", NET_FW_PROFILE_TYPE2_.NET_FW_PROFILE2_PRIVATE);
            // The test expects a program blocked only under the public profile, or only outbound,
            // not to be listed.
            BlockProgram("PublicOnly.exe", NET_FW_PROFILE_TYPE2_.NET_FW_PROFILE2_PUBLIC);
            BlockProgram("Outbound.exe", direction: NET_FW_RULE_DIRECTION_.NET_FW_RULE_DIR_OUT);
            _firewall.FirewallRules.Add(new FirewallRule { Name = "Allowed", ApplicationName = Path.Combine(_programFolder, "Allowed.exe") });
            // This block rule is for a program outside the program folder, and the test expects it
            // not to be listed.
            _firewall.FirewallRules.Add(new FirewallRule { Name = "Elsewhere", ApplicationName = "/elsewhere/Other.exe", Action = NET_FW_ACTION_.NET_FW_ACTION_BLOCK });

            var (scriptsRule, blockedApplications) = FirewallManager.CheckClientFirewall(false);

            Assert.True(scriptsRule);
            Assert.Equal(new[] { blocked }, blockedApplications);
            // The script rule and the default URL reservation are both present, so the check is
            // expected to pass.
            Assert.True(FirewallManager.CheckFirewall());
        }

        [Fact]
        public void CheckNeedsTheUrlReservationAndTheScriptRuleWhileTheFirewallIsOn()
        {
            Assert.False(FirewallManager.CheckFirewall());
            Assert.False(FirewallManager.CheckClientFirewall(true).Item1);

            _firewall.FirewallRules.Add(new FirewallRule { Name = SCRIPT_RULE });
            // A reservation for another URL does not satisfy CheckFirewall, while the client check
            // only needs the script rule.
            UseRegistry("http://+:80/Other/", 1);
            Assert.False(FirewallManager.CheckFirewall());
            Assert.True(FirewallManager.CheckClientFirewall(true).Item1);

            _firewall.FirewallRules.Clear();
            // The rules are cleared and UrlAclInfo is left out entirely. The test expects
            // CheckFirewall to pass in this state.
            UseRegistry(null, 1);
            Assert.True(FirewallManager.CheckFirewall());

            BlockProgram("SimServer.exe");
            // With EnableFirewall 0, the client check is expected to report the script rule as
            // present and no blocked programs, even though no script rule exists and a block rule
            // does.
            UseRegistry(URL_RESERVATION, 0);
            Assert.False(FirewallManager.IsFirewallEnabled());
            var (scriptsRule, blockedApplications) = FirewallManager.CheckClientFirewall(false);
            Assert.True(scriptsRule);
            Assert.Empty(blockedApplications);
        }

        [Theory]
        [InlineData(false, "service.bat")]
        [InlineData(true, "service_PM_Firewall.bat")]
        public void RepairDeletesTheRulesOfExistingProgramsAndRunsTheFirewallScript(bool isPM, string script)
        {
            // The firewall script is expected in this folder under the application base directory.
            // Creating the folder makes the cd command's target exist.
            string serviceFolder = Path.Combine(AppContext.BaseDirectory, "AuxiliaryTools", "Misc", "service");
            Directory.CreateDirectory(serviceFolder);
            string installed = BlockProgram("SimServer.exe");
            // Only the installed program's file exists. The test expects repair to delete that
            // rule and keep the rule of the missing program.
            File.WriteAllText(installed, "");
            string missing = BlockProgram("Uninstalled.exe");

            FirewallManager.RepairClientFirewall(isPM, FirewallManager.CheckClientFirewall(isPM).Item2);

            Assert.Equal(new[] { missing }, FirewallManager.CheckClientFirewall(isPM).Item2);
            Assert.Contains($"cd \"{serviceFolder}\"", _firewall.Commands);
            // isPM chooses the script: service_PM_Firewall.bat when it is true, service.bat
            // otherwise. The script is expected to be the last command run.
            Assert.Equal($"\"{Path.Combine(serviceFolder, script)}\" /T=Firewall /A=Create", _firewall.Commands[^1]);
        }
    }
}
