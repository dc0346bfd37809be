/*
 * Turns cloned Runner enemies into fuse-and-explode Creepers and adds the helpers that support
 * them. Harmony patches do three jobs: they skip the Runner slash event on clones, wrap two Runner
 * movement states in a prefix/postfix pair driven by a per-object guard, and rescale speed loads
 * in one state by deltaTime. ConfigureCreeperBehavior attaches the fuse component to the
 * PhotonView's object and seeds it from config values. It also attaches an explosion component
 * copied from an existing EnemyBang. After a spawn, existing players are registered with the
 * clone's vision, and a Huntsman hearing check can run one frame later. Game types are resolved by
 * name through reflection, and each patch installer must run after _harmony is assigned.
 */
using BepInEx;
using BepInEx.Configuration;
using HarmonyLib;
using System;
using System.Collections;
using System.Collections.Generic;
using System.Reflection;
using UnityEngine;

namespace FanRunnerTestClone
{
    public sealed partial class Plugin : BaseUnityPlugin
    {
        /// <summary>
        /// Setting the attempted flag before patching means a failed attempt is never retried, and
        /// every later call returns true whatever the first outcome was.
        /// </summary>
        private bool TryPatchRunnerAttackSlash()
        {
            if (_attackSlashPatchAttempted) return true;
            _attackSlashPatchAttempted = true;
            try
            {
                // The game type is looked up by name at runtime, so a missing type yields a null
                // method and the warning branch rather than an exception.
                Type runnerAnimType = FindLoadedType("EnemyRunnerAnim");
                MethodInfo original = runnerAnimType == null ?
                    null : AccessTools.Method(runnerAnimType, "SfxAttackSlash");
                MethodInfo prefix = AccessTools.Method(
                    typeof(Plugin), nameof(RunnerAttackSlashPrefix));
                if (original == null || prefix == null || _harmony == null)
                {
                    Logger.LogWarning("Could not find EnemyRunnerAnim.SfxAttackSlash. The clone-only slash sound may remain, but its melee damage is still intercepted by StateStuckAttack.");
                    return false;
                }
                // Only a prefix is installed; whether the original body runs is decided per call
                // by RunnerAttackSlashPrefix.
                _harmony.Patch(original, prefix: new HarmonyMethod(prefix));
                Logger.LogInfo("Installed clone-only suppression of the original Runner slash event; the Creeper fuse animation is started by the fuse state instead.");
                return true;
            }
            catch (Exception exception)
            {
                Logger.LogWarning("Could not suppress the Runner slash event: " + exception);
                return false;
            }
        }

        /// <summary>
        /// Harmony skips the original method when a prefix returns false. This returns false only
        /// when the animator's controller belongs to an object carrying CreeperFuseBehavior, so
        /// plain Runners keep their slash event.
        /// </summary>
        private static bool RunnerAttackSlashPrefix(object __instance)
        {
            try
            {
                // The animator is reached through its controller member by reflection; if that
                // member is missing or null, the original event runs unchanged.
                Component controller = GetMemberValue(__instance, "controller") as Component;
                if (controller == null) return true;
                CreeperFuseBehavior behavior =
                    controller.GetComponentInParent<CreeperFuseBehavior>();
                // First the controller's parent chain is searched, then the whole hierarchy under
                // its root including inactive children, because the fuse component sits on the
                // PhotonView object, which need not be an ancestor of the controller.
                if (behavior == null)
                    behavior = controller.transform.root.GetComponentInChildren<CreeperFuseBehavior>(true);
                return behavior == null;
            }
            catch
            {
                // Any reflection failure falls back to running the original method, so an error
                // never silences a non-clone Runner.
                return true;
            }
        }

        /// <summary>
        /// Builds the Creeper fuse on a freshly cloned Runner. It finds the PhotonView, prepares an
        /// explosion component and adds or reuses the fuse behaviour on the same object. It then
        /// passes the current config values and refreshes Photon's RPC lookup.
        /// </summary>
        private void ConfigureCreeperBehavior(GameObject clone, Component runnerController)
        {
            Type photonViewType = FindLoadedType("Photon.Pun.PhotonView");
            Component photonView = photonViewType == null ? null :
                clone.GetComponentInChildren(photonViewType, true);
            // The view is found through a name-based type lookup and then cast to the compiled
            // Photon type; pun stays null when either step fails.
            Photon.Pun.PhotonView pun = photonView as Photon.Pun.PhotonView;
            if (pun == null)
                Logger.LogWarning("The cloned Runner prefab has no PhotonView. Fuse timer and explosion damage will work locally only; multiplayer synchronization is unavailable.");

            // The fuse behaviour lives on the PhotonView's GameObject so its RPC methods sit next
            // to the view that dispatches them; without a view it goes on the clone root.
            GameObject rpcObject = photonView != null ? photonView.gameObject : clone;
            Component nativeExplosion = PrepareNativeExplosionComponent(rpcObject);

            CreeperFuseBehavior behavior = rpcObject.GetComponent<CreeperFuseBehavior>();
            // Reusing an existing component keeps a second configuration pass from stacking two
            // fuse behaviours on one object.
            if (behavior == null) behavior = rpcObject.AddComponent<CreeperFuseBehavior>();
            BakedMeshAnimationPlayer player =
                clone.GetComponentInChildren<BakedMeshAnimationPlayer>(true);
            // Config values are read once here, so later config edits do not reach an already
            // configured clone.
            behavior.Initialize(
                runnerController, player, nativeExplosion, pun, _fuseDistance.Value, _fuseSeconds.Value,
                _explosionRadius.Value, _playerDamage.Value, _knockback.Value, _screenShake.Value);
            if (pun != null)
            {
                // Photon caches the MonoBehaviours it searches for RPC targets, so a component
                // added after that cache was built would not receive RPCs until the cache is
                // refreshed. The method is looked up by reflection with no parameters and skipped
                // if absent.
                MethodInfo refresh = pun.GetType().GetMethod("RefreshRpcMonoBehaviourCache",
                    InstanceFlags, null, Type.EmptyTypes, null);
                if (refresh != null)
                {
                    try { refresh.Invoke(pun, null); }
                    catch (Exception exception)
                    {
                        Logger.LogWarning("Could not refresh Photon RPC cache for Creeper fuse: " + exception.Message);
                    }
                }
            }
            Logger.LogInfo("Configured Creeper attack: activation=" +
                _fuseDistance.Value.ToString("F1") + " m, fuse=" +
                _fuseSeconds.Value.ToString("F1") + " s, AoE radius=" +
                _explosionRadius.Value.ToString("F1") + " m, player damage=" +
                _playerDamage.Value + " once; the Creeper then takes lethal self-damage.");
        }

        /// <summary>
        /// Returns an explosion component on rpcObject whose serialized settings come from the
        /// first EnemyBang that references one. It returns null if the explosion type is missing or
        /// the component cannot be added, and the caller hands that null straight to the fuse
        /// behaviour.
        /// </summary>
        private Component PrepareNativeExplosionComponent(GameObject rpcObject)
        {
            Type explosionType = FindLoadedType("ParticleScriptExplosion");
            if (explosionType == null || rpcObject == null) return null;

            Component source = null;
            Type bangType = FindLoadedType("EnemyBang");
            if (bangType != null)
            {
                // FindObjectsOfTypeAll also returns inactive and asset-level objects, so a
                // template can be found even when no Bang enemy is in the scene.
                UnityEngine.Object[] bangs = Resources.FindObjectsOfTypeAll(bangType);
                // The loop stops at the first EnemyBang whose particleScriptExplosion member is a
                // Component; the order among several Bangs is whatever Unity returns.
                for (int i = 0; i < bangs.Length && source == null; i++)
                {
                    Component candidate = bangs[i] as Component;
                    if (candidate != null)
                        source = GetMemberValue(candidate, "particleScriptExplosion") as Component;
                }
            }

            Component existing = rpcObject.GetComponent(explosionType);
            if (existing == null)
            {
                try { existing = rpcObject.AddComponent(explosionType); }
                catch (Exception exception)
                {
                    Logger.LogWarning("Could not attach native Bang explosion component. The custom fallback flash will still appear: " + exception.Message);
                    return null;
                }
            }

            // Copying is skipped when no template was found, which leaves the added component at
            // its defaults, and when the template is the same instance.
            if (source != null && existing != source)
                CopySerializedFields(source, existing);
            return existing;
        }

        /// <summary>
        /// Copies fields onto a component of the same type by walking from the runtime type up
        /// through each base class. DeclaredOnly makes each level contribute only its own fields,
        /// so no field is visited twice.
        /// </summary>
        private static void CopySerializedFields(Component source, Component destination)
        {
            for (Type type = source.GetType(); type != null; type = type.BaseType)
            {
                FieldInfo[] fields = type.GetFields(InstanceFlags | BindingFlags.DeclaredOnly);
                for (int i = 0; i < fields.Length; i++)
                {
                    FieldInfo field = fields[i];
                    // Static and readonly fields are skipped, as is any field named photonView in
                    // any casing, so the copy keeps its own network view reference.
                    if (field.IsStatic || field.IsInitOnly || string.Equals(field.Name, "photonView", StringComparison.OrdinalIgnoreCase))
                        continue;
                    // Only public fields or those marked SerializeField are copied, which roughly
                    // matches what Unity would have serialized into the template.
                    if (!(field.IsPublic || Attribute.IsDefined(field, typeof(SerializeField))))
                        continue;
                    // Reference-typed values are shared, not cloned, so the destination points at
                    // the template's objects; a field that fails to copy is skipped silently.
                    try { field.SetValue(destination, field.GetValue(source)); }
                    catch { }
                }
            }
        }

        /// <summary>
        /// Runs only on the host or in single player. For each spawned root it finds the Enemy,
        /// then the EnemyVision on the same object, and calls PlayerAdded with every current
        /// player's PhotonView ID.
        /// </summary>
        private void RegisterExistingPlayersWithSpawnedClone(object spawned)
        {
            try
            {
                if (!IsHostOrSinglePlayer()) return;
                // spawned may hold Components or GameObjects; anything that is not enumerable ends
                // the method quietly.
                IEnumerable spawnedList = spawned as IEnumerable;
                if (spawnedList == null) return;

                Type enemyType = FindLoadedType("Enemy");
                Type visionType = FindLoadedType("EnemyVision");
                Type gameDirectorType = FindLoadedType("GameDirector");
                Type pvType = FindLoadedType("Photon.Pun.PhotonView");
                if (enemyType == null || visionType == null || gameDirectorType == null || pvType == null) return;

                // GameDirector's static instance is read by reflection; GetMemberValue returns
                // null on a null director, which the players check below catches.
                object director = GetStaticMember(gameDirectorType, "instance");
                IEnumerable players = GetMemberValue(director, "PlayerList") as IEnumerable;
                if (players == null) return;
                MethodInfo playerAdded = visionType.GetMethod("PlayerAdded", InstanceFlags, null, new Type[] { typeof(int) }, null);
                if (playerAdded == null) return;

                foreach (object item in spawnedList)
                {
                    Component root = item as Component;
                    // A bare GameObject entry is converted to its transform so both entry kinds
                    // share the GetComponentInChildren search.
                    if (root == null && item is GameObject rootObject) root = rootObject.transform;
                    if (root == null) continue;
                    Component enemy = root.GetComponentInChildren(enemyType, true);
                    Component vision = enemy == null ? null : enemy.GetComponent(visionType);
                    if (vision == null) continue;

                    FieldInfo triggeredField = visionType.GetField("VisionTriggered", InstanceFlags);
                    // VisionTriggered is treated as a dictionary keyed by view ID; if it is absent
                    // or not an IDictionary, every player is passed to PlayerAdded.
                    IDictionary triggered = triggeredField == null ? null : triggeredField.GetValue(vision) as IDictionary;
                    foreach (object playerObject in players)
                    {
                        Component player = playerObject as Component;
                        if (player == null) continue;
                        Component playerPv = player.GetComponent(pvType);
                        if (playerPv == null) continue;
                        PropertyInfo viewIdProperty = pvType.GetProperty("ViewID", InstanceFlags);
                        object viewIdObject = viewIdProperty == null ? null : viewIdProperty.GetValue(playerPv, null);
                        if (!(viewIdObject is int viewId)) continue;
                        // View IDs already present as keys are skipped, so a player the vision
                        // component already tracks is not added a second time.
                        if (triggered != null && triggered.Contains(viewId)) continue;
                        // A failure for one player is swallowed, so the rest of the list is still
                        // registered.
                        try { playerAdded.Invoke(vision, new object[] { viewId }); }
                        catch { }
                    }
                }
            }
            catch (Exception exception)
            {
                Logger.LogWarning("Could not refresh the Creeper clone's existing player vision registrations: " + exception.Message);
            }
        }
        /// <summary>
        /// Coroutine wrapper: yielding null resumes on the next frame, giving the spawned objects
        /// one frame to set up before the check reads their state.
        /// </summary>
        private IEnumerator VerifyHuntsmanNativeHearingNextFrame(object spawned)
        {
            yield return null;
            VerifyHuntsmanNativeHearing(spawned);
        }

        /// <summary>
        /// Diagnostic only: for each spawned root that contains an EnemyHunter, it logs whether the
        /// Enemy's investigate state is wired up. Nothing is changed in either case.
        /// </summary>
        private void VerifyHuntsmanNativeHearing(object spawned)
        {
            try
            {
                IEnumerable list = spawned as IEnumerable;
                Type enemyType = FindLoadedType("Enemy");
                Type hunterType = FindLoadedType("EnemyHunter");
                Type investigateType = FindLoadedType("EnemyStateInvestigate");
                if (list == null || enemyType == null || hunterType == null || investigateType == null)
                {
                    Logger.LogWarning("Huntsman native sound-component check could not resolve Enemy/EnemyHunter/EnemyStateInvestigate types.");
                    return;
                }

                // The handler lookup is done once and reused for every spawned item.
                MethodInfo investigateHandler = hunterType.GetMethod("OnInvestigate", InstanceFlags);
                foreach (object item in list)
                {
                    Component root = item as Component;
                    if (root == null && item is GameObject rootObject) root = rootObject.transform;
                    if (root == null || root.GetComponentInChildren(hunterType, true) == null) continue;

                    Component enemy = root.GetComponentInChildren(enemyType, true);
                    Component stateInvestigate = enemy == null ? null : enemy.GetComponent(investigateType);
                    // Enemy's cached StateInvestigate and HasStateInvestigate members are read by
                    // reflection; a missing member reads as null, which makes the flag false.
                    Component cached = GetMemberValue(enemy, "StateInvestigate") as Component;
                    object hasStateInvestigateValue = GetMemberValue(enemy, "HasStateInvestigate");
                    bool hasStateInvestigate = hasStateInvestigateValue is bool flag && flag;
                    Behaviour stateBehavior = stateInvestigate as Behaviour;
                    bool stateActive = stateBehavior != null && stateBehavior.isActiveAndEnabled;
                    // All five conditions must hold for the success log: the component exists,
                    // Enemy caches that same instance, the flag is true, the component is active
                    // and enabled, and OnInvestigate exists.
                    if (stateInvestigate != null && cached == stateInvestigate &&
                        hasStateInvestigate && stateActive && investigateHandler != null)
                    {
                        Logger.LogInfo("Huntsman native sound path present: EnemyStateInvestigate is active and cached by Enemy; EnemyHunter.OnInvestigate exists. No custom sight or sound logic was applied.");
                    }
                    else
                    {
                        Logger.LogWarning("Huntsman native sound-path check incomplete: " +
                            "EnemyStateInvestigate=" + (stateInvestigate != null) +
                            ", cached=" + (cached == stateInvestigate) +
                            ", HasStateInvestigate=" + hasStateInvestigate +
                            ", active=" + stateActive +
                            ", EnemyHunter.OnInvestigate=" + (investigateHandler != null) +
                            ". The mod does not replace or force the vanilla sound system.");
                    }
                }
            }
            catch (Exception exception)
            {
                Logger.LogWarning("Huntsman native sound-path verification failed: " + Unwrap(exception));
            }
        }

        /// <summary>
        /// Reads a named instance member by reflection, trying a field before a property, so a
        /// field wins over a property with the same name. A null instance or a missing member
        /// yields null.
        /// </summary>
        private static object GetMemberValue(object instance, string name)
        {
            if (instance == null) return null;
            Type type = instance.GetType();
            FieldInfo field = type.GetField(name, InstanceFlags);
            if (field != null) return field.GetValue(instance);
            PropertyInfo property = type.GetProperty(name, InstanceFlags);
            return property == null ? null : property.GetValue(instance, null);
        }

        /// <summary>
        /// Adds a trigger BoxCollider as a child of the Enemy object and hands it to a follower
        /// that tracks the visible body. The original physical colliders are untouched. On any
        /// exception it returns null.
        /// </summary>
        private BoxCollider CreateVisualDamageProxy(GameObject clone, Component enemyComponent, Transform visualFollowTransform, Bounds worldBounds)
        {
            try
            {
                int enemyLayer = LayerMask.NameToLayer("Enemy");
                // NameToLayer returns -1 when no layer has that name, and only then is the layer
                // taken from the clone's own colliders.
                int layer = enemyLayer >= 0 ? enemyLayer : FindMostCommonEnemyColliderLayer(clone, enemyComponent);
                // The world-space render bounds are converted into the followed transform's local
                // space, because the follower is given a center and size relative to that
                // transform.
                Bounds localBounds = ConvertWorldBoundsToLocal(worldBounds, visualFollowTransform);
                GameObject proxy = new GameObject("Fan_RunnerTestClone_VisualDamageProxy");
                proxy.layer = layer;
                // Passing false keeps the proxy's local position, rotation and scale at identity
                // under the Enemy rather than preserving a world pose.
                proxy.transform.SetParent(enemyComponent.transform, false);
                BoxCollider box = proxy.AddComponent<BoxCollider>();
                box.isTrigger = true;
                box.center = Vector3.zero;
                VisualDamageHitboxFollower follower = proxy.AddComponent<VisualDamageHitboxFollower>();
                follower.Initialize(
                    visualFollowTransform,
                    localBounds.center,
                    localBounds.size * 1.08f,
                    box);
                Logger.LogInfo("Created visual body damage proxy. Layer=" + layer +
                    " (" + LayerMask.LayerToName(layer) + "), size=" +
                    localBounds.size.ToString("F2") + ", linked Enemy=" + enemyComponent.name +
                    ". Trigger collider follows the visible Creeper body without changing the original physical colliders.");
                return box;
            }
            catch (Exception exception)
            {
                Logger.LogWarning("Could not create visual damage proxy: " + exception.Message);
                return null;
            }
        }

        /// <summary>
        /// Returns the layer used by the most enabled, non-trigger colliders under the clone,
        /// including colliders on inactive children. With no such colliders it returns the Enemy
        /// object's layer, or the clone's layer when there is no Enemy.
        /// </summary>
        private static int FindMostCommonEnemyColliderLayer(GameObject clone, Component enemyComponent)
        {
            Dictionary<int, int> counts = new Dictionary<int, int>();
            Collider[] colliders = clone.GetComponentsInChildren<Collider>(true);
            for (int i = 0; i < colliders.Length; i++)
            {
                Collider collider = colliders[i];
                if (collider == null || !collider.enabled || collider.isTrigger) continue;
                // TryGetValue leaves count at 0 for a new layer, so the first collider on a layer
                // stores 1.
                counts.TryGetValue(collider.gameObject.layer, out int count);
                counts[collider.gameObject.layer] = count + 1;
            }
            int bestLayer = enemyComponent != null ? enemyComponent.gameObject.layer : clone.layer;
            int best = -1;
            foreach (KeyValuePair<int, int> pair in counts)
            {
                // The comparison is strict, so on a tie the layer met first in dictionary
                // enumeration wins. For example, three colliders on layer 9 and one on layer 0
                // gives 9.
                if (pair.Value > best) { bestLayer = pair.Key; best = pair.Value; }
            }
            return bestLayer;
        }

        /// <summary>
        /// Converts a world axis-aligned box into the smallest box aligned to target's local axes
        /// that holds all eight corners. Transforming only min and max would give a wrong box once
        /// target is rotated or has negative scale.
        /// </summary>
        private static Bounds ConvertWorldBoundsToLocal(Bounds worldBounds, Transform target)
        {
            Vector3 min = worldBounds.min;
            Vector3 max = worldBounds.max;
            Vector3[] corners = new Vector3[]
            {
                new Vector3(min.x,min.y,min.z), new Vector3(min.x,min.y,max.z),
                new Vector3(min.x,max.y,min.z), new Vector3(min.x,max.y,max.z),
                new Vector3(max.x,min.y,min.z), new Vector3(max.x,min.y,max.z),
                new Vector3(max.x,max.y,min.z), new Vector3(max.x,max.y,max.z)
            };
            // The result starts as the first corner with zero size, not at the origin, so
            // Encapsulate never drags the origin into the box.
            Bounds result = new Bounds(target.InverseTransformPoint(corners[0]), Vector3.zero);
            for (int i = 1; i < corners.Length; i++)
                result.Encapsulate(target.InverseTransformPoint(corners[i]));
            return result;
        }

        /// <summary>
        /// Installs the movement guard at most once, using the same attempted-flag pattern as the
        /// slash patch. StateAttackPlayerOver gets a prefix, a postfix and the speed transpiler.
        /// StateAttackPlayerBackToNavMesh gets only the prefix and postfix, and only if it exists.
        /// </summary>
        private bool TryPatchRunnerOverMovement(Type runnerType)
        {
            if (_movementPatchAttempted) return true;
            _movementPatchAttempted = true;
            try
            {
                MethodInfo original = AccessTools.Method(runnerType, "StateAttackPlayerOver");
                MethodInfo backOriginal = AccessTools.Method(runnerType, "StateAttackPlayerBackToNavMesh");
                MethodInfo transpiler = AccessTools.Method(typeof(Plugin), nameof(SmoothAttackOverMovementTranspiler));
                MethodInfo prefix = AccessTools.Method(typeof(Plugin), nameof(RunnerMovementCollisionPrefix));
                MethodInfo postfix = AccessTools.Method(typeof(Plugin), nameof(RunnerMovementCollisionPostfix));
                // The return-to-NavMesh method is not required here; only the over-navigation
                // method and the three patch methods are.
                if (original == null || transpiler == null || prefix == null || postfix == null || _harmony == null)
                {
                    Logger.LogWarning("Runner over-navigation movement guard could not find its target methods. Original movement remains active.");
                    return false;
                }
                // The same HarmonyMethod wrappers are shared by both targets, so the guard sees an
                // identical begin/resolve pair around each of the two states.
                HarmonyMethod prefixMethod = new HarmonyMethod(prefix);
                HarmonyMethod postfixMethod = new HarmonyMethod(postfix);
                _harmony.Patch(original, prefix: prefixMethod, postfix: postfixMethod,
                    transpiler: new HarmonyMethod(transpiler));
                if (backOriginal != null)
                {
                    _harmony.Patch(backOriginal, prefix: prefixMethod, postfix: postfixMethod);
                    Logger.LogInfo("Installed per-call clone-only movement bounds and non-allocating world collision guard for Runner over-navigation and NavMesh return.");
                }
                else
                    Logger.LogWarning("Could not find StateAttackPlayerBackToNavMesh; bounded movement guard only covers StateAttackPlayerOver.");
                return true;
            }
            catch (Exception exception)
            {
                Logger.LogWarning("Could not install Runner movement bounds/collision guard: " + exception);
                return false;
            }
        }

        /// <summary>
        /// Runs before either patched state method. Only Runner instances carrying a
        /// RunnerWorldCollisionGuard are affected, and the guard is told which state is stepping
        /// through the original method's name, or an empty string when Harmony supplies none.
        /// </summary>
        private static void RunnerMovementCollisionPrefix(object __instance,
            MethodBase __originalMethod)
        {
            try
            {
                Component component = __instance as Component;
                if (component == null) return;
                RunnerWorldCollisionGuard guard = component.GetComponent<RunnerWorldCollisionGuard>();
                if (guard != null) guard.BeginMovementStep(__originalMethod == null ? string.Empty : __originalMethod.Name);
            }
            catch (Exception exception)
            {
                Debug.LogWarning("[RunnerTestClone] Could not capture clone movement step: " + exception.Message);
            }
        }

        /// <summary>
        /// Runs after the patched state method and lets the same guard resolve the movement the
        /// original code just made, which completes the pair started in the prefix.
        /// </summary>
        private static void RunnerMovementCollisionPostfix(object __instance)
        {
            try
            {
                Component component = __instance as Component;
                if (component == null) return;
                RunnerWorldCollisionGuard guard = component.GetComponent<RunnerWorldCollisionGuard>();
                // Errors are logged and swallowed so a guard problem never throws out of the
                // game's state update.
                if (guard != null) guard.ResolveAfterMovement();
            }
            catch (Exception exception)
            {
                Debug.LogWarning("[RunnerTestClone] Clone movement guard failed safely: " + exception.Message);
            }
        }

        /// <summary>
        /// Appends a multiply by Time.deltaTime after each load of EnemyRunner.agentSpeed in the
        /// patched method, so the loaded value becomes a per-frame distance. For example, a speed
        /// of 5 at a deltaTime of 0.02 yields 0.1.
        /// </summary>
        private static IEnumerable<CodeInstruction> SmoothAttackOverMovementTranspiler(IEnumerable<CodeInstruction> instructions)
        {
            List<CodeInstruction> codes = new List<CodeInstruction>(instructions);
            Type runnerType = AccessTools.TypeByName("EnemyRunner");
            FieldInfo speedField = runnerType == null ? null : AccessTools.Field(runnerType, "agentSpeed");
            MethodInfo deltaGetter = AccessTools.PropertyGetter(typeof(Time), nameof(Time.deltaTime));
            // If the field or the getter cannot be resolved, every instruction is passed through
            // unchanged.
            if (speedField == null || deltaGetter == null)
            {
                for (int index = 0; index < codes.Count; index++) yield return codes[index];
                yield break;
            }

            for (int index = 0; index < codes.Count; index++)
            {
                CodeInstruction instruction = codes[index];
                yield return instruction;
                // This affects every read of agentSpeed in the method, not just one, because the
                // check runs on each instruction.
                if (instruction.opcode == System.Reflection.Emit.OpCodes.Ldfld && Equals(instruction.operand, speedField))
                {
                    // A load already followed directly by a deltaTime call is left alone so the
                    // value is not scaled twice; only the very next instruction is inspected.
                    bool alreadyScaled = index + 1 < codes.Count &&
                        (codes[index + 1].opcode == System.Reflection.Emit.OpCodes.Call ||
                         codes[index + 1].opcode == System.Reflection.Emit.OpCodes.Callvirt) &&
                        Equals(codes[index + 1].operand, deltaGetter);
                    if (!alreadyScaled)
                    {
                        yield return new CodeInstruction(System.Reflection.Emit.OpCodes.Call, deltaGetter);
                        yield return new CodeInstruction(System.Reflection.Emit.OpCodes.Mul);
                    }
                }
            }
        }

        /// <summary>
        /// Unions the world bounds of every MeshRenderer and SkinnedMeshRenderer with a usable
        /// size; other renderer kinds, such as particle renderers, are ignored. It returns false
        /// with zero bounds when none qualify.
        /// </summary>
        private static bool TryGetBodyRendererBounds(Renderer[] renderers, out Bounds bounds)
        {
            bool found = false;
            bounds = new Bounds(Vector3.zero, Vector3.zero);
            if (renderers == null) return false;
            for (int index = 0; index < renderers.Length; index++)
            {
                Renderer renderer = renderers[index];
                if (renderer == null) continue;
                if (!(renderer is MeshRenderer || renderer is SkinnedMeshRenderer)) continue;
                Bounds candidate = renderer.bounds;
                // A squared diagonal below 0.000001 means a diagonal under 0.001, so such
                // effectively empty renderers are skipped.
                if (candidate.size.sqrMagnitude < 0.000001f) continue;
                // The first valid renderer seeds the result, so the zero-size starting bounds at
                // the origin never enter the union.
                if (!found) { bounds = candidate; found = true; }
                else bounds.Encapsulate(candidate);
            }
            return found;
        }

        /// <summary>
        /// Does the same as TryGetBodyRendererBounds but leaves out held equipment, judged by the
        /// renderer's GameObject name.
        /// </summary>
        private static bool TryGetVisualBodyRendererBounds(Renderer[] renderers, out Bounds bounds)
        {
            bool found = false;
            bounds = new Bounds(Vector3.zero, Vector3.zero);
            if (renderers == null) return false;
            for (int index = 0; index < renderers.Length; index++)
            {
                Renderer renderer = renderers[index];
                if (renderer == null) continue;
                if (!(renderer is MeshRenderer || renderer is SkinnedMeshRenderer)) continue;
                string rendererName = renderer.gameObject != null ? renderer.gameObject.name : string.Empty;
                // This is a case-insensitive substring test, so any object name that merely
                // contains one of these words is excluded as well.
                if (rendererName.IndexOf("sword", StringComparison.OrdinalIgnoreCase) >= 0 ||
                    rendererName.IndexOf("weapon", StringComparison.OrdinalIgnoreCase) >= 0 ||
                    rendererName.IndexOf("bow", StringComparison.OrdinalIgnoreCase) >= 0 ||
                    rendererName.IndexOf("arrow", StringComparison.OrdinalIgnoreCase) >= 0 ||
                    rendererName.IndexOf("quiver", StringComparison.OrdinalIgnoreCase) >= 0) continue;

                Bounds candidate = renderer.bounds;
                if (candidate.size.sqrMagnitude < 0.000001f) continue;
                if (!found) { bounds = candidate; found = true; }
                else bounds.Encapsulate(candidate);
            }
            return found;
        }

        /// <summary>
        /// Prefers the PlayerAvatar's static instance and only then scans the scene with
        /// FindObjectOfType, which returns the first active match or null.
        /// </summary>
        private static Component GetLocalPlayerAvatar()
        {
            Type avatarType = FindLoadedType("PlayerAvatar");
            if (avatarType == null) return null;
            Component typedInstance = GetStaticMember(avatarType, "instance") as Component;
            if (typedInstance != null) return typedInstance;
            return UnityEngine.Object.FindObjectOfType(avatarType) as Component;
        }

        private static bool IsHostOrSinglePlayer()
        {
            // Prefer the game's own static helper; fall back to Photon only if needed.
            Type semiFunc = FindLoadedType("SemiFunc");
            if (semiFunc != null)
            {
                MethodInfo method = semiFunc.GetMethod("IsMasterClientOrSingleplayer", StaticFlags);
                if (method != null)
                {
                    try
                    {
                        // Only a bool result is trusted; a non-bool return, a missing method or an
                        // exception drops through to the Photon check.
                        object value = method.Invoke(null, null);
                        if (value is bool isHost) return isHost;
                    }
                    catch (Exception exception)
                    {
                        Debug.LogWarning("[CreeperRunner] SemiFunc host check failed; using Photon fallback: " + Unwrap(exception));
                    }
                }
            }
            // Outside a room the game counts as single player and this returns true. If Photon
            // itself throws, the answer is false, so host-only work is skipped.
            try { return !Photon.Pun.PhotonNetwork.InRoom || Photon.Pun.PhotonNetwork.IsMasterClient; }
            catch { return false; }
        }

        /// <summary>
        /// Shows a three-second mission message in one colour for both colour arguments; a missing
        /// UI type, instance or method, or any failure, shows nothing and logs nothing.
        /// </summary>
        private void ShowMissionText(string message, Color color)
        {
            try
            {
                Type missionType = FindLoadedType("MissionUI");
                if (missionType == null) return;
                object instance = GetStaticMember(missionType, "instance");
                if (instance == null) return;
                MethodInfo method = missionType.GetMethod("MissionText", InstanceFlags,
                    null, new Type[] { typeof(string), typeof(Color), typeof(Color), typeof(float) }, null);
                if (method != null) method.Invoke(instance, new object[] { message, color, color, 3f });
            }
            catch { }
        }

        /// <summary>
        /// Shows the name in upper case followed by HAS SPAWNED, in yellow with a dark outline, for
        /// four seconds; for example "Creeper" becomes "CREEPER HAS SPAWNED". A null name throws
        /// inside the try and is only logged.
        /// </summary>
        internal static void ShowMobSpawnAnnouncement(string mobName)
        {
            try
            {
                Type missionType = FindLoadedType("MissionUI");
                if (missionType == null) return;
                object instance = GetStaticMember(missionType, "instance");
                if (instance == null) return;

                MethodInfo method = missionType.GetMethod("MissionText", InstanceFlags,
                    null, new Type[] { typeof(string), typeof(Color), typeof(Color), typeof(float) }, null);
                if (method == null) return;

                Color textColor = new Color(1f, 0.86f, 0.12f, 1f);
                Color outlineColor = new Color(0.18f, 0.12f, 0.02f, 1f);
                method.Invoke(instance, new object[] { mobName.ToUpperInvariant() + " HAS SPAWNED", textColor, outlineColor, 4f });
                Debug.Log("[CreeperRunner/Spawn] " + mobName + " spawn announcement displayed.");
            }
            catch (Exception exception)
            {
                Debug.LogWarning("[CreeperRunner/Spawn] Could not display spawn announcement: " + Unwrap(exception));
            }
        }

        /// <summary>
        /// Static counterpart of GetMemberValue: a field is tried before a property, and a missing
        /// member yields null. There is no null check on type, so callers pass a type they have
        /// already resolved.
        /// </summary>
        private static object GetStaticMember(Type type, string name)
        {
            FieldInfo field = type.GetField(name, StaticFlags);
            if (field != null) return field.GetValue(null);
            PropertyInfo property = type.GetProperty(name, StaticFlags);
            return property == null ? null : property.GetValue(null, null);
        }

        /// <summary>
        /// Writes a named instance member, trying a field first. A property is written only when it
        /// has a setter, and a missing member or null instance is ignored.
        /// </summary>
        private static void SetMember(object instance, string name, object value)
        {
            if (instance == null) return;
            Type type = instance.GetType();
            FieldInfo field = type.GetField(name, InstanceFlags);
            if (field != null) { field.SetValue(instance, value); return; }
            PropertyInfo property = type.GetProperty(name, InstanceFlags);
            if (property != null && property.CanWrite) property.SetValue(instance, value, null);
        }

        /// <summary>
        /// Non-generic ICollection covers arrays and lists. Other types fall back to a reflective
        /// Count property, as with a HashSet, which implements only the generic collection
        /// interface. Anything else, or a non-int Count, counts as 0.
        /// </summary>
        private static int GetCollectionCount(object value)
        {
            if (value == null) return 0;
            if (value is ICollection collection) return collection.Count;
            PropertyInfo count = value.GetType().GetProperty("Count", InstanceFlags);
            object result = count == null ? null : count.GetValue(value, null);
            return result is int intCount ? intCount : 0;
        }

        /// <summary>
        /// Searches every assembly loaded in the current AppDomain for the type and returns the
        /// first match. The name must be namespace-qualified, and a missing type gives null instead
        /// of throwing. Each call scans all assemblies again, since nothing is cached.
        /// </summary>
        private static Type FindLoadedType(string fullName)
        {
            foreach (Assembly assembly in AppDomain.CurrentDomain.GetAssemblies())
            {
                Type found = assembly.GetType(fullName, false);
                if (found != null) return found;
            }
            return null;
        }
    }

}
