/*
 * Exercises portal gates in a simulated level: a gate is placed between two walls, the local
 * player, a vase or enemies are put near it, held inputs are fed in, and time is advanced with Run
 * or Engine.Tick. Assertions read positions, the grab links kept by PortalGrab, and the events
 * recorded in PhotonNetwork.Sent. Each test notes the sent count before acting so SentSince sees
 * only what that action produced. Sharing the "engine" collection keeps xUnit from running these
 * tests in parallel with others in that collection.
 */
using System.Collections;
using System.Linq;
using HarmonyLib;
using Photon.Pun;
using Pridedex.Portals;
using UnityEngine;
using Xunit;
using static Pridedex.Tests.Patched;

namespace Pridedex.Tests;

[Collection("engine")]
public class PortalTests
{
    /// <summary>
    /// B minus A from LevelWithGate: 29.9 - (-5.9) = 35.8 on x, so anything carried through the
    /// gate from A's side shifts by this vector.
    /// </summary>
    private static readonly Vector3 Offset = new Vector3(35.8f, 0f, 0f);

    /// <summary>The host's level with an open gate from room 0's west wall to room 2's east wall, both facing west.</summary>
    private static PortalGate LevelWithGate(int seed = 1)
    {
        // The level has to exist before the gate is created in it; the seed picks the layout.
        StartLevel(seed);
        PortalGate.Create("test", new PortalPlan
        {
            A = new Vector3(-5.9f, 0f, 2f), Dir = Vector3.left, Width = 1f, Height = 1.8f,
            B = new Vector3(29.9f, 0f, 2f), Layer = LayerMask.NameToLayer("Default"), Painting = true, TubeDepth = 0.6f,
        });
        PortalGate.TryGet("test", out PortalGate gate);
        // Opening happens over time, so the second of running that follows gives the gate time to
        // open before callers walk through.
        gate.SetOpenTarget(1f);
        Run(1f);
        return gate;
    }

    /// <summary>Stands the local player at feet, looking at the point.</summary>
    private static PlayerController Stand(Vector3 feet, Vector3 lookAt)
    {
        PlayerController pc = PlayerController.instance;
        // Transform and rigidbody are set together so they agree on the new spot, then half a
        // second lets the player settle before turning.
        pc.transform.position = pc.rb.position = feet;
        Run(0.5f);
        LookAt(lookAt);
        return pc;
    }

    /// <summary>Room 0's vase, put down at the point.</summary>
    private static Rigidbody Vase(Vector3 at)
    {
        // The valuable with the smallest x is taken as room 0's vase, the one nearest the west
        // wall at -5.9.
        Rigidbody body = Object.FindObjectsOfType<ValuableObject>().OrderBy(v => v.transform.position.x).First().GetComponent<Rigidbody>();
        body.transform.position = body.position = at;
        return body;
    }

    /// <summary>The grab links (steam id, offset) or crossings (owner, steam id, delta) sent since then.</summary>
    private static object[][] SentSince(int sent, int length) =>
        Patched.SentSince(sent).Where(d => d.Length == length && d[^1] is Vector3).ToArray();

    [Fact]
    public void PlayerWalksThroughAnOpenGateWithTheVaseHeldAndBothComeOutAtTheFarEnd()
    {
        // Player at -3.9 and vase at -4.9 put the vase a metre closer to the gate, so walking
        // forward pushes the held vase in first.
        LevelWithGate();
        PlayerAvatar me = SemiFunc.PlayerAvatarLocal();
        Rigidbody vase = Vase(new Vector3(-4.9f, 0.25f, 2f));
        PlayerController pc = Stand(new Vector3(-3.9f, 0f, 2f), vase.position);
        SemiFunc.Held.Add(InputKey.Grab);
        Run(0.5f);
        Assert.True(me.physGrabber.grabbed);
        // Only events sent after this count are checked below.
        int sent = PhotonNetwork.Sent.Count;

        // The vase goes in first: the grab reaches across the gate until the player follows.
        SemiFunc.Held.Add(InputKey.Forward);
        Run(0.6f);
        Assert.True(vase.position.x > 28f);
        Assert.Equal(Offset, PortalGrab.Get(me));
        Run(1f);
        SemiFunc.Held.Clear();
        Assert.True(pc.transform.position.x > 27f && vase.position.x > 26f && me.physGrabber.grabbed);
        Assert.False(PortalGrab.Has(me));
        // The link is sent twice: Offset when the vase crosses ahead, then zero once the player
        // follows and the link is dropped.
        Assert.Equal(new[] { Offset, Vector3.zero }, SentSince(sent, 2).Select(d => (Vector3)d[1]));
        object[] cross = Assert.Single(SentSince(sent, 3));
        // One crossing is sent, carrying the gate name, the player's steam id and the shift they
        // took.
        Assert.Equal(new object[] { "test", me.steamID, Offset }, cross);
    }

    [Fact]
    public void GrabbingThroughTheGateLinksTheVaseAcrossUntilItIsPulledThrough()
    {
        LevelWithGate();
        PlayerAvatar me = SemiFunc.PlayerAvatarLocal();
        Rigidbody vase = Vase(new Vector3(-4.6f, 0.25f, 2f));
        // Standing at 28.4 on the far side and looking at vase + Offset aims the grab through the
        // gate at the vase's image there.
        Stand(new Vector3(28.4f, 0f, 2f), vase.position + Offset);
        int sent = PhotonNetwork.Sent.Count;
        SemiFunc.Held.Add(InputKey.Grab);
        Run(1.5f);
        SemiFunc.Held.Clear();
        Assert.True(me.physGrabber.grabbed && vase.position.x > 28f);
        // Grabbing from the far side links with -Offset, the shift back to the vase's real side,
        // and zero once the vase is pulled through.
        Assert.Equal(new[] { -Offset, Vector3.zero }, SentSince(sent, 2).Select(d => (Vector3)d[1]));
    }

    [Fact]
    public void ChasingEnemyFollowsAPlayerWhoCrossesHereOrOnAnotherClientAndARoamingOneStays()
    {
        PortalGate gate = LevelWithGate();
        PlayerAvatar me = SemiFunc.PlayerAvatarLocal();
        // The first two spawn entries are spawned and their Enemy components used.
        Enemy[] enemies = EnemyDirector.instance.enemiesSpawned.Take(2).Select(p => { p.Spawn(); return p.Enemy; }).ToArray();
        Enemy chaser = enemies[0], roamer = enemies[1];
        chaser.EnemyTeleported(new Vector3(-1f, 0f, -3f));
        chaser.CurrentState = EnemyState.Chase;
        chaser.TargetPlayerAvatar = me;
        roamer.EnemyTeleported(new Vector3(-1f, 0f, 5f));
        roamer.CurrentState = EnemyState.Roaming;
        // Vision is switched off for 20 seconds so the roaming enemy cannot spot the player and
        // start chasing during the test.
        roamer.Vision.DisableVision(20f);
        int sent = PhotonNetwork.Sent.Count;
        Stand(new Vector3(-4.4f, 0f, 2f), new Vector3(-10f, 1.5f, 2f));
        SemiFunc.Held.Add(InputKey.Forward);
        Run(1.2f);
        SemiFunc.Held.Clear();
        Assert.True(me.transform.position.x > 27f);
        Run(4f);
        Assert.True(chaser.transform.position.x > 20f, "the chaser came out at the far end");
        Assert.True(roamer.transform.position.x < 0f);

        // Another client reports crossing back from the far end: the chaser there follows it back.
        byte cross = PhotonNetwork.Sent.Skip(sent).First(e => e.Content is object[] { Length: 3 } d && d[^1] is Vector3).Code;
        PhotonNetwork.Deliver(cross, new object[] { "test", me.steamID, -Offset });
        // Ticks at most 240 frames of 1/60 s, four seconds, and stops early once the chaser is
        // past -3.
        for (int f = 0; f < 240 && chaser.transform.position.x > -3f; f++) Engine.Tick(1f / 60f);
        Assert.True(chaser.transform.position.x < -3f, "the chaser went back to the near end");
    }

    [Fact]
    public void LeavingTheLevelRemovesEveryGateAndItsLinksAndTheWallStopsThePlayerAgain()
    {
        LevelWithGate(3);
        Run(3f);
        Assert.True(PortalGate.All.Count == 2, "the creature's gate stands beside this one");
        PlayerAvatar me = SemiFunc.PlayerAvatarLocal();
        PlayerController pc = Stand(new Vector3(-4.4f, 0f, 2f), new Vector3(-10f, 1.5f, 2f));
        // A link is set by hand so the test can check that leaving the level clears it too.
        PortalGrab.Set(me, Offset);
        SemiFunc.Held.Add(InputKey.Forward);
        // Walks for up to one second, stopping at -5.3, which is TubeDepth 0.6 in front of the
        // wall at -5.9, so the player is inside the gate's mouth.
        for (int f = 0; f < 60 && pc.transform.position.x > -5.3f; f++) Engine.Tick(1f / 60f);
        // Marking the current level as a shop is how the test leaves the level.
        RunManager.instance.levelCurrent.kind = Level.Kind.Shop;
        Run(1.5f);
        SemiFunc.Held.Clear();
        Assert.Empty(PortalGate.All);
        Assert.False(PortalGrab.Has(me));
        // With the gates gone the player is held between the wall plane at -5.9 and -5.
        Assert.InRange(pc.transform.position.x, -5.9f, -5f);
    }

    [Fact]
    public void CopiesDrawnAcrossAGateLetGoOfTheirBakedMeshesWhenTheirCacheEmpties()
    {
        static GameObject Skinned()
        {
            var body = new GameObject("Skinned");
            body.AddComponent<SkinnedMeshRenderer>().sharedMesh = new Mesh();
            return body;
        }
        GameObject first = Skinned();
        PortalProxy.Draw(first, Offset);
        var cache = (IDictionary)AccessTools.Field(typeof(PortalProxy), "Cache").GetValue(null);
        // The private Cache maps each drawn object to a list; the first entry's Mesh field holds
        // the mesh baked for it.
        Mesh baked = Traverse.Create(((IList)cache[first])[0]).Field<Mesh>("Mesh").Value;
        // 201 more distinct objects are drawn after the first so that its entry's baked mesh is
        // let go.
        for (int i = 0; i < 201; i++) PortalProxy.Draw(Skinned(), Offset);
        Run(0.1f);
        // Unity's overloaded == reports a destroyed Mesh as null, so this checks the mesh was
        // destroyed; the short Run lets that destruction take effect.
        Assert.True(baked == null);
    }
}
