// Stand-in for the game's Oogly enemy (Assembly-CSharp), written for this project: it flies up under the
// ceiling, swoops on a near player, grabs and wrestles them for a few seconds, then lets go and leaves or
// climbs back to the ceiling. Every state change goes through StateSet.
using System.Runtime.CompilerServices;
using UnityEngine;

public class EnemyOogly : MonoBehaviour, IEnemyBrain
{
    public enum State { Spawn = 0, Idle = 1, Leave = 2, FindCeiling = 3, Roam = 4, Hunt = 5, GrabPlayer = 6, WrestlePlayer = 7, Stun = 8, Despawn = 9 }

    public State currentState = State.Spawn;
    public Enemy enemy;
    public Rigidbody rb;
    public HurtCollider hurtCollider;
    public PlayerAvatar grabbedPlayer;
    public int attacksRemaining = 3;
    public float stateTimer;
    public float flySpeed = 3f;
    public AudioSource audioSource;
    public AudioClip grabClip;
    public AudioClip footstepClip;
    private float _nextFootstep;
    public const float GrabRange = 1.6f;
    public const float HuntRange = 12f;
    public const float WrestleSeconds = 4f;

    public static GameObject CreatePrefab()
    {
        GameObject prefab = EnemyPrefabs.Build<EnemyOogly>("Enemy - Oogly", "Oogly", 1.2f, new Color(0.2f, 0.8f, 0.2f), 150, 10);
        EnemyOogly oogly = prefab.GetComponentInChildren<EnemyOogly>(true);
        oogly.enemy = oogly.GetComponent<Enemy>();
        oogly.hurtCollider = oogly.GetComponentInChildren<HurtCollider>(true);
        oogly.rb = oogly.enemy.Rigidbody.rb;
        oogly.audioSource = oogly.transform.Find("Visuals").gameObject.AddComponent<AudioSource>();
        oogly.grabClip = AudioClip.Create("oogly_grab", 8820, 1, 44100, false);
        oogly.footstepClip = AudioClip.Create("oogly_footstep", 2205, 1, 44100, false);
        return prefab;
    }

    public string StateName => currentState.ToString();
    public float StateTimer => stateTimer;
    public bool HasTarget => grabbedPlayer != null;

    void IEnemyBrain.Spawned()
    {
        attacksRemaining = 3;
        grabbedPlayer = null;
        StateSet(State.Spawn);
    }
    void IEnemyBrain.Died() => StateSet(State.Despawn);
    void IEnemyBrain.Seen(PlayerAvatar player) { }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void StateSet(State _state)
    {
        if (currentState == _state) return;
        currentState = _state;
        stateTimer = 0f;
    }

    /// Ends a grab: the player is let go and stops tumbling.
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void ReleaseGrabbedPlayer()
    {
        if (grabbedPlayer != null)
        {
            Debug.Log("[EnemyOogly] " + enemy.EnemyParent.enemyName + " let go of " + grabbedPlayer.playerName + ".");
            grabbedPlayer.TumbleStop();
        }
        grabbedPlayer = null;
    }

    private void Update()
    {
        if (!SemiFunc.IsMasterClientOrSingleplayer() || enemy.Health.dead || !enemy.EnemyParent.Spawned) return;
        stateTimer += Time.deltaTime;
        if (enemy.IsStunned() && currentState != State.Stun)
        {
            ReleaseGrabbedPlayer();
            StateSet(State.Stun);
            return;
        }
        switch (currentState)
        {
            case State.Spawn: if (stateTimer > 0.5f) StateSet(State.FindCeiling); break;
            case State.Stun: if (!enemy.IsStunned()) StateSet(State.FindCeiling); break;
            case State.FindCeiling:
                if (FlyTo(CeilingPoint(transform.position))) StateSet(State.Idle);
                break;
            case State.Idle:
            case State.Roam:
                PlayerAvatar prey = EnemyPrefabs.NearestPlayer(transform.position, HuntRange);
                if (prey != null && enemy.Vision.CanSee(prey)) StateSet(State.Hunt);
                break;
            case State.Hunt:
                PlayerAvatar target = EnemyPrefabs.NearestPlayer(transform.position, HuntRange);
                if (target == null) { StateSet(State.FindCeiling); break; }
                FlyTo(target.transform.position + Vector3.up * 1.2f);
                if (Vector3.Distance(transform.position, target.transform.position + Vector3.up * 1.2f) <= GrabRange)
                {
                    grabbedPlayer = target;
                    audioSource.PlayOneShot(grabClip);
                    Debug.Log("[EnemyOogly] " + enemy.EnemyParent.enemyName + " grabbed " + target.playerName + ".");
                    StateSet(State.GrabPlayer);
                }
                break;
            case State.GrabPlayer:
                if (stateTimer > 0.3f) StateSet(State.WrestlePlayer);
                break;
            case State.WrestlePlayer:
                if (grabbedPlayer == null || grabbedPlayer.isDisabled) { ReleaseGrabbedPlayer(); StateSet(State.FindCeiling); break; }
                grabbedPlayer.tumble.TumbleOverrideTime(0.5f);
                if (Mathf.FloorToInt(stateTimer) != Mathf.FloorToInt(stateTimer - Time.deltaTime)) hurtCollider.PlayerHurt(grabbedPlayer);
                if (stateTimer >= WrestleSeconds)
                {
                    ReleaseGrabbedPlayer();
                    if (grabbedPlayer != null) break;
                    attacksRemaining--;
                    StateSet(attacksRemaining > 0 ? State.FindCeiling : State.Leave);
                }
                break;
            case State.Leave:
                FlyTo(transform.position + transform.forward * 5f);
                if (stateTimer > 3f) enemy.EnemyParent.Despawn();
                break;
        }
    }

    private static Vector3 CeilingPoint(Vector3 from)
    {
        float top = GameWorld.CeilingHeight;
        foreach (RaycastHit hit in Physics.RaycastAll(from, Vector3.up, 20f, ~0, QueryTriggerInteraction.Ignore))
            if (hit.collider.gameObject.name == "Ceiling") top = hit.point.y;
        return new Vector3(from.x, top - 0.8f, from.z);
    }

    private bool FlyTo(Vector3 point)
    {
        Vector3 before = transform.position;
        transform.position = Vector3.MoveTowards(before, point, flySpeed * Time.deltaTime);
        Vector3 flat = point - before;
        flat.y = 0f;
        if (flat.sqrMagnitude > 0.0001f) transform.rotation = Quaternion.LookRotation(flat);
        if (Time.time >= _nextFootstep && transform.position != before) { _nextFootstep = Time.time + 0.4f; audioSource.PlayOneShot(footstepClip, 0.5f); }
        return Vector3.Distance(transform.position, point) < 0.05f;
    }
}
