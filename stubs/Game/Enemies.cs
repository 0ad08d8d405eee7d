// Stand-in for the game's enemy director and enemy setups. AmountSetup does the game's part in
// small: from each difficulty pool that has setups it picks one whose level condition the run
// meets, records it in the lists, and counts the total.
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using UnityEngine;

public class EnemySetup : ScriptableObject
{
    public enum Status { Spawn, Disabled }
    public Status status;
    public List<PrefabRef> spawnObjects = new();
    public bool levelsCompletedCondition;
    public int levelsCompletedMin;
    public int levelsCompletedMax;
    public int runsPlayed;
}

public class EnemyDirector : MonoBehaviour
{
    public static EnemyDirector instance;
    public List<EnemySetup> enemiesDifficulty1 = new();
    public List<EnemySetup> enemiesDifficulty2 = new();
    public List<EnemySetup> enemiesDifficulty3 = new();
    public List<EnemySetup> enemyList = new();
    public List<EnemySetup> enemyListCurrent = new();
    public int totalAmount;

    private void Awake() => instance = this;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void AmountSetup()
    {
        enemyList.Clear();
        enemyListCurrent.Clear();
        int done = RunManager.instance != null ? RunManager.instance.levelsCompleted : 0;
        foreach (List<EnemySetup> pool in new[] { enemiesDifficulty1, enemiesDifficulty2, enemiesDifficulty3 })
        {
            EnemySetup[] open = pool.Where(s => s.status == EnemySetup.Status.Spawn && (!s.levelsCompletedCondition
                || done >= s.levelsCompletedMin && (s.levelsCompletedMax <= 0 || done <= s.levelsCompletedMax))).ToArray();
            if (open.Length == 0) continue;
            EnemySetup pick = open[Random.Range(0, open.Length)];
            enemyList.Add(pick);
            enemyListCurrent.Add(pick);
        }
        totalAmount = enemyList.Count;
    }
}
