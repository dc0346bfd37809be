// Stand-in for the game's Hunter enemy (Assembly-CSharp), written for this project: it aims at a player it
// can see and shoots (ShootRPC on every client), hurting the player it hits through its hurt collider.
using System.Runtime.CompilerServices;
using Photon.Pun;
using UnityEngine;

public class EnemyHunter : MonoBehaviour, IEnemyBrain
{
    public enum State { Spawn, Idle, Roam, Investigate, Aim, Shoot, ShootEnd, Leave, Stun, Despawn }

    public State currentState = State.Spawn;
    public Enemy enemy;
    public HurtCollider hurtCollider;
    public Transform gunTipTransform;
    public Transform gunAimTransform;
    public EnemyHunterAnim enemyHunterAnim;
    public PhotonView photonView;
    public PlayerAvatar aimTarget;
    public AudioSource audioSource;
    public AudioClip shootClip;
    public float stateTimer;
    public const float AimSeconds = 1f;
    public const float ShootCooldown = 3f;
    public const float ShootRange = 20f;

    public static GameObject CreatePrefab()
    {
        GameObject prefab = EnemyPrefabs.Build<EnemyHunter>("Enemy - Hunter", "Huntsman", 1.9f, new Color(0.4f, 0.35f, 0.2f), 100, 80);
        EnemyHunter hunter = prefab.GetComponentInChildren<EnemyHunter>(true);
        hunter.enemy = hunter.GetComponent<Enemy>();
        hunter.hurtCollider = hunter.GetComponentInChildren<HurtCollider>(true);
        hunter.photonView = hunter.GetComponent<PhotonView>();
        GameObject gun = EnemyPrefabs.Part(hunter.transform.Find("Visuals").gameObject, "Gun", new Vector3(0.35f, 1.3f, 0.4f), new Vector3(0.08f, 0.08f, 0.8f), Color.black);
        hunter.gunAimTransform = gun.transform;
        hunter.gunTipTransform = EnemyPrefabs.Child(gun, "Gun Tip").transform;
        hunter.gunTipTransform.localPosition = new Vector3(0f, 0f, 0.5f);
        GameObject animObject = EnemyPrefabs.Child(hunter.transform.Find("Visuals").gameObject, "Anim");
        hunter.enemyHunterAnim = animObject.AddComponent<EnemyHunterAnim>();
        hunter.enemyHunterAnim.controller = hunter;
        hunter.enemyHunterAnim.animator = animObject.AddComponent<Animator>();
        hunter.audioSource = animObject.AddComponent<AudioSource>();
        hunter.shootClip = AudioClip.Create("hunter_shoot", 8820, 1, 44100, false);
        return prefab;
    }

    public string StateName => currentState.ToString();

    private void SetState(State state)
    {
        currentState = state;
        stateTimer = 0f;
    }

    void IEnemyBrain.Spawned() => OnSpawn();
    void IEnemyBrain.Died() => OnDeath();
    void IEnemyBrain.Seen(PlayerAvatar player)
    {
        if (currentState != State.Idle && currentState != State.Roam && currentState != State.Investigate) return;
        aimTarget = player;
        SetState(State.Aim);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void OnSpawn()
    {
        aimTarget = null;
        SetState(State.Spawn);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void OnDeath() => SetState(State.Despawn);

    /// Heard a sound: turns to investigate it.
    public void OnInvestigate()
    {
        if (currentState == State.Idle || currentState == State.Roam) SetState(State.Investigate);
    }

    private void Update()
    {
        if (!SemiFunc.IsMasterClientOrSingleplayer() || enemy.Health.dead || !enemy.EnemyParent.Spawned) return;
        stateTimer += Time.deltaTime;
        if (enemy.IsStunned()) { SetState(State.Stun); return; }
        switch (currentState)
        {
            case State.Spawn: if (stateTimer > 0.5f) SetState(State.Idle); break;
            case State.Stun: SetState(State.Idle); break;
            case State.Aim:
                if (aimTarget == null || aimTarget.isDisabled) { SetState(State.Idle); break; }
                Vector3 flat = aimTarget.transform.position - transform.position;
                flat.y = 0f;
                if (flat.sqrMagnitude > 0.0001f) transform.rotation = Quaternion.LookRotation(flat);
                gunAimTransform.LookAt(aimTarget.transform.position + Vector3.up * 1.2f);
                if (stateTimer >= AimSeconds) Shoot();
                break;
            case State.ShootEnd:
                if (stateTimer < ShootCooldown) break;
                bool canSee = aimTarget != null && !aimTarget.isDisabled && enemy.Vision.CanSee(aimTarget);
                SetState(canSee ? State.Aim : State.Idle);
                break;
        }
    }

    /// Fires at the aimed player: the shot lands on the player when in range and in sight, else past them.
    private void Shoot()
    {
        Vector3 muzzle = gunTipTransform.position;
        Vector3 chest = aimTarget.transform.position + Vector3.up * 1.2f;
        bool hit = Vector3.Distance(muzzle, chest) <= ShootRange && enemy.Vision.CanSee(aimTarget);
        Vector3 hitPosition = hit ? chest : muzzle + (chest - muzzle).normalized * ShootRange;
        SetState(State.Shoot);
        if (photonView != null && photonView.ViewID != 0) photonView.RPC(nameof(ShootRPC), RpcTarget.All, hitPosition);
        else ShootRPC(hitPosition);
        if (hit) hurtCollider.PlayerHurt(aimTarget);
        SetState(State.ShootEnd);
    }

    [PunRPC]
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void ShootRPC(Vector3 _hitPosition)
    {
        audioSource.PlayOneShot(shootClip);
        Debug.Log("[EnemyHunter] " + enemy.EnemyParent.enemyName + " shot toward " + _hitPosition + ".");
    }
}

public class EnemyHunterAnim : MonoBehaviour
{
    public EnemyHunter controller;
    public Animator animator;
}
