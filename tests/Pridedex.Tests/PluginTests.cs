/*
 * Loading the plug-in through Patched.Fresh must register it as Plugin.Instance, build the runtime
 * object with its directors and effects, and leave Harmony patches owned by Plugin.Guid.
 */
using HarmonyLib;
using Pridedex.Entity;
using Pridedex.Guest;
using Pridedex.Loop;
using UnityEngine;
using Xunit;

namespace Pridedex.Tests;

[Collection("engine")]
public class PluginTests
{
    [Fact]
    public void Loading_starts_the_runtime_object_and_patches_the_game()
    {
        Patched.Fresh();

        Assert.Same(Patched.Plugin, Plugin.Instance);
        // The runtime object is found through its SizeDirector, then its name and each listed
        // component are checked.
        GameObject brain = Object.FindObjectOfType<SizeDirector>().gameObject;
        Assert.Equal("sch_rt", brain.name);
        foreach (System.Type part in new[] { typeof(EntityDirector), typeof(GuestDirector), typeof(Memory), typeof(Trip), typeof(Drunk), typeof(Atoms) })
            Assert.NotNull(brain.GetComponent(part));
        // PatchAll: the spawn patch; ReachPatch: enemy distance checks rewritten.
        Assert.Contains(Plugin.Guid, Harmony.GetPatchInfo(AccessTools.Method(typeof(EnemyDirector), nameof(EnemyDirector.AmountSetup))).Owners);
        // SetInvestigate must carry a transpiler owned by the plug-in.
        Assert.Contains(Harmony.GetPatchInfo(AccessTools.Method(typeof(EnemyDirector), nameof(EnemyDirector.SetInvestigate))).Transpilers,
            p => p.owner == Plugin.Guid);
    }
}
