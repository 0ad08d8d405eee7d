using System.Collections.Generic;
using System.Linq;
using HarmonyLib;
using Photon.Pun;
using Pridedex.Guest;
using UnityEngine;
using Xunit;
using static Pridedex.Tests.Patched;

namespace Pridedex.Tests;

[Collection("engine")]
public class GuestTests
{
    /// <summary>A level where AmountSetup picked the guest (seed 4 on the host's level), run until it has spawned.</summary>
    private static GuestAI LevelWithGuest()
    {
        Patched.Fresh();
        Random.InitState(4);
        World.StartRun(1);
        Run(6.5f);
        // The stock enemies look elsewhere: none comes after the player or between it and the guest.
        foreach (EnemyParent stock in EnemyDirector.instance.enemiesSpawned.Where(p => p.enemyName.StartsWith("Enemy - Stock")))
            stock.Enemy.Vision.DisableVision(300f);
        Assert.NotNull(GuestAI.Current);
        Assert.True(GuestAI.Current.Parent.Spawned);
        return GuestAI.Current;
    }

    /// <summary>Runs until the guest reaches the state, the local player kept 3 m from it in its sight; gives the states it went through.</summary>
    private static List<GState> FollowUntil(GuestAI ai, GState state, float seconds)
    {
        var states = new List<GState> { ai.State };
        PlayerController pc = PlayerController.instance;
        for (int f = 0; f < seconds * 60f && states[^1] != state; f++)
        {
            if (f % 30 == 0 && ai.State != GState.Approach && ai.State != GState.Offer)
            {
                // Rooms are 12 m along x; the player stands 3 m south, inside the guest's room.
                float room = System.MathF.Round(ai.transform.position.x / 12f) * 12f;
                pc.transform.position = pc.rb.position = new Vector3(Mathf.Clamp(ai.transform.position.x, room - 4.5f, room + 4.5f), 0f, ai.transform.position.z - 3f);
            }
            Engine.Tick(1f / 60f);
            if (states[^1] != ai.State) states.Add(ai.State);
        }
        return states;
    }

    /// <summary>Turns the local player's view onto the point at once.</summary>
    private static void LookAt(Vector3 point) =>
        CameraAim.Instance.SetPlayerAim(Quaternion.LookRotation(point - Camera.main.transform.position), true);

    [Fact]
    public void GuestWatchesThePlayerComesOverWithTheVapeAndTheGrabKeyTakesItAndDisguisesThePlayer()
    {
        GuestAI ai = LevelWithGuest();
        PlayerAvatar me = SemiFunc.PlayerAvatarLocal();
        int sent = PhotonNetwork.Sent.Count;
        List<GState> states = FollowUntil(ai, GState.Offer, 90f);
        Assert.Equal(new[] { GState.Approach, GState.Offer }, states.TakeLast(2));
        Assert.Equal(me.steamID, ai.TargetId);
        Assert.Contains(SentSince(sent), d => d.Length == 3 && (byte)d[0] == 0 && (byte)d[1] == (byte)GState.Offer && (string)d[2] == me.steamID);

        // The player looks at the vape it holds out and presses the grab key.
        Vector3 before = me.transform.position;
        LookAt(ai.Visual.VapePoint);
        sent = PhotonNetwork.Sent.Count;
        SemiFunc.Pressed.Add(InputKey.Grab);
        Run(0.1f);
        SemiFunc.Pressed.Clear();
        Assert.Contains(SentSince(sent), d => d.Length == 2 && (byte)d[0] == 2 && (string)d[1] == me.steamID);
        object[] morph = Assert.Single(SentSince(sent), d => d.Length == 4 && (byte)d[0] == 3);
        Assert.True(Disguise.Is(me));
        Assert.True(Vector3.Distance(me.transform.position, (Vector3)morph[3]) < 0.5f);
        Assert.True(Vector3.Distance(me.transform.position, before) >= 12f, "it lands at least 12 m away");
        Assert.NotEqual(GState.Offer, ai.State);
        Assert.Contains(me.steamID, EnemyDirector.instance.debugNoVision);
    }

    [Fact]
    public void GuestPuffingFillsItsRoomWithFogThatThePlayerBreathesAndLeavingTheLevelClearsIt()
    {
        GuestAI ai = LevelWithGuest();
        Assert.Equal(GState.Puff, FollowUntil(ai, GState.Puff, 70f).Last());
        int sent = PhotonNetwork.Sent.Count;
        Run(5f);
        object[] fog = SentSince(sent).Last(d => d.Length == 3 && (byte)d[0] == 1);
        float density = Assert.Single((float[])fog[2]);
        Assert.InRange(density, 0.08f, 0.2f);

        // The player stands in that room: the fog is drawn there and it starts to work on them.
        PlayerController pc = PlayerController.instance;
        pc.transform.position = pc.rb.position = ai.transform.position + Vector3.back * 2f;
        Run(3f);
        Assert.True(Fog.Exposure > 0.1f);
        Assert.True(RenderSettings.fog);
        Assert.True(AudioListener.volume < 1f);
        Assert.True(Trip.Instance.Level > 0f);

        RunManager.instance.levelCurrent.kind = Level.Kind.Shop;
        Run(0.2f);
        Assert.Equal(0f, Fog.Exposure);
        Assert.False(RenderSettings.fog);
        Assert.Equal(1f, AudioListener.volume);
    }

    /// <summary>Stands the local player that far from the guest and has it hold out the vape to them.</summary>
    private static PlayerAvatar OfferedFrom(GuestAI ai, float distance)
    {
        PlayerAvatar me = SemiFunc.PlayerAvatarLocal();
        PlayerController pc = PlayerController.instance;
        pc.transform.position = pc.rb.position = me.transform.position = ai.transform.position + Vector3.back * distance;
        ai.ApplyState(GState.Offer, me.steamID);
        return me;
    }

    [Fact]
    public void TakingTheVapeNeedsItsOfferInReachAndTheViewOnItAndWorksOnce()
    {
        GuestAI ai = LevelWithGuest();
        PlayerAvatar me = OfferedFrom(ai, 5.7f);
        Assert.False(ai.HostTryTake(me), "beyond 5.5 m");
        OfferedFrom(ai, 2f);
        Run(0.5f);
        Assert.Equal(GState.Offer, ai.State);

        // Grabbing while looking past the vape sends nothing.
        int sent = PhotonNetwork.Sent.Count;
        LookAt(ai.Visual.VapePoint + Vector3.up);
        SemiFunc.Pressed.Add(InputKey.Grab);
        Run(0.1f);
        Assert.DoesNotContain(SentSince(sent), d => d.Length == 2 && (byte)d[0] == 2);
        LookAt(ai.Visual.VapePoint);
        Run(1.1f);
        SemiFunc.Pressed.Clear();
        Assert.True(Disguise.Is(me));
        Assert.False(ai.HostTryTake(me), "the offer is over");
        ai.ApplyState(GState.Offer, me.steamID);
        Assert.False(ai.HostTryTake(me), "a disguised player takes nothing");
    }

    [Fact]
    public void DisguisedPlayerIsNeitherChasedNorHurtNorTouchedNorNamedByEnemies()
    {
        LevelWithGuest();
        PlayerAvatar me = SemiFunc.PlayerAvatarLocal();
        Enemy stock = EnemyDirector.instance.enemiesSpawned.First(p => p.enemyName.StartsWith("Enemy - Stock")).Enemy;
        stock.SetChaseTarget(me);
        Assert.Equal(EnemyState.Chase, stock.CurrentState);
        Disguise.Apply(me.steamID, "", new Vector3(24f, 0f, 0f));
        Assert.Equal(EnemyState.Roaming, stock.CurrentState);
        stock.TargetPlayerAvatar = null;
        stock.SetChaseTarget(me);
        Assert.Null(stock.TargetPlayerAvatar);

        var bite = new GameObject("bite").AddComponent<HurtCollider>();
        bite.playerDamage = 10;
        bite.enemyHost = stock;
        bite.PlayerHurt(me);
        Assert.Equal(100, me.playerHealth.health);
        bite.enemyHost = null;
        bite.PlayerHurt(me);
        Assert.Equal(90, me.playerHealth.health);

        AccessTools.Method(typeof(EnemyRigidbody), "OnCollisionStay").Invoke(stock.Rigidbody,
            new object[] { new Collision(PlayerController.instance.GetComponent<Collider>(), Vector3.zero) });
        Assert.Null(stock.TargetPlayerAvatar);
        var name = new GameObject("name").AddComponent<WorldSpaceUIPlayerName>();
        name.playerAvatar = me;
        name.Show();
        Assert.Equal(0f, name.showTimer);
    }

    private static readonly List<GState> Shown = new();
    private static void Showing(GState s) => Shown.Add(s);

    [Fact]
    public void GuestIsStunnedAndGetsUpAndOnOneDeathFallsOnceAndDespawns()
    {
        GuestAI ai = LevelWithGuest();
        ai.Enemy.StateStunned.stunTimer = 1f;
        Run(0.1f);
        Assert.Equal(GState.Stunned, ai.State);
        Run(1f);
        Assert.Equal(GState.GetUp, ai.State);
        Run(3.3f);
        Assert.Equal(GState.Wander, ai.State);

        var harmony = new Harmony("pridedex.tests.guest");
        harmony.Patch(AccessTools.Method(typeof(GuestVisual), nameof(GuestVisual.OnState)), postfix: new HarmonyMethod(typeof(GuestTests), nameof(Showing)));
        try
        {
            Shown.Clear();
            int sent = PhotonNetwork.Sent.Count;
            ai.Enemy.Health.Hurt(1000, Vector3.forward);
            Assert.Equal(GState.Dead, ai.State);
            Assert.Equal(new[] { GState.Dead }, Shown);
            Assert.Single(SentSince(sent), d => d.Length == 3 && (byte)d[0] == 0 && (byte)d[1] == (byte)GState.Dead);
            Run(3.5f);
            Assert.False(ai.Parent.Spawned);
            Assert.Equal(GState.Wander, ai.State);
        }
        finally { harmony.UnpatchAll("pridedex.tests.guest"); }
    }
}
