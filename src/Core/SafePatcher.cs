using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using BepInEx.Configuration;
using BepInEx.Logging;
using HarmonyLib;

namespace BetterChests.Core;

// Applies the patch classes one by one, so a feature whose patch fails (a transpiler that finds no
// call to replace, say) is left out while the rest of the mod still works.
internal static class SafePatcher
{
    // The features whose patches are all in place.
    private static readonly HashSet<string> Patched = [];

    internal static bool IsOn(string feature) => Patched.Contains(feature);

    internal static bool PatchAll(Harmony harmony, ConfigFile config, ManualLogSource logger)
    {
        var classes = AccessTools.GetTypesFromAssembly(Assembly.GetExecutingAssembly())
            .Where(t => t.GetCustomAttributes(typeof(HarmonyPatch), false).Length > 0);
        var byFeature = new Dictionary<string, List<Type>>();
        var failed = new HashSet<string>();
        foreach (var type in classes)
        {
            var feature = type.GetCustomAttribute<FeatureAttribute>()?.Name;
            if (feature != null)
            {
                // Each feature gets one setting, bound when its first patch class is met. A feature
                // that is off, or whose patch failed, gets no more patches.
                var on = config.Bind("Features", feature, true, "Turns the \"" + feature + "\" feature on or off. Takes effect after a restart.").Value;
                if (!on || failed.Contains(feature)) continue;
                if (!byFeature.TryGetValue(feature, out var done)) byFeature[feature] = done = [];
                done.Add(type);
            }
            try
            {
                harmony.CreateClassProcessor(type).Patch();
            }
            catch (Exception e) when (feature != null)
            {
                logger.LogWarning($"Couldn't patch {type.Name}, turning off \"{feature}\": {e.Message}");
                Undo(harmony, byFeature[feature]);
                byFeature.Remove(feature);
                failed.Add(feature);
            }
            catch (Exception e)
            {
                logger.LogError($"Couldn't patch {type.Name}, the mod stays off: {e}");
                harmony.UnpatchAll(harmony.Id);
                return false;
            }
        }
        Patched.UnionWith(byFeature.Keys);
        logger.LogInfo("Patched features: " + (Patched.Count > 0 ? string.Join(", ", Patched.OrderBy(f => f)) : "none"));
        return true;
    }

    // Removes the patches that these classes made, leaving the other patches on the same methods.
    private static void Undo(Harmony harmony, List<Type> classes)
    {
        foreach (var original in harmony.GetPatchedMethods().ToList())
        {
            var info = Harmony.GetPatchInfo(original);
            foreach (var patch in info.Prefixes.Concat(info.Postfixes).Concat(info.Transpilers).Concat(info.Finalizers))
                if (patch.owner == harmony.Id && classes.Contains(patch.PatchMethod.DeclaringType)) harmony.Unpatch(original, patch.PatchMethod);
        }
    }
}
