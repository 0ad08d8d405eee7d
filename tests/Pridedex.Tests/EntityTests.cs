/*
 * Plays whole levels in the patched engine to check the painting creature. Each test starts the
 * seed-3 level, ticks time, and moves the local player or acts on the creature. It then asserts
 * the exact order of behaviour states, where players are relative to the dimension, and which
 * events went out. Events are read through SentSince from a count of PhotonNetwork.Sent taken
 * beforehand.
 */
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using HarmonyLib;
using Photon.Pun;
using Pridedex.Entity;
using Pridedex.Portals;
using UnityEngine;
using Xunit;
using static Pridedex.Tests.Patched;

namespace Pridedex.Tests;

/// <summary>
/// Sharing the engine collection with AvatarSnapTests keeps xUnit from running these tests in
/// parallel with that class, since both work on the same static engine state.
/// </summary>
[Collection("engine")]
public class EntityTests
{
    /// <summary>A level where AmountSetup picked the creature (seed 3 on the host's level).</summary>
    private static EntityDirector LevelWithCreature()
    {
        StartLevel(3);
        Assert.True(SpawnPatch.Selected);
        return EntityDirector.Instance;
    }

    /// <summary>Runs until the creature reaches the state, and gives the states it went through.</summary>
    private static List<BState> RunUntil(BState state, float seconds = 30f)
    {
        var states = new List<BState> { EntityAI.Current.State };
        // Steps at most seconds × 60 frames of 1/60 s, which is 1800 frames for the default 30 s.
        // A state is recorded only when it changes, so the list starts with the current state and
        // names each new one in order. If the target never comes, the list ends on another state
        // and the caller's assert fails.
        for (int f = 0; f < seconds * 60f && states[^1] != state; f++)
        {
            Engine.Tick(1f / 60f);
            if (states[^1] != EntityAI.Current.State) states.Add(EntityAI.Current.State);
        }
        return states;
    }

    /// <summary>Stands the local player in front of the original painting, 1.5 m out.</summary>
    private static void StandAtPainting(EntityDirector director)
    {
        PlayerController pc = PlayerController.instance;
        // Sets the transform and the rigidbody alike, at floor height, 1.5 m from A against
        // Site.Dir; the sprint test backs off 7.5 m more from here, 9 m in all.
        pc.transform.position = pc.rb.position = new Vector3(director.Site.A.x, 0f, director.Site.A.z) - director.Site.Dir * 1.5f;
    }

    [Fact]
    public void CreatureCarriesAPlayerAtItsPaintingIntoItsDimensionAndThePlayerWalksBackOut()
    {
        EntityDirector director = LevelWithCreature();
        int sent = PhotonNetwork.Sent.Count;
        Run(4f);
        Assert.True(Object.FindObjectsOfType<EntityPainting>().Length >= 2);
        Assert.NotNull(EntityDimension.Instance);
        Assert.Equal(BState.Lurk, EntityAI.Current.State);
        Assert.Contains(SentSince(sent), d => d.Length == 7 && (byte)d[0] == 0);

        // The local player stands in front of the original painting; after the level's cooldown it climbs out.
        EntityDirector.SiteInfo site = director.Site;
        PlayerController pc = PlayerController.instance;
        StandAtPainting(director);
        Assert.Equal(new[] { BState.Lurk, BState.ClimbOut, BState.Stalk, BState.Grab, BState.Carry, BState.ClimbIn, BState.Guard, BState.Throw }, RunUntil(BState.Throw));
        PlayerAvatar me = SemiFunc.PlayerAvatarLocal();
        Assert.True(director.InDimension(me.transform.position));

        // The player steps away during the throw's wind-up, so it misses, and walks out through the open frame.
        pc.transform.position += site.Dir * 1.5f;
        Run(0.5f);
        Assert.False(me.isTumbling);
        // Half a metre along Site.Dir from ExitInside, one second of held Forward must take the
        // player out to within 2 m of A and send an event whose first entry is "sch_p".
        pc.transform.position = site.ExitInside + site.Dir * 0.5f;
        sent = PhotonNetwork.Sent.Count;
        SemiFunc.Held.Add(InputKey.Forward);
        Run(1f);
        SemiFunc.Held.Clear();
        Assert.False(director.InDimension(me.transform.position));
        Assert.True(Vector3.Distance(me.transform.position, site.A) < 2f);
        Assert.Contains(SentSince(sent), d => d[0] is "sch_p");
        Run(3f);
        Assert.Equal(BState.Lurk, EntityAI.Current.State);
    }

    private static EntityPainting Original() =>
        Object.FindObjectsOfType<EntityPainting>().Single(p => p.CanvasMat.mainTexture == EntityAssets.Painting);

    /// <summary>The engine's collision message: a grabbable object hits the painting's hitbox.</summary>
    private static void Hit(EntityPainting painting, float speed)
    {
        Collider thing = Object.FindObjectsOfType<PhysGrabObject>().First(p => p.GetComponent<ValuableObject>() != null).GetComponent<Collider>();
        PaintingHitRelay relay = painting.Hitbox.GetComponent<PaintingHitRelay>();
        // OnCollisionEnter is private, so it is called through reflection with a collision built
        // from the first valuable's collider, moving at the given speed along z.
        typeof(PaintingHitRelay).GetMethod("OnCollisionEnter", BindingFlags.Instance | BindingFlags.NonPublic)
            .Invoke(relay, new object[] { new Collision(thing, Vector3.forward * speed) });
    }

    [Fact]
    public void OnlyAHardHitOnTheClosedOriginalMovesItAndTheCreatureWithIt()
    {
        LevelWithCreature();
        Run(4f);
        EntityPainting original = Original();
        EntityPainting other = Object.FindObjectsOfType<EntityPainting>().First(p => p != original);

        // Hits of 5 on another painting and 2 on the original move nothing; a hit of 3 on the
        // original replaces it with a new painting whose BaseCenter is the new Site.A.
        Hit(other, 5f);
        Hit(original, 2f);
        Assert.Same(original, Original());

        Hit(original, 3f);
        EntityPainting moved = Original();
        Assert.NotSame(original, moved);
        Assert.Equal(moved.BaseCenter, EntityDirector.Instance.Site.A);
        Run(0.5f);
        Assert.True(EntityDirector.Instance.InDimension(EntityAI.Current.transform.position));

        // A second hit within 3 s is ignored.
        Hit(moved, 3f);
        Assert.Same(moved, Original());
    }

    [Fact]
    public void ADoomedPlayerIsPunishedAndSlammedWhileTheFrameStaysShut()
    {
        EntityDirector director = LevelWithCreature();
        Run(4f);
        PlayerAvatar me = SemiFunc.PlayerAvatarLocal();
        director.HostCapture(me);
        Run(0.1f);
        Assert.True(director.InDimension(me.transform.position));
        // Deep inside, out of the guard's reach; looking at the creature fills the doom bar in 60 s.
        PlayerController.instance.transform.position += director.Site.Dir * 6f;
        Assert.Equal(BState.Guard, RunUntil(BState.Guard, 1f)[^1]);
        int sent = PhotonNetwork.Sent.Count;
        // The 62 s limit leaves 2 s beyond the 60 s the doom bar takes to fill.
        Assert.Equal(BState.Punish, RunUntil(BState.Punish, 62f)[^1]);
        // The full doom bar darkens the corners of the screen, not its middle.
        Texture2D vignette = EntityOverlay.Get().GetComponentInChildren<UnityEngine.UI.Image>().sprite.texture;
        Assert.Equal(0f, vignette.GetPixel(64, 64).a);
        Assert.Equal(1f, vignette.GetPixel(0, 0).a);
        Assert.Equal(new[] { BState.Punish, BState.Slam }, RunUntil(BState.Slam, 10f));
        Run(1.6f);
        Assert.Equal(65, me.playerHealth.health);
        Assert.True(me.isTumbling);
        List<object[]> events = SentSince(sent);
        // Since Guard was reached, two two-entry events must have been sent: one starting with
        // byte 6, and one starting with byte 2 with 0f after it.
        Assert.Contains(events, d => d.Length == 2 && (byte)d[0] == 6);
        Assert.Contains(events, d => d.Length == 2 && (byte)d[0] == 2 && (float)d[1] == 0f);
    }

    [Fact]
    public void AStunnedCreatureDropsItsVictimGetsUpAndWalksBackIntoItsPainting()
    {
        EntityDirector director = LevelWithCreature();
        Run(4f);
        StandAtPainting(director);
        RunUntil(BState.Carry);
        // Carried near the painting, the victim passes through its wall; dropped, they no longer do.
        var ignoring = (IDictionary)AccessTools.Field(typeof(PortalGate), "_ignoring").GetValue(Object.FindObjectsOfType<PortalGate>().Single());
        PlayerTumble victim = SemiFunc.PlayerAvatarLocal().tumble;
        // Allows the carry up to 10 frames to bring the victim into that dictionary.
        for (int f = 0; f < 10 && !ignoring.Contains(victim); f++) Engine.Tick(1f / 60f);
        Assert.True(ignoring.Contains(victim));
        // By now the creature has gone from Carry to ClimbIn, which is why the list below starts
        // there; the one-second stun timer then interrupts it.
        EntityAI.Current.Enemy.StateStunned.stunTimer = 1f;
        Assert.Equal(new[] { BState.ClimbIn, BState.Stunned, BState.GetUp, BState.Return, BState.ClimbIn, BState.Lurk }, RunUntil(BState.Lurk));
        Assert.Null(EntityAI.Current.Target);
        Assert.False(director.AnyPlayerInDimension);
        Assert.False(ignoring.Contains(victim));
    }

    [Fact]
    public void TheCreatureSprintsAtAVictimWhoWatchesItAndGoesHomeWhenTheyAreGone()
    {
        EntityDirector director = LevelWithCreature();
        Run(4f);
        StandAtPainting(director);
        RunUntil(BState.Stalk);
        // Backing off to 9 m and turning to watch it: the creature sprints while still far off.
        PlayerController.instance.transform.position -= director.Site.Dir * 7.5f;
        // Turns the camera along Site.Dir, back toward the painting; Sprint must start within 1.5
        // s while the creature is still over 4 m away.
        CameraAim.Instance.SetPlayerAim(Quaternion.LookRotation(director.Site.Dir), true);
        Assert.Equal(BState.Sprint, RunUntil(BState.Sprint, 1.5f)[^1]);
        Assert.True(Vector3.Distance(EntityAI.Current.transform.position, SemiFunc.PlayerAvatarLocal().transform.position) > 4f);
        SemiFunc.PlayerAvatarLocal().isDisabled = true;
        Assert.Equal(new[] { BState.Sprint, BState.Return, BState.ClimbIn, BState.Lurk }, RunUntil(BState.Lurk));
    }

    [Fact]
    public void AKilledCreatureDespawnsAndRespawnsBehindANewOriginal()
    {
        EntityDirector director = LevelWithCreature();
        Run(4f);
        EntityPainting original = Original();
        EntityAI.Current.Enemy.Health.Hurt(1000, Vector3.forward);
        Assert.Equal(BState.Dead, EntityAI.Current.State);
        // Within 3.5 s of dying, the creature is despawned and back in Lurk. 61 s later it has
        // respawned inside the dimension, behind a different original.
        Run(3.5f);
        Assert.False(EntityAI.Current.Parent.Spawned);
        Assert.Equal(BState.Lurk, EntityAI.Current.State);
        Run(61f);
        Assert.True(EntityAI.Current.Parent.Spawned);
        Assert.NotSame(original, Original());
        Assert.True(director.InDimension(EntityAI.Current.transform.position));
    }
}
