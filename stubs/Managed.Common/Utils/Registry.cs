/*
 * Stand-in for the maker's common library (Managed.Common), which no registry serves, and for the
 * Windows registry, which these machines lack: a value is the text of the file
 * $REGISTRY_ROOT/<key, with \ as />/<value name>.
 */
using System;
using System.ComponentModel;
using System.Globalization;
using Microsoft.Win32;

namespace Managed.Common.Utils
{
    public static class Registry
    {
        public static T GetRegistryValue<T>(string keyName, string valueName, RegistryView view, T defaultValue)
        {
            string root = Environment.GetEnvironmentVariable("REGISTRY_ROOT");
            if (string.IsNullOrEmpty(root))
                return defaultValue;

            string path = System.IO.Path.Combine(root, keyName.Replace('\\', '/'), valueName);
            if (!System.IO.File.Exists(path))
                return defaultValue;

            string text = System.IO.File.ReadAllText(path).Trim();
            return (T)TypeDescriptor.GetConverter(typeof(T)).ConvertFromString(null, CultureInfo.InvariantCulture, text);
        }
    }
}
