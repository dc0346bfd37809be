/*
 * Poses a runner's visual model so that it falls over when the runner is stunned or its physics
 * body tips, and stands back up when the body rights itself. Binding finds the runner, enemy and
 * physics-body components by reflection, reparents the model under the runner, and records its
 * upright pose and its body-bounds pivot in runner, physics-body and model space. LateUpdate then
 * picks the upright, falling or recovering pose each frame from those recorded offsets. A static
 * registry keyed by runner instance ID lets ResetForRunnerSpawn find the follower of a reused
 * runner and rebind it to the new spawn.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using UnityEngine;

namespace FanRunnerTestClone
{
    internal sealed class CloneVisualFallFollower : MonoBehaviour
    {
        /// <summary>
        /// Physics-body tilt from world up, in degrees, at or above which the model is treated as
        /// fallen.
        /// </summary>
        private const float TiltStartAngle = 14f;
        /// <summary>
        /// A fallen model starts recovering only once the tilt is at or below this angle, so tilts
        /// between 9 and 14 degrees keep whatever state the model is already in.
        /// </summary>
        private const float RecoverAngle = 9f;
        /// <summary>
        /// Per-second blend rate toward the fallen pose; at 60 fps one frame moves 1/60 × 18 = 0.3
        /// of the way, and any frame of 1/18 s or longer snaps fully.
        /// </summary>
        private const float FallFollowSpeed = 18f;
        /// <summary>
        /// Per-second blend rate back to upright; at 60 fps each frame moves 0.05 of the remaining
        /// distance.
        /// </summary>
        private const float RecoverSpeed = 3f;

        /// <summary>
        /// Public and non-public instance members, so the reflection lookups reach private fields
        /// such as the runner's state.
        /// </summary>
        private static readonly BindingFlags Flags = BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic;
        /// <summary>
        /// Shared by every follower; maps a runner component's instance ID to the follower bound to
        /// it, and entries are removed only by the follower they point to.
        /// </summary>
        private static readonly Dictionary<int, CloneVisualFallFollower> ByRunnerId = new();

        /// <summary>
        /// The code treats 0 as not yet registered in ByRunnerId.
        /// </summary>
        private int _runnerId;
        private Transform _runnerTransform;
        private Transform _physicsTransform;
        private Transform _feetTransform;
        private Component _runnerComponent;
        private Component _enemyComponent;
        private MethodInfo _isStunnedMethod;
        private FieldInfo _runnerStateField;
        /// <summary>
        /// Model pose relative to the runner transform, captured while upright; reused every
        /// upright frame and on respawn.
        /// </summary>
        private Vector3 _uprightLocalPosition;
        private Quaternion _uprightLocalRotation;
        /// <summary>
        /// Center of the model's body bounds expressed in physics-body space, so the pivot rides
        /// along with the body when it tips.
        /// </summary>
        private Vector3 _physicsLocalPivot;
        private Quaternion _physicsLocalRotation;
        /// <summary>
        /// Center of the body bounds in the model's own space; subtracting it after rotation places
        /// the model so that this center lands on a chosen pivot.
        /// </summary>
        private Vector3 _modelLocalPivot;
        /// <summary>
        /// These defaults match the half sizes of the fallback bounds and are replaced, with a 0.05
        /// floor, once binding succeeds.
        /// </summary>
        private float _modelHalfHeight = 0.9f;
        private float _modelHalfDepth = 0.25f;
        private bool _fallen;
        private bool _initialized;

        private void Start()
        {
            BindToThisSpawnedRunner();
        }

        private void BindToThisSpawnedRunner()
        {
            // Type lookups are by unqualified name, and FindComponentInParents returns null for a
            // null type, so a missing type simply leads to the warning below.
            Type runnerType = FindLoadedType("EnemyRunner");
            Type enemyType = FindLoadedType("Enemy");
            _runnerComponent = FindComponentInParents(transform, runnerType);
            // The runner's own enemy member is preferred; searching up the hierarchy is only the
            // fallback.
            _enemyComponent = ReadMember(_runnerComponent, "enemy") as Component;
            if (_enemyComponent == null)
            {
                _enemyComponent = FindComponentInParents(transform, enemyType);
            }

            // Returning here leaves _initialized false, so LateUpdate does nothing and the model
            // just rides along with its parent; ResetForSpawn can retry binding later.
            if (_runnerComponent == null || _enemyComponent == null)
            {
                Debug.LogWarning("[RunnerTestClone] Fall follower could not bind to this spawned Runner/Enemy hierarchy. Model will continue to follow its parent without fall posing.");
                return;
            }

            // Drops an earlier registration only when it still points to this follower, so a newer
            // follower registered under the same ID is not removed.
            if (_runnerId != 0 && ByRunnerId.TryGetValue(_runnerId, out CloneVisualFallFollower existing) && existing == this)
            {
                ByRunnerId.Remove(_runnerId);
            }
            _runnerId = _runnerComponent.GetInstanceID();
            ByRunnerId[_runnerId] = this;
            _runnerTransform = _runnerComponent.transform;
            // ResolvePhysicsTransform uses _runnerTransform in its fallback search, so the runner
            // transform must be assigned before this call.
            _feetTransform = ReadMember(_runnerComponent, "feetTransform") as Transform;
            _physicsTransform = ResolvePhysicsTransform(_enemyComponent);
            if (_physicsTransform == null)
            {
                _physicsTransform = _runnerTransform;
            }

            if (transform.parent != _runnerTransform)
            {
                // Keeping world position means the captured upright offsets below describe where
                // the model sits now, not where a reset local pose would put it.
                transform.SetParent(_runnerTransform, true);
            }
            _uprightLocalPosition = _runnerTransform.InverseTransformPoint(transform.position);
            _uprightLocalRotation = Quaternion.Inverse(_runnerTransform.rotation) * transform.rotation;

            // Derive the model's pivot and extents from its own body renderers only.
            Bounds modelBounds;
            if (!TryGetOwnBodyBounds(out modelBounds))
            {
                // Fallback body: 0.8 × 1.8 × 0.5 box centered 0.9 above the model origin, giving
                // half height 0.9 and half depth 0.25.
                modelBounds = new Bounds(transform.position + Vector3.up * 0.9f, new Vector3(0.8f, 1.8f, 0.5f));
            }

            // All three pivots are captured while the model is upright, and LateUpdate measures
            // the fall against this pose.
            _physicsLocalPivot = _physicsTransform.InverseTransformPoint(modelBounds.center);
            _physicsLocalRotation = Quaternion.Inverse(_physicsTransform.rotation) * transform.rotation;
            _modelLocalPivot = transform.InverseTransformPoint(modelBounds.center);

            Bounds localModelBounds = WorldBoundsToLocal(modelBounds, transform);
            // Half height and half depth along the model's local y and z; the 0.05 floor keeps a
            // flat or empty-looking body from collapsing the fallen-pose height offset.
            _modelHalfHeight = Mathf.Max(0.05f, localModelBounds.extents.y);
            _modelHalfDepth = Mathf.Max(0.05f, localModelBounds.extents.z);

            // Looks for a parameterless IsStunned method; if it is missing, only the runner's
            // state field can report a stun.
            _isStunnedMethod = _enemyComponent.GetType().GetMethod("IsStunned", Flags, null, Type.EmptyTypes, null);
            if (_runnerComponent != null)
            {
                _runnerStateField = _runnerComponent.GetType().GetField("currentState", Flags);
            }

            _initialized = true;
            string physicsName = _physicsTransform != null ? _physicsTransform.name : "<fallback Runner transform>";
            Debug.Log("[RunnerTestClone] Fall follower bound to spawned clone. Runner=" + _runnerTransform.name + "; physics=" + physicsName + "; bodyBounds=" + modelBounds.size.ToString("F2"));
        }


        public static void ResetForRunnerSpawn(Component runner)
        {
            // Reused Runner GameObject: clear fall state and rebind to this spawn.
            if (runner == null) return;
            // A stale entry whose follower has been destroyed compares equal to null, so the child
            // search, which includes inactive objects, is used instead.
            if (!ByRunnerId.TryGetValue(runner.GetInstanceID(), out CloneVisualFallFollower follower) || follower == null)
            {
                follower = runner.GetComponentInChildren<CloneVisualFallFollower>(true);
            }
            if (follower == null) return;
            follower.ResetForSpawn(runner);
        }

        private void ResetForSpawn(Component runner)
        {
            if (runner == null) return;
            // A follower that never bound has no upright pose to restore, so it is reparented and
            // goes through the full binding instead.
            if (!_initialized)
            {
                if (transform.parent != runner.transform)
                {
                    transform.SetParent(runner.transform, true);
                }
                BindToThisSpawnedRunner();
                return;
            }

            // If the follower moves to a different runner, its old registry entry is dropped
            // first, and only when that entry still points to it.
            int runnerId = runner.GetInstanceID();
            if (_runnerId != 0 && _runnerId != runnerId && ByRunnerId.TryGetValue(_runnerId, out CloneVisualFallFollower existing) && existing == this)
            {
                ByRunnerId.Remove(_runnerId);
            }

            _runnerComponent = runner;
            _runnerTransform = runner.transform;
            _enemyComponent = ReadMember(runner, "enemy") as Component;
            if (_enemyComponent == null)
            {
                Type enemyType = FindLoadedType("Enemy");
                _enemyComponent = FindComponentInParents(_runnerTransform, enemyType);
            }
            _feetTransform = ReadMember(runner, "feetTransform") as Transform;
            // The physics lookup needs an enemy component; without one the runner transform stands
            // in as the body to measure tilt from.
            _physicsTransform = _enemyComponent != null ? ResolvePhysicsTransform(_enemyComponent) : null;
            if (_physicsTransform == null)
            {
                _physicsTransform = _runnerTransform;
            }
            _isStunnedMethod = _enemyComponent != null
                ? _enemyComponent.GetType().GetMethod("IsStunned", Flags, null, Type.EmptyTypes, null)
                : null;
            _runnerStateField = runner.GetType().GetField("currentState", Flags);

            // Reparents without keeping the world pose and then restores the recorded upright
            // local pose, clearing any fallen pose left in world space.
            transform.SetParent(_runnerTransform, false);
            transform.localPosition = _uprightLocalPosition;
            transform.localRotation = _uprightLocalRotation;
            _fallen = false;

            // Bounds and pivots are measured again after the model has been put back upright, so
            // the new spawn's body gives fresh offsets.
            Bounds modelBounds;
            if (!TryGetOwnBodyBounds(out modelBounds))
            {
                modelBounds = new Bounds(transform.position + Vector3.up * 0.9f, new Vector3(0.8f, 1.8f, 0.5f));
            }
            _physicsLocalPivot = _physicsTransform.InverseTransformPoint(modelBounds.center);
            _physicsLocalRotation = Quaternion.Inverse(_physicsTransform.rotation) * transform.rotation;
            _modelLocalPivot = transform.InverseTransformPoint(modelBounds.center);
            Bounds localModelBounds = WorldBoundsToLocal(modelBounds, transform);
            _modelHalfHeight = Mathf.Max(0.05f, localModelBounds.extents.y);
            _modelHalfDepth = Mathf.Max(0.05f, localModelBounds.extents.z);
            // The new ID is registered only after the pose and pivots are rebuilt.
            _runnerId = runnerId;
            ByRunnerId[_runnerId] = this;

            // Rebind the baked animator to the reused Runner and reset its fuse.
            BakedMeshAnimationPlayer animationPlayer = GetComponent<BakedMeshAnimationPlayer>();
            if (animationPlayer != null)
            {
                animationPlayer.BindRunner(runner);
                animationPlayer.ResetFuse();
            }

            Debug.Log("[RunnerTestClone] Fall follower reset for reused Runner spawn. Visual reattached; fall state cleared; Runner=" + _runnerTransform.name + "; physics=" + _physicsTransform.name + ".");
        }

        private void LateUpdate()
        {
            // An unbound follower leaves the model under its parent untouched.
            if (!_initialized)
            {
                return;
            }

            // While fallen the model has no parent, so it would outlive a destroyed runner;
            // destroying it here removes it in that case too.
            if (_runnerTransform == null)
            {
                Destroy(gameObject);
                return;
            }

            if (_physicsTransform == null)
            {
                _physicsTransform = _runnerTransform;
            }

            // Falling starts if the runner is stunned or the physics body tips at least 14 degrees
            // from world up.
            bool stunned = IsRunnerStunned();
            float physicalTilt = Vector3.Angle(_physicsTransform.up, Vector3.up);
            bool physicallyTilted = physicalTilt >= TiltStartAngle;

            if (stunned || physicallyTilted)
            {
                if (!_fallen)
                {
                    _fallen = true;
                    // Detaching while keeping the world pose lets the model hold its fallen pose
                    // in world space, independent of the runner's own rotation.
                    transform.SetParent(null, true);
                    Debug.Log("[RunnerTestClone] Visual fall started. stunned=" + stunned + "; physicalTilt=" + physicalTilt.ToString("F1"));
                }

                Quaternion fallenRotation;
                Vector3 fallenPivot;
                // A tipped body drives the pose directly: the model keeps the rotation and pivot
                // it had relative to the physics body when upright.
                if (physicallyTilted)
                {
                    fallenRotation = _physicsTransform.rotation * _physicsLocalRotation;
                    fallenPivot = _physicsTransform.TransformPoint(_physicsLocalPivot);
                }
                else
                {
                    // Stunned but not tipped: the upright pose is pitched 82 degrees about its
                    // local x axis to fake a fall.
                    fallenRotation = _runnerTransform.rotation * _uprightLocalRotation * Quaternion.Euler(82f, 0f, 0f);
                    fallenPivot = _runnerTransform.TransformPoint(_uprightLocalPosition + _uprightLocalRotation * _modelLocalPivot);
                    if (_feetTransform != null)
                    {
                        // Lays the body's center just above the feet; with feet at y 0 and half
                        // depth 0.25 the pivot sits at 0.27.
                        fallenPivot.y = _feetTransform.position.y + _modelHalfDepth + 0.02f;
                    }
                    else
                    {
                        // Without feet, the center drops by the difference between standing and
                        // lying half sizes, for example 0.9 − 0.25 = 0.65 with the fallback
                        // bounds.
                        fallenPivot.y -= Mathf.Max(0f, _modelHalfHeight - _modelHalfDepth);
                    }
                }

                // Places the model so that its body center, rotated into the fallen pose, lands
                // exactly on the fallen pivot.
                Vector3 fallenModelPosition = fallenPivot - fallenRotation * _modelLocalPivot;
                float followBlend = Mathf.Clamp01(Time.deltaTime * FallFollowSpeed);
                transform.position = Vector3.Lerp(transform.position, fallenModelPosition, followBlend);
                transform.rotation = Quaternion.Slerp(transform.rotation, fallenRotation, followBlend);
                return;
            }

            Vector3 uprightPosition = _runnerTransform.TransformPoint(_uprightLocalPosition);
            Quaternion uprightRotation = _runnerTransform.rotation * _uprightLocalRotation;

            // Recovery only starts once the body's tilt is at or below 9 degrees; until then the
            // model holds its last fallen pose.
            if (_fallen)
            {
                if (physicalTilt > RecoverAngle)
                {
                    return;
                }

                float recoverBlend = Mathf.Clamp01(Time.deltaTime * RecoverSpeed);
                transform.position = Vector3.Lerp(transform.position, uprightPosition, recoverBlend);
                transform.rotation = Quaternion.Slerp(transform.rotation, uprightRotation, recoverBlend);

                // Once within 2.5 cm and 1.5 degrees of upright, the model is snapped back under
                // the runner at the exact upright local pose.
                if (Vector3.Distance(transform.position, uprightPosition) < 0.025f && Quaternion.Angle(transform.rotation, uprightRotation) < 1.5f)
                {
                    transform.SetParent(_runnerTransform, true);
                    transform.localPosition = _uprightLocalPosition;
                    transform.localRotation = _uprightLocalRotation;
                    _fallen = false;
                    Debug.Log("[RunnerTestClone] Visual fall recovered; model reattached upright to Runner.");
                }

                return;
            }

            // The normal upright case pins the model to its recorded local pose every frame,
            // undoing any drift from other scripts.
            if (transform.parent != _runnerTransform)
            {
                transform.SetParent(_runnerTransform, true);
            }
            transform.localPosition = _uprightLocalPosition;
            transform.localRotation = _uprightLocalRotation;
        }

        /// <summary>
        /// Either source reporting a stun is enough, and a failing call on either side counts as
        /// not stunned.
        /// </summary>
        private bool IsRunnerStunned()
        {
            if (_enemyComponent != null && _isStunnedMethod != null)
            {
                try
                {
                    object value = _isStunnedMethod.Invoke(_enemyComponent, null);
                    if (value is bool && (bool)value)
                    {
                        return true;
                    }
                }
                catch
                {
                }
            }

            if (_runnerComponent != null && _runnerStateField != null)
            {
                try
                {
                    object state = _runnerStateField.GetValue(_runnerComponent);
                    // Compares the state's text, so any state value whose name is "Stun" matches
                    // regardless of its case.
                    if (state != null && string.Equals(state.ToString(), "Stun", StringComparison.OrdinalIgnoreCase))
                    {
                        return true;
                    }
                }
                catch
                {
                }
            }

            return false;
        }

        /// <summary>
        /// Tries, in order, the transform of the rigidbody held by the enemy rigidbody's
        /// physGrabObject, then physGrabObject's own transform, then the enemy rigidbody's
        /// transform, and returns null if no enemy rigidbody is found.
        /// </summary>
        private Transform ResolvePhysicsTransform(Component enemyComponent)
        {
            Component enemyRigidbody = ReadMember(enemyComponent, "Rigidbody") as Component;
            if (enemyRigidbody == null)
            {
                Type rigidbodyType = FindLoadedType("EnemyRigidbody");
                if (rigidbodyType != null)
                {
                    enemyRigidbody = FindComponentInParents(_runnerTransform, rigidbodyType);
                }
            }

            if (enemyRigidbody == null)
            {
                return null;
            }

            object physGrabObject = ReadMember(enemyRigidbody, "physGrabObject");
            // ReadMember returns null for a null instance, so this chain still reaches the
            // fallbacks when physGrabObject is missing.
            object physRigidbody = ReadMember(physGrabObject, "rb");
            Rigidbody unityRigidbody = physRigidbody as Rigidbody;
            if (unityRigidbody != null)
            {
                return unityRigidbody.transform;
            }

            Component componentRigidbody = physRigidbody as Component;
            if (componentRigidbody != null)
            {
                return componentRigidbody.transform;
            }

            Component physGrabComponent = physGrabObject as Component;
            if (physGrabComponent != null)
            {
                return physGrabComponent.transform;
            }

            return enemyRigidbody.transform;
        }

        /// <summary>
        /// Combines the world-space bounds of every mesh and skinned-mesh renderer under the model,
        /// inactive ones included, and returns false when none qualifies.
        /// </summary>
        private bool TryGetOwnBodyBounds(out Bounds bounds)
        {
            Renderer[] renderers = GetComponentsInChildren<Renderer>(true);
            bool found = false;
            bounds = new Bounds(transform.position, Vector3.zero);
            foreach (Renderer renderer in renderers)
            {
                if (renderer == null || (!(renderer is MeshRenderer) && !(renderer is SkinnedMeshRenderer)))
                {
                    continue;
                }

                string rendererName = renderer.gameObject.name;
                // Renderers whose object name contains sword, weapon or marker, in any case, are
                // left out so held items do not stretch the body size.
                if (rendererName.IndexOf("sword", StringComparison.OrdinalIgnoreCase) >= 0
                    || rendererName.IndexOf("weapon", StringComparison.OrdinalIgnoreCase) >= 0
                    || rendererName.IndexOf("marker", StringComparison.OrdinalIgnoreCase) >= 0)
                {
                    continue;
                }

                // The first renderer replaces the starting zero-size box, so the model origin is
                // not pulled into the result.
                if (!found)
                {
                    bounds = renderer.bounds;
                    found = true;
                }
                else
                {
                    bounds.Encapsulate(renderer.bounds);
                }
            }

            return found;
        }

        /// <summary>
        /// Checks the start transform itself, then each parent in turn, and returns the first
        /// component of the given type or null.
        /// </summary>
        private static Component FindComponentInParents(Transform start, Type componentType)
        {
            if (start == null || componentType == null)
            {
                return null;
            }

            for (Transform current = start; current != null; current = current.parent)
            {
                Component component = current.GetComponent(componentType);
                if (component != null)
                {
                    return component;
                }
            }

            return null;
        }

        private static Type FindLoadedType(string typeName)
        {
            Assembly[] assemblies = AppDomain.CurrentDomain.GetAssemblies();
            for (int index = 0; index < assemblies.Length; index++)
            {
                // Assembly.GetType matches the full type name, so an unqualified name finds only a
                // type declared outside any namespace; the first assembly that has it wins.
                Type type = assemblies[index].GetType(typeName, false);
                if (type != null)
                {
                    return type;
                }
            }

            return null;
        }

        /// <summary>
        /// Walks from the runtime type through each base type with DeclaredOnly, so private members
        /// declared on a base class are found; at each level a field wins over a property, and a
        /// read that throws falls through to the next candidate.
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
                FieldInfo field = type.GetField(memberName, Flags | BindingFlags.DeclaredOnly);
                if (field != null)
                {
                    try
                    {
                        return field.GetValue(instance);
                    }
                    catch
                    {
                    }
                }

                PropertyInfo property = type.GetProperty(memberName, Flags | BindingFlags.DeclaredOnly);
                if (property != null)
                {
                    try
                    {
                        return property.GetValue(instance, null);
                    }
                    catch
                    {
                    }
                }

                type = type.BaseType;
            }

            return null;
        }

        /// <summary>
        /// Converts all eight corners of the world box into the target's local space and wraps them
        /// again, so a rotated target gets a local box that encloses the whole world box.
        /// </summary>
        private static Bounds WorldBoundsToLocal(Bounds worldBounds, Transform target)
        {
            Vector3 min = worldBounds.min;
            Vector3 max = worldBounds.max;
            Vector3[] points =
            {
                new Vector3(min.x, min.y, min.z), new Vector3(min.x, min.y, max.z), new Vector3(min.x, max.y, min.z), new Vector3(min.x, max.y, max.z),
                new Vector3(max.x, min.y, min.z), new Vector3(max.x, min.y, max.z), new Vector3(max.x, max.y, min.z), new Vector3(max.x, max.y, max.z)
            };
            Bounds localBounds = new Bounds(target.InverseTransformPoint(points[0]), Vector3.zero);
            for (int index = 1; index < points.Length; index++)
            {
                localBounds.Encapsulate(target.InverseTransformPoint(points[index]));
            }

            return localBounds;
        }


        /// <summary>
        /// Only an entry that still points to this follower is removed, so a follower that took
        /// over the runner ID stays registered.
        /// </summary>
        private void OnDestroy()
        {
            if (_runnerId == 0) return;
            CloneVisualFallFollower existing;
            if (ByRunnerId.TryGetValue(_runnerId, out existing) && existing == this)
            {
                ByRunnerId.Remove(_runnerId);
            }
        }
    }
}
