// The host's part, and no more: loads the plug-in the way BepInEx does (creates the Plugin component,
// whose Awake starts it), starts a run at a level the way the game does (World.cs), alone or hosting others,
// then ticks frames, pressing the keys, turning the view and passing on the others' takes as the command
// line says. It prints what the plug-in does: the objects it creates and removes, the network events it
// sends, and whatever it logs.
//
//   dotnet run --project examples/Host -- [--level N] [--frames N] [--seed N] [--players N]
//       [--key FRAME:KEY[:FRAMES]]... [--aim FRAME:YAW:PITCH]... [--take FRAME:PLAYER]...
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using HarmonyLib;
using Photon.Pun;
using Pridedex;
using UnityEngine;

internal static class Program
{
    private static int Main(string[] args)
    {
        int level = 1, frames = 1800, seed = 1, players = 1;
        var keys = new List<(int At, InputKey Key, int Hold)>();
        var aims = new List<(int At, Quaternion Aim)>();
        var takes = new List<(int At, string Id)>();
        for (int i = 0; i + 1 < args.Length; i += 2)
        {
            string value = args[i + 1];
            switch (args[i])
            {
                case "--level": level = int.Parse(value); break;
                case "--frames": frames = int.Parse(value); break;
                case "--seed": seed = int.Parse(value); break;
                case "--players": players = int.Parse(value); break;
                case "--key":
                    string[] p = value.Split(':');
                    keys.Add((int.Parse(p[0]), Enum.Parse<InputKey>(p[1], true), p.Length > 2 ? int.Parse(p[2]) : 1));
                    break;
                case "--aim":
                    float[] a = value.Split(':').Select(float.Parse).ToArray();
                    aims.Add(((int)a[0], Quaternion.Euler(a[2], a[1], 0f)));
                    break;
                case "--take":
                    string[] t = value.Split(':');
                    takes.Add((int.Parse(t[0]), World.PlayerId(int.Parse(t[1]))));
                    break;
                default:
                    Console.WriteLine("usage: Host [--level N] [--frames N] [--seed N] [--players N] [--key FRAME:KEY[:FRAMES]]... [--aim FRAME:YAW:PITCH]... [--take FRAME:PLAYER]...  (keys: "
                        + string.Join(", ", Enum.GetNames<InputKey>()) + ")");
                    return 2;
            }
        }
        UnityEngine.Random.InitState(seed);

        // BepInEx creates the plug-in's component on its manager object, kept across scene loads;
        // the plug-in's Awake does the rest.
        var manager = new GameObject("BepInEx_Manager");
        UnityEngine.Object.DontDestroyOnLoad(manager);
        manager.AddComponent<Plugin>();
        Console.WriteLine("loaded " + Plugin.Name + " " + Plugin.Version + "; patched: " +
            string.Join(", ", Harmony.GetAllPatchedMethods().Select(m => m.DeclaringType.Name + "." + m.Name).OrderBy(n => n)));

        World.StartRun(level);
        // With others the room is online, this machine its host; the others stand in the first room.
        PhotonNetwork.OfflineMode = players < 2;
        for (int p = 2; p <= players; p++) World.OtherPlayer(World.PlayerId(p), new Vector3(p - 5f, 0f, 3f));
        Console.WriteLine($"run started at level {level} (seed {seed}); enemies picked: " +
            string.Join(", ", EnemyDirector.instance.enemyListCurrent.Select(s => s.name)));

        var shown = new HashSet<GameObject>();
        for (int f = 0; f < frames; f++)
        {
            SemiFunc.Pressed.Clear();
            SemiFunc.Held.Clear();
            foreach (var (at, key, hold) in keys)
            {
                if (f == at) SemiFunc.Pressed.Add(key);
                if (f >= at && f < at + hold) SemiFunc.Held.Add(key);
            }
            foreach (var (at, aim) in aims)
                if (f == at) CameraAim.Instance.SetPlayerAim(aim, false);
            int sent = PhotonNetwork.Sent.Count;
            // Another player's grab key: their client asks the host for the vape (the guest's event, Take).
            foreach (var (at, id) in takes)
                if (f == at) PhotonNetwork.Deliver(5, new object[] { (byte)2, id });
            Engine.Tick(1f / 60f);
            Report(f, shown, sent);
        }
        PlayerAvatar me = SemiFunc.PlayerAvatarLocal();
        Console.WriteLine($"after {frames} frames ({Time.time:0.0} s): local player at {me.transform.position}, health {me.playerHealth.health}");
        return 0;
    }

    private static readonly Dictionary<Transform, Vector3> Was = new();
    private static readonly Dictionary<Transform, (float Full, float Shown)> Sizes = new();

    /// <summary>
    /// Prints the plug-in's objects (named sch_..., but not each cloud of smoke nor the parts of the floating space)
    /// that came or went, the local player, enemies and valuables that jumped more than 5 m (through a portal or
    /// teleported) or changed size by a fifth, and the events sent this frame.
    /// </summary>
    private static void Report(int frame, HashSet<GameObject> shown, int sent)
    {
        var now = UnityEngine.Object.FindObjectsOfType<Transform>(true).Select(t => t.gameObject)
            .Where(g => g.name.StartsWith("sch") && g.name != "sch_c" && (g.transform.parent == null || g.transform.root.name != "sch_n")
                || g.name.StartsWith("Enemy - ") || g.name.StartsWith("Valuable Loop")).ToHashSet();
        foreach (GameObject g in now.Except(shown)) Console.WriteLine($"[{frame}] + {Path(g)} at {g.transform.position}");
        foreach (GameObject g in shown.Except(now)) Console.WriteLine($"[{frame}] - {g.name}");
        shown.Clear();
        shown.UnionWith(now);
        foreach (Transform t in EnemyDirector.instance.enemiesSpawned.Select(p => p.Enemy.transform).Append(PlayerController.instance.transform)
                     .Concat(UnityEngine.Object.FindObjectsOfType<ValuableObject>().Select(v => v.transform)))
        {
            if (Was.TryGetValue(t, out Vector3 was) && Vector3.Distance(was, t.position) > 5f)
                Console.WriteLine($"[{frame}] {t.root.name} jumps to {t.position}");
            Was[t] = t.position;
            float scale = t.localScale.x;
            if (!Sizes.TryGetValue(t, out var size)) size = Sizes[t] = (scale, scale);
            if (Mathf.Abs(scale - size.Shown) >= size.Full * 0.2f || scale == size.Full && size.Shown != size.Full)
            {
                Console.WriteLine($"[{frame}] {t.root.name} is at size {scale / size.Full:0.00}");
                Sizes[t] = (size.Full, scale);
            }
        }
        foreach (var (code, content, receivers) in PhotonNetwork.Sent.Skip(sent))
            Console.WriteLine($"[{frame}] event {code} to {receivers}: {Show(content)}");
    }

    private static string Path(GameObject g) => g.transform.parent == null ? g.name : Path(g.transform.parent.gameObject) + "/" + g.name;

    private static string Show(object o) => o switch
    {
        null => "null",
        string s => s,
        object[] a => "[" + string.Join(", ", a.Select(Show)) + "]",
        ICollection c => c.GetType().GetElementType()?.Name + "[" + c.Count + "]",
        _ => o.ToString(),
    };
}
