/*
 * Boots the game with the plug-in, then finds every type in the plug-in's assembly that carries
 * Harmony patch attributes and works out which methods it patches. A static TargetMethods method
 * supplies the targets when there is one; otherwise the attributes are merged and resolved by
 * name. Each target must exist and must list the plug-in's id among the owners Harmony records for
 * it.
 */
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using HarmonyLib;
using Xunit;

namespace VCC.Tests.Boot
{
    /// <summary>Once the plug-in has loaded, every Harmony patch of it has found its target in the game.</summary>
    public class PatchTargetsTests
    {
        [Fact]
        public void EveryPatchTargetExistsAndCarriesThePluginsPatch()
        {
            Play.Boot();
            var missing = new List<string>();
            int checkedTargets = 0;
            foreach (var type in typeof(Plugin).Assembly.GetTypes())
            {
                var onClass = HarmonyMethodExtensions.GetFromType(type);
                if (onClass.Count == 0) continue;
                // AccessTools.Method gives null when the class has no TargetMethods method, and
                // then the attributes name the targets.
                var dynamic = AccessTools.Method(type, "TargetMethods");
                var targets = dynamic != null
                    ? ((IEnumerable<MethodBase>)dynamic.Invoke(null, null)).ToList()
                    : Targets(HarmonyMethod.Merge(onClass), type);
                foreach (var target in targets)
                {
                    checkedTargets++;
                    var info = target == null ? null : Harmony.GetPatchInfo(target);
                    // A target that did not resolve is null and is listed as no such method.
                    // Failures are gathered rather than asserted one at a time, so one run names
                    // them all.
                    if (info == null || !info.Owners.Contains(Plugin.PluginGuid))
                        missing.Add(type.Name + " -> " + (target?.ToString() ?? "no such method"));
                }
            }
            Assert.Empty(missing);
            Assert.True(checkedTargets >= 50, checkedTargets + " targets");
        }

        // A patch class names its target on the class, on each patch method, or on both.
        static List<MethodBase> Targets(HarmonyMethod onClass, System.Type type)
        {
            var found = new List<MethodBase>();
            foreach (var m in type.GetMethods(BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic))
            {
                var onMethod = HarmonyMethodExtensions.GetFromMethod(m);
                if (onMethod.Count == 0) continue;
                var all = HarmonyMethod.Merge(new List<HarmonyMethod> { onClass, HarmonyMethod.Merge(onMethod) });
                if (all.methodName != null) found.Add(Resolve(all));
            }
            // Method attributes are merged over the class's attributes, so the method's values
            // win. If no method names a target, the class attributes alone are resolved. Distinct
            // drops repeats, such as a prefix and a postfix on the same method.
            if (found.Count == 0) found.Add(Resolve(onClass));
            return found.Distinct().ToList();
        }

        static MethodBase Resolve(HarmonyMethod h)
        {
            if (h.declaringType == null || h.methodName == null) return null;
            return AccessTools.Method(h.declaringType, h.methodName, h.argumentTypes);
        }
    }
}
