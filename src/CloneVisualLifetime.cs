/*
 * Keeps a replacement visual's renderers and proxy colliders shown or hidden to match the
 * EnemyRunner found among this object's ancestors. It reads the runner's "currentState" field, and
 * the "CurrentState" field of the runner's "enemy" member, by reflection each LateUpdate. A static
 * registry keyed by runner instance id lets outside code call HideForRunner, ShowForRunner and
 * IsManagedRunner. Hiding turns off only renderers and colliders, so the component keeps running
 * and can show the visual again when a pooled runner comes back. Flags that record live, terminal
 * and pool-reuse states decide when each transition is allowed.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using UnityEngine;

namespace FanRunnerTestClone
{
    /// <summary>
    /// Keeps replacement visuals synchronized with the normal Runner lifecycle.
    ///
    /// This component locates the parent Runner and follows its state:
    ///
    /// - Despawn/Dead/Death -> hide the replacement visual.
    /// - Otherwise          -> keep it visible, including after pool reuse.
    ///
    /// A first spawn/pool frame can briefly retain the previous terminal
    /// state, so the component must observe a living state before a terminal
    /// state can hide it.
    /// </summary>
    internal sealed class CloneVisualLifetime : MonoBehaviour
    {
        /// <summary>
        /// Shared by every instance and keyed by the runner's GetInstanceID, so the static entry
        /// points can reach a bound visual without searching the hierarchy. An entry is removed (on
        /// rebinding or in OnDestroy) only while it still maps to that same instance, so a newer
        /// binding for the same runner is never evicted.
        /// </summary>
        private static readonly Dictionary<int, CloneVisualLifetime> ByRunnerId =
            new Dictionary<int, CloneVisualLifetime>();

        private const BindingFlags Flags =
            BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic;

        /// <summary>
        /// Starts empty rather than null; CacheRenderers replaces it only with a non-empty search
        /// result, so a later empty search keeps the previous list.
        /// </summary>
        private Renderer[] _renderers = Array.Empty<Renderer>();
        private readonly List<Collider> _managedColliders = new List<Collider>();
        /// <summary>
        /// Reflection handles for the two state sources; when an owner or its field is null,
        /// ReadStateName yields an empty string, which counts as neither live nor terminal.
        /// </summary>
        private Component _runner;
        private FieldInfo _runnerStateField;
        private Component _enemy;
        private FieldInfo _enemyStateField;
        /// <summary>
        /// Zero is treated as "never bound" by the registry cleanup in TryBindOwner and OnDestroy.
        /// </summary>
        private int _runnerId;
        private bool _ownerResolved;
        private bool _hasBoundOwner;
        /// <summary>
        /// _hasSeenLiveState must be true before a terminal state may hide the visual;
        /// _hasSeenTerminalState and _poolReactivationPending decide when a hidden visual may
        /// reappear; _awaitingLiveStateAfterSpawn is set by an explicit spawn and blocks all
        /// terminal handling until a live state is read.
        /// </summary>
        private bool _hasSeenLiveState;
        private bool _hasSeenTerminalState;
        private bool _awaitingLiveStateAfterSpawn;
        private bool _hidden;
        private bool _poolReactivationPending;
        private bool _loggedStartupRecovery;
        /// <summary>
        /// Both timers use unscaled time, so throttling and bind retries keep advancing while
        /// timeScale is zero.
        /// </summary>
        private float _nextRendererCheck;
        private float _nextOwnerBindRetry;

        private void Awake()
        {
            CacheRenderers();
        }

        private void Start()
        {
            // Cached again in Start so that renderers added to the hierarchy after Awake are
            // included.
            CacheRenderers();
            TryBindOwner();
            // The first retry comes 0.5 s after Start; LateUpdate then retries every 0.75 s until
            // an owner is found.
            _nextOwnerBindRetry = Time.unscaledTime + 0.5f;
            // If HideVisual already ran before Start, the renderers are left off.
            if (!_hidden)
                SetVisualRenderersEnabled(true);
            UnityEngine.Debug.Log(
                "[CreeperRunner] Visual lifetime started. Renderers=" +
                _renderers.Length + "; ownerBound=" + _ownerResolved + ".");
        }

        private void OnEnable()
        {
            // A hidden visual that becomes enabled again is likely being
            // reused from the pool.
            if (_hidden)
                _poolReactivationPending = true;
        }


        private void LateUpdate()
        {
            // While unbound, the visual is forced visible and no state is read, because there is
            // no owner to read from.
            if (!_ownerResolved)
            {
                if (Time.unscaledTime >= _nextOwnerBindRetry)
                {
                    _nextOwnerBindRetry = Time.unscaledTime + 0.75f;
                    TryBindOwner();
                }

                // Until the owning Runner is found, keep the replacement
                // itself visible; terminal state hiding only applies once the
                // owner is bound.
                if (!_ownerResolved)
                {
                    EnsureStartupRenderersVisible();
                    return;
                }
            }

            // A destroyed Unity component compares equal to null, so once a bound runner is
            // destroyed this hides the visual and destroys its own GameObject as well.
            if (_runner == null)
            {
                if (_hasBoundOwner)
                {
                    HideVisual("Runner instance destroyed");
                    Destroy(gameObject);
                }
                return;
            }

            // Either source can make the state terminal; for example runnerState "Idle" with
            // enemyState "death" is terminal, because the match ignores case.
            string runnerState = ReadStateName(_runner, _runnerStateField);
            string enemyState = ReadStateName(_enemy, _enemyStateField);
            bool terminal = IsTerminalState(runnerState) || IsTerminalState(enemyState);

            // After an explicit spawn, an empty runner state is treated like a terminal one: the
            // visual stays forced on until a non-empty, non-terminal runner state appears.
            if (_awaitingLiveStateAfterSpawn)
            {
                // Keep a fresh spawn visible until the Runner reports a live
                // state; only then does normal terminal handling resume.
                if (terminal || string.IsNullOrEmpty(runnerState))
                {
                    EnsureStartupRenderersVisible();
                    return;
                }

                _awaitingLiveStateAfterSpawn = false;
                _hasSeenLiveState = true;
                UnityEngine.Debug.Log(
                    "[CreeperRunner] Spawn state confirmed live; visual lifetime returned to normal state monitoring.");
            }

            // Only the runner's own state can mark the lifetime live; a live enemy state with an
            // empty runner state does not.
            if (!terminal && !string.IsNullOrEmpty(runnerState))
                _hasSeenLiveState = true;

            // While hidden, a terminal frame records the terminal state and clears any pending
            // reuse, so the visual stays hidden through frames that still report "Dead". The first
            // non-terminal frame after that, or after an OnEnable while hidden, shows it again
            // without starting a new spawn wait.
            if (_hidden)
            {
                if (terminal)
                {
                    _hasSeenTerminalState = true;
                    _poolReactivationPending = false;
                }
                else if (_hasSeenTerminalState || _poolReactivationPending)
                {
                    ShowVisual("pooled/reused Runner became active again");
                }

                return;
            }

            // Requiring a prior live state means a reused runner whose first frame still reports
            // "Despawn" is not hidden.
            if (_hasSeenLiveState && terminal)
            {
                _hasSeenTerminalState = true;
                HideVisual("Runner entered " + (IsTerminalState(runnerState) ? runnerState : enemyState));
                return;
            }

            // Four times a second (unscaled) the visual re-enables any of its renderers that other
            // code switched off.
            if (Time.unscaledTime >= _nextRendererCheck)
            {
                _nextRendererCheck = Time.unscaledTime + 0.25f;
                EnsureStartupRenderersVisible();
            }
        }

        /// <summary>
        /// Exact names compared case-insensitively; null and empty states are never terminal.
        /// </summary>
        private static bool IsTerminalState(string state)
        {
            return string.Equals(state, "Despawn", StringComparison.OrdinalIgnoreCase) ||
                   string.Equals(state, "Dead", StringComparison.OrdinalIgnoreCase) ||
                   string.Equals(state, "Death", StringComparison.OrdinalIgnoreCase);
        }

        private void CacheRenderers()
        {
            // Passing true includes inactive children, so renderers under currently disabled
            // objects are also cached.
            Renderer[] found = GetComponentsInChildren<Renderer>(true);
            if (found != null && found.Length != 0)
                _renderers = found;
        }

        /// <summary>
        /// Other code can disable renderers around a spawn. Until the visual
        /// is deliberately hidden, the replacement re-enables its own
        /// renderers.
        /// </summary>
        private void EnsureStartupRenderersVisible()
        {
            // Skipped while hidden, so this never undoes a deliberate hide, and skipped while the
            // object is inactive in the hierarchy.
            if (_hidden || !gameObject.activeInHierarchy)
                return;

            if (_renderers == null || _renderers.Length == 0)
                CacheRenderers();

            bool changed = false;
            for (int index = 0; index < _renderers.Length; index++)
            {
                Renderer renderer = _renderers[index];
                if (renderer != null && !renderer.enabled)
                {
                    renderer.enabled = true;
                    changed = true;
                }
            }

            // The warning is logged at most once per component instance.
            if (changed && !_loggedStartupRecovery)
            {
                _loggedStartupRecovery = true;
                UnityEngine.Debug.LogWarning(
                    "[CreeperRunner] Re-enabled disabled visual renderers during spawn initialization.");
            }
        }

        /// <summary>
        /// Searches upward from the parent, not this object, and binds the nearest ancestor that
        /// has a component whose runtime type name is exactly "EnemyRunner". If none is found, all
        /// fields stay as they were and the caller retries later.
        /// </summary>
        private void TryBindOwner()
        {
            Transform ancestor = transform.parent;
            while (ancestor != null)
            {
                Component[] components = ancestor.GetComponents<Component>();
                for (int index = 0; index < components.Length; index++)
                {
                    Component candidate = components[index];
                    if (candidate == null ||
                        !string.Equals(candidate.GetType().Name, "EnemyRunner", StringComparison.Ordinal))
                    {
                        continue;
                    }

                    // When rebinding, this removes the old registry entry, but only while that
                    // entry still points at this instance.
                    if (_runnerId != 0 &&
                        ByRunnerId.TryGetValue(_runnerId, out CloneVisualLifetime existing) &&
                        existing == this)
                    {
                        ByRunnerId.Remove(_runnerId);
                    }

                    _runner = candidate;
                    _runnerId = candidate.GetInstanceID();
                    // Field names differ in case between the two types; a field that is not found
                    // leaves that state permanently empty.
                    _runnerStateField = candidate.GetType().GetField("currentState", Flags);

                    // A missing "enemy" member or a value that is not a Component leaves _enemy
                    // null, so only the runner state is read.
                    _enemy = ReadMember(candidate, "enemy") as Component;
                    _enemyStateField = _enemy != null
                        ? _enemy.GetType().GetField("CurrentState", Flags)
                        : null;

                    _ownerResolved = true;
                    _hasBoundOwner = true;
                    // Rebuilt on every bind; this clears colliders added earlier through
                    // RegisterManagedCollider.
                    CacheManagedColliders();
                    // Overwrites any other visual registered for the same runner.
                    ByRunnerId[_runnerId] = this;

                    UnityEngine.Debug.Log(
                        "[CreeperRunner] Visual lifetime bound to Runner instance " +
                        _runnerId + "; managed proxy colliders=" + _managedColliders.Count + ".");
                    return;
                }

                ancestor = ancestor.parent;
            }
        }

        /// <summary>
        /// Looks for an instance field first, then a property with no index parameters; returns
        /// null when neither exists.
        /// </summary>
        private static object ReadMember(object instance, string name)
        {
            if (instance == null)
                return null;

            Type type = instance.GetType();
            FieldInfo field = type.GetField(name, Flags);
            if (field != null)
                return field.GetValue(instance);

            PropertyInfo property = type.GetProperty(name, Flags);
            return property != null && property.GetIndexParameters().Length == 0
                ? property.GetValue(instance, null)
                : null;
        }

        /// <summary>
        /// Returns the value's ToString (an enum gives its member name), or an empty string when
        /// the owner or field is missing, the value is null, or reading throws.
        /// </summary>
        private static string ReadStateName(Component owner, FieldInfo stateField)
        {
            if (owner == null || stateField == null)
                return string.Empty;

            try
            {
                object value = stateField.GetValue(owner);
                return value != null ? value.ToString() : string.Empty;
            }
            catch
            {
                return string.Empty;
            }
        }

        /// <summary>
        /// A registry hit answers first; otherwise any CloneVisualLifetime in the runner's
        /// children, including inactive ones, counts as managed.
        /// </summary>
        public static bool IsManagedRunner(Component runner)
        {
            if (runner == null)
                return false;

            if (ByRunnerId.TryGetValue(runner.GetInstanceID(), out CloneVisualLifetime instance) &&
                instance != null)
            {
                return true;
            }

            return runner.GetComponentInChildren<CloneVisualLifetime>(true) != null;
        }

        /// <summary>
        /// The fallback hides a visual found in the children without binding it to this runner.
        /// </summary>
        public static void HideForRunner(Component runner)
        {
            if (runner == null)
                return;

            if (ByRunnerId.TryGetValue(runner.GetInstanceID(), out CloneVisualLifetime instance) &&
                instance != null)
            {
                instance.HideVisual("EnemyRunner.OnDeath");
                return;
            }

            instance = runner.GetComponentInChildren<CloneVisualLifetime>(true);
            if (instance != null)
                instance.HideVisual("EnemyRunner.OnDeath (fallback lookup)");
        }

        /// <summary>
        /// The fallback binds the found visual first, so it starts following this runner and gets
        /// registered. Both paths pass explicitSpawn, which makes the visual wait for a live state
        /// before terminal handling resumes.
        /// </summary>
        public static void ShowForRunner(Component runner)
        {
            if (runner == null)
                return;

            if (ByRunnerId.TryGetValue(runner.GetInstanceID(), out CloneVisualLifetime instance) &&
                instance != null)
            {
                instance.ShowVisual("EnemyRunner.OnSpawn", true);
                return;
            }

            instance = runner.GetComponentInChildren<CloneVisualLifetime>(true);
            if (instance != null)
            {
                instance.TryBindOwner();
                instance.ShowVisual("EnemyRunner.OnSpawn (fallback lookup)", true);
            }
        }

        /// <summary>
        /// Proxy colliders follow the visual: they are disabled while the
        /// visual is hidden so they cannot block a later live Runner after the
        /// same object is reused.
        /// </summary>
        public void RegisterManagedCollider(Collider collider)
        {
            // Null and duplicate colliders are ignored.
            if (collider != null && !_managedColliders.Contains(collider))
                _managedColliders.Add(collider);
        }

        private void CacheManagedColliders()
        {
            // Collects only colliders on children of the enemy component (inactive included) whose
            // name matches exactly; with no enemy, the list stays empty.
            _managedColliders.Clear();
            if (_enemy == null)
                return;

            Transform[] transforms = _enemy.GetComponentsInChildren<Transform>(true);
            for (int index = 0; index < transforms.Length; index++)
            {
                Transform candidate = transforms[index];
                if (candidate == null ||
                    !string.Equals(
                        candidate.name,
                        "Fan_RunnerTestClone_VisualDamageProxy",
                        StringComparison.Ordinal))
                {
                    continue;
                }

                Collider collider = candidate.GetComponent<Collider>();
                if (collider != null)
                    _managedColliders.Add(collider);
            }
        }

        public void HideVisual(string reason)
        {
            // A repeated hide does nothing, so the first reason and state snapshot are the ones
            // logged.
            if (_hidden)
                return;

            _hidden = true;
            _awaitingLiveStateAfterSpawn = false;
            string runnerState = ReadStateName(_runner, _runnerStateField);
            string enemyState = ReadStateName(_enemy, _enemyStateField);
            // Recording a terminal state here lets the hidden branch of LateUpdate show the visual
            // on the next live frame.
            if (IsTerminalState(runnerState) || IsTerminalState(enemyState))
                _hasSeenTerminalState = true;
            SetVisualRenderersEnabled(false);
            SetManagedCollidersEnabled(false);
            UnityEngine.Debug.Log(
                "[CreeperRunner] Custom visual hidden without deactivating its lifecycle controller. Reason=" +
                reason + "; RunnerState=" + runnerState +
                "; EnemyState=" + enemyState + ".");
        }

        private void ShowVisual(string reason, bool explicitSpawn = false)
        {
            // Clears both reopen triggers; a show that is not an explicit spawn keeps the current
            // _hasSeenLiveState.
            _hidden = false;
            _hasSeenTerminalState = false;
            _poolReactivationPending = false;
            if (explicitSpawn)
            {
                // A pooled Runner can still report its previous terminal
                // state. Require the new lifetime to pass through a live state
                // before normal terminal handling resumes.
                _hasSeenLiveState = false;
                _awaitingLiveStateAfterSpawn = true;
            }
            // Renderers are re-cached before they are enabled, so any added while hidden are
            // turned on as well.
            CacheRenderers();
            SetVisualRenderersEnabled(true);
            SetManagedCollidersEnabled(true);
            UnityEngine.Debug.Log(
                "[CreeperRunner] Custom visual restored. Reason=" + reason +
                "; RunnerState=" + ReadStateName(_runner, _runnerStateField) +
                "; awaitingLiveState=" + _awaitingLiveStateAfterSpawn + ".");
        }

        private void SetVisualRenderersEnabled(bool enabled)
        {
            if (_renderers == null || _renderers.Length == 0)
                CacheRenderers();

            for (int index = 0; index < _renderers.Length; index++)
            {
                // Null entries, such as destroyed renderers, are skipped.
                if (_renderers[index] != null)
                    _renderers[index].enabled = enabled;
            }
        }

        private void SetManagedCollidersEnabled(bool enabled)
        {
            for (int index = 0; index < _managedColliders.Count; index++)
            {
                if (_managedColliders[index] != null)
                    _managedColliders[index].enabled = enabled;
            }
        }

        private void OnDestroy()
        {
            // Removes the registry entry only when it still maps to this instance, so a visual
            // bound later to the same runner stays registered.
            if (_runnerId != 0 &&
                ByRunnerId.TryGetValue(_runnerId, out CloneVisualLifetime existing) &&
                existing == this)
            {
                ByRunnerId.Remove(_runnerId);
            }
        }
    }
}
