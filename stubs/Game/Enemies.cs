// Stand-in for the game's enemy framework (Assembly-CSharp), written for this project from the plug-in's
// look-ups and patch targets: setups and prefab references, the enemy parent (spawn, despawn, respawn, death
// drop), health, vision, the physics body, hurt colliders, valuables and the Bang explosion. Plain rules only.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using Photon.Pun;
using UnityEngine;

public class EnemySetup : ScriptableObject
{
    public List<PrefabRef> spawnObjects = new List<PrefabRef>();
}

[Serializable]
public class PrefabRef
{
    [SerializeField] private GameObject prefab;
    [SerializeField] private string resourcePath;
    public PrefabRef() { }
    public PrefabRef(string path, GameObject prefab) { resourcePath = path; this.prefab = prefab; }
    public GameObject Prefab => prefab;
    public string ResourcePath => resourcePath;
}

/// What the game's own code calls on an enemy's behaviour (Runner, Hunter, Oogly, a mod's enemy).
public interface IEnemyBrain
{
    void Spawned();
    void Died();
    void Seen(PlayerAvatar player);
    string StateName { get; }
}

public class EnemyParent : MonoBehaviour
{
    public string enemyName = "Enemy";
    public object enemyNameLocalized;
    public Enemy Enemy;
    public GameObject EnableObject;
    public float SpawnedTimer;
    public float DespawnedTimer;
    public bool Spawned;
    public Vector3 SpawnPosition;
    public bool StartDespawned;
    private float _timerPausedUntil;
    public const float SpawnedSeconds = 300f;
    public const float RespawnSeconds = 12f;

    /// The spawn the game runs when an enemy is placed or respawns: visible again, full health, OnSpawn.
    public void Spawn(Vector3 position)
    {
        SpawnPosition = position;
        Spawned = true;
        SpawnedTimer = SpawnedSeconds;
        EnableObject.SetActive(true);
        Enemy.transform.position = position;
        Enemy.transform.rotation = transform.rotation;
        Enemy.Health.ResetHealth();
        Enemy.CurrentState = EnemyState.Spawn;
        Enemy.Brain?.Spawned();
        Debug.Log("[EnemyParent] " + enemyName + " spawned at " + position + ".");
    }

    public void Despawn()
    {
        if (!Spawned) return;
        Spawned = false;
        Enemy.CurrentState = EnemyState.Despawn;
        DespawnedTimer = RespawnSeconds;
        EnableObject.SetActive(false);
        Debug.Log("[EnemyParent] " + enemyName + " despawned.");
    }

    public void SpawnedTimerPause(float time) => _timerPausedUntil = Mathf.Max(_timerPausedUntil, Time.time + time);

    /// The death path of every enemy: the parent's part, then the essence drop a moment later.
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void OnDeath()
    {
        Invoke(nameof(SpawnValuable), 0.5f);
        Invoke(nameof(Despawn), 1.5f);
    }

    /// Creates the death essence near the enemy.
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void SpawnValuable() => Enemy.Health.SpawnValuable();

    private bool _setupDone;

    private void Update()
    {
        if (!SemiFunc.IsMasterClientOrSingleplayer()) return;
        // A placed enemy spawns on its first frame, once all its components have started (or waits despawned).
        if (!_setupDone)
        {
            _setupDone = true;
            if (StartDespawned) DespawnedTimer = RespawnSeconds;
            else Spawn(SpawnPosition);
        }
        else if (Spawned)
        {
            if (Time.time >= _timerPausedUntil) SpawnedTimer -= Time.deltaTime;
            if (SpawnedTimer <= 0f) Despawn();
        }
        else if (DespawnedTimer > 0f)
        {
            DespawnedTimer -= Time.deltaTime;
            if (DespawnedTimer <= 0f) Spawn(SpawnPosition);
        }
    }
}

public enum EnemyState { Spawn, Roaming, ChaseBegin, Chase, Stunned, Despawn, Dead }

public class Enemy : MonoBehaviour
{
    public EnemyState CurrentState = EnemyState.Spawn;
    public EnemyParent EnemyParent;
    public EnemyRigidbody Rigidbody;
    public EnemyNavMeshAgent NavMeshAgent;
    public EnemyHealth Health;
    public EnemyVision Vision;
    public EnemyStateInvestigate StateInvestigate;
    public bool HasStateInvestigate;
    public Transform CenterTransform;
    public MonoBehaviour BrainBehaviour;
    private float _stunnedUntil = -1f;

    public IEnemyBrain Brain => BrainBehaviour as IEnemyBrain;
    public bool IsStunned() => Time.time < _stunnedUntil && CurrentState != EnemyState.Dead;
    public void Stun(float seconds)
    {
        _stunnedUntil = Time.time + seconds;
        CurrentState = EnemyState.Stunned;
    }

    private void Update()
    {
        if ((CurrentState == EnemyState.Stunned && !IsStunned()) || CurrentState == EnemyState.Spawn) CurrentState = EnemyState.Roaming;
    }
}

public class EnemyNavMeshAgent : MonoBehaviour
{
    public float speed = 3f;
    public Vector3 Destination;
    public bool isStopped { get; set; }
    public void Resume() => isStopped = false;
    public void SetDestination(Vector3 destination) => Destination = destination;

    /// Moves the enemy toward its destination on the floor; returns the distance left.
    public float Step(float moveSpeed)
    {
        Vector3 position = transform.position;
        Vector3 target = new Vector3(Destination.x, position.y, Destination.z);
        if (!isStopped) transform.position = Vector3.MoveTowards(position, target, moveSpeed * Time.deltaTime);
        Vector3 flat = target - position;
        if (flat.sqrMagnitude > 0.0001f) transform.rotation = Quaternion.LookRotation(flat);
        return Vector3.Distance(transform.position, target);
    }
}

public class EnemyHealth : MonoBehaviour
{
    public int health = 100;
    public int healthCurrent = 100;
    public bool dead;
    public int spawnValuableCurrent;
    public Enemy enemy;
    public PhotonView photonView;

    public void ResetHealth()
    {
        healthCurrent = health;
        dead = false;
    }

    /// Damage from any source; the host applies it and every client hears of it through HurtRPC.
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Hurt(int _damage, Vector3 _hurtDirection)
    {
        if (dead || _damage <= 0) return;
        if (photonView != null && photonView.ViewID != 0) photonView.RPC(nameof(HurtRPC), RpcTarget.All, _damage, _hurtDirection);
        else HurtRPC(_damage, _hurtDirection);
    }

    [PunRPC]
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void HurtRPC(int _damage, Vector3 _hurtDirection)
    {
        if (dead) return;
        healthCurrent = Mathf.Max(0, healthCurrent - _damage);
        Debug.Log("[EnemyHealth] " + enemy.EnemyParent.enemyName + " took " + _damage + " damage, health " + healthCurrent + ".");
        if (healthCurrent <= 0 && SemiFunc.IsMasterClientOrSingleplayer()) Death();
    }

    private void Death()
    {
        dead = true;
        enemy.CurrentState = EnemyState.Dead;
        Debug.Log("[EnemyHealth] " + enemy.EnemyParent.enemyName + " died.");
        enemy.Brain?.Died();
        enemy.EnemyParent.OnDeath();
    }

    /// The essence: a sellable valuable that appears where the enemy died.
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void SpawnValuable()
    {
        Vector3 at = (enemy.CenterTransform != null ? enemy.CenterTransform.position : enemy.transform.position + Vector3.up) + Vector3.up * 0.3f;
        GameObject orb = GameObject.CreatePrimitive(PrimitiveType.Sphere);
        orb.name = "Enemy Valuable (Essence)";
        orb.transform.position = at;
        orb.transform.localScale = Vector3.one * 0.4f;
        orb.AddComponent<Rigidbody>();
        ValuableObject valuable = orb.AddComponent<ValuableObject>();
        valuable.dollarValueOriginal = 1000f + UnityEngine.Random.Range(0, 500);
        spawnValuableCurrent++;
        Debug.Log("[EnemyHealth] " + enemy.EnemyParent.enemyName + " dropped its essence at " + at + ".");
    }
}

public class EnemyVision : MonoBehaviour
{
    public Dictionary<int, bool> VisionTriggered = new Dictionary<int, bool>();
    public PlayerAvatar onVisionTriggeredPlayer;
    public Enemy enemy;
    public float VisionDistance = 15f;
    private readonly HashSet<int> _inSight = new HashSet<int>();
    private float _nextRetrigger;

    public void PlayerAdded(int photonID)
    {
        if (!VisionTriggered.ContainsKey(photonID)) VisionTriggered[photonID] = false;
    }

    private void Update()
    {
        if (!SemiFunc.IsMasterClientOrSingleplayer() || GameDirector.instance == null || enemy.IsStunned()) return;
        foreach (PlayerAvatar player in GameDirector.instance.PlayerList)
        {
            if (player == null) continue;
            int id = player.photonView.ViewID;
            bool sees = !player.isDisabled && CanSee(player);
            if (sees && !_inSight.Contains(id))
            {
                _inSight.Add(id);
                VisionTriggered[id] = true;
                onVisionTriggeredPlayer = player;
                enemy.Brain?.Seen(player);
            }
            else if (!sees && _inSight.Remove(id)) VisionTriggered[id] = false;
            else if (sees && Time.time >= _nextRetrigger)
            {
                onVisionTriggeredPlayer = player;
                enemy.Brain?.Seen(player);
            }
        }
        if (Time.time >= _nextRetrigger) _nextRetrigger = Time.time + 1f;
    }

    /// In range, and no solid collider (other than this enemy's or the player's) between eyes and chest.
    public bool CanSee(PlayerAvatar player)
    {
        Vector3 eye = transform.position + Vector3.up * 1.2f;
        Vector3 chest = player.transform.position + Vector3.up * 1.2f;
        Vector3 delta = chest - eye;
        float distance = delta.magnitude;
        if (distance > VisionDistance) return false;
        if (distance < 0.01f) return true;
        foreach (RaycastHit hit in Physics.RaycastAll(eye, delta / distance, distance, ~0, QueryTriggerInteraction.Ignore))
        {
            if (hit.collider.transform.IsChildOf(enemy.EnemyParent.transform) || hit.collider.transform.IsChildOf(player.transform)) continue;
            return false;
        }
        return true;
    }
}

public class EnemyStateInvestigate : MonoBehaviour
{
    public Enemy enemy;
}

public class EnemyRigidbody : MonoBehaviour
{
    public Rigidbody rb;
    public PhysGrabObject physGrabObject;
    public Enemy enemy;
    public float BodyHeight = 1f;
    public float StunTilt = 35f;

    /// The physics body follows the enemy, and tips over while the enemy is stunned.
    private void LateUpdate()
    {
        if (enemy == null) return;
        transform.position = enemy.transform.position + Vector3.up * (BodyHeight * 0.5f);
        transform.rotation = enemy.transform.rotation * (enemy.IsStunned() ? Quaternion.Euler(StunTilt, 0f, 0f) : Quaternion.identity);
    }
}

public class PhysGrabObject : MonoBehaviour
{
    public Rigidbody rb;
}

public class HurtCollider : MonoBehaviour
{
    public bool playerLogic = true;
    public int playerDamage = 30;
    public bool playerKill = true;
    public int playerTumbleImpactHurtDamage = 10;
    public float playerTumbleImpactHurtTime = 1f;
    public MonoBehaviour enemyBrain;
    private readonly HashSet<PlayerAvatar> _hitThisActivation = new HashSet<PlayerAvatar>();

    private void OnEnable() => _hitThisActivation.Clear();

    /// While active, hurts each player whose body it touches, once per activation.
    private void Update()
    {
        if (!SemiFunc.IsMasterClientOrSingleplayer() || GameDirector.instance == null) return;
        Collider own = GetComponent<Collider>();
        if (own == null) return;
        foreach (PlayerAvatar player in GameDirector.instance.PlayerList)
        {
            if (player == null || player.isDisabled || _hitThisActivation.Contains(player)) continue;
            Collider body = player.GetComponent<Collider>();
            if (body == null || !own.bounds.Intersects(body.bounds)) continue;
            _hitThisActivation.Add(player);
            PlayerHurt(player);
        }
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void PlayerHurt(PlayerAvatar _player)
    {
        if (!playerLogic || playerDamage <= 0 || _player == null) return;
        _player.playerHealth.HurtOther(playerDamage, transform.position, false, -1, false);
    }
}

public class ValuableObject : MonoBehaviour
{
    public float dollarValueOriginal = 1000f;
    public float dollarValueCurrent;
    private void Start() => dollarValueCurrent = dollarValueOriginal;
}

public class EnemyBang : MonoBehaviour
{
    public ParticleScriptExplosion particleScriptExplosion;
}

public class ParticleScriptExplosion : MonoBehaviour
{
    public float explosionSize = 1f;
    public Color explosionColor = new Color(1f, 0.6f, 0.2f);
    public PhotonView photonView;

    /// The game's explosion: a short-lived effect, force, and damage to players and enemies in range.
    public void Spawn(Vector3 position, float size, int damage, int enemyDamage, float forceMulti, bool onlyParticleEffect, bool disableSound, float shakeMultiplier)
    {
        GameObject effect = new GameObject("Explosion Effect");
        effect.transform.position = position;
        effect.transform.localScale = Vector3.one * size * explosionSize;
        UnityEngine.Object.Destroy(effect, 1f);
        Debug.Log("[ParticleScriptExplosion] Spawn at " + position + " size " + size + " damage " + damage + " enemyDamage " + enemyDamage + ".");
        if (damage <= 0 || GameDirector.instance == null) return;
        foreach (PlayerAvatar player in GameDirector.instance.PlayerList)
            if (player != null && Vector3.Distance(player.transform.position, position) <= size)
                player.playerHealth.HurtOther(damage, position, false, -1, false);
    }
}

/// Builds the game's enemy prefabs: root (EnemyParent) / Enable / Controller (PhotonView, Enemy, the brain,
/// EnemyHealth, EnemyVision, EnemyStateInvestigate, agent) with Visuals, Feet, Hurt Collider and the physics
/// body (Rigidbody) under it. Prefabs are inactive.
public static class EnemyPrefabs
{
    public static EnemySetup Setup(string name, GameObject prefab)
    {
        EnemySetup setup = ScriptableObject.CreateInstance<EnemySetup>();
        setup.name = name;
        setup.spawnObjects.Add(new PrefabRef("Enemies/" + prefab.name, prefab));
        return setup;
    }

    public static GameObject Build<TBrain>(string name, string displayName, float height, Color color, int health, int damage) where TBrain : MonoBehaviour, IEnemyBrain
    {
        GameObject root = new GameObject(name);
        root.SetActive(false);
        EnemyParent parent = root.AddComponent<EnemyParent>();
        parent.enemyName = displayName;
        parent.enemyNameLocalized = displayName;

        GameObject enable = Child(root, "Enable");
        parent.EnableObject = enable;
        GameObject controller = Child(enable, "Controller");
        PhotonView view = controller.AddComponent<PhotonView>();
        Enemy enemy = controller.AddComponent<Enemy>();
        parent.Enemy = enemy;
        enemy.EnemyParent = parent;
        enemy.NavMeshAgent = controller.AddComponent<EnemyNavMeshAgent>();
        enemy.Health = controller.AddComponent<EnemyHealth>();
        enemy.Health.health = enemy.Health.healthCurrent = health;
        enemy.Health.enemy = enemy;
        enemy.Health.photonView = view;
        enemy.Vision = controller.AddComponent<EnemyVision>();
        enemy.Vision.enemy = enemy;
        enemy.StateInvestigate = controller.AddComponent<EnemyStateInvestigate>();
        enemy.StateInvestigate.enemy = enemy;
        enemy.HasStateInvestigate = true;
        enemy.CenterTransform = Child(controller, "Center").transform;
        enemy.CenterTransform.localPosition = new Vector3(0f, height * 0.5f, 0f);

        GameObject visuals = Child(controller, "Visuals");
        Part(visuals, "Body", new Vector3(0f, height * 0.4f, 0f), new Vector3(0.6f, height * 0.8f, 0.45f), color);
        Part(visuals, "Head", new Vector3(0f, height * 0.9f, 0f), new Vector3(0.4f, height * 0.2f, 0.4f), color);
        Child(controller, "Feet");

        GameObject hurt = Child(controller, "Hurt Collider");
        hurt.transform.localPosition = new Vector3(0f, height * 0.5f, 0.7f);
        BoxCollider hurtBox = hurt.AddComponent<BoxCollider>();
        hurtBox.isTrigger = true;
        hurtBox.size = new Vector3(1.2f, height, 1.4f);
        HurtCollider hurtCollider = hurt.AddComponent<HurtCollider>();
        hurtCollider.playerDamage = damage;
        hurt.SetActive(false);

        GameObject body = Child(controller, "Rigidbody");
        EnemyRigidbody enemyBody = body.AddComponent<EnemyRigidbody>();
        enemyBody.enemy = enemy;
        enemyBody.BodyHeight = height;
        enemyBody.rb = body.AddComponent<Rigidbody>();
        enemyBody.rb.isKinematic = true;
        enemyBody.physGrabObject = body.AddComponent<PhysGrabObject>();
        enemyBody.physGrabObject.rb = enemyBody.rb;
        body.AddComponent<BoxCollider>().size = new Vector3(0.6f, height, 0.5f);
        enemy.Rigidbody = enemyBody;

        TBrain brain = controller.AddComponent<TBrain>();
        enemy.BrainBehaviour = brain;
        hurtCollider.enemyBrain = brain;
        return root;
    }

    public static GameObject Child(GameObject parent, string name)
    {
        GameObject child = new GameObject(name);
        child.transform.SetParent(parent.transform, false);
        return child;
    }

    public static GameObject Part(GameObject parent, string name, Vector3 localPosition, Vector3 size, Color color)
    {
        GameObject part = GameObject.CreatePrimitive(PrimitiveType.Cube);
        part.name = name;
        UnityEngine.Object.DestroyImmediate(part.GetComponent<Collider>());
        part.transform.SetParent(parent.transform, false);
        part.transform.localPosition = localPosition;
        part.transform.localScale = size;
        Renderer renderer = part.GetComponent<Renderer>();
        renderer.sharedMaterial = new Material(Shader.Find("Standard")) { name = name + " Material", color = color };
        return part;
    }

    public static GameObject Runner() => EnemyRunner.CreatePrefab();
    public static GameObject Hunter() => EnemyHunter.CreatePrefab();
    public static GameObject Oogly() => EnemyOogly.CreatePrefab();

    /// The nearest living player the enemy can chase, or null.
    public static PlayerAvatar NearestPlayer(Vector3 from, float maxDistance)
    {
        if (GameDirector.instance == null) return null;
        return GameDirector.instance.PlayerList
            .Where(p => p != null && !p.isDisabled && Vector3.Distance(p.transform.position, from) <= maxDistance)
            .OrderBy(p => Vector3.Distance(p.transform.position, from)).FirstOrDefault();
    }
}
