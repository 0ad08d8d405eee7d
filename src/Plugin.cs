/*
 * Entry point for BepInEx. On load it registers the networked events and atoms, creates one hidden
 * object that survives scene loads to host the mod's runtime components, and applies its Harmony
 * patches.
 */
using BepInEx;
using Pridedex.Entity;
using Pridedex.Guest;
using Pridedex.Loop;
using UnityEngine;

namespace Pridedex;

[BepInPlugin(Guid, Name, Version)]
[BepInDependency("REPOLib", BepInDependency.DependencyFlags.HardDependency)]
public class Plugin : BaseUnityPlugin
{
    public const string Guid = "pelraria";
    public const string Name = "pelraria";
    public const string Version = "1.2.1";

    internal static Plugin Instance { get; private set; }
    private readonly HarmonyLib.Harmony _harmony = new("pelraria");

    private void Awake()
    {
        Instance = this;
        // Detached from its parent and hidden, so the plugin object is neither saved nor shown in
        // the hierarchy.
        gameObject.transform.parent = null;
        gameObject.hideFlags = HideFlags.HideAndDontSave;

        Net.Register();
        Atoms.Register();

        GameObject brain = new GameObject("sch_rt");
        DontDestroyOnLoad(brain);
        brain.hideFlags = HideFlags.HideAndDontSave;
        brain.AddComponent<EntityDirector>();
        brain.AddComponent<GuestDirector>();
        brain.AddComponent<Memory>();
        brain.AddComponent<Trip>();
        brain.AddComponent<Drunk>();
        brain.AddComponent<SizeDirector>();
        brain.AddComponent<Atoms>();

        // PatchAll applies every [HarmonyPatch] class in this assembly, including the avatar,
        // spawn and chase patches. ReachPatch is installed separately.
        _harmony.PatchAll(typeof(Plugin).Assembly);
        ReachPatch.Install(_harmony);
    }
}
