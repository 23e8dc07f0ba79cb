/*
 * Wraps Microsoft.Win32 registry keys behind IRegistryKey, so the library reads HKEY_LOCAL_MACHINE
 * through one replaceable static entry. Each subkey that is opened gets its own wrapper, and that
 * wrapper disposes the underlying key.
 */
using Microsoft.Win32;
using System;

namespace Lleap.Common.Abstractions
{
    public interface IRegistryKey : IDisposable
    {
        /// <summary>The subkey at this path, or null where it is missing.</summary>
        IRegistryKey? OpenSubKey(string name, bool writable);
        object? GetValue(string name, object? defaultValue);
        string[] GetValueNames();
    }

    /// <summary>
    /// The registry's root keys; each can be set, so that another registry stands in for Windows' own.
    /// </summary>
    public static class RegistryAccessor
    {
        private static IRegistryKey? _localMachine;

        public static IRegistryKey LocalMachine
        {
            // The wrapper is created on the first get and reused after that. Setting the property
            // to null makes the next get wrap Registry.LocalMachine again.
            get { return _localMachine ??= new WindowsRegistryKey(Registry.LocalMachine); }
            set { _localMachine = value; }
        }

        private class WindowsRegistryKey : IRegistryKey
        {
            private readonly RegistryKey _key;

            public WindowsRegistryKey(RegistryKey key)
            {
                _key = key;
            }

            public IRegistryKey? OpenSubKey(string name, bool writable)
            {
                RegistryKey? subKey = _key.OpenSubKey(name, writable);
                // A missing subkey, or one that cannot be opened, gives null rather than an empty
                // wrapper, so callers must check before using it.
                return subKey == null ? null : new WindowsRegistryKey(subKey);
            }

            public object? GetValue(string name, object? defaultValue)
            {
                // Gives defaultValue when the name is not present in this key.
                return _key.GetValue(name, defaultValue);
            }

            public string[] GetValueNames()
            {
                return _key.GetValueNames();
            }

            public void Dispose()
            {
                _key.Dispose();
            }
        }
    }
}
