/*
 * Checks that RalinkAPSettingsSubSet reads adapter settings from a JSON registry, exports them as
 * XML and imports them again. It also checks how OpMode chooses between the adapter's own values
 * and those of its station profile. UseRegistryWithAdapter puts an Ethernet card and a test
 * adapter under the network class key. AccessPoint builds that adapter with different values at
 * its top level and in Profile\Station\DEFAULT, so each test can tell which source was read.
 */
using Lleap.Common.Abstractions;
using Newtonsoft.Json.Linq;
using Stubs.Host;
using System.IO;
using System.Linq;
using System.Net.NetworkInformation;
using System.Xml;
using System.Xml.Linq;
using Xunit;

namespace LLEAP.ClientServer.Util.Tests
{
    public class RalinkAPSettingsTests
    {
        /// <summary>
        /// The Id of a real interface on this machine. The settings class is expected to accept
        /// only an adapter whose NetCfgInstanceId matches one.
        /// </summary>
        private static readonly string NIC_ID = NetworkInterface.GetAllNetworkInterfaces()[0].Id;

        /// <summary>
        /// A registry whose network class key holds an ethernet card, then the given adapter.
        /// </summary>
        private static void UseRegistryWithAdapter(JObject adapter)
        {
            // Subkey 0000 is an Ethernet card with the machine's interface Id. Subkey 0001 is the
            // adapter under test.
            var networkClass = new JObject { ["0000"] = new JObject { ["DriverDesc"] = "Ethernet", ["NetCfgInstanceId"] = NIC_ID }, ["0001"] = adapter };
            var root = new JObject { ["SYSTEM"] = new JObject { ["CurrentControlSet"] = new JObject { ["Control"] = new JObject { ["Class"] = new JObject { ["{4D36E972-E325-11CE-BFC1-08002BE10318}"] = networkClass } } } } };
            RegistryAccessor.LocalMachine = new JsonRegistryKey(root);
        }

        private static JObject AccessPoint(int opMode, string netCfgInstanceId)
        {
            // The access point values at the top level (SSID LLEAP-AP, channel 6) differ from the
            // DEFAULT station profile (SSID Clinic, channel 11). This shows which source a mode
            // reads.
            return JObject.Parse($@"{{""DriverDesc"": ""Ralink Wireless AP"", ""NetCfgInstanceId"": ""{netCfgInstanceId}"", ""OpMode"": {opMode},
                ""SSID"": ""LLEAP-AP"", ""Channel"": 6, ""NetworkType"": 1, ""CountryRegion"": 5, ""WirelessMode"": 9, ""AuthenType"": 0, ""Encryption"": 1,
                ""Profile"": {{""Station"": {{""DEFAULT"": {{""SSID"": ""Clinic"", ""Channel"": 11, ""NetworkType"": 2, ""AuthenType"": 1, ""Encryption"": 4}}}}}}}}");
        }

        private static XElement Export(RalinkAPSettingsSubSet settings)
        {
            var text = new StringWriter();
            // Disposing the writer flushes it, so the StringWriter holds the whole document before
            // it is parsed.
            using (XmlWriter writer = XmlWriter.Create(text))
            {
                settings.ExportCompleteProfile(writer);
            }
            return XElement.Parse(text.ToString());
        }

        [Fact]
        public void AccessPointSettingsAreReadExportedAndImported()
        {
            UseRegistryWithAdapter(AccessPoint(1, NIC_ID));
            var settings = new RalinkAPSettingsSubSet();

            settings.ReadSettingsFromRegistry();
            XElement exported = Export(settings);
            var imported = new RalinkAPSettingsSubSet();
            imported.ReadSettingsFromXML(exported.CreateReader());

            Assert.Equal("LLEAP-AP", exported.Element("SSID")!.Value);
            Assert.Equal("6", exported.Element("Channel")!.Value);
            Assert.Equal("Ralink Wireless AP", exported.Element("ActiveDevice")!.Value);
            // The round trip must keep every element's name and value, in the same order.
            Assert.Equal(exported.Elements().Select(e => e.Name + "=" + e.Value), Export(imported).Elements().Select(e => e.Name + "=" + e.Value));
            // GetChannel returns the channel as an unsigned number, so 6u is compared.
            Assert.Equal(6u, settings.GetChannel());
            Assert.Equal("Ralink Wireless AP", RalinkAPSettingsSubSet.GetDriverDesc());
            Assert.Equal("Ralink Wireless AP", imported.GetDeviceDescription());
            Assert.True(settings.IsOPMode());
        }

        [Fact]
        public void StationModeTakesItsSettingsFromTheDefaultProfile()
        {
            UseRegistryWithAdapter(AccessPoint(0, NIC_ID));
            var settings = new RalinkAPSettingsSubSet();

            settings.ReadSettingsFromRegistry();
            XElement exported = Export(settings);

            // OpMode 0 is station mode, and every exported value is expected to come from the
            // DEFAULT profile.
            Assert.False(settings.IsOPMode());
            Assert.Equal("Clinic", exported.Element("SSID")!.Value);
            Assert.Equal("11", exported.Element("Channel")!.Value);
            Assert.Equal("2", exported.Element("NetworkType")!.Value);
            Assert.Equal("1", exported.Element("AuthenType")!.Value);
            Assert.Equal("4", exported.Element("Encryption")!.Value);

            JObject withoutChannel = AccessPoint(0, NIC_ID);
            ((JObject)withoutChannel["Profile"]!["Station"]!["DEFAULT"]!).Remove("Channel");
            UseRegistryWithAdapter(withoutChannel);
            // The same object reads the registry again, so the earlier channel 11 must be
            // replaced.
            settings.ReadSettingsFromRegistry();
            // With Channel missing from the profile, the export is expected to show 0, not the
            // adapter's top-level channel 6.
            Assert.Equal("0", Export(settings).Element("Channel")!.Value);
        }

        [Fact]
        public void WithoutAnAccessPointOfThisMachineThereIsNoDriverAndNoChannel()
        {
            // The adapter claims OpMode 1, but its Id is not one of this machine's interfaces. The
            // Ethernet entry that matches the machine is also expected not to count.
            UseRegistryWithAdapter(AccessPoint(1, "{not-an-interface-of-this-machine}"));

            Assert.Null(RalinkAPSettingsSubSet.GetDriverDesc());
            Assert.Equal(0u, new RalinkAPSettingsSubSet().GetChannel());
        }
    }
}
