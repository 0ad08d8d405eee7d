/*
 * Each test starts a seeded level whose host placed the loop item, then moves players, objects and
 * enemies around it and ticks the engine. Shrinking, the dive into the far place and the return
 * are read from transform scales, camera components, the static Atoms flags and how many Cloud
 * objects exist. Dive and return events are found in PhotonNetwork.Sent by their string content
 * equal to the player's steamID. Tests share one world and run one at a time.
 */
using System.Linq;
using Photon.Pun;
using Photon.Realtime;
using Pridedex.Loop;
using UnityEngine;
using Xunit;
using static Pridedex.Tests.Patched;

namespace Pridedex.Tests;

/// <summary>
/// The shared "engine" collection keeps these tests from running alongside the guest and plug-in
/// tests.
/// </summary>
[Collection("engine")]
public class LoopTests
{
    /// <summary>A level where the host rolled the loop item (seed 4 on the host's level), run until it lies on the floor.</summary>
    private static LoopBody LevelWithLoop()
    {
        StartLevel(4);
        // After 7 s (420 frames) the item lies on the floor, and vision is turned off for 300 on
        // every enemy that has vision.
        Run(7f);
        foreach (EnemyParent stock in EnemyDirector.instance.enemiesSpawned)
            if (stock.Enemy.HasVision) stock.Enemy.Vision.DisableVision(300f);
        // Exactly one LoopBody must exist.
        return Assert.Single(LoopBody.All);
    }

    [Fact]
    public void NearTheLoopThePlayerAnObjectAndAnEnemyShrinkAwayTheyGrowBackAndLeavingTheLevelRestoresThem()
    {
        LoopBody loop = LevelWithLoop();
        PlayerController pc = PlayerController.instance;
        // The first valuable without a LoopBody, so the vase is never the loop itself.
        PhysGrabObject vase = Object.FindObjectsOfType<ValuableObject>().First(v => v.GetComponent<LoopBody>() == null).GetComponent<PhysGrabObject>();
        Enemy enemy = Stock(out _).Enemy;
        // The scale of the enemy's body is read from the first child of its parent's EnableObject.
        Transform enemyBody = enemy.GetComponentInParent<EnemyParent>().EnableObject.transform.GetChild(0);
        float vaseSize = vase.transform.localScale.x;
        void Near()
        {
            // Near puts the player 1.2 m along x at floor height (the centre's y is subtracted),
            // the vase 0.6 m the other way and 0.3 m up, and the enemy 1.2 m along z.
            pc.transform.position = pc.rb.position = loop.Center + new Vector3(1.2f, -loop.Center.y, 0f);
            vase.transform.position = vase.rb.position = loop.Center + new Vector3(-0.6f, 0.3f, 0f);
            enemy.NavMeshAgent.Warp(loop.Center + new Vector3(0f, -loop.Center.y, 1.2f));
        }
        Near();
        Run(2f);
        // After 2 s the player is at 0.1–0.7 scale, the camera has come below 1 m, the Lens is on,
        // and the vase is between Field.Min and 0.6 of its size.
        Assert.InRange(pc.transform.localScale.x, 0.1f, 0.7f);
        Assert.True(Camera.main.transform.position.y < 1f, "the eye comes down with the body");
        Assert.True(Camera.main.GetComponent<Lens>().enabled, "the view bends");
        Assert.InRange(vase.transform.localScale.x / vaseSize, Field.Min, 0.6f);
        Assert.True(enemyBody.localScale.x < 0.9f);

        // Moved well away, all three must grow back to full size within 3 s, to 3 decimals, and
        // the camera rises above 1.4 m.
        pc.transform.position = pc.rb.position = new Vector3(0f, 0f, -2f);
        vase.transform.position = vase.rb.position = new Vector3(0f, 0.3f, 3f);
        enemy.NavMeshAgent.Warp(new Vector3(12f, 0f, 3f));
        Run(3f);
        Assert.Equal(1f, pc.transform.localScale.x, 3);
        Assert.True(Camera.main.transform.position.y > 1.4f);
        Assert.False(Camera.main.GetComponent<Lens>().enabled);
        Assert.Equal(vaseSize, vase.transform.localScale.x, 3);
        Assert.Equal(1f, enemyBody.localScale.x, 3);

        Near();
        Run(2f);
        // Shrinking them again and switching to the shop restores full size within 12 frames.
        RunManager.instance.levelCurrent.kind = Level.Kind.Shop;
        Run(0.2f);
        Assert.Equal(1f, pc.transform.localScale.x, 3);
        Assert.Equal(vaseSize, vase.transform.localScale.x, 3);
        Assert.Equal(1f, enemyBody.localScale.x, 3);
    }

    [Fact]
    public void DroppedOntoTheLoopThePlayerDivesFloatsFarAwayAndWhenItIsMovedComesBackBesideItTellingTheOthers()
    {
        LoopBody loop = LevelWithLoop();
        PhotonNetwork.OfflineMode = false;
        PlayerAvatar me = SemiFunc.PlayerAvatarLocal();
        PlayerAvatar other = World.OtherPlayer("76561190000000002", new Vector3(-3f, 0f, 3f));
        PlayerController pc = PlayerController.instance;
        Vector3 at = loop.Center;
        int sent = PhotonNetwork.Sent.Count;
        // The player starts 1 m above the loop's centre.
        pc.transform.position = pc.rb.position = at + Vector3.up;
        Run(0.6f);
        // After 0.6 s the player is diving and the Burst view is on; after one more second they
        // are inside, within 3 m of (900, 600, 900), with one Cloud.
        Assert.True(Atoms.Diving);
        Assert.True(Camera.main.GetComponent<Burst>().enabled, "the view blurs toward the loop");
        Run(1f);
        Assert.True(Atoms.Inside);
        Assert.True(Vector3.Distance(pc.transform.position, new Vector3(900f, 600f, 900f)) < 3f);
        Assert.Single(Object.FindObjectsOfType<Cloud>());
        // Exactly one event whose content is the player's steamID is sent, and it goes to the
        // other players.
        var moved = Assert.Single(PhotonNetwork.Sent.Skip(sent), e => e.Content as string == me.steamID);
        Assert.Equal(ReceiverGroup.Others, moved.Receivers);

        Run(3f);
        Assert.True(Vector3.Distance(pc.transform.position, new Vector3(900f, 600f, 900f)) < 6f, "it floats about the place");
        Assert.Equal(1f, pc.transform.localScale.x, 3);
        sent = PhotonNetwork.Sent.Count;
        // Moving the item 2 m along x must bring the player out within 4.5 s and remove the Cloud.
        loop.Grab.rb.position = loop.transform.position = at + Vector3.right * 2f;
        Run(4.5f);
        Assert.False(Atoms.Inside);
        Vector3 flat = pc.transform.position - at;
        flat.y = 0f;
        // flat is the offset from the loop's first centre, with height dropped; its length must be
        // 0.3–0.6 m.
        Assert.InRange(flat.magnitude, 0.3f, 0.6f);
        Assert.Empty(Object.FindObjectsOfType<Cloud>());
        // Coming back sends one more steamID event.
        Assert.Single(PhotonNetwork.Sent.Skip(sent), e => e.Content as string == me.steamID);

        // Where another player's dive is heard of, their avatar is drawn where they went at once.
        PhotonNetwork.Deliver(moved.Code, other.steamID);
        Assert.True(AvatarSnap.Active(other));
    }

    [Fact]
    public void OnlyADropFromHighEnoughDivesNoneForSixSecondsAfterComingBackAndDeathCutsAStayShort()
    {
        LoopBody loop = LevelWithLoop();
        PlayerAvatar me = SemiFunc.PlayerAvatarLocal();
        PlayerController pc = PlayerController.instance;
        // Drop puts the player that height above the centre and runs 1.6 s.
        void Drop(float height)
        {
            pc.transform.position = pc.rb.position = loop.Center + Vector3.up * height;
            Run(1.6f);
        }
        // 0.4 m is too low to dive, while 1 m leads inside.
        Drop(0.4f);
        Assert.False(Atoms.Diving || Atoms.Inside, "0.4 m above its middle is not high enough");
        Drop(1f);
        Assert.True(Atoms.Inside);

        Run(2f);
        loop.Grab.rb.position = loop.transform.position += Vector3.right * 2f;
        Run(4.5f);
        Assert.False(Atoms.Inside);
        // A drop 1.6 s after coming back does not dive. After 5 s more, 6.6 s in all, it does.
        Drop(1f);
        Assert.False(Atoms.Diving || Atoms.Inside, "just back");
        Run(5f);
        Drop(1f);
        Assert.True(Atoms.Inside);

        // Disabling the player, as on death, brings them out within 0.2 s, removes the Cloud and
        // turns gravity back on.
        me.isDisabled = true;
        Run(0.2f);
        Assert.False(Atoms.Inside);
        Assert.Empty(Object.FindObjectsOfType<Cloud>());
        Assert.True(pc.rb.useGravity);
    }

    [Fact]
    public void TheHostRollsTheLoopForSomeLevelsAndPutsItOnceOnASmallSpotAwayFromPlayers()
    {
        LoopBody loop = LevelWithLoop();
        // The loop sits within 0.3 m of a Small valuable volume and more than 8 m from every
        // player. After 20 s there is still exactly one.
        Assert.Contains(Object.FindObjectsOfType<ValuableVolume>(), v => v.VolumeType == ValuableVolume.Type.Small
            && Vector3.Distance(v.transform.position, loop.Center) < 0.3f);
        Assert.All(SemiFunc.PlayerGetAll(), p => Assert.True(Vector3.Distance(p.transform.position, loop.Center) > 8f));
        Run(20f);
        Assert.Single(LoopBody.All);

        // A level started with seed 1 gets no loop, even after 10 s.
        StartLevel(1);
        Run(10f);
        Assert.Empty(LoopBody.All);
    }

    [Fact]
    public void InTheFieldSoundsRiseAndQuietenBlastsShrinkAndAShrunkenEnemyMustComeCloserToBite()
    {
        LoopBody loop = LevelWithLoop();
        // A one-second clip at 44100 samples a second.
        var sound = new Sound { Sounds = new[] { AudioClip.Create("call", 44100, 1, 44100, false) } };
        // 0.5 m from the centre the sound plays above 1.5 pitch and below full volume; at 4 m the
        // pitch is unchanged at 1.
        AudioSource near = sound.Play(loop.Center + Vector3.right * 0.5f);
        Assert.True(near.pitch > 1.5f && near.volume < 1f);
        AudioSource far = sound.Play(loop.Center + Vector3.right * 4f);
        Assert.Equal(1f, far.pitch);
        // A blast of size 2 at the centre comes out at 0.5.
        ParticlePrefabExplosion blast = new GameObject("x").AddComponent<ParticleScriptExplosion>().Spawn(loop.Center, 2f, 10, 10);
        Assert.Equal(0.5f, blast.explosionSize);

        PlayerAvatar me = SemiFunc.PlayerAvatarLocal();
        PlayerController pc = PlayerController.instance;
        Enemy enemy = Stock(out _).Enemy;
        // Speed 0 holds the enemy at its spot, 1.1 m along z at floor height, while it shrinks for
        // 2 s.
        enemy.GetComponent<UnityEngine.AI.NavMeshAgent>().speed = 0f;
        Vector3 spot = loop.Center + new Vector3(0f, -loop.Center.y, 1.1f);
        enemy.NavMeshAgent.Warp(spot);
        Run(2f);
        // With the player 1 m away, a 2 s chase does no damage; at 0.5 m a bite lands within 1.5
        // s.
        pc.transform.position = pc.rb.position = spot + Vector3.forward;
        enemy.SetChaseTarget(me);
        Run(2f);
        Assert.Equal(100, me.playerHealth.health);
        pc.transform.position = pc.rb.position = spot + Vector3.forward * 0.5f;
        Run(1.5f);
        Assert.True(me.playerHealth.health < 100);
    }
}
