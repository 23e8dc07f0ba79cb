using Lleap.Common.Configs;
using Newtonsoft.Json;
using System.IO;
using Xunit;

// The library keeps its settings and singletons process-wide, so the tests run one at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace LLEAP.ClientServer.Util.Tests
{
    internal static class TestSettings
    {
        /// <summary>
        /// Points the program's settings at a new, empty data folder (and the event hub at the given address).
        /// </summary>
        public static string UseNewDataFolder(string eventHubAddress = "")
        {
            // Each call creates a new uniquely named folder, so data left by earlier tests is not
            // seen.
            string dataFolder = Directory.CreateTempSubdirectory("lleap-test").FullName;
            // Replaces the whole settings file, so only these two settings are set for the test.
            File.WriteAllText(new ConfigStore().FilePath, JsonConvert.SerializeObject(new { DataFolder = dataFolder, EventHubAddress = eventHubAddress }));
            return dataFolder;
        }
    }
}
