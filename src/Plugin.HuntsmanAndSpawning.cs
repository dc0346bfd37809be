/*
 * Lets the host spawn two registered enemy clones in front of the local player, adapts the
 * Huntsman clone (its outgoing player damage, a baked replacement model, a shot coordinator) and
 * installs Harmony hooks on native enemy methods. Both spawn commands share one cooldown field and
 * pass host and readiness checks before SpawnRegisteredEnemy invokes a REPOLib SpawnEnemy method,
 * which FindSpawnEnemyMethod locates through reflection. The hit-flash installer hooks
 * EnemyHealth.Hurt with a prefix and postfix that carry health across the call, and HurtRPC for
 * clients. The shooting installer hooks the first native shoot method it finds and hands each shot
 * to a HuntsmanShotCoordinator. Static postfixes and installers share _huntsmanShootMethod and the
 * patch-state flags.
 */
using BepInEx;
using BepInEx.Configuration;
using HarmonyLib;
using System;
using System.IO;
using System.Reflection;
using UnityEngine;

namespace FanRunnerTestClone
{
    public sealed partial class Plugin : BaseUnityPlugin
    {
        /// <summary>
        /// Looks up the HurtCollider first through the controller's hurtCollider member and then by
        /// searching the controller's children. It lowers the collider's playerDamage by the
        /// reduction, never below zero, and reads the value back to confirm the write. Each failure
        /// logs a warning and leaves the damage as it was.
        /// </summary>
        private void ApplyHuntsmanPlayerDamageReduction(Component hunterController, int reduction)
        {
            if (hunterController == null)
            {
                Logger.LogWarning("Huntsman damage reduction was not applied: EnemyHunter controller is missing.");
                return;
            }

            // The as-cast yields null when the member is absent or holds something other than a
            // Component, which sends control to the child search.
            Component hurtCollider = GetMemberValue(hunterController, "hurtCollider") as Component;
            if (hurtCollider == null)
            {
                // The fallback runs only when the loaded type derives from Component, since
                // GetComponentInChildren(Type) needs a component type; the true argument also
                // searches inactive children.
                Type hurtColliderType = FindLoadedType("HurtCollider");
                if (hurtColliderType != null && typeof(Component).IsAssignableFrom(hurtColliderType))
                {
                    hurtCollider = hunterController.GetComponentInChildren(hurtColliderType, true);
                }
            }

            if (hurtCollider == null)
            {
                Logger.LogWarning("Huntsman damage reduction was not applied: the native EnemyHunter.hurtCollider reference could not be resolved.");
                return;
            }

            object originalValue = GetMemberValue(hurtCollider, "playerDamage");
            if (!(originalValue is int))
            {
                Logger.LogWarning("Huntsman damage reduction was not applied: HurtCollider.playerDamage is missing or is not an Int32.");
                return;
            }

            int originalDamage = (int)originalValue;
            // Negative reductions count as zero and the result is floored at zero: playerDamage 50
            // with reduction 20 gives 30, with 80 gives 0, and with -5 stays 50.
            int reducedDamage = Math.Max(0, originalDamage - Math.Max(0, reduction));
            SetMember(hurtCollider, "playerDamage", reducedDamage);

            // Reading the value back catches a write that did not take. If the member no longer
            // reads as an int, the original damage stands in, so a real reduction shows up as a
            // mismatch.
            object verifiedValue = GetMemberValue(hurtCollider, "playerDamage");
            int verifiedDamage = verifiedValue is int ? (int)verifiedValue : originalDamage;
            if (verifiedDamage != reducedDamage)
            {
                Logger.LogWarning("Huntsman damage reduction could not be verified: expected playerDamage=" + reducedDamage + ", actual=" + verifiedDamage + ".");
                return;
            }

            Logger.LogInfo("Applied Huntsman-only outgoing damage reduction: HurtCollider.playerDamage " + originalDamage + " -> " + verifiedDamage + " (-" + reduction + "). Native hit registration is unchanged.");
        }

        /// <summary>
        /// Clears the readiness fields that SpawnHuntsman checks, so the Huntsman cannot be spawned
        /// until a new build sets them again. Unity's Destroy only takes effect at the end of the
        /// frame; the holder reference is cleared at once either way.
        /// </summary>
        private void CleanupFailedHuntsmanBuild()
        {
            _huntsmanRegistered = false;
            _huntsmanSetup = null;
            _huntsmanSpawnEnemyMethod = null;
            if (_huntsmanPrefabHolder != null)
            {
                UnityEngine.Object.Destroy(_huntsmanPrefabHolder);
            }

            _huntsmanPrefabHolder = null;
        }

        /// <summary>
        /// Spawns the registered Creeper Runner clone three metres in front of the local player. It
        /// shares _nextSpawnAllowed with SpawnHuntsman, so either command blocks both for 0.75
        /// seconds of real time.
        /// </summary>
        private void SpawnClone()
        {
            if (Time.unscaledTime < _nextSpawnAllowed)
            {
                return;
            }

            // The cooldown starts before the host and readiness checks, so a rejected press also
            // blocks the next 0.75 seconds. Unscaled time keeps a paused or slowed game from
            // stretching the wait.
            _nextSpawnAllowed = Time.unscaledTime + 0.75f;

            if (!IsHostOrSinglePlayer())
            {
                Logger.LogWarning("Only the host / Master Client can spawn the Creeper Runner from the admin menu.");
                return;
            }

            if (!_registered || _cloneSetup == null || _spawnEnemyMethod == null)
            {
                Logger.LogWarning("Creeper Runner clone is still preparing. Wait until its prefab is registered, then use the admin menu again.");
                return;
            }

            Component localPlayer = GetLocalPlayerAvatar();
            if (localPlayer == null)
            {
                Logger.LogWarning("Could not find PlayerAvatar. Start a run before using the admin spawn menu.");
                return;
            }

            try
            {
                Transform playerTransform = localPlayer.transform;
                Vector3 forward = playerTransform.forward;
                // Flattening the facing keeps the spawn point level even when the player looks up
                // or down.
                forward.y = 0f;

                // Looking almost straight up or down leaves a near-zero horizontal vector. Falling
                // back to world forward gives Normalize and LookRotation a usable direction.
                if (forward.sqrMagnitude < 0.001f)
                {
                    forward = Vector3.forward;
                }

                forward.Normalize();

                // A player at (10, 0, 5) facing +X gives a spawn point of (13, 0.15, 5), facing
                // along +X; the small lift keeps the clone from starting inside the floor.
                Vector3 spawnPosition = playerTransform.position + forward * 3.0f + Vector3.up * 0.15f;
                Quaternion spawnRotation = Quaternion.LookRotation(forward, Vector3.up);

                // A false return means the call finished but produced no EnemyParent. Exceptions
                // from the reflective call go to the catch below instead, and each case shows its
                // own mission text.
                bool spawnSucceeded = SpawnRegisteredClone(spawnPosition, spawnRotation, "admin menu");
                if (!spawnSucceeded)
                {
                    Logger.LogError("REPOLib SpawnEnemy returned no spawned EnemyParent. Check that a level is active and this client is host.");
                    ShowMissionText("RUNNER CLONE SPAWN FAILED - CHECK LOG", Color.red);
                }
            }
            catch (Exception ex)
            {
                Logger.LogError("Runner clone spawn failed: " + Unwrap(ex));
                ShowMissionText("RUNNER CLONE SPAWN FAILED", Color.red);
            }
        }

        /// <summary>
        /// Follows the same cooldown, host and readiness gates as SpawnClone, but spawns 3.5 metres
        /// ahead and uses the Huntsman's own setup and SpawnEnemy method.
        /// </summary>
        private void SpawnHuntsman()
        {
            if (Time.unscaledTime < _nextSpawnAllowed)
            {
                return;
            }

            _nextSpawnAllowed = Time.unscaledTime + 0.75f;

            if (!IsHostOrSinglePlayer())
            {
                Logger.LogWarning("Only the host can spawn Huntsman Clone.");
                return;
            }

            if (!_huntsmanRegistered || _huntsmanSetup == null || _huntsmanSpawnEnemyMethod == null)
            {
                Logger.LogWarning("Huntsman Clone is not ready yet. Wait for its original prefab to register.");
                return;
            }

            Component localPlayer = GetLocalPlayerAvatar();
            if (localPlayer == null)
            {
                Logger.LogWarning("Could not find PlayerAvatar. Start a run before spawning Huntsman.");
                return;
            }

            try
            {
                Transform playerTransform = localPlayer.transform;
                Vector3 forward = playerTransform.forward;
                forward.y = 0f;

                if (forward.sqrMagnitude < 0.001f)
                {
                    forward = Vector3.forward;
                }

                forward.Normalize();
                Vector3 spawnPosition = playerTransform.position + forward * 3.5f + Vector3.up * 0.15f;
                Quaternion spawnRotation = Quaternion.LookRotation(forward, Vector3.up);

                // Passing false skips registering existing players with the spawn; the Huntsman
                // display name instead triggers the next-frame hearing check inside
                // SpawnRegisteredEnemy.
                bool spawned = SpawnRegisteredEnemy(_huntsmanSetup, _huntsmanSpawnEnemyMethod, "HUNTSMAN CLONE", spawnPosition, spawnRotation, "admin menu", false);
                if (!spawned)
                {
                    Logger.LogError("REPOLib SpawnEnemy returned no spawned Huntsman EnemyParent. Check that a level is active and this client is host.");
                    ShowMissionText("HUNTSMAN CLONE SPAWN FAILED - CHECK LOG", Color.red);
                }
            }
            catch (Exception ex)
            {
                Logger.LogError("Huntsman Clone spawn failed: " + Unwrap(ex));
                ShowMissionText("HUNTSMAN CLONE SPAWN FAILED", Color.red);
            }
        }

        /// <summary>
        /// The Creeper Runner path passes true, so every successful spawn registers existing
        /// players with the new clone.
        /// </summary>
        private bool SpawnRegisteredClone(Vector3 position, Quaternion rotation, string source)
        {
            return SpawnRegisteredEnemy(_cloneSetup, _spawnEnemyMethod, CloneDisplayName, position, rotation, source, true);
        }

        /// <summary>
        /// Invokes the static SpawnEnemy method as (setup, position, rotation, false) and counts
        /// success as a non-empty result collection. A null setup or method returns false without a
        /// call. Exceptions from Invoke propagate to the spawn commands' catch blocks.
        /// </summary>
        private bool SpawnRegisteredEnemy(object setup, MethodInfo spawnMethod, string displayName, Vector3 position, Quaternion rotation, string source, bool registerCreeperVision)
        {
            if (setup == null || spawnMethod == null)
            {
                return false;
            }

            object result = spawnMethod.Invoke(null, new object[] { setup, position, rotation, false });
            bool spawnSucceeded = GetCollectionCount(result) > 0;

            if (spawnSucceeded)
            {
                if (registerCreeperVision)
                {
                    // The follow-up work runs only after success, and at most one branch runs:
                    // player registration for the Runner, or the hearing check when the name
                    // matches "HUNTSMAN CLONE" ignoring case.
                    RegisterExistingPlayersWithSpawnedClone(result);
                }
                else if (string.Equals(displayName, "HUNTSMAN CLONE", StringComparison.OrdinalIgnoreCase))
                {
                    // Deferring the check to the next frame gives the spawned objects one frame to
                    // initialize before it inspects them.
                    StartCoroutine(VerifyHuntsmanNativeHearingNextFrame(result));
                }

                Logger.LogInfo("SUCCESS: spawned " + displayName + " via " + source + ". The setup clone uses the native EnemyDirector difficulty selection and spawn-point pipeline.");
            }

            return spawnSucceeded;
        }

        /// <summary>
        /// Returns the first public-or-private static overload named SpawnEnemy whose four
        /// parameter types exactly match (setup type, Vector3, Quaternion, bool), or null if none
        /// does. Exact type equality means an overload taking a base type of the setup is not
        /// accepted.
        /// </summary>
        private static MethodInfo FindSpawnEnemyMethod(Type enemiesType, Type setupType)
        {
            MethodInfo[] candidates = enemiesType.GetMethods(StaticFlags);

            for (int i = 0; i < candidates.Length; i++)
            {
                if (candidates[i].Name != "SpawnEnemy")
                {
                    continue;
                }

                ParameterInfo[] parameters = candidates[i].GetParameters();

                if (parameters.Length == 4 &&
                    parameters[0].ParameterType == setupType &&
                    parameters[1].ParameterType == typeof(Vector3) &&
                    parameters[2].ParameterType == typeof(Quaternion) &&
                    parameters[3].ParameterType == typeof(bool))
                {
                    return candidates[i];
                }
            }

            return null;
        }


        /// <summary>
        /// Swaps the clone's visible meshes for a baked, animated Huntsman model loaded from an
        /// assets folder beside the plugin assembly. The model is scaled to the native renderer
        /// height, reparented under the visual follow transform without changing its world pose,
        /// and moved so its feet and horizontal centre match the native renderers. Any exception
        /// destroys the partly built model and leaves the original renderers visible.
        /// </summary>
        private void ConfigureHuntsmanVisuals(
            GameObject clone,
            Transform visualFollowTransform,
            Component hunterController)
        {
            if (clone == null || hunterController == null)
            {
                return;
            }

            if (visualFollowTransform == null)
            {
                visualFollowTransform = hunterController.transform;
            }

            // The original renderers, including inactive ones, are captured before the imported
            // model is parented in, so the model's own renderers are not in this list.
            Renderer[] original = clone.GetComponentsInChildren<Renderer>(true);
            Bounds originalBounds;
            bool hasOriginalBounds = TryGetVisualBodyRendererBounds(
                original,
                out originalBounds);

            // GetDirectoryName can return null; the empty-string fallback then makes the asset
            // paths resolve relative to the working directory.
            string pluginDirectory = Path.GetDirectoryName(
                Assembly.GetExecutingAssembly().Location) ?? string.Empty;

            string assetDirectory = Path.Combine(
                pluginDirectory,
                "assets");

            string objPath = Path.Combine(
                assetDirectory,
                "huntsman_model.obj");

            string animationPath = Path.Combine(
                assetDirectory,
                "huntsman_animations.bin");

            string texturePath = Path.Combine(
                assetDirectory,
                "huntsman_skin.png");

            string arrowObjPath = Path.Combine(
                assetDirectory,
                "huntsman_arrow.obj");

            string arrowTexturePath = Path.Combine(
                assetDirectory,
                "huntsman_arrow_texture.png");

            GameObject imported = null;

            // The arrow setup and shot coordinator sit outside the try, so they are in place even
            // when the model fails to load. An exception here is not caught by this method.
            HuntsmanArrowProjectile.Initialize(
                arrowObjPath,
                arrowTexturePath,
                message => Logger.LogWarning(message));

            // An existing coordinator is reused, so configuring the same controller again does not
            // stack a second one.
            HuntsmanShotCoordinator shotCoordinator =
                hunterController.GetComponent<HuntsmanShotCoordinator>();

            if (shotCoordinator == null)
            {
                shotCoordinator = hunterController.gameObject
                    .AddComponent<HuntsmanShotCoordinator>();
            }

            Logger.LogInfo(
                "Huntsman shot coordinator attached to " +
                hunterController.GetType().FullName + " on " +
                hunterController.gameObject.name + ".");

            try
            {
                imported = BakedMeshAnimationPlayer.LoadHuntsman(
                    animationPath,
                    objPath,
                    texturePath,
                    message => Logger.LogWarning(message));

                // A missing model returns before any original renderer is hidden, so the native
                // look remains.
                if (imported == null)
                {
                    Logger.LogWarning(
                        "Huntsman Blender assets are missing. Original Huntsman " +
                        "visuals were left enabled.");
                    return;
                }

                BakedMeshAnimationPlayer player =
                    imported.GetComponent<BakedMeshAnimationPlayer>();

                if (player == null)
                {
                    // Throwing sends control to the catch block, which destroys the half-built
                    // import.
                    throw new InvalidOperationException(
                        "The Huntsman animation player was not created.");
                }

                player.BindHunter(hunterController);

                if (imported.GetComponent<HuntsmanDamageFlash>() == null)
                {
                    imported.AddComponent<HuntsmanDamageFlash>();
                }

                shotCoordinator.BindAnimationPlayer(player);

                // Parenting with worldPositionStays false puts the model exactly at the clone's
                // origin, turned by the configured yaw correction, before it is measured.
                imported.transform.SetParent(clone.transform, false);
                imported.transform.localPosition = Vector3.zero;
                imported.transform.localRotation = Quaternion.Euler(
                    0f,
                    _huntsmanModelYawCorrection.Value,
                    0f);
                imported.transform.localScale = Vector3.one;

                Renderer[] importedRenderers =
                    imported.GetComponentsInChildren<Renderer>(true);

                Bounds importedBounds;
                bool hasImportedBounds = TryGetVisualBodyRendererBounds(
                    importedRenderers,
                    out importedBounds);

                if (!hasImportedBounds)
                {
                    throw new InvalidOperationException(
                        "The exported Huntsman OBJ contains no visible mesh renderers.");
                }

                // Match the native renderer envelope, then bind the baked model
                // to the visual follow transform, keeping its world pose.
                if (hasOriginalBounds && importedBounds.size.y > 0.001f)
                {
                    // For example, a native height of 2.4 and an imported height of 1.2 give a
                    // scale of 2. The clamp to 0.05–20 bounds extreme ratios. Without native
                    // bounds, or with an imported height of 0.001 or less, the scale stays at 1.
                    float uniformScale = Mathf.Clamp(
                        originalBounds.size.y / importedBounds.size.y,
                        0.05f,
                        20f);

                    imported.transform.localScale = Vector3.one * uniformScale;
                }

                // SetParent with true preserves the world pose. The position and rotation are
                // still written back, and the local scale is forced to the value computed under
                // the clone, so the new parent's scale multiplies it.
                Vector3 modelWorldPosition = imported.transform.position;
                Quaternion modelWorldRotation = imported.transform.rotation;
                float localVisualScale = imported.transform.localScale.x;

                imported.transform.SetParent(visualFollowTransform, true);
                imported.transform.position = modelWorldPosition;
                imported.transform.rotation = modelWorldRotation;
                imported.transform.localScale = Vector3.one * localVisualScale;

                // Recompute after parenting in case a parent transform changed
                // the effective scale, then align feet and footprint to the
                // native physical envelope. Heading remains untouched.
                hasImportedBounds = TryGetVisualBodyRendererBounds(
                    importedRenderers,
                    out importedBounds);

                if (hasOriginalBounds && hasImportedBounds)
                {
                    // Only X and Z use centres; Y uses the minimum, so feet meet feet. Native
                    // centre (1, _, 2) with min Y 0 against imported centre (1.2, _, 2.5) with min
                    // Y -0.3 gives a shift of (-0.2, 0.3, -0.5).
                    Vector3 alignmentDelta = new Vector3(
                        originalBounds.center.x - importedBounds.center.x,
                        originalBounds.min.y - importedBounds.min.y,
                        originalBounds.center.z - importedBounds.center.z);

                    imported.transform.position += alignmentDelta;
                    hasImportedBounds = TryGetVisualBodyRendererBounds(
                        importedRenderers,
                        out importedBounds);
                }

                HuntsmanVisualFallFollower follower =
                    imported.GetComponent<HuntsmanVisualFallFollower>();

                if (follower == null)
                {
                    follower = imported.AddComponent<HuntsmanVisualFallFollower>();
                }

                // The follower is handed the native renderers as its fallback and the same yaw
                // correction that was applied to the model's local rotation.
                follower.SetFallbackRenderers(original);

                follower.SetModelYawCorrection(
                    _huntsmanModelYawCorrection.Value);

                // The native script keeps running; disable only the visible
                // original meshes.
                for (int i = 0; i < original.Length; i++)
                {
                    Renderer renderer = original[i];
                    // Skips null entries and anything under the imported model. Only mesh and
                    // skinned-mesh renderers are switched off, so any other renderer type under
                    // the clone keeps drawing.
                    if (renderer == null || renderer.transform.IsChildOf(imported.transform))
                    {
                        continue;
                    }

                    if (renderer is MeshRenderer || renderer is SkinnedMeshRenderer)
                    {
                        renderer.enabled = false;
                    }
                }

                Logger.LogInfo(
                    "Huntsman visual replacement prepared. Original renderers are " +
                    "hidden, but the native animation rig remains active to drive " +
                    "gunTipTransform/gunAimTransform. The spawned baked model will " +
                    "align to and follow the exact Rigidbody transform used by " +
                    "the native colliders.");
            }
            catch (Exception ex)
            {
                // Destroying the import undoes the partial swap; the original renderers are
                // switched off only at the end of the try, so they remain on.
                if (imported != null)
                {
                    UnityEngine.Object.Destroy(imported);
                }

                Logger.LogError(
                    "Could not load the imported Huntsman visual; original visual " +
                    "components remain enabled. " + Unwrap(ex));
            }
        }

        private bool TryPatchHuntsmanDamageFlash(Type enemyHealthType)
        {
            // Any call after a successful one returns here, so EnemyHealth methods are never
            // patched twice.
            if (_huntsmanDamageFlashPatchInstalled)
            {
                return true;
            }

            if (_harmony == null || enemyHealthType == null)
            {
                Logger.LogWarning("Huntsman red hit-flash hooks were not installed: Harmony or EnemyHealth is unavailable.");
                return false;
            }

            // AccessTools looks the hook methods up by name on Plugin, including private static
            // ones. If any of the three is missing, nothing is patched.
            MethodInfo prefix = AccessTools.Method(typeof(Plugin), "HuntsmanDamageFlashPrefix");
            MethodInfo postfix = AccessTools.Method(typeof(Plugin), "HuntsmanDamageFlashPostfix");
            MethodInfo rpcPostfix = AccessTools.Method(typeof(Plugin), "HuntsmanDamageFlashRpcPostfix");

            if (prefix == null || postfix == null || rpcPostfix == null)
            {
                Logger.LogWarning("Huntsman red hit-flash hooks were not installed: one or more patch methods are unavailable.");
                return false;
            }

            int patchedHurt = 0;
            int patchedHurtRpc = 0;
            // Every concrete, non-generic instance overload named Hurt gets the prefix/postfix
            // pair. A HurtRPC overload is hooked only when its first parameter is an int, because
            // the RPC postfix reads that argument as the damage.
            MethodInfo[] methods = enemyHealthType.GetMethods(InstanceFlags);
            for (int i = 0; i < methods.Length; i++)
            {
                MethodInfo method = methods[i];
                if (method == null || method.IsStatic || method.IsAbstract || method.ContainsGenericParameters)
                {
                    continue;
                }

                if (string.Equals(method.Name, "Hurt", StringComparison.Ordinal))
                {
                    try
                    {
                        _harmony.Patch(method, prefix: new HarmonyMethod(prefix), postfix: new HarmonyMethod(postfix));
                        patchedHurt++;
                    }
                    catch (Exception ex)
                    {
                        Logger.LogWarning("Could not patch EnemyHealth.Hurt(" + method.GetParameters().Length + " args) for Huntsman hit flash: " + Unwrap(ex));
                    }
                }
                else if (string.Equals(method.Name, "HurtRPC", StringComparison.Ordinal))
                {
                    ParameterInfo[] parameters = method.GetParameters();
                    if (parameters.Length == 0 || parameters[0].ParameterType != typeof(int))
                    {
                        continue;
                    }

                    try
                    {
                        _harmony.Patch(method, postfix: new HarmonyMethod(rpcPostfix));
                        patchedHurtRpc++;
                    }
                    catch (Exception ex)
                    {
                        Logger.LogWarning("Could not patch EnemyHealth.HurtRPC for remote Huntsman hit flash: " + Unwrap(ex));
                    }
                }
            }

            if (patchedHurt == 0 && patchedHurtRpc == 0)
            {
                Logger.LogWarning("Huntsman red hit-flash hooks were not installed: no compatible EnemyHealth.Hurt/HurtRPC methods were found.");
            }
            else
            {
                Logger.LogInfo("Installed clone-filtered Huntsman red hit flash: EnemyHealth.Hurt=" + patchedHurt + ", HurtRPC=" + patchedHurtRpc + ". Hurt checks real health loss on host; HurtRPC supplies the multiplayer client-side visual event.");
            }

            // Set only when a hook went in, so a failed call is retried and never reports success.
            _huntsmanDamageFlashPatchInstalled = patchedHurt > 0 || patchedHurtRpc > 0;
            return _huntsmanDamageFlashPatchInstalled;
        }

        /// <summary>
        /// Harmony passes __state from this prefix to the matching postfix. -1 marks an unreadable
        /// health value. Errors are swallowed, so a failed read never stops the native Hurt from
        /// running.
        /// </summary>
        private static void HuntsmanDamageFlashPrefix(object __instance, out int __state)
        {
            __state = -1;
            try
            {
                object health = GetMemberValue(__instance, "healthCurrent");
                if (health is int)
                {
                    __state = (int)health;
                }
            }
            catch
            {
            }
        }

        /// <summary>
        /// Flashes only when health fell across the call: 100 before and 100 after gives no flash,
        /// while 100 to 80 does. With an unknown starting value (-1), it flashes on every call.
        /// </summary>
        private static void HuntsmanDamageFlashPostfix(object __instance, int __state)
        {
            try
            {
                if (__state >= 0)
                {
                    object health = GetMemberValue(__instance, "healthCurrent");
                    if (health is int && (int)health >= __state)
                    {
                        return;
                    }
                }

                HuntsmanDamageFlash.NotifyEnemyHealth(__instance);
            }
            catch (Exception ex)
            {
                Debug.LogWarning("[CreeperRunner] Huntsman damage flash callback failed: " + ex.Message);
            }
        }

        /// <summary>
        /// Runs only on multiplayer clients, where the host's Hurt hook does not fire; skipping on
        /// the host avoids a second flash for the same hit. The first RPC argument must be a
        /// positive int.
        /// </summary>
        private static void HuntsmanDamageFlashRpcPostfix(object __instance, object[] __args)
        {
            try
            {
                if (IsHostOrSinglePlayer())
                {
                    return;
                }

                if (__args == null || __args.Length == 0 || !(__args[0] is int) || (int)__args[0] <= 0)
                {
                    return;
                }

                HuntsmanDamageFlash.NotifyEnemyHealth(__instance);
            }
            catch (Exception ex)
            {
                Debug.LogWarning("[CreeperRunner] Huntsman network damage flash callback failed: " + ex.Message);
            }
        }

        /// <summary>
        /// Tries to patch only once, on the first call. Later calls just report whether a method
        /// was stored. The search order is ShootRPC, ShootBulletRPC and HandleShooting on the
        /// hunter type, then ShootBulletRPC, ShootRPC and AnimateShooting on EnemyHunterAnim.
        /// </summary>
        private bool TryPatchHuntsmanShooting(Type hunterType)
        {
            if (_huntsmanShootPatchAttempted)
            {
                return _huntsmanShootMethod != null;
            }

            _huntsmanShootPatchAttempted = true;

            try
            {
                MethodInfo source = AccessTools.Method(hunterType, "ShootRPC");

                if (source == null)
                {
                    source = AccessTools.Method(hunterType, "ShootBulletRPC");
                }

                if (source == null)
                {
                    source = AccessTools.Method(hunterType, "HandleShooting");
                }

                if (source == null)
                {
                    Type animationType = FindLoadedType("EnemyHunterAnim");

                    if (animationType != null)
                    {
                        source = AccessTools.Method(animationType, "ShootBulletRPC");

                        if (source == null)
                        {
                            source = AccessTools.Method(animationType, "ShootRPC");
                        }

                        if (source == null)
                        {
                            source = AccessTools.Method(animationType, "AnimateShooting");
                        }
                    }
                }

                MethodInfo postfix = AccessTools.Method(
                    typeof(Plugin),
                    "HuntsmanShootPostfix");

                if (source == null || postfix == null || _harmony == null)
                {
                    Logger.LogWarning(
                        "Could not find the native Huntsman shooting callback. " +
                        "Native shooting remains unchanged; no cosmetic arrow hook was installed.");

                    return false;
                }

                // The method is stored before patching. If Patch throws, the catch clears it
                // again, so later calls report failure instead of a hook that was never installed.
                _huntsmanShootMethod = source;

                _harmony.Patch(
                    source,
                    postfix: new HarmonyMethod(postfix));

                Logger.LogInfo(
                    "Installed Huntsman post-shot visual hook on " +
                    source.DeclaringType.FullName + "." + source.Name +
                    " (return=" + source.ReturnType.Name +
                    ", parameters=" + source.GetParameters().Length + "). " +
                    "The vanilla shot and damage finish before the cosmetic arrow is spawned.");

                return true;
            }
            catch (Exception ex)
            {
                _huntsmanShootMethod = null;
                Logger.LogWarning(
                    "Could not install Huntsman attack-end shot synchronization: " +
                    Unwrap(ex));
                return false;
            }
        }

        /// <summary>
        /// Runs after the native shot has dealt its damage. It looks for a coordinator on the
        /// shooting component, then on its parents, then anywhere under its root, including
        /// inactive objects. A coordinator is recreated only when the root's name contains
        /// Fan_HuntsmanClone, so other hunters get no cosmetic arrow.
        /// </summary>
        private static void HuntsmanShootPostfix(object __instance, object[] __args)
        {
            try
            {
                Component sourceComponent = __instance as Component;

                if (sourceComponent == null)
                {
                    return;
                }

                HuntsmanShotCoordinator coordinator =
                    sourceComponent.GetComponent<HuntsmanShotCoordinator>();

                if (coordinator == null)
                {
                    coordinator =
                        sourceComponent.GetComponentInParent<
                            HuntsmanShotCoordinator>();
                }

                if (coordinator == null)
                {
                    Transform sourceRoot = sourceComponent.transform.root;

                    if (sourceRoot != null)
                    {
                        coordinator = sourceRoot.GetComponentInChildren<
                            HuntsmanShotCoordinator>(true);
                    }

                    if (coordinator == null &&
                        sourceRoot != null &&
                        sourceRoot.name.IndexOf(
                            "Fan_HuntsmanClone",
                            StringComparison.OrdinalIgnoreCase) >= 0)
                    {
                        coordinator = sourceComponent.gameObject
                            .AddComponent<HuntsmanShotCoordinator>();

                        Debug.LogWarning(
                            "[CreeperRunner] Recreated missing " +
                            "HuntsmanShotCoordinator on the cloned EnemyHunter " +
                            "after its native shot.");
                    }
                }

                if (coordinator == null)
                {
                    return;
                }

                // The coordinator receives the instance, the original arguments and the method
                // that was patched, which can come from either the hunter or the animation type.
                coordinator.HandleNativeShotAfterDamage(
                    __instance,
                    __args,
                    _huntsmanShootMethod);
            }
            catch (Exception ex)
            {
                Debug.LogWarning(
                    "[CreeperRunner] Huntsman cosmetic post-shot callback failed; " +
                    "native damage was already resolved: " + ex);
            }
        }
    }
}
