// Stand-in for the Jotunn library's plug-in identity, its network attributes and the settings-manager tags, written from this project's callers.
using System;

/// <summary>Tags on a setting's description that settings managers and Jotunn's config sync read.</summary>
public class ConfigurationManagerAttributes
{
    /// <summary>The server owns the setting: Jotunn syncs it and only admins may change it.</summary>
    public bool IsAdminOnly { get; set; }
}

namespace Jotunn
{
    /// <summary>The library's plug-in identity.</summary>
    public static class Main
    {
        public const string ModGuid = "com.jotunn.jotunn";

        internal static readonly BepInEx.Logging.ManualLogSource Log = new BepInEx.Logging.ManualLogSource("Jotunn");
    }
}

namespace Jotunn.Utils
{
    /// <summary>Who must have the plug-in installed.</summary>
    public enum CompatibilityLevel
    {
        NotEnforced,
        VersionCheckOnly,
        EveryoneMustHaveMod,
        ClientMustHaveMod,
        ServerMustHaveMod,
    }

    /// <summary>How closely versions must match.</summary>
    public enum VersionStrictness
    {
        None,
        Major,
        Minor,
        Patch,
    }

    /// <summary>When admin-only settings are enforced.</summary>
    public enum AdminOnlyStrictness
    {
        IfOnServer,
        Always,
    }

    /// <summary>The plug-in's network compatibility rule.</summary>
    [AttributeUsage(AttributeTargets.Class)]
    public class NetworkCompatibilityAttribute : Attribute
    {
        public CompatibilityLevel EnforceModOnClients { get; }
        public VersionStrictness EnforceSameVersion { get; }

        public NetworkCompatibilityAttribute(CompatibilityLevel enforceMod, VersionStrictness enforceVersion)
        {
            EnforceModOnClients = enforceMod;
            EnforceSameVersion = enforceVersion;
        }
    }

    /// <summary>The plug-in's config sync rule.</summary>
    [AttributeUsage(AttributeTargets.Class)]
    public class SynchronizationModeAttribute : Attribute
    {
        public AdminOnlyStrictness EnforceAdminOnly { get; }

        public SynchronizationModeAttribute(AdminOnlyStrictness enforceAdminOnly)
        {
            EnforceAdminOnly = enforceAdminOnly;
        }
    }
}

namespace Jotunn.Extensions
{
    /// <summary>Engine object helpers.</summary>
    public static class ObjectExtensions
    {
        /// <summary>The object, or a true null once it is destroyed (for ?. and ??).</summary>
        public static T OrNull<T>(this T obj) where T : UnityEngine.Object => obj ? obj : null;
    }
}
