/*
 * Turns an enemy runner into an exploding creature. On the master client or in single player, it
 * watches the planar distance between the runner and its target, starts a fuse when the target is
 * close, and cancels the fuse if the target moves away. If the fuse runs out, it detonates,
 * damages nearby players and kills the runner. Fuse start, fuse cancel and the explosion visual
 * reach every client through Photon RPCs. When the view has no ID or the send throws, the same RPC
 * method runs locally instead. All game types and members are reached by reflection by name, so a
 * missing member makes that step return null or false and log a message instead of throwing. The
 * _startRequested, _fusing and _detonated flags gate the sequence, and ResetForSpawn clears them.
 * Static caches hold the host role and the procedurally built particle textures and materials,
 * which every instance shares.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Reflection;
using Photon.Pun;
using UnityEngine;
using UnityEngine.Rendering;

namespace FanRunnerTestClone
{
    /// <summary>
    /// Lives on the runner's object hierarchy. References can come from Initialize, from serialized
    /// fields, or be found later by ResolveReferences, which Start and Update call when any of them
    /// is missing.
    /// </summary>
    internal sealed class CreeperFuseBehavior : MonoBehaviour
    {
        /// <summary>
        /// The reflected SemiFunc.IsMasterClientOrSingleplayer method. _hostCheckMethodResolved is
        /// set after the first lookup even if nothing was found, so the assembly scan never
        /// repeats.
        /// </summary>
        private static MethodInfo _hostCheckMethod;
        private static bool _hostCheckMethodResolved;
        /// <summary>
        /// These are static, so every instance shares one host-role answer. It is refreshed at most
        /// once per 0.25 s of unscaled time.
        /// </summary>
        private static bool _cachedHostRole;
        private static float _nextHostRoleCheck;
        /// <summary>
        /// Generated textures and materials are created on first use and then reused by every burst
        /// from every instance. The materials are marked DontSave.
        /// </summary>
        private static Texture2D _cachedSoftParticleTexture;
        private static Texture2D _cachedSparkParticleTexture;
        private static Material _cachedSoftParticleMaterial;
        private static Material _cachedSparkParticleMaterial;
        private static Material _cachedSmokeParticleMaterial;
        private static Material _cachedShockwaveMaterial;

        /// <summary>
        /// Inspector defaults, used when Initialize is never called. Values set only here skip the
        /// clamping that Initialize applies.
        /// </summary>
        [SerializeField]
        private float _activationDistance = 2.0f;

        [SerializeField]
        private float _fuseSeconds = 3.0f;

        [SerializeField]
        private float _explosionRadius = 3.0f;

        /// <summary>
        /// Damage passed as the first argument to PlayerHealth.HurtOther for each player in range.
        /// </summary>
        [SerializeField]
        private int _playerDamage = 100;

        /// <summary>
        /// Knockback and screen shake are forwarded only to the native explosion's Spawn call. They
        /// play no part in the area damage.
        /// </summary>
        [SerializeField]
        private float _knockback = 1.25f;

        [SerializeField]
        private float _screenShake = 1.0f;

        /// <summary>
        /// Typed as Component because the runner type is resolved at runtime by name, not
        /// referenced at compile time.
        /// </summary>
        [SerializeField]
        private Component _runner;

        [SerializeField]
        private BakedMeshAnimationPlayer _animationPlayer;

        /// <summary>
        /// The ParticleScriptExplosion component whose Spawn method draws the native explosion on
        /// the host. It may be found on this object or attached to it at detonation time.
        /// </summary>
        [SerializeField]
        private Component _explosion;

        /// <summary>
        /// A ViewID of 0 on this view makes every RPC step run locally instead of being broadcast.
        /// </summary>
        [SerializeField]
        private PhotonView _photonView;

        /// <summary>
        /// NonPublic is included because most of the game members read here are private fields and
        /// methods.
        /// </summary>
        private static readonly BindingFlags InstanceFlags = BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic;
        private static readonly BindingFlags StaticFlags = BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic;
        /// <summary>
        /// Member names tried on the runner in this order. The first one that yields a Transform,
        /// Component or GameObject becomes the target. The last name is also read from EnemyVision
        /// components.
        /// </summary>
        private static readonly string[] TargetMemberNames =
        {
            "playerTarget",
            "targetPlayer",
            "currentTarget",
            "onVisionTriggeredPlayer"
        };

        /// <summary>
        /// Set before the start RPC is sent, so repeated start checks while the RPC is in flight do
        /// not send it twice. FuseStartRPC sets it again and FuseCancelRPC clears it.
        /// </summary>
        private bool _startRequested;
        /// <summary>
        /// True from FuseStartRPC until cancellation or detonation. Update uses it to switch from
        /// acquiring a target to holding the leash.
        /// </summary>
        private bool _fusing;
        /// <summary>
        /// Once true, Update and every fuse method return early. Only ResetForSpawn clears it.
        /// </summary>
        private bool _detonated;
        /// <summary>
        /// Ensures KillCreeperAfterBlast is started at most once per life.
        /// </summary>
        private bool _selfDestructStarted;
        /// <summary>
        /// One-shot log guards. ResetForSpawn clears the first two but not
        /// _damageSuppressionLogged, so that message appears once per component lifetime.
        /// </summary>
        private bool _warnedMissingTarget;
        private bool _warnedDamageMethod;
        private bool _damageSuppressionLogged;
        /// <summary>
        /// Detonation moment in Time.time seconds. Each client computes its own value, but only the
        /// host's Update acts on it.
        /// </summary>
        private float _detonateAt;
        /// <summary>
        /// Throttle for the proximity logic in Update, so it runs at most once per 0.1 s.
        /// </summary>
        private float _nextProximityCheck;
        private float _nextDamageSuppressionCheck;

        /// <summary>
        /// EnemyVision components under the runner root, refreshed every 2 s by
        /// RefreshVisionComponentCache.
        /// </summary>
        private Component[] _cachedVisionComponents;
        /// <summary>
        /// PlayerAvatar components from the scene, refreshed every 1 s. They are used only when
        /// neither the runner members nor the vision components yield a target.
        /// </summary>
        private Component[] _cachedPlayerAvatars;
        private Type _playerAvatarType;
        private float _nextVisionRefresh;
        private float _nextAvatarRefresh;
        /// <summary>
        /// Retry time for ResolveReferences while a required reference is still missing, checked
        /// every 0.5 s.
        /// </summary>
        private float _nextReferenceResolve;

        /// <summary>
        /// Stores references and tuning values, clamping each value into a fixed range. For
        /// example, fuseSeconds 20 becomes 10, activationDistance 0.2 becomes 0.5, and playerDamage
        /// 0 becomes 1.
        /// </summary>
        public void Initialize(
            Component runner,
            BakedMeshAnimationPlayer animationPlayer,
            Component explosion,
            PhotonView photonView,
            float activationDistance,
            float fuseSeconds,
            float explosionRadius,
            int playerDamage,
            float knockback,
            float screenShake)
        {
            _runner = runner;
            _animationPlayer = animationPlayer;
            _explosion = explosion;
            _photonView = photonView;
            _activationDistance = Mathf.Clamp(activationDistance, 0.5f, 6.0f);
            _fuseSeconds = Mathf.Clamp(fuseSeconds, 0.5f, 10.0f);
            _explosionRadius = Mathf.Clamp(explosionRadius, 0.5f, 10.0f);
            _playerDamage = Mathf.Clamp(playerDamage, 1, 500);
            _knockback = Mathf.Clamp(knockback, 0.0f, 8.0f);
            _screenShake = Mathf.Clamp(screenShake, 0.0f, 5.0f);
        }

        /// <summary>
        /// References are resolved first so the damage suppression has a runner to work on. The RPC
        /// cache is refreshed last so the PhotonView can find this component's PunRPC methods.
        /// </summary>
        private void Start()
        {
            ResolveReferences();
            ApplyOriginalRunnerDamageSuppression();
            RefreshPhotonRpcCache();
        }

        private void Update()
        {
            // Any missing reference triggers a search of the root at most every 0.5 s. The fuse
            // logic below needs only _runner to proceed.
            if (_runner == null || _animationPlayer == null || _photonView == null)
            {
                if (Time.time >= _nextReferenceResolve)
                {
                    _nextReferenceResolve = Time.time + 0.5f;
                    ResolveReferences();
                }
            }
            // After detonation, which clients also learn through ExplosionVisualRPC, Update does
            // nothing more on any peer.
            if (_detonated || _runner == null)
            {
                return;
            }

            // Damage suppression is reapplied every 0.5 s on every peer, so HurtCollider
            // components that appear under the root later are also covered.
            if (Time.time >= _nextDamageSuppressionCheck)
            {
                _nextDamageSuppressionCheck = Time.time + 0.5f;
                ApplyOriginalRunnerDamageSuppression();
            }

            // Everything below runs at most ten times a second.
            if (Time.time < _nextProximityCheck)
            {
                return;
            }

            _nextProximityCheck = Time.time + 0.1f;
            // Clients stop here. Only the master client or a single-player session decides when to
            // start, cancel or detonate, and clients react through the RPCs.
            if (!IsHostOrSinglePlayer())
            {
                return;
            }

            Transform target = ResolveCurrentTarget();
            // While fusing, the leash is the larger of activation distance and blast radius. With
            // activation 2 m and radius 3 m, a target at 3.1 m planar cancels the fuse, while one
            // at 2.9 m keeps it burning.
            if (_fusing)
            {
                float maintainDistance = Mathf.Max(_activationDistance, _explosionRadius);
                if (target == null || PlanarDistance(_runner.transform.position, target.position) > maintainDistance)
                {
                    CancelFuseOnHost(target == null ? "target lost" : "target left blast radius");
                    return;
                }

                // Keeps the runner pursuing during the fuse, because its close-range attack state
                // would otherwise hold it in place.
                EnsureRunnerChaseDuringFuse();
                // With the 0.1 s throttle, detonation can happen up to about one check interval
                // after _detonateAt.
                if (Time.time >= _detonateAt)
                {
                    DetonateOnHost();
                }

                return;
            }

            // The runner's currentState is compared by its enum name as text. A fuse can only
            // start from one of the chase states or StuckAttack.
            object stateValue = ReadMember(_runner, "currentState");
            string stateName = stateValue == null ? string.Empty : stateValue.ToString();
            if (!IsRunnerInChaseState(stateName) && !string.Equals(stateName, "StuckAttack", StringComparison.OrdinalIgnoreCase))
            {
                return;
            }

            // No target found even though the runner is chasing. The warning is logged once per
            // spawn, and the check simply repeats on the next pass.
            if (target == null)
            {
                if (!_warnedMissingTarget)
                {
                    Debug.LogWarning("[CreeperRunner] Runner is in a chase/attack state, but no player target could be resolved yet.");
                    _warnedMissingTarget = true;
                }

                return;
            }

            // The distance is planar, so height differences between runner and player are ignored.
            if (PlanarDistance(_runner.transform.position, target.position) <= _activationDistance)
            {
                StartFuseOnHost();
            }
        }

        /// <summary>
        /// Returns all per-life state to a fresh start, so the same component can run the fuse
        /// sequence again. Resolved references and the suppression log flag are kept.
        /// </summary>
        internal void ResetForSpawn()
        {
            _startRequested = false;
            _fusing = false;
            _detonated = false;
            _selfDestructStarted = false;
            _detonateAt = 0.0f;
            _nextProximityCheck = 0.0f;
            _nextDamageSuppressionCheck = 0.0f;
            _warnedMissingTarget = false;
            _warnedDamageMethod = false;

            // Caches are dropped so the next target lookup rebuilds them immediately instead of
            // waiting for the old refresh times.
            _cachedVisionComponents = null;
            _cachedPlayerAvatars = null;
            _playerAvatarType = null;
            _nextVisionRefresh = 0.0f;
            _nextAvatarRefresh = 0.0f;
            _nextReferenceResolve = 0.0f;

            // The animation player is told to reset the fuse so a fuse from the previous life does
            // not carry over.
            if (_animationPlayer != null)
            {
                _animationPlayer.ResetFuse();
            }
        }

        /// <summary>
        /// Entry point tied to the runner's attack state. Unlike Update it is not throttled and
        /// does not check the state name, so it can start the fuse or push the runner back into
        /// pursuit directly.
        /// </summary>
        internal void HandleRunnerAttackState()
        {
            // It has the same host-only rule as Update, so clients calling it do nothing.
            if (_runner == null || _detonated || !IsHostOrSinglePlayer())
            {
                return;
            }

            // AttackPlayer also covers close waiting. Keep the clone decision here,
            // but keep the original Runner chase logic elsewhere.
            if (_fusing)
            {
                EnsureRunnerChaseDuringFuse();
                return;
            }

            // Without a target it returns and leaves the runner's own state logic alone.
            Transform target = ResolveCurrentTarget();
            if (target == null)
            {
                return;
            }

            if (PlanarDistance(_runner.transform.position, target.position) <= _activationDistance)
            {
                StartFuseOnHost();
            }
            else
            {
                // The target is out of fuse range, so the runner is pushed back into pursuit
                // rather than left in the close-range wait.
                ForceRunnerChase();
            }
        }

        /// <summary>
        /// Host-side request to start the fuse. The flag guard means a second request before the
        /// RPC lands is ignored.
        /// </summary>
        private void StartFuseOnHost()
        {
            if (_startRequested || _fusing || _detonated)
            {
                return;
            }

            _startRequested = true;
            // RpcTarget.All also runs FuseStartRPC on the sender, so the host goes through the
            // same path as the clients.
            if (_photonView != null && _photonView.ViewID != 0)
            {
                try
                {
                    _photonView.RPC("FuseStartRPC", RpcTarget.All);
                }
                catch (Exception exception)
                {
                    // If the send throws, only this peer starts the fuse, and the other clients
                    // get no fuse start.
                    Debug.LogWarning("[CreeperRunner] Fuse RPC could not be sent; starting locally as a fallback: " + exception.Message);
                    FuseStartRPC();
                }
            }
            else
            {
                FuseStartRPC();
            }
        }

        /// <summary>
        /// Runs on every peer. It repeats the _fusing and _detonated guard because a late or
        /// duplicate RPC may arrive after the state has already moved on.
        /// </summary>
        [PunRPC]
        private void FuseStartRPC()
        {
            if (_fusing || _detonated)
            {
                return;
            }

            // Also set here so peers that never called StartFuseOnHost share the same flag state.
            _startRequested = true;
            _fusing = true;
            _detonateAt = Time.time + _fuseSeconds;
            // Zeroing the throttle makes the host's next Update check the leash and timer straight
            // away.
            _nextProximityCheck = 0.0f;

            // Only the host steers the runner's navigation. Clients only play the animation and
            // sound.
            if (IsHostOrSinglePlayer())
            {
                EnsureRunnerChaseDuringFuse();
            }

            if (_animationPlayer != null)
            {
                _animationPlayer.PlayFuse();
            }

            // The sound plays at the runner if it is known, otherwise at this object.
            MobAudio.PlayCreeperFuse(_runner != null ? _runner.transform.position : transform.position);
            Debug.Log("[CreeperRunner] FUSE STARTED: activation distance=" + _activationDistance.ToString("F1")
                + " m; detonation in " + _fuseSeconds.ToString("F1") + " s; blast radius=" + _explosionRadius.ToString("F1")
                + " m; player damage=" + _playerDamage + ".");
        }

        /// <summary>
        /// Host-only cancellation. It is ignored if no fuse is burning or the creature has already
        /// detonated.
        /// </summary>
        private void CancelFuseOnHost(string reason)
        {
            if (!_fusing || _detonated || !IsHostOrSinglePlayer())
            {
                return;
            }

            // The logged radius is the same maximum of activation distance and blast radius that
            // Update uses as the leash.
            Debug.Log("[CreeperRunner] FUSE CANCELLED: " + reason + "; target left the "
                + Mathf.Max(_activationDistance, _explosionRadius).ToString("F1") + " m danger radius.");

            // Same broadcast pattern as the fuse start: RPC to all with a view ID, local call
            // otherwise or on failure.
            if (_photonView != null && _photonView.ViewID != 0)
            {
                try
                {
                    _photonView.RPC("FuseCancelRPC", RpcTarget.All);
                }
                catch (Exception exception)
                {
                    Debug.LogWarning("[CreeperRunner] Fuse-cancel RPC failed; cancelling locally: " + exception.Message);
                    FuseCancelRPC();
                }
            }
            else
            {
                FuseCancelRPC();
            }
        }

        /// <summary>
        /// Runs on every peer. A cancel arriving after detonation is ignored, so it cannot revive a
        /// spent creature.
        /// </summary>
        [PunRPC]
        private void FuseCancelRPC()
        {
            if (_detonated)
            {
                return;
            }

            _fusing = false;
            // Clearing _startRequested lets StartFuseOnHost begin a new fuse later.
            _startRequested = false;
            _detonateAt = 0.0f;
            _nextProximityCheck = 0.0f;

            if (_animationPlayer != null)
            {
                _animationPlayer.ResetFuse();
            }

            // Only the host steers the runner back into pursuit after a cancel.
            if (IsHostOrSinglePlayer())
            {
                ForceRunnerChase();
            }
        }

        /// <summary>
        /// Host-only detonation. The order is: leash recheck, native effect, visual broadcast, area
        /// damage, then self-destruct.
        /// </summary>
        private void DetonateOnHost()
        {
            if (_detonated || !_fusing || !IsHostOrSinglePlayer())
            {
                return;
            }

            // The target and leash are rechecked at the last moment, so a target that stepped out
            // since the previous 0.1 s check still cancels the fuse.
            Transform target = ResolveCurrentTarget();
            float maintainDistance = Mathf.Max(_activationDistance, _explosionRadius);
            if (target == null || PlanarDistance(_runner.transform.position, target.position) > maintainDistance)
            {
                CancelFuseOnHost(target == null ? "target lost at detonation check" : "target left danger radius at detonation check");
                return;
            }

            // The flags are set before any effect runs, so a re-entrant call or a late check
            // returns at the guard.
            _detonated = true;
            _fusing = false;

            // Preserve the original effect by spawning the original ParticleScriptExplosion object only.
            // The native Bang effect does not search for or damage players itself; this mod applies
            // AoE player damage through the PlayerHealth.HurtOther instance method.
            Vector3 center = _runner != null ? _runner.transform.position + Vector3.up * 0.55f : transform.position;
            // The native explosion is spawned on the host only. Its result travels with the visual
            // RPC so every client learns whether it appeared.
            bool nativeEffectOnHost = TrySpawnNativeExplosion(center);
            // The procedural visual is broadcast whether or not the native effect spawned.
            BroadcastFallbackVisual(center, nativeEffectOnHost);

            // Players are damaged only here on the host, by the PlayerHealth calls in
            // ApplyAreaDamage.
            int playersHit = ApplyAreaDamage(center);
            Debug.Log("[CreeperRunner] DETONATED once. Native Bang effect=" + nativeEffectOnHost
                + "; players damaged=" + playersHit + "; damage=" + _playerDamage + "; radius=" + _explosionRadius.ToString("F1") + " m.");

            // The runner is killed by a coroutine after a short delay, started at most once per
            // life.
            if (!_selfDestructStarted)
            {
                _selfDestructStarted = true;
                StartCoroutine(KillCreeperAfterBlast());
            }
        }

        /// <summary>
        /// Finds an instance Spawn method with 8 parameters, or 9 with a trailing float, whose
        /// types match exactly, and invokes it. It returns true on the first invoke that does not
        /// throw and tries any other matching overload after a failure.
        /// </summary>
        private bool TrySpawnNativeExplosion(Vector3 center)
        {
            // If no explosion component is known yet, one is looked up or attached on this object.
            if (_explosion == null)
            {
                ResolveNativeExplosionOnThisObject();
            }

            if (_explosion == null)
            {
                return false;
            }

            Type explosionType = _explosion.GetType();
            foreach (MethodInfo method in explosionType.GetMethods(InstanceFlags))
            {
                if (!string.Equals(method.Name, "Spawn", StringComparison.Ordinal))
                {
                    continue;
                }

                ParameterInfo[] parameters = method.GetParameters();
                // Spawn overloads with any other parameter count are skipped.
                if (parameters.Length != 8 && parameters.Length != 9)
                {
                    continue;
                }

                if (parameters[0].ParameterType != typeof(Vector3)
                    || parameters[1].ParameterType != typeof(float)
                    || parameters[2].ParameterType != typeof(int)
                    || parameters[3].ParameterType != typeof(int)
                    || parameters[4].ParameterType != typeof(float)
                    || parameters[5].ParameterType != typeof(bool)
                    || parameters[6].ParameterType != typeof(bool)
                    || parameters[7].ParameterType != typeof(float)
                    || (parameters.Length == 9 && parameters[8].ParameterType != typeof(float)))
                {
                    continue;
                }

                try
                {
                    // Argument order follows the matched signature: center, blast radius, zero for
                    // both int parameters, knockback, false for both bools, then screen shake.
                    object[] arguments = new object[] { center, _explosionRadius, 0, 0, _knockback, false, false, _screenShake };
                    // The 9-parameter form gets 0 for its extra float.
                    if (parameters.Length == 9)
                    {
                        Array.Resize(ref arguments, 9);
                        arguments[8] = 0.0f;
                    }

                    method.Invoke(_explosion, arguments);
                    return true;
                }
                catch (Exception exception)
                {
                    // The error is logged and the loop continues to the next Spawn overload, if
                    // there is one.
                    Debug.LogWarning("[CreeperRunner] Native Bang visual/force call failed: " + Unwrap(exception).Message);
                }
            }

            return false;
        }

        /// <summary>
        /// Ensures this object carries a ParticleScriptExplosion. If an EnemyBang object exists
        /// anywhere in memory, its explosion's serialized settings are copied onto the local
        /// component.
        /// </summary>
        private void ResolveNativeExplosionOnThisObject()
        {
            // Without the ParticleScriptExplosion type loaded, _explosion stays null and
            // detonation uses only the procedural visual.
            Type explosionType = FindLoadedType("ParticleScriptExplosion");
            if (explosionType == null)
            {
                return;
            }

            // If the prefab is an EnemyBang shell, copy its ParticleScriptExplosion settings
            // onto this Runner and spawn that system's child effects. We avoid EnemyBang.Explode(),
            // because that original method searches players 20 times per second until it self-destructs.
            Component bangComponent = null;
            Type bangType = FindLoadedType("EnemyBang");
            if (bangType != null)
            {
                // Resources.FindObjectsOfTypeAll also returns inactive objects and loaded assets,
                // so a prefab that was never spawned can still supply settings.
                UnityEngine.Object[] bangs = Resources.FindObjectsOfTypeAll(bangType);
                // The first EnemyBang whose particleScriptExplosion member yields a Component is
                // used as the settings source.
                for (int i = 0; i < bangs.Length && bangComponent == null; i++)
                {
                    Component candidate = bangs[i] as Component;
                    if (candidate != null)
                    {
                        bangComponent = ReadMember(candidate, "particleScriptExplosion") as Component;
                    }
                }
            }

            // An existing component on this object is reused. A new one is added only when none is
            // found.
            Component explosionComponent = GetComponent(explosionType);
            if (explosionComponent == null)
            {
                try
                {
                    // If AddComponent throws, the method returns without setting _explosion, so
                    // the next detonation attempt repeats the search.
                    explosionComponent = gameObject.AddComponent(explosionType);
                }
                catch (Exception exception)
                {
                    Debug.LogWarning("[CreeperRunner] Could not attach native Bang effect component: " + exception.Message);
                    return;
                }
            }

            // Settings are not copied onto the component when it is the source itself.
            if (bangComponent != null && explosionComponent != bangComponent)
            {
                CopySerializedFields(bangComponent, explosionComponent);
            }

            _explosion = explosionComponent;
            // A component added at runtime must be registered with the PhotonView's RPC cache.
            RefreshPhotonRpcCache();
        }

        /// <summary>
        /// Damages every available PlayerAvatar within _explosionRadius of center and returns the
        /// count that were damaged.
        /// </summary>
        private int ApplyAreaDamage(Vector3 center)
        {
            // If PlayerAvatar cannot be found, nobody is hurt and the count is 0.
            Type avatarType = FindLoadedType("PlayerAvatar");
            if (avatarType == null)
            {
                Debug.LogError("[CreeperRunner] PlayerAvatar type was not found; the blast could not damage players.");
                return 0;
            }

            // FindObjectsOfType searches the scene on every detonation. The avatar cache is not
            // used here, so players who joined recently are included.
            UnityEngine.Object[] avatars = FindObjectsOfType(avatarType);
            int damaged = 0;
            int nearby = 0;
            for (int i = 0; i < avatars.Length; i++)
            {
                Component avatarComponent = avatars[i] as Component;
                // Inactive, disabled or dead players are skipped.
                if (avatarComponent == null || !avatarComponent.gameObject.activeInHierarchy || IsPlayerUnavailable(avatarComponent))
                {
                    continue;
                }

                // This is full 3D distance from center, which sits 0.55 m above the runner. A
                // player at 2.9 m horizontal on the same floor is about 2.95 m away and is hit by
                // a 3 m blast.
                if (Vector3.Distance(center, avatarComponent.transform.position) > _explosionRadius)
                {
                    continue;
                }

                // Counts players in range separately from players actually damaged, so the log can
                // show partial success.
                nearby++;
                Component playerHealth = ResolvePlayerHealth(avatarComponent);
                if (playerHealth == null)
                {
                    Debug.LogWarning("[CreeperRunner] PlayerHealth component missing for nearby player " + avatarComponent.name + ".");
                    continue;
                }

                // A failed damage call is reported once per life, and further misses are only
                // counted.
                if (TryHurtOther(playerHealth, _playerDamage))
                {
                    damaged++;
                }
                else if (!_warnedDamageMethod)
                {
                    Debug.LogError("[CreeperRunner] No compatible PlayerHealth.HurtOther method was found. "
                        + "Nearby players were not damaged; inspect the game version/API.");
                    _warnedDamageMethod = true;
                }
            }

            // The summary is logged only when nobody was in range or when some players in range
            // were missed.
            if (nearby == 0)
            {
                Debug.Log("[CreeperRunner] No players were inside the explosion radius at detonation.");
            }
            else if (damaged < nearby)
            {
                Debug.LogWarning("[CreeperRunner] AoE damage applied to " + damaged + " of " + nearby + " nearby players.");
            }

            return damaged;
        }

        /// <summary>
        /// Finds a player's PlayerHealth: the avatar's playerHealth member first, then a component
        /// on the avatar, then one on any child, including inactive ones.
        /// </summary>
        private static Component ResolvePlayerHealth(Component avatar)
        {
            // If PlayerHealth cannot be found, the result is null, and callers treat the player as
            // available but undamageable.
            Type playerHealthType = FindLoadedType("PlayerHealth");
            if (playerHealthType == null)
            {
                return null;
            }

            Component memberHealth = ReadMember(avatar, "playerHealth") as Component;
            if (memberHealth != null)
            {
                return memberHealth;
            }

            Component result = avatar.GetComponent(playerHealthType);
            if (result != null)
            {
                return result;
            }

            return avatar.GetComponentInChildren(playerHealthType, true);
        }

        /// <summary>
        /// A player is unavailable if any of four values marks them out: isDisabled true, deadSet
        /// true, health at or below 0, or dead true. Members that are missing or of another type
        /// count as available.
        /// </summary>
        private static bool IsPlayerUnavailable(Component avatar)
        {
            object disabled = ReadMember(avatar, "isDisabled");
            if (disabled is bool && (bool)disabled)
            {
                return true;
            }

            object deadSet = ReadMember(avatar, "deadSet");
            if (deadSet is bool && (bool)deadSet)
            {
                return true;
            }

            // If no PlayerHealth is found, ReadMember gets null and returns null, so both health
            // checks pass.
            Component playerHealth = ResolvePlayerHealth(avatar);
            object healthValue = ReadMember(playerHealth, "health");
            if (healthValue is int && (int)healthValue <= 0)
            {
                return true;
            }

            object dead = ReadMember(playerHealth, "dead");
            return dead is bool && (bool)dead;
        }

        /// <summary>
        /// Calls PlayerHealth.HurtOther with the damage and neutral arguments for the other
        /// parameters. It returns true only if an invoke completed without throwing.
        /// </summary>
        private static bool TryHurtOther(Component playerHealth, int damage)
        {
            Type type = playerHealth.GetType();
            // The 5-parameter signature is tried first and the 4-parameter one second.
            Type[] exactParameters = new Type[] { typeof(int), typeof(Vector3), typeof(bool), typeof(int), typeof(bool) };
            Type[] legacyParameters = new Type[] { typeof(int), typeof(Vector3), typeof(bool), typeof(int) };

            MethodInfo exact = type.GetMethod("HurtOther", InstanceFlags, null, exactParameters, null);
            object[] exactArguments = new object[] { damage, Vector3.zero, false, -1, false };
            // The 4-parameter form gets the same arguments without the trailing bool.
            if (exact == null)
            {
                exact = type.GetMethod("HurtOther", InstanceFlags, null, legacyParameters, null);
                exactArguments = new object[] { damage, Vector3.zero, false, -1 };
            }

            if (exact != null)
            {
                try
                {
                    exact.Invoke(playerHealth, exactArguments);
                    return true;
                }
                catch (Exception exception)
                {
                    Debug.LogWarning("[CreeperRunner] PlayerHealth.HurtOther exact overload failed: " + Unwrap(exception).Message);
                    // When an exact overload exists but throws, the method returns false without
                    // trying the generic scan below.
                    return false;
                }
            }

            // Compatibility fallback for game updates with additional trailing parameters:
            // scan for the shortest HurtOther whose first parameter is the damage.
            MethodInfo bestMethod = null;
            // Generic scan over every HurtOther overload whose first parameter is int. Each
            // remaining parameter gets a filler value.
            object[] bestArguments = null;
            int bestParameterCount = int.MaxValue;
            MethodInfo[] methods = type.GetMethods(InstanceFlags);
            for (int i = 0; i < methods.Length; i++)
            {
                MethodInfo candidate = methods[i];
                if (!string.Equals(candidate.Name, "HurtOther", StringComparison.Ordinal))
                {
                    continue;
                }

                ParameterInfo[] parameters = candidate.GetParameters();
                // Overloads without an int first parameter cannot take the damage and are skipped.
                if (parameters.Length == 0 || parameters[0].ParameterType != typeof(int))
                {
                    continue;
                }

                // Vector3 gets zero, bool gets false and int gets -1. Other types use the declared
                // default if there is one, otherwise a zeroed value type, otherwise null.
                object[] arguments = new object[parameters.Length];
                arguments[0] = damage;
                bool allAssignable = true;
                for (int parameterIndex = 1; parameterIndex < parameters.Length; parameterIndex++)
                {
                    Type parameterType = parameters[parameterIndex].ParameterType;
                    if (parameterType == typeof(Vector3))
                    {
                        arguments[parameterIndex] = Vector3.zero;
                    }
                    else if (parameterType == typeof(bool))
                    {
                        arguments[parameterIndex] = false;
                    }
                    else if (parameterType == typeof(int))
                    {
                        arguments[parameterIndex] = -1;
                    }
                    else if (parameters[parameterIndex].HasDefaultValue)
                    {
                        arguments[parameterIndex] = parameters[parameterIndex].DefaultValue;
                    }
                    else if (parameterType.IsValueType)
                    {
                        // A value type without a declared default gets its zero value.
                        arguments[parameterIndex] = Activator.CreateInstance(parameterType);
                    }
                    else if (!parameterType.IsPointer)
                    {
                        // A reference type without a default gets null.
                        arguments[parameterIndex] = null;
                    }
                    else
                    {
                        // A pointer parameter cannot be filled, so this overload is dropped.
                        allAssignable = false;
                        break;
                    }
                }

                // Keeps the overload with the fewest parameters. On a tie, the first one returned
                // by reflection wins.
                if (!allAssignable || parameters.Length >= bestParameterCount)
                {
                    // Example: if only HurtOther(int, Vector3, bool, int, bool, float = 1) exists,
                    // it is chosen with the arguments damage, zero, false, -1, false, 1.
                    continue;
                }

                bestMethod = candidate;
                bestArguments = arguments;
                bestParameterCount = parameters.Length;
            }

            // No usable overload was found, so the caller logs the failure once per life.
            if (bestMethod == null)
            {
                return false;
            }

            try
            {
                bestMethod.Invoke(playerHealth, bestArguments);
                return true;
            }
            catch (Exception exception)
            {
                Debug.LogWarning("[CreeperRunner] PlayerHealth.HurtOther compatibility overload failed: " + Unwrap(exception).Message);
                return false;
            }
        }

        /// <summary>
        /// Host-only coroutine started by DetonateOnHost. It finds the runner's EnemyHealth and
        /// calls its Hurt method with 9999 damage to kill it.
        /// </summary>
        private IEnumerator KillCreeperAfterBlast()
        {
            // Let the explosion and camera shake start before removing the runner.
            yield return new WaitForSeconds(0.12f);

            // The runner reference may have been lost during the delay, so one lookup is retried
            // before giving up.
            if (_runner == null)
            {
                ResolveReferences();
            }

            if (_runner == null)
            {
                Debug.LogError("[CreeperRunner] Cannot self-destruct: EnemyRunner reference is missing.");
                yield break;
            }

            // EnemyHealth is searched first on the runner and its parents, then anywhere under the
            // root, including inactive objects.
            Type enemyHealthType = FindLoadedType("EnemyHealth");
            Component enemyHealth = enemyHealthType != null ? _runner.GetComponentInParent(enemyHealthType) : null;
            if (enemyHealth == null && enemyHealthType != null)
            {
                // Fallback for prefabs where the component is present on the moved root object.
                enemyHealth = _runner.transform.root.GetComponentInChildren(enemyHealthType, true);
            }

            if (enemyHealth == null)
            {
                Debug.LogError("[CreeperRunner] Cannot self-destruct: EnemyHealth component was not found on the cloned Runner.");
                yield break;
            }

            // If the runner is already dead, there is nothing more to do.
            object deadValue = ReadMember(enemyHealth, "dead");
            if (deadValue is bool && (bool)deadValue)
            {
                yield break;
            }

            // The first Hurt overload taking (int, Vector3, ...) that can be invoked without
            // throwing is used. Extra parameters get their declared default or a zeroed value.
            MethodInfo[] methods = enemyHealth.GetType().GetMethods(InstanceFlags);
            bool killed = false;
            for (int i = 0; i < methods.Length; i++)
            {
                MethodInfo method = methods[i];
                if (!string.Equals(method.Name, "Hurt", StringComparison.Ordinal))
                {
                    continue;
                }

                ParameterInfo[] parameters = method.GetParameters();
                if (parameters.Length < 2 || parameters[0].ParameterType != typeof(int) || parameters[1].ParameterType != typeof(Vector3))
                {
                    continue;
                }

                object[] arguments = new object[parameters.Length];
                // 9999 damage with an upward direction vector.
                arguments[0] = 9999;
                arguments[1] = Vector3.up;
                for (int parameterIndex = 2; parameterIndex < parameters.Length; parameterIndex++)
                {
                    ParameterInfo parameter = parameters[parameterIndex];
                    arguments[parameterIndex] = parameter.HasDefaultValue ? parameter.DefaultValue : GetDefault(parameter.ParameterType);
                }

                try
                {
                    // The loop stops at the first invoke that does not throw. A throwing overload
                    // is logged and the next one is tried.
                    method.Invoke(enemyHealth, arguments);
                    killed = true;
                    break;
                }
                catch (Exception exception)
                {
                    Debug.LogWarning("[CreeperRunner] EnemyHealth.Hurt self-destruct overload failed: " + Unwrap(exception).Message);
                }
            }

            if (killed)
            {
                // The visual is hidden on the host right after the damage is applied.
                CloneVisualLifetime.HideForRunner(_runner);
                Debug.Log("[CreeperRunner] Self-destruct damage applied and Creeper visual hidden. The original Runner death/despawn lifecycle should remove the network enemy.");
            }
            else
            {
                Debug.LogError("[CreeperRunner] Could not invoke EnemyHealth.Hurt; the Creeper may remain after detonation.");
            }
        }

        /// <summary>
        /// Re-asserts pursuit during the fuse when the runner has left the chase states or its
        /// navigation agent is stopped.
        /// </summary>
        private void EnsureRunnerChaseDuringFuse()
        {
            if (_runner == null)
            {
                return;
            }

            // AttackPlayer is also the original close-wait state. Keep pursuing the player
            // until the fuse finishes; the fuse distance and target checks above continue to gate detonation.
            object stateValue = ReadMember(_runner, "currentState");
            string stateName = stateValue == null ? string.Empty : stateValue.ToString();
            // A chasing runner whose agent is stopped is forced as well, because the state name
            // alone would look correct.
            if (!IsRunnerInChaseState(stateName) || IsRunnerNavigationStopped())
            {
                ForceRunnerChase();
            }
        }

        /// <summary>
        /// Reads runner.enemy, then its agent under either capitalisation, then isStopped. If any
        /// link is missing or not a bool, the result is false.
        /// </summary>
        private bool IsRunnerNavigationStopped()
        {
            try
            {
                object enemy = ReadMember(_runner, "enemy");
                object agent = ReadMember(enemy, "NavMeshAgent") ?? ReadMember(enemy, "navMeshAgent");
                object stopped = ReadMember(agent, "isStopped");
                return stopped is bool && (bool)stopped;
            }
            catch
            {
                // A reflection error is treated as "not stopped", so no chase is forced from this
                // check.
                return false;
            }
        }

        /// <summary>
        /// Stops the runner from dealing contact damage to players, while movement and animation
        /// are left untouched. Safe to call repeatedly.
        /// </summary>
        private void ApplyOriginalRunnerDamageSuppression()
        {
            if (_runner == null)
            {
                return;
            }

            // changed becomes true if any write succeeded. It only controls whether the one-time
            // log line is written.
            bool changed = false;

            // Disabling both keeps movement, animation and navigation untouched while removing direct Runner contact damage.
            object hurtCollider = ReadMember(_runner, "hurtCollider");
            // The HurtCollider reachable through the runner's hurtCollider member is handled
            // first.
            if (hurtCollider != null)
            {
                changed |= TrySetBooleanMember(hurtCollider, "playerLogic", false);
                changed |= TrySetIntegerMember(hurtCollider, "playerDamage", 0);
            }

            // Defensive variants in case the field moved to the Runner variation or one of its child objects.
            Transform runnerRoot = _runner.transform.root;
            // Then every component under the root whose type name is exactly HurtCollider,
            // including inactive ones. The same object may be set twice, which is harmless.
            Component[] variationComponents = runnerRoot.GetComponentsInChildren<Component>(true);
            for (int i = 0; i < variationComponents.Length; i++)
            {
                Component component = variationComponents[i];
                if (component == null || !string.Equals(component.GetType().Name, "HurtCollider", StringComparison.Ordinal))
                {
                    continue;
                }

                changed |= TrySetBooleanMember(component, "playerLogic", false);
                changed |= TrySetIntegerMember(component, "playerDamage", 0);
            }

            // The message is logged once per component lifetime, after the first successful write.
            if (changed && !_damageSuppressionLogged)
            {
                _damageSuppressionLogged = true;
                Debug.Log("[CreeperRunner] Original Runner player damage disabled: HurtCollider.playerLogic=false and playerDamage=0. "
                    + "Creeper explosion damage remains separate.");
            }
        }

        /// <summary>
        /// Writes a bool through a field of exactly bool type first. Failing that, it tries a bool
        /// property declared anywhere up the type chain and uses its setter, even a private one.
        /// Errors are swallowed and false is returned if nothing was written.
        /// </summary>
        private static bool TrySetBooleanMember(object instance, string memberName, bool value)
        {
            if (instance == null)
            {
                return false;
            }

            // Field lookup walks base types too. A field of another type falls through to the
            // property search.
            FieldInfo field = FindField(instance.GetType(), memberName);
            if (field != null && field.FieldType == typeof(bool))
            {
                try { field.SetValue(instance, value); return true; }
                catch { }
            }

            for (Type type = instance.GetType(); type != null; type = type.BaseType)
            {
                // DeclaredOnly at each level finds private properties on base types, which a
                // single flattened lookup would miss.
                PropertyInfo property = type.GetProperty(memberName, InstanceFlags | BindingFlags.DeclaredOnly);
                if (property == null || property.PropertyType != typeof(bool))
                {
                    continue;
                }

                MethodInfo setter = property.GetSetMethod(true);
                if (setter == null)
                {
                    continue;
                }

                try { setter.Invoke(instance, new object[] { value }); return true; }
                catch { }
            }

            return false;
        }

        /// <summary>
        /// The int counterpart of TrySetBooleanMember, with the same field-then-property order and
        /// the same error handling.
        /// </summary>
        private static bool TrySetIntegerMember(object instance, string memberName, int value)
        {
            if (instance == null)
            {
                return false;
            }

            // The type must be exactly int, so a field of another integer type is not touched.
            FieldInfo field = FindField(instance.GetType(), memberName);
            if (field != null && field.FieldType == typeof(int))
            {
                try { field.SetValue(instance, value); return true; }
                catch { }
            }

            for (Type type = instance.GetType(); type != null; type = type.BaseType)
            {
                PropertyInfo property = type.GetProperty(memberName, InstanceFlags | BindingFlags.DeclaredOnly);
                if (property == null || property.PropertyType != typeof(int))
                {
                    continue;
                }

                MethodInfo setter = property.GetSetMethod(true);
                if (setter == null)
                {
                    continue;
                }

                try { setter.Invoke(instance, new object[] { value }); return true; }
                catch { }
            }

            return false;
        }

        /// <summary>
        /// Pushes the runner into the AttackPlayer state after releasing its navigation agent. Any
        /// reflection error is logged as a warning and the runner is left as it was.
        /// </summary>
        private void ForceRunnerChase()
        {
            if (_runner == null)
            {
                return;
            }

            try
            {
                // The agent is looked up under both capitalisations because ReadMember matches
                // names case-sensitively.
                object enemy = ReadMember(_runner, "enemy");
                object agent = ReadMember(enemy, "NavMeshAgent") ?? ReadMember(enemy, "navMeshAgent");

                // Order matters. If isStopped were released after UpdateState(AttackPlayer),
                // Unity could immediately move the agent back to the current close position.
                // Release the agent first, then enter AttackPlayer, which the original Runner
                // interprets as chase/pursuit rather than the close-only block-attack wait.
                if (agent != null)
                {
                    // isStopped is cleared through every type in the chain that declares it, not
                    // just the first.
                    for (Type type = agent.GetType(); type != null; type = type.BaseType)
                    {
                        PropertyInfo stopped = type.GetProperty("isStopped", InstanceFlags | BindingFlags.DeclaredOnly);
                        if (stopped != null && stopped.PropertyType == typeof(bool))
                        {
                            MethodInfo setter = stopped.GetSetMethod(true);
                            if (setter != null)
                            {
                                setter.Invoke(agent, new object[] { false });
                            }
                        }
                    }

                    // A parameterless Resume method is also called if the agent type has one.
                    MethodInfo[] agentMethods = agent.GetType().GetMethods(InstanceFlags);
                    for (int i = 0; i < agentMethods.Length; i++)
                    {
                        if (string.Equals(agentMethods[i].Name, "Resume", StringComparison.Ordinal) && agentMethods[i].GetParameters().Length == 0)
                        {
                            agentMethods[i].Invoke(agent, null);
                            break;
                        }
                    }
                }

                // A currentState field that is not an enum means the state cannot be set, so only
                // the agent release takes effect.
                FieldInfo stateField = FindField(_runner.GetType(), "currentState");
                if (stateField == null || !stateField.FieldType.IsEnum)
                {
                    return;
                }

                // UpdateState is located by the exact enum type of currentState.
                MethodInfo updateState = _runner.GetType().GetMethod("UpdateState", InstanceFlags, null, new Type[] { stateField.FieldType }, null);
                if (updateState == null)
                {
                    return;
                }

                // Parsing is case-insensitive. If the enum has no AttackPlayer member, Enum.Parse
                // throws and the catch below logs it.
                object attackPlayer = Enum.Parse(stateField.FieldType, "AttackPlayer", true);
                updateState.Invoke(_runner, new object[] { attackPlayer });
            }
            catch (Exception exception)
            {
                Debug.LogWarning("[CreeperRunner] Could not return Runner to pursuit: " + Unwrap(exception).Message);
            }
        }

        /// <summary>
        /// Resolves the target in three tiers: runner members in TargetMemberNames order, then
        /// onVisionTriggeredPlayer on cached EnemyVision components, then the nearest available
        /// player on the XZ plane.
        /// </summary>
        private Transform ResolveCurrentTarget()
        {
            // ReadMember returns null when _runner is null, so this tier is simply skipped in that
            // case.
            for (int i = 0; i < TargetMemberNames.Length; i++)
            {
                Transform result = AsTransform(ReadMember(_runner, TargetMemberNames[i]));
                if (result != null)
                {
                    return result;
                }
            }

            // The original EnemyVision can retain the exact player it triggered. Use all EnemyVision
            // components on the Runner root so Main and AttackPlayer visions are both considered.
            if (_cachedVisionComponents == null || Time.time >= _nextVisionRefresh)
            {
                RefreshVisionComponentCache();
            }

            // Vision components destroyed since the last refresh are skipped one by one.
            if (_cachedVisionComponents != null)
            {
                for (int i = 0; i < _cachedVisionComponents.Length; i++)
                {
                    Component vision = _cachedVisionComponents[i];
                    if (vision == null)
                    {
                        continue;
                    }

                    Transform result = AsTransform(ReadMember(vision, "onVisionTriggeredPlayer"));
                    if (result != null)
                    {
                        return result;
                    }
                }
            }

            if (_runner == null)
            {
                return null;
            }

            // The PlayerAvatar type is looked up once per life and cached. ResetForSpawn clears
            // it.
            if (_playerAvatarType == null)
            {
                _playerAvatarType = FindLoadedType("PlayerAvatar");
            }

            if (_playerAvatarType == null)
            {
                return null;
            }

            // The avatar list is rebuilt at most once per second, rather than searching the scene
            // on every check.
            if (_cachedPlayerAvatars == null || Time.time >= _nextAvatarRefresh)
            {
                RefreshPlayerAvatarCache();
            }

            Transform nearestTarget = null;
            float nearestDistance = float.MaxValue;
            if (_cachedPlayerAvatars == null)
            {
                return null;
            }

            // Players that are inactive, disabled or dead are excluded from the nearest search.
            for (int i = 0; i < _cachedPlayerAvatars.Length; i++)
            {
                Component avatar = _cachedPlayerAvatars[i];
                if (avatar == null || !avatar.gameObject.activeInHierarchy || IsPlayerUnavailable(avatar))
                {
                    continue;
                }

                float distance = PlanarDistance(_runner.transform.position, avatar.transform.position);
                // A strict comparison keeps the earlier avatar on ties. For example, with players
                // at 4 m and 1.5 m planar, the 1.5 m player is returned.
                if (distance < nearestDistance)
                {
                    nearestDistance = distance;
                    nearestTarget = avatar.transform;
                }
            }

            return nearestTarget;
        }

        /// <summary>
        /// Collects every component under the runner root whose type name is EnemyVision, so all of
        /// the runner's vision components are read.
        /// </summary>
        private void RefreshVisionComponentCache()
        {
            // The next refresh time is set before any work, so even an empty result waits 2 s
            // before the next search.
            _nextVisionRefresh = Time.time + 2.0f;
            if (_runner == null)
            {
                // With no runner the cache becomes an empty array rather than null. Lookups then
                // skip it until the next refresh time.
                _cachedVisionComponents = Array.Empty<Component>();
                return;
            }

            // The search covers inactive children too, so vision components on disabled objects
            // are still found.
            Component[] all = _runner.transform.root.GetComponentsInChildren<Component>(true);
            List<Component> visions = new List<Component>(2);
            for (int i = 0; i < all.Length; i++)
            {
                Component component = all[i];
                if (component != null && string.Equals(component.GetType().Name, "EnemyVision", StringComparison.Ordinal))
                {
                    visions.Add(component);
                }
            }

            _cachedVisionComponents = visions.ToArray();
        }

        /// <summary>
        /// Rebuilds the PlayerAvatar cache, keeping every result that is a Component, and sets the
        /// next refresh one second ahead.
        /// </summary>
        private void RefreshPlayerAvatarCache()
        {
            _nextAvatarRefresh = Time.time + 1.0f;
            // FindObjectsOfType returns only active objects. ResolveCurrentTarget still rechecks
            // activity because the cache can be up to a second old.
            UnityEngine.Object[] avatars = FindObjectsOfType(_playerAvatarType);
            List<Component> result = new List<Component>(avatars.Length);
            for (int i = 0; i < avatars.Length; i++)
            {
                Component avatar = avatars[i] as Component;
                if (avatar != null)
                {
                    result.Add(avatar);
                }
            }

            _cachedPlayerAvatars = result.ToArray();
        }

        /// <summary>
        /// Broadcasts the explosion visual to every peer, using the same send-or-run-locally
        /// pattern as the fuse RPCs.
        /// </summary>
        private void BroadcastFallbackVisual(Vector3 center, bool nativeEffectOnHost)
        {
            if (_photonView != null && _photonView.ViewID != 0)
            {
                try
                {
                    _photonView.RPC("ExplosionVisualRPC", RpcTarget.All, center, nativeEffectOnHost);
                }
                catch (Exception exception)
                {
                    Debug.LogWarning("[CreeperRunner] Explosion visual RPC failed: " + exception.Message);
                    ExplosionVisualRPC(center, nativeEffectOnHost);
                }
            }
            else
            {
                ExplosionVisualRPC(center, nativeEffectOnHost);
            }
        }

        /// <summary>
        /// Runs on every peer. It marks the creature as detonated, then spawns the procedural
        /// particles, the explosion sound and a glowing flash sphere.
        /// </summary>
        [PunRPC]
        private void ExplosionVisualRPC(Vector3 center, bool nativeEffectOnHost)
        {
            // Setting the flags here brings clients' state in line with the host, so their Update
            // and fuse methods stop.
            _startRequested = true;
            _fusing = false;
            _detonated = true;

            // Always add the procedural core effect on every client as a synchronized fallback.
            SpawnExplosionParticles(center);

            MobAudio.PlayCreeperExplosion(center);
            // The flash is a primitive sphere starting at 0.25 scale. What it does over time is
            // handled by CreeperExplosionFlash, added below.
            GameObject flashObject = GameObject.CreatePrimitive(PrimitiveType.Sphere);
            flashObject.name = "CreeperRunner_ExplosionFlash";
            flashObject.transform.position = center;
            flashObject.transform.localScale = Vector3.one * 0.25f;

            // The primitive's collider is removed so the flash does not block players or physics.
            Collider flashCollider = flashObject.GetComponent<Collider>();
            if (flashCollider != null)
            {
                UnityEngine.Object.Destroy(flashCollider);
            }

            Renderer flashRenderer = flashObject.GetComponent<Renderer>();
            if (flashRenderer != null)
            {
                // Reading renderer.material gives this sphere its own material instance, so the
                // colour changes do not touch shared materials.
                Material material = flashRenderer.material;
                Color orange = new Color(1.0f, 0.48f, 0.08f, 0.90f);
                if (material.HasProperty("_Color"))
                {
                    material.SetColor("_Color", orange);
                }

                if (material.HasProperty("_BaseColor"))
                {
                    material.SetColor("_BaseColor", orange);
                }

                if (material.HasProperty("_EmissionColor"))
                {
                    material.EnableKeyword("_EMISSION");
                    // Multiplying by 2 pushes the emission above 1 for a brighter glow. The
                    // _EMISSION keyword must be on for the emission colour to show.
                    material.SetColor("_EmissionColor", new Color(1.0f, 0.32f, 0.04f, 1.0f) * 2.0f);
                }
            }

            // CreeperExplosionFlash is attached last, after position, scale and colour are set.
            flashObject.AddComponent<CreeperExplosionFlash>();
        }

        /// <summary>
        /// Spawns seven one-shot particle systems, offset slightly above or below center, plus a
        /// shockwave ring. It uses no instance state, so any peer can call it.
        /// </summary>
        private static void SpawnExplosionParticles(Vector3 center)
        {
            // Layered asset-free combustion burst. The result intentionally uses
            // procedural glowing fragments, fire smoke and a ground shockwave instead of
            // spraying the game's light-cube/drill-stick gibs across the map.
            CreateParticleBurst(
                "CreeperRunner_FX_Fireball",
                center + Vector3.up * 0.10f,
                count: 86,
                speedMin: 3.0f,
                speedMax: 6.2f,
                sizeMin: 0.45f,
                sizeMax: 1.10f,
                lifetimeMin: 0.34f,
                lifetimeMax: 0.72f,
                gravity: -0.2f,
                shapeRadius: 0.34f,
                startColor: new Color(1.0f, 0.96f, 0.72f, 1.0f),
                middleColor: new Color(1.0f, 0.52f, 0.10f, 0.96f),
                endColor: new Color(0.42f, 0.08f, 0.015f, 0.0f),
                growOverLife: false,
                noiseStrength: 0.22f,
                stretched: false);

            // Smaller, faster fragments, with stronger noise than the fireball.
            CreateParticleBurst(
                "CreeperRunner_FX_FlameFragments",
                center + Vector3.up * 0.08f,
                count: 58,
                speedMin: 5.0f,
                speedMax: 9.0f,
                sizeMin: 0.12f,
                sizeMax: 0.32f,
                lifetimeMin: 0.30f,
                lifetimeMax: 0.62f,
                gravity: -0.34f,
                shapeRadius: 0.22f,
                startColor: new Color(1.0f, 0.92f, 0.48f, 1.0f),
                middleColor: new Color(1.0f, 0.30f, 0.035f, 0.88f),
                endColor: new Color(0.20f, 0.035f, 0.01f, 0.0f),
                growOverLife: false,
                noiseStrength: 0.42f,
                stretched: false);

            // Stretched sparks, with positive gravity so they fall back.
            CreateParticleBurst(
                "CreeperRunner_FX_HotSparks",
                center,
                count: 132,
                speedMin: 7.0f,
                speedMax: 15.0f,
                sizeMin: 0.025f,
                sizeMax: 0.095f,
                lifetimeMin: 0.55f,
                lifetimeMax: 1.65f,
                gravity: 1.15f,
                shapeRadius: 0.28f,
                startColor: new Color(1.0f, 1.0f, 0.82f, 1.0f),
                middleColor: new Color(1.0f, 0.57f, 0.12f, 0.94f),
                endColor: new Color(0.32f, 0.055f, 0.008f, 0.0f),
                growOverLife: false,
                noiseStrength: 0.18f,
                stretched: true);

            // Slow stretched embers that linger for up to about 2.15 s.
            CreateParticleBurst(
                "CreeperRunner_FX_FloatingEmbers",
                center,
                count: 38,
                speedMin: 1.8f,
                speedMax: 4.6f,
                sizeMin: 0.045f,
                sizeMax: 0.12f,
                lifetimeMin: 0.95f,
                lifetimeMax: 2.15f,
                gravity: 0.26f,
                shapeRadius: 0.36f,
                startColor: new Color(1.0f, 0.90f, 0.46f, 1.0f),
                middleColor: new Color(0.95f, 0.27f, 0.035f, 0.90f),
                endColor: new Color(0.22f, 0.035f, 0.01f, 0.0f),
                growOverLife: false,
                noiseStrength: 0.28f,
                stretched: true);

            // Inner smoke appears quickly; the outer billow has a softer, larger envelope.
            CreateParticleBurst(
                "CreeperRunner_FX_InnerSmoke",
                center + Vector3.up * 0.12f,
                count: 18,
                speedMin: 0.12f,
                speedMax: 0.48f,
                sizeMin: 0.18f,
                sizeMax: 0.38f,
                lifetimeMin: 1.40f,
                lifetimeMax: 2.10f,
                gravity: -0.010f,
                shapeRadius: 0.17f,
                startColor: new Color(0.29f, 0.28f, 0.26f, 0.60f),
                middleColor: new Color(0.22f, 0.21f, 0.20f, 0.42f),
                endColor: new Color(0.16f, 0.15f, 0.14f, 0.0f),
                growOverLife: true,
                noiseStrength: 0.10f,
                stretched: false);

            // Outer smoke: fewer, slower and longer-lived particles.
            CreateParticleBurst(
                "CreeperRunner_FX_OuterSmoke",
                center + Vector3.up * 0.28f,
                count: 10,
                speedMin: 0.04f,
                speedMax: 0.25f,
                sizeMin: 0.28f,
                sizeMax: 0.52f,
                lifetimeMin: 1.65f,
                lifetimeMax: 2.45f,
                gravity: -0.008f,
                shapeRadius: 0.22f,
                startColor: new Color(0.33f, 0.31f, 0.28f, 0.48f),
                middleColor: new Color(0.25f, 0.24f, 0.22f, 0.34f),
                endColor: new Color(0.18f, 0.17f, 0.16f, 0.0f),
                growOverLife: true,
                noiseStrength: 0.06f,
                stretched: false);

            // Ground dust is spawned 0.34 m below center. Its name lacks "Smoke", so it uses the
            // growing size curve and the soft opaque material.
            CreateParticleBurst(
                "CreeperRunner_FX_GroundDust",
                center - Vector3.up * 0.34f,
                count: 44,
                speedMin: 2.0f,
                speedMax: 4.6f,
                sizeMin: 0.42f,
                sizeMax: 1.05f,
                lifetimeMin: 0.9f,
                lifetimeMax: 1.85f,
                gravity: 0.16f,
                shapeRadius: 0.28f,
                startColor: new Color(0.48f, 0.42f, 0.32f, 0.60f),
                middleColor: new Color(0.29f, 0.26f, 0.22f, 0.42f),
                endColor: new Color(0.16f, 0.145f, 0.13f, 0.0f),
                growOverLife: true,
                noiseStrength: 0.62f,
                stretched: false);

            // The ring sits 0.42 m below center.
            CreateShockwaveRing(center - Vector3.up * 0.42f);
        }

        /// <summary>
        /// Builds one world-space particle system that emits a single burst of count particles at
        /// time 0. It fades through three colour keys, then destroys itself a few seconds after the
        /// longest particle lifetime.
        /// </summary>
        private static void CreateParticleBurst(
            string objectName,
            Vector3 center,
            int count,
            float speedMin,
            float speedMax,
            float sizeMin,
            float sizeMax,
            float lifetimeMin,
            float lifetimeMax,
            float gravity,
            float shapeRadius,
            Color startColor,
            Color middleColor,
            Color endColor,
            bool growOverLife,
            float noiseStrength,
            bool stretched)
        {
            // Smoke is an inherently transparent particle. It must never use the opaque
            // soft-circle material, otherwise its circular footprint can become visible.
            // The dedicated smoke material has explicit alpha blending,
            // no cutout threshold, and a transparent render queue.
            bool isSmoke = objectName.IndexOf("Smoke", StringComparison.OrdinalIgnoreCase) >= 0;

            // Each burst gets its own GameObject, so each can be destroyed independently.
            GameObject systemObject = new GameObject(objectName);
            systemObject.transform.position = center;
            ParticleSystem system = systemObject.AddComponent<ParticleSystem>();

            ParticleSystem.MainModule main = system.main;
            // duration and loop are set while the system is not yet playing. playOnAwake is off so
            // that Play below starts the system with every module already configured.
            main.duration = 0.2f;
            main.loop = false;
            main.playOnAwake = false;
            // The particle cap equals the burst size, so the single burst is never cut short.
            main.maxParticles = count;
            main.simulationSpace = ParticleSystemSimulationSpace.World;
            // Lifetime, speed and size are each picked per particle between the given min and max.
            main.startLifetime = new ParticleSystem.MinMaxCurve(lifetimeMin, lifetimeMax);
            main.startSpeed = new ParticleSystem.MinMaxCurve(speedMin, speedMax);
            main.startSize = new ParticleSystem.MinMaxCurve(sizeMin, sizeMax);
            main.startColor = startColor;
            main.gravityModifier = gravity;

            ParticleSystem.EmissionModule emission = system.emission;
            // No continuous emission, only the single burst at 0 s. The short cast is fine for
            // these counts, the largest being 132.
            emission.rateOverTime = 0f;
            emission.SetBursts(new[] { new ParticleSystem.Burst(0f, (short)count) });

            ParticleSystem.ShapeModule shape = system.shape;
            shape.enabled = true;
            shape.shapeType = ParticleSystemShapeType.Sphere;
            shape.radius = shapeRadius;
            // A radiusThickness of 0.85 emits from the outer 85% of the sphere's volume rather
            // than only its surface.
            shape.radiusThickness = 0.85f;

            ParticleSystem.ColorOverLifetimeModule colorOverLifetime = system.colorOverLifetime;
            colorOverLifetime.enabled = true;
            Gradient gradient = new Gradient();
            // The colour keys are at 0, 0.42 and 1. The last alpha key is forced to 0, so every
            // burst fades out fully whatever endColor's alpha is.
            gradient.SetKeys(
                new[]
                {
                    new GradientColorKey(startColor, 0.0f),
                    new GradientColorKey(middleColor, 0.42f),
                    new GradientColorKey(endColor, 1.0f)
                },
                new[]
                {
                    new GradientAlphaKey(startColor.a, 0.0f),
                    new GradientAlphaKey(middleColor.a, 0.42f),
                    new GradientAlphaKey(0.0f, 1.0f)
                });
            colorOverLifetime.color = new ParticleSystem.MinMaxGradient(gradient);

            ParticleSystem.SizeOverLifetimeModule sizeOverLifetime = system.sizeOverLifetime;
            sizeOverLifetime.enabled = true;
            // Smoke cards remain present longest and must not rapidly shrink to an
            // opaque-looking core. Sparks and flash still taper quickly.
            AnimationCurve sizeCurve = isSmoke
                ? new AnimationCurve(
                    new Keyframe(0.0f, 0.48f),
                    new Keyframe(0.42f, 0.82f),
                    new Keyframe(1.0f, 0.76f))
                : growOverLife
                    ? new AnimationCurve(
                        new Keyframe(0.0f, 0.38f),
                        new Keyframe(0.28f, 1.05f),
                        new Keyframe(1.0f, 1.62f))
                    : new AnimationCurve(
                        new Keyframe(0.0f, 1.18f),
                        new Keyframe(0.24f, 1.0f),
                        new Keyframe(1.0f, 0.06f));
            // The curve multiplies start size. For the default taper, a 0.8 size particle starts
            // at about 0.94 and ends at about 0.05.
            sizeOverLifetime.size = new ParticleSystem.MinMaxCurve(1.0f, sizeCurve);

            // The noise module is switched on only when a positive strength is given.
            if (noiseStrength > 0.0f)
            {
                ParticleSystem.NoiseModule noise = system.noise;
                noise.enabled = true;
                noise.strength = noiseStrength;
                // Use softer motion for smoke so circular sprite boundaries cannot beat visibly.
                noise.frequency = isSmoke ? 0.22f : 0.55f;
                noise.scrollSpeed = isSmoke ? 0.07f : 0.22f;
                noise.damping = true;
                noise.octaveCount = isSmoke ? 1 : 2;
            }

            ParticleSystemRenderer renderer = systemObject.GetComponent<ParticleSystemRenderer>();
            // isSmoke takes priority over stretched when the material is chosen.
            Material explosionMaterial = GetCachedExplosionParticleMaterial(stretched, isSmoke);
            if (renderer != null)
            {
                // Stretched particles lengthen along their velocity, with lengthScale 3.6 and
                // velocityScale 0.1. Others face the camera.
                renderer.renderMode = stretched ? ParticleSystemRenderMode.Stretch : ParticleSystemRenderMode.Billboard;
                if (stretched)
                {
                    renderer.lengthScale = 3.6f;
                    renderer.velocityScale = 0.10f;
                }

                // The sorting fudge shifts these particles in transparency sorting relative to
                // other transparent objects.
                renderer.sortingFudge = 1.5f;
                if (explosionMaterial != null)
                {
                    renderer.sharedMaterial = explosionMaterial;
                }
            }

            // Play(true) also plays child systems. This object has none, but the call is harmless.
            system.Play(true);
            // For example, the spark system with a 1.65 s maximum lifetime is destroyed after 3.65
            // s.
            UnityEngine.Object.Destroy(systemObject, lifetimeMax + 2.0f);
        }

        /// <summary>
        /// Returns one of three shared materials: smoke, spark or soft. Each is created on first
        /// request and reused after that. The result is null if no shader was found, and callers
        /// then keep the renderer's default material.
        /// </summary>
        private static Material GetCachedExplosionParticleMaterial(bool stretched, bool smoke)
        {
            // Smoke reuses the soft texture if one already exists and creates it otherwise.
            if (smoke)
            {
                if (_cachedSmokeParticleMaterial == null)
                {
                    if (_cachedSoftParticleTexture == null)
                    {
                        _cachedSoftParticleTexture = CreateExplosionParticleTexture(false);
                    }

                    _cachedSmokeParticleMaterial = CreateExplosionSmokeMaterial(_cachedSoftParticleTexture);
                }

                return _cachedSmokeParticleMaterial;
            }

            // The spark material and its texture are created together, once.
            if (stretched)
            {
                if (_cachedSparkParticleMaterial == null)
                {
                    _cachedSparkParticleTexture = CreateExplosionParticleTexture(true);
                    _cachedSparkParticleMaterial = CreateExplosionParticleMaterial(_cachedSparkParticleTexture);
                }

                return _cachedSparkParticleMaterial;
            }

            // The soft material stores its texture in the same static field the smoke path reads.
            if (_cachedSoftParticleMaterial == null)
            {
                _cachedSoftParticleTexture = CreateExplosionParticleTexture(false);
                _cachedSoftParticleMaterial = CreateExplosionParticleMaterial(_cachedSoftParticleTexture);
            }

            return _cachedSoftParticleMaterial;
        }

        /// <summary>
        /// Builds the shared alpha-blended smoke material. The shader is the first found of three
        /// fallbacks, and the result is null if none is available.
        /// </summary>
        private static Material CreateExplosionSmokeMaterial(Texture2D texture)
        {
            // The legacy alpha-blended particle shader is preferred here, unlike
            // CreateExplosionParticleMaterial, which tries the standard unlit particle shader
            // first.
            Shader shader = Shader.Find("Legacy Shaders/Particles/Alpha Blended");
            if (shader == null)
            {
                shader = Shader.Find("Particles/Standard Unlit");
            }

            if (shader == null)
            {
                shader = Shader.Find("Sprites/Default");
            }

            if (shader == null)
            {
                return null;
            }

            Material material = new Material(shader);
            material.name = "CreeperRunner_SmokeAlphaMaterial_Shared";
            // DontSave keeps the runtime material out of saved scenes.
            material.hideFlags = HideFlags.DontSave;

            if (texture != null)
            {
                if (material.HasProperty("_MainTex")) material.SetTexture("_MainTex", texture);
                if (material.HasProperty("_BaseMap")) material.SetTexture("_BaseMap", texture);
            }

            if (material.HasProperty("_Color")) material.SetColor("_Color", Color.white);
            if (material.HasProperty("_BaseColor")) material.SetColor("_BaseColor", Color.white);
            // Each blend property is set only if the chosen shader exposes it. A value of 2 for
            // _Mode, with SrcAlpha/OneMinusSrcAlpha blending and ZWrite off, selects standard
            // alpha blending.
            if (material.HasProperty("_Mode")) material.SetFloat("_Mode", 2f);
            if (material.HasProperty("_SrcBlend")) material.SetInt("_SrcBlend", (int)BlendMode.SrcAlpha);
            if (material.HasProperty("_DstBlend")) material.SetInt("_DstBlend", (int)BlendMode.OneMinusSrcAlpha);
            if (material.HasProperty("_ZWrite")) material.SetInt("_ZWrite", 0);
            if (material.HasProperty("_BlendOp")) material.SetInt("_BlendOp", (int)BlendOp.Add);

            // The keywords turn off alpha cutout and premultiply and turn on plain alpha blending,
            // so smoke edges fade instead of being clipped.
            material.DisableKeyword("_ALPHATEST_ON");
            material.EnableKeyword("_ALPHABLEND_ON");
            material.DisableKeyword("_ALPHAPREMULTIPLY_ON");
            // The transparent queue (3000) draws smoke after opaque geometry.
            material.renderQueue = (int)RenderQueue.Transparent;
            return material;
        }

        /// <summary>
        /// Generates a white texture whose alpha holds the shape. The streak form is a 16x64
        /// tapered pill; otherwise it is a 64x64 soft circle with noise.
        /// </summary>
        private static Texture2D CreateExplosionParticleTexture(bool streak)
        {
            // Texture sizes:
            // - default soft particle: 64 x 64
            // - stretched spark: 16 x 64 pill
            int width = streak ? 16 : 64;
            int height = 64;

            // RGBA32 without mipmaps, clamped so edge pixels do not wrap into the opposite side.
            Texture2D texture = new Texture2D(width, height, TextureFormat.RGBA32, false);
            texture.name = streak ? "CreeperRunner_SparkTexture" : "CreeperRunner_SoftParticleTexture";
            texture.wrapMode = TextureWrapMode.Clamp;
            texture.filterMode = FilterMode.Bilinear;
            texture.hideFlags = HideFlags.DontSave;

            for (int y = 0; y < height; y++)
            {
                for (int x = 0; x < width; x++)
                {
                    // Sampling at pixel centres keeps the shape symmetric. For example, u runs
                    // from 1/32 to 31/32 on the 16-pixel-wide streak.
                    float u = (x + 0.5f) / width;
                    float v = (y + 0.5f) / height;
                    float alpha;

                    if (streak)
                    {
                        // Tall pill shape: full brightness at the center line, soft fade across
                        // it, tapered points at both ends. Used for sparks and ember streaks.
                        float across = Mathf.Abs(u - 0.5f) / 0.5f;
                        // Half-width shrinks from 0.52 at the bottom to 0.13 at the top, so the
                        // pill is blunter at one end.
                        float halfWidth = Mathf.Lerp(0.52f, 0.13f, v);
                        // At v = 0.5 the half-width is 0.325. A pixel on the centre line gets 1,
                        // and one 0.325 or more from centre, in normalised units, gets 0.
                        float horizontal = Mathf.Clamp01(1.0f - across / halfWidth);
                        // The sine envelope goes to zero at both ends and peaks at 1 in the
                        // middle. The 0.72 power widens the bright section.
                        float along = Mathf.Pow(Mathf.Sin(Mathf.PI * v), 0.72f);
                        alpha = horizontal * horizontal * along;
                    }
                    else
                    {
                        // Soft circle with edge dissolve; overlapping billboards never expose a
                        // square particle boundary.
                        float cx = (u - 0.5f) * 2.0f;
                        float cy = (v - 0.5f) * 2.0f;
                        float radial = Mathf.Sqrt(cx * cx + cy * cy);
                        // Fully opaque inside radius 0.34, fading smoothly to 0 at radius 1.
                        // Corners beyond radius 1 clamp to 0, so the square's corners are
                        // transparent.
                        float soft = 1.0f - Mathf.SmoothStep(0.0f, 1.0f, Mathf.InverseLerp(0.34f, 1.0f, radial));
                        // The noise scales alpha between 0.72 and 1, which breaks up the circle's
                        // interior.
                        float noise = Mathf.PerlinNoise(u * 11.5f + 0.37f, v * 11.5f + 0.19f);
                        alpha = Mathf.Clamp01(soft * Mathf.Lerp(0.72f, 1.0f, noise));
                    }

                    texture.SetPixel(x, y, new Color(1.0f, 1.0f, 1.0f, alpha));
                }
            }

            // Apply uploads the pixels. The second argument releases the CPU copy, so the texture
            // can no longer be read or edited.
            texture.Apply(false, true);
            return texture;
        }

        /// <summary>
        /// Builds the shared material used by the fireball, fragment and spark bursts. The shader
        /// is the first found of three fallbacks, and the result is null if none exists.
        /// </summary>
        private static Material CreateExplosionParticleMaterial(Texture2D texture)
        {
            Shader shader = Shader.Find("Particles/Standard Unlit");
            if (shader == null)
            {
                shader = Shader.Find("Legacy Shaders/Particles/Alpha Blended");
            }

            if (shader == null)
            {
                shader = Shader.Find("Sprites/Default");
            }

            if (shader == null)
            {
                return null;
            }

            Material material = new Material(shader);
            material.name = "CreeperRunner_ProceduralExplosionMaterial";
            material.hideFlags = HideFlags.DontSave;
            if (texture != null)
            {
                if (material.HasProperty("_MainTex")) material.SetTexture("_MainTex", texture);
                if (material.HasProperty("_BaseMap")) material.SetTexture("_BaseMap", texture);
            }
            // The white tint leaves colouring to the texture's alpha and the particle system's
            // colour modules.
            if (material.HasProperty("_Color")) material.SetColor("_Color", Color.white);
            if (material.HasProperty("_BaseColor")) material.SetColor("_BaseColor", Color.white);
            return material;
        }

        /// <summary>
        /// Creates a 64-point looping LineRenderer at center with a shared material, then hands the
        /// line to CreeperShockwaveRing. If no shader is found, no ring is created.
        /// </summary>
        private static void CreateShockwaveRing(Vector3 center)
        {
            // The ring material is built once and shared by every explosion.
            if (_cachedShockwaveMaterial == null)
            {
                Shader shader = Shader.Find("Sprites/Default");
                if (shader == null)
                {
                    shader = Shader.Find("Particles/Standard Unlit");
                }

                if (shader == null)
                {
                    return;
                }

                _cachedShockwaveMaterial = new Material(shader);
                _cachedShockwaveMaterial.name = "CreeperRunner_ShockwaveMaterial_Shared";
                _cachedShockwaveMaterial.hideFlags = HideFlags.DontSave;
                if (_cachedShockwaveMaterial.HasProperty("_Color"))
                {
                    _cachedShockwaveMaterial.SetColor("_Color", Color.white);
                }
            }

            GameObject ringObject = new GameObject("CreeperRunner_FX_ShockwaveRing");
            LineRenderer ring = ringObject.AddComponent<LineRenderer>();
            ring.useWorldSpace = true;
            ring.loop = true;
            // 64 positions are allocated for the loop. Their placement is left to
            // CreeperShockwaveRing.
            ring.positionCount = 64;
            ring.widthMultiplier = 0.22f;
            ring.numCapVertices = 4;
            ring.numCornerVertices = 4;
            // The colour runs from bright orange at the start of the line to fully transparent at
            // its end.
            ring.startColor = new Color(1.0f, 0.78f, 0.32f, 0.92f);
            ring.endColor = new Color(1.0f, 0.28f, 0.04f, 0.0f);
            ring.sharedMaterial = _cachedShockwaveMaterial;

            ringObject.AddComponent<CreeperShockwaveRing>().Initialize(ring, center);
        }

        /// <summary>
        /// Asks the PhotonView to rebuild its cache of components that hold RPC methods, so methods
        /// on components added after the view was set up can be called. The method is looked up by
        /// reflection, and if it is absent nothing happens.
        /// </summary>
        private void RefreshPhotonRpcCache()
        {
            if (_photonView == null)
            {
                return;
            }

            try
            {
                // Only the parameterless overload is looked up.
                MethodInfo method = _photonView.GetType().GetMethod("RefreshRpcMonoBehaviourCache", InstanceFlags, null, Type.EmptyTypes, null);
                if (method != null)
                {
                    method.Invoke(_photonView, null);
                }
            }
            catch (Exception exception)
            {
                Debug.LogWarning("[CreeperRunner] Could not refresh Photon RPC method cache: " + Unwrap(exception).Message);
            }
        }

        /// <summary>
        /// Fills any missing references by searching from transform.root, including inactive
        /// objects, then primes the vision cache once a runner is known.
        /// </summary>
        private void ResolveReferences()
        {
            // Searching from the root reaches the runner and animation player even when this
            // component sits on another branch of the hierarchy.
            Transform root = transform.root;
            if (_runner == null)
            {
                Type runnerType = FindLoadedType("EnemyRunner");
                if (runnerType != null)
                {
                    _runner = root.GetComponentInChildren(runnerType, true);
                }
            }

            if (_animationPlayer == null)
            {
                _animationPlayer = root.GetComponentInChildren<BakedMeshAnimationPlayer>(true);
            }

            if (_photonView == null)
            {
                // A PhotonView on this object is preferred over one elsewhere under the root.
                _photonView = GetComponent<PhotonView>() ?? root.GetComponentInChildren<PhotonView>(true);
            }

            if (_explosion == null)
            {
                Type explosionType = FindLoadedType("ParticleScriptExplosion");
                if (explosionType != null)
                {
                    // Here the explosion component is only looked up on this object. Attaching a
                    // new one happens only at detonation, in ResolveNativeExplosionOnThisObject.
                    _explosion = GetComponent(explosionType);
                }
            }

            // The vision cache is primed once, and only when it is still null.
            if (_runner != null && _cachedVisionComponents == null)
            {
                RefreshVisionComponentCache();
            }
        }

        /// <summary>
        /// State names counted as pursuit, compared without regard to case. StuckAttack is accepted
        /// separately in Update as a start condition only.
        /// </summary>
        private bool IsRunnerInChaseState(string stateName)
        {
            return string.Equals(stateName, "SeekPlayer", StringComparison.OrdinalIgnoreCase)
                || string.Equals(stateName, "AttackPlayer", StringComparison.OrdinalIgnoreCase)
                || string.Equals(stateName, "AttackPlayerOver", StringComparison.OrdinalIgnoreCase)
                || string.Equals(stateName, "AttackPlayerBackToNavMesh", StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Static, so all instances share one answer. It is recomputed at most every 0.25 s of
        /// unscaled time, so a zero time scale still lets it refresh.
        /// </summary>
        private static bool IsHostOrSinglePlayer()
        {
            // Between refreshes the previous answer is returned without any reflection or Photon
            // calls.
            if (Time.unscaledTime < _nextHostRoleCheck)
            {
                return _cachedHostRole;
            }

            _nextHostRoleCheck = Time.unscaledTime + 0.25f;
            // The SemiFunc lookup happens once per domain. If the type or method is absent, the
            // Photon check below is used on every refresh.
            if (!_hostCheckMethodResolved)
            {
                Type semiFunc = FindLoadedType("SemiFunc");
                if (semiFunc != null)
                {
                    _hostCheckMethod = semiFunc.GetMethod("IsMasterClientOrSingleplayer", StaticFlags);
                }

                _hostCheckMethodResolved = true;
            }

            if (_hostCheckMethod != null)
            {
                try
                {
                    // A result that is not a bool falls through to the Photon check, just as an
                    // exception does.
                    object result = _hostCheckMethod.Invoke(null, null);
                    if (result is bool)
                    {
                        _cachedHostRole = (bool)result;
                        return _cachedHostRole;
                    }
                }
                catch (Exception exception)
                {
                    Debug.LogWarning("[CreeperRunner] SemiFunc host check failed; using Photon fallback: " + Unwrap(exception).Message);
                }
            }

            try
            {
                // Not being in a Photon room counts as single player. Inside a room, only the
                // master client qualifies.
                _cachedHostRole = !PhotonNetwork.InRoom || PhotonNetwork.IsMasterClient;
            }
            catch
            {
                // If Photon throws, the peer is treated as not the host, so it takes no
                // authoritative action.
                _cachedHostRole = false;
            }

            return _cachedHostRole;
        }

        /// <summary>
        /// Distance on the XZ plane only. For example, (0,0,0) and (3,5,4) are 5 apart, since the
        /// height of 5 is dropped.
        /// </summary>
        private static float PlanarDistance(Vector3 a, Vector3 b)
        {
            a.y = 0.0f;
            b.y = 0.0f;
            return Vector3.Distance(a, b);
        }

        /// <summary>
        /// Turns a member value into a Transform. A Transform is returned as is; any other
        /// Component or a GameObject gives its transform; everything else gives null.
        /// </summary>
        private static Transform AsTransform(object value)
        {
            if (value is Transform)
            {
                return (Transform)value;
            }

            // The Component and GameObject checks use Unity's overloaded null check, so destroyed
            // objects count as null.
            Component component = value as Component;
            if (component != null)
            {
                return component.transform;
            }

            GameObject gameObject = value as GameObject;
            return gameObject != null ? gameObject.transform : null;
        }

        /// <summary>
        /// Reads a member by exact, case-sensitive name. A field is tried first, searched up the
        /// base types, then a property declared at each level. It returns null for a null instance,
        /// a missing member or a getter that throws.
        /// </summary>
        private static object ReadMember(object instance, string name)
        {
            if (instance == null)
            {
                return null;
            }

            // If a field read throws, the property search still runs.
            FieldInfo field = FindField(instance.GetType(), name);
            if (field != null)
            {
                try { return field.GetValue(instance); }
                catch { }
            }

            // Properties are searched from the most derived type upward, and the first one that
            // reads without throwing wins.
            for (Type type = instance.GetType(); type != null; type = type.BaseType)
            {
                PropertyInfo property = type.GetProperty(name, InstanceFlags | BindingFlags.DeclaredOnly);
                if (property == null)
                {
                    continue;
                }

                try { return property.GetValue(instance, null); }
                catch { }
            }

            return null;
        }

        /// <summary>
        /// Finds an instance field by name, starting at type and walking up the base types.
        /// </summary>
        private static FieldInfo FindField(Type type, string name)
        {
            for (Type current = type; current != null; current = current.BaseType)
            {
                // DeclaredOnly at each level is needed because GetField on a derived type does not
                // return private fields declared on its base types.
                FieldInfo field = current.GetField(name, InstanceFlags | BindingFlags.DeclaredOnly);
                if (field != null)
                {
                    return field;
                }
            }

            return null;
        }

        /// <summary>
        /// Returns the first loaded assembly's type with this exact name. Callers pass bare names,
        /// which match only types declared outside any namespace. Every assembly is scanned on each
        /// call.
        /// </summary>
        private static Type FindLoadedType(string fullName)
        {
            if (string.IsNullOrEmpty(fullName))
            {
                return null;
            }

            Assembly[] assemblies = AppDomain.CurrentDomain.GetAssemblies();
            for (int i = 0; i < assemblies.Length; i++)
            {
                // The false argument makes a missing type return null instead of throwing.
                Type type = assemblies[i].GetType(fullName, false);
                if (type != null)
                {
                    return type;
                }
            }

            return null;
        }

        /// <summary>
        /// The zeroed value for value types and null for reference types, the same as default(T) at
        /// runtime.
        /// </summary>
        private static object GetDefault(Type type)
        {
            return type.IsValueType ? Activator.CreateInstance(type) : null;
        }

        /// <summary>
        /// Copies public and [SerializeField] instance fields declared on the source's type chain
        /// onto the destination. Fields are copied shallowly, so reference-type values end up
        /// shared.
        /// </summary>
        private static void CopySerializedFields(Component source, Component destination)
        {
            for (Type type = source.GetType(); type != null; type = type.BaseType)
            {
                FieldInfo[] fields = type.GetFields(InstanceFlags | BindingFlags.DeclaredOnly);
                for (int i = 0; i < fields.Length; i++)
                {
                    FieldInfo field = fields[i];
                    // Read-only fields and any field named photonView are skipped, so the
                    // destination keeps its own network view reference.
                    if (field.IsStatic || field.IsInitOnly || string.Equals(field.Name, "photonView", StringComparison.OrdinalIgnoreCase))
                    {
                        continue;
                    }

                    // Private fields without [SerializeField] are left as they are, matching what
                    // Unity itself would serialize.
                    if (!field.IsPublic && !Attribute.IsDefined(field, typeof(SerializeField)))
                    {
                        continue;
                    }

                    try
                    {
                        // A write that throws, for example because the destination type lacks this
                        // field, is ignored and copying continues.
                        field.SetValue(destination, field.GetValue(source));
                    }
                    catch
                    {
                    }
                }
            }
        }

        /// <summary>
        /// MethodInfo.Invoke wraps exceptions from the called method in a
        /// TargetInvocationException. The inner exception is returned so logs show the real
        /// message.
        /// </summary>
        private static Exception Unwrap(Exception exception)
        {
            TargetInvocationException invocationException = exception as TargetInvocationException;
            return invocationException != null && invocationException.InnerException != null ? invocationException.InnerException : exception;
        }
    }
}
