/*
 * Keeps a custom dragon visual attached to the native enemy's Unity Rigidbody transform, so it
 * moves with native physics, and switches which body is drawn: while bound, the custom renderers
 * are on and the stock body meshes are off; while unbound, the reverse. Start and LateUpdate both
 * try to bind. ResolveNativeComponents finds the native components by type name and reflection,
 * ResolveUnityRigidbody extracts a Rigidbody from them, and BindToPhysicsTransform parents the
 * visual and records its local pose. After binding, LateUpdate re-checks the binding every 0.25s,
 * enforces parent and renderer state every frame, and logs motion and AI diagnostics every 2s. All
 * of this shares the cached components, the bound local pose and the unscaled-time gates.
 */
using System;
using System.Reflection;
using System.Collections;
using System.Collections.Generic;
using UnityEngine;

namespace FanRunnerTestClone
{
    // Position/orientation mirror only. The original Oogly locomotion, detection and
    // collision remain authoritative. No absolute target positions are calculated and no
    // forces, Nav agents, raycasts, emission or catch/hit methods are created or called
    // by this component.
    internal sealed class OoglyDragonVisualGuard : MonoBehaviour
    {
        /// <summary>
        /// Instance members of any visibility, so reflection can reach non-public fields on the
        /// native components; static members are excluded.
        /// </summary>
        private const BindingFlags Flags = BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic;

        /// <summary>
        /// Hierarchy searched for native components; when it is unset, Start and
        /// ResolveNativeComponents default it to the parent.
        /// </summary>
        [SerializeField] private Transform _networkRoot;
        /// <summary>
        /// Stock body renderers to hide while bound; a null array is treated as empty by
        /// CacheFallbackRenderers.
        /// </summary>
        [SerializeField] private Renderer[] _fallbackRenderers;
        /// <summary>
        /// Rebuilt from this object's children on every enforcement pass, so renderers added later
        /// are covered too.
        /// </summary>
        [NonSerialized] private Renderer[] _customRenderers = Array.Empty<Renderer>();
        /// <summary>
        /// Collects every non-null fallback renderer ever seen and never shrinks, so
        /// RestoreFallbackBody still re-enables renderers dropped from a replaced fallback array.
        /// </summary>
        [NonSerialized] private readonly HashSet<Renderer> _knownFallbackRenderers = new HashSet<Renderer>();
        /// <summary>
        /// Each cached component is searched for only while it is null; Unity's overloaded null
        /// check makes a destroyed component look null, so it is searched for again.
        /// </summary>
        [NonSerialized] private Component _ooglyController;
        [NonSerialized] private Component _enemyComponent;
        [NonSerialized] private Component _enemyRigidbodyComponent;
        /// <summary>
        /// Set together with _physicsTransform and _initialized by BindToPhysicsTransform; if
        /// either becomes null, LateUpdate reverts to the stock visual.
        /// </summary>
        [NonSerialized] private Rigidbody _physicsBody;
        [NonSerialized] private Transform _physicsTransform;
        [NonSerialized] private bool _initialized;
        /// <summary>
        /// Local pose under the Rigidbody transform, recorded on the first binding and reapplied
        /// whenever the visual is reparented again; it survives unbinding.
        /// </summary>
        [NonSerialized] private bool _hasBoundLocalPose;
        [NonSerialized] private Vector3 _boundLocalPosition;
        [NonSerialized] private Quaternion _boundLocalRotation;
        [NonSerialized] private Vector3 _boundLocalScale;
        /// <summary>
        /// Unscaled-time gate for resolution attempts: 0.5s apart while unbound and 0.25s apart
        /// while bound.
        /// </summary>
        [NonSerialized] private float _nextResolveTime;
        /// <summary>
        /// Tells the first binding, which gets the detailed log, apart from later rebinds.
        /// </summary>
        [NonSerialized] private bool _loggedInitialBinding;
        /// <summary>
        /// Motion-sampling state used only by UpdateMotionAndAiDiagnostics; the warning times
        /// throttle repeated warnings.
        /// </summary>
        [NonSerialized] private float _nextMotionDiagnosticsTime;
        [NonSerialized] private float _lastMotionSampleTime;
        [NonSerialized] private Vector3 _lastMotionSamplePosition;
        [NonSerialized] private bool _hasMotionSample;
        [NonSerialized] private float _stationaryDuration;
        [NonSerialized] private float _nextStuckWarningTime;
        [NonSerialized] private float _nextTeleportWarningTime;
        /// <summary>
        /// Counts of colliders attached to the bound Rigidbody, refreshed on each bind and only
        /// used in log text.
        /// </summary>
        [NonSerialized] private int _nativeSolidColliderCount;
        [NonSerialized] private int _nativeTriggerColliderCount;

        /// <summary>
        /// Later calls only redirect searches for components that are not cached yet; components
        /// already found stay in use.
        /// </summary>
        public void SetNetworkRoot(Transform networkRoot)
        {
            _networkRoot = networkRoot;
        }

        /// <summary>
        /// Replaces the array; renderers from the previous array stay in _knownFallbackRenderers
        /// once a cache pass has seen them.
        /// </summary>
        public void SetFallbackRenderers(Renderer[] renderers)
        {
            _fallbackRenderers = renderers;
        }

        /// <summary>
        /// Coroutine that prepares the renderers and then polls once per frame for the native
        /// Rigidbody.
        /// </summary>
        private IEnumerator Start()
        {
            if (_networkRoot == null)
            {
                _networkRoot = transform.parent;
            }

            // Runs before any binding so the envelope child is gone before the visual is parented
            // under the native body.
            RemoveLegacyCollisionEnvelope();
            CacheFallbackRenderers();
            CacheCustomRenderers();

            // Up to 180 attempts; each yield return null waits one frame, so this takes at least
            // 180 frames before giving up.
            for (int attempt = 0; attempt < 180; attempt++)
            {
                if (TryResolveAndBindPhysicsBody())
                {
                    yield break;
                }

                yield return null;
            }

            // Never hide the original Oogly body while the custom visual is unbound. This
            // avoids an invisible-but-physical enemy.
            RestoreFallbackBody();
            // Hiding the custom body after restoring the stock one means the enemy always shows
            // exactly one recognisable body while unbound.
            HideCustomBody();
            // Hands retrying over to LateUpdate, gated to 0.5s intervals.
            _nextResolveTime = Time.unscaledTime + 0.5f;
            Debug.LogWarning("[OoglyDragonVisual] Native Rigidbody was not ready after 180 frames. The stock Oogly visual remains visible; custom visual binding will continue retrying. Enemy spawn and native movement are untouched. " + DescribeTransforms());
        }

        /// <summary>
        /// Runs after every Update in the frame, so the renderer and parent corrections are applied
        /// after other scripts' per-frame changes.
        /// </summary>
        private void LateUpdate()
        {
            // While unbound, this also runs in parallel with Start's polling, because
            // _nextResolveTime starts at 0 and passes the gate immediately.
            if (!_initialized)
            {
                if (Time.unscaledTime >= _nextResolveTime)
                {
                    _nextResolveTime = Time.unscaledTime + 0.5f;
                    if (TryResolveAndBindPhysicsBody())
                    {
                        EnforceVisualState();
                        Debug.Log("[OoglyDragonVisual] Native Rigidbody became available; custom visual recovered while the original Oogly spawn remained intact.");
                    }
                }

                return;
            }

            // The native body or its transform was destroyed. Revert to the stock visual and set
            // the gate to now, so the next frame retries at once. Rebinding then reuses the stored
            // local pose.
            if (_physicsBody == null || _physicsTransform == null)
            {
                _initialized = false;
                RestoreFallbackBody();
                HideCustomBody();
                _nextResolveTime = Time.unscaledTime;
                return;
            }

            // Periodic refresh catches a replaced native Rigidbody, or the visual being moved to
            // another parent, within about 0.25s.
            if (Time.unscaledTime >= _nextResolveTime)
            {
                _nextResolveTime = Time.unscaledTime + 0.25f;
                RefreshPhysicsBinding();
            }

            // Enforcement runs every bound frame, not only when the refresh gate passes.
            EnforceVisualState();
            UpdateMotionAndAiDiagnostics();
        }


        /// <summary>
        /// Returns false when no Rigidbody is found, or when it lies on or under this visual, since
        /// parenting to it would make the visual its own ancestor. Only a first binding records a
        /// new local pose.
        /// </summary>
        private bool TryResolveAndBindPhysicsBody()
        {
            ResolveNativeComponents();
            Rigidbody resolved = ResolveUnityRigidbody(_enemyRigidbodyComponent);
            if (resolved == null)
            {
                return false;
            }

            Transform candidate = resolved.transform;
            if (candidate == transform || candidate.IsChildOf(transform))
            {
                return false;
            }

            BindToPhysicsTransform(resolved, candidate, !_hasBoundLocalPose);
            return true;
        }

        /// <summary>
        /// Rebinds when the resolved transform differs from the bound one, or when the visual is no
        /// longer its direct child, using the stored pose. Otherwise it only refreshes the
        /// Rigidbody reference. If resolution fails, the previous binding is kept unchanged.
        /// </summary>
        private void RefreshPhysicsBinding()
        {
            ResolveNativeComponents();
            Rigidbody resolved = ResolveUnityRigidbody(_enemyRigidbodyComponent);
            if (resolved == null)
            {
                return;
            }

            Transform candidate = resolved.transform;
            if (candidate == transform || candidate.IsChildOf(transform))
            {
                return;
            }

            if (candidate != _physicsTransform || transform.parent != candidate)
            {
                BindToPhysicsTransform(resolved, candidate, false);
            }
            else
            {
                _physicsBody = resolved;
            }
        }

        /// <summary>
        /// Parents the visual to the movement transform and marks it bound. Null arguments leave
        /// all state unchanged.
        /// </summary>
        private void BindToPhysicsTransform(Rigidbody body, Transform movementTransform, bool firstBinding)
        {
            if (body == null || movementTransform == null)
            {
                return;
            }

            // Keeps the world pose. Scale example: a visual lossyScale of (2,2,2) under a parent
            // lossyScale of (0.5,1,4) gives localScale (4,2,0.5). The 0.0001 floor keeps a
            // zero-scaled parent from causing a division by zero.
            if (firstBinding || !_hasBoundLocalPose)
            {
                // Keep the current world pose when first parenting to the Rigidbody
                // transform and remember the resulting local pose.
                Vector3 worldPosition = transform.position;
                Quaternion worldRotation = transform.rotation;
                Vector3 worldScale = transform.lossyScale;
                transform.SetParent(movementTransform, true);
                transform.position = worldPosition;
                transform.rotation = worldRotation;
                transform.localScale = new Vector3(
                    worldScale.x / Mathf.Max(0.0001f, movementTransform.lossyScale.x),
                    worldScale.y / Mathf.Max(0.0001f, movementTransform.lossyScale.y),
                    worldScale.z / Mathf.Max(0.0001f, movementTransform.lossyScale.z));
                // This local pose is what every later reparenting restores, so the visual stays at
                // the same offset from the body.
                _boundLocalPosition = transform.localPosition;
                _boundLocalRotation = transform.localRotation;
                _boundLocalScale = transform.localScale;
                _hasBoundLocalPose = true;
            }
            else if (transform.parent != movementTransform)
            {
                // Rebinding to a different transform reuses the stored local offset instead of the
                // current world pose.
                transform.SetParent(movementTransform, false);
                transform.localPosition = _boundLocalPosition;
                transform.localRotation = _boundLocalRotation;
                transform.localScale = _boundLocalScale;
            }

            _physicsBody = body;
            _physicsTransform = movementTransform;
            _initialized = true;
            // The first binding counts colliders and logs the full pose; each later rebind
            // recounts the colliders and warns.
            if (!_loggedInitialBinding)
            {
                _loggedInitialBinding = true;
                CacheNativeColliderProfile();
                Debug.Log("[OoglyDragonVisual] Bound Dragon visual to native Oogly Rigidbody. " + DescribeTransforms() +
                          "; localPosition=" + transform.localPosition.ToString("F4") +
                          "; localRotation=" + transform.localEulerAngles.ToString("F2") +
                          "; localScale=" + transform.localScale.ToString("F4") +
                          "; isKinematic=" + body.isKinematic +
                          "; nativeSolidColliders=" + _nativeSolidColliderCount +
                          "; nativeTriggerColliders=" + _nativeTriggerColliderCount +
                          "; customSolidEnvelope=disabled (vanilla Oogly collision remains authoritative).");
            }
            else
            {
                Debug.LogWarning("[OoglyDragonVisual] Rebound Dragon visual to replacement native Rigidbody. " + DescribeTransforms());
                CacheNativeColliderProfile();
            }
        }



        /// <summary>
        /// Removes a child named OoglyDragonCollisionEnvelope, if present, so that only the native
        /// colliders take part in contact.
        /// </summary>
        private void RemoveLegacyCollisionEnvelope()
        {
            Transform legacyEnvelope = transform.Find("OoglyDragonCollisionEnvelope");
            if (legacyEnvelope == null)
            {
                return;
            }

            // Remove a Dragon-wide collision envelope left by a previous build so only the
            // original Oogly colliders mediate contact.
            legacyEnvelope.gameObject.SetActive(false);
            // Destroy is deferred to the end of the frame, so the SetActive(false) above is what
            // disables the envelope's colliders immediately.
            UnityEngine.Object.Destroy(legacyEnvelope.gameObject);
            Debug.LogWarning("[OoglyDragonVisual] Removed legacy Dragon-wide collision envelope. Only the original Oogly colliders will control movement.");
        }

        /// <summary>
        /// Counts colliders under the body, including inactive ones, whose attachedRigidbody is
        /// this body. Colliders that belong to a nested Rigidbody are excluded.
        /// </summary>
        private void CacheNativeColliderProfile()
        {
            _nativeSolidColliderCount = 0;
            _nativeTriggerColliderCount = 0;
            if (_physicsBody == null)
            {
                return;
            }

            Collider[] colliders = _physicsBody.GetComponentsInChildren<Collider>(true);
            for (int i = 0; i < colliders.Length; i++)
            {
                Collider collider = colliders[i];
                if (collider == null || collider.attachedRigidbody != _physicsBody)
                {
                    continue;
                }

                if (collider.isTrigger)
                {
                    _nativeTriggerColliderCount++;
                }
                else
                {
                    _nativeSolidColliderCount++;
                }
            }
        }
        /// <summary>
        /// Fills the native component chain step by step, skipping any link already cached:
        /// EnemyOogly, then Enemy, then EnemyRigidbody. Each later step can still succeed through a
        /// hierarchy search by type name when an earlier one fails.
        /// </summary>
        private void ResolveNativeComponents()
        {
            if (_networkRoot == null)
            {
                _networkRoot = transform.parent;
            }

            if (_networkRoot == null)
            {
                return;
            }

            if (_ooglyController == null)
            {
                _ooglyController = FindComponentInHierarchy(_networkRoot, "EnemyOogly");
            }

            // Looked up on every call by scanning all loaded assemblies; a null result means no
            // type with this exact full name is loaded.
            Type enemyType = FindLoadedType("Enemy");
            if (_enemyComponent == null && _ooglyController != null)
            {
                // First try the controller's own enemy member, then walk up from the controller
                // for a component of the Enemy type.
                _enemyComponent = ReadMember(_ooglyController, "enemy") as Component;
                if (_enemyComponent == null && enemyType != null)
                {
                    _enemyComponent = FindComponentInParents(_ooglyController.transform, enemyType);
                }
            }

            // The name-based hierarchy search only runs when the Enemy type is loaded.
            if (_enemyComponent == null && enemyType != null)
            {
                _enemyComponent = FindComponentInHierarchy(_networkRoot, "Enemy");
            }

            if (_enemyRigidbodyComponent == null && _enemyComponent != null)
            {
                _enemyRigidbodyComponent = ReadMember(_enemyComponent, "Rigidbody") as Component;
            }

            if (_enemyRigidbodyComponent == null)
            {
                // Last resort: look up the native EnemyRigidbody component by type name.
                _enemyRigidbodyComponent = FindComponentInHierarchy(_networkRoot, "EnemyRigidbody");
            }
        }

        /// <summary>
        /// Tries sources in a fixed order, returning the first Rigidbody found. The order is: the
        /// rb member; physGrabObject's rb member; that rb value's own or child Rigidbody when it is
        /// a Component; a Rigidbody on or under the EnemyRigidbody component; then one on or under
        /// physGrabObject. ReadMember returns null on a null instance, so a missing physGrabObject
        /// simply falls through.
        /// </summary>
        private Rigidbody ResolveUnityRigidbody(Component enemyRigidbody)
        {
            if (enemyRigidbody == null)
            {
                return null;
            }

            Rigidbody rb = ReadMember(enemyRigidbody, "rb") as Rigidbody;
            if (rb != null)
            {
                return rb;
            }

            object physGrabObject = ReadMember(enemyRigidbody, "physGrabObject");
            object physGrabRb = ReadMember(physGrabObject, "rb");
            rb = physGrabRb as Rigidbody;
            if (rb != null)
            {
                return rb;
            }

            Component physGrabRbComponent = physGrabRb as Component;
            if (physGrabRbComponent != null)
            {
                rb = physGrabRbComponent.GetComponent<Rigidbody>();
                if (rb == null)
                {
                    rb = physGrabRbComponent.GetComponentInChildren<Rigidbody>(true);
                }

                if (rb != null)
                {
                    return rb;
                }
            }

            rb = enemyRigidbody.GetComponent<Rigidbody>();
            if (rb == null)
            {
                rb = enemyRigidbody.GetComponentInChildren<Rigidbody>(true);
            }

            if (rb != null)
            {
                return rb;
            }

            Component physGrabComponent = physGrabObject as Component;
            if (physGrabComponent != null)
            {
                rb = physGrabComponent.GetComponent<Rigidbody>();
                if (rb == null)
                {
                    rb = physGrabComponent.GetComponentInChildren<Rigidbody>(true);
                }

                if (rb != null)
                {
                    return rb;
                }
            }

            return null;
        }

        private void EnforceVisualState()
        {
            // Only the object's own active flag is restored; LateUpdate does not run at all while
            // an ancestor is inactive.
            if (!gameObject.activeSelf)
            {
                gameObject.SetActive(true);
            }

            // Needs a recorded pose; without one there is no local offset to restore.
            if (_physicsTransform != null && transform.parent != _physicsTransform && _hasBoundLocalPose)
            {
                // If something reparents the visual, restore the cached direct-child
                // mirror relationship.
                transform.SetParent(_physicsTransform, false);
                transform.localPosition = _boundLocalPosition;
                transform.localRotation = _boundLocalRotation;
                transform.localScale = _boundLocalScale;
                Debug.LogWarning("[OoglyDragonVisual] Restored Dragon visual as a direct child of its native Rigidbody transform.");
            }

            // Re-collected every frame, including inactive children, so custom renderers created
            // later are also forced on.
            CacheCustomRenderers();
            for (int i = 0; i < _customRenderers.Length; i++)
            {
                // Keep every custom renderer enabled.
                Renderer renderer = _customRenderers[i];
                if (renderer != null && !renderer.enabled)
                {
                    renderer.enabled = true;
                }
            }

            CacheFallbackRenderers();
            // Fallback renderers on or under this visual are skipped, so a fallback list that
            // overlaps the custom hierarchy cannot hide the dragon.
            for (int i = 0; i < _fallbackRenderers.Length; i++)
            {
                Renderer renderer = _fallbackRenderers[i];
                if (renderer == null || renderer.transform == transform || renderer.transform.IsChildOf(transform))
                {
                    continue;
                }

                // Hide only the stock body meshes; renderers named like effects stay visible.
                if ((renderer is MeshRenderer || renderer is SkinnedMeshRenderer) &&
                    !IsEffectRendererName(renderer.gameObject != null ? renderer.gameObject.name : string.Empty) &&
                    renderer.enabled)
                {
                    renderer.enabled = false;
                }
            }
        }

        /// <summary>
        /// Samples the body every 2s of unscaled time and logs at most one line per sample. The
        /// first sample only sets the baseline. Example: 0.02m of movement over 2s adds 2s of
        /// stillness; the next slow sample brings it to 4s, which passes 3.5 and triggers the stuck
        /// warning. That warning then repeats at most every 4s.
        /// </summary>
        private void UpdateMotionAndAiDiagnostics()
        {
            if (_physicsBody == null || Time.unscaledTime < _nextMotionDiagnosticsTime)
            {
                return;
            }

            const float sampleInterval = 2f;
            float now = Time.unscaledTime;
            _nextMotionDiagnosticsTime = now + sampleInterval;

            Vector3 currentPosition = _physicsBody.position;
            // Elapsed time is measured from the actual previous sample, which can exceed 2s when
            // frames are long; the 0.001 floor keeps it positive.
            float elapsed = _hasMotionSample ? Mathf.Max(0.001f, now - _lastMotionSampleTime) : 0f;
            float displacement = _hasMotionSample ? Vector3.Distance(currentPosition, _lastMotionSamplePosition) : 0f;
            if (_hasMotionSample)
            {
                if (displacement < 0.035f)
                {
                    _stationaryDuration += elapsed;
                }
                else
                {
                    _stationaryDuration = 0f;
                }
            }
            else
            {
                _hasMotionSample = true;
            }

            _lastMotionSamplePosition = currentPosition;
            _lastMotionSampleTime = now;

            string aiState = DescribeOoglyAiState();
            // A jump of 2.5m or more takes priority over the stuck check and is throttled to one
            // warning per 3s. A throttled warning falls through to the next branch.
            if (displacement >= 2.5f && now >= _nextTeleportWarningTime)
            {
                _nextTeleportWarningTime = now + 3f;
                Debug.LogWarning("[OoglyAI] Large native position change detected (" + displacement.ToString("F2") +
                                 "m / 2s). This may be the original Oogly teleport/recovery behaviour. position=" +
                                 currentPosition.ToString("F3") + "; AI=" + aiState + "; " + DescribeTransforms());
            }
            else if (_stationaryDuration >= 3.5f && now >= _nextStuckWarningTime)
            {
                _nextStuckWarningTime = now + 4f;
                Debug.LogWarning("[OoglyAI] Native Oogly Rigidbody has remained almost stationary for " +
                                 _stationaryDuration.ToString("F1") + "s. No mod-side position correction is active. AI=" +
                                 aiState + "; nativeSolidColliders=" + _nativeSolidColliderCount + "; " +
                                 DescribeTransforms());
            }
            else
            {
                Debug.Log("[OoglyAI] position=" + currentPosition.ToString("F3") + "; displacement2s=" +
                          displacement.ToString("F3") + "; stationary=" + _stationaryDuration.ToString("F1") +
                          "s; bodyKinematic=" + _physicsBody.isKinematic + "; AI=" + aiState + ".");
            }
        }

        /// <summary>
        /// Builds a text summary of up to 18 instance fields and properties on the EnemyOogly
        /// controller. Members are chosen by keyword and must hold simple values. Property getters
        /// are actually invoked, and a member whose read throws is skipped.
        /// </summary>
        private string DescribeOoglyAiState()
        {
            if (_ooglyController == null)
            {
                return "<EnemyOogly not resolved>";
            }

            List<string> values = new List<string>();
            MemberInfo[] members;
            try
            {
                members = _ooglyController.GetType().GetMembers(Flags);
            }
            catch
            {
                return "<reflection unavailable>";
            }

            // The 18-entry cap stops the scan early, so the members reported depend on the order
            // GetMembers returns them.
            for (int i = 0; i < members.Length && values.Count < 18; i++)
            {
                MemberInfo member = members[i];
                string name = member.Name;
                if (!ContainsDiagnosticKeyword(name))
                {
                    continue;
                }

                object value = null;
                try
                {
                    FieldInfo field = member as FieldInfo;
                    if (field != null)
                    {
                        if (field.IsStatic)
                        {
                            continue;
                        }
                        value = field.GetValue(_ooglyController);
                    }
                    else if (member is PropertyInfo property)
                    {
                        // Indexed properties cannot be read without arguments, so they are
                        // skipped, as are static getters.
                        if (property.GetIndexParameters().Length != 0)
                        {
                            continue;
                        }
                        MethodInfo getter = property.GetGetMethod(true);
                        if (getter == null || getter.IsStatic)
                        {
                            continue;
                        }
                        value = getter.Invoke(_ooglyController, null);
                    }
                    else
                    {
                        continue;
                    }
                }
                catch
                {
                    continue;
                }

                if (!IsSimpleDiagnosticValue(value))
                {
                    continue;
                }

                values.Add(name + "=" + (value != null ? value.ToString() : "<null>"));
            }

            if (values.Count == 0)
            {
                return "<no public diagnostic state members found>";
            }

            return string.Join("; ", values.ToArray());
        }

        /// <summary>
        /// Case-insensitive substring match, so a name such as _roamTimer or ceilingCheck
        /// qualifies.
        /// </summary>
        private static bool ContainsDiagnosticKeyword(string name)
        {
            if (string.IsNullOrEmpty(name))
            {
                return false;
            }

            return name.IndexOf("state", StringComparison.OrdinalIgnoreCase) >= 0 ||
                   name.IndexOf("roam", StringComparison.OrdinalIgnoreCase) >= 0 ||
                   name.IndexOf("teleport", StringComparison.OrdinalIgnoreCase) >= 0 ||
                   name.IndexOf("stuck", StringComparison.OrdinalIgnoreCase) >= 0 ||
                   name.IndexOf("ceil", StringComparison.OrdinalIgnoreCase) >= 0 ||
                   name.IndexOf("target", StringComparison.OrdinalIgnoreCase) >= 0 ||
                   name.IndexOf("cooldown", StringComparison.OrdinalIgnoreCase) >= 0 ||
                   name.IndexOf("timer", StringComparison.OrdinalIgnoreCase) >= 0;
        }

        /// <summary>
        /// Only nulls, primitives, enums, strings and Unity vector or quaternion values pass, which
        /// keeps the log free of object dumps.
        /// </summary>
        private static bool IsSimpleDiagnosticValue(object value)
        {
            if (value == null)
            {
                return false;
            }

            Type valueType = value.GetType();
            return valueType.IsPrimitive || valueType.IsEnum || value is string || value is Vector2 || value is Vector3 || value is Quaternion;
        }

        private void CacheCustomRenderers()
        {
            _customRenderers = GetComponentsInChildren<Renderer>(true);
        }

        /// <summary>
        /// Normalises a null array to empty and adds its live entries to the known set. Destroyed
        /// entries look null and are not added.
        /// </summary>
        private void CacheFallbackRenderers()
        {
            if (_fallbackRenderers == null)
            {
                _fallbackRenderers = Array.Empty<Renderer>();
            }

            for (int i = 0; i < _fallbackRenderers.Length; i++)
            {
                Renderer renderer = _fallbackRenderers[i];
                if (renderer != null)
                {
                    _knownFallbackRenderers.Add(renderer);
                }
            }
        }

        /// <summary>
        /// Disables every renderer under the visual, effect renderers included, and leaves them
        /// enabled state as set until EnforceVisualState turns them back on.
        /// </summary>
        private void HideCustomBody()
        {
            CacheCustomRenderers();
            for (int i = 0; i < _customRenderers.Length; i++)
            {
                Renderer renderer = _customRenderers[i];
                if (renderer != null)
                {
                    renderer.enabled = false;
                }
            }
        }

        /// <summary>
        /// Uses the accumulated set rather than the current array. It enables stock mesh renderers
        /// but leaves effect-named renderers in whatever state they are in.
        /// </summary>
        private void RestoreFallbackBody()
        {
            CacheFallbackRenderers();
            foreach (Renderer renderer in _knownFallbackRenderers)
            {
                if (renderer == null)
                {
                    continue;
                }

                if ((renderer is MeshRenderer || renderer is SkinnedMeshRenderer) &&
                    !IsEffectRendererName(renderer.gameObject != null ? renderer.gameObject.name : string.Empty))
                {
                    renderer.enabled = true;
                }
            }
        }

        /// <summary>
        /// Names and world positions of the resolved chain, the bound body and the visual, used in
        /// log lines.
        /// </summary>
        private string DescribeTransforms()
        {
            return "root=" + PositionOf(_networkRoot) +
                   "; EnemyOogly=" + PositionOf(_ooglyController != null ? _ooglyController.transform : null) +
                   "; Enemy=" + PositionOf(_enemyComponent != null ? _enemyComponent.transform : null) +
                   "; EnemyRigidbody=" + PositionOf(_enemyRigidbodyComponent != null ? _enemyRigidbodyComponent.transform : null) +
                   "; Rigidbody=" + PositionOf(_physicsTransform) +
                   "; visual=" + transform.position.ToString("F3") +
                   "; visualParent=" + (transform.parent != null ? transform.parent.name : "<none>");
        }

        private static string PositionOf(Transform value)
        {
            return value != null ? value.name + "@" + value.position.ToString("F3") : "<not found>";
        }

        /// <summary>
        /// Case-insensitive substring match on the object name; for example, LaserBeam_01 counts as
        /// an effect renderer.
        /// </summary>
        private static bool IsEffectRendererName(string objectName)
        {
            if (string.IsNullOrEmpty(objectName))
            {
                return false;
            }

            return objectName.IndexOf("laser", StringComparison.OrdinalIgnoreCase) >= 0 ||
                   objectName.IndexOf("beam", StringComparison.OrdinalIgnoreCase) >= 0 ||
                   objectName.IndexOf("ray", StringComparison.OrdinalIgnoreCase) >= 0 ||
                   objectName.IndexOf("effect", StringComparison.OrdinalIgnoreCase) >= 0 ||
                   objectName.IndexOf("vfx", StringComparison.OrdinalIgnoreCase) >= 0 ||
                   objectName.IndexOf("glow", StringComparison.OrdinalIgnoreCase) >= 0 ||
                   objectName.IndexOf("trail", StringComparison.OrdinalIgnoreCase) >= 0;
        }

        /// <summary>
        /// Matches the short type name exactly, ignoring namespace and subclasses. The search
        /// covers the root and inactive children, and the first component in
        /// GetComponentsInChildren order wins.
        /// </summary>
        private static Component FindComponentInHierarchy(Transform root, string typeName)
        {
            if (root == null || string.IsNullOrEmpty(typeName))
            {
                return null;
            }

            Component[] components = root.GetComponentsInChildren<Component>(true);
            for (int i = 0; i < components.Length; i++)
            {
                Component candidate = components[i];
                if (candidate != null && string.Equals(candidate.GetType().Name, typeName, StringComparison.Ordinal))
                {
                    return candidate;
                }
            }

            return null;
        }

        /// <summary>
        /// Checks the start transform first, then each ancestor; GetComponent with a Type also
        /// matches subclasses.
        /// </summary>
        private static Component FindComponentInParents(Transform start, Type componentType)
        {
            if (start == null || componentType == null)
            {
                return null;
            }

            Transform current = start;
            while (current != null)
            {
                Component candidate = current.GetComponent(componentType);
                if (candidate != null)
                {
                    return candidate;
                }

                current = current.parent;
            }

            return null;
        }

        /// <summary>
        /// Assembly.GetType expects the namespace-qualified name; the first assembly that defines
        /// it wins.
        /// </summary>
        private static Type FindLoadedType(string typeName)
        {
            Assembly[] assemblies = AppDomain.CurrentDomain.GetAssemblies();
            for (int i = 0; i < assemblies.Length; i++)
            {
                Type type = assemblies[i].GetType(typeName, false);
                if (type != null)
                {
                    return type;
                }
            }

            return null;
        }

        /// <summary>
        /// A property is preferred over a field with the same name. Any reflection exception, such
        /// as a throwing getter, is logged as a warning and yields null, so callers can chain reads
        /// without null checks.
        /// </summary>
        private static object ReadMember(object instance, string memberName)
        {
            if (instance == null || string.IsNullOrEmpty(memberName))
            {
                return null;
            }

            try
            {
                Type type = instance.GetType();
                PropertyInfo property = type.GetProperty(memberName, Flags);
                if (property != null)
                {
                    return property.GetValue(instance, null);
                }

                FieldInfo field = type.GetField(memberName, Flags);
                if (field != null)
                {
                    return field.GetValue(instance);
                }
            }
            catch (Exception exception)
            {
                Debug.LogWarning("[OoglyDragonVisual] Could not read '" + memberName + "' from " + instance.GetType().Name + ": " + exception.GetType().Name + ".");
            }

            return null;
        }
    }
}
