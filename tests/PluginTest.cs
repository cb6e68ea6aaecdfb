using System;
using System.IO;
using System.Reflection;
using BuildMenuQOL.Example;
using Xunit;

// Harmony's patches and the plug-in's state are static: one test at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace BuildMenuQOL.Tests
{
    /// <summary>Each test gets the start's scene with the plug-in loaded as the start loads it,
    /// and reads the plug-in's log from the console.</summary>
    public abstract class PluginTest : IDisposable
    {
        private readonly TextWriter _console = System.Console.Out;
        private readonly StringWriter _log = new StringWriter();

        private const string ConfigPath = "BepInEx/config/" + BuildMenuQOLPlugin.PluginGuid + ".cfg";

        /// <summary>The config text, when given, is the plug-in's config file as it loads.</summary>
        protected PluginTest(string? config = null)
        {
            System.Console.SetOut(_log);
            // The mod loader loads the plug-in once per game; each test starts it as a new game
            // would, with none of the state an earlier test left in its static fields.
            foreach (FieldInfo field in typeof(BuildMenuQOLPlugin).GetFields(BindingFlags.Static | BindingFlags.NonPublic))
            {
                if (!field.IsInitOnly && !field.IsLiteral)
                {
                    field.SetValue(null, field.FieldType.IsValueType ? Activator.CreateInstance(field.FieldType) : null);
                }
            }

            if (config != null)
            {
                Directory.CreateDirectory("BepInEx/config");
                File.WriteAllText(ConfigPath, config);
            }

            Host = new Host();
        }

        protected Host Host { get; }

        protected GameScene Scene => Host.Scene;

        protected string Log => _log.ToString();

        protected void Run(params string[] lines) => Host.Run(lines);

        public void Dispose()
        {
            Host.Unload();
            if (File.Exists(ConfigPath))
            {
                File.Delete(ConfigPath);
            }
            System.Console.SetOut(_console);
        }
    }
}
