using System.Linq;
using Pridedex.Loop;
using UnityEngine;
using Xunit;
using static Pridedex.Tests.Patched;

namespace Pridedex.Tests;

[Collection("engine")]
public class LoopTests
{
    /// <summary>A level where the host rolled the loop item (seed 4 on the host's level), run until it lies on the floor.</summary>
    private static LoopBody LevelWithLoop()
    {
        Patched.Fresh();
        Random.InitState(4);
        World.StartRun(1);
        Run(7f);
        foreach (EnemyParent stock in EnemyDirector.instance.enemiesSpawned)
            if (stock.Enemy.HasVision) stock.Enemy.Vision.DisableVision(300f);
        return Assert.Single(LoopBody.All);
    }

    [Fact]
    public void NearTheLoopThePlayerAnObjectAndAnEnemyShrinkAwayTheyGrowBackAndLeavingTheLevelRestoresThem()
    {
        LoopBody loop = LevelWithLoop();
        PlayerController pc = PlayerController.instance;
        PhysGrabObject vase = Object.FindObjectsOfType<ValuableObject>().First(v => v.GetComponent<LoopBody>() == null).GetComponent<PhysGrabObject>();
        Enemy enemy = EnemyDirector.instance.enemiesSpawned.First(p => p.enemyName.StartsWith("Enemy - Stock")).Enemy;
        Transform enemyBody = enemy.GetComponentInParent<EnemyParent>().EnableObject.transform.GetChild(0);
        float vaseSize = vase.transform.localScale.x;
        void Near()
        {
            pc.transform.position = pc.rb.position = loop.Center + new Vector3(1.2f, -loop.Center.y, 0f);
            vase.transform.position = vase.rb.position = loop.Center + new Vector3(-0.6f, 0.3f, 0f);
            enemy.NavMeshAgent.Warp(loop.Center + new Vector3(0f, -loop.Center.y, 1.2f));
        }
        Near();
        Run(2f);
        Assert.InRange(pc.transform.localScale.x, 0.1f, 0.7f);
        Assert.True(Camera.main.transform.position.y < 1f, "the eye comes down with the body");
        Assert.InRange(vase.transform.localScale.x / vaseSize, Field.Min, 0.6f);
        Assert.True(enemyBody.localScale.x < 0.9f);

        pc.transform.position = pc.rb.position = new Vector3(0f, 0f, -2f);
        vase.transform.position = vase.rb.position = new Vector3(0f, 0.3f, 3f);
        enemy.NavMeshAgent.Warp(new Vector3(12f, 0f, 3f));
        Run(3f);
        Assert.Equal(1f, pc.transform.localScale.x, 3);
        Assert.True(Camera.main.transform.position.y > 1.4f);
        Assert.Equal(vaseSize, vase.transform.localScale.x, 3);
        Assert.Equal(1f, enemyBody.localScale.x, 3);

        Near();
        Run(2f);
        RunManager.instance.levelCurrent.kind = Level.Kind.Shop;
        Run(0.2f);
        Assert.Equal(1f, pc.transform.localScale.x, 3);
        Assert.Equal(vaseSize, vase.transform.localScale.x, 3);
        Assert.Equal(1f, enemyBody.localScale.x, 3);
    }
}
