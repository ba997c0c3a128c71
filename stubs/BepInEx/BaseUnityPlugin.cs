// Stand-in for the BepInEx plug-in loader's plug-in base, attributes, paths and chainloader, written from this project's callers.
using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using BepInEx.Bootstrap;
using BepInEx.Configuration;
using BepInEx.Logging;
using UnityEngine;

namespace BepInEx
{
    /// <summary>Marks a plug-in class with its GUID, name and version.</summary>
    [AttributeUsage(AttributeTargets.Class, AllowMultiple = false)]
    public class BepInPlugin : Attribute
    {
        public string GUID { get; }
        public string Name { get; }
        public System.Version Version { get; }

        public BepInPlugin(string GUID, string Name, string Version)
        {
            this.GUID = GUID;
            this.Name = Name;
            this.Version = System.Version.TryParse(Version, out var v) ? v : null;
        }
    }

    /// <summary>Names a plug-in this one needs.</summary>
    [AttributeUsage(AttributeTargets.Class, AllowMultiple = true)]
    public class BepInDependency : Attribute
    {
        public string DependencyGUID { get; }

        public BepInDependency(string DependencyGUID)
        {
            this.DependencyGUID = DependencyGUID;
        }
    }

    /// <summary>What the loader knows about a loaded plug-in.</summary>
    public class PluginInfo
    {
        public BepInPlugin Metadata { get; set; }
        public BaseUnityPlugin Instance { get; set; }

        public override string ToString() => $"{Metadata?.Name} {Metadata?.Version}";
    }

    /// <summary>The loader's folders. The host sets ConfigPath before loading plug-ins.</summary>
    public static class Paths
    {
        /// <summary>The folder the .cfg files (and the plug-ins' data folders) live in.</summary>
        public static string ConfigPath { get; set; } = Path.Combine(Path.GetTempPath(), "bepinex-config");
    }

    /// <summary>
    /// A plug-in: a component on a GameObject. Creating it puts its PluginInfo into
    /// Chainloader.PluginInfos (reusing an entry the host made); its config file is
    /// ConfigPath/GUID.cfg, opened on first use.
    /// </summary>
    public abstract class BaseUnityPlugin : MonoBehaviour
    {
        private ConfigFile _config;
        private ManualLogSource _logger;
        private PluginInfo _info;

        protected BaseUnityPlugin()
        {
            var meta = GetType().GetCustomAttribute<BepInPlugin>();
            if (meta == null)
            {
                _info = new PluginInfo { Instance = this };
                return;
            }
            if (!Chainloader.PluginInfos.TryGetValue(meta.GUID, out _info) || _info == null)
            {
                _info = new PluginInfo { Metadata = meta };
                Chainloader.PluginInfos[meta.GUID] = _info;
            }
            _info.Metadata ??= meta;
            _info.Instance = this;
        }

        public PluginInfo Info => _info;

        public ManualLogSource Logger => _logger ??= new ManualLogSource(_info?.Metadata?.Name ?? GetType().Name);

        public ConfigFile Config => _config ??= new ConfigFile(
            Path.Combine(Paths.ConfigPath, (_info?.Metadata?.GUID ?? GetType().FullName) + ".cfg"), false, _info?.Metadata);
    }
}

namespace BepInEx.Bootstrap
{
    /// <summary>The loader's list of loaded plug-ins, by GUID.</summary>
    public static class Chainloader
    {
        public static Dictionary<string, PluginInfo> PluginInfos { get; } = new Dictionary<string, PluginInfo>();
    }
}
