using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using Photon.Pun;
using Pridedex.Entity;
using UnityEngine;
using Xunit;

namespace Pridedex.Tests;

[Collection("engine")]
public class EntityTests
{
    /// <summary>A level where AmountSetup picked the creature (seed 3 on the host's level).</summary>
    private static EntityDirector LevelWithCreature()
    {
        Patched.Fresh();
        Random.InitState(3);
        World.StartRun(1);
        Assert.True(SpawnPatch.Selected);
        return EntityDirector.Instance;
    }

    private static void Run(float seconds, System.Action<int> each = null)
    {
        for (int f = 0; f < seconds * 60f; f++)
        {
            Engine.Tick(1f / 60f);
            each?.Invoke(f);
        }
    }

    [Fact]
    public void CreatureLuresAPlayerAtItsPaintingAndCarriesThemIntoItsDimension()
    {
        EntityDirector director = LevelWithCreature();
        int sent = PhotonNetwork.Sent.Count;
        Run(4f);
        Assert.True(Object.FindObjectsOfType<EntityPainting>().Length >= 2);
        Assert.NotNull(EntityDimension.Instance);
        Assert.Equal(BState.Lurk, EntityAI.Current.State);
        Assert.Contains(PhotonNetwork.Sent.GetRange(sent, PhotonNetwork.Sent.Count - sent), e => e.Content is object[] d && d.Length == 7 && (byte)d[0] == 0);

        // The local player stands in front of the original painting; after the level's cooldown it climbs out.
        EntityDirector.SiteInfo site = director.Site;
        PlayerController pc = PlayerController.instance;
        pc.transform.position = pc.rb.position = new Vector3(site.A.x, 0f, site.A.z) - site.Dir * 1.5f;
        var states = new List<BState>();
        Run(30f, _ => { if (states.Count == 0 || states[^1] != EntityAI.Current.State) states.Add(EntityAI.Current.State); });

        Assert.Equal(new[] { BState.Lurk, BState.ClimbOut, BState.Stalk, BState.Grab, BState.Carry, BState.ClimbIn, BState.Guard }, states);
        Assert.True(director.InDimension(SemiFunc.PlayerAvatarLocal().transform.position));
        Assert.True(director.AnyPlayerInDimension);
    }

    private static EntityPainting Original() =>
        Object.FindObjectsOfType<EntityPainting>().Single(p => p.CanvasMat.mainTexture == EntityAssets.Painting);

    /// <summary>The engine's collision message: a grabbable object hits the painting's hitbox.</summary>
    private static void Hit(EntityPainting painting, float speed)
    {
        Collider thing = Object.FindObjectsOfType<PhysGrabObject>().First(p => p.GetComponent<ValuableObject>() != null).GetComponent<Collider>();
        PaintingHitRelay relay = painting.Hitbox.GetComponent<PaintingHitRelay>();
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
}
