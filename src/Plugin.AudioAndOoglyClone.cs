/*
 * Builds, spawns and tears down a cloned Oogly enemy registered with REPOLib entirely through
 * reflection, and installs Harmony prefixes on AudioSource playback that decide for each call
 * whether it proceeds. TryBuildOoglyClone finds the EnemySetup whose spawn prefab holds an
 * EnemyOogly component, copies that prefab under a hidden persistent holder, and attaches capture,
 * visual and audio components to the copy. It then registers the copy as a network prefab and
 * clones the setup to point at it. On success it stores the results in the _oogly* fields, and
 * SpawnOoglyClone checks those fields before it spawns near the player. OnDestroy and
 * CleanupFailedBuild release the holders and reset registration state.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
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
        /// Scans only assemblies already loaded into the current AppDomain, comparing simple names
        /// case-insensitively, and returns the first match or null. An assembly that loads later is
        /// not found until a later call.
        /// </summary>
        private static Assembly FindAssembly(string simpleName)
        {
            var assemblies = AppDomain.CurrentDomain.GetAssemblies();
            for (int i = 0; i < assemblies.Length; i++)
            {
                if (string.Equals(assemblies[i].GetName().Name, simpleName, StringComparison.OrdinalIgnoreCase))
                {
                    return assemblies[i];
                }
            }

            return null;
        }

        /// <summary>
        /// Teardown runs in this order: close the menu, unregister the random enemy setups, drop
        /// the static self-reference, destroy both prefab holders, then clean up the Oogly clone.
        /// </summary>
        private void OnDestroy()
        {
            CloseSpawnMenu();
            UnregisterRandomEnemySetups();

            // The static reference is cleared only while it still points at this instance, so
            // destroying a stale instance cannot null out a newer one.
            if (_randomSpawnPlugin == this)
            {
                _randomSpawnPlugin = null;
            }

            if (_prefabHolder != null)
            {
                Destroy(_prefabHolder);
            }

            if (_huntsmanPrefabHolder != null)
            {
                Destroy(_huntsmanPrefabHolder);
            }

            CleanupOoglyClone();
        }

        /// <summary>
        /// Resets only the non-Oogly clone registration (_registered, _cloneSetup,
        /// _spawnEnemyMethod, _prefabHolder). The _oogly* fields are left as they are.
        /// </summary>
        private void CleanupFailedBuild()
        {
            _registered = false;
            _cloneSetup = null;
            _spawnEnemyMethod = null;
            if (_prefabHolder != null)
            {
                Destroy(_prefabHolder);
            }
            // Unity defers Destroy to the end of the frame, so the field is nulled explicitly and
            // later code in the same frame cannot reach the dying holder.
            _prefabHolder = null;
        }

        /// <summary>
        /// MethodInfo.Invoke wraps anything the target throws in a TargetInvocationException, so
        /// the inner exception is logged when present and the real failure is shown. Any other
        /// exception is logged as is.
        /// </summary>
        private static string Unwrap(Exception exception)
        {
            TargetInvocationException invocationException = exception as TargetInvocationException;
            return invocationException != null && invocationException.InnerException != null ? invocationException.InnerException.ToString() : exception.ToString();
        }

        /// <summary>
        /// Idempotent through _mobAudioHooksInstalled. With no Harmony instance it returns without
        /// setting the flag, so a later call can still install. Each overload is patched
        /// separately, and an overload that is missing or fails to patch only lowers the count.
        /// </summary>
        private void InstallMobAudioPlaybackHooks()
        {
            if (_mobAudioHooksInstalled || _harmony == null)
            {
                return;
            }

            MethodInfo prefix = AccessTools.Method(typeof(Plugin), "MobAudioPlayPrefix");
            MethodInfo oneShotPrefix = AccessTools.Method(typeof(Plugin), "MobAudioPlayOneShotPrefix");
            int patched = 0;
            // Sized for the eight PatchAudioMethod calls below. PatchAudioMethod drops any name
            // beyond that length instead of overflowing.
            string[] patchedNames = new string[8];
            int nameCount = 0;
            PatchAudioMethod("Play", Type.EmptyTypes, prefix, ref patched, patchedNames, ref nameCount);
            PatchAudioMethod("Play", new Type[] { typeof(ulong) }, prefix, ref patched, patchedNames, ref nameCount);
            PatchAudioMethod("PlayDelayed", new Type[] { typeof(float) }, prefix, ref patched, patchedNames, ref nameCount);
            PatchAudioMethod("PlayScheduled", new Type[] { typeof(double) }, prefix, ref patched, patchedNames, ref nameCount);
            PatchAudioMethod("PlayOneShot", new Type[] { typeof(AudioClip) }, oneShotPrefix, ref patched, patchedNames, ref nameCount);
            PatchAudioMethod("PlayOneShot", new Type[] { typeof(AudioClip), typeof(float) }, oneShotPrefix, ref patched, patchedNames, ref nameCount);
            // PlayClipAtPoint is static on AudioSource, so its prefix takes only the clip and no
            // __instance.
            MethodInfo clipAtPointPrefix = AccessTools.Method(typeof(Plugin), "MobAudioPlayClipAtPointPrefix");
            PatchAudioMethod("PlayClipAtPoint", new Type[] { typeof(AudioClip), typeof(Vector3) }, clipAtPointPrefix, ref patched, patchedNames, ref nameCount);
            PatchAudioMethod("PlayClipAtPoint", new Type[] { typeof(AudioClip), typeof(Vector3), typeof(float) }, clipAtPointPrefix, ref patched, patchedNames, ref nameCount);
            // Set even when zero methods were patched, so a partial or empty install is never
            // retried.
            _mobAudioHooksInstalled = true;
            // CopyNames trims the buffer to the entries actually filled, so string.Join emits no
            // empty slots for overloads that were skipped.
            Logger.LogInfo(
                "Original mob-audio playback filter installed on " + patched + " AudioSource methods" +
                (nameCount > 0 ? ": " + string.Join(", ", CopyNames(patchedNames, nameCount)) : ".") +
                " Original non-footstep clips are removed from marked mob AudioSources and blocked on replay; known mob-named detached clips are filtered too. Four marked user replacement sources/clips and explicit footsteps are allow-listed.");
        }

        /// <summary>
        /// Resolves one exact overload by parameter types and patches it with the given prefix. On
        /// success it increments patched and records a label made of the name and argument count.
        /// For example, Play(ulong) is recorded as "Play(1)". Any exception becomes a warning, so
        /// one failing overload does not stop the rest.
        /// </summary>
        private void PatchAudioMethod(string name, Type[] argumentTypes, MethodInfo prefix, ref int patched, string[] patchedNames, ref int nameCount)
        {
            try
            {
                MethodInfo method = AccessTools.Method(typeof(AudioSource), name, argumentTypes);
                // A missing overload is skipped silently and is not counted as patched.
                if (method == null)
                {
                    return;
                }

                _harmony.Patch(method, prefix: new HarmonyMethod(prefix));
                patched++;
                if (nameCount < patchedNames.Length)
                {
                    patchedNames[nameCount++] = name + "(" + argumentTypes.Length + ")";
                }
            }
            catch (Exception exception)
            {
                Logger.LogWarning("Could not patch AudioSource." + name + ": " + exception.Message + ". Direct hierarchy silencing remains enabled.");
            }
        }

        /// <summary>
        /// Returns the first count entries of source. count must not exceed source.Length or
        /// Array.Copy throws; the caller's nameCount is bounded by the buffer length.
        /// </summary>
        private static string[] CopyNames(string[] source, int count)
        {
            string[] values = new string[count];
            Array.Copy(source, values, count);
            return values;
        }

        /// <summary>
        /// Harmony prefix for Play, PlayDelayed and PlayScheduled. Returning false skips the
        /// AudioSource method and returning true lets it run. A replacement source or replacement
        /// clip always plays. Otherwise the source's assigned clip, or null when the instance is
        /// null, goes to ShouldBlockAudio, and the method is blocked when that returns true.
        /// </summary>
        private static bool MobAudioPlayPrefix(AudioSource __instance)
        {
            if (MobAudio.IsReplacementSource(__instance) ||
                (__instance != null && MobAudio.IsReplacementClip(__instance.clip)))
            {
                return true;
            }

            return !OriginalMobAudioSilencer.ShouldBlockAudio(
                __instance,
                __instance != null ? __instance.clip : null);
        }

        /// <summary>
        /// PlayOneShot plays its clip argument rather than the source's assigned clip, so the
        /// argument is what gets checked.
        /// </summary>
        private static bool MobAudioPlayOneShotPrefix(AudioSource __instance, AudioClip clip)
        {
            if (MobAudio.IsReplacementSource(__instance) || MobAudio.IsReplacementClip(clip))
            {
                return true;
            }

            return !OriginalMobAudioSilencer.ShouldBlockAudio(__instance, clip);
        }

        /// <summary>
        /// Static PlayClipAtPoint has no source to inspect. Every call is allowed until replacement
        /// sounds are ready, and a null or replacement clip is always allowed.
        /// </summary>
        private static bool MobAudioPlayClipAtPointPrefix(AudioClip clip)
        {
            if (!MobAudio.ReplacementSoundsReady || clip == null || MobAudio.IsReplacementClip(clip))
            {
                return true;
            }

            // Blocks the call when the clip was recorded as an original mob clip or its name
            // matches the original mod-mob name check.
            return !MobAudio.IsRecordedOriginalMobClip(clip) && !OriginalMobAudioSilencer.IsOriginalModMobClipName(clip.name);
        }

        /// <summary>
        /// Three outcomes. A plain return leaves nothing built when REPOLib or the game types or
        /// registry are not yet available. Throwing on a structural mismatch is caught below, which
        /// marks the build as permanently failed and destroys the partial objects. On success the
        /// four _oogly* fields are assigned last, so a failure leaves them untouched.
        /// </summary>
        private void TryBuildOoglyClone()
        {
            // Declared outside the try so the catch block can destroy whatever was created before
            // the failure.
            GameObject prefabHolder = null;
            UnityEngine.Object clonedSetup = null;

            try
            {
                Assembly repoLib = FindAssembly("REPOLib");
                if (repoLib == null)
                {
                    return; // REPOLib can load after the Plugin instance is created.
                }

                Type enemiesType = repoLib.GetType("REPOLib.Modules.Enemies", false);
                Type networkPrefabsType = repoLib.GetType("REPOLib.Modules.NetworkPrefabs", false);
                Type ooglyType = FindLoadedType("EnemyOogly");
                Type enemyParentType = FindLoadedType("EnemyParent");
                if (enemiesType == null || networkPrefabsType == null || ooglyType == null || enemyParentType == null)
                {
                    return; // Oogly/Easter DLC or REPOLib code is not available yet.
                }

                PropertyInfo allEnemiesProperty = enemiesType.GetProperty("AllEnemies", StaticFlags);
                // Reads the static AllEnemies property through reflection. A missing property or a
                // value that is not enumerable ends the attempt without error.
                IEnumerable allEnemies = allEnemiesProperty == null ? null : allEnemiesProperty.GetValue(null, null) as IEnumerable;
                if (allEnemies == null)
                {
                    return;
                }

                object ooglySetup = null;
                GameObject originalPrefab = null;
                FieldInfo spawnObjectsField = null;

                // Nested search: the first setup with any spawn object whose Prefab contains an
                // EnemyOogly component, including inactive children, is taken, and both loops stop
                // at that point.
                foreach (object setup in allEnemies)
                {
                    if (setup == null)
                    {
                        continue;
                    }

                    // The spawnObjects field is looked up on each setup's runtime type. The
                    // matching FieldInfo is kept so the cloned setup's list can be replaced later.
                    FieldInfo candidateField = setup.GetType().GetField("spawnObjects", InstanceFlags);
                    IEnumerable spawnObjects = candidateField == null ? null : candidateField.GetValue(setup) as IEnumerable;
                    if (spawnObjects == null)
                    {
                        continue;
                    }

                    foreach (object spawnObject in spawnObjects)
                    {
                        if (spawnObject == null)
                        {
                            continue;
                        }

                        PropertyInfo prefabProperty = spawnObject.GetType().GetProperty("Prefab", InstanceFlags);
                        GameObject candidatePrefab = prefabProperty == null ? null : prefabProperty.GetValue(spawnObject, null) as GameObject;
                        if (candidatePrefab == null)
                        {
                            continue;
                        }

                        Component candidateEnemy = candidatePrefab.GetComponentInChildren(ooglyType, true);
                        if (candidateEnemy != null)
                        {
                            ooglySetup = setup;
                            originalPrefab = candidatePrefab;
                            spawnObjectsField = candidateField;
                            break;
                        }
                    }

                    if (originalPrefab != null)
                    {
                        break;
                    }
                }

                if (ooglySetup == null || originalPrefab == null || spawnObjectsField == null)
                {
                    return; // The registry is not fully populated. Retry on the next frame.
                }

                // A missing SpawnEnemy method throws rather than returning, because the catch then
                // marks the build as permanently failed instead of letting it run again.
                MethodInfo spawnEnemy = FindSpawnEnemyMethod(enemiesType, ooglySetup.GetType());
                if (spawnEnemy == null)
                {
                    throw new MissingMethodException(enemiesType.FullName, "SpawnEnemy(EnemySetup, Vector3, Quaternion, bool)");
                }

                MethodInfo registerPrefab = networkPrefabsType.GetMethod(
                    "RegisterNetworkPrefab",
                    StaticFlags,
                    null,
                    new Type[] { typeof(string), typeof(GameObject) },
                    null);
                if (registerPrefab == null)
                {
                    throw new MissingMethodException(networkPrefabsType.FullName, "RegisterNetworkPrefab(string, GameObject)");
                }

                // The holder is inactive, so the clone under it stays inactive in the hierarchy
                // even after clone.SetActive(true). Its components do not wake up in the holder.
                // DontDestroyOnLoad keeps the template across scene loads.
                prefabHolder = new GameObject("Fan_OoglyClone_PrefabHolder");
                prefabHolder.SetActive(false);
                DontDestroyOnLoad(prefabHolder);

                GameObject clone = Instantiate(originalPrefab, prefabHolder.transform);
                clone.name = OoglyClonePrefabName;
                MobSpawnAnnouncement.Attach(clone, "ENDER DRAGON");
                OriginalMobAudioSilencer.Attach(clone);
                clone.transform.localPosition = Vector3.zero;
                clone.transform.localRotation = Quaternion.identity;
                // activeSelf is set to true so copies instantiated from this template start
                // active, while the inactive holder keeps the template itself dormant.
                clone.SetActive(true);

                Component parent = clone.GetComponentInChildren(enemyParentType, true);
                if (parent == null)
                {
                    // Throws rather than returns, so a prefab with no EnemyParent component marks
                    // the build as permanently failed.
                    throw new InvalidOperationException("The original Oogly prefab has no EnemyParent component.");
                }

                // Sets the display name on the clone's EnemyParent and clears enemyNameLocalized
                // through SetMember.
                SetMember(parent, "enemyName", OoglyCloneDisplayName);
                SetMember(parent, "enemyNameLocalized", null);

                Component ooglyController = clone.GetComponentInChildren(ooglyType, true);
                if (ooglyController == null)
                {
                    throw new InvalidOperationException("The cloned Oogly prefab has no EnemyOogly controller.");
                }

                // ONLY the cloned Prefab is registered. The original Oogly network prefab and
                // scene object stay vanilla. The QTE controller is purely additive and touches
                // no native movement / physics / collider physics properties.
                InstallOoglyCaptureController(ooglyController);
                // Both the capture controller and the visual conversion run before registration,
                // so the prefab REPOLib registers already carries them.
                ConfigureOoglyDragonVisual(clone, ooglyController);

                // Registers the clone under the private ID. The returned object is what the cloned
                // setup's spawnObjects list holds, in place of the original prefab.
                object prefabRef = registerPrefab.Invoke(null, new object[] { OoglyCloneNetworkPrefabId, clone });
                if (prefabRef == null)
                {
                    throw new InvalidOperationException("REPOLib did not return a PrefabRef for Oogly Clone.");
                }

                // Copies the original setup asset, so renaming it and replacing its list below
                // leave the original setup untouched.
                clonedSetup = Instantiate(ooglySetup as UnityEngine.Object);
                clonedSetup.name = OoglyCloneSetupName;

                // A fresh list of the field's own declared type holding only the clone's
                // reference. For example, an original list of [Oogly prefab ref] becomes [clone
                // prefab ref] on the copy, so the copy never spawns the original.
                object spawnList = Activator.CreateInstance(spawnObjectsField.FieldType);
                IList typedList = spawnList as IList;
                if (typedList == null)
                {
                    throw new InvalidOperationException("Oogly EnemySetup.spawnObjects is not an IList.");
                }

                typedList.Add(prefabRef);
                spawnObjectsField.SetValue(clonedSetup, spawnList);
                // Both the clone and the original setup are passed, so the helper can relate the
                // new setup to the one it was copied from.
                RegisterRandomEnemySetup(clonedSetup, ooglySetup, "Ender Dragon/Oogly");
                _ooglyPrefabHolder = prefabHolder;
                _ooglyCloneSetup = clonedSetup;
                _ooglySpawnEnemyMethod = spawnEnemy;
                _ooglyRegistered = true;
                Logger.LogInfo("Oogly Clone prepared. Original EnemyOogly perception, dive, grab setup, native flight/carry movement, captive physics and colliders remain authoritative. The clone setup is inserted into the same native EnemyDirector difficulty pool(s) as the original Oogly setup. Private network prefab ID: " + OoglyCloneNetworkPrefabId + ".");
            }
            catch (Exception exception)
            {
                // Any exception during the build sets this flag and destroys the holder and cloned
                // setup created so far. The _oogly* fields stay unset.
                _ooglyBuildFailedPermanently = true;
                if (prefabHolder != null)
                {
                    Destroy(prefabHolder);
                }
                if (clonedSetup != null)
                {
                    Destroy(clonedSetup);
                }
                Logger.LogError("Could not prepare Oogly Clone: " + Unwrap(exception));
            }
        }

        /// <summary>
        /// Adds one OoglyCaptureMinigameController to the controller's GameObject if none is
        /// present. The Harmony hooks are installed once per plugin. Harmony patches the method
        /// itself, so these prefixes run whenever the patched method runs, on any instance of that
        /// type.
        /// </summary>
        private void InstallOoglyCaptureController(Component ooglyController)
        {
            if (ooglyController == null)
            {
                throw new ArgumentNullException("ooglyController");
            }

            if (ooglyController.GetComponent<OoglyCaptureMinigameController>() == null)
            {
                ooglyController.gameObject.AddComponent<OoglyCaptureMinigameController>();
            }

            if (_ooglyCapturePatchInstalled)
            {
                return;
            }

            if (_harmony == null)
            {
                // Throws only when hooks still need installing. The exception propagates to
                // TryBuildOoglyClone's catch block.
                throw new InvalidOperationException("Harmony is not initialized; cannot install the Oogly capture hooks.");
            }

            MethodInfo releasePrefix = typeof(OoglyCaptureMinigameController).GetMethod(
                "ReleaseGrabbedPlayerPrefix", BindingFlags.Public | BindingFlags.Static);
            int releasePatches = 0;
            // Walks the type and each base type with DeclaredOnly, so each declared method is
            // visited once. Every overload named ReleaseGrabbedPlayer is patched, and the count
            // can exceed one.
            for (Type type = ooglyController.GetType(); type != null; type = type.BaseType)
            {
                foreach (MethodInfo method in type.GetMethods(InstanceFlags | BindingFlags.DeclaredOnly))
                {
                    if (string.Equals(method.Name, "ReleaseGrabbedPlayer", StringComparison.Ordinal) && releasePrefix != null)
                    {
                        _harmony.Patch(method, prefix: new HarmonyMethod(releasePrefix));
                        releasePatches++;
                    }
                }
            }

            MethodInfo stateSetPrefix = typeof(OoglyCaptureMinigameController).GetMethod(
                "StateSetPrefix", BindingFlags.Public | BindingFlags.Static);
            int stateSetPatches = 0;
            for (Type type = ooglyController.GetType(); type != null; type = type.BaseType)
            {
                foreach (MethodInfo method in type.GetMethods(InstanceFlags | BindingFlags.DeclaredOnly))
                {
                    if (string.Equals(method.Name, "StateSet", StringComparison.Ordinal))
                    {
                        ParameterInfo[] parameters = method.GetParameters();
                        // Only StateSet overloads that take a single enum parameter are patched.
                        // Other overloads with that name are left alone.
                        if (parameters.Length == 1 && parameters[0].ParameterType.IsEnum && stateSetPrefix != null)
                        {
                            _harmony.Patch(method, prefix: new HarmonyMethod(stateSetPrefix));
                            stateSetPatches++;
                        }
                    }
                }
            }

            // Finding no hooks is a warning, not an error. The flag is still set below, so no
            // later clone build searches again.
            if (releasePatches == 0 && stateSetPatches == 0)
            {
                Logger.LogWarning("Oogly capture hold hooks were not found. Native movement remains untouched, but the vanilla grab duration may end before the QTE is completed.");
            }

            _ooglyCapturePatchInstalled = true;
            Logger.LogInfo("Oogly capture installed: vanilla EnemyOogly movement/carry method is not patched; release guards=" + releasePatches +
                "; state guards=" + stateSetPatches + "; QTE appears immediately after native grab; 8 letters; unlimited mistakes; 10 HP/s.");
        }

        /// <summary>
        /// Host-only admin spawn with a 0.75-second cooldown on unscaled time, so it still counts
        /// down while the game is paused. The cooldown is armed before the host and readiness
        /// checks, so even a rejected attempt restarts it. For example, a press at 10.00 s blocks
        /// any further press until 10.75 s.
        /// </summary>
        private void SpawnOoglyClone()
        {
            if (Time.unscaledTime < _nextOoglySpawnAllowed)
            {
                return;
            }

            _nextOoglySpawnAllowed = Time.unscaledTime + 0.75f;
            if (!IsHostOrSinglePlayer())
            {
                Logger.LogWarning("Only the host / Master Client can spawn Oogly Clone from the admin menu.");
                return;
            }

            // All three values are assigned together only at the end of a successful
            // TryBuildOoglyClone.
            if (!_ooglyRegistered || _ooglyCloneSetup == null || _ooglySpawnEnemyMethod == null)
            {
                Logger.LogWarning("Oogly Clone is still preparing. Wait until its original prefab is registered.");
                return;
            }

            Component playerAvatar = GetLocalPlayerAvatar();
            if (playerAvatar == null)
            {
                Logger.LogWarning("Could not find PlayerAvatar. Start a run before spawning Oogly Clone.");
                return;
            }

            try
            {
                // A real dragon cannot be released on top of the player's capsule. In a normal
                // level room the floor may be a couple of metres above the PlayerAvatar root,
                // so first project upwards to a ceiling and seat the prefab safely below it.
                // The original Oogly setup/controller is not modified or wrapped.
                Transform player = playerAvatar.transform;
                Vector3 forward = player.forward;
                forward.y = 0f;
                // Flattening a straight-up or straight-down facing gives a near-zero vector. For
                // example, (0,1,0) becomes (0,0,0), so world forward is used instead to keep
                // LookRotation valid.
                if (forward.sqrMagnitude < 0.001f)
                {
                    forward = Vector3.forward;
                }
                forward.Normalize();

                string spawnDiagnostic;
                Vector3 spawnPosition = ResolveOoglySpawnPosition(player, out spawnDiagnostic);
                Quaternion rotation = Quaternion.LookRotation(forward, Vector3.up);

                Logger.LogInfo(
                    "Oogly admin spawn anchor: player=" + player.position.ToString("F2") +
                    "; requested=" + spawnPosition.ToString("F2") + "; " + spawnDiagnostic);

                // The arguments are the cloned setup, the resolved position, the flattened facing
                // and false. The result is counted through GetCollectionCount, and a count of zero
                // is treated as a failed spawn.
                object spawned = _ooglySpawnEnemyMethod.Invoke(null, new object[] { _ooglyCloneSetup, spawnPosition, rotation, false });
                int spawnedCount = GetCollectionCount(spawned);

                if (spawnedCount <= 0)
                {
                    Logger.LogError("REPOLib SpawnEnemy returned no spawned Oogly EnemyParent. Check that a level is active and this client is host.");
                    ShowMissionText("OOGLY CLONE SPAWN FAILED - CHECK LOG", Color.red);
                    return;
                }

                Logger.LogInfo("SUCCESS: spawned OOGLY CLONE from the existing F6 admin menu. Requested position=" +
                    spawnPosition.ToString("F2") + "; returned objects=" + DescribeOoglySpawnResults(spawned, spawnPosition) +
                    ". Original Oogly AI, laser detection, grab/carry movement, Rigidbody and native colliders are retained. The original collision profile remains authoritative; QTE and violet VFX are clone-only.");
            }
            catch (Exception exception)
            {
                Logger.LogError("Oogly Clone spawn failed: " + Unwrap(exception));
                ShowMissionText("OOGLY CLONE SPAWN FAILED", Color.red);
            }
        }

        /// <summary>
        /// Picks a point straight above the player. It casts upward for the nearest usable ceiling,
        /// aims for about 48% of the ceiling height, then tries small vertical offsets until a
        /// sphere there is free of static geometry. If no ceiling qualifies or no offset is clear,
        /// it returns the player position plus 1.25 m.
        /// </summary>
        private Vector3 ResolveOoglySpawnPosition(Transform playerTransform, out string diagnostic)
        {
            if (playerTransform == null)
            {
                diagnostic = "ceilingAnchor=unavailable; fallback=not-possible-without-player";
                // With no player it returns the world origin and a diagnostic saying no fallback
                // exists.
                return Vector3.zero;
            }

            Vector3 fallback = playerTransform.position + Vector3.up * 1.25f;
            // Starts 0.2 m above the player root, casts up to 22 m on every layer and ignores
            // triggers.
            RaycastHit[] hits = Physics.RaycastAll(
                playerTransform.position + Vector3.up * 0.2f,
                Vector3.up,
                22f,
                ~0,
                QueryTriggerInteraction.Ignore);

            if (hits == null || hits.Length == 0)
            {
                diagnostic = "ceilingAnchor=not-found-within-22m; fallback=PlayerAvatar+1.25m";
                Logger.LogWarning("Oogly spawn: no overhead ceiling collider was found in 22m. Using the previous manual-spawn fallback; the original AI remains unchanged.");
                return fallback;
            }

            // RaycastAll returns hits in no guaranteed order, so they are sorted nearest first and
            // the lowest qualifying surface wins.
            Array.Sort(hits, delegate(RaycastHit a, RaycastHit b) { return a.distance.CompareTo(b.distance); });

            for (int i = 0; i < hits.Length; i++)
            {
                RaycastHit hit = hits[i];
                Collider ceiling = hit.collider;
                // Skips disabled colliders, triggers and any collider on the player or its
                // children.
                if (ceiling == null || !ceiling.enabled || ceiling.isTrigger ||
                    ceiling.transform == playerTransform || ceiling.transform.IsChildOf(playerTransform))
                {
                    continue;
                }

                Rigidbody rigidbody = ceiling.attachedRigidbody;
                if (rigidbody != null && !rigidbody.isKinematic)
                {
                    continue; // Do not treat moving loot/items as the cavern ceiling.
                }

                float ceilingAbove = hit.point.y - playerTransform.position.y;
                // A surface less than 2.75 m above the player is passed over, and the search
                // continues to higher hits.
                if (ceilingAbove < 2.75f)
                {
                    // A shallow face can be a pit/ledge or low prop. Look slightly further for
                    // a usable cavern ceiling rather than placing the dragon against it.
                    continue;
                }

                // Worked example: a ceiling 4.0 m up gives 4.0 × 0.48 = 1.92 m. Offsets are
                // clamped to [1.10, 2.85], so the tries are 1.92, 1.62, 2.22, 1.32 and 2.52.
                // Because ceilingAbove is at least 2.75, the upper bound ceilingAbove − 1.15 is at
                // least 1.60, so the clamp range never inverts.
                float desiredHeight = Mathf.Clamp(ceilingAbove * 0.48f, 1.25f, 2.40f);
                float[] nudges = { 0f, -0.30f, 0.30f, -0.60f, 0.60f };
                for (int attempt = 0; attempt < nudges.Length; attempt++)
                {
                    float candidateOffset = Mathf.Clamp(desiredHeight + nudges[attempt], 1.10f, ceilingAbove - 1.15f);
                    Vector3 candidate = new Vector3(
                        playerTransform.position.x,
                        playerTransform.position.y + candidateOffset,
                        playerTransform.position.z);

                    // The 0.48 m radius is tested at each candidate. The first clear one returns
                    // together with a diagnostic string, and if none clears, the next higher
                    // ceiling hit is tried.
                    if (!IsOoglySpawnCenterClear(candidate, playerTransform, 0.48f))
                    {
                        continue;
                    }

                    diagnostic = "ceilingAnchor='" + ceiling.name + "'@" + hit.point.ToString("F2") +
                        "; ceilingAbovePlayer=" + ceilingAbove.ToString("F2") +
                        "m; spawnHeight=" + candidateOffset.ToString("F2") +
                        "m; clearanceToCeiling=" + (ceilingAbove - candidateOffset).ToString("F2") + "m; clearCenter=true";
                    return candidate;
                }
            }

            diagnostic = "ceilingAnchor=found-but-no-clear-centre; fallback=PlayerAvatar+1.25m";
            Logger.LogWarning("Oogly spawn: overhead geometry exists, but no clear centre point was found. Using the previous fallback; check the next AI state/teleport diagnostics.");
            return fallback;
        }

        /// <summary>
        /// Uses the shared _ooglySpawnOverlapBuffer, so at most its length of colliders is examined
        /// per call. A point counts as blocked by any enabled, non-trigger collider outside the
        /// player hierarchy that is static or kinematic. Colliders on dynamic rigidbodies, such as
        /// loose items, do not block.
        /// </summary>
        private bool IsOoglySpawnCenterClear(Vector3 position, Transform playerTransform, float radius)
        {
            int count = Physics.OverlapSphereNonAlloc(
                position,
                radius,
                _ooglySpawnOverlapBuffer,
                ~0,
                QueryTriggerInteraction.Ignore);

            for (int i = 0; i < count; i++)
            {
                Collider collider = _ooglySpawnOverlapBuffer[i];
                // Each slot read is cleared so the shared buffer does not keep collider references
                // between calls.
                _ooglySpawnOverlapBuffer[i] = null;
                if (collider == null || !collider.enabled || collider.isTrigger ||
                    collider.transform == playerTransform || collider.transform.IsChildOf(playerTransform))
                {
                    continue;
                }

                Rigidbody rigidbody = collider.attachedRigidbody;
                if (rigidbody == null || rigidbody.isKinematic)
                {
                    return false;
                }
            }

            return true;
        }

        /// <summary>
        /// Visual-only conversion. The clone's complete Unity prefab remains the physics,
        /// colliders, AI and network identity. Dragon.blend supplies the apparent mesh and owns
        /// looping Oogly_Fly so it does not compete with the stock mesh animator. The renderers
        /// are reparented inside the existing enemy hierarchy; no new owner or network RPC exists.
        /// </summary>
        private void ConfigureOoglyDragonVisual(GameObject clone, Component ooglyController)
        {
            // Null inputs return before any component is added.
            if (clone == null || ooglyController == null)
            {
                return;
            }

            // The emission controller is added in every path, and ApplyNow runs whether or not the
            // dragon model loads.
            OoglyPurpleEmissionController visualController = clone.GetComponent<OoglyPurpleEmissionController>();
            if (visualController == null)
            {
                visualController = clone.AddComponent<OoglyPurpleEmissionController>();
            }

            string assetDirectory = Path.Combine(
                Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location) ?? string.Empty,
                "assets");
            string objPath = Path.Combine(assetDirectory, "oogly_dragon_model.obj");
            string animationPath = Path.Combine(assetDirectory, "oogly_dragon_animations.bin");
            if (!File.Exists(objPath) || !File.Exists(animationPath))
            {
                Logger.LogWarning(
                    "Oogly Dragon assets are not exported yet. Keeping the original Oogly mesh enabled. Expected: " +
                    objPath + " and " + animationPath + ". Run build-huntsman.bat to export Dragon.blend. Oogly's violet VFX recolor remains installed.");
                visualController.ApplyNow();
                return;
            }

            // Collected before the dragon is parented, so this array and the stock bounds contain
            // only the clone's own renderers.
            Renderer[] stockRenderers = clone.GetComponentsInChildren<Renderer>(true);
            Bounds stockBodyBounds;
            bool hasStockBodyBounds = TryGetOoglyBodyRendererBounds(stockRenderers, out stockBodyBounds);
            GameObject dragonInstance = null;

            try
            {
                dragonInstance = BakedMeshAnimationPlayer.LoadOoglyDragon(
                    animationPath,
                    objPath,
                    null,
                    delegate(string message) { Logger.LogWarning(message); });
                if (dragonInstance == null)
                {
                    throw new InvalidOperationException("BakedMeshAnimationPlayer.LoadOoglyDragon returned null.");
                }

                BakedMeshAnimationPlayer animationPlayer = dragonInstance.GetComponent<BakedMeshAnimationPlayer>();
                if (animationPlayer == null || !animationPlayer.IsInitialized)
                {
                    throw new InvalidOperationException("The Oogly Dragon baked animation player is not initialized.");
                }

                dragonInstance.transform.SetParent(clone.transform, false);
                dragonInstance.transform.localPosition = Vector3.zero;
                // The yaw comes from the _ooglyDragonYawCorrection config entry and applies only
                // around the vertical axis.
                dragonInstance.transform.localRotation = Quaternion.Euler(0f, _ooglyDragonYawCorrection.Value, 0f);
                dragonInstance.transform.localScale = Vector3.one;

                Renderer[] dragonRenderers = dragonInstance.GetComponentsInChildren<Renderer>(true);
                Bounds visualBounds;
                bool hasVisualBounds = TryGetVisualBodyRendererBounds(dragonRenderers, out visualBounds);
                if (!hasVisualBounds)
                {
                    throw new InvalidOperationException("The exported Oogly Dragon OBJ contains no visible mesh renderers.");
                }

                // Preserve the original Oogly body size while replacing the visual model.
                // The actual physical collider is never changed by this visual scale.
                if (hasStockBodyBounds)
                {
                    float stockMaximumDimension = Mathf.Max(
                        stockBodyBounds.size.x,
                        stockBodyBounds.size.y,
                        stockBodyBounds.size.z);
                    float visualMaximumDimension = Mathf.Max(
                        visualBounds.size.x,
                        visualBounds.size.y,
                        visualBounds.size.z);
                    if (stockMaximumDimension > 0.001f && visualMaximumDimension > 0.001f)
                    {
                        // Uniform scale is the stock largest dimension divided by the dragon's
                        // largest dimension, times the config multiplier, clamped to [0.005, 20].
                        // For example, a stock size of 2.0, a dragon size of 8.0 and a multiplier
                        // of 1 give 0.25. The step is skipped when either size is 0.001 or less.
                        float uniformScale = Mathf.Clamp(
                            (stockMaximumDimension / visualMaximumDimension) * _ooglyDragonScaleMultiplier.Value,
                            0.005f,
                            20f);
                        dragonInstance.transform.localScale = Vector3.one * uniformScale;
                        // Renderer bounds are world-space, so they are measured again after
                        // rescaling. The new bounds feed only the diagnostic log below.
                        hasVisualBounds = TryGetVisualBodyRendererBounds(dragonRenderers, out visualBounds);
                    }
                }

                if (hasVisualBounds)
                {
                    Logger.LogInfo(
                        "Oogly Dragon visual bounds (diagnostic only; not a solid collider): size=" + visualBounds.size.ToString("F3") +
                        "; min=" + visualBounds.min.ToString("F3") +
                        "; max=" + visualBounds.max.ToString("F3") + ".");
                }

                // Keep only the stock visual's laser/beam/VFX renderers alive. All stock body
                // renderers are disabled because the Dragon imposter owns the mesh below.
                for (int i = 0; i < stockRenderers.Length; i++)
                {
                    Renderer stockRenderer = stockRenderers[i];
                    if (stockRenderer == null || stockRenderer.transform.IsChildOf(dragonInstance.transform))
                    {
                        continue;
                    }
                    // Only mesh and skinned mesh renderers are hidden, and only when their object
                    // name does not pass IsOoglyEffectRendererName. Particle, line and other
                    // renderer types stay on whatever their name.
                    if (stockRenderer is MeshRenderer || stockRenderer is SkinnedMeshRenderer)
                    {
                        string rendererObjectName = stockRenderer.gameObject != null ? stockRenderer.gameObject.name : string.Empty;
                        if (!IsOoglyEffectRendererName(rendererObjectName))
                        {
                            stockRenderer.enabled = false;
                        }
                    }
                }

                OoglyDragonVisualGuard dragonGuard = dragonInstance.GetComponent<OoglyDragonVisualGuard>();
                if (dragonGuard == null)
                {
                    dragonGuard = dragonInstance.AddComponent<OoglyDragonVisualGuard>();
                }
                // The guard receives the clone root and the full stock renderer array, including
                // the effect renderers that stay on.
                dragonGuard.SetNetworkRoot(clone.transform);
                dragonGuard.SetFallbackRenderers(stockRenderers);

                visualController.ApplyNow();

                Logger.LogInfo(
                    "Oogly Dragon visual loaded: mesh replaced, baked clip=Oogly_Fly (loop), prefabParent=" +
                    dragonInstance.transform.parent.name +
                    ", initialLocalPosition=" + dragonInstance.transform.localPosition.ToString("F3") +
                    ", worldPosition=" + dragonInstance.transform.position.ToString("F3") +
                    ", scale=" + dragonInstance.transform.lossyScale.ToString("F3") +
                    ", yaw=" + _ooglyDragonYawCorrection.Value.ToString("F1") +
                    ". Runtime follower will bind to EnemyRigidbody/Rigidbody.transform; vanilla body renderers stay hidden.");
            }
            catch (Exception exception)
            {
                // Only the dragon instance is destroyed here. Stock renderers already disabled in
                // the loop above are not re-enabled by this block.
                if (dragonInstance != null)
                {
                    Destroy(dragonInstance);
                }
                Logger.LogError("Could not replace the Oogly clone visual with Dragon.blend; original renderers remain enabled. " + Unwrap(exception));
            }
        }

        /// <summary>
        /// Case-insensitive substring match against six keywords. Because matching is by substring,
        /// any name containing "ray" anywhere, such as "Tray", also counts as an effect. Null or
        /// empty names return false.
        /// </summary>
        private static bool IsOoglyEffectRendererName(string objectName)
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
                objectName.IndexOf("glow", StringComparison.OrdinalIgnoreCase) >= 0;
        }

        /// <summary>
        /// Unites the world-space bounds of mesh and skinned mesh renderers that are not
        /// effect-named and have non-negligible size. The first match seeds the result, so the
        /// zero-size starting bounds at the origin are never merged in and cannot stretch it. With
        /// no match it returns false and bounds stay zero-sized at the origin.
        /// </summary>
        private static bool TryGetOoglyBodyRendererBounds(Renderer[] renderers, out Bounds bounds)
        {
            bool found = false;
            bounds = new Bounds(Vector3.zero, Vector3.zero);
            if (renderers == null)
            {
                return false;
            }

            for (int i = 0; i < renderers.Length; i++)
            {
                Renderer renderer = renderers[i];
                if (renderer == null || !(renderer is MeshRenderer || renderer is SkinnedMeshRenderer))
                {
                    continue;
                }

                string rendererObjectName = renderer.gameObject != null ? renderer.gameObject.name : string.Empty;
                if (IsOoglyEffectRendererName(rendererObjectName))
                {
                    continue;
                }

                Bounds current = renderer.bounds;
                // A squared size under 0.000001 means the bounds' diagonal is under 0.001 m, so
                // empty or collapsed renderers do not affect the union.
                if (current.size.sqrMagnitude < 0.000001f)
                {
                    continue;
                }

                if (!found)
                {
                    bounds = current;
                    found = true;
                }
                else
                {
                    bounds.Encapsulate(current);
                }
            }

            return found;
        }
    }
}
