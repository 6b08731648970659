using System.Collections.Specialized;
using System.Configuration;
using System.Reflection;
using Xunit;

// The programs share static state (settings, status, ports): tests run one at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace eg.Tests
{
    /// <summary>
    /// The programs read their settings through ConfigurationManager.AppSettings; a test changes
    /// them in place, for its own run.
    /// </summary>
    static class TestSettings
    {
        public static void Set(string key, string value)
        {
            NameValueCollection settings = ConfigurationManager.AppSettings;
            typeof(NameObjectCollectionBase)
                .GetProperty("IsReadOnly", BindingFlags.Instance | BindingFlags.NonPublic)
                .SetValue(settings, false);
            settings.Set(key, value);
        }
    }
}
