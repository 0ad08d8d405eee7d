/*
 * Rewrites enemy behaviours at load so their distance checks go through Reach.Distance instead of
 * Vector3.Distance. Install walks Targets and patches each method with Transpiler. Targets scans
 * every MonoBehaviour type in the Enemy assembly whose name starts with "Enemy" for instance
 * methods whose IL calls Vector3.Distance. A method that fails to patch is counted and skipped, so
 * one bad target does not stop the rest.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Reflection.Emit;
using HarmonyLib;
using UnityEngine;

namespace Pridedex.Loop;

/// Enemy methods measure distances through Reach, which is also handed the enemy itself.
internal static class ReachPatch
{
    static readonly MethodInfo Original = AccessTools.Method(typeof(Vector3), nameof(Vector3.Distance), new[] { typeof(Vector3), typeof(Vector3) })!;
    static readonly MethodInfo Replacement = AccessTools.Method(typeof(Reach), nameof(Reach.Distance))!;

    public static void Install(Harmony harmony)
    {
        var transpiler = new HarmonyMethod(AccessTools.Method(typeof(ReachPatch), nameof(Transpiler)));
        int ok = 0, failed = 0;
        // ToList finishes the whole IL scan before the first patch is applied.
        foreach (var method in Targets().ToList())
        {
            try
            {
                harmony.Patch(method, transpiler: transpiler);
                ok++;
            }
            catch (Exception)
            {
                failed++;
            }
        }
        if (failed > 0) Debug.LogWarning($"[pelraria] {failed} of {ok + failed} enemy methods keep their own distance checks: patching them failed");
    }

    static IEnumerable<MethodBase> Targets()
    {
        Type[] types;
        // If some types fail to load, the ones that did load are still scanned.
        try { types = typeof(Enemy).Assembly.GetTypes(); }
        catch (ReflectionTypeLoadException e) { types = e.Types.Where(t => t != null).ToArray()!; }

        foreach (var type in types)
        {
            if (!type.Name.StartsWith("Enemy") || !typeof(MonoBehaviour).IsAssignableFrom(type)) continue;
            foreach (var method in AccessTools.GetDeclaredMethods(type))
            {
                if (method.IsStatic || method.IsAbstract || method.ContainsGenericParameters) continue;
                bool uses = false;
                // Methods whose body cannot be read are skipped.
                try { uses = PatchProcessor.ReadMethodBody(method).Any(i => Original.Equals(i.Value)); }
                catch (Exception) { continue; }
                if (uses) yield return method;
            }
        }
    }

    static IEnumerable<CodeInstruction> Transpiler(IEnumerable<CodeInstruction> code)
    {
        foreach (var instruction in code)
        {
            if (!instruction.Calls(Original)) { yield return instruction; continue; }
            // The call instruction is reused as ldarg.0, so any labels on it stay in place. The
            // two vectors already on the stack plus the enemy instance become the three arguments
            // of Reach.Distance.
            instruction.opcode = OpCodes.Ldarg_0;
            instruction.operand = null;
            yield return instruction;
            yield return new CodeInstruction(OpCodes.Call, Replacement);
        }
    }
}
