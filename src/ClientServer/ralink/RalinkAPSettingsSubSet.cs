/*
 * Holds one Ralink access point adapter's settings as strings and moves them between the registry
 * and XML. FindRegistryKeyWithAPSettings locates the adapter's registry key, and GetChannel,
 * GetDriverDesc and both registry readers work through it. ExportCompleteProfile and
 * ReadSettingsFromXML write and read the same RalinkAPSettings element, field for field and in the
 * same order. Registry values that are missing read as "0", and in OpMode 0 the station profile
 * replaces several of them.
 */
using Lleap.Common.Abstractions;
using System;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using System.Net.NetworkInformation;
using System.Xml;

namespace LLEAP.ClientServer.Util
{
    [ExcludeFromCodeCoverage]
    public class RalinkAPSettingsSubSet
    {
        /// <summary>
        /// Each setting is kept as the string form of its registry or XML value; IPAddress,
        /// DHCPEnabled, SubnetMask, DefaultGateway and NameServer are set only from XML, and
        /// SecurityKey only from XML or the missing-profile fallback.
        /// </summary>
        string NetworkType;
        string DeviceDescription;
        string CountryRegion;
        string CountryRegionABand;
        string OpMode;
        string WirelessMode;
        string Channel;
        string SSID;
        string HideSSID;
        string Radio;
        string AuthenType;
        string Encryption;
        string SecurityKey;
        string IPAddress;
        string DHCPEnabled;
        string SubnetMask;
        string DefaultGateway;
        string NameServer;
        /// <summary>
        /// The adapter's NetCfgInstanceId as read from the registry; it is not written to or read
        /// from XML.
        /// </summary>
        string adapterId;

        private const string DefaultProfileRegistryPath= @"Profile\Station\DEFAULT";
        public string GetDeviceDescription()
        {
            return DeviceDescription;
        }
        /// <summary>
        /// True only when OpMode holds the string 1, so an unread or null OpMode gives false.
        /// </summary>
        public bool IsOPMode()
        {
            return OpMode == "1";
        }
        /// <summary>
        /// Reads the channel from the registry on every call instead of using the Channel field, so
        /// a value set with SetChannel is not returned here. A missing adapter, a missing value, or
        /// a value that does not parse as an unsigned integer gives 0.
        /// </summary>
        public uint GetChannel()
        {
            Dictionary<string, string> settings = ReadSubsetFromRegistry(new string[] { "Channel" });
            try
            {
                if (settings.TryGetValue("Channel", out var str))
                {
                    return uint.Parse(str);
                }
                else
                {
                    return 0;
                }
            }
            catch (Exception)
            {
                return 0;
            }
        }
        /// <summary>
        /// Changes only the in-memory field, which is then written out by ExportCompleteProfile.
        /// </summary>
        public void SetChannel(uint newChannel)
        {
            Channel = newChannel.ToString();
        }
        /// <summary>
        /// ReadSettingsFromXML reads the elements in sequence, so this order must match it;
        /// DeviceDescription is written as ActiveDevice.
        /// </summary>
        public void ExportCompleteProfile(XmlWriter xw)
        {
            xw.WriteStartElement("RalinkAPSettings");
            xw.WriteElementString("NetworkType", NetworkType);
            xw.WriteElementString("ActiveDevice", DeviceDescription);
            xw.WriteElementString("CountryRegion", CountryRegion);
            xw.WriteElementString("CountryRegionABand", CountryRegionABand);
            xw.WriteElementString("OpMode", OpMode);
            xw.WriteElementString("WirelessMode", WirelessMode);
            xw.WriteElementString("Channel", Channel);
            xw.WriteElementString("SSID", SSID);
            xw.WriteElementString("HideSSID", HideSSID);
            xw.WriteElementString("Radio", Radio);
            xw.WriteElementString("AuthenType", AuthenType);
            xw.WriteElementString("Encryption", Encryption);
            xw.WriteElementString("SecurityKey", SecurityKey);
            xw.WriteElementString("IPAddress", IPAddress);
            xw.WriteElementString("DHCPEnabled", DHCPEnabled);
            xw.WriteElementString("SubnetMask", SubnetMask);
            xw.WriteElementString("DefaultGateway", DefaultGateway);            
            xw.WriteElementString("NameServer", NameServer);
            xw.WriteEndElement();
        }
        /// <summary>
        /// Returns the DriverDesc value of the matched adapter key, or null when no adapter matches
        /// or the value is not a string.
        /// </summary>
        public static string GetDriverDesc()
        {
            var regKeyWithAPSettings = FindRegistryKeyWithAPSettings();
            if (regKeyWithAPSettings == null)
            {
                return null;
            }
            else
            {
                return regKeyWithAPSettings.GetValue("DriverDesc", null) as string;
            }
        }

        /// <summary>
        /// Walks the subkeys 0000, 0001 and so on, stopping at the first index that does not exist.
        /// Returns the first subkey, opened writable, that has an SSID value and whose
        /// NetCfgInstanceId equals the Id of a network interface; returns null when none match.
        /// </summary>
        private static IRegistryKey? FindRegistryKeyWithAPSettings()
        {
            IRegistryKey networkDevices = RegistryAccessor.LocalMachine.OpenSubKey(@"SYSTEM\CurrentControlSet\Control\Class\{4D36E972-E325-11CE-BFC1-08002bE10318}", false);

            // this part of the code finds all AP networks, including ones that are currently
            // inactive, because otherwise we risk to overwrite the settings for an active card
            // by those of an inactive one
            NetworkInterface[] nics = NetworkInterface.GetAllNetworkInterfaces(); // get info of *all* nics, including non-operational

            for (int i = 0; ; i++)
            {
                IRegistryKey deviceSubKey;
                // ToString("d4") pads to four digits, so i = 7 opens subkey 0007.
                if ((deviceSubKey = networkDevices.OpenSubKey(i.ToString("d4"), true)) != null)
                // we've found another network device key, and open it
                {
                    if (deviceSubKey.GetValue("SSID", null) != null)
                    // if it contains an SSID key, it's an AP device.
                    // it could be an ethernet card as well so we still have to confirm it
                    {
                        var netCfgInstanceId = deviceSubKey.GetValue("NetCfgInstanceId", null) as string;
                        foreach (NetworkInterface nic in nics)
                        // now we enumerate all nics to get their GUIDs and compare them
                        // with NetCfgInstanceId from the key we've opened above
                        {
                            if (nic.Id.ToString() == netCfgInstanceId)
                            // we've found our AP adapter
                            {
                                return deviceSubKey;
                            }
                        }
                    }
                }
                else
                {
                    break; // end of list.
                }
            }
            return null;
        }

        /// <summary>
        /// Returns the requested values as strings, with missing registry values reported as 0, and
        /// an empty dictionary when no adapter key is found. A key listed twice makes
        /// Dictionary.Add throw.
        /// </summary>
        public Dictionary<string, string> ReadSubsetFromRegistry(String[] keys)
        {
            IRegistryKey deviceSubKey = FindRegistryKeyWithAPSettings();
            Dictionary<string, string> values = new Dictionary<string, string>();
            if (deviceSubKey != null)
            {
                foreach (string key in keys)
                {
                    values.Add(key, deviceSubKey.GetValue(key, 0).ToString());
                }
            }
            return values;
        }

        /// <summary>
        /// Opens Profile\Station\DEFAULT below the adapter key; the caller treats a null result as
        /// a missing profile.
        /// </summary>
        private IRegistryKey? OpenDefaultProfileRegistryKey(IRegistryKey rootKey, bool writeable, bool adhoc)
        {
            var defaultStationKey = rootKey.OpenSubKey(DefaultProfileRegistryPath, writeable);

            return defaultStationKey;
        }
        /// <summary>
        /// Fills the fields from the adapter's registry key; when no key is found, every field
        /// keeps its previous value. Missing values become 0, and adapterId becomes null when
        /// NetCfgInstanceId is absent or not a string.
        /// </summary>
        public void ReadSettingsFromRegistry()
        {
            IRegistryKey deviceSubKey = FindRegistryKeyWithAPSettings();
            if (deviceSubKey == null)
            {
                return;
            }

            NetworkType = deviceSubKey.GetValue("NetworkType", 0).ToString();
            DeviceDescription = deviceSubKey.GetValue("DriverDesc", 0).ToString();
            CountryRegion = deviceSubKey.GetValue("CountryRegion", 0).ToString();
            CountryRegionABand = deviceSubKey.GetValue("CountryRegionABand", 0).ToString();
            OpMode = deviceSubKey.GetValue("OpMode", 0).ToString();
            WirelessMode = deviceSubKey.GetValue("WirelessMode", 0).ToString();
            Channel = deviceSubKey.GetValue("Channel", 0).ToString();
            SSID = deviceSubKey.GetValue("SSID", 0).ToString();
            HideSSID = deviceSubKey.GetValue("HideSSID", 0).ToString();
            Radio = deviceSubKey.GetValue("Radio", 0).ToString();
            AuthenType = deviceSubKey.GetValue("AuthenType", 0).ToString();
            Encryption = deviceSubKey.GetValue("Encryption", 0).ToString();
            adapterId = deviceSubKey.GetValue("NetCfgInstanceId", null) as string;

            if (OpMode == "0") // 0 = STA mode, DHCP usage; we need to find stuff in the station profile instead
            {
                // In this branch the station profile overrides SSID, Encryption, AuthenType,
                // NetworkType and Channel; missing profile values give an empty SSID, 0, or
                // NetworkType 1.
                var defaultStationKey = OpenDefaultProfileRegistryKey(deviceSubKey, false, false);
                if (defaultStationKey != null)
                {
                    SSID = defaultStationKey.GetValue("SSID", "").ToString();
                    Encryption = defaultStationKey.GetValue("Encryption", 0).ToString();
                    AuthenType = defaultStationKey.GetValue("AuthenType", 0).ToString(); // 0=OPEN, 1=SHARED  
                    NetworkType = defaultStationKey.GetValue("NetworkType", 1).ToString();
                    Channel = defaultStationKey.GetValue("Channel", 0).ToString();

                    // Validity Check for SSID - we have a safe default here
                    if (SSID == null || SSID.Length == 0)
                    {
                        SSID = "Error: DEFAULT Ralink profile missing on server";

                    }

                }
                else
                {
                    // Without a profile key, fixed fallback values replace the registry ones and
                    // SSID holds an error message.
                    SSID = "Error: Unable to create DEFAULT Ralink profile on server";
                    Encryption = "0";
                    AuthenType = "0";    // 0=OPEN, 1=SHARED  
                    SecurityKey = "";
                    NetworkType = "1";   // 1=BSS, 2=IBSS
                    Channel = "6";
                }            
            }
        }

        /// <summary>
        /// Expects the layout written by ExportCompleteProfile: ReadElementString checks each
        /// element name in turn, so a missing, renamed or reordered element throws XmlException.
        /// ActiveDevice is read into DeviceDescription, and adapterId is left unchanged.
        /// </summary>
        public void ReadSettingsFromXML(XmlReader xr)
        {
            xr.ReadStartElement();
            NetworkType = xr.ReadElementString("NetworkType");
            DeviceDescription = xr.ReadElementString("ActiveDevice");
            CountryRegion = xr.ReadElementString("CountryRegion");
            CountryRegionABand = xr.ReadElementString("CountryRegionABand");
            OpMode = xr.ReadElementString("OpMode");
            WirelessMode = xr.ReadElementString("WirelessMode");
            Channel = xr.ReadElementString("Channel");
            SSID = xr.ReadElementString("SSID");
            HideSSID = xr.ReadElementString("HideSSID");
            Radio = xr.ReadElementString("Radio");
            AuthenType = xr.ReadElementString("AuthenType");
            Encryption = xr.ReadElementString("Encryption");
            SecurityKey = xr.ReadElementString("SecurityKey");
            IPAddress = xr.ReadElementString("IPAddress");
            DHCPEnabled = xr.ReadElementString("DHCPEnabled");
            SubnetMask = xr.ReadElementString("SubnetMask");
            DefaultGateway = xr.ReadElementString("DefaultGateway");
            NameServer = xr.ReadElementString("NameServer");

            xr.ReadEndElement();
        }
    }
}
