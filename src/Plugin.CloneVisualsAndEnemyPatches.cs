/*
 * Builds the replacement look for a cloned Runner enemy and installs Harmony hooks that connect
 * vanilla Runner and Huntsman lifecycle methods to the mod's own components. ConfigureCloneVisuals
 * first tries a baked animated model, then a static OBJ model, and otherwise tints the native
 * renderers red. A loaded model is scaled and aligned to the native body's bounds, given
 * visibility, lifetime, fall-follower and damage-proxy components, and the native renderers are
 * hidden. The TryPatch methods each keep a flag so a patch is not applied twice. Their callbacks
 * search the patched instance's hierarchy for mod components, so only objects that carry them
 * change behaviour, and each callback catches its own exceptions.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using BepInEx;
using BepInEx.Configuration;
using HarmonyLib;
using Photon.Pun;
using UnityEngine;

namespace FanRunnerTestClone
{
    public sealed partial class Plugin : BaseUnityPlugin
    {
        /// <summary>
        /// Replaces the look of one clone. visualFollowTransform is the object the model ends up
        /// following, and the EnemyRunner component is looked up on it; when it is null, the clone
        /// root is used instead.
        /// </summary>
        private void ConfigureCloneVisuals(GameObject clone, Transform visualFollowTransform)
        {
            if (visualFollowTransform == null)
            {
                visualFollowTransform = clone.transform;
            }

            // Inactive renderers are included. The array is taken before any custom model is
            // attached, so it holds only native renderers. It is used both to measure the native
            // body and later to hide or tint it.
            var childRenderers = clone.GetComponentsInChildren<Renderer>(true);
            Bounds bodyBounds;
            var hasBodyBounds = TryGetBodyRendererBounds(childRenderers, out bodyBounds);

            // Assets are expected in an "assets" folder next to the plugin assembly. If the
            // directory cannot be resolved, the empty string makes the paths relative.
            var baseDirectory = Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location) ?? string.Empty;
            var assetDirectory = Path.Combine(baseDirectory, "assets");
            var objPath = Path.Combine(assetDirectory, "creeper_model.obj");
            var animationPath = Path.Combine(assetDirectory, "creeper_animations.bin");
            var texturePath = Path.Combine(assetDirectory, "skin.png");

            GameObject customModel = null;

            try
            {
                // The baked loader takes the animation cache, mesh and texture together and sends
                // its warnings to the plugin log. A null result is not an error; it simply lets
                // the static OBJ attempt below run.
                customModel = BakedMeshAnimationPlayer.Load(animationPath, objPath, texturePath, message => Logger.LogWarning(message));
                if (customModel != null)
                {
                    var bakedPlayer = customModel.GetComponent<BakedMeshAnimationPlayer>();
                    // EnemyRunner is found by name among loaded types. If it is absent, BindRunner
                    // receives null and no collision guard is added.
                    var runnerType = FindLoadedType("EnemyRunner");
                    var boundRunner = runnerType != null ? visualFollowTransform.GetComponent(runnerType) : null;
                    bakedPlayer.BindRunner(boundRunner);
                    // The null check keeps a second configuration of the same Runner from stacking
                    // another RunnerWorldCollisionGuard on it.
                    if (boundRunner != null && boundRunner.GetComponent<RunnerWorldCollisionGuard>() == null)
                    {
                        boundRunner.gameObject.AddComponent<RunnerWorldCollisionGuard>();
                    }
                    Logger.LogInfo("Loaded Creeper_Walk and Creeper_Fuse baked animation cache. Creeper_Walk drives locomotion; CreeperFuseBehavior starts and holds Creeper_Fuse during the 3-second fuse.");
                }
            }
            catch (Exception exception)
            {
                // A model that was created before the exception is destroyed, so no
                // half-initialized object stays in the scene while the fallback is tried.
                if (customModel != null)
                {
                    UnityEngine.Object.Destroy(customModel);
                }
                customModel = null;
                Logger.LogError("Baked Creeper animation cache could not be loaded; trying the static OBJ fallback. " + exception);
            }

            // Second attempt, a static OBJ with no baked animation. If this also throws,
            // customModel stays null and the red-tint branch below runs.
            if (customModel == null)
            {
                try
                {
                    customModel = RuntimeObjModel.Load(objPath, texturePath, message => Logger.LogWarning(message));
                }
                catch (Exception exception)
                {
                    Logger.LogError("Custom Creeper model could not be loaded; keeping the red Runner fallback. " + exception);
                }
            }

            // followBoundsValid, not this placeholder box, decides whether scaling, alignment and
            // marker placement may use the bounds.
            var followBounds = hasBodyBounds
                ? bodyBounds
                : new Bounds(clone.transform.position, Vector3.up * 2f);
            var followBoundsValid = hasBodyBounds;

            if (customModel != null)
            {
                // The lifetime component must exist before the damage proxy is created, because
                // the proxy is registered through GetComponent<CloneVisualLifetime>() further
                // down.
                if (customModel.GetComponent<CloneVisualLifetime>() == null)
                {
                    customModel.AddComponent<CloneVisualLifetime>();
                }

                // Parenting without keeping the world pose puts the model at the clone origin with
                // only the configured yaw correction and unit scale. That gives a known pose to
                // measure from.
                customModel.transform.SetParent(clone.transform, false);
                customModel.transform.localPosition = Vector3.zero;
                customModel.transform.localRotation = Quaternion.Euler(0f, _modelYawCorrection.Value, 0f);
                customModel.transform.localScale = Vector3.one;

                var customRenderers = customModel.GetComponentsInChildren<Renderer>(true);
                // The visibility component lives on the clone root and is given only the custom
                // renderers. RunnerOnVisionPostfix later finds it with GetComponentInParent.
                var cloneVisibility = clone.GetComponent<CloneVisualVisibility>();
                if (cloneVisibility == null)
                {
                    cloneVisibility = clone.AddComponent<CloneVisualVisibility>();
                }
                cloneVisibility.Initialize(customRenderers);

                Bounds customBounds;
                var hasCustomBounds = TryGetVisualBodyRendererBounds(customRenderers, out customBounds);

                // Scale the imported model so its height matches the native Runner body.
                if (followBoundsValid && hasCustomBounds && customBounds.size.y > 0.001f)
                {
                    // Example: a native body 1.8 tall and a model 0.9 tall give a scale of 2. A
                    // model 100 tall would give 0.018, which is clamped up to 0.05. Bounds are
                    // measured again afterwards because scaling changed them.
                    var matchScale = Mathf.Clamp(followBounds.size.y / customBounds.size.y, 0.05f, 20f);
                    customModel.transform.localScale = Vector3.one * matchScale;
                    hasCustomBounds = TryGetVisualBodyRendererBounds(customRenderers, out customBounds);
                }

                // Move the model under the follow transform while keeping its world pose,
                // then align it to the native body's footprint.
                var savedModelPosition = customModel.transform.position;
                // The scale is stored as one uniform number read from the x component, and it is
                // restored as a local scale after reparenting. Position and rotation are also set
                // again explicitly after SetParent.
                var savedModelRotation = customModel.transform.rotation;
                var savedModelScale = customModel.transform.localScale.x; // child container has unit scale
                customModel.transform.SetParent(visualFollowTransform, true);
                customModel.transform.position = savedModelPosition;
                customModel.transform.rotation = savedModelRotation;
                customModel.transform.localScale = Vector3.one * savedModelScale;
                // The bounds are re-measured after the reparent, since the correction below is
                // computed against the model's current world position.
                hasCustomBounds = TryGetVisualBodyRendererBounds(customRenderers, out customBounds);
                if (followBoundsValid && hasCustomBounds)
                {
                    // X and Z line up the centres, while Y lines up the bottoms so the feet rest
                    // on the native body's base. Example: native centre (1, _, 2) with min.y 0,
                    // and model centre (1.2, _, 2) with min.y -0.3, give a correction of (-0.2,
                    // 0.3, 0).
                    var visualCorrection = new Vector3(
                        followBounds.center.x - customBounds.center.x,
                        followBounds.min.y - customBounds.min.y,
                        followBounds.center.z - customBounds.center.z);
                    customModel.transform.position += visualCorrection;
                    hasCustomBounds = TryGetVisualBodyRendererBounds(customRenderers, out customBounds);
                }

                Logger.LogInfo("Bound Creeper visual in EnemyRunner-local space. Verified yaw correction=" + _modelYawCorrection.Value.ToString("F1") + " degrees.");

                // The Enemy component is searched in children, including inactive ones. If it is
                // null, no damage proxy is built.
                var enemyComponent = GetEnemyComponent(clone);

                // The fall follower is added only when absent, so configuring the same model again
                // does not stack followers.
                if (customModel.GetComponent<CloneVisualFallFollower>() == null)
                {
                    customModel.AddComponent<CloneVisualFallFollower>();
                }
                Logger.LogInfo("Installed runtime-bound whole-body fall follower on the visual prefab. Each spawned clone will resolve its own Runner, Enemy and physics Rigidbody in Start().");

                // The proxy is built from the aligned custom bounds and registered with the
                // lifetime component. When it cannot be built, the native colliders are left
                // exactly as they were.
                if (hasCustomBounds && enemyComponent != null)
                {
                    var damageProxy = CreateVisualDamageProxy(clone, enemyComponent, customModel.transform, customBounds);
                    if (damageProxy != null)
                    {
                        customModel.GetComponent<CloneVisualLifetime>().RegisterManagedCollider(damageProxy);
                    }
                }
                else
                {
                    Logger.LogWarning("Could not create the full-body damage proxy: custom bounds or Enemy component was missing. Original Runner colliders remain active.");
                }

                // Only the native renderers captured before the model was attached are disabled,
                // so the custom model stays visible. This runs after alignment because their
                // bounds were already read.
                foreach (var renderer in childRenderers)
                {
                    if (renderer != null)
                    {
                        renderer.enabled = false;
                    }
                }

                // From here on the marker is placed from the custom model's bounds rather than the
                // native body's.
                if (hasCustomBounds)
                {
                    followBounds = customBounds;
                    followBoundsValid = true;
                }

                Logger.LogInfo("Loaded Creeper visual. Applied yaw correction=" + _modelYawCorrection.Value.ToString("F1") + " degrees; model follows EnemyRunner.transform. Clone-only death cleanup and Runner-state locomotion animation are active.");
            }
            else
            {
                // With no custom model, every material on every native renderer is tinted through
                // both _Color and _BaseColor. This covers shaders that expose either name. Reading
                // .materials gives per-renderer material instances, so other enemies sharing the
                // material are not tinted.
                var fallbackColor = new Color(0.78f, 0.035f, 0.025f, 1f);
                for (var i = 0; i < childRenderers.Length; i++)
                {
                    if (childRenderers[i] == null)
                        continue;

                    var materials = childRenderers[i].materials;
                    for (var j = 0; j < materials.Length; j++)
                    {
                        var material = materials[j];
                        if (material == null)
                            continue;
                        if (material.HasProperty("_Color"))
                        {
                            material.SetColor("_Color", fallbackColor);
                        }
                        if (material.HasProperty("_BaseColor"))
                        {
                            material.SetColor("_BaseColor", fallbackColor);
                        }
                    }
                }
            }

            // The marker sits 0.35 above the top of the bounds; for example, max.y 2.0 puts it at
            // 2.35. Without valid bounds, it sits 2.5 above the clone origin.
            var markerCenter = followBoundsValid
                ? new Vector3(followBounds.center.x, followBounds.max.y + 0.35f, followBounds.center.z)
                : clone.transform.position + Vector3.up * 2.5f;

            var marker = GameObject.CreatePrimitive(PrimitiveType.Sphere);
            marker.name = "CREEPER_RUNNER_GREEN_MARKER";
            // The marker is parented to the custom model when one exists, so it follows the model.
            // SetParent with false does not keep the world position, so the world target is
            // converted into the parent's local space.
            var markerParent = customModel != null ? customModel.transform : visualFollowTransform;
            marker.transform.SetParent(markerParent, false);
            marker.transform.localPosition = markerParent.InverseTransformPoint(markerCenter);
            marker.transform.localScale = Vector3.one * 0.22f;

            // CreatePrimitive adds a sphere collider, which is removed here so the marker is
            // visual only. Unity's Destroy is deferred to the end of the frame.
            var markerCollider = marker.GetComponent<Collider>();
            if (markerCollider != null)
            {
                UnityEngine.Object.Destroy(markerCollider);
            }

            var markerRenderer = marker.GetComponent<MeshRenderer>();
            if (markerRenderer != null)
            {
                // Shaders are tried in order: Standard, then URP Lit, then Unlit/Color. If none is
                // found, the marker keeps the primitive's default material.
                var shader = Shader.Find("Standard");
                if (shader == null)
                {
                    shader = Shader.Find("Universal Render Pipeline/Lit");
                }
                if (shader == null)
                {
                    shader = Shader.Find("Unlit/Color");
                }

                if (shader != null)
                {
                    var material = new Material(shader);
                    var markerColor = new Color(0.05f, 1f, 0.08f, 1f);
                    if (material.HasProperty("_Color"))
                    {
                        material.SetColor("_Color", markerColor);
                    }
                    if (material.HasProperty("_BaseColor"))
                    {
                        material.SetColor("_BaseColor", markerColor);
                    }
                    // The emission keyword must be enabled for the emission colour to take effect.
                    // The colour is doubled so the marker reads brighter than its base colour.
                    if (material.HasProperty("_EmissionColor"))
                    {
                        material.EnableKeyword("_EMISSION");
                        material.SetColor("_EmissionColor", markerColor * 2f);
                    }
                    markerRenderer.material = material;
                }
            }
        }

        // ------------------------------------------------------------------
        // Runtime helpers
        // ------------------------------------------------------------------

        private static Component GetEnemyComponent(GameObject clone)
        {
            // Returns null when no type named Enemy is loaded. Otherwise it searches the clone's
            // children, including inactive objects.
            var enemyType = FindLoadedType("Enemy");
            return enemyType == null ? null : clone.GetComponentInChildren(enemyType, true);
        }

        /// <summary>
        /// Prefers the Rigidbody member read from the Enemy component by reflection. Only when that
        /// is not a Component does it search the clone for an EnemyRigidbody, which yields null if
        /// that type is not loaded.
        /// </summary>
        private static Component GetRunnerPhysicsComponent(GameObject clone, Component enemyComponent)
        {
            var assignedRigidbody = GetMemberValue(enemyComponent, "Rigidbody") as Component;
            if (assignedRigidbody != null)
            {
                return assignedRigidbody;
            }

            var rigidbodyType = FindLoadedType("EnemyRigidbody");
            return rigidbodyType == null ? null : clone.GetComponentInChildren(rigidbodyType, true);
        }

        /// <summary>
        /// The attempted flag is set before the lookup, so a failed attempt is not repeated. Later
        /// calls return true whatever the first attempt's outcome was.
        /// </summary>
        private bool TryPatchRunnerOnVision(Type runnerType)
        {
            // Keep the vanilla Sneak/Notice sequence reachable while the model is visible.
            if (_visionPatchAttempted)
            {
                return true;
            }
            _visionPatchAttempted = true;

            try
            {
                var onVision = AccessTools.Method(runnerType, "OnVision");
                var postfix = AccessTools.Method(typeof(Plugin), nameof(RunnerOnVisionPostfix));
                if (onVision == null || postfix == null || _harmony == null)
                {
                    Logger.LogWarning("Could not find EnemyRunner.OnVision for the visibility bridge. Vanilla Sneak/Notice selection remains active.");
                    return false;
                }

                _harmony.Patch(onVision, postfix: new HarmonyMethod(postfix));
                Logger.LogInfo("Installed visibility-aware OnVision postfix: when the custom Creeper renderer is actually visible, the clone transitions from Sneak to Notice just like a visible vanilla Runner.");
                return true;
            }
            catch (Exception exception)
            {
                Logger.LogWarning("Could not install Runner visibility bridge: " + exception);
                return false;
            }
        }

        /// <summary>
        /// Runs after vanilla OnVision. It acts only on a Runner that has a CloneVisualVisibility
        /// ancestor whose renderer is visible to the camera and whose state is named Sneak. It then
        /// invokes UpdateState with the enum value named Notice. A missing field, state or method
        /// makes it return without changing anything.
        /// </summary>
        private static void RunnerOnVisionPostfix(object __instance)
        {
            try
            {
                var component = __instance as Component;
                if (component == null)
                {
                    return;
                }

                var marker = component.GetComponentInParent<CloneVisualVisibility>();
                if (marker == null || !marker.IsVisibleToCamera())
                {
                    return;
                }

                var type = component.GetType();
                var stateField = type.GetField("currentState", InstanceFlags);
                if (stateField == null)
                {
                    return;
                }

                var currentState = stateField.GetValue(component);
                // The state is compared by its enum name with ordinal comparison, so the postfix
                // does not depend on the numeric value of the enum.
                if (currentState == null || !string.Equals(currentState.ToString(), "Sneak", StringComparison.Ordinal))
                {
                    return;
                }

                // The exact parameter type is used so the lookup matches only an UpdateState
                // overload that takes the state enum.
                var updateState = type.GetMethod(
                    "UpdateState",
                    InstanceFlags,
                    null,
                    new[] { stateField.FieldType },
                    null);
                if (updateState == null)
                {
                    return;
                }

                var noticeState = Enum.Parse(stateField.FieldType, "Notice");
                updateState.Invoke(component, new[] { noticeState });
            }
            catch
            {
                // OnVision is high-frequency vanilla logic. Never let a presentation-state lookup change
                // native Runner detection if fields/enums differ across game versions.
            }
        }

        /// <summary>
        /// Installs two independent hooks, death and spawn, each with its own flag, so a later call
        /// retries only the hook that is still missing. It returns true only when both flags are
        /// set and nothing failed during this call.
        /// </summary>
        private bool TryPatchHuntsmanDeath(Type hunterType)
        {
            if (_harmony == null)
            {
                return false;
            }

            var complete = true;

            try
            {
                if (!_huntsmanDeathPatchInstalled)
                {
                    var huntsmanDeathPrefix = AccessTools.Method(typeof(Plugin), nameof(HuntsmanOnDeathPrefix));
                    if (huntsmanDeathPrefix == null)
                    {
                        // Throwing sends control to the catch below, which marks the call
                        // incomplete so the death hook is tried again.
                        throw new MissingMethodException(typeof(Plugin).FullName, nameof(HuntsmanOnDeathPrefix));
                    }

                    var huntsmanDeathPatched = false;
                    var patchedDeathMethods = new HashSet<MethodInfo>();
                    var enemyParentType = FindLoadedType("EnemyParent");
                    var enemyHealthType = FindLoadedType("EnemyHealth");
                    // Up to four candidate methods are looked up, and deathMethodLabels lines up
                    // with them by index for logging. The HashSet skips a candidate that resolves
                    // to a MethodInfo already patched in this pass.
                    var deathMethods = new[]
                    {
                        hunterType != null ? AccessTools.Method(hunterType, "OnDeath") : null,
                        enemyParentType != null ? AccessTools.Method(enemyParentType, "OnDeath") : null,
                        enemyHealthType != null ? AccessTools.Method(enemyHealthType, "SpawnValuable") : null,
                        enemyParentType != null ? AccessTools.Method(enemyParentType, "SpawnValuable") : null
                    };
                    var deathMethodLabels = new[]
                    {
                        "EnemyHunter.OnDeath",
                        "EnemyParent.OnDeath",
                        "EnemyHealth.SpawnValuable",
                        "EnemyParent.SpawnValuable"
                    };

                    for (var index = 0; index < deathMethods.Length; index++)
                    {
                        var method = deathMethods[index];
                        if (method == null || !patchedDeathMethods.Add(method))
                        {
                            continue;
                        }

                        _harmony.Patch(method, new HarmonyMethod(huntsmanDeathPrefix));
                        huntsmanDeathPatched = true;
                        _huntsmanDeathPatchInstalled = true;
                        Logger.LogInfo("Installed clone-filtered Huntsman drop tracking on " + method.DeclaringType.FullName + "." + method.Name + " (candidate " + deathMethodLabels[index] + ").");
                    }

                    if (huntsmanDeathPatched)
                    {
                        _huntsmanDeathPatchInstalled = true;
                    }
                    else
                    {
                        complete = false;
                        Logger.LogWarning("Could not find EnemyHunter.OnDeath or EnemyHealth.SpawnValuable. The Huntsman's vanilla essence remains unchanged; death tracking will retry.");
                    }
                }

                if (!_huntsmanSpawnPatchInstalled)
                {
                    // The spawn hook is looked up only on the hunter type. If that type is null,
                    // the hook counts as missing and will be retried.
                    var huntsmanOnSpawn = hunterType != null ? AccessTools.Method(hunterType, "OnSpawn") : null;
                    var huntsmanOnSpawnPostfix = AccessTools.Method(typeof(Plugin), nameof(HuntsmanOnSpawnPostfix));
                    if (huntsmanOnSpawn != null && huntsmanOnSpawnPostfix != null)
                    {
                        _harmony.Patch(huntsmanOnSpawn, postfix: new HarmonyMethod(huntsmanOnSpawnPostfix));
                        _huntsmanSpawnPatchInstalled = true;
                        Logger.LogInfo("Installed private Huntsman drop-state reset on " + huntsmanOnSpawn.DeclaringType.FullName + ".OnSpawn.");
                    }
                    else
                    {
                        complete = false;
                        Logger.LogWarning("Could not find EnemyHunter.OnSpawn; Huntsman visual/drop recovery hook will retry.");
                    }
                }
            }
            catch (Exception exception)
            {
                complete = false;
                Logger.LogWarning("Could not install Huntsman lifecycle hooks; only the missing hook(s) will be retried: " + Unwrap(exception));
            }

            return _huntsmanDeathPatchInstalled && _huntsmanSpawnPatchInstalled && complete;
        }

        /// <summary>
        /// A void prefix, so the patched death or drop method always runs after it. Non-Component
        /// instances are ignored.
        /// </summary>
        private static void HuntsmanOnDeathPrefix(object __instance)
        {
            try
            {
                var component = __instance as Component;
                if (component != null)
                {
                    HuntsmanBowDropIntegration.NotifyHuntsmanDeath(component);
                }
            }
            catch (Exception exception)
            {
                Debug.LogWarning("[CreeperRunner] Could not record the custom Huntsman's bow valuable drop: " + exception.Message);
            }
        }

        /// <summary>
        /// Resets the Huntsman's drop tracking first. It then finds a fall follower under the
        /// HuntsmanBowDropSourceMarker ancestor, including inactive children, and resets it for the
        /// new spawn.
        /// </summary>
        private static void HuntsmanOnSpawnPostfix(object __instance)
        {
            try
            {
                var component = __instance as Component;
                if (component != null)
                {
                    HuntsmanBowDropIntegration.NotifyHuntsmanSpawn(component);
                    var marker = component.GetComponentInParent<HuntsmanBowDropSourceMarker>();
                    var fallFollower = marker != null ? marker.GetComponentInChildren<HuntsmanVisualFallFollower>(true) : null;
                    if (fallFollower != null)
                    {
                        fallFollower.NotifyHuntsmanSpawn(component);
                    }
                }
            }
            catch (Exception exception)
            {
                Debug.LogWarning("[CreeperRunner] Could not reset the custom Huntsman's bow-drop tracker: " + exception.Message);
            }
        }
        /// <summary>
        /// The prefix and postfix are installed in one Patch call. The flag is set only after that
        /// succeeds, so a failed or incomplete lookup is retried on the next call.
        /// </summary>
        private bool TryPatchRunnerDeath(Type runnerType)
        {
            if (_runnerDeathPatchInstalled)
            {
                return true;
            }

            try
            {
                var onDeath = AccessTools.Method(runnerType, "OnDeath");
                var runnerDeathPrefix = AccessTools.Method(typeof(Plugin), nameof(RunnerOnDeathPrefix));
                var postfix = AccessTools.Method(typeof(Plugin), nameof(RunnerOnDeathPostfix));
                if (onDeath == null || runnerDeathPrefix == null || postfix == null || _harmony == null)
                {
                    Logger.LogWarning("Could not find EnemyRunner.OnDeath. The custom visual may remain visible during the death/despawn sequence.");
                    return false;
                }

                _harmony.Patch(onDeath, prefix: new HarmonyMethod(runnerDeathPrefix), postfix: new HarmonyMethod(postfix));
                _runnerDeathPatchInstalled = true;
                Logger.LogInfo("Installed clone-only death tracking before native loot processing and visual cleanup after EnemyRunner.OnDeath.");
                return true;
            }
            catch (Exception exception)
            {
                Logger.LogWarning("Could not install the Runner death visual cleanup: " + exception);
                return false;
            }
        }

        /// <summary>
        /// Runs before vanilla OnDeath, so the TNT drop integration sees the Runner before the
        /// original death logic runs. Failures are logged, and the original method still runs.
        /// </summary>
        private static void RunnerOnDeathPrefix(object __instance)
        {
            try
            {
                var component = __instance as Component;
                if (component != null)
                {
                    CreeperTntDropIntegration.NotifyCreeperDeath(component);
                }
            }
            catch (Exception exception)
            {
                Debug.LogWarning("[CreeperRunner] Could not record Creeper death for its TNT valuable drop: " + exception.Message);
            }
        }
        /// <summary>
        /// Runs after OnDeath has finished and hides any custom visual tied to this Runner through
        /// CloneVisualLifetime.
        /// </summary>
        private static void RunnerOnDeathPostfix(object __instance)
        {
            try
            {
                var component = __instance as Component;
                if (component == null)
                {
                    return;
                }

                CloneVisualLifetime.HideForRunner(component);
            }
            catch
            {
                // Death cleanup is presentation-only; this must never interrupt native game logic.
            }
        }
        /// <summary>
        /// Same retry pattern as the death patch: the flag is set only on success.
        /// </summary>
        private bool TryPatchRunnerSpawn(Type runnerType)
        {
            if (_runnerSpawnPatchInstalled)
            {
                return true;
            }

            try
            {
                var onSpawn = AccessTools.Method(runnerType, "OnSpawn");
                var postfix = AccessTools.Method(typeof(Plugin), nameof(RunnerOnSpawnPostfix));
                if (onSpawn == null || postfix == null || _harmony == null)
                {
                    Logger.LogWarning("Could not find EnemyRunner.OnSpawn. Death-hidden Creeper visuals may not restore on a reused Runner instance.");
                    return false;
                }

                _harmony.Patch(onSpawn, postfix: new HarmonyMethod(postfix));
                _runnerSpawnPatchInstalled = true;
                Logger.LogInfo("Installed clone-only visual restore on EnemyRunner.OnSpawn.");
                return true;
            }
            catch (Exception exception)
            {
                Logger.LogWarning("Could not install the Runner spawn visual restore: " + exception);
                return false;
            }
        }
        /// <summary>
        /// Order on respawn: TNT drop state, then fall follower, then the visual shown again, then
        /// the fuse reset. The fuse is searched from the root, including inactive children.
        /// </summary>
        private static void RunnerOnSpawnPostfix(object __instance)
        {
            try
            {
                var component = __instance as Component;
                if (component == null) return;
                CreeperTntDropIntegration.NotifyCreeperSpawn(component);
                CloneVisualFallFollower.ResetForRunnerSpawn(component);
                CloneVisualLifetime.ShowForRunner(component);
                var fuse = component.transform.root.GetComponentInChildren<CreeperFuseBehavior>(true);
                if (fuse != null) fuse.ResetForSpawn();
            }
            catch (Exception exception)
            {
                Debug.LogWarning("[CreeperRunner] Could not restore visual from EnemyRunner.OnSpawn: " + exception);
            }
        }

        // ------------------------------------------------------------------
        // Creeper Runner implementation
        // ------------------------------------------------------------------

        private bool TryPatchRunnerStuckAttack(Type runnerType)
        {
            // A successful install is never repeated. A failure leaves the flag clear so the next
            // call tries again.
            if (_stuckAttackPatchInstalled)
            {
                return true;
            }

            try
            {
                var stateStuckAttack = AccessTools.Method(runnerType, "StateStuckAttack");
                var runnerAttackPrefix = AccessTools.Method(typeof(Plugin), nameof(RunnerStuckAttackPrefix));
                if (stateStuckAttack == null || runnerAttackPrefix == null || _harmony == null)
                {
                    Logger.LogError("Could not find EnemyRunner.StateStuckAttack. The original melee attack cannot be safely suppressed.");
                    return false;
                }

                _harmony.Patch(stateStuckAttack, prefix: new HarmonyMethod(runnerAttackPrefix));
                _stuckAttackPatchInstalled = true;
                Logger.LogInfo("Installed clone-only StateStuckAttack prefix. Normal Runner enemies keep their original melee attack; Creeper clones route this state to the fuse behavior.");
                return true;
            }
            catch (Exception exception)
            {
                Logger.LogError("Could not install the Creeper melee replacement: " + Unwrap(exception));
                return false;
            }
        }
        /// <summary>
        /// A Harmony bool prefix, where returning false skips vanilla StateStuckAttack. The fuse
        /// behaviour is searched first among parents, then anywhere under the root. Found means the
        /// fuse handles the state and the melee hit is skipped; not found means vanilla runs. An
        /// exception also returns false.
        /// </summary>
        private static bool RunnerStuckAttackPrefix(object __instance)
        {
            try
            {
                var component = __instance as Component;
                if (component == null)
                {
                    return true;
                }

                var behavior = component.GetComponentInParent<CreeperFuseBehavior>();
                if (behavior == null)
                {
                    behavior = component.transform.root.GetComponentInChildren<CreeperFuseBehavior>(true);
                }
                if (behavior == null)
                {
                    return true;
                }

                behavior.HandleRunnerAttackState();
                return false;
            }
            catch (Exception exception)
            {
                Debug.LogWarning("[CreeperRunner] Replacement attack-state prefix failed; suppressing the vanilla melee hit for safety: " + exception.Message);
                return false;
            }
        }
        /// <summary>
        /// The attempted flag is set before every check, so the patch is tried only once per plugin
        /// instance. PlayerHurt must return void, because the prefix only decides whether it runs.
        /// </summary>
        private bool TryPatchRunnerOutgoingDamage(Type runnerType)
        {
            if (_outgoingDamagePatchAttempted)
            {
                return true;
            }

            _outgoingDamagePatchAttempted = true;

            if (_harmony == null)
            {
                return false;
            }

            var hurtColliderType = FindLoadedType("HurtCollider");
            var playerHurt = hurtColliderType == null ? null : AccessTools.Method(hurtColliderType, "PlayerHurt");
            var prefix = AccessTools.Method(typeof(Plugin), nameof(RunnerOutgoingDamagePrefix));
            if (playerHurt == null || prefix == null || playerHurt.ReturnType != typeof(void))
            {
                Logger.LogWarning("Could not find void HurtCollider.PlayerHurt on this REPO build. The clone's HurtCollider.playerLogic/playerDamage fields will still be disabled directly.");
                return false;
            }

            try
            {
                _harmony.Patch(playerHurt, prefix: new HarmonyMethod(prefix));
                Logger.LogInfo("Installed clone-only HurtCollider.PlayerHurt suppression. The player-damage callback is blocked only for Creeper Runner instances.");
                return true;
            }
            catch (Exception exception)
            {
                Logger.LogWarning("Could not patch HurtCollider.PlayerHurt: " + exception.Message);
                return false;
            }
        }

        /// <summary>
        /// Receives a HurtCollider instance. If the instance is not a Component, its controller
        /// member is tried instead. It returns false, which skips PlayerHurt, only when a
        /// CreeperFuseBehavior is found in that object's parents or root. Errors let the original
        /// run.
        /// </summary>
        private static bool RunnerOutgoingDamagePrefix(object __instance)
        {
            try
            {
                var component = __instance as Component;
                if (component == null)
                {
                    component = GetMemberValue(__instance, "controller") as Component;
                }

                if (component == null)
                {
                    return true;
                }

                var behavior = component.GetComponentInParent<CreeperFuseBehavior>();
                if (behavior == null)
                {
                    behavior = component.transform.root.GetComponentInChildren<CreeperFuseBehavior>(true);
                }

                return behavior == null; // Any non-Creeper caller keeps its original behavior.
            }
            catch
            {
                return true;
            }
        }
    }
}
