/*
 * Keeps this plug-in's mod-mob enemy setups out of the game's native difficulty pools and instead
 * spawns exactly one randomly chosen ready mod mob per generated level through REPOLib, alongside
 * an admin Witch spawn and a Witch visual swap. Harmony hooks drive it: the
 * EnemyDirector.PickEnemies prefix retries pending registrations and strips registered setups from
 * enemiesDifficulty1 to 3, and the LevelGenerator.BuildNavMesh postfix resets the schedule for a
 * new map. For the host, TickGuaranteedRandomSpawn works at most every 0.5 s. It waits 10 s after
 * a level context key appears, then picks a mob and finds a NavMesh point far from every player,
 * with complete paths and clear space. A context is marked done only when REPOLib reports a
 * spawned enemy. The Witch setup is found in REPOLib's enemy list rather than cloned, and its
 * original pools are recorded before removal so UnregisterRandomEnemySetups can put it back while
 * the clones are destroyed.
 */
using System;
using System.Collections;
using System.Collections.Generic;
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
        /// Turns whatever SpawnEnemy returned into one log line. For example, two spawned
        /// components give "count=2; EnemyParent@(1.00, 0.00, 2.00) (delta=0.50m) | ...", where
        /// delta is the distance from the requested position.
        /// </summary>
        private static string DescribeOoglySpawnResults(object spawned, Vector3 requestedPosition)
        {
            IEnumerable entries = spawned as IEnumerable;
            if (entries == null)
            {
                // A result that cannot be enumerated is reported only by its count and runtime
                // type name.
                return "count=" + GetCollectionCount(spawned) + "; returned type=" + (spawned != null ? spawned.GetType().FullName : "<null>");
            }

            string details = string.Empty;
            int described = 0;
            foreach (object entry in entries)
            {
                // At most eight entries are described. A ninth entry appends " | ..." and stops
                // the loop, while the count prefix still comes from the whole collection.
                if (described >= 8)
                {
                    details += " | ...";
                    break;
                }
                Component entryComponent = entry as Component;
                GameObject entryObject = entry as GameObject;
                // Components and GameObjects are resolved to their transform; any other entry
                // type, or null, is described by its type name alone.
                Transform entryTransform = entryComponent != null ? entryComponent.transform : (entryObject != null ? entryObject.transform : null);
                string text = entryTransform != null
                    ? entry.GetType().Name + "@" + entryTransform.position.ToString("F2") + " (delta=" + Vector3.Distance(entryTransform.position, requestedPosition).ToString("F2") + "m)"
                    : (entry != null ? entry.GetType().Name : "<null>");
                // The separator goes only between entries, so the first entry has no leading bar.
                details += (described == 0 ? string.Empty : " | ") + text;
                described++;
            }
            // Every entry, including null or transform-less ones, increments described, so "no
            // transform entries" appears only for an empty collection.
            return "count=" + GetCollectionCount(spawned) + "; " + (described == 0 ? "no transform entries" : details);
        }

        /// <summary>
        /// Clears the registered flag, so the PickEnemies prefix will try TryBuildOoglyClone again
        /// on its next call unless the build was marked as permanently failed. The setup asset and
        /// the prefab holder are destroyed only when they are Unity objects.
        /// </summary>
        private void CleanupOoglyClone()
        {
            _ooglyRegistered = false;
            if (_ooglyCloneSetup is UnityEngine.Object setupObject) UnityEngine.Object.Destroy(setupObject);
            _ooglyCloneSetup = null;
            _ooglySpawnEnemyMethod = null;
            if (_ooglyPrefabHolder != null) UnityEngine.Object.Destroy(_ooglyPrefabHolder);
            _ooglyPrefabHolder = null;
        }

        // Before the director picks its enemies, finish any pending mod-mob
        // registration and keep our setups out of the native pools.
        private static void EnemyDirectorPickEnemiesPrefix(object __instance)
        {
            // Harmony calls this static prefix, so it reaches the plug-in through the static
            // reference. With no instance set, the hook does nothing.
            Plugin plugin = _randomSpawnPlugin;
            if (plugin == null) return;

            // Each build step is guarded by its own flag, so finished registrations are not
            // redone. An exception skips the remaining steps, including the pool clean-up, until
            // the next PickEnemies call.
            try
            {
                if (!plugin._registered) plugin.TryBuildClone();
                if (!plugin._huntsmanRegistered) plugin.TryBuildHuntsmanClone();
                if (!plugin._ooglyRegistered && !plugin._ooglyBuildFailedPermanently) plugin.TryBuildOoglyClone();
                if (!plugin._witchRegistered) plugin.TryFindWitchSetup();
                // The director being patched is passed in, so the clean-up acts on the instance
                // about to pick rather than looking up EnemyDirector.instance.
                plugin.EnsureRandomEnemySetupsInDifficultyPools(__instance);
            }
            catch (Exception exception)
            {
                plugin.Logger.LogWarning("[RandomSpawn] Pre-selection registration will retry on the next director tick: " + Unwrap(exception));
            }
        }

        /// <summary>
        /// Returns false only when either setup is not a Unity object, null included. A clone that
        /// is already registered returns true without a second entry, so calling this again for the
        /// same clone is harmless.
        /// </summary>
        private bool RegisterRandomEnemySetup(object setupClone, object originalSetup, string label)
        {
            UnityEngine.Object cloneObject = setupClone as UnityEngine.Object;
            UnityEngine.Object originalObject = originalSetup as UnityEngine.Object;
            if (cloneObject == null || originalObject == null)
            {
                Logger.LogWarning("[RandomSpawn] " + label + " setup could not be linked to its original EnemySetup; manual F6 spawn remains available.");
                return false;
            }

            for (int i = 0; i < _randomEnemySetupRegistrations.Count; i++)
            {
                // The object cast makes this a plain reference comparison rather than Unity's
                // overloaded equality.
                if ((object)_randomEnemySetupRegistrations[i].Clone == cloneObject) return true;
            }

            var registration = new RandomEnemySetupPair();
            registration.Original = originalObject;
            registration.Clone = cloneObject;
            registration.Label = label;
            _randomEnemySetupRegistrations.Add(registration);
            // Passing null makes the clean-up look up EnemyDirector.instance. With no director
            // yet, nothing is removed now, and the PickEnemies prefix repeats the removal later.
            EnsureRandomEnemySetupsInDifficultyPools(null);
            Logger.LogInfo("[RandomSpawn] " + label + " registered for the host-side guaranteed random level spawn; its setup is kept out of the native rarity pools.");
            return true;
        }

        /// <summary>
        /// Walks the three difficulty pools and removes every entry that is a registered clone or
        /// the Witch setup. A pool is skipped when its field is missing, is not an IList, or is
        /// read-only or fixed-size. A plain array reports IsFixedSize, so array pools are left
        /// untouched.
        /// </summary>
        private void EnsureRandomEnemySetupsInDifficultyPools(object directorInstance)
        {
            if (directorInstance == null)
            {
                Type directorType = FindLoadedType("EnemyDirector");
                if (directorType == null) return;
                directorInstance = GetStaticMember(directorType, "instance");
            }
            if (directorInstance == null) return;

            // These field names are read by reflection on the director's runtime type.
            string[] poolNames = new[] { "enemiesDifficulty1", "enemiesDifficulty2", "enemiesDifficulty3" };

            // Remember which pools held the Witch setup before it is removed.
            if (_witchSetup != null && _witchOriginalDifficultyPools.Count == 0)
                CaptureWitchOriginalDifficultyPools(_witchSetup);

            // Counts removals across all three pools, only so that one log line can report them.
            int removed = 0;
            for (int p = 0; p < poolNames.Length; p++)
            {
                FieldInfo poolField = directorInstance.GetType().GetField(poolNames[p], InstanceFlags);
                IList pool = poolField != null ? poolField.GetValue(directorInstance) as IList : null;
                if (pool == null || pool.IsReadOnly || pool.IsFixedSize) continue;

                // Remove our setups from the native rarity rolls.
                for (int i = pool.Count - 1; i >= 0; i--)
                {
                    // The loop runs backwards so that RemoveAt does not shift the next unchecked
                    // element into the index just visited.
                    object candidate = pool[i];
                    bool isOurSetup = false;
                    for (int j = 0; j < _randomEnemySetupRegistrations.Count; j++)
                    {
                        RandomEnemySetupPair registration = _randomEnemySetupRegistrations[j];
                        // candidate is typed object, so this is a reference match against the
                        // clone.
                        if (registration != null && registration.Clone != null && candidate == registration.Clone)
                        {
                            isOurSetup = true;
                            break;
                        }
                    }
                    // The Witch setup is not in the registration list, so it is matched
                    // separately.
                    if (!isOurSetup && _witchSetup != null && candidate == _witchSetup) isOurSetup = true;

                    if (!isOurSetup) continue;

                    pool.RemoveAt(i);
                    removed++;
                }
            }

            // Logs only when something was removed, so repeated calls from every PickEnemies stay
            // quiet once the pools are clean. For example, the Witch in two pools plus one clone
            // gives removed = 3 and "entries".
            if (removed > 0)
            {
                Logger.LogInfo("[RandomSpawn] Removed " + removed + " duplicate mod-mob setup entr" + (removed == 1 ? "y" : "ies") + " from native difficulty pools. The guaranteed scheduler will spawn exactly one selected mod mob through REPOLib.");
            }
        }

        /// <summary>
        /// Builds the Witch visual template once, before any witch spawns. A failure (for example
        /// missing witch assets) is logged once; witches then keep the witch mod's own look.
        /// </summary>
        private void TryPreloadWitchVisualAssets()
        {
            // Only one attempt is ever made, because the attempted flag is set after the try block
            // whether the preload succeeded or failed.
            if (_witchVisualPreloaded || _witchVisualPreloadAttempted) return;
            // Assets are read from an "assets" folder next to the plug-in assembly. If the
            // directory cannot be resolved, the path falls back to a relative "assets".
            string assetDirectory = System.IO.Path.Combine(System.IO.Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location) ?? string.Empty, "assets");
            try
            {
                BakedMeshAnimationPlayer.PreloadWitch(System.IO.Path.Combine(assetDirectory, "witch_animations.bin"), System.IO.Path.Combine(assetDirectory, "witch_model.obj"), message => Logger.LogWarning(message));
            }
            catch (Exception exception)
            {
                Logger.LogWarning("Minecraft Witch visual could not be preloaded; spawned witches keep the witch mod's own look: " + Unwrap(exception));
            }
            _witchVisualPreloadAttempted = true;
            // Readiness is read back from the template rather than assumed, so a preload that only
            // warned without throwing still leaves the flag false.
            _witchVisualPreloaded = BakedMeshAnimationPlayer.IsWitchVisualTemplateReady;
        }

        /// <summary>
        /// The Witch is not cloned: the witch mod's own EnemySetup is used as it is. Returns quietly
        /// while the mod, REPOLib or a level's enemy list is missing, so Update and the PickEnemies
        /// prefix simply try again.
        /// </summary>
        private void TryFindWitchSetup()
        {
            try
            {
                // Every early return leaves _witchRegistered false, so a later call repeats the
                // whole search.
                Assembly repoLib = FindAssembly("REPOLib");
                if (repoLib == null) return;
                Type enemiesType = repoLib.GetType("REPOLib.Modules.Enemies", false);
                Type witchType = FindLoadedType("EnemyWitch");
                if (enemiesType == null || witchType == null) return;

                PropertyInfo allEnemiesProperty = enemiesType.GetProperty("AllEnemies", StaticFlags);
                IEnumerable allEnemies = allEnemiesProperty?.GetValue(null, null) as IEnumerable;
                if (allEnemies == null) return;

                object witchSetup = null;
                // Takes the first setup that has any spawn prefab with an EnemyWitch component
                // anywhere under it, inactive children included. Both loops stop at the first
                // match.
                foreach (object setup in allEnemies)
                {
                    if (setup == null) continue;
                    FieldInfo setupSpawnObjects = setup.GetType().GetField("spawnObjects", InstanceFlags);
                    IEnumerable prefabRefs = setupSpawnObjects?.GetValue(setup) as IEnumerable;
                    if (prefabRefs == null) continue;
                    foreach (object prefabRef in prefabRefs)
                    {
                        if (prefabRef == null) continue;
                        PropertyInfo prefabProperty = prefabRef.GetType().GetProperty("Prefab", InstanceFlags);
                        GameObject prefab = prefabProperty?.GetValue(prefabRef, null) as GameObject;
                        if (prefab != null && prefab.GetComponentInChildren(witchType, true) != null) { witchSetup = setup; break; }
                    }
                    if (witchSetup != null) break;
                }
                if (witchSetup == null) return;

                // A missing SpawnEnemy overload is thrown into the catch below. That logs an error
                // and keeps the Witch unregistered, so it is retried later.
                MethodInfo spawnEnemy = FindSpawnEnemyMethod(enemiesType, witchSetup.GetType());
                if (spawnEnemy == null) throw new MissingMethodException(enemiesType.FullName, "SpawnEnemy(EnemySetup, Vector3, Quaternion, bool)");
                // The pools are recorded before _witchSetup is set, so the pool clean-up cannot take
                // the Witch out before its original pools are known.
                CaptureWitchOriginalDifficultyPools(witchSetup);
                // The setup, the spawn method and the flag are set together. The readiness checks
                // in SpawnWitch and GetReadyGuaranteedMobChoices require all three.
                _witchSetup = witchSetup;
                _witchSpawnEnemyMethod = spawnEnemy;
                _witchRegistered = true;
                UnityEngine.Object setupObject = witchSetup as UnityEngine.Object;
                // The pool list can read "none yet" when no director exists at this point.
                // EnsureRandomEnemySetupsInDifficultyPools captures the pools later, while the
                // list is still empty.
                Logger.LogInfo("Minecraft Witch found: " + (setupObject != null ? setupObject.name : witchSetup.ToString()) + " from com.sample.witch; original difficulty pools: " + (_witchOriginalDifficultyPools.Count == 0 ? "none yet" : string.Join(", ", _witchOriginalDifficultyPools.ToArray())) + ". It is kept out of the native rarity pools and spawned through REPOLib.");
            }
            catch (Exception exception)
            {
                Logger.LogError("Could not prepare the Minecraft Witch: " + Unwrap(exception));
            }
        }

        /// <summary>
        /// Quiet while the witch mod is absent. The patch is installed once; Update retries it
        /// until then.
        /// </summary>
        private void TryInstallWitchPatches()
        {
            // Returns silently once the hook is installed or before Harmony exists. Without the
            // witch mod loaded there is no EnemyWitch type, so the call also returns and is
            // retried.
            if (_witchPatchesInstalled || _harmony == null) return;
            Type witchType = FindLoadedType("EnemyWitch");
            if (witchType == null) return;

            try
            {
                if (!_witchBehaviourStartPatchInstalled)
                {
                    MethodInfo start = AccessTools.Method(witchType, "Start");
                    MethodInfo postfix = AccessTools.Method(typeof(Plugin), nameof(WitchBehaviourStartPostfix));
                    if (start == null || postfix == null)
                    {
                        Logger.LogWarning("Could not find EnemyWitch.Start; spawned witches keep their own look. The hook will retry.");
                        // Returns before any flag is set, so the next call looks the method up
                        // again.
                        return;
                    }
                    // If Patch throws, the catch below leaves both flags false and the hook is
                    // retried.
                    _harmony.Patch(start, postfix: new HarmonyMethod(postfix));
                    _witchBehaviourStartPatchInstalled = true;
                    Logger.LogInfo("Installed Minecraft Witch visual hook on " + start.DeclaringType.FullName + ".Start. Each spawned witch gets the preloaded Witch model and its own mesh renderers are hidden.");
                }
                // The overall flag mirrors the single hook's flag, so install attempts stop only
                // after Start is patched.
                _witchPatchesInstalled = _witchBehaviourStartPatchInstalled;
            }
            catch (Exception exception)
            {
                Logger.LogWarning("Could not install the Minecraft Witch visual hook; it will retry: " + Unwrap(exception));
            }
        }

        /// <summary>
        /// Puts the preloaded Witch model under each witch as it starts, fitted to the witch's own
        /// body height and feet. Without a preloaded template the witch keeps its own look.
        /// </summary>
        private static void WitchBehaviourStartPostfix(object __instance)
        {
            // Harmony passes the EnemyWitch being started. Without a ready template the method
            // returns at once, and the witch's own renderers stay visible.
            Component witch = __instance as Component;
            if (witch == null || !BakedMeshAnimationPlayer.IsWitchVisualTemplateReady) return;
            GameObject visual = null;
            try
            {
                string assetDirectory = System.IO.Path.Combine(System.IO.Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location) ?? string.Empty, "assets");
                // Renderers are gathered from the whole root before the new visual is attached, so
                // the witch's own body sets the target bounds.
                Renderer[] original = witch.transform.root.GetComponentsInChildren<Renderer>(true);
                Bounds originalBounds;
                bool hasOriginalBounds = TryGetVisualBodyRendererBounds(original, out originalBounds);

                // Each witch gets its own instance loaded from the same two asset files used by
                // the preload.
                visual = BakedMeshAnimationPlayer.LoadWitch(System.IO.Path.Combine(assetDirectory, "witch_animations.bin"), System.IO.Path.Combine(assetDirectory, "witch_model.obj"), message => Debug.LogWarning("[CreeperRunner] " + message));
                // Parenting with worldPositionStays false, followed by the local resets, starts
                // the visual at the witch's pivot with unit scale before the fitting below.
                visual.transform.SetParent(witch.transform, false);
                visual.transform.localPosition = Vector3.zero;
                visual.transform.localRotation = Quaternion.identity;
                visual.transform.localScale = Vector3.one;

                // Match the witch's own height, then line up the centres and the feet, as for the
                // Creeper and the Huntsman.
                Renderer[] visualRenderers = visual.GetComponentsInChildren<Renderer>(true);
                Bounds visualBounds;
                if (hasOriginalBounds && TryGetVisualBodyRendererBounds(visualRenderers, out visualBounds) && visualBounds.size.y > 0.001f)
                {
                    // Scale is the witch height over the visual height, clamped to 0.05 to 20. For
                    // example, a 2.0 m witch with a 1.0 m visual gives 2, while a 0.05 m visual
                    // would give 40 and is clamped to 20.
                    visual.transform.localScale = Vector3.one * Mathf.Clamp(originalBounds.size.y / visualBounds.size.y, 0.05f, 20f);
                    // The bounds are measured again because scaling changed the visual's world
                    // bounds.
                    TryGetVisualBodyRendererBounds(visualRenderers, out visualBounds);
                    // X and z line up the centres and y lines up the bottoms. For example, a witch
                    // min.y of 0 and a visual min.y of 0.3 moves the visual down by 0.3.
                    visual.transform.position += new Vector3(
                        originalBounds.center.x - visualBounds.center.x,
                        originalBounds.min.y - visualBounds.min.y,
                        originalBounds.center.z - visualBounds.center.z);
                }

                // The walk advances only while the witch moves, and rests on frame 0 when it stops.
                BakedMeshAnimationPlayer player = visual.GetComponent<BakedMeshAnimationPlayer>();
                // If the visual has no BakedMeshAnimationPlayer, this throws into the catch, which
                // removes the visual before any original renderer is hidden.
                player.BindMovementTransform(witch.transform);
                player.SetStandaloneMovementDriven(true);

                // Only mesh and skinned-mesh renderers under the root are hidden. Other renderer
                // types keep drawing.
                for (int i = 0; i < original.Length; i++)
                {
                    Renderer renderer = original[i];
                    // Skips the new visual's own renderers, which also sit under the root.
                    if (renderer == null || renderer.transform.IsChildOf(visual.transform)) continue;
                    if (renderer is MeshRenderer || renderer is SkinnedMeshRenderer) renderer.enabled = false;
                }
                Debug.Log("[CreeperRunner] Minecraft Witch visual attached to " + witch.transform.root.name + " (scale " + visual.transform.localScale.x.ToString("F2") + "); the witch's own mesh renderers are hidden.");
            }
            catch (Exception exception)
            {
                // Hiding is the last step, so a failure before it leaves the witch's original look
                // intact once the half-built visual is destroyed.
                if (visual != null) UnityEngine.Object.Destroy(visual);
                Debug.LogWarning("[CreeperRunner] Could not attach the Minecraft Witch visual; the witch keeps its own look: " + Unwrap(exception));
            }
        }

        private void SpawnWitch()
        {
            // The cooldown is taken before the host and readiness checks, so a refused press also
            // starts the 0.75 s wait.
            if (Time.unscaledTime < _nextSpawnAllowed) return;
            // Shares the 0.75 s admin cooldown with the other spawn buttons.
            _nextSpawnAllowed = Time.unscaledTime + 0.75f;

            if (!IsHostOrSinglePlayer())
            {
                Logger.LogWarning("Only the host can spawn the Minecraft Witch.");
                return;
            }
            // All three parts must be in place, as TryFindWitchSetup sets them together.
            if (!_witchRegistered || _witchSetup == null || _witchSpawnEnemyMethod == null)
            {
                Logger.LogWarning("Minecraft Witch is not ready yet. The witch mod's setup has not been found.");
                return;
            }
            Component localPlayer = GetLocalPlayerAvatar();
            if (localPlayer == null)
            {
                Logger.LogWarning("Could not find PlayerAvatar. Start a run before spawning the Minecraft Witch.");
                return;
            }

            try
            {
                Transform playerTransform = localPlayer.transform;
                Vector3 forward = playerTransform.forward;
                forward.y = 0f;
                // When the player looks almost straight up or down, the flattened forward nearly
                // vanishes, so world forward is used instead.
                if (forward.sqrMagnitude < 0.001f) forward = Vector3.forward;
                forward.Normalize();
                // Three metres ahead and slightly raised. For example, a player at the origin
                // facing +x gives (3, 0.15, 0).
                Vector3 spawnPosition = playerTransform.position + forward * 3.0f + Vector3.up * 0.15f;
                // The witch faces the same way as the player, away from them.
                Quaternion spawnRotation = Quaternion.LookRotation(forward, Vector3.up);

                // A false result means no spawned Witch came back. It is reported in the log and
                // on screen instead of throwing.
                if (!SpawnRegisteredEnemy(_witchSetup, _witchSpawnEnemyMethod, "MINECRAFT WITCH", spawnPosition, spawnRotation, "admin menu", false))
                {
                    Logger.LogError("REPOLib SpawnEnemy returned no spawned Witch EnemyParent. Check that a level is active and this client is host.");
                    ShowMissionText("MINECRAFT WITCH SPAWN FAILED - CHECK LOG", Color.red);
                }
            }
            catch (Exception exception)
            {
                Logger.LogError("Minecraft Witch spawn failed: " + Unwrap(exception));
                ShowMissionText("MINECRAFT WITCH SPAWN FAILED", Color.red);
            }
        }

        private void CaptureWitchOriginalDifficultyPools(object witchSetup)
        {
            // Once any pool is recorded, later calls keep that record until
            // UnregisterRandomEnemySetups clears it. A Witch found in no pool leaves the list
            // empty, so the next call scans again.
            if (witchSetup == null || _witchOriginalDifficultyPools.Count > 0) return;
            Type directorType = FindLoadedType("EnemyDirector");
            object director = directorType != null ? GetStaticMember(directorType, "instance") : null;
            if (director == null) return;

            string[] names = new[] { "enemiesDifficulty1", "enemiesDifficulty2", "enemiesDifficulty3" };
            for (int n = 0; n < names.Length; n++)
            {
                FieldInfo field = director.GetType().GetField(names[n], InstanceFlags);
                IList pool = field != null ? field.GetValue(director) as IList : null;
                // Stores the field name, not the list, so a restore reads the director's current
                // list under that name.
                if (pool != null && ContainsReference(pool, witchSetup)) _witchOriginalDifficultyPools.Add(names[n]);
            }
        }

        private void RestoreWitchOriginalDifficultyPools(object directorInstance)
        {
            // Nothing is restored when the Witch was never seen in a native pool.
            if (_witchSetup == null || _witchOriginalDifficultyPools.Count == 0) return;
            if (directorInstance == null)
            {
                Type directorType = FindLoadedType("EnemyDirector");
                directorInstance = directorType != null ? GetStaticMember(directorType, "instance") : null;
            }
            if (directorInstance == null) return;

            for (int n = 0; n < _witchOriginalDifficultyPools.Count; n++)
            {
                FieldInfo field = directorInstance.GetType().GetField(_witchOriginalDifficultyPools[n], InstanceFlags);
                IList pool = field != null ? field.GetValue(directorInstance) as IList : null;
                // Pools that already hold the Witch are skipped, so repeated restores do not
                // duplicate it. Add appends, so the Witch's former position in the list is not
                // kept.
                if (pool == null || pool.IsReadOnly || pool.IsFixedSize || ContainsReference(pool, _witchSetup)) continue;
                try { pool.Add(_witchSetup); }
                catch (Exception exception) { Logger.LogWarning("[RandomSpawn] Could not restore the Witch setup to " + _witchOriginalDifficultyPools[n] + ": " + Unwrap(exception)); }
            }
        }

        /// <summary>
        /// Because both sides are typed object, the comparison is by reference, not Equals. A null
        /// list or null value gives false.
        /// </summary>
        private static bool ContainsReference(IList list, object value)
        {
            if (list == null || value == null) return false;
            for (int i = 0; i < list.Count; i++)
                if (list[i] == value) return true;
            return false;
        }

        /// <summary>
        /// Reports whether the setup reference sits in any of the three pools. With no director it
        /// gives false, and a missing pool field is handled by ContainsReference returning false.
        /// </summary>
        private bool IsSetupInNativeDifficultyPool(object setup)
        {
            if (setup == null) return false;
            Type directorType = FindLoadedType("EnemyDirector");
            object director = directorType != null ? GetStaticMember(directorType, "instance") : null;
            if (director == null) return false;
            string[] poolNames = new[] { "enemiesDifficulty1", "enemiesDifficulty2", "enemiesDifficulty3" };
            for (int p = 0; p < poolNames.Length; p++)
            {
                FieldInfo field = director.GetType().GetField(poolNames[p], InstanceFlags);
                IList pool = field != null ? field.GetValue(director) as IList : null;
                if (ContainsReference(pool, setup)) return true;
            }
            return false;
        }

        /// <summary>
        /// Collects every clone of this session, both registered pairs and the three clone setup
        /// fields, without duplicates. It removes them from the pools, destroys them, then puts the
        /// Witch back in its recorded pools. The Witch setup belongs to the witch mod, so it is
        /// never collected or destroyed.
        /// </summary>
        private void UnregisterRandomEnemySetups()
        {
            Type directorType = FindLoadedType("EnemyDirector");
            object director = directorType != null ? GetStaticMember(directorType, "instance") : null;
            string[] poolNames = new[] { "enemiesDifficulty1", "enemiesDifficulty2", "enemiesDifficulty3" };

            // Collect every clone EnemySetup of this session, take them out of the
            // difficulty pools and destroy them.
            List<UnityEngine.Object> sessionCloneAssets = new List<UnityEngine.Object>();
            for (int i = 0; i < _randomEnemySetupRegistrations.Count; i++)
            {
                RandomEnemySetupPair registration = _randomEnemySetupRegistrations[i];
                if (registration != null && registration.Clone != null && !sessionCloneAssets.Contains(registration.Clone))
                    sessionCloneAssets.Add(registration.Clone);
            }
            UnityEngine.Object creeperAssetRef = _cloneSetup as UnityEngine.Object;
            UnityEngine.Object huntsmanAssetRef = _huntsmanSetup as UnityEngine.Object;
            UnityEngine.Object ooglyAssetRef = _ooglyCloneSetup as UnityEngine.Object;
            if (creeperAssetRef != null && !sessionCloneAssets.Contains(creeperAssetRef))
                sessionCloneAssets.Add(creeperAssetRef);
            if (huntsmanAssetRef != null && !sessionCloneAssets.Contains(huntsmanAssetRef))
                sessionCloneAssets.Add(huntsmanAssetRef);
            if (ooglyAssetRef != null && !sessionCloneAssets.Contains(ooglyAssetRef))
                sessionCloneAssets.Add(ooglyAssetRef);

            // Without a director the pools are left alone, but the clone assets are still
            // destroyed below.
            if (director != null)
            {
                // Remove (not null) our entries so no dead setups stay in the pools.
                for (int p = 0; p < poolNames.Length; p++)
                {
                    FieldInfo poolField = director.GetType().GetField(poolNames[p], InstanceFlags);
                    IList pool = poolField != null ? poolField.GetValue(director) as IList : null;
                    if (pool == null || pool.IsReadOnly || pool.IsFixedSize) continue;
                    for (int i = pool.Count - 1; i >= 0; i--)
                    {
                        object entry = pool[i];
                        for (int j = 0; j < sessionCloneAssets.Count; j++)
                        {
                            // The cast makes this a reference match, and the break stops scanning
                            // once the entry is gone.
                            if (entry == (object)sessionCloneAssets[j]) { pool.RemoveAt(i); break; }
                        }
                    }
                }
            }

            for (int i = 0; i < sessionCloneAssets.Count; i++)
            {
                if (sessionCloneAssets[i] != null) UnityEngine.Object.Destroy(sessionCloneAssets[i]);
            }
            // The restore runs before the recorded pool names are cleared, because it reads that
            // list.
            RestoreWitchOriginalDifficultyPools(director);
            _witchOriginalDifficultyPools.Clear();
            _randomEnemySetupRegistrations.Clear();
            _cloneSetup = null;
            _huntsmanSetup = null;
            _ooglyCloneSetup = null;
        }
        private void TryInstallEnemyDirectorPickPatch()
        {
            // Runs on every call, even after the director hook is in place, since the BuildNavMesh
            // hook keeps its own flag.
            TryInstallLevelGeneratorBuildPatch();

            if (_enemyDirectorPickPatchInstalled || _harmony == null) return;

            Type directorType = FindLoadedType("EnemyDirector");
            if (directorType == null) return;

            // The prefix is found by name as a non-public static method of this class.
            MethodInfo prefix = typeof(Plugin).GetMethod("EnemyDirectorPickEnemiesPrefix", BindingFlags.NonPublic | BindingFlags.Static);
            if (prefix == null) return;

            MethodInfo[] methods = directorType.GetMethods(InstanceFlags);
            int patched = 0;
            for (int i = 0; i < methods.Length; i++)
            {
                MethodInfo method = methods[i];
                // Every concrete, non-generic instance overload named PickEnemies is patched, and
                // each patch failure is logged on its own.
                if (method == null || method.IsStatic || method.IsAbstract || method.ContainsGenericParameters) continue;
                if (!string.Equals(method.Name, "PickEnemies", StringComparison.Ordinal)) continue;

                try
                {
                    _harmony.Patch(method, prefix: new HarmonyMethod(prefix));
                    patched++;
                }
                catch (Exception exception)
                {
                    Logger.LogWarning("Could not patch EnemyDirector.PickEnemies overload " + method + ": " + Unwrap(exception));
                }
            }

            // The flag is set only when at least one overload was patched. Otherwise the whole
            // lookup runs again on a later call.
            if (patched > 0)
            {
                _enemyDirectorPickPatchInstalled = true;
                Logger.LogInfo("[RandomSpawn] Installed pre-selection hook on " + patched + " EnemyDirector.PickEnemies method(s).");
            }
        }

        private void TryInstallLevelGeneratorBuildPatch()
        {
            if (_levelGeneratorBuildPatchInstalled || _harmony == null) return;

            Type levelGeneratorType = FindLoadedType("LevelGenerator");
            if (levelGeneratorType == null) return;

            // Any non-abstract, non-generic BuildNavMesh returned by the instance lookup is
            // patched with the same postfix.
            MethodInfo postfix = AccessTools.Method(typeof(Plugin), nameof(LevelGeneratorBuildNavMeshPostfix));
            MethodInfo[] methods = levelGeneratorType.GetMethods(InstanceFlags);
            int patched = 0;
            for (int i = 0; i < methods.Length; i++)
            {
                MethodInfo method = methods[i];
                if (method == null || method.IsAbstract || method.ContainsGenericParameters || !string.Equals(method.Name, "BuildNavMesh", StringComparison.Ordinal)) continue;
                try
                {
                    _harmony.Patch(method, postfix: new HarmonyMethod(postfix));
                    patched++;
                }
                catch (Exception exception)
                {
                    Logger.LogWarning("[RandomSpawn] Could not hook LevelGenerator.BuildNavMesh: " + Unwrap(exception));
                }
            }
            // As with PickEnemies, a call that patches nothing leaves the flag false so it can be
            // retried.
            if (patched > 0)
            {
                _levelGeneratorBuildPatchInstalled = true;
                Logger.LogInfo("[RandomSpawn] LevelGenerator.BuildNavMesh hook installed. Each generated map resets the one-mob guarantee timer.");
            }
        }

        private static void LevelGeneratorBuildNavMeshPostfix(object __instance)
        {
            // Forwards to the plug-in instance. Nothing happens when no instance is set.
            Plugin plugin = _randomSpawnPlugin;
            if (plugin != null) plugin.NotifyGuaranteedSpawnNewMap(__instance);
        }

        private void NotifyGuaranteedSpawnNewMap(object levelGenerator)
        {
            // Builds within 8 s of the last counted one are ignored. For example, builds at t=100,
            // t=105 and t=109 count at 100 and 109.
            if (Time.unscaledTime - _lastMapBuildNotification < 8f) return;
            _lastMapBuildNotification = Time.unscaledTime;
            // Bumping the sequence changes the context key, so the same scene and director still
            // count as a new level.
            _mapGenerationSequence++;
            // Both keys are cleared, so the next tick sees its key as new and schedules the spawn
            // 10 s from that tick.
            _autoSpawnContextKey = null;
            _autoSpawnCompletedContextKey = null;
            _autoSpawnDueTime = Time.unscaledTime + 10f;
            _autoSpawnRetryTime = _autoSpawnDueTime;
            // Keep the 0.5 s cadence, but do no real work before the 10 s delay.
            _nextGuaranteedSpawnTick = Time.unscaledTime;
            _autoSpawnContextStartedAt = Time.unscaledTime;
            _autoSpawnFailures = 0;
            _autoSpawnWaitingLogged = false;
            _autoSpawnSuccessLogged = false;
            UnityEngine.Object generatorObject = levelGenerator as UnityEngine.Object;
            Logger.LogInfo("[RandomSpawn] New LevelGenerator map build detected (" + (generatorObject != null ? generatorObject.GetInstanceID().ToString() : "instance unavailable") + "). Guaranteed random spawn will start after map generation settles.");
        }

        /// <summary>
        /// Only the host or a single player schedules spawns, and real work is throttled to once
        /// every 0.5 s.
        /// </summary>
        private void TickGuaranteedRandomSpawn()
        {
            if (!IsHostOrSinglePlayer()) return;
            if (Time.unscaledTime < _nextGuaranteedSpawnTick) return;
            _nextGuaranteedSpawnTick = Time.unscaledTime + 0.5f;

            Component playerAvatar = GetLocalPlayerAvatar();
            Type directorType = FindLoadedType("EnemyDirector");
            object director = directorType != null ? GetStaticMember(directorType, "instance") : null;
            // While a context is active but the player or director is missing, an absence timer
            // runs. After more than 12 s of continuous absence, the keys are cleared. For example,
            // absence starting at t=50 clears at the first tick after t=62.
            if (playerAvatar == null || director == null)
            {
                if (_autoSpawnContextKey != null)
                {
                    if (_autoSpawnNoPlayerSince < 0f) { _autoSpawnNoPlayerSince = Time.unscaledTime; return; }
                    if (Time.unscaledTime - _autoSpawnNoPlayerSince > 12f) { _autoSpawnContextKey = null; _autoSpawnCompletedContextKey = null; _autoSpawnNoPlayerSince = -1f; }
                }
                return;
            }

            // The absence timer restarts whenever both the player and the director are present
            // again.
            _autoSpawnNoPlayerSince = -1f;

            string contextKey = GetGuaranteedSpawnContextKey(director);
            if (string.IsNullOrEmpty(contextKey)) return;
            // A new key restarts the schedule: the spawn becomes due 10 s later, with failure
            // counts and log flags reset.
            if (!string.Equals(contextKey, _autoSpawnContextKey, StringComparison.Ordinal))
            {
                _autoSpawnContextKey = contextKey;
                _autoSpawnDueTime = Time.unscaledTime + 10f;
                _autoSpawnRetryTime = _autoSpawnDueTime;
                _autoSpawnContextStartedAt = Time.unscaledTime;
                _autoSpawnFailures = 0;
                _autoSpawnWaitingLogged = false;
                _autoSpawnSuccessLogged = false;
                Logger.LogInfo("[RandomSpawn] Level detected. One random mod mob is scheduled in 10 seconds. Spawn placement now uses the game's baked NavMesh and accepts only complete-path, clear-space positions 18m+ from players (12m compact-map fallback). If no valid point exists, the attempt is delayed rather than using an arbitrary floor collider.");
            }

            // Once a spawn succeeds for this context, nothing more happens until the key changes.
            if (string.Equals(_autoSpawnCompletedContextKey, contextKey, StringComparison.Ordinal)) return;
            // Both the first due time and any retry time must have passed.
            if (Time.unscaledTime < _autoSpawnDueTime || Time.unscaledTime < _autoSpawnRetryTime) return;

            List<GuaranteedMobKind> choices = GetReadyGuaranteedMobChoices();
            // With no ready mob, the method checks again in 2 s. The warning is logged only once
            // per context.
            if (choices.Count == 0)
            {
                if (!_autoSpawnWaitingLogged) { Logger.LogWarning("[RandomSpawn] Waiting for a mod mob to finish registering; the one guaranteed spawn remains pending."); _autoSpawnWaitingLogged = true; }
                _autoSpawnRetryTime = Time.unscaledTime + 2f;
                return;
            }

            // Mobs are drawn at random without replacement, and each draw gets its own placement
            // search, which starts at a fresh random angle.
            while (choices.Count > 0)
            {
                int index = UnityEngine.Random.Range(0, choices.Count);
                GuaranteedMobKind selected = choices[index];
                choices.RemoveAt(index);

                Vector3 safePosition;
                string locationSummary;
                // The player list is rebuilt for each candidate, so players who moved or joined
                // are included.
                List<Transform> activePlayers = GetActiveAutoSpawnPlayers(playerAvatar);
                if (!TryFindSafeRemoteGroundPosition(activePlayers, out safePosition, out locationSummary))
                {
                    Logger.LogWarning("[RandomSpawn] Could not find a clear floor point away from all players: " + locationSummary);
                    continue;
                }

                Vector3 spawnPosition = safePosition;
                string positionNote = string.Empty;
                // Oogly needs a ceiling above the ground point, and its spawn position is replaced
                // by the lifted point found there.
                if (selected == GuaranteedMobKind.Oogly && !TryResolveOoglyAutoSpawnPosition(safePosition, out spawnPosition, out positionNote))
                {
                    Logger.LogInfo("[RandomSpawn] Oogly was selected but this candidate has no clear ceiling anchor; trying another random mob. " + positionNote);
                    continue;
                }

                // The mob is turned to face the local player on the horizontal plane. A near-zero
                // direction falls back to +z.
                Vector3 lookDirection = playerAvatar.transform.position - spawnPosition;
                lookDirection.y = 0f;
                if (lookDirection.sqrMagnitude < 0.01f) lookDirection = Vector3.forward;
                Quaternion rotation = Quaternion.LookRotation(lookDirection.normalized, Vector3.up);

                if (TrySpawnGuaranteedMob(selected, spawnPosition, rotation))
                {
                    // The context counts as done only on a reported spawn, which blocks further
                    // spawns until a new map or level.
                    _autoSpawnCompletedContextKey = contextKey;
                    _autoSpawnSuccessLogged = true;
                    string label = GetGuaranteedMobLabel(selected);
                    Logger.LogInfo("[RandomSpawn] GUARANTEED SPAWN SUCCESS: " + label + " at " + spawnPosition.ToString("F2") + ". " + locationSummary + (string.IsNullOrEmpty(positionNote) ? string.Empty : " " + positionNote));
                    return;
                }
            }

            // Reached when every candidate failed a placement check or a spawn. The next attempt
            // waits 5 s.
            _autoSpawnFailures++;
            _autoSpawnRetryTime = Time.unscaledTime + 5f;
            Logger.LogWarning("[RandomSpawn] No candidate could be spawned on this attempt (" + _autoSpawnFailures + "). Will retry in 5 seconds; no spawn is counted until REPOLib returns a spawned enemy.");
        }

        /// <summary>
        /// The key joins scene handle, scene name, generator id, director id, generation sequence
        /// and run marker. For example: "5|SceneA|-1200|-1300|gen=1|" with an empty marker. A
        /// change in any part schedules a new spawn.
        /// </summary>
        private string GetGuaranteedSpawnContextKey(object director)
        {
            try
            {
                UnityEngine.SceneManagement.Scene scene = UnityEngine.SceneManagement.SceneManager.GetActiveScene();
                Type generatorType = FindLoadedType("LevelGenerator");
                object generator = generatorType != null ? GetStaticMember(generatorType, "instance") : null;
                // When LevelGenerator has no static instance, any loaded object of that type is
                // searched for instead.
                if (generator == null && generatorType != null) generator = FindObjectOfType(generatorType);
                UnityEngine.Object generatorObject = generator as UnityEngine.Object;
                UnityEngine.Object directorObject = director as UnityEngine.Object;
                int generatorId = generatorObject != null ? generatorObject.GetInstanceID() : 0;
                // A director that is not a Unity object is identified by its hash code.
                int directorId = directorObject != null ? directorObject.GetInstanceID() : director.GetHashCode();
                // Returns null, meaning "not a level yet", when the scene is invalid, or when
                // there is no generator and the director is not a Unity object.
                if (!scene.IsValid() || (generatorId == 0 && directorObject == null)) return null;
                string runMarker = GetRunLevelMarker();
                return scene.handle + "|" + scene.name + "|" + generatorId + "|" + directorId + "|gen=" + _mapGenerationSequence + "|" + runMarker;
            }
            catch (Exception exception) { Logger.LogWarning("[RandomSpawn] Could not identify the loaded level yet: " + Unwrap(exception)); return null; }
        }

        /// <summary>
        /// Tries RunManager and then GameManager, and for each tries the six member names in order.
        /// The first string, int, long or byte value found wins, for example "RunManager:level=3".
        /// When nothing matches, the marker is empty.
        /// </summary>
        private string GetRunLevelMarker()
        {
            string[] targetTypes = new[] { "RunManager", "GameManager" };
            string[] fields = new[] { "level", "currentLevel", "levelNumber", "levelCount", "runLevel", "mapName" };
            for (int t = 0; t < targetTypes.Length; t++)
            {
                Type targetType = FindLoadedType(targetTypes[t]);
                if (targetType == null) continue;
                object instance = GetStaticMember(targetType, "instance");
                if (instance == null) continue;
                for (int f = 0; f < fields.Length; f++)
                {
                    object value = ReadMemberValue(instance, fields[f]);
                    if (value is string || value is int || value is long || value is byte) return targetTypes[t] + ":" + fields[f] + "=" + value;
                }
            }
            return string.Empty;
        }

        /// <summary>
        /// Fields are checked before properties, and indexed properties are ignored. Exceptions
        /// from a property getter turn into null, but field reads are not wrapped. A null instance
        /// gives null.
        /// </summary>
        private static object ReadMemberValue(object instance, string memberName)
        {
            if (instance == null) return null;
            Type type = instance.GetType();
            FieldInfo field = type.GetField(memberName, InstanceFlags);
            if (field != null) return field.GetValue(instance);
            PropertyInfo property = type.GetProperty(memberName, InstanceFlags);
            if (property != null && property.GetIndexParameters().Length == 0)
            {
                try { return property.GetValue(instance, null); } catch { return null; }
            }
            return null;
        }

        /// <summary>
        /// A kind is offered only when its flag, its setup and its spawn method are all set. The
        /// list order is fixed, but the caller picks from it at random.
        /// </summary>
        private List<GuaranteedMobKind> GetReadyGuaranteedMobChoices()
        {
            List<GuaranteedMobKind> choices = new List<GuaranteedMobKind>();
            if (_registered && _cloneSetup != null && _spawnEnemyMethod != null) choices.Add(GuaranteedMobKind.Creeper);
            if (_huntsmanRegistered && _huntsmanSetup != null && _huntsmanSpawnEnemyMethod != null) choices.Add(GuaranteedMobKind.Huntsman);
            if (_ooglyRegistered && _ooglyCloneSetup != null && _ooglySpawnEnemyMethod != null) choices.Add(GuaranteedMobKind.Oogly);
            if (_witchRegistered && _witchSetup != null && _witchSpawnEnemyMethod != null) choices.Add(GuaranteedMobKind.Witch);
            return choices;
        }

        private static string GetGuaranteedMobLabel(GuaranteedMobKind kind)
        {
            switch (kind)
            {
                case GuaranteedMobKind.Creeper: return "CREEPER RUNNER";
                case GuaranteedMobKind.Huntsman: return "SKELETON / HUNTSMAN";
                case GuaranteedMobKind.Oogly: return "ENDER DRAGON";
                // The default branch covers the Witch and any other value.
                default: return "MINECRAFT WITCH";
            }
        }

        private bool TrySpawnGuaranteedMob(GuaranteedMobKind kind, Vector3 position, Quaternion rotation)
        {
            try
            {
                switch (kind)
                {
                    // Creeper and Huntsman go through shared spawn helpers. Oogly and Witch call
                    // SpawnEnemy directly with (setup, position, rotation, false) and count as
                    // spawned when the returned collection is not empty.
                    case GuaranteedMobKind.Creeper: return SpawnRegisteredClone(position, rotation, "guaranteed random level spawn");
                    case GuaranteedMobKind.Huntsman: return SpawnRegisteredEnemy(_huntsmanSetup, _huntsmanSpawnEnemyMethod, "HUNTSMAN CLONE", position, rotation, "guaranteed random level spawn", false);
                    case GuaranteedMobKind.Oogly: return GetCollectionCount(_ooglySpawnEnemyMethod.Invoke(null, new object[] { _ooglyCloneSetup, position, rotation, false })) > 0;
                    case GuaranteedMobKind.Witch: return GetCollectionCount(_witchSpawnEnemyMethod.Invoke(null, new object[] { _witchSetup, position, rotation, false })) > 0;
                    default: return false;
                }
            }
            catch (Exception exception) { Logger.LogWarning("[RandomSpawn] " + GetGuaranteedMobLabel(kind) + " spawn attempt failed: " + Unwrap(exception)); }
            return false;
        }

        /// <summary>
        /// Gathers every active PlayerAvatar without duplicates. The fallback player is added when
        /// the search missed it, so the list is never empty while that player exists.
        /// </summary>
        private List<Transform> GetActiveAutoSpawnPlayers(Component fallbackPlayer)
        {
            List<Transform> players = new List<Transform>();
            Type playerAvatarType = FindLoadedType("PlayerAvatar");
            if (playerAvatarType != null)
            {
                UnityEngine.Object[] avatars = FindObjectsOfType(playerAvatarType);
                for (int i = 0; i < avatars.Length; i++)
                {
                    Component avatar = avatars[i] as Component;
                    if (avatar == null || !avatar.gameObject.activeInHierarchy) continue;
                    if (!players.Contains(avatar.transform)) players.Add(avatar.transform);
                }
            }
            if (fallbackPlayer != null && !players.Contains(fallbackPlayer.transform)) players.Add(fallbackPlayer.transform);
            return players;
        }

        /// <summary>
        /// Rings of probes around each player are snapped onto the baked NavMesh. A point counts
        /// only when it is 18 m from every player (12 m when the map has no such point), has a
        /// complete path from each player standing on the NavMesh and clear space for a mob.
        /// </summary>
        private bool TryFindSafeRemoteGroundPosition(List<Transform> players, out Vector3 position, out string summary)
        {
            // The position stays zero whenever the method returns false.
            position = Vector3.zero;
            // The NavMesh API is looked up by name once, with exact parameter types, because
            // SamplePosition and CalculatePath also have query-filter overloads.
            if (!_spawnNavMeshApiResolved)
            {
                // Types are resolved by their full names, so the spawn search does not depend on a
                // compile-time reference to Unity's AI module.
                _spawnNavMeshType = FindLoadedType("UnityEngine.AI.NavMesh");
                _spawnNavMeshHitType = FindLoadedType("UnityEngine.AI.NavMeshHit");
                _spawnNavMeshPathType = FindLoadedType("UnityEngine.AI.NavMeshPath");
                if (_spawnNavMeshType != null && _spawnNavMeshHitType != null && _spawnNavMeshPathType != null)
                {
                    // Matches SamplePosition(Vector3, out NavMeshHit, float, int) exactly, with
                    // the hit parameter passed by reference.
                    _spawnNavMeshSamplePosition = _spawnNavMeshType.GetMethod("SamplePosition", StaticFlags, null, new[] { typeof(Vector3), _spawnNavMeshHitType.MakeByRefType(), typeof(float), typeof(int) }, null);
                    _spawnNavMeshCalculatePath = _spawnNavMeshType.GetMethod("CalculatePath", StaticFlags, null, new[] { typeof(Vector3), typeof(Vector3), typeof(int), _spawnNavMeshPathType }, null);
                    _spawnNavMeshPathStatus = _spawnNavMeshPathType.GetProperty("status", InstanceFlags);
                }
                // The flag turns true only when all three members were found. Otherwise the lookup
                // is repeated on the next call.
                _spawnNavMeshApiResolved = _spawnNavMeshSamplePosition != null && _spawnNavMeshCalculatePath != null && _spawnNavMeshPathStatus != null;
            }
            if (!_spawnNavMeshApiResolved) { summary = "the game's NavMesh API (UnityEngine.AI.NavMesh) is not available"; return false; }
            if (players == null || players.Count == 0) { summary = "no active player to measure from"; return false; }

            // Players standing on the NavMesh are the path sources. The others still count for
            // the distance rule.
            List<Vector3> sources = new List<Vector3>();
            for (int i = 0; i < players.Count; i++)
            {
                Vector3 playerOnMesh;
                // A player more than 2 m from the NavMesh cannot be a path source.
                if (players[i] != null && TrySampleSpawnNavMesh(players[i].position, 2f, out playerOnMesh)) sources.Add(playerOnMesh);
            }
            if (sources.Count == 0) { summary = "no player stands on the baked NavMesh, so no complete path can be checked"; return false; }

            // The 12 m pass runs only after every ring around every player failed at 18 m.
            float[] minimumDistances = { 18f, 12f };
            // One random start angle is shared by all rings, players and passes in this call.
            float startAngle = UnityEngine.Random.Range(0f, 360f);
            int sampled = 0, tooClose = 0, noPath = 0, blocked = 0;
            for (int m = 0; m < minimumDistances.Length; m++)
            {
                float minimum = minimumDistances[m];
                for (int p = 0; p < players.Count; p++)
                {
                    if (players[p] == null) continue;
                    // Four rings from 2 m beyond the minimum, 16 probes each, starting at a random
                    // angle. A probe off the map snaps to the NavMesh within 4 m or is dropped.
                    for (int ring = 0; ring < 4; ring++)
                    {
                        for (int step = 0; step < 16; step++)
                        {
                            float angle = (startAngle + step * 22.5f) * Mathf.Deg2Rad;
                            // Radius is minimum + 2 + ring × 6: 20, 26, 32 and 38 m at 18 m, or
                            // 14, 20, 26 and 32 m at 12 m. Sixteen 22.5° steps make a full circle,
                            // so each pass tries up to 64 probes per player.
                            Vector3 probe = players[p].position + new Vector3(Mathf.Cos(angle), 0f, Mathf.Sin(angle)) * (minimum + 2f + ring * 6f);
                            Vector3 candidate;
                            // Snapping can move a point up to 4 m toward a player, which is why
                            // the distance is checked again afterwards.
                            if (!TrySampleSpawnNavMesh(probe, 4f, out candidate)) continue;
                            sampled++;

                            float nearest = float.MaxValue;
                            for (int i = 0; i < players.Count; i++)
                                if (players[i] != null) nearest = Mathf.Min(nearest, Vector3.Distance(players[i].position, candidate));
                            // Distance counts every player, including those not standing on the
                            // NavMesh.
                            if (nearest < minimum) { tooClose++; continue; }

                            bool complete = true;
                            // Every on-mesh player needs a complete path to the point, and
                            // checking stops at the first failure.
                            for (int s = 0; s < sources.Count && complete; s++) complete = IsCompleteSpawnNavMeshPath(sources[s], candidate);
                            if (!complete) { noPath++; continue; }

                            // Room for a mob's body: nothing solid within 0.6 m of a point 1 m
                            // above the floor. Players are far away, so the first one is skipped.
                            if (!IsOoglySpawnCenterClear(candidate + Vector3.up * 1f, players[0], 0.6f)) { blocked++; continue; }

                            position = candidate;
                            summary = "NavMesh point " + nearest.ToString("F1") + "m from the nearest of " + players.Count + " player(s) (minimum " + minimum.ToString("F0") + "m" +
                                (m > 0 ? "; compact-map fallback, no valid point 18m away" : string.Empty) + "); complete path from " + sources.Count + " player(s); clear space.";
                            return true;
                        }
                    }
                }
            }

            // The counters add up over both passes, so the summary covers the whole search.
            summary = "no NavMesh point 12m+ from every player with a complete path and clear space (sampled=" + sampled + ", tooClose=" + tooClose + ", noCompletePath=" + noPath + ", blocked=" + blocked + ").";
            return false;
        }

        /// <summary>
        /// The ground-anchored form of ResolveOoglySpawnPosition: the ceiling is looked for above
        /// the NavMesh point, with the same height rule and clear-centre check. There is no
        /// fallback height; without a usable ceiling the caller moves on to another mob.
        /// </summary>
        private bool TryResolveOoglyAutoSpawnPosition(Vector3 groundPosition, out Vector3 spawnPosition, out string note)
        {
            spawnPosition = groundPosition;
            // Casts up to 22 m upward against all layers, ignoring triggers. The ray starts 0.2 m
            // above the ground so the floor itself is not hit.
            RaycastHit[] hits = Physics.RaycastAll(groundPosition + Vector3.up * 0.2f, Vector3.up, 22f, ~0, QueryTriggerInteraction.Ignore);
            if (hits == null || hits.Length == 0)
            {
                note = "ceilingAnchor=not-found-within-22m above " + groundPosition.ToString("F2");
                return false;
            }

            // RaycastAll returns hits in no fixed order, so they are sorted nearest first, and the
            // lowest usable ceiling wins.
            Array.Sort(hits, delegate(RaycastHit a, RaycastHit b) { return a.distance.CompareTo(b.distance); });
            for (int i = 0; i < hits.Length; i++)
            {
                RaycastHit hit = hits[i];
                Collider ceiling = hit.collider;
                if (ceiling == null || !ceiling.enabled || ceiling.isTrigger) continue;
                Rigidbody rigidbody = ceiling.attachedRigidbody;
                // Colliders on non-kinematic rigidbodies are skipped as ceilings.
                if (rigidbody != null && !rigidbody.isKinematic) continue;

                float ceilingAbove = hit.point.y - groundPosition.y;
                // A ceiling lower than 2.75 m above the ground is skipped, and the next higher hit
                // is tried.
                if (ceilingAbove < 2.75f) continue;

                // The target height is 48% of the ceiling height, clamped to 1.25 to 2.40 m. For
                // example, a 4 m ceiling gives 1.92 m and a 10 m ceiling gives 2.40 m.
                float desiredHeight = Mathf.Clamp(ceilingAbove * 0.48f, 1.25f, 2.40f);
                float[] nudges = { 0f, -0.30f, 0.30f, -0.60f, 0.60f };
                for (int attempt = 0; attempt < nudges.Length; attempt++)
                {
                    // Each try stays between 1.10 m and 1.15 m below the ceiling. For a 2.75 m
                    // ceiling the tries are 1.32, 1.10, 1.60, 1.10 and 1.60 m.
                    float candidateOffset = Mathf.Clamp(desiredHeight + nudges[attempt], 1.10f, ceilingAbove - 1.15f);
                    Vector3 candidate = groundPosition + Vector3.up * candidateOffset;
                    // No player stands near this point, so only the plug-in's own transform is
                    // passed as the one to skip.
                    if (!IsOoglySpawnCenterClear(candidate, transform, 0.48f)) continue;

                    spawnPosition = candidate;
                    note = "ceilingAnchor='" + ceiling.name + "'@" + hit.point.ToString("F2") + "; ceilingAboveGround=" + ceilingAbove.ToString("F2") +
                        "m; spawnHeight=" + candidateOffset.ToString("F2") + "m; clearanceToCeiling=" + (ceilingAbove - candidateOffset).ToString("F2") + "m; clearCenter=true";
                    return true;
                }
            }

            // Reached when ceilings were found but no height under any of them had a clear centre.
            note = "ceilingAnchor=found-but-no-clear-centre above " + groundPosition.ToString("F2");
            return false;
        }

        private static bool TrySampleSpawnNavMesh(Vector3 point, float maxDistance, out Vector3 onMesh)
        {
            onMesh = point;
            // The null slot receives the NavMeshHit, and reflection writes the out value back into
            // args[1]. The area mask -1 covers all areas.
            object[] args = new object[] { point, null, maxDistance, -1 };
            object found = _spawnNavMeshSamplePosition.Invoke(null, args);
            // The hit position is read only when SamplePosition returned true.
            object hitPosition = found is bool && (bool)found ? ReadMemberValue(args[1], "position") : null;
            if (!(hitPosition is Vector3)) return false;
            onMesh = (Vector3)hitPosition;
            return true;
        }

        /// <summary>
        /// The status is compared by name, so the enum type itself is never needed.
        /// </summary>
        private static bool IsCompleteSpawnNavMeshPath(Vector3 from, Vector3 to)
        {
            // Uses the members cached by TryFindSafeRemoteGroundPosition, so it must run only
            // after that lookup succeeded. A fresh path object is made for each query.
            object path = Activator.CreateInstance(_spawnNavMeshPathType);
            // The bool that CalculatePath returns is ignored. Only the status decides, so partial
            // and invalid paths both give false.
            _spawnNavMeshCalculatePath.Invoke(null, new object[] { from, to, -1, path });
            object status = _spawnNavMeshPathStatus.GetValue(path, null);
            return status != null && string.Equals(status.ToString(), "PathComplete", StringComparison.Ordinal);
        }

        /// <summary>
        /// Listed in the same order in which GetReadyGuaranteedMobChoices offers the kinds.
        /// </summary>
        private enum GuaranteedMobKind { Creeper, Huntsman, Oogly, Witch }

        /// <summary>
        /// A mod setup kept out of the native pools, with the vanilla setup it was copied from.
        /// </summary>
        private sealed class RandomEnemySetupPair
        {
            public UnityEngine.Object Original;
            /// <summary>
            /// The clone reference is what duplicate checks, pool removal and session clean-up
            /// compare against.
            /// </summary>
            public UnityEngine.Object Clone;
            public string Label;
        }
    }
}
