// Stand-in for Peltara.Framework's settings, written from SharedDataService's calls to it.
// A setting is read from the environment variable of its name.
using System;
using System.Globalization;

namespace Peltara.Framework.Configuration
{
    public static class AppConfig
    {
        public static T Get<T>(string key, T defaultValue)
        {
            var value = Environment.GetEnvironmentVariable(key);
            return value == null ? defaultValue : (T)Convert.ChangeType(value, typeof(T), CultureInfo.InvariantCulture);
        }
    }
}
