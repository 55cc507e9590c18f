// Stand-in for BepInEx, the game's mod loader: the plugin attributes, the base class that the
// host creates and its log source. Only what the plugin and the host's part use.
using System;
using UnityEngine;

namespace BepInEx
{
    [AttributeUsage(AttributeTargets.Class)]
    public class BepInPlugin : Attribute
    {
        public string Name;
        public string Version;

        public BepInPlugin(string guid, string name, string version) { Name = name; Version = version; }
    }

    [AttributeUsage(AttributeTargets.Class, AllowMultiple = true)]
    public class BepInDependency : Attribute
    {
        public BepInDependency(string dependencyGuid) { }
    }

    public class BaseUnityPlugin : MonoBehaviour
    {
        protected Logging.ManualLogSource Logger { get; private set; }

        protected BaseUnityPlugin()
        {
            // The log source takes the plugin's name from its [BepInPlugin], as BepInEx does.
            BepInPlugin info = (BepInPlugin)Attribute.GetCustomAttribute(GetType(), typeof(BepInPlugin));
            Logger = new Logging.ManualLogSource(info.Name);
        }
    }
}

namespace BepInEx.Logging
{
    public class ManualLogSource
    {
        private string sourceName;

        public ManualLogSource(string sourceName) { this.sourceName = sourceName; }

        public void LogInfo(object data) { Log("Info", data); }
        public void LogWarning(object data) { Log("Warning", data); }
        public void LogError(object data) { Log("Error", data); }

        private void Log(string level, object data)
        {
            Console.WriteLine("[" + level + ": " + sourceName + "] " + data);
        }
    }
}
