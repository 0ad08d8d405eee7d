/*
 * Each test starts a seeded level where the guest enemy has spawned. It then drives the engine
 * frame by frame with the Patched helpers and checks the guest's states, the players' disguises,
 * fog, phantoms, memory and rewind. Network traffic is checked by noting the count of
 * PhotonNetwork.Sent before an action and reading only the later array events through SentSince.
 * All tests share one world and static state such as Disguise, Fog, SemiFunc.Pressed and the Shown
 * list, so they run one at a time. Tests that need a second player switch
 * PhotonNetwork.OfflineMode off before World.OtherPlayer adds them.
 */
using System.Collections.Generic;
using System.Linq;
using HarmonyLib;
using Photon.Pun;
using Pridedex.Guest;
using UnityEngine;
using Xunit;
using static Pridedex.Tests.Patched;

namespace Pridedex.Tests;

/// <summary>
/// Belongs to the "engine" collection, which disables parallel runs, so these tests never overlap
/// the loop and plug-in tests that use the same world.
/// </summary>
[Collection("engine")]
public class GuestTests
{
    /// <summary>A level where AmountSetup picked the guest (seed 4 on the host's level), run until it has spawned.</summary>
    private static GuestAI LevelWithGuest()
    {
        // StartLevel resets the scene and seeds Random before the run starts, so the same seed
        // gives the same enemy picks each time.
        StartLevel(4);
        // 6.5 s is 390 frames at 60 a second, enough for the guest to spawn, which the asserts
        // below confirm.
        Run(6.5f);
        // The stock enemies look elsewhere: none comes after the player or between it and the guest.
        foreach (EnemyParent stock in EnemyDirector.instance.enemiesSpawned.Where(p => p.enemyName.StartsWith("Enemy - Stock")))
            stock.Enemy.Vision.DisableVision(300f);
        // GuestAI.Current is static; these asserts fail if the seed stops producing a spawned
        // guest.
        Assert.NotNull(GuestAI.Current);
        Assert.True(GuestAI.Current.Parent.Spawned);
        return GuestAI.Current;
    }

    /// <summary>Runs until the guest reaches the state, the local player kept 3 m from it in its sight; gives the states it went through.</summary>
    private static List<GState> FollowUntil(GuestAI ai, GState state, float seconds)
    {
        // The list starts with the current state, so if the guest is already in the target state
        // the loop stops at once and the last entry is that state.
        var states = new List<GState> { ai.State };
        PlayerController pc = PlayerController.instance;
        // The frame budget is seconds × 60, for example 90 s gives at most 5400 ticks, and it ends
        // on the frame the newest recorded state equals the target.
        for (int f = 0; f < seconds * 60f && states[^1] != state; f++)
        {
            // Every 30 frames, twice a simulated second, the player is moved back near the guest,
            // except during Approach and Offer, so the player stays put while the guest comes
            // over.
            if (f % 30 == 0 && ai.State != GState.Approach && ai.State != GState.Offer)
            {
                // Rooms are 12 m along x; the player stands 3 m south, inside the guest's room.
                float room = System.MathF.Round(ai.transform.position.x / 12f) * 12f;
                // Example: guest at x = 17 gives 17 / 12 ≈ 1.42, rounded to 1, so the room is
                // centred on 12 and x is clamped to 7.5–16.5, giving 16.5; z is 3 less than the
                // guest's. Transform and rigidbody are set together so they agree.
                pc.transform.position = pc.rb.position = new Vector3(Mathf.Clamp(ai.transform.position.x, room - 4.5f, room + 4.5f), 0f, ai.transform.position.z - 3f);
            }
            Engine.Tick(1f / 60f);
            // Only changes are added, so the list is the sequence of distinct states passed
            // through.
            if (states[^1] != ai.State) states.Add(ai.State);
        }
        return states;
    }

    [Fact]
    public void GuestWatchesThePlayerComesOverWithTheVapeAndTheGrabKeyTakesItAndDisguisesThePlayer()
    {
        // The guest must walk over, hold out the vape to the local player, and on the grab key
        // hand it over, moving and disguising them.
        GuestAI ai = LevelWithGuest();
        PlayerAvatar me = SemiFunc.PlayerAvatarLocal();
        // Later checks read only the events sent after this count.
        int sent = PhotonNetwork.Sent.Count;
        List<GState> states = FollowUntil(ai, GState.Offer, 90f);
        // The last two distinct states must be Approach, then Offer.
        Assert.Equal(new[] { GState.Approach, GState.Offer }, states.TakeLast(2));
        Assert.Equal(me.steamID, ai.TargetId);
        // The offer is announced as a three-item array: byte 0, the Offer state as a byte, and the
        // player's steamID.
        Assert.Contains(SentSince(sent), d => d.Length == 3 && (byte)d[0] == 0 && (byte)d[1] == (byte)GState.Offer && (string)d[2] == me.steamID);

        // The player looks at the vape it holds out and presses the grab key.
        Vector3 before = me.transform.position;
        // LookAt turns the aim onto the point at once, with no easing.
        LookAt(ai.Visual.VapePoint);
        sent = PhotonNetwork.Sent.Count;
        // The key counts as pressed while it is in the static Pressed set. 0.1 s is 6 frames.
        // Clearing it keeps it from leaking into later steps or tests.
        SemiFunc.Pressed.Add(InputKey.Grab);
        Run(0.1f);
        SemiFunc.Pressed.Clear();
        // Taking sends a two-item array: byte 2 and the player's steamID.
        Assert.Contains(SentSince(sent), d => d.Length == 2 && (byte)d[0] == 2 && (string)d[1] == me.steamID);
        // Exactly one four-item array starting with byte 3 is sent, and its fourth item is the
        // position the player is moved to.
        object[] morph = Assert.Single(SentSince(sent), d => d.Length == 4 && (byte)d[0] == 3);
        Assert.True(Disguise.Is(me));
        Assert.True(Vector3.Distance(me.transform.position, (Vector3)morph[3]) < 0.5f);
        // At least 12 m is at least one room's length along x.
        Assert.True(Vector3.Distance(me.transform.position, before) >= 12f, "it lands at least 12 m away");
        Assert.NotEqual(GState.Offer, ai.State);
        // The player's id in debugNoVision keeps enemy vision from picking them up.
        Assert.Contains(me.steamID, EnemyDirector.instance.debugNoVision);
    }

    [Fact]
    public void GuestPuffingFillsItsRoomWithFogThatThePlayerBreathesAndLeavingTheLevelClearsIt()
    {
        // Puffing fills the guest's room with fog, the player breathes it in when they stand
        // there, and switching to the shop removes it all.
        GuestAI ai = LevelWithGuest();
        Assert.Equal(GState.Puff, FollowUntil(ai, GState.Puff, 70f).Last());
        int sent = PhotonNetwork.Sent.Count;
        Run(5f);
        // Of the three-item arrays starting with byte 1 sent in those 5 s, the last holds a float
        // array with exactly one density, expected between 0.08 and 0.2.
        object[] fog = SentSince(sent).Last(d => d.Length == 3 && (byte)d[0] == 1);
        float density = Assert.Single((float[])fog[2]);
        Assert.InRange(density, 0.08f, 0.2f);

        // The player stands in that room: the fog is drawn there and it starts to work on them.
        PlayerController pc = PlayerController.instance;
        // 2 m toward negative z from the guest keeps the player inside the fogged room.
        pc.transform.position = pc.rb.position = ai.transform.position + Vector3.back * 2f;
        Run(3f);
        Assert.True(Fog.Exposure > 0.1f);
        Assert.True(RenderSettings.fog);
        Assert.True(AudioListener.volume < 1f);
        Assert.True(Trip.Instance.Level > 0f);

        // The cloud materials are collected by renderer name before the level ends so they can be
        // checked after.
        List<Material> clouds = Object.FindObjectsOfType<MeshRenderer>().Where(r => r.name == "sch_c").Select(r => r.sharedMaterial).ToList();
        Assert.NotEmpty(clouds);

        // Switching the level kind to Shop is how the plug-in is made to let go of a level; 0.2 s
        // is 12 frames.
        RunManager.instance.levelCurrent.kind = Level.Kind.Shop;
        Run(0.2f);
        // Unity's overloaded == reports destroyed materials as null, so this passes only if every
        // cloud material was destroyed.
        Assert.All(clouds, m => Assert.True(m == null));
        Assert.Equal(0f, Fog.Exposure);
        Assert.False(RenderSettings.fog);
        Assert.Equal(1f, AudioListener.volume);
    }

    /// <summary>Stands the local player that far from the guest and has it hold out the vape to them.</summary>
    private static PlayerAvatar OfferedFrom(GuestAI ai, float distance)
    {
        // The controller, its rigidbody and the avatar are all moved, so distance checks see the
        // same place.
        PlayerAvatar me = SemiFunc.PlayerAvatarLocal();
        PlayerController pc = PlayerController.instance;
        pc.transform.position = pc.rb.position = me.transform.position = ai.transform.position + Vector3.back * distance;
        // ApplyState puts the guest straight into Offer for this player and skips the approach.
        ai.ApplyState(GState.Offer, me.steamID);
        return me;
    }

    [Fact]
    public void TakingTheVapeNeedsItsOfferInReachAndTheViewOnItAndWorksOnce()
    {
        // Taking needs the player within reach, the view on the vape and no earlier take.
        GuestAI ai = LevelWithGuest();
        // 5.7 m is just past the 5.5 m reach, so HostTryTake refuses.
        PlayerAvatar me = OfferedFrom(ai, 5.7f);
        Assert.False(ai.HostTryTake(me), "beyond 5.5 m");
        // At 2 m the offer stands, and after 0.5 s the guest is still in Offer.
        OfferedFrom(ai, 2f);
        Run(0.5f);
        Assert.Equal(GState.Offer, ai.State);

        // Grabbing while looking past the vape sends nothing.
        int sent = PhotonNetwork.Sent.Count;
        // Aiming 1 m above the vape point while grab is held must not send a take request.
        LookAt(ai.Visual.VapePoint + Vector3.up);
        SemiFunc.Pressed.Add(InputKey.Grab);
        Run(0.1f);
        Assert.DoesNotContain(SentSince(sent), d => d.Length == 2 && (byte)d[0] == 2);
        LookAt(ai.Visual.VapePoint);
        // The key stays held while the view moves onto the vape, so the take happens within these
        // 1.1 s.
        Run(1.1f);
        SemiFunc.Pressed.Clear();
        Assert.True(Disguise.Is(me));
        // Once taken the guest leaves Offer, so a second try fails.
        Assert.False(ai.HostTryTake(me), "the offer is over");
        // Even after a fresh offer, a player who is already disguised is refused.
        ai.ApplyState(GState.Offer, me.steamID);
        Assert.False(ai.HostTryTake(me), "a disguised player takes nothing");
    }

    [Fact]
    public void AnotherPlayerWhoTakesTheVapeIsDrawnAsAMonsterPuppetThatFollowsAndSpeaksForThem()
    {
        // A remote player's take, delivered as the host would receive it, must hide their body,
        // mute their voice and draw a Puppet in their place.
        GuestAI ai = LevelWithGuest();
        PhotonNetwork.OfflineMode = false;
        PlayerAvatar other = World.OtherPlayer("76561190000000002", ai.transform.position + Vector3.back * 2f);
        ai.ApplyState(GState.Offer, other.steamID);
        // Their client asks the host for the vape.
        PhotonNetwork.Deliver(5, new object[] { (byte)2, other.steamID });
        Run(0.5f);
        Assert.True(Disguise.Is(other));
        // Exactly one Puppet exists after the take.
        Puppet puppet = Assert.Single(Object.FindObjectsOfType<Puppet>());
        Assert.All(other.playerAvatarVisuals.GetComponentsInChildren<Renderer>(), r => Assert.True(r.forceRenderingOff));
        Assert.True(other.voiceChat.audioSource.mute);
        // Their voice source is muted while the puppet's Voice plays.
        Assert.True(puppet.Voice.isPlaying, "it answers their talk in the monster's call");

        // Moving their network position 2 m along x must carry the puppet with their visuals, to
        // within 0.1 m after 0.5 s.
        other.clientPositionCurrent += Vector3.right * 2f;
        Run(0.5f);
        Assert.True(Vector3.Distance(puppet.transform.position, other.playerAvatarVisuals.transform.position) < 0.1f);
        // ClearAll ends the disguise and unmutes their voice.
        Disguise.ClearAll();
        Assert.False(other.voiceChat.audioSource.mute);
    }

    [Fact]
    public void DisguisedPlayerIsNeitherChasedNorHurtNorTouchedNorNamedByEnemies()
    {
        // A disguised player must be dropped by a chasing enemy and ignored by enemy targeting,
        // hits, touch and name labels.
        LevelWithGuest();
        PlayerAvatar me = SemiFunc.PlayerAvatarLocal();
        // Stock spawns the stock enemy if it has not spawned yet.
        Enemy stock = Stock(out _).Enemy;
        stock.SetChaseTarget(me);
        Assert.Equal(EnemyState.Chase, stock.CurrentState);
        // Applying the disguise with a position 24 m along x turns a chasing enemy back to Roaming
        // at once.
        Disguise.Apply(me.steamID, "", new Vector3(24f, 0f, 0f));
        Assert.Equal(EnemyState.Roaming, stock.CurrentState);
        // The target is cleared first, so a null afterwards shows the new chase was refused.
        stock.TargetPlayerAvatar = null;
        stock.SetChaseTarget(me);
        Assert.Null(stock.TargetPlayerAvatar);

        var bite = new GameObject("bite").AddComponent<HurtCollider>();
        bite.playerDamage = 10;
        bite.enemyHost = stock;
        // A hit hosted by an enemy does nothing: health stays 100. The same 10-damage collider
        // with no enemyHost lands: 100 − 10 = 90.
        bite.PlayerHurt(me);
        Assert.Equal(100, me.playerHealth.health);
        bite.enemyHost = null;
        bite.PlayerHurt(me);
        Assert.Equal(90, me.playerHealth.health);

        // The private OnCollisionStay is called through reflection with a collision against the
        // player's collider. The enemy must still have no target.
        AccessTools.Method(typeof(EnemyRigidbody), "OnCollisionStay").Invoke(stock.Rigidbody,
            new object[] { new Collision(PlayerController.instance.GetComponent<Collider>(), Vector3.zero) });
        Assert.Null(stock.TargetPlayerAvatar);
        var name = new GameObject("name").AddComponent<WorldSpaceUIPlayerName>();
        name.playerAvatar = me;
        // Show leaves showTimer at 0, so the name is not shown.
        name.Show();
        Assert.Equal(0f, name.showTimer);

        // The player passes through the enemy's body until the disguise ends.
        Collider mine = PlayerController.instance.GetComponent<Collider>(), body = stock.Rigidbody.GetComponent<Collider>();
        // After 0.1 s collisions between the two colliders are ignored; ClearAll restores them.
        Run(0.1f);
        Assert.True(Physics.GetIgnoreCollision(mine, body));
        Disguise.ClearAll();
        Assert.False(Physics.GetIgnoreCollision(mine, body));
    }

    /// <summary>
    /// Filled by the Harmony postfix Showing on GuestVisual.OnState, so the test sees each state
    /// the visual was told of.
    /// </summary>
    private static readonly List<GState> Shown = new();
    private static void Showing(GState s) => Shown.Add(s);

    [Fact]
    public void GuestIsStunnedAndGetsUpAndOnOneDeathFallsOnceAndDespawns()
    {
        // A 1 s stun is followed by a get-up and then wandering. One deadly hit must tell the
        // visual once, send one event and despawn the guest.
        GuestAI ai = LevelWithGuest();
        ai.Enemy.StateStunned.stunTimer = 1f;
        Run(0.1f);
        Assert.Equal(GState.Stunned, ai.State);
        // After 1 s the stun runs out into GetUp, and 3.3 s later the guest is back to Wander.
        Run(1f);
        Assert.Equal(GState.GetUp, ai.State);
        Run(3.3f);
        Assert.Equal(GState.Wander, ai.State);

        // The patch is made inside try and removed by id in finally, so the postfix does not
        // outlive this test.
        var harmony = new Harmony("pridedex.tests.guest");
        harmony.Patch(AccessTools.Method(typeof(GuestVisual), nameof(GuestVisual.OnState)), postfix: new HarmonyMethod(typeof(GuestTests), nameof(Showing)));
        try
        {
            Shown.Clear();
            int sent = PhotonNetwork.Sent.Count;
            // 1000 damage kills outright: the state is Dead, the visual gets exactly one Dead, and
            // exactly one three-item array with byte 0 and Dead is sent.
            ai.Enemy.Health.Hurt(1000, Vector3.forward);
            Assert.Equal(GState.Dead, ai.State);
            Assert.Equal(new[] { GState.Dead }, Shown);
            Assert.Single(SentSince(sent), d => d.Length == 3 && (byte)d[0] == 0 && (byte)d[1] == (byte)GState.Dead);
            // 3.5 s later the guest is despawned and its state reads Wander.
            Run(3.5f);
            Assert.False(ai.Parent.Spawned);
            Assert.Equal(GState.Wander, ai.State);
        }
        finally { harmony.UnpatchAll("pridedex.tests.guest"); }
    }

    /// <summary>Runs up to that long, the host keeping the first room full of smoke, until the test holds.</summary>
    private static void SmokeUntil(System.Func<bool> done, float seconds)
    {
        // done is checked before each of at most seconds × 60 ticks. Timing out returns quietly,
        // leaving the following asserts to fail.
        for (int f = 0; f < seconds * 60f && !done(); f++)
        {
            Engine.Tick(1f / 60f);
            // Set after each tick, so the smoke at the origin stays at density 1 whatever the game
            // did that frame.
            Fog.Set(new[] { Vector3.zero }, new[] { 1f });
        }
    }

    [Fact]
    public void SmokeGetsThePlayerHighTheViewSwimsAndTheirOwnPhantomBitesButTheRewindPutsThemBackHealed()
    {
        // The smoke raises the trip level and turns on double vision and vignette. The player's
        // own monster phantom then bites, and the rewind puts them back healed.
        LevelWithGuest();
        PlayerAvatar me = SemiFunc.PlayerAvatarLocal();
        int sent = PhotonNetwork.Sent.Count;
        // Waits up to 120 s for a phantom that belongs to the local player, is a monster and is
        // active.
        SmokeUntil(() => Phantom.All.Any(p => p != null && p.Mine && p.IsMonster && p.Active), 120f);
        Assert.True(Trip.Instance.Level > 0.12f);
        DoubleVision twice = Camera.main.GetComponent<DoubleVision>();
        Assert.True(twice.enabled && twice.Alpha > 0f && twice.Offset.sqrMagnitude > 0f);
        Assert.True(PostProcessing.Instance.Vignette.value > 0f);
        // A four-item array starting with byte 4, with the player's steamID and true, is sent
        // while this happens.
        Assert.Contains(SentSince(sent), d => d.Length == 4 && (byte)d[0] == 4 && (string)d[1] == me.steamID && (bool)d[2]);

        // It comes for the player and bites; they run, it follows, and it never kills.
        SmokeUntil(() => me.playerHealth.health < 100, 20f);
        // The spot of the first bite is kept to compare with where the rewind leaves the player.
        Vector3 bitten = me.transform.position;
        int least = 100;
        sent = PhotonNetwork.Sent.Count;
        // Holding Left for 1.5 s, 90 frames, must carry the player more than 3 m from the bite.
        SemiFunc.Held.Add(InputKey.Left);
        Run(1.5f);
        SemiFunc.Held.Clear();
        Assert.True(Vector3.Distance(me.transform.position, bitten) > 3f);
        // Each frame records the lowest health seen and stops once a two-item array starting with
        // byte 6 has been sent since the run.
        SmokeUntil(() =>
        {
            least = Mathf.Min(least, me.playerHealth.health);
            return SentSince(sent).Any(d => d.Length == 2 && (byte)d[0] == 6);
        }, 40f);
        // The bites bring health down to between 1 and 15 but never to 0.
        Assert.InRange(least, 1, 15);
        // One second later the player is back within 1 m of the first bite at full health.
        Run(1f);
        Assert.True(Vector3.Distance(me.transform.position, bitten) < 1f, "back where it first bit");
        Assert.Equal(100, me.playerHealth.health);
    }

    [Fact]
    public void MemoryKeepsAnotherPlayersWalkAndVoiceForReplaysAndGivesTheirLastWordsBackReversed()
    {
        // Memory must record another player's walk and voice for replays and return their last
        // words reversed.
        LevelWithGuest();
        PhotonNetwork.OfflineMode = false;
        PlayerAvatar other = World.OtherPlayer("76561190000000002", new Vector3(3f, 0f, -4f));
        // Each frame sets z to −4 + f / 200, so over 1200 frames they walk from z −4 to about 2.
        Run(20f, f => other.clientPositionCurrent = new Vector3(3f, 0f, -4f + f / 200f));
        Assert.True(Memory.Instance.Recall(5f, out Memory.Track track, out List<Memory.Frame> frames, out AudioClip voice));
        Assert.Same(other, track.Player);
        // Fifty frames come back for the 5 passed to Recall, in walk order, so the last has the
        // larger z.
        Assert.Equal(50, frames.Count);
        Assert.True(frames[^1].Pos.z > frames[0].Pos.z);
        Assert.NotNull(voice);

        // The tone rises; its last 1.5 s given back reversed fall.
        AudioClip back = Memory.Instance.Reversed(other, 1.5f);
        float[] data = new float[back.samples];
        back.GetData(data, 0);
        // 24000 samples for 1.5 s is 16000 samples a second.
        Assert.Equal(24000, data.Length);
        // More than 90% of neighbouring pairs must fall (over 21600 of 24000), which shows the
        // rising tone was reversed.
        Assert.True(Enumerable.Range(1, data.Length - 1).Count(i => data[i] < data[i - 1]) > data.Length * 0.9f);
    }

    [Fact]
    public void WhileHighAnotherPlayerIsReplayedSeenWhereTheyAreNotSwappedForAWrongCopyAndHeardBackwards()
    {
        // While high, the local player must meet four effects at some frame: a replay of the other
        // player, a copy where they are not, their real body hidden, and their reversed voice.
        LevelWithGuest();
        PhotonNetwork.OfflineMode = false;
        PlayerAvatar other = World.OtherPlayer("76561190000000002", new Vector3(-3f, 0f, 3f));
        Transform drawn = other.playerAvatarVisuals.transform;
        Renderer body = drawn.GetComponentInChildren<Renderer>();
        // Each flag is set with |= and never reset, so it only records that the effect happened at
        // some frame.
        bool past = false, teammate = false, wrong = false, backwards = false;
        int f = 0;
        SmokeUntil(() =>
        {
            // They pace up and down the first room.
            other.clientPositionCurrent = new Vector3(-3f, 0f, 3f - Mathf.Abs(++f / 120f % 8f - 4f));
            foreach (AudioSource source in Object.FindObjectsOfType<AudioSource>())
            {
                GameObject g = source.gameObject;
                // A playing source on an object named sch_k whose clip is named sch_p.
                past |= g.name == "sch_k" && source.clip != null && source.clip.name == "sch_p" && source.isPlaying;
                // A playing source named sch_rv under the other player's visuals.
                backwards |= g.name == "sch_rv" && g.transform.IsChildOf(drawn) && source.isPlaying;
            }
            // Their body is visible and there is no Puppet, while a root sch_k without an
            // AudioSource stands more than 3 m from them.
            teammate |= !body.forceRenderingOff && Object.FindObjectsOfType<Puppet>().Length == 0 && Object.FindObjectsOfType<Transform>()
                .Any(t => t.name == "sch_k" && t.parent == null && t.GetComponent<AudioSource>() == null && Vector3.Distance(t.position, drawn.position) > 3f);
            wrong |= body.forceRenderingOff;
            // Stops when all four have been seen, within 400 s (24000 frames).
            return past && teammate && wrong && backwards;
        }, 400f);
        Assert.True(past, "a replay of their walk, with their voice");
        Assert.True(teammate, "a copy where they are not");
        Assert.True(wrong, "the real one hidden behind a copy");
        Assert.True(backwards, "their last words reversed");
    }

    [Fact]
    public void RewindCountsOnlyPhantomHitsAndThoseRightAfterNeverLetsThemKillAndGivesBackWhatTheyTook()
    {
        // The rewind holds phantom hits and hits in the next four seconds, never lets them kill,
        // and gives their damage back. Hits from real enemies still count.
        LevelWithGuest();
        PlayerAvatar me = SemiFunc.PlayerAvatarLocal();
        PlayerHealth health = me.playerHealth;
        int real = EnemyDirector.instance.enemiesSpawned.FindIndex(p => p.enemyName.Contains("Visitor"));
        // The stock enemy is marked as the local player's phantom; its index in the spawned list
        // is the hurt source used below.
        Phantom.Mark(Stock(out int phantom).gameObject, me.steamID, true);
        // Before Begin a phantom hit counts as usual: 100 → 90.
        health.Hurt(10, false, phantom);
        Assert.Equal(90, health.health);

        Rewind.Begin();
        // A real enemy's hit during the rewind counts: 90 → 80.
        health.Hurt(10, false, real);
        Assert.Equal(80, health.health);
        // 200 from the phantom stops at 1. A following hit with source −1 and a phantom death both
        // leave 1, and the player is not disabled.
        health.Hurt(200, false, phantom);
        Assert.Equal(1, health.health);
        health.Hurt(5, false, -1);
        me.PlayerDeath(phantom);
        Assert.Equal(1, health.health);
        Assert.False(me.isDisabled);
        // After End, within 1 s, health returns to 80, the value before the phantom's hits.
        Rewind.End();
        Run(1f);
        Assert.Equal(80, health.health);

        // Four seconds after the last phantom hit, a hit from nowhere counts again as it is.
        Rewind.Begin();
        // Phantom hit 80 → 70; after 4.5 s, more than four, a source −1 hit counts: 70 → 60. End
        // gives back only the phantom's 10, giving 70.
        health.Hurt(10, false, phantom);
        Run(4.5f);
        health.Hurt(10, false, -1);
        Assert.Equal(60, health.health);
        Rewind.End();
        Run(1f);
        Assert.Equal(70, health.health);
    }

    [Fact]
    public void APhantomIsThereOnlyForItsOwner()
    {
        // A phantom marked for another player is hidden from the local player, targets and hurts
        // only its owner, hurts no enemy or object, and shows once re-marked.
        LevelWithGuest();
        PlayerAvatar me = SemiFunc.PlayerAvatarLocal();
        PlayerAvatar other = World.OtherPlayer("76561190000000002", new Vector3(3f, 0f, -4f));
        EnemyParent stock = Stock(out _);
        Enemy enemy = stock.Enemy;
        Phantom.Mark(stock.gameObject, other.steamID, true);
        Run(0.5f);
        // After 0.5 s every renderer on it, inactive ones included, is forced off for the local
        // player.
        Assert.All(stock.GetComponentsInChildren<Renderer>(true), r => Assert.True(r.forceRenderingOff));
        enemy.SetChaseTarget(me);
        enemy.Vision.VisionTrigger(me);
        // Neither chase nor vision targets the local player, while chasing the owner works.
        Assert.Null(enemy.TargetPlayerAvatar);
        enemy.SetChaseTarget(other);
        Assert.Same(other, enemy.TargetPlayerAvatar);

        HurtCollider bite = stock.GetComponentInChildren<HurtCollider>(true);
        bite.PlayerHurt(me);
        bite.PlayerHurt(other);
        Assert.Equal(100, me.playerHealth.health);
        // The same bite leaves the local player at 100 and takes the owner from 100 to 90.
        Assert.Equal(90, other.playerHealth.health);
        bite.enemyDamage = 10;
        Enemy guest = GuestAI.Current.Enemy;
        // With enemyDamage 10 the bite still refuses to hurt the guest, whose health stays full,
        // and refuses to hurt a valuable.
        Assert.False(bite.EnemyHurt(guest));
        Assert.Equal(guest.Health.health, guest.Health.healthCurrent);
        Assert.False(bite.PhysObjectHurt(Object.FindObjectsOfType<ValuableObject>().First().GetComponent<PhysGrabObject>()));

        // Marked for the local player instead, it is drawn again within 0.5 s.
        Phantom.Mark(stock.gameObject, me.steamID, true);
        Run(0.5f);
        Assert.All(stock.GetComponentsInChildren<Renderer>(true), r => Assert.False(r.forceRenderingOff));
    }
}
