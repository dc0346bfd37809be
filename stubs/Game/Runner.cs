// Stand-in for the game's Runner enemy (Assembly-CSharp), written for this project: it notices a player it
// sees, chases, slashes through its hurt collider, lunges (StateAttackPlayerOver) and, when it cannot reach
// the player, stays in StuckAttack. Plain rules that reach every method the plug-in patches.
using System.Runtime.CompilerServices;
using UnityEngine;

public class EnemyRunner : MonoBehaviour, IEnemyBrain
{
    public enum State { Spawn, Idle, Roam, Investigate, Notice, Sneak, SeekPlayer, AttackPlayer, AttackPlayerOver, AttackPlayerBackToNavMesh, StuckAttack, LookUnderStart, LookUnder, Stun, Leave, Despawn }

    public State currentState = State.Spawn;
    public float agentSpeed = 5f;
    public Enemy enemy;
    public Transform feetTransform;
    public HurtCollider hurtCollider;
    public EnemyRunnerAnim anim;
    public PlayerAvatar targetPlayer;
    public float stateTimer;
    public const float AttackRange = 1.3f;
    public const float ReachHeight = 1.2f;

    public static GameObject CreatePrefab()
    {
        GameObject prefab = EnemyPrefabs.Build<EnemyRunner>("Enemy - Runner", "Runner", 1.6f, new Color(0.6f, 0.1f, 0.1f), 100, 30);
        EnemyRunner runner = prefab.GetComponentInChildren<EnemyRunner>(true);
        runner.enemy = runner.GetComponent<Enemy>();
        runner.feetTransform = runner.transform.Find("Feet");
        runner.hurtCollider = runner.GetComponentInChildren<HurtCollider>(true);
        Transform visuals = runner.transform.Find("Visuals");
        runner.anim = visuals.gameObject.AddComponent<EnemyRunnerAnim>();
        runner.anim.controller = runner;
        runner.anim.audioSource = visuals.gameObject.AddComponent<AudioSource>();
        runner.anim.slashClip = AudioClip.Create("runner_attack_slash", 4410, 1, 44100, false);
        runner.anim.footstepClip = AudioClip.Create("runner_footstep", 2205, 1, 44100, false);
        return prefab;
    }

    public string StateName => currentState.ToString();

    public void UpdateState(State _state)
    {
        if (currentState == _state) return;
        currentState = _state;
        stateTimer = 0f;
    }

    void IEnemyBrain.Spawned() => OnSpawn();
    void IEnemyBrain.Died() => OnDeath();
    /// It keeps the player it is after while that one is still in play; any player it sees then calls OnVision.
    void IEnemyBrain.Seen(PlayerAvatar player)
    {
        if (targetPlayer == null || targetPlayer.isDisabled) targetPlayer = player;
        OnVision();
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void OnSpawn()
    {
        targetPlayer = null;
        UpdateState(State.Spawn);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void OnDeath()
    {
        hurtCollider.gameObject.SetActive(false);
        UpdateState(State.Despawn);
    }

    /// A player came into sight: a Runner the player is facing is noticed at once; otherwise it sneaks up.
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void OnVision()
    {
        if (currentState != State.Idle && currentState != State.Roam && currentState != State.Investigate && currentState != State.Spawn) return;
        Vector3 toRunner = transform.position - targetPlayer.transform.position;
        bool faced = Vector3.Dot(targetPlayer.transform.forward, toRunner.normalized) > 0.5f;
        UpdateState(faced ? State.Notice : State.Sneak);
    }

    private void Update()
    {
        if (!SemiFunc.IsMasterClientOrSingleplayer() || enemy.Health.dead || !enemy.EnemyParent.Spawned) return;
        stateTimer += Time.deltaTime;
        if (enemy.IsStunned()) { UpdateState(State.Stun); return; }
        if (targetPlayer != null && targetPlayer.isDisabled) targetPlayer = null;
        switch (currentState)
        {
            case State.Spawn: if (stateTimer > 0.5f) UpdateState(State.Idle); break;
            case State.Stun: UpdateState(State.Idle); break;
            case State.Sneak:
                if (targetPlayer == null) { UpdateState(State.Idle); break; }
                Chase(agentSpeed * 0.4f);
                if (FlatDistance() < 4f) UpdateState(State.Notice);
                break;
            case State.Notice: if (stateTimer > 0.5f) UpdateState(State.SeekPlayer); break;
            case State.SeekPlayer:
                if (targetPlayer == null) { UpdateState(State.Idle); break; }
                Chase(agentSpeed);
                if (FlatDistance() < 2.5f && Mathf.Abs(targetPlayer.transform.position.y - transform.position.y) > ReachHeight) UpdateState(State.StuckAttack);
                else if (FlatDistance() < AttackRange) UpdateState(State.AttackPlayer);
                break;
            case State.AttackPlayer:
                if (stateTimer <= Time.deltaTime) Slash();
                if (stateTimer > 0.2f) hurtCollider.gameObject.SetActive(false);
                if (stateTimer > 0.4f) UpdateState(State.AttackPlayerOver);
                break;
            case State.AttackPlayerOver:
                StateAttackPlayerOver();
                if (stateTimer > 0.3f) UpdateState(State.AttackPlayerBackToNavMesh);
                break;
            case State.AttackPlayerBackToNavMesh:
                StateAttackPlayerBackToNavMesh();
                if (stateTimer > 0.3f) UpdateState(targetPlayer != null ? State.SeekPlayer : State.Idle);
                break;
            case State.StuckAttack: StateStuckAttack(); break;
        }
    }

    private float FlatDistance()
    {
        Vector3 d = targetPlayer.transform.position - transform.position;
        d.y = 0f;
        return d.magnitude;
    }

    private void Chase(float speed)
    {
        enemy.NavMeshAgent.SetDestination(targetPlayer.transform.position);
        enemy.NavMeshAgent.Step(speed);
        anim.Footstep();
    }

    private void Slash()
    {
        anim.SfxAttackSlash();
        hurtCollider.gameObject.SetActive(true);
    }

    /// The lunge after a slash: a step toward the target of agentSpeed.
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void StateAttackPlayerOver()
    {
        Vector3 direction = targetPlayer != null ? targetPlayer.transform.position - transform.position : transform.forward;
        direction.y = 0f;
        transform.position += direction.normalized * agentSpeed;
    }

    /// Settles back onto the floor after the lunge.
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void StateAttackPlayerBackToNavMesh()
    {
        Vector3 p = transform.position;
        transform.position = new Vector3(p.x, Mathf.MoveTowards(p.y, 0f, 2f * Time.deltaTime), p.z);
    }

    /// The player is out of reach (above the Runner): it keeps slashing at it every second until it can reach again.
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void StateStuckAttack()
    {
        if (targetPlayer == null) { UpdateState(State.Idle); return; }
        if (Mathf.Abs(targetPlayer.transform.position.y - transform.position.y) <= ReachHeight) { UpdateState(State.SeekPlayer); return; }
        if (stateTimer >= 1f || stateTimer <= Time.deltaTime)
        {
            stateTimer = Time.deltaTime * 1.5f;
            anim.SfxAttackSlash();
            if (FlatDistance() < 2.5f) hurtCollider.PlayerHurt(targetPlayer);
        }
    }
}

public class EnemyRunnerAnim : MonoBehaviour
{
    public EnemyRunner controller;
    public AudioSource audioSource;
    public AudioClip slashClip;
    public AudioClip footstepClip;
    private float _nextFootstep;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void SfxAttackSlash()
    {
        Debug.Log("[EnemyRunnerAnim] " + controller.enemy.EnemyParent.enemyName + " slashes.");
        audioSource.PlayOneShot(slashClip);
    }

    public void Footstep()
    {
        if (Time.time < _nextFootstep) return;
        _nextFootstep = Time.time + 0.4f;
        audioSource.PlayOneShot(footstepClip, 0.5f);
    }
}
