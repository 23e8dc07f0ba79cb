/*
 * Checks and repairs the Windows firewall and URL reservation state the client needs.
 * CheckClientFirewall returns early when the firewall is off. Otherwise it pairs a script-rule
 * check (the IA variant checks both a URL ACL registry entry and a netsh rule, the PM variant only
 * the rule) with a list of inbound block rules on programs under the install base folder.
 * RepairClientFirewall takes that list and builds one cmd command line: it deletes inbound rules
 * for programs that still exist, moves into the service script folder, and runs the create script.
 * The path helpers locate that folder from config, the install folder, its parent, or a
 * development build tree.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using System.Reflection;
using Lleap.Common.Abstractions;
using System.Diagnostics;

namespace LLEAP.ClientServer.Util
{
    public class FirewallManager
    {
        private const string INSTALLATION_BASE_FOLDER = "Laerdal Medical";
        private const string CLIENT_BUILD_DIRECTORY = "lleap-simplay/SimPlayClientBuild";

        /// <summary>
        /// Always runs the IA check, whether or not the firewall is enabled.
        /// </summary>
        public static bool CheckFirewall()
        {
            return CheckIAScriptRules();
        }

        /// <summary>
        /// Returns (script rules present, blocked program paths). A disabled firewall gives (true,
        /// empty list) without inspecting any rules.
        /// </summary>
        public static (bool, List<string>) CheckClientFirewall(bool isPM)
        {
            if (!(IsFirewallEnabled()))
                return (true, new List<string>());

            bool scriptsRule = isPM ? CheckPMScriptRules() : CheckIAScriptRules();
            List<string> blockedApplications = CheckBlockedApplications();

            return (scriptsRule, blockedApplications);
        }

        /// <summary>
        /// A rule is kept only if its program path starts with the base folder (ignoring case), and
        /// it is inbound, applies to the domain or private profile, and blocks. Each path appears
        /// once, in first-seen order.
        /// </summary>
        private static List<string> CheckBlockedApplications()
        {
            List<string> appsToRepair = new List<string>();
            string baseFolder = GetBaseFolder();

            NetFwTypeLib.INetFwPolicy2 fwPolicy2 = AbstractionsProvider.Activator.CreateInstance(Type.GetTypeFromProgID("HNetCfg.FwPolicy2")) as NetFwTypeLib.INetFwPolicy2;
            foreach (NetFwTypeLib.INetFwRule rule in fwPolicy2.Rules)
            {
                if (rule == null)
                    continue;
                if (rule.ApplicationName?.StartsWith(baseFolder, StringComparison.InvariantCultureIgnoreCase) != true)
                    continue;
                if (rule.Direction != NetFwTypeLib.NET_FW_RULE_DIRECTION_.NET_FW_RULE_DIR_IN)
                    continue;
                // Either profile bit is enough: a rule covering all profiles passes, while a
                // public-only rule is skipped.
                if ((rule.Profiles & (int)(NetFwTypeLib.NET_FW_PROFILE_TYPE2_.NET_FW_PROFILE2_DOMAIN | NetFwTypeLib.NET_FW_PROFILE_TYPE2_.NET_FW_PROFILE2_PRIVATE)) == 0)
                    continue;
                if (rule.Action != NetFwTypeLib.NET_FW_ACTION_.NET_FW_ACTION_BLOCK)
                    continue;

                string appFullName = rule.ApplicationName;
                if (!appsToRepair.Contains(appFullName))
                    appsToRepair.Add(appFullName);
            }

            return appsToRepair;
        }

        /// <summary>
        /// Both the URL reservation for port 15020 and the netsh rule must be found. A missing
        /// UrlAclInfo key counts as success and skips the netsh check.
        /// </summary>
        private static bool CheckIAScriptRules()
        {
            bool urlAclStatus = false;
            bool scriptsStatus = false;

            using (var urlSubKey = RegistryAccessor.LocalMachine.OpenSubKey(@"SYSTEM\ControlSet001\services\HTTP\Parameters\UrlAclInfo", false))
            {
                if (urlSubKey == null)
                    return true;
                foreach (var v in urlSubKey.GetValueNames())
                {
                    // A substring match on value names, so any name containing the reservation
                    // text counts.
                    if (v.Contains("http://+:15020/SapsServices"))
                    {
                        urlAclStatus = true;
                        break;
                    }
                }
            }

            string rule = AbstractionsProvider.CommandLine.Run(" /C netsh advfirewall firewall show rule name=\"SimSWIAx64Bonjour\"");
            // The result depends only on whether the command output contains "SimSWIA".
            scriptsStatus = rule.Contains("SimSWIA");

            if (urlAclStatus && scriptsStatus)
            {
                return true;
            }
            else
            {
                return false;
            }

        }

        /// <summary>
        /// The PM variant skips the URL reservation and looks only at the netsh rule.
        /// </summary>
        private static bool CheckPMScriptRules()
        {
            string rule = AbstractionsProvider.CommandLine.Run(" /C netsh advfirewall firewall show rule name=\"SimSWIAx64Bonjour\"");
            if (rule.Contains("SimSWIA")) 
                return true;
            return false;
        }

        /// <summary>
        /// With two existing programs A and B, the result is: /C netsh ...program="A"
        /// dir=in&amp;netsh ...program="B" dir=in&amp;D:&amp;cd
        /// "D:\...\service"&amp;"D:\...\service\service.bat" /T=Firewall /A=Create. cmd's &amp;
        /// runs each step whether or not the previous one succeeds.
        /// </summary>
        public static void RepairClientFirewall(bool isPM, List<string> blockedApplications)
        {
            StringBuilder sb = new StringBuilder();
            sb.Append("/C ");
            bool isFirst = true;

            foreach (string app in blockedApplications)
            {
                // Paths whose files no longer exist are left out of the delete commands.
                if (File.Exists(app))
                {
                    if (!isFirst)
                        sb.Append("&");

                    sb.Append("netsh advfirewall firewall delete rule name=all program=\"" + app + "\" dir=in");
                    isFirst = false;
                }
            }

            string folder = Path.GetFullPath(Path.Combine(GetAuxMiscPath(), "service"));
            // The first character of the full path is used as the drive letter.
            char drive = folder[0];
            string script = Path.Combine(folder, (isPM ? "service_PM_Firewall.bat" : "service.bat"));

            // Change drive
            if (!isFirst)
                sb.Append("&");

            // cmd's cd does not change the current drive, so the drive is switched first and the
            // script then runs from its own folder.
            sb.Append($"{drive}:&");

            // Change Directory
            sb.Append("cd \"" + folder + "\"&");

            // Create Rules
            sb.Append("\"" + script + "\" /T=Firewall /A=Create");

            AbstractionsProvider.CommandLine.RunAs(sb.ToString());
        }

        /// <summary>
        /// Reads only the standard profile. It reports disabled only when EnableFirewall is exactly
        /// 1 being false, that is, any other integer. A missing key, a missing value, a non-integer
        /// value or any exception counts as enabled, so the checks still run.
        /// </summary>
        public static bool IsFirewallEnabled()
        {
            try
            {
                using (var standardProfileKey = RegistryAccessor.LocalMachine.OpenSubKey(@"System\CurrentControlSet\Services\SharedAccess\Parameters\FirewallPolicy\StandardProfile", false))
                {
                    if (standardProfileKey == null)
                        return true;

                    object enableFirewall = standardProfileKey.GetValue("EnableFirewall", null);
                    if (enableFirewall == null)
                        return true;

                    return (int)enableFirewall == 1;
                }
            }
            catch
            {
                return true;
            }
        }

        /// <summary>
        /// Cuts the path just after "Laerdal Medical" (case-sensitive match). For example,
        /// C:\Program Files\Laerdal Medical\LLEAP gives C:\Program Files\Laerdal Medical. Without a
        /// match, the assembly's own folder is returned.
        /// </summary>
        internal static string GetBaseFolder()
        {
            string directory = Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location);

            if (!directory.Contains(INSTALLATION_BASE_FOLDER))
                return directory;

            return directory.Substring(0, directory.IndexOf(INSTALLATION_BASE_FOLDER) + INSTALLATION_BASE_FOLDER.Length);
        }

        private static string GetAuxMiscPath()
        {
            // If FindDirectory returns an empty string, this gives the relative path "Misc".
            return Path.Combine(FindDirectory("AuxiliaryTools"), "Misc");
        }

        /// <summary>
        /// Search for a directory containing given relative folder. The following places are searched in order.
        /// 1. .config file appSetting buildfolder entry 
        /// 2. The install folder
        /// 3. The install folder /AuxiliaryTools or /ri
        /// 4. The build folder root /ri or /AuxiliaryTools and root
        /// </summary>
        /// <param name="dir">Name of child folder</param>
        /// <returns>Full path, or empty string if no development build folder could be found</returns>
        private static string FindDirectory(string dir)
        {
            string path;

            // Try the build folder, specified in .config file
            string buildFolder = System.Configuration.ConfigurationManager.AppSettings["buildfolder"];
            if (buildFolder != null && buildFolder.Length > 0)
            {
                // Forward slashes are converted, and a relative setting is resolved against
                // GetApplicationPath.
                buildFolder = GetAbsolutePath(buildFolder.Replace('/', Path.DirectorySeparatorChar));

                path = Path.Combine(buildFolder, dir);
                if (Directory.Exists(path))
                    return path;
            }

            // Try the install folder
            string installFolder = GetInstallPath();
            path = Path.Combine(installFolder, dir);
            if (Directory.Exists(path))
                return path;

            path = Path.Combine(installFolder, "AuxiliaryTools", dir);
            if (Directory.Exists(path))
                return path;

            path = Path.Combine(installFolder, "ri", dir);
            if (Directory.Exists(path))
                return path;

            // Try the build folder
            try
            {
                string binFolder = Directory.GetParent(installFolder).ToString();
                path = Path.Combine(binFolder, "ri", dir);
                if (Directory.Exists(path))
                    return path;

                path = Path.Combine(binFolder, "AuxiliaryTools", dir);
                if (Directory.Exists(path))
                    return path;

                path = Path.Combine(binFolder, dir);
                if (Directory.Exists(path))
                    return path;
            }
            catch (Exception) { }

            // Locate the development build folder, and the Release and Debug folders, which might be there.
            installFolder = GetApplicationPath();
            path = Path.Combine(installFolder, dir);
            if (Directory.Exists(path))
                return path;

            // Try from the Debug and Release
            path = Path.Combine(GetDevelopmentBuildPath(), "AuxiliaryTools", dir);
            if (Directory.Exists(path))
                return path;

            // Try from the build root
            path = Path.Combine(GetDevelopmentBuildPath(), dir);
            if (Directory.Exists(path))
                return path;

            // The final fallback is returned even if it does not exist. It is empty only when no
            // development build folder was found.
            path = GetDevelopmentBuildPath();
            if (path.Length > 0)
                path = Path.Combine(path, "ri", dir);

            return path;
        }

        /// <summary>
        /// Walks upward from the entry assembly's file path, dropping one segment per pass; the
        /// first pass drops the file name. Returns the first ancestor's CLIENT_BUILD_DIRECTORY that
        /// exists, or "" once no separator is left.
        /// </summary>
        private static string GetDevelopmentBuildPath()
        {
            // Deduct dev build folder from executable file location
            string binFolder = Assembly.GetEntryAssembly().Location;
            while (binFolder.LastIndexOf(Path.DirectorySeparatorChar) != -1)
            {
                binFolder = binFolder.Substring(0, binFolder.LastIndexOf(Path.DirectorySeparatorChar));
                if (Directory.Exists(Path.Combine(binFolder, CLIENT_BUILD_DIRECTORY)))
                    return Path.Combine(binFolder, CLIENT_BUILD_DIRECTORY);
            }

            return "";
        }

        private static string GetAbsolutePath(string path)
        {
            if (Path.IsPathRooted(path))
                return path;
            return Path.Combine(GetApplicationPath(), path);
        }

        /// <summary>
        /// Removes a trailing \debug, \release or \profile segment (case-sensitive) from the entry
        /// assembly location. Otherwise the location is returned unchanged.
        /// </summary>
        private static string GetApplicationPath()
        {
            // Search for .exe file locally
            string binFolder = Assembly.GetEntryAssembly().Location;
            if (binFolder.EndsWith(Path.DirectorySeparatorChar + "debug"))
                binFolder = binFolder.Substring(0, binFolder.Length - (Path.DirectorySeparatorChar + "debug").Length);
            else if (binFolder.EndsWith(Path.DirectorySeparatorChar + "release"))
                binFolder = binFolder.Substring(0, binFolder.Length - (Path.DirectorySeparatorChar + "release").Length);
            else if (binFolder.EndsWith(Path.DirectorySeparatorChar + "profile"))
                binFolder = binFolder.Substring(0, binFolder.Length - (Path.DirectorySeparatorChar + "profile").Length);

            return binFolder;
        }

        /// <summary>
        /// Returns the entry assembly's directory, or "" if its location has no separator.
        /// </summary>
        private static string GetInstallPath()
        {
            // Search for .exe file locally
            string binFolder = Assembly.GetEntryAssembly().Location;
            if (binFolder.LastIndexOf(Path.DirectorySeparatorChar) != -1)
            {
                binFolder = binFolder.Substring(0, binFolder.LastIndexOf(Path.DirectorySeparatorChar));
                return binFolder;
            }
            else
                return "";
        }
    }
}
