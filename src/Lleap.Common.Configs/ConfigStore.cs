using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System;
using System.IO;
using System.Reflection;

namespace Lleap.Common.Configs
{
    /// <summary>
    /// Settings kept in a JSON file; a key is a dotted path into it ("BootTime.lleapsus_start").
    /// </summary>
    public class ConfigStore
    {
        private const string SETTINGS_FILE_NAME = "LleapSettings.json";

        private readonly Action<string>? _logger;
        private readonly Lazy<JToken?> _root;

        public string FilePath { get; }

        /// <summary>
        /// The program's own settings, in the file shipped beside the library.
        /// </summary>
        public ConfigStore()
            : this(null, Path.Combine(Path.GetDirectoryName(typeof(ConfigStore).Assembly.Location)!, SETTINGS_FILE_NAME))
        {
        }

        public ConfigStore(Action<string>? logger, string filePath)
        {
            _logger = logger;
            FilePath = filePath;
            _root = new Lazy<JToken?>(ReadFile);
        }

        /// <summary>
        /// The text stored at the key, unchanged; null where the file or the key is missing.
        /// </summary>
        public string? GetValue(string key)
        {
            var token = _root.Value?.SelectToken(key);
            if (token == null || token.Type == JTokenType.Null)
                return null;
            return token.Type == JTokenType.String ? (string?)token : token.ToString(Formatting.None);
        }

        private JToken? ReadFile()
        {
            if (!File.Exists(FilePath))
                return null;

            try
            {
                return JsonConvert.DeserializeObject<JToken>(File.ReadAllText(FilePath), new JsonSerializerSettings { DateParseHandling = DateParseHandling.None });
            }
            catch (JsonException e)
            {
                _logger?.Invoke($"Failed to read {FilePath}: {e.Message}");
                return null;
            }
        }

        /// <summary>
        /// The typed settings T, each property read from the key of its name.
        /// </summary>
        public T Build<T>()
            where T : class
        {
            T settings = DispatchProxy.Create<T, SettingsProxy>();
            ((SettingsProxy)(object)settings).Store = this;
            return settings;
        }

        private class SettingsProxy : DispatchProxy
        {
            internal ConfigStore? Store { get; set; }

            protected override object? Invoke(MethodInfo? targetMethod, object?[]? args)
            {
                string? value = Store!.GetValue(targetMethod!.Name.Substring("get_".Length));
                return value == null ? null : Convert.ChangeType(value, targetMethod.ReturnType);
            }
        }
    }
}
