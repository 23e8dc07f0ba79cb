// Stand-in for the Windows registry: a key over a JSON document, where an object is a key and
// anything else a value. Names match without regard to case, a path with backslashes opens
// nested keys, and a whole number comes back as int, as a DWORD does.
using Lleap.Common.Abstractions;
using Newtonsoft.Json.Linq;
using System.Linq;

namespace Stubs.Host
{
    public class JsonRegistryKey : IRegistryKey
    {
        private readonly JObject _key;

        public JsonRegistryKey(JObject key)
        {
            _key = key;
        }

        public IRegistryKey? OpenSubKey(string name, bool writable)
        {
            JObject? key = _key;
            foreach (string part in name.Split('\\'))
                key = Find(key, part) as JObject;
            return key == null ? null : new JsonRegistryKey(key);
        }

        public object? GetValue(string name, object? defaultValue)
        {
            JToken? value = Find(_key, name);
            if (value == null || value is JObject)
                return defaultValue;
            return value.Type == JTokenType.Integer ? value.Value<int>() : value.ToObject<object>();
        }

        public string[] GetValueNames()
        {
            return _key.Properties().Where(p => !(p.Value is JObject)).Select(p => p.Name).ToArray();
        }

        private static JToken? Find(JObject? key, string name)
        {
            return key?.Properties().FirstOrDefault(p => string.Equals(p.Name, name, System.StringComparison.OrdinalIgnoreCase))?.Value;
        }

        public void Dispose()
        {
        }
    }
}
