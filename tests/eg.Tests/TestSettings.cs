using System;
using System.Configuration;
using System.IO;
using System.Reflection;
using System.Runtime.CompilerServices;
using Xunit;

// The programs share static state (settings, status, ports, registry): tests run one at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace System.Runtime.CompilerServices
{
    [AttributeUsage(AttributeTargets.Method)]
    sealed class ModuleInitializerAttribute : Attribute
    {
    }
}

namespace eg.Tests
{
    static class TestSettings
    {
        /// <summary>
        /// Runs before any test: the registry (Mono keeps HKLM in files) and the user's settings,
        /// certificate stores among them, are fresh folders of this run, inherited by the agent,
        /// msiexec and the signing tools; the stand-ins of stubs/path come first on the PATH.
        /// </summary>
        [ModuleInitializer]
        internal static void InitializeEnvironment()
        {
            Environment.SetEnvironmentVariable("MONO_REGISTRY_PATH", NewFolder("registry"));
            Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", NewFolder("config"));
            Environment.SetEnvironmentVariable("PATH", Path.Combine(StubServer.RepositoryRoot, "stubs", "path") + Path.PathSeparator + Environment.GetEnvironmentVariable("PATH"));
        }

        public static string NewFolder(string name)
        {
            return Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), "eg-tests", Guid.NewGuid().ToString("N"), name)).FullName;
        }

        /// <summary>
        /// The programs read their settings through ConfigurationManager.AppSettings, of which Mono
        /// hands out a new copy on each read: a test changes them in the cached configuration,
        /// for its own run.
        /// </summary>
        public static void Set(string key, string value)
        {
            object system = typeof(ConfigurationManager).GetProperty("ConfigurationSystem", BindingFlags.Static | BindingFlags.NonPublic).GetValue(null);
            var configuration = (System.Configuration.Configuration)system.GetType().GetProperty("Configuration", BindingFlags.Instance | BindingFlags.NonPublic).GetValue(system);
            KeyValueConfigurationCollection settings = configuration.AppSettings.Settings;
            settings.Remove(key);
            settings.Add(key, value);
        }
    }
}
