/*
 * Keeps a custom mesh attached to an enemy's native Rigidbody. It finds the hunter controller,
 * that controller's enemy component and the enemy's Rigidbody by reflection over type and member
 * names. It fits the mesh once to the Rigidbody's solid colliders, then parents it under the
 * Rigidbody's transform with the fitted local pose. Binding is retried by Start, by
 * RetryBindingUntilReady and from LateUpdate, and _rebindRoutineRunning stops a second retry loop
 * from starting while one runs. While unbound the stock mesh renderers are shown and the custom
 * ones hidden, and binding reverses this. Once bound, LateUpdate refreshes the binding every 0.75
 * s of unscaled time, freezes the baked pose when the enemy is stunned or its Animator is paused,
 * and otherwise re-aligns yaw.
 */
using System;
using System.Collections;
using System.Reflection;
using UnityEngine;

namespace FanRunnerTestClone
{
    /// <summary>
    /// Attaches the custom Huntsman mesh to the enemy's native physics body, keeping the native
    /// controller, colliders, and Rigidbody.  The stock renderers stay visible until the custom
    /// mesh has been bound and fitted to the native colliders.
    /// </summary>
    internal sealed class HuntsmanVisualFallFollower : MonoBehaviour
    {
        /// <summary>
        /// Instance members of any visibility, used to find a parameterless IsStunned method
        /// whether it is public or private.
        /// </summary>
        private const BindingFlags Flags = BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic;

        /// <summary>
        /// Held as Component because the EnemyHunter type is only known at run time. It is either
        /// handed in by NotifyHuntsmanSpawn or found by walking up from this transform.
        /// </summary>
        private Component _hunterController;
        /// <summary>
        /// Read from the controller's "enemy" member or found up the hierarchy; it is the source of
        /// both the Rigidbody and IsStunned.
        /// </summary>
        private Component _enemyComponent;
        /// <summary>
        /// Transform of _physicsBody and the parent this visual is attached to. It is never
        /// accepted when it is this transform or one of its descendants.
        /// </summary>
        private Transform _physicsTransform;
        private Rigidbody _physicsBody;
        /// <summary>
        /// Cached reflected IsStunned. Null means either not looked up or not present, and
        /// IsEnemyStunned looks it up again in that case.
        /// </summary>
        private MethodInfo _isStunnedMethod;
        /// <summary>
        /// Native Animator; a speed at or below 0.001 counts as frozen in LateUpdate.
        /// </summary>
        private Animator _nativeAnimator;
        private BakedMeshAnimationPlayer _animationPlayer;
        /// <summary>
        /// Stock renderers to toggle. When this is null or empty, SetFallbackRenderersVisible uses
        /// every renderer under the root instead.
        /// </summary>
        [SerializeField] private Renderer[] _fallbackRenderers;

        /// <summary>
        /// Set by a successful TryBindToNativeBody and cleared when the body is lost or a new spawn
        /// is announced; LateUpdate's follow logic runs only while it is true.
        /// </summary>
        private bool _initialized;
        /// <summary>
        /// Set on the first successful bind and never cleared, so collider fitting runs at most
        /// once for this object. The three fields below are the local pose replayed on every later
        /// re-parent.
        /// </summary>
        private bool _hasBoundLocalPose;
        private Vector3 _boundLocalPosition;
        private Quaternion _boundLocalRotation;
        private Vector3 _boundLocalScale;
        /// <summary>
        /// Unscaled time after which LateUpdate may start a retry coroutine; each pass of the retry
        /// loop pushes it 0.75 s ahead.
        /// </summary>
        private float _nextBindRetryTime;
        /// <summary>
        /// Starts at zero, so the first bound LateUpdate refreshes the binding at once.
        /// </summary>
        private float _nextReferenceRefreshTime;
        /// <summary>
        /// True while Start or RetryBindingUntilReady is looping, and checked before every
        /// StartCoroutine so two loops don't race to bind.
        /// </summary>
        private bool _rebindRoutineRunning;
        [SerializeField]
        private float _modelYawCorrection = 180f;
        /// <summary>
        /// NaN so the first facing alignment always logs. After that, a log happens only when local
        /// yaw moves by 5 degrees or more.
        /// </summary>
        private float _lastLoggedLocalYaw = float.NaN;

        /// <summary>
        /// Takes effect the next time stock visibility is toggled; it does not toggle anything
        /// itself.
        /// </summary>
        public void SetFallbackRenderers(Renderer[] renderers)
        {
            _fallbackRenderers = renderers;
        }

        /// <summary>
        /// Applied the next time ApplyControllerRelativeYaw runs, which is on the first bind and in
        /// each bound, unfrozen LateUpdate.
        /// </summary>
        public void SetModelYawCorrection(float degrees)
        {
            _modelYawCorrection = degrees;
        }

        /// <summary>
        /// Unity runs Start as a coroutine before the first Update. It tries to bind once per frame
        /// for 120 frames, then shows the stock mesh, hides the custom one and retries every 0.75 s
        /// of real time until bound. The flag stays true for the whole run so neither LateUpdate
        /// nor NotifyHuntsmanSpawn starts a second loop meanwhile.
        /// </summary>
        private IEnumerator Start()
        {
            _rebindRoutineRunning = true;

            // Give the controller a short grace period before falling back to the slower retry loop.
            for (int retry = 0; retry < 120; retry++)
            {
                if (TryBindToNativeBody())
                {
                    _rebindRoutineRunning = false;
                    yield break;
                }

                yield return null;
            }

            // Reached only after 120 failed frames; the stock visuals come back so the enemy keeps
            // a visible body while binding waits.
            RestoreFallbackVisual();
            SetCustomRenderersVisible(false);

            Debug.LogWarning("[CreeperRunner] Huntsman visual is waiting for its native Rigidbody. Stock body remains visible; visual binding will retry without changing the enemy spawn.");

            // this != null uses Unity's overloaded equality, so the loop ends once the component
            // has been destroyed.
            while (this != null && !_initialized)
            {
                if (TryBindToNativeBody())
                {
                    break;
                }

                // The wait is in real time, so a paused or slowed time scale does not stall
                // rebinding.
                yield return new WaitForSecondsRealtime(0.75f);
            }

            _rebindRoutineRunning = false;
        }

        /// <summary>
        /// Disabling only this component leaves coroutines running, so in that case the flag is
        /// kept as it is.
        /// </summary>
        private void OnDisable()
        {
            if (!gameObject.activeInHierarchy)
            {
                // Coroutines stop on a pooled/despawned clone, so allow the retry routine to restart.
                _rebindRoutineRunning = false;
            }
        }

        /// <summary>
        /// Entry point for a fresh or reused spawn. It drops every cached reference except the
        /// bound pose, shows the stock mesh, hides the custom one and starts a retry loop unless
        /// one is already running. Passing null makes the next bind search upward from this
        /// transform for the controller. _hasBoundLocalPose is not reset, so a reused clone skips
        /// fitting and replays its first pose.
        /// </summary>
        public void NotifyHuntsmanSpawn(Component spawnedHunter = null)
        {
            _initialized = false;
            _hunterController = spawnedHunter;
            // TryBindToNativeBody reads this member again, so this value is only a starting point.
            _enemyComponent = spawnedHunter != null ? ReadMember(spawnedHunter, "enemy") as Component : null;
            _physicsBody = null;
            _physicsTransform = null;
            _isStunnedMethod = null;
            _nativeAnimator = null;
            _animationPlayer = GetComponent<BakedMeshAnimationPlayer>();

            RestoreFallbackVisual();
            SetCustomRenderersVisible(false);

            // Makes LateUpdate eligible to start a retry immediately if no routine is running.
            _nextBindRetryTime = Time.unscaledTime;
            if (!_rebindRoutineRunning)
            {
                StartCoroutine(RetryBindingUntilReady());
            }
        }

        /// <summary>
        /// Resolves the controller, enemy, Animator and Rigidbody in that order, and returns false
        /// at the first missing link, leaving the object unbound. On success it fits the mesh
        /// (first time only), parents it under the Rigidbody, swaps renderer visibility and sets
        /// _initialized. Partial results, such as _enemyComponent, stay cached after a false
        /// return.
        /// </summary>
        private bool TryBindToNativeBody()
        {
            // Both types are looked up by name across all loaded assemblies on every call; without
            // both of them nothing can bind.
            Type hunterType = FindLoadedType("EnemyHunter");
            Type enemyType = FindLoadedType("Enemy");
            if (hunterType == null || enemyType == null)
            {
                return false;
            }

            if (_hunterController == null)
            {
                _hunterController = FindComponentInParents(transform, hunterType);
            }

            // Rejects a component handed to NotifyHuntsmanSpawn that is not an EnemyHunter
            // instance.
            if (_hunterController == null || (hunterType != null && !hunterType.IsInstanceOfType(_hunterController)))
            {
                return false;
            }

            // The controller's own "enemy" field or property wins; the parent walk is only a
            // fallback.
            _enemyComponent = ReadMember(_hunterController, "enemy") as Component;
            if (_enemyComponent == null)
            {
                _enemyComponent = FindComponentInParents(_hunterController.transform, enemyType);
            }

            if (_enemyComponent == null)
            {
                return false;
            }

            // Looks for an instance IsStunned with no parameters. A null result is allowed, and
            // IsEnemyStunned treats it as not stunned.
            _isStunnedMethod = _enemyComponent.GetType().GetMethod("IsStunned", Flags, null, Type.EmptyTypes, null);

            Type animType = FindLoadedType("EnemyHunterAnim");
            // Includes inactive children. ReadMember returns null when nativeAnim is null, so the
            // plain Animator search below also covers a missing anim component.
            Component nativeAnim = animType != null ? _hunterController.GetComponentInChildren(animType, true) : null;
            _nativeAnimator = ReadMember(nativeAnim, "animator") as Animator;
            if (_nativeAnimator == null)
            {
                _nativeAnimator = _hunterController.GetComponentInChildren<Animator>(true);
            }

            _physicsBody = ResolvePhysicsBody(_enemyComponent);
            if (_physicsBody == null)
            {
                return false;
            }

            _physicsTransform = _physicsBody.transform;
            // Parenting this transform under its own descendant cannot form a valid hierarchy, so
            // such a body is refused.
            if (_physicsTransform == transform || _physicsTransform.IsChildOf(transform))
            {
                return false;
            }

            // Stays true on rebinds, so the log below reports success even when fitting was
            // skipped.
            bool colliderFitOk = true;

            // Do not re-measure/refit the same clone after it has been bound once.
            // Every recovery uses the exact physical alignment captured when the mesh first bound.
            if (!_hasBoundLocalPose)
            {
                // Fitting runs in world space before reparenting and only on the first bind. It
                // multiplies the current scale, so repeating it on a reused clone would compound
                // the scale. A spawn notice or the end of the grace period hid the custom
                // renderers, and only enabled ones are measured, so they are shown first.
                SetCustomRenderersVisible(true);
                // A failed fit is only logged; binding still goes ahead with the unfitted
                // transform.
                colliderFitOk = TryAlignToNativeColliders();
                if (!colliderFitOk)
                {
                    Debug.LogWarning("[CreeperRunner] Huntsman native Rigidbody was found, but its active non-trigger colliders could not be used for final visual bounds fitting. The model will still share the Rigidbody transform.");
                }
            }

            _animationPlayer = GetComponent<BakedMeshAnimationPlayer>();
            if (_animationPlayer != null)
            {
                // Passes the controller and the body transform to the animation player before
                // parenting.
                _animationPlayer.BindHunter(_hunterController);
                _animationPlayer.BindMovementTransform(_physicsTransform);
            }

            // Preserve the collider-fitted offset across native pool reuse.
            if (!_hasBoundLocalPose)
            {
                // worldPositionStays true keeps the fitted world pose, so the local values
                // captured next encode the fitted offset relative to the body.
                transform.SetParent(_physicsTransform, true);
                // Yaw is applied after parenting because it writes localRotation relative to the
                // body.
                ApplyControllerRelativeYaw();
                _boundLocalPosition = transform.localPosition;
                _boundLocalRotation = transform.localRotation;
                _boundLocalScale = transform.localScale;
                _hasBoundLocalPose = true;
            }
            else
            {
                // The stored pose is set explicitly, so the offset from the first bind is reused
                // wherever the clone now sits.
                transform.SetParent(_physicsTransform, false);
                transform.localPosition = _boundLocalPosition;
                transform.localRotation = _boundLocalRotation;
                transform.localScale = _boundLocalScale;
            }

            // Needed here because the rebind branch never reached the earlier
            // SetCustomRenderersVisible(true).
            SetCustomRenderersVisible(true);
            SetFallbackRenderersVisible(false);

            _initialized = true;

            // Used only for the log. It counts enabled, solid colliders under the body whose
            // attached Rigidbody sits on the body's own transform.
            int attachedColliderCount = 0;
            Collider[] attachedColliders = _physicsTransform.GetComponentsInChildren<Collider>(true);
            for (int colliderIndex = 0; colliderIndex < attachedColliders.Length; colliderIndex++)
            {
                if (attachedColliders[colliderIndex] != null && attachedColliders[colliderIndex].enabled && !attachedColliders[colliderIndex].isTrigger &&
                    attachedColliders[colliderIndex].attachedRigidbody != null && attachedColliders[colliderIndex].attachedRigidbody.transform == _physicsTransform)
                {
                    attachedColliderCount++;
                }
            }

            Debug.Log("[CreeperRunner] Huntsman visual locked to native physics body. Collider-fit=" + colliderFitOk +
                      "; Controller='" + _hunterController.transform.name + "'; Rigidbody transform='" + _physicsTransform.name +
                      "'; local position=" + transform.localPosition.ToString("F4") + "; local rotation=" + transform.localEulerAngles.ToString("F2") +
                      "; local scale=" + transform.localScale.ToString("F4") + "; attached non-trigger colliders=" + attachedColliderCount +
                      ". Model transform is now driven only by the native Rigidbody.");

            return true;
        }

        /// <summary>
        /// Sets this visual's local rotation to a pure yaw. The yaw is the signed horizontal angle
        /// from the body's forward to the controller's forward, plus _modelYawCorrection. Example:
        /// with the body facing +Z and the controller facing +X, the signed angle about up is 90,
        /// so with the default correction the local yaw becomes 270.
        /// </summary>
        private void ApplyControllerRelativeYaw()
        {
            if (_hunterController == null || _physicsTransform == null)
            {
                return;
            }

            // Never rotate around an airborne/tumbling body.
            if (Vector3.Dot(_physicsTransform.up, Vector3.up) < 0.7f)
            {
                return;
            }

            Vector3 bodyForward = Vector3.ProjectOnPlane(_physicsTransform.forward, Vector3.up);
            Vector3 controllerForward = Vector3.ProjectOnPlane(_hunterController.transform.forward, Vector3.up);

            // A squared length below 0.0001 means a horizontal length under 0.01 after projection,
            // which is too short to give a heading.
            if (bodyForward.sqrMagnitude < 0.0001f || controllerForward.sqrMagnitude < 0.0001f)
            {
                Debug.LogWarning("[CreeperRunner] Huntsman yaw alignment skipped because the controller/body forward vector was nearly vertical.");
                return;
            }

            bodyForward.Normalize();
            controllerForward.Normalize();

            float rotationDifference = Vector3.SignedAngle(bodyForward, controllerForward, Vector3.up);
            float finalYaw = rotationDifference + _modelYawCorrection;
            Quaternion alignment = Quaternion.Euler(0f, finalYaw, 0f);
            // Differences of 0.25 degrees or less leave the rotation untouched.
            float alignmentError = Quaternion.Angle(transform.localRotation, alignment);

            if (alignmentError > 0.25f)
            {
                transform.localRotation = alignment;
            }

            // Read back after the write, so the log reports the yaw actually in effect.
            float finalLocalYaw = transform.localEulerAngles.y;
            if (float.IsNaN(_lastLoggedLocalYaw) || Mathf.Abs(Mathf.DeltaAngle(_lastLoggedLocalYaw, finalLocalYaw)) >= 5f)
            {
                _lastLoggedLocalYaw = finalLocalYaw;
                Debug.Log("[CreeperRunner] Huntsman visual facing aligned. controllerYaw=" + _hunterController.transform.eulerAngles.y.ToString("F1") +
                          "; physicsBodyYaw=" + _physicsTransform.eulerAngles.y.ToString("F1") +
                          "; bodyToControllerYaw=" + rotationDifference.ToString("F1") +
                          "; configuredModelYaw=" + _modelYawCorrection.ToString("F1") +
                          "; finalLocalYaw=" + finalLocalYaw.ToString("F1") +
                          "; rotationError=" + alignmentError.ToString("F1") + ".");
            }
        }

        /// <summary>
        /// Runs after every Update. While unbound, it only starts a retry when one is due and none
        /// is running. While bound, it refreshes the references, falls back to stock if the body is
        /// gone, restores parenting, and then decides between freezing and yaw alignment.
        /// </summary>
        private void LateUpdate()
        {
            // Keep retrying until bound; once bound, periodically refresh the binding so a reused
            // spawn follows its current native body.
            if (!_initialized)
            {
                if (Time.unscaledTime >= _nextBindRetryTime && !_rebindRoutineRunning)
                {
                    StartCoroutine(RetryBindingUntilReady());
                }

                return;
            }

            if (Time.unscaledTime >= _nextReferenceRefreshTime)
            {
                _nextReferenceRefreshTime = Time.unscaledTime + 0.75f;
                RefreshNativeBinding();
            }

            // The Unity-null checks here also catch a body destroyed since the last frame. In that
            // case the stock mesh returns, the baked pose is frozen and retries begin.
            if (!_initialized || _physicsTransform == null || _physicsBody == null)
            {
                RestoreFallbackVisual();
                SetCustomRenderersVisible(false);
                _initialized = false;

                if (_animationPlayer != null)
                {
                    _animationPlayer.SetExternalPoseFrozen(true);
                }

                if (!_rebindRoutineRunning)
                {
                    StartCoroutine(RetryBindingUntilReady());
                }

                return;
            }

            // Something moved the visual out from under the body since the last frame, so the
            // first-bind pose is replayed.
            if (transform.parent != _physicsTransform)
            {
                transform.SetParent(_physicsTransform, false);
                transform.localPosition = _boundLocalPosition;
                transform.localRotation = _boundLocalRotation;
                transform.localScale = _boundLocalScale;
            }

            if (_animationPlayer != null)
            {
                _animationPlayer.BindMovementTransform(_physicsTransform);
            }

            bool enemyStunned = IsEnemyStunned();
            // A speed at or below 0.001 counts as paused.
            bool nativeAnimatorFrozen = _nativeAnimator != null && _nativeAnimator.speed <= 0.001f;

            if (_animationPlayer != null)
            {
                _animationPlayer.SetExternalPoseFrozen(enemyStunned || nativeAnimatorFrozen);
            }

            // Yaw is left alone while frozen, so the held pose keeps its facing.
            if (!enemyStunned && !nativeAnimatorFrozen)
            {
                ApplyControllerRelativeYaw();
            }
        }

        /// <summary>
        /// Polls binding every 0.75 s of real time until bound or destroyed, and exits at once if
        /// another loop holds the flag. The first attempt happens immediately, so a call from
        /// NotifyHuntsmanSpawn tries to bind in the same frame.
        /// </summary>
        private IEnumerator RetryBindingUntilReady()
        {
            if (_rebindRoutineRunning)
            {
                yield break;
            }

            _rebindRoutineRunning = true;

            while (this != null && !_initialized)
            {
                // Pushed ahead before the attempt, so LateUpdate sees no retry as due while this
                // loop is waiting.
                _nextBindRetryTime = Time.unscaledTime + 0.75f;

                if (TryBindToNativeBody())
                {
                    break;
                }

                yield return new WaitForSecondsRealtime(0.75f);
            }

            _rebindRoutineRunning = false;
        }

        /// <summary>
        /// Re-resolves the controller, enemy and Rigidbody without fitting. When the body differs
        /// from the cached one, or the visual is no longer its child, it adopts the new references
        /// and replays the stored local pose. Any missing link returns quietly and leaves the
        /// current binding in place.
        /// </summary>
        private void RefreshNativeBinding()
        {
            Type hunterType = FindLoadedType("EnemyHunter");
            Type enemyType = FindLoadedType("Enemy");
            // Prefers the cached controller, so a controller higher up is searched for only when
            // the cached one is gone.
            Component controller = _hunterController != null ? _hunterController : FindComponentInParents(transform, hunterType);
            if (controller == null || (hunterType != null && !hunterType.IsInstanceOfType(controller)))
            {
                return;
            }

            Component enemy = ReadMember(controller, "enemy") as Component;
            if (enemy == null)
            {
                enemy = FindComponentInParents(controller.transform, enemyType);
            }

            if (enemy == null)
            {
                return;
            }

            Rigidbody rb = ResolvePhysicsBody(enemy);
            if (rb == null)
            {
                return;
            }

            Transform target = rb.transform;
            if (target == transform || target.IsChildOf(transform))
            {
                return;
            }

            // A plain reparent by something else also takes this path, not only a new Rigidbody.
            if (rb != _physicsBody || transform.parent != target)
            {
                _hunterController = controller;
                _enemyComponent = enemy;
                _physicsBody = rb;
                _physicsTransform = target;
                _isStunnedMethod = _enemyComponent.GetType().GetMethod("IsStunned", Flags, null, Type.EmptyTypes, null);
                _animationPlayer = GetComponent<BakedMeshAnimationPlayer>();
                if (_animationPlayer != null)
                {
                    _animationPlayer.BindHunter(_hunterController);
                    _animationPlayer.BindMovementTransform(_physicsTransform);
                }
                // This only runs while bound, which implies a successful first bind, so the stored
                // pose is valid here.
                transform.SetParent(_physicsTransform, false);
                transform.localPosition = _boundLocalPosition;
                transform.localRotation = _boundLocalRotation;
                transform.localScale = _boundLocalScale;
                SetCustomRenderersVisible(true);
                SetFallbackRenderersVisible(false);
                Debug.LogWarning("[CreeperRunner] Huntsman visual rebound to the current native Rigidbody after a pooled/reused spawn.");
            }
        }

        /// <summary>
        /// Single place to bring the stock mesh back when binding is lost or not yet done.
        /// </summary>
        private void RestoreFallbackVisual()
        {
            SetFallbackRenderersVisible(true);
        }

        /// <summary>
        /// Only MeshRenderer and SkinnedMeshRenderer are switched. Without a list, it scans every
        /// renderer under the top-level root, including inactive ones.
        /// </summary>
        private void SetFallbackRenderersVisible(bool visible)
        {
            Renderer[] renderers = _fallbackRenderers;
            if (renderers == null || renderers.Length == 0)
            {
                Transform root = transform.root;
                renderers = root != null ? root.GetComponentsInChildren<Renderer>(true) : null;
            }

            if (renderers == null)
            {
                return;
            }

            for (int index = 0; index < renderers.Length; index++)
            {
                Renderer renderer = renderers[index];
                // Renderers on this object or its children belong to the custom mesh and are left
                // to SetCustomRenderersVisible.
                if (renderer == null || renderer.transform == transform || renderer.transform.IsChildOf(transform))
                {
                    continue;
                }

                // Hide only native mesh renderers. Do not disable particles, lights, enemy-eye VFX,
                // or other enemy effects that can be owned by the parent prefab graph.
                if (renderer is MeshRenderer || renderer is SkinnedMeshRenderer)
                {
                    renderer.enabled = visible;
                }
            }
        }

        /// <summary>
        /// Toggles every renderer under this object, including inactive children and renderers of
        /// any kind, unlike the stock path, which touches mesh renderers only.
        /// </summary>
        private void SetCustomRenderersVisible(bool visible)
        {
            Renderer[] renderers = GetComponentsInChildren<Renderer>(true);
            for (int index = 0; index < renderers.Length; index++)
            {
                if (renderers[index] != null)
                {
                    renderers[index].enabled = visible;
                }
            }
        }

        /// <summary>
        /// Calls the reflected IsStunned. A missing enemy, a missing method, a thrown exception or
        /// a non-bool result all count as not stunned.
        /// </summary>
        private bool IsEnemyStunned()
        {
            if (_enemyComponent == null)
            {
                return false;
            }

            if (_isStunnedMethod == null)
            {
                _isStunnedMethod = _enemyComponent.GetType().GetMethod("IsStunned", Flags, null, Type.EmptyTypes, null);
            }

            if (_isStunnedMethod == null)
            {
                return false;
            }

            try
            {
                object result = _isStunnedMethod.Invoke(_enemyComponent, null);
                return result is bool && (bool)result;
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// Takes the union of world bounds of the body's enabled, active, solid colliders attached
        /// to it. It also takes the union of this visual's enabled mesh renderers, excluding any
        /// whose object name contains sword, weapon, bow, arrow or quiver. It scales the visual
        /// uniformly so the heights match, measures again, then moves it so its bottom sits on the
        /// collider bottom and it is centred horizontally. Example: colliders 2.0 tall and a visual
        /// 0.5 tall give a factor of 4.
        /// </summary>
        private bool TryAlignToNativeColliders()
        {
            if (_physicsBody == null)
            {
                return false;
            }

            Collider[] colliders = _physicsBody.GetComponentsInChildren<Collider>(true);
            bool hasColliderBounds = false;
            // Replaced by the first real bounds, so this zero-size box at the body position never
            // enlarges the union.
            Bounds colliderBounds = new Bounds(_physicsBody.position, Vector3.zero);
            int colliderCount = 0;
            for (int index = 0; index < colliders.Length; index++)
            {
                Collider collider = colliders[index];
                // The attachedRigidbody test drops colliders that belong to some other Rigidbody
                // in the children.
                if (collider == null || !collider.enabled || !collider.gameObject.activeInHierarchy || collider.isTrigger || collider.attachedRigidbody != _physicsBody)
                {
                    continue;
                }

                Bounds candidate = collider.bounds;
                // Bounds of near-zero size add nothing useful and are skipped.
                if (candidate.size.sqrMagnitude < 0.000001f)
                {
                    continue;
                }

                if (!hasColliderBounds)
                {
                    colliderBounds = candidate;
                    hasColliderBounds = true;
                }
                else
                {
                    colliderBounds.Encapsulate(candidate);
                }

                colliderCount++;
            }

            if (!hasColliderBounds || colliderCount == 0)
            {
                return false;
            }

            Renderer[] renderers = GetComponentsInChildren<Renderer>(true);
            bool hasRendererBounds = false;
            Bounds rendererBounds = new Bounds(transform.position, Vector3.zero);
            for (int index = 0; index < renderers.Length; index++)
            {
                Renderer renderer = renderers[index];
                if (renderer == null || !renderer.enabled || (!(renderer is MeshRenderer) && !(renderer is SkinnedMeshRenderer)))
                {
                    continue;
                }

                // The name tests are case-insensitive substring matches.
                string name = renderer.gameObject != null ? renderer.gameObject.name : string.Empty;
                if (name.IndexOf("sword", StringComparison.OrdinalIgnoreCase) >= 0 ||
                    name.IndexOf("weapon", StringComparison.OrdinalIgnoreCase) >= 0 ||
                    name.IndexOf("bow", StringComparison.OrdinalIgnoreCase) >= 0 ||
                    name.IndexOf("arrow", StringComparison.OrdinalIgnoreCase) >= 0 ||
                    name.IndexOf("quiver", StringComparison.OrdinalIgnoreCase) >= 0)
                {
                    continue;
                }

                Bounds candidate = renderer.bounds;
                if (candidate.size.sqrMagnitude < 0.000001f)
                {
                    continue;
                }

                if (!hasRendererBounds)
                {
                    rendererBounds = candidate;
                    hasRendererBounds = true;
                }
                else
                {
                    rendererBounds.Encapsulate(candidate);
                }
            }

            // Fitting gives up here without touching the transform, so a false result leaves scale
            // and position unchanged.
            if (!hasRendererBounds || rendererBounds.size.y <= 0.001f || colliderBounds.size.y <= 0.001f)
            {
                return false;
            }

            // Scale the visual so its height matches the native collider height.
            float scaleFactor = Mathf.Clamp(colliderBounds.size.y / rendererBounds.size.y, 0.05f, 20f);
            transform.localScale = transform.localScale * scaleFactor;

            // Re-measure the visual after scaling.
            hasRendererBounds = false;
            rendererBounds = new Bounds(transform.position, Vector3.zero);
            renderers = GetComponentsInChildren<Renderer>(true);
            for (int index = 0; index < renderers.Length; index++)
            {
                Renderer renderer = renderers[index];
                if (renderer == null || !renderer.enabled || (!(renderer is MeshRenderer) && !(renderer is SkinnedMeshRenderer)))
                {
                    continue;
                }

                string name = renderer.gameObject != null ? renderer.gameObject.name : string.Empty;
                if (name.IndexOf("sword", StringComparison.OrdinalIgnoreCase) >= 0 ||
                    name.IndexOf("weapon", StringComparison.OrdinalIgnoreCase) >= 0 ||
                    name.IndexOf("bow", StringComparison.OrdinalIgnoreCase) >= 0 ||
                    name.IndexOf("arrow", StringComparison.OrdinalIgnoreCase) >= 0 ||
                    name.IndexOf("quiver", StringComparison.OrdinalIgnoreCase) >= 0)
                {
                    continue;
                }

                Bounds candidate = renderer.bounds;
                if (candidate.size.sqrMagnitude < 0.000001f)
                {
                    continue;
                }

                if (!hasRendererBounds)
                {
                    rendererBounds = candidate;
                    hasRendererBounds = true;
                }
                else
                {
                    rendererBounds.Encapsulate(candidate);
                }
            }

            if (!hasRendererBounds)
            {
                return false;
            }

            // Centre the visual horizontally on the colliders and put its lowest point on the
            // bottom of the collider bounds.
            Vector3 worldOffset = new Vector3(
                colliderBounds.center.x - rendererBounds.center.x,
                colliderBounds.min.y - rendererBounds.min.y,
                colliderBounds.center.z - rendererBounds.center.z);
            // Example: a collider bottom at y 0 and a visual bottom at y -0.3 give an upward
            // offset of 0.3, plus whatever horizontal shift lines up the centres.
            transform.position += worldOffset;

            Debug.Log("[CreeperRunner] Huntsman visual fitted to active native collision bounds. Rigidbody='" + _physicsBody.name +
                      "'; colliders=" + colliderCount + "; collider bounds=" + colliderBounds.size.ToString("F3") + "; visual bounds=" + rendererBounds.size.ToString("F3") +
                      "; scale factor=" + scaleFactor.ToString("F4") + "; world offset=" + worldOffset.ToString("F4") + ".");

            return true;
        }

        /// <summary>
        /// Finds the enemy's rigidbody holder component. It then tries, in order: the holder's "rb"
        /// member; the "rb" of its "physGrabObject", either as a Rigidbody or as a component
        /// holding one; a Rigidbody on or under the holder; and a Rigidbody on or under
        /// physGrabObject. It returns null when all of these fail.
        /// </summary>
        private Rigidbody ResolvePhysicsBody(Component enemyComponent)
        {
            // Any Component is accepted here. A Rigidbody stored directly in this member still
            // resolves later through GetComponent.
            Component enemyRigidbody = ReadMember(enemyComponent, "Rigidbody") as Component;
            if (enemyRigidbody == null)
            {
                // Fall back to searching for an EnemyRigidbody near the controller or under the root.
                Type rigidbodyType = FindLoadedType("EnemyRigidbody");
                if (rigidbodyType != null)
                {
                    // Search order: under the controller, then up from it, then anywhere under
                    // this visual's root.
                    enemyRigidbody = _hunterController != null ? _hunterController.GetComponentInChildren(rigidbodyType, true) : null;
                    if (enemyRigidbody == null && _hunterController != null)
                    {
                        enemyRigidbody = FindComponentInParents(_hunterController.transform, rigidbodyType);
                    }
                    if (enemyRigidbody == null)
                    {
                        Transform root = transform.root;
                        enemyRigidbody = root != null ? root.GetComponentInChildren(rigidbodyType, true) : null;
                    }
                }
            }

            if (enemyRigidbody == null)
            {
                return null;
            }

            Rigidbody body = ReadMember(enemyRigidbody, "rb") as Rigidbody;
            if (body != null)
            {
                return body;
            }

            object physGrabObject = ReadMember(enemyRigidbody, "physGrabObject");
            // ReadMember returns null for a null instance, so a missing physGrabObject just falls
            // through to the next step.
            object physRigidbody = ReadMember(physGrabObject, "rb");
            body = physRigidbody as Rigidbody;
            if (body != null)
            {
                return body;
            }

            Component physComponent = physRigidbody as Component;
            if (physComponent != null)
            {
                body = physComponent.GetComponent<Rigidbody>();
                if (body == null)
                {
                    body = physComponent.GetComponentInChildren<Rigidbody>(true);
                }
                if (body != null)
                {
                    return body;
                }
            }

            body = enemyRigidbody.GetComponent<Rigidbody>();
            if (body == null)
            {
                body = enemyRigidbody.GetComponentInChildren<Rigidbody>(true);
            }
            if (body != null)
            {
                return body;
            }

            Component physGrabComponent = physGrabObject as Component;
            if (physGrabComponent != null)
            {
                body = physGrabComponent.GetComponent<Rigidbody>();
                if (body == null)
                {
                    body = physGrabComponent.GetComponentInChildren<Rigidbody>(true);
                }
                if (body != null)
                {
                    return body;
                }
            }

            return null;
        }

        /// <summary>
        /// Walks from start up to the root, start included, and returns the component found on the
        /// nearest transform.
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
                Component component = current.GetComponent(componentType);
                if (component != null)
                {
                    return component;
                }

                current = current.parent;
            }

            return null;
        }

        /// <summary>
        /// Assembly.GetType matches full names, so a name without a namespace only finds a type in
        /// the global namespace. Passing false makes a miss return null instead of throwing, and
        /// the first assembly in domain order wins.
        /// </summary>
        private static Type FindLoadedType(string typeName)
        {
            Assembly[] assemblies = AppDomain.CurrentDomain.GetAssemblies();
            for (int index = 0; index < assemblies.Length; index++)
            {
                Type found = assemblies[index].GetType(typeName, false);
                if (found != null)
                {
                    return found;
                }
            }

            return null;
        }

        /// <summary>
        /// Reads a field, or failing that a property, with exactly memberName, starting at the
        /// runtime type and climbing base classes so private members of bases are found. Returns
        /// null for a null instance, for an unknown name, or when every getter throws. A stored
        /// null comes back the same way.
        /// </summary>
        private static object ReadMember(object instance, string memberName)
        {
            if (instance == null)
            {
                return null;
            }

            Type type = instance.GetType();
            while (type != null)
            {
                FieldInfo field = type.GetField(memberName, BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance | BindingFlags.DeclaredOnly);
                if (field != null)
                {
                    try
                    {
                        return field.GetValue(instance);
                    }
                    catch
                    {
                        // Fall through to properties.
                    }
                }

                // DeclaredOnly limits each lookup to one class, which is why the loop climbs
                // through BaseType.
                PropertyInfo property = type.GetProperty(memberName, BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance | BindingFlags.DeclaredOnly);
                if (property != null)
                {
                    try
                    {
                        return property.GetValue(instance, null);
                    }
                    catch
                    {
                        type = type.BaseType;
                        continue;
                    }
                }

                type = type.BaseType;
            }

            return null;
        }
    }
}
