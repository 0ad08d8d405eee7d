/*
 * Builds a bare RunManager and EnemyDirector on one GameObject, with one "easy" setup in the
 * difficulty-1 pool and one "hard" in difficulty 3, then calls AmountSetup under SpawnPatch. The
 * tests check that SpawnPatch's markers replace enemies in the chosen list, that the pools come
 * back unchanged even when AmountSetup throws, and that the Visitor and Vaper setups are added to
 * the run's spawned list exactly when their marker is picked.
 */
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using Xunit;

namespace Pridedex.Tests;

[Collection("engine")]
public class SpawnPatchTests
{
    private static EnemySetup Setup(string name)
    {
        EnemySetup s = ScriptableObject.CreateInstance<EnemySetup>();
        s.name = name;
        return s;
    }

    private static (EnemyDirector director, RunManager run, EnemySetup easy, EnemySetup hard) Level(int levelsCompleted)
    {
        Patched.Fresh();
        GameObject go = new("director");
        RunManager run = go.AddComponent<RunManager>();
        // With 0 completed levels the Visitor marker is never picked, per the second test.
        run.levelsCompleted = levelsCompleted;
        EnemyDirector d = go.AddComponent<EnemyDirector>();
        EnemySetup easy = Setup("easy"), hard = Setup("hard");
        d.enemiesDifficulty1.Add(easy);
        d.enemiesDifficulty3.Add(hard);
        return (d, run, easy, hard);
    }

    [Fact]
    public void AmountSetupPicksTheMarkersLikeEnemiesAndTakesThemOut()
    {
        var (d, run, easy, hard) = Level(1);
        bool visitorSeen = false, visitorMissed = false, vaperSeen = false;
        for (int seed = 0; seed < 40; seed++)
        {
            // Seeding each pass makes its random picks repeat from run to run.
            Random.InitState(seed);
            int spawnedBefore = run.enemiesSpawned.Count;
            d.AmountSetup();

            // The pools hold only their own setup afterwards, so any marker put in was taken back
            // out.
            Assert.Equal(new[] { easy }, d.enemiesDifficulty1);
            Assert.Equal(new[] { hard }, d.enemiesDifficulty3);
            Assert.All(d.enemyList.Concat(d.enemyListCurrent), s => Assert.True(s == easy || s == hard));
            // Selected is true exactly when hard is missing from enemyList, so the Visitor marker
            // takes the difficulty-3 slot; GuestSelected likewise takes the difficulty-1 slot.
            Assert.Equal(SpawnPatch.Selected, !d.enemyList.Contains(hard));
            Assert.Equal(SpawnPatch.GuestSelected, !d.enemyList.Contains(easy));
            Assert.Equal(d.enemyList.Count, d.totalAmount);
            List<string> added = run.enemiesSpawned.Skip(spawnedBefore).Select(s => s.name).ToList();
            Assert.Equal(SpawnPatch.Selected, added.Contains("Enemy - Visitor"));
            Assert.Equal(SpawnPatch.GuestSelected, added.Contains("Enemy - Vaper"));

            visitorSeen |= SpawnPatch.Selected;
            visitorMissed |= !SpawnPatch.Selected;
            vaperSeen |= SpawnPatch.GuestSelected;
        }
        // Across 40 seeds the Visitor must be both picked and missed and the Vaper picked at least
        // once, so a patch that always or never picks cannot pass.
        Assert.True(visitorSeen && visitorMissed && vaperSeen);
    }

    [Fact]
    public void VisitorWaitsForACompletedLevelAndEmptyPoolsGetNoMarker()
    {
        var (d, _, easy, _) = Level(0);
        // An empty difficulty-1 pool must get no Vaper marker, while the 0 completed levels rule
        // out the Visitor.
        d.enemiesDifficulty1.Clear();
        for (int seed = 0; seed < 20; seed++)
        {
            Random.InitState(seed);
            d.AmountSetup();
            Assert.False(SpawnPatch.Selected);
            Assert.False(SpawnPatch.GuestSelected);
            Assert.Empty(d.enemiesDifficulty1);
        }
        Assert.DoesNotContain(easy, d.enemyList);
    }

    [Fact]
    public void MarkersLeaveThePoolsWhenAmountSetupThrows()
    {
        var (d, _, easy, hard) = Level(1);
        // A null enemyList makes AmountSetup throw partway, testing that the markers are still
        // removed from the pools.
        d.enemyList = null;
        Assert.ThrowsAny<System.Exception>(() => d.AmountSetup());
        Assert.Equal(new[] { easy }, d.enemiesDifficulty1);
        Assert.Equal(new[] { hard }, d.enemiesDifficulty3);
    }
}
