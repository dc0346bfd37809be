// Stand-in for the mod com.sample.witch, written for this project: like a mod that adds an enemy, it builds a
// witch prefab (EnemyParent, Enemy, EnemyHealth, its own EnemyWitch behaviour with a Start, renderers, a
// PhotonView), registers its EnemySetup with REPOLib and puts it into each level's difficulty pools.
using BepInEx;
using UnityEngine;

namespace SampleWitch
{
    [BepInPlugin("com.sample.witch", "Sample Witch", "1.0.0")]
    [BepInDependency("REPOLib")]
    public class WitchPlugin : BaseUnityPlugin
    {
        public static EnemySetup WitchSetup;

        private void Awake()
        {
            if (WitchSetup == null)
            {
                GameObject prefab = EnemyPrefabs.Build<EnemyWitch>("Enemy - Witch", "Witch", 1.9f, new Color(0.35f, 0.1f, 0.45f), 120, 25);
                WitchSetup = EnemyPrefabs.Setup("Enemy - Witch", prefab);
                Object.DontDestroyOnLoad(prefab);
                REPOLib.Modules.Enemies.RegisterEnemy(WitchSetup);
            }
            GameWorld.LevelLoading += director =>
            {
                director.enemiesDifficulty2.Add(WitchSetup);
                director.enemiesDifficulty3.Add(WitchSetup);
            };
            Logger.LogInfo("Witch enemy registered.");
        }
    }
}

/// The witch: a moment after it spawns it walks a slow circle from where it spawned, and stands still while stunned.
/// Like the game's enemies it sits in the global namespace, where the plug-in looks it up by its bare name.
public class EnemyWitch : MonoBehaviour, IEnemyBrain
{
    public Enemy enemy;
    public float walkSpeed = 1.2f;
    public bool started;
    private Vector3 _center;
    private float _angle;
    private float _walkFrom;
    public const float SpawnSeconds = 1.5f;

    public string StateName => started && Time.time >= _walkFrom ? "Walk" : "Spawn";
    void IEnemyBrain.Spawned() { _center = transform.position + transform.right * 2f; _angle = Mathf.Atan2(-transform.right.z, -transform.right.x); _walkFrom = Time.time + SpawnSeconds; }
    void IEnemyBrain.Died() { }
    void IEnemyBrain.Seen(PlayerAvatar player) { }

    private void Start()
    {
        enemy = GetComponent<Enemy>();
        started = true;
    }

    private void Update()
    {
        // It stands where it spawned for a moment, like the game's enemies in their spawn state.
        if (enemy == null || enemy.Health.dead || !enemy.EnemyParent.Spawned || enemy.IsStunned() || Time.time < _walkFrom) return;
        Vector3 before = transform.position;
        _angle += walkSpeed / 2f * Time.deltaTime;
        transform.position = _center + new Vector3(Mathf.Cos(_angle), 0f, Mathf.Sin(_angle)) * 2f;
        Vector3 step = transform.position - before;
        if (step.sqrMagnitude > 1e-8f) transform.rotation = Quaternion.LookRotation(step);
    }
}
