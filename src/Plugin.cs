/*
 * Loads as a BepInEx plugin that builds new enemies by cloning existing game enemies through
 * REPOLib: a Runner-based Creeper and a Hunter-based Huntsman, with Oogly and Witch builds driven
 * from the same loop. Awake binds configuration and installs the hooks that need no game state.
 * Update then polls on 1.5-second unscaled-time timers, retrying each Harmony patch and each clone
 * build until its flag records success. A build sets its registered flag only after every step
 * passes; on failure it runs a cleanup so the next tick starts fresh. F6 toggles an IMGUI admin
 * menu that spawns ready clones for a host or single-player session, saving and restoring the
 * cursor state around it.
 */
using BepInEx;
using BepInEx.Configuration;
using HarmonyLib;
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using UnityEngine;

namespace FanRunnerTestClone
{
    [BepInPlugin(PluginGuid, PluginName, PluginVersion)]
    [BepInDependency("REPOLib", BepInDependency.DependencyFlags.HardDependency)]
    [BepInDependency("com.sample.witch", BepInDependency.DependencyFlags.SoftDependency)]
    public sealed partial class Plugin : BaseUnityPlugin
    {
        /// <summary>
        /// Plugin identity passed to BepInPlugin. The version is also written literally in the
        /// Awake load message, so the two must be changed together.
        /// </summary>
        private const string PluginGuid = "fenbeza.REPO.CreeperRunner";
        private const string PluginName = "Creeper Runner";
        private const string PluginVersion = "0.3.69";
        /// <summary>
        /// Name given to the cloned Creeper prefab object. The network ID in TryBuildClone is a
        /// separate literal, "Enemies/Fan_CreeperRunner", not built from this constant.
        /// </summary>
        private const string ClonePrefabName = "Fan_CreeperRunner";
        private const string CloneSetupName = "Enemy - Creeper Runner";
        private const string CloneDisplayName = "CREEPER RUNNER";
        /// <summary>
        /// These flags include non-public members because game and REPOLib members such as
        /// spawnObjects and AllEnemies are reached by name through reflection.
        /// </summary>
        private const BindingFlags InstanceFlags = BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic;
        private const BindingFlags StaticFlags = BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic;

        /// <summary>
        /// Creeper state filled by TryBuildClone: the copied EnemySetup, the resolved SpawnEnemy
        /// method and the inactive holder that parents the clone prefab. _registered is set only
        /// after all of these are in place, and both Update and the menu read it.
        /// </summary>
        private object _cloneSetup;
        private MethodInfo _spawnEnemyMethod;
        private GameObject _prefabHolder;
        private bool _registered;

        /// <summary>
        /// Huntsman counterparts of the Creeper fields, filled by TryBuildHuntsmanClone. The
        /// separate installed flags let Update retry only the lifecycle patches that have not yet
        /// taken.
        /// </summary>
        private object _huntsmanSetup;
        private MethodInfo _huntsmanSpawnEnemyMethod;
        private GameObject _huntsmanPrefabHolder;
        private bool _huntsmanRegistered;
        private bool _huntsmanShootPatchAttempted;
        private bool _huntsmanDeathPatchInstalled;
        private bool _huntsmanSpawnPatchInstalled;
        private bool _huntsmanDamageFlashPatchInstalled;
        private static MethodInfo _huntsmanShootMethod;

        /// <summary>
        /// _cursorStateCaptured guards the restore, so closing the menu without a matching open
        /// leaves the cursor alone.
        /// </summary>
        private bool _spawnMenuOpen;
        private bool _cursorStateCaptured;
        private CursorLockMode _previousCursorLockState;
        private bool _previousCursorVisible;

        /// <summary>
        /// Unscaled-time deadlines for throttled retries. They start at zero, so the first Update
        /// after load runs every retry at once, and unscaled time keeps them advancing even when
        /// timeScale is zero.
        /// </summary>
        private float _nextRegistrationAttempt;
        private float _nextSpawnAllowed;
        private float _nextWitchPreloadCheck;
        private float _nextLifecyclePatchRetry;

        private Harmony _harmony;
        private bool _movementPatchAttempted;
        private bool _visionPatchAttempted;
        private bool _attackSlashPatchAttempted;
        private bool _stuckAttackPatchInstalled;
        private bool _outgoingDamagePatchAttempted;
        private bool _runnerDeathPatchInstalled;
        private bool _runnerSpawnPatchInstalled;

        private ConfigEntry<float> _modelYawCorrection;
        private ConfigEntry<float> _huntsmanModelYawCorrection;
        private ConfigEntry<float> _fuseDistance;
        private ConfigEntry<float> _fuseSeconds;
        private ConfigEntry<float> _explosionRadius;
        private ConfigEntry<int> _playerDamage;
        private ConfigEntry<float> _knockback;
        private ConfigEntry<float> _screenShake;
        private ConfigEntry<float> _ooglyDragonYawCorrection;
        private ConfigEntry<float> _ooglyDragonScaleMultiplier;

        private bool _mobAudioHooksInstalled;

        /// <summary>
        /// Unlike the other clones, Oogly has _ooglyBuildFailedPermanently. Update and the menu
        /// check it to stop retrying and to show an error label instead of "PREPARING".
        /// </summary>
        private const string OoglyClonePrefabName = "Fan_OoglyClone";
        private const string OoglyCloneSetupName = "Enemy - Oogly Clone";
        private const string OoglyCloneDisplayName = "OOGLY CLONE";
        private const string OoglyCloneNetworkPrefabId = "Enemies/Fan_OoglyClone";
        private object _ooglyCloneSetup;
        private MethodInfo _ooglySpawnEnemyMethod;
        private GameObject _ooglyPrefabHolder;
        private bool _ooglyRegistered;
        private bool _ooglyBuildFailedPermanently;
        private bool _ooglyCapturePatchInstalled;
        private float _nextOoglySpawnAllowed;
        private readonly Collider[] _ooglySpawnOverlapBuffer = new Collider[32];

        private static Plugin _randomSpawnPlugin;
        private bool _enemyDirectorPickPatchInstalled;
        private bool _levelGeneratorBuildPatchInstalled;
        private float _nextRandomPoolEnsure;
        private float _nextGuaranteedSpawnTick;
        private int _mapGenerationSequence;
        private string _autoSpawnContextKey;
        private string _autoSpawnCompletedContextKey;
        private float _autoSpawnDueTime;
        private float _autoSpawnRetryTime;
        private float _autoSpawnContextStartedAt;
        private int _autoSpawnFailures;
        private bool _autoSpawnWaitingLogged;
        private bool _autoSpawnSuccessLogged;
        private readonly List<RandomEnemySetupPair> _randomEnemySetupRegistrations = new List<RandomEnemySetupPair>();
        private float _lastMapBuildNotification = -1000f;
        private float _autoSpawnNoPlayerSince = -1f;

        private static Type _spawnNavMeshType;
        private static Type _spawnNavMeshHitType;
        private static Type _spawnNavMeshPathType;
        private static MethodInfo _spawnNavMeshSamplePosition;
        private static MethodInfo _spawnNavMeshCalculatePath;
        private static PropertyInfo _spawnNavMeshPathStatus;
        private static bool _spawnNavMeshApiResolved;

        private object _witchSetup;
        private MethodInfo _witchSpawnEnemyMethod;
        private bool _witchRegistered;
        private bool _witchPatchesInstalled;
        private bool _witchDamagePatchInstalled;
        private bool _witchBehaviourStartPatchInstalled;
        private bool _witchHealthPackDropPatchInstalled;
        private bool _witchProjectileVisualPatchInstalled;
        private bool _witchVisualPreloadAttempted;
        private bool _witchVisualPreloaded;
        private readonly List<string> _witchOriginalDifficultyPools = new List<string>();

        /// <summary>
        /// Runs once at load. It binds config, applies two yaw migrations, then starts the work
        /// that needs no enemy types. Everything that depends on REPOLib or EnemyRunner/EnemyHunter
        /// is left to Update's retries.
        /// </summary>
        private void Awake()
        {
            _modelYawCorrection = Config.Bind("Model", "YawCorrection", 180f, "Yaw correction for the Creeper model. 180 degrees matches the verified forward-facing orientation from the working build.");
            _huntsmanModelYawCorrection = Config.Bind("Huntsman Model", "YawCorrection", 180f, "Yaw correction for the imported Huntsman skeleton model.");
            _fuseDistance = Config.Bind("Creeper", "ActivationDistance", 2f, "Horizontal distance in metres at which the Creeper starts its fuse. It keeps chasing during the fuse.");
            _fuseSeconds = Config.Bind("Creeper", "FuseSeconds", 3f, "Seconds the Creeper remains close to a player before its single detonation.");
            _explosionRadius = Config.Bind("Explosion", "Radius", 3f, "Radius in metres for one area-damage pulse around the Creeper at detonation.");
            _playerDamage = Config.Bind("Explosion", "PlayerDamage", 100, "Flat one-time damage applied to every living player inside the blast radius.");
            _knockback = Config.Bind("Explosion", "Knockback", 1.25f, "Knockback multiplier passed to the game's native Bang explosion effect when available.");
            _screenShake = Config.Bind("Explosion", "ScreenShake", 1f, "Screen shake multiplier passed to the game's native Bang explosion effect when available.");
            _ooglyDragonYawCorrection = Config.Bind("Oogly Dragon", "YawCorrection", 0f, "Yaw correction for the replacement Ender Dragon model on the Oogly clone. 0 degrees makes the dragon face Oogly's travel direction.");
            // DeltaAngle compares modulo 360, so stored values of 180, -180 or 540 all give a
            // delta of 0 and are migrated. A value such as 179.995 also falls inside the
            // 0.01-degree tolerance.
            if (Mathf.Abs(Mathf.DeltaAngle(_ooglyDragonYawCorrection.Value, 180f)) < 0.01f)
            {
                _ooglyDragonYawCorrection.Value = 0f;
                // The check runs on every launch, so any stored value equal to 180 is rewritten to
                // 0 each time, and this rewrite is saved to disk straight away.
                Config.Save();
                Logger.LogInfo("Migrated Oogly Dragon YawCorrection from 180 to 0 degrees so the Dragon faces its travel direction.");
            }
            _ooglyDragonScaleMultiplier = Config.Bind("Oogly Dragon", "ScaleMultiplier", 1f, "Additional scale multiplier after fitting the Ender Dragon model to the original Oogly body bounds.");
            // The same tolerance test runs in the other direction for the Creeper yaw: a stored 0,
            // 360 or -360 becomes 180. Config.Save is not called for this one.
            if (Mathf.Abs(Mathf.DeltaAngle(_modelYawCorrection.Value, 0f)) < 0.01f)
            {
                _modelYawCorrection.Value = 180f;
                Logger.LogInfo("Migrated YawCorrection from 0 to the verified 180-degree orientation.");
            }

            // This Harmony ID differs from the plugin GUID. The patches this class installs go
            // through this one instance.
            _harmony = new Harmony("fenbeza.REPO.CreeperRunner.movementfix");

            // If Location yields no directory, the empty-string fallback makes Path.Combine build
            // a path relative to the working directory, starting at "assets".
            string pluginDirectory = Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location) ?? string.Empty;
            // Both drop integrations expect their model files in an assets folder beside the
            // plugin DLL. They are ticked every frame from Update.
            CreeperTntDropIntegration.Initialize(Path.Combine(pluginDirectory, "assets", "tnt_drop_model.obj"));
            HuntsmanBowDropIntegration.Initialize(Path.Combine(pluginDirectory, "assets", "huntsman_bow_drop.obj"));
            InstallMobAudioPlaybackHooks();
            MobAudio.PreloadUserSounds();
            TryPreloadWitchVisualAssets();
            _randomSpawnPlugin = this;
            TryInstallEnemyDirectorPickPatch();
            Logger.LogInfo("Loaded Minecraft Mobs v0.3.69. Creeper death essence uses the supplied TNT visual and the custom Huntsman death essence uses the supplied Minecraft Bow visual; both retain their native sellable ValuableObject value/pickup/physics/network logic; the original mob sounds are silenced while all four embedded replacement WAVs are preloaded and explicitly allow-listed; original mob clips are suppressed only after all replacements load, while footsteps remain allowed. One random mod mob is retried until a successful native REPOLib SpawnEnemy call, using connected native NavMesh positions (18m preferred, 12m compact-map fallback). F6 remains available for admin spawning.");
        }

        /// <summary>
        /// Per-frame driver. The drop integrations tick every frame. Lifecycle patches, Witch
        /// preload, the pool check and the clone builds each wait on their own 1.5-second timer.
        /// Input handling and the guaranteed random spawn tick run last.
        /// </summary>
        private void Update()
        {
            CreeperTntDropIntegration.Update();
            HuntsmanBowDropIntegration.Update();

            if (Time.unscaledTime >= _nextLifecyclePatchRetry)
            {
                // The next deadline is set before the work runs. If a patch attempt throws, the
                // retry still waits 1.5 seconds rather than firing every frame.
                _nextLifecyclePatchRetry = Time.unscaledTime + 1.5f;
                // Looked up on each retry. A null result skips the Runner patches for this round
                // without affecting the Hunter check below.
                Type runnerType = FindLoadedType("EnemyRunner");
                if (runnerType != null)
                {
                    if (!_runnerDeathPatchInstalled)
                    {
                        TryPatchRunnerDeath(runnerType);
                    }
                    if (!_runnerSpawnPatchInstalled)
                    {
                        TryPatchRunnerSpawn(runnerType);
                    }
                }
                Type hunterType = FindLoadedType("EnemyHunter");
                // One call covers both Huntsman lifecycle flags. It runs while either the death
                // patch or the spawn patch is not yet installed.
                if (hunterType != null && (!_huntsmanDeathPatchInstalled || !_huntsmanSpawnPatchInstalled))
                {
                    TryPatchHuntsmanDeath(hunterType);
                }
            }

            // Polling stops once either _witchVisualPreloaded or _witchVisualPreloadAttempted is
            // set.
            if (!_witchVisualPreloaded && !_witchVisualPreloadAttempted && Time.unscaledTime >= _nextWitchPreloadCheck)
            {
                _nextWitchPreloadCheck = Time.unscaledTime + 1.5f;
                TryPreloadWitchVisualAssets();
            }

            // Called every frame, unlike the throttled work around it.
            TryInstallEnemyDirectorPickPatch();
            if (Time.unscaledTime >= _nextRandomPoolEnsure)
            {
                _nextRandomPoolEnsure = Time.unscaledTime + 1.5f;
                // Runs on its own 1.5-second timer, whether or not the clone builds have finished.
                EnsureRandomEnemySetupsInDifficultyPools(null);
            }

            // The Oogly term drops out once its build has failed permanently, so a broken Oogly
            // build alone does not keep this block running. When nothing is pending, the whole
            // block is skipped.
            bool somethingPending = !_registered
                || !_huntsmanRegistered
                || (!_ooglyRegistered && !_ooglyBuildFailedPermanently)
                || !_witchRegistered
                || !_witchPatchesInstalled;
            if (somethingPending && Time.unscaledTime >= _nextRegistrationAttempt)
            {
                // Deadline-first ordering again: an exception escaping a build still leaves the
                // 1.5-second wait in place.
                _nextRegistrationAttempt = Time.unscaledTime + 1.5f;
                // TryBuildClone and TryBuildHuntsmanClone catch their own exceptions, so a failure
                // in one does not stop the later calls in the same tick.
                if (!_registered)
                {
                    TryBuildClone();
                }
                if (!_huntsmanRegistered)
                {
                    TryBuildHuntsmanClone();
                }
                if (!_ooglyRegistered && !_ooglyBuildFailedPermanently)
                {
                    TryBuildOoglyClone();
                }
                if (!_witchPatchesInstalled)
                {
                    TryInstallWitchPatches();
                }
                if (!_witchRegistered)
                {
                    TryFindWitchSetup();
                }
            }

            if (Input.GetKeyDown(KeyCode.F6))
            {
                ToggleSpawnMenu();
            }
            // Escape is checked after F6. Pressing both in one frame opens the menu and then
            // closes it again within that frame.
            if (_spawnMenuOpen && Input.GetKeyDown(KeyCode.Escape))
            {
                CloseSpawnMenu();
            }
            if (_spawnMenuOpen)
            {
                // Re-applied every frame while the menu is open, so a lock or hide set by other
                // code between frames is undone before the menu is drawn.
                if (Cursor.lockState != CursorLockMode.None)
                {
                    Cursor.lockState = CursorLockMode.None;
                }
                if (!Cursor.visible)
                {
                    Cursor.visible = true;
                }
            }

            // Runs every frame after the builds, so a setup registered earlier in this frame is
            // already in place when it runs.
            TickGuaranteedRandomSpawn();
        }

        private void ToggleSpawnMenu()
        {
            if (_spawnMenuOpen)
            {
                CloseSpawnMenu();
                return;
            }
            OpenSpawnMenu();
        }

        /// <summary>
        /// Without this guard, a second open would capture the menu's own unlocked, visible cursor
        /// as the previous state, and close would then restore that.
        /// </summary>
        private void OpenSpawnMenu()
        {
            if (_spawnMenuOpen)
            {
                return;
            }
            _previousCursorLockState = Cursor.lockState;
            _previousCursorVisible = Cursor.visible;
            _cursorStateCaptured = true;
            _spawnMenuOpen = true;
            Cursor.lockState = CursorLockMode.None;
            Cursor.visible = true;
        }

        /// <summary>
        /// Can be called when the menu is already closed. The cursor is restored at most once per
        /// open, because the captured flag is cleared after use.
        /// </summary>
        private void CloseSpawnMenu()
        {
            _spawnMenuOpen = false;
            if (!_cursorStateCaptured)
            {
                return;
            }
            Cursor.lockState = _previousCursorLockState;
            Cursor.visible = _previousCursorVisible;
            _cursorStateCaptured = false;
        }

        /// <summary>
        /// Draws only while the menu is open. On a 1920×1080 screen the box sits at x = (1920 −
        /// 440) × 0.5 = 740 and y = (1080 − 520) × 0.5 = 280. The layout area is inset by 18 px on
        /// each side and 14 px top and bottom, giving 404 × 492.
        /// </summary>
        private void OnGUI()
        {
            if (!_spawnMenuOpen)
            {
                return;
            }

            Rect box = new Rect((Screen.width - 440f) * 0.5f, (Screen.height - 520f) * 0.5f, 440f, 520f);
            GUI.Box(box, GUIContent.none);
            GUILayout.BeginArea(new Rect(box.x + 18f, box.y + 14f, box.width - 36f, box.height - 28f));
            GUILayout.Label("FAN TEAM  |  ADMIN SPAWN MENU");
            GUILayout.Space(5f);
            GUILayout.Label("Ручной спавн монстров (обычный случайный спавн тоже включён)");
            GUILayout.Space(12f);

            // Evaluated once per OnGUI pass and shared by every spawn button. Setting GUI.enabled
            // to false both greys a button and makes it ignore clicks.
            bool canSpawn = IsHostOrSinglePlayer();

            GUI.enabled = canSpawn && _registered;
            if (GUILayout.Button(_registered ? "SPAWN  —  CREEPER RUNNER" : "CREEPER RUNNER  —  PREPARING...", GUILayout.Height(48f)))
            {
                SpawnClone();
            }
            GUILayout.Space(8f);

            GUI.enabled = canSpawn && _huntsmanRegistered;
            if (GUILayout.Button(_huntsmanRegistered ? "SPAWN  —  HUNTSMAN CLONE" : "HUNTSMAN CLONE  —  PREPARING...", GUILayout.Height(48f)))
            {
                SpawnHuntsman();
            }
            GUILayout.Space(8f);

            GUI.enabled = canSpawn && _ooglyRegistered;
            // Three label states: ready, permanently failed, or still building.
            string ooglyLabel = _ooglyRegistered
                ? "SPAWN  —  OOGLY CLONE"
                : (_ooglyBuildFailedPermanently ? "OOGLY CLONE  —  ERROR (CHECK LOG)" : "OOGLY CLONE  —  PREPARING...");
            if (GUILayout.Button(ooglyLabel, GUILayout.Height(48f)))
            {
                SpawnOoglyClone();
            }
            GUI.enabled = true;
            GUILayout.Space(8f);

            GUI.enabled = canSpawn && _witchRegistered;
            if (GUILayout.Button(_witchRegistered ? "SPAWN  —  MINECRAFT WITCH" : "MINECRAFT WITCH  —  PREPARING...", GUILayout.Height(48f)))
            {
                SpawnWitch();
            }
            // Reset so the close button at the bottom stays clickable even for clients that cannot
            // spawn.
            GUI.enabled = true;
            GUILayout.Space(10f);

            // Non-hosts see only the restriction label. The per-clone READY or preparing lines
            // appear only when spawning is allowed.
            if (!canSpawn)
            {
                GUILayout.Label("Спавн доступен только хосту / Master Client.");
            }
            else
            {
                GUILayout.Label("Creeper: " + (_registered ? "READY" : "подготовка префаба..."));
                GUILayout.Label("Huntsman: " + (_huntsmanRegistered ? "READY" : "подготовка префаба..."));
                GUILayout.Label("Oogly: " + (_ooglyRegistered ? "READY" : (_ooglyBuildFailedPermanently ? "ERROR - CHECK LOG" : "подготовка префаба...")));
                GUILayout.Label("Witch: " + (_witchRegistered ? "READY" : "подготовка префаба..."));
            }

            GUILayout.FlexibleSpace();
            if (GUILayout.Button("ЗАКРЫТЬ  (ESC / F6)", GUILayout.Height(34f)))
            {
                CloseSpawnMenu();
            }
            GUILayout.EndArea();
        }

        /// <summary>
        /// Makes one attempt at building the Creeper. If REPOLib, a needed type, AllEnemies or a
        /// Runner template is missing, it returns with nothing created and _registered stays false
        /// for the next retry. Later failures throw into the catch, which logs the error and cleans
        /// up.
        /// </summary>
        private void TryBuildClone()
        {
            try
            {
                Assembly repoLib = FindAssembly("REPOLib");
                if (repoLib == null)
                {
                    return;
                }
                Type enemiesType = repoLib.GetType("REPOLib.Modules.Enemies", false);
                Type networkPrefabsType = repoLib.GetType("REPOLib.Modules.NetworkPrefabs", false);
                Type runnerType = FindLoadedType("EnemyRunner");
                Type parentType = FindLoadedType("EnemyParent");
                if (enemiesType == null || networkPrefabsType == null || runnerType == null || parentType == null)
                {
                    return;
                }

                // The Runner patches are applied before any prefab is built. Only the stuck-attack
                // patch is required: if it fails, registration is aborted. The other patches are
                // attempted, and the build goes on whatever their result.
                TryPatchRunnerOverMovement(runnerType);
                TryPatchRunnerOnVision(runnerType);
                if (!TryPatchRunnerStuckAttack(runnerType))
                {
                    throw new InvalidOperationException("Could not intercept EnemyRunner.StateStuckAttack. Refusing to register a Creeper that could still perform the original Runner melee hit.");
                }
                TryPatchRunnerOutgoingDamage(runnerType);
                TryPatchRunnerAttackSlash();
                TryPatchRunnerDeath(runnerType);
                TryPatchRunnerSpawn(runnerType);

                PropertyInfo allEnemiesProperty = enemiesType.GetProperty("AllEnemies", StaticFlags);
                IEnumerable allEnemies = allEnemiesProperty?.GetValue(null, null) as IEnumerable;
                if (allEnemies == null)
                {
                    return;
                }

                object templateSetup = null;
                GameObject templatePrefab = null;
                // Scans each setup's spawnObjects and takes the first prefab with an EnemyRunner
                // anywhere in its hierarchy, inactive children included. The outer break stops at
                // the first matching setup, so AllEnemies order decides which template is used.
                foreach (object setup in allEnemies)
                {
                    if (setup == null)
                    {
                        continue;
                    }
                    FieldInfo setupSpawnObjects = setup.GetType().GetField("spawnObjects", InstanceFlags);
                    IEnumerable prefabRefs = setupSpawnObjects?.GetValue(setup) as IEnumerable;
                    if (prefabRefs == null)
                    {
                        continue;
                    }
                    foreach (object prefabRef in prefabRefs)
                    {
                        if (prefabRef == null)
                        {
                            continue;
                        }
                        PropertyInfo prefabProperty = prefabRef.GetType().GetProperty("Prefab", InstanceFlags);
                        GameObject prefab = prefabProperty?.GetValue(prefabRef, null) as GameObject;
                        if (prefab != null && prefab.GetComponentInChildren(runnerType, true) != null)
                        {
                            templateSetup = setup;
                            templatePrefab = prefab;
                            break;
                        }
                    }
                    if (templatePrefab != null)
                    {
                        break;
                    }
                }
                if (templateSetup == null || templatePrefab == null)
                {
                    return;
                }

                // Read from the template's own type. If that type lacks the field, the build
                // throws before any object is created.
                FieldInfo spawnObjectsField = templateSetup.GetType().GetField("spawnObjects", InstanceFlags);
                if (spawnObjectsField == null)
                {
                    throw new MissingFieldException(templateSetup.GetType().FullName, "spawnObjects");
                }

                // The holder is inactive and survives scene loads. Because the clone is parented
                // under it, the clone stays inactive in the hierarchy even after SetActive(true),
                // yet its own active flag is stored as true.
                _prefabHolder = new GameObject("Fan_CreeperRunner_PrefabHolder");
                _prefabHolder.SetActive(false);
                DontDestroyOnLoad(_prefabHolder);

                GameObject clone = Instantiate(templatePrefab, _prefabHolder.transform);
                clone.name = ClonePrefabName;
                // The announcement and audio silencer are attached before network registration, so
                // they are part of the prefab that gets registered.
                MobSpawnAnnouncement.Attach(clone, "CREEPER");
                OriginalMobAudioSilencer.Attach(clone);
                // Instantiate with a parent keeps the template's local transform, so it is reset
                // here to sit at the holder's origin.
                clone.transform.localPosition = Vector3.zero;
                clone.transform.localRotation = Quaternion.identity;
                clone.SetActive(true);

                // includeInactive is true because the clone is inactive in the hierarchy under its
                // holder. Without it, these lookups would find nothing.
                Component enemyParent = clone.GetComponentInChildren(parentType, true);
                if (enemyParent == null)
                {
                    throw new InvalidOperationException("The Runner prefab has no EnemyParent component.");
                }
                // Only the clone's EnemyParent is renamed. The template prefab listed in
                // AllEnemies keeps its own name.
                SetMember(enemyParent, "enemyName", CloneDisplayName);
                SetMember(enemyParent, "enemyNameLocalized", null);

                Component runner = clone.GetComponentInChildren(runnerType, true);
                if (runner == null)
                {
                    throw new InvalidOperationException("The cloned prefab has no EnemyRunner component.");
                }
                ConfigureCloneVisuals(clone, runner.transform);
                ConfigureCreeperBehavior(clone, runner);

                MethodInfo registerPrefab = networkPrefabsType.GetMethod("RegisterNetworkPrefab", StaticFlags, null, new[] { typeof(string), typeof(GameObject) }, null);
                if (registerPrefab == null)
                {
                    throw new MissingMethodException(networkPrefabsType.FullName, "RegisterNetworkPrefab(string, GameObject)");
                }
                // The returned PrefabRef goes into the copied setup's spawnObjects below. A null
                // return is treated as a failure.
                object clonePrefabRef = registerPrefab.Invoke(null, new object[] { "Enemies/Fan_CreeperRunner", clone });
                if (clonePrefabRef == null)
                {
                    throw new InvalidOperationException("REPOLib did not return a PrefabRef for the clone.");
                }

                // The EnemySetup is copied with Instantiate. Its spawnObjects is then replaced by
                // a new list of the field's own type, holding only the clone's PrefabRef. The copy
                // therefore spawns only the Creeper, and the template's list is not changed.
                UnityEngine.Object cloneSetup = Instantiate((UnityEngine.Object)templateSetup);
                cloneSetup.name = CloneSetupName;
                IList spawnObjects = Activator.CreateInstance(spawnObjectsField.FieldType) as IList;
                if (spawnObjects == null)
                {
                    throw new InvalidOperationException("EnemySetup.spawnObjects is not an IList.");
                }
                spawnObjects.Add(clonePrefabRef);
                spawnObjectsField.SetValue(cloneSetup, spawnObjects);
                // Passes the new setup, paired with its template, to the random-spawn registration
                // under the "Creeper" label.
                RegisterRandomEnemySetup(cloneSetup, templateSetup, "Creeper");

                _cloneSetup = cloneSetup;
                _spawnEnemyMethod = FindSpawnEnemyMethod(enemiesType, templateSetup.GetType());
                if (_spawnEnemyMethod == null)
                {
                    throw new MissingMethodException(enemiesType.FullName, "SpawnEnemy(EnemySetup, Vector3, Quaternion, bool)");
                }
                // Set last, so Update and the menu treat the Creeper as ready only after every
                // step above has succeeded.
                _registered = true;
                Logger.LogInfo("Runner clone prepared: original prefab was cloned; separate network ID is Enemies/Fan_CreeperRunner.");
            }
            catch (Exception ex)
            {
                // _registered is still false at this point, so Update retries the whole build
                // after the next 1.5-second delay.
                Logger.LogError("Could not prepare Runner clone: " + Unwrap(ex));
                CleanupFailedBuild();
            }
        }

        /// <summary>
        /// Follows the same flow as TryBuildClone, using an EnemyHunter template and
        /// "Enemies/Fan_HuntsmanClone" as the network ID. Its Harmony patches are attempted after
        /// the prefab is configured, and none of them can abort the build. Failures go to
        /// CleanupFailedHuntsmanBuild.
        /// </summary>
        private void TryBuildHuntsmanClone()
        {
            try
            {
                Assembly repoLib = FindAssembly("REPOLib");
                if (repoLib == null)
                {
                    return;
                }
                Type enemiesType = repoLib.GetType("REPOLib.Modules.Enemies", false);
                Type networkPrefabsType = repoLib.GetType("REPOLib.Modules.NetworkPrefabs", false);
                Type hunterType = FindLoadedType("EnemyHunter");
                Type parentType = FindLoadedType("EnemyParent");
                if (enemiesType == null || networkPrefabsType == null || hunterType == null || parentType == null)
                {
                    return;
                }

                PropertyInfo allEnemiesProperty = enemiesType.GetProperty("AllEnemies", StaticFlags);
                IEnumerable allEnemies = allEnemiesProperty?.GetValue(null, null) as IEnumerable;
                if (allEnemies == null)
                {
                    return;
                }

                object templateSetup = null;
                GameObject templatePrefab = null;
                foreach (object setup in allEnemies)
                {
                    if (setup == null)
                    {
                        continue;
                    }
                    FieldInfo setupSpawnObjects = setup.GetType().GetField("spawnObjects", InstanceFlags);
                    IEnumerable prefabRefs = setupSpawnObjects?.GetValue(setup) as IEnumerable;
                    if (prefabRefs == null)
                    {
                        continue;
                    }
                    foreach (object prefabRef in prefabRefs)
                    {
                        if (prefabRef == null)
                        {
                            continue;
                        }
                        PropertyInfo prefabProperty = prefabRef.GetType().GetProperty("Prefab", InstanceFlags);
                        GameObject prefab = prefabProperty?.GetValue(prefabRef, null) as GameObject;
                        if (prefab != null && prefab.GetComponentInChildren(hunterType, true) != null)
                        {
                            templateSetup = setup;
                            templatePrefab = prefab;
                            break;
                        }
                    }
                    if (templatePrefab != null)
                    {
                        break;
                    }
                }
                if (templateSetup == null || templatePrefab == null)
                {
                    return;
                }

                FieldInfo spawnObjectsField = templateSetup.GetType().GetField("spawnObjects", InstanceFlags);
                if (spawnObjectsField == null)
                {
                    throw new MissingFieldException(templateSetup.GetType().FullName, "spawnObjects");
                }

                _huntsmanPrefabHolder = new GameObject("Fan_HuntsmanClone_PrefabHolder");
                _huntsmanPrefabHolder.SetActive(false);
                DontDestroyOnLoad(_huntsmanPrefabHolder);

                GameObject clone = Instantiate(templatePrefab, _huntsmanPrefabHolder.transform);
                clone.name = "Fan_HuntsmanClone";
                // Checked first so a template that already carries the marker does not end up with
                // two.
                if (clone.GetComponent<HuntsmanBowDropSourceMarker>() == null)
                {
                    clone.AddComponent<HuntsmanBowDropSourceMarker>();
                }
                MobSpawnAnnouncement.Attach(clone, "SKELETON");
                OriginalMobAudioSilencer.Attach(clone);
                clone.transform.localPosition = Vector3.zero;
                clone.transform.localRotation = Quaternion.identity;
                clone.SetActive(true);

                Component enemyParent = clone.GetComponentInChildren(parentType, true);
                if (enemyParent == null)
                {
                    throw new InvalidOperationException("The Huntsman prefab has no EnemyParent component.");
                }
                SetMember(enemyParent, "enemyName", "HUNTSMAN");
                SetMember(enemyParent, "enemyNameLocalized", null);

                Component hunter = clone.GetComponentInChildren(hunterType, true);
                if (hunter == null)
                {
                    throw new InvalidOperationException("The Huntsman prefab has no EnemyHunter component.");
                }
                ApplyHuntsmanPlayerDamageReduction(hunter, 50);
                ConfigureHuntsmanVisuals(clone, hunter.transform, hunter);
                TryPatchHuntsmanShooting(hunterType);
                TryPatchHuntsmanDeath(hunterType);
                TryPatchHuntsmanDamageFlash(FindLoadedType("EnemyHealth"));

                MethodInfo registerPrefab = networkPrefabsType.GetMethod("RegisterNetworkPrefab", StaticFlags, null, new[] { typeof(string), typeof(GameObject) }, null);
                if (registerPrefab == null)
                {
                    throw new MissingMethodException(networkPrefabsType.FullName, "RegisterNetworkPrefab(string, GameObject)");
                }
                object clonePrefabRef = registerPrefab.Invoke(null, new object[] { "Enemies/Fan_HuntsmanClone", clone });
                if (clonePrefabRef == null)
                {
                    throw new InvalidOperationException("REPOLib did not return a PrefabRef for Huntsman Clone.");
                }

                // Same setup copy as for the Creeper: a fresh spawnObjects list holding only the
                // Huntsman PrefabRef, registered for random spawning under "Skeleton/Huntsman".
                UnityEngine.Object cloneSetup = Instantiate((UnityEngine.Object)templateSetup);
                cloneSetup.name = "Enemy - Huntsman Clone";
                IList spawnObjects = Activator.CreateInstance(spawnObjectsField.FieldType) as IList;
                if (spawnObjects == null)
                {
                    throw new InvalidOperationException("Huntsman EnemySetup.spawnObjects is not an IList.");
                }
                spawnObjects.Add(clonePrefabRef);
                spawnObjectsField.SetValue(cloneSetup, spawnObjects);
                RegisterRandomEnemySetup(cloneSetup, templateSetup, "Skeleton/Huntsman");

                _huntsmanSetup = cloneSetup;
                _huntsmanSpawnEnemyMethod = FindSpawnEnemyMethod(enemiesType, templateSetup.GetType());
                if (_huntsmanSpawnEnemyMethod == null)
                {
                    throw new MissingMethodException(enemiesType.FullName, "SpawnEnemy(EnemySetup, Vector3, Quaternion, bool)");
                }
                // Set last, after SpawnEnemy is resolved. The Huntsman menu button becomes
                // clickable only from this point.
                _huntsmanRegistered = true;
                Logger.LogInfo("Huntsman Clone prepared: original EnemyHunter gameplay retained; imported skeleton mesh, texture, walk and attack clips are used for visuals. Private network ID is Enemies/Fan_HuntsmanClone.");
            }
            catch (Exception ex)
            {
                Logger.LogError("Could not prepare Huntsman Clone: " + Unwrap(ex));
                // Huntsman failures clean up through their own routine, leaving the Creeper state
                // untouched.
                CleanupFailedHuntsmanBuild();
            }
        }
    }
}
