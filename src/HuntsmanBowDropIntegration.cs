/*
 * Replaces the model of a sellable enemy drop that appears where a marked Huntsman dies with a bow
 * mesh loaded from an OBJ file, while the drop's own ValuableObject component, physics body and
 * value stay in place. Initialize stores the path and tries to build a hidden template, and Update
 * retries that every 5 seconds until it succeeds. NotifyHuntsmanDeath records the valuables that
 * already exist, the starting value of the spawnValuableCurrent counter and several likely spawn
 * positions. Update then converts, nearest first, as many new nearby valuables as that counter has
 * grown. NotifyHuntsmanSpawn cancels tracking for the same marker, and all game types and members
 * are reached by name through reflection.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using UnityEngine;
namespace FanRunnerTestClone
{
    internal static class HuntsmanBowDropIntegration
    {
        /// <summary>
        /// A valuable counts as near a death if it lies within this distance of any recorded
        /// origin; the check compares squared distances, so the real threshold is 14.0625.
        /// </summary>
        private const float SearchRadius = 3.75f;
        /// <summary>
        /// A pending death is dropped after 7 seconds of unscaled time whether or not anything was
        /// converted; its debounce entry lasts one second longer, 8 seconds in all.
        /// </summary>
        private const float PendingLifetime = 7f;
        /// <summary>
        /// Once every expected drop is converted, tracking continues until this many seconds after
        /// the first conversion before the record is removed.
        /// </summary>
        private const float KeepScanningAfterFirstDrop = 0.65f;
        private const float ScanInterval = 0.1f;
        /// <summary>
        /// The bow's longest side is scaled to this size; for example, template bounds whose
        /// largest side is 2.0 give a scale of 0.31.
        /// </summary>
        private const float TargetModelSize = 0.62f;
        private static string _objPath;
        private static Type _valuableObjectType;
        /// <summary>
        /// Stays null until a load fully succeeds; while it is null, Update keeps retrying and no
        /// death is tracked or converted.
        /// </summary>
        private static GameObject _visualTemplate;
        /// <summary>
        /// Measured with the template at the origin with identity rotation and scale, then reused
        /// for scaling, centring and the fitted box collider.
        /// </summary>
        private static Bounds _visualTemplateBounds;
        private static float _nextScan;
        /// <summary>
        /// Set 5 seconds ahead at the start of every attempt, so a failing load is retried at most
        /// once per 5 seconds.
        /// </summary>
        private static float _nextInitializeAttempt;
        private static bool _missingAssetWarningLogged;
        private static bool _missingValuableTypeWarningLogged;
        /// <summary>
        /// ReadMember adds DeclaredOnly to these flags so that each level of the type hierarchy is
        /// searched on its own while it walks base types, which lets it reach private members
        /// declared in base classes.
        /// </summary>
        private static readonly BindingFlags MemberFlags = BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic;
        private static readonly List<PendingDeath> Pending = new List<PendingDeath>();
        /// <summary>
        /// Keyed by the source marker's instance ID and holding the unscaled time at which its
        /// debounce ends; a repeated death notice for the same marker before then is ignored.
        /// </summary>
        private static readonly Dictionary<int, float> RecentHuntsmanDeaths = new Dictionary<int, float>();

        private sealed class PendingDeath
        {
            /// <summary>
            /// The source marker's instance ID, which NotifyHuntsmanSpawn uses to cancel this
            /// record.
            /// </summary>
            public int HuntsmanId;
            /// <summary>
            /// May be null, in which case ReadInt returns 0 for the counter on every scan.
            /// </summary>
            public Component EnemyHealth;
            public int InitialSpawnValuableCurrent;
            public int ConvertedCount;
            public float ExpiresAt;
            /// <summary>
            /// A snapshot taken at death time, so valuables that already existed near the body are
            /// never converted.
            /// </summary>
            public readonly HashSet<int> ExistingValuableIds = new HashSet<int>();
            /// <summary>
            /// Positions are kept unique to within 0.01 units by AddOrigin.
            /// </summary>
            public readonly List<Vector3> Origins = new List<Vector3>();
            /// <summary>
            /// -1 means nothing has been converted yet for this death.
            /// </summary>
            public float FirstDropFoundAt = -1f;
        }

        /// <summary>
        /// Stores the path and makes an immediate load attempt; until this runs, the path is empty
        /// and every retry from Update only logs the missing-asset warning once.
        /// </summary>
        internal static void Initialize(string objPath)
        {
            _objPath = objPath;
            TryInitialize();
        }

        /// <summary>
        /// Meant to be called every frame; it handles load retries, debounce cleanup and throttled
        /// scanning.
        /// </summary>
        internal static void Update()
        {
            if (_visualTemplate == null && Time.unscaledTime >= _nextInitializeAttempt)
                TryInitialize();
            if (RecentHuntsmanDeaths.Count > 0)
            {
                List<int> expired = null;
                foreach (KeyValuePair<int, float> pair in RecentHuntsmanDeaths)
                {
                    // An entry is kept while the current time is at or below its end time and
                    // removed only after that.
                    if (Time.unscaledTime <= pair.Value)
                        continue;
                    // The list is created only when something has expired, and keys are removed
                    // after the loop because changing a Dictionary during enumeration throws.
                    if (expired == null)
                        expired = new List<int>();
                    expired.Add(pair.Key);
                }
                if (expired != null)
                {
                    for (int i = 0; i < expired.Count; i++)
                        RecentHuntsmanDeaths.Remove(expired[i]);
                }
            }

            // Scanning needs a loaded template, a resolved ValuableObject type and at least one
            // pending death, and runs at most once per ScanInterval.
            if (_visualTemplate == null || _valuableObjectType == null || Pending.Count == 0 || Time.unscaledTime < _nextScan)
                return;
            _nextScan = Time.unscaledTime + ScanInterval;

            // One scene scan is shared by every pending death in this pass.
            Component[] valuables = FindValuableObjects();
            // Iterates backwards so that RemoveAt during the loop does not skip the following
            // record.
            for (int p = Pending.Count - 1; p >= 0; p--)
            {
                PendingDeath pending = Pending[p];
                int currentCount = ReadInt(pending.EnemyHealth, "spawnValuableCurrent");
                // The number of drops to convert is the counter's growth since death; for example,
                // a start of 3 and a current value of 5 give 2, and a counter that falls below its
                // start gives 0.
                int expectedNewValuables = Mathf.Max(0, currentCount - pending.InitialSpawnValuableCurrent);

                if (expectedNewValuables > pending.ConvertedCount)
                {
                    List<Component> candidates = new List<Component>();
                    for (int i = 0; i < valuables.Length; i++)
                    {
                        Component valuable = valuables[i];
                        if (valuable == null)
                            continue;
                        int instanceId = valuable.GetInstanceID();
                        // Skips valuables from the death-time snapshot, ones that already carry
                        // the bow, ones too far from every origin and ones whose names fail the
                        // heuristic.
                        if (pending.ExistingValuableIds.Contains(instanceId)) continue;
                        if (valuable.GetComponent<HuntsmanBowVisualAppliedMarker>() != null) continue;
                        if (!IsNearHuntsmanDeath(valuable.transform.position, pending.Origins)) continue;
                        if (!LooksLikeEnemyValuable(valuable)) continue;
                        candidates.Add(valuable);
                    }
                    // Sorted by squared distance to the nearest origin, so the closest new
                    // valuables are converted first.
                    candidates.Sort((a, b) => SqrDistanceToNearestOrigin(a.transform.position, pending.Origins).CompareTo(SqrDistanceToNearestOrigin(b.transform.position, pending.Origins)));

                    int remaining = expectedNewValuables - pending.ConvertedCount;
                    for (int i = 0; i < candidates.Count && remaining > 0; i++)
                    {
                        // A failed replacement does not count; the loop moves on to the next
                        // candidate while drops are still owed.
                        if (!ReplaceValuableVisual(candidates[i]))
                            continue;
                        pending.ConvertedCount++;
                        remaining--;
                        if (pending.FirstDropFoundAt < 0f)
                            pending.FirstDropFoundAt = Time.unscaledTime;
                        Debug.Log("[CreeperRunner] Replaced one native Huntsman essence drop with the bow visual. The original ValuableObject and its value were preserved.");
                    }
                }

                // For example, if the first conversion happened at t=10.0 and every expected drop
                // is done, the record ends at t=10.65; if the counter never grows, expected stays
                // 0 and only expiry removes the record.
                bool done = expectedNewValuables > 0 && pending.ConvertedCount >= expectedNewValuables &&
                            pending.FirstDropFoundAt >= 0f && Time.unscaledTime >= pending.FirstDropFoundAt + KeepScanningAfterFirstDrop;
                bool expired = Time.unscaledTime >= pending.ExpiresAt;
                if (done || expired)
                {
                    // Reaching this point with nothing converted means the death expired without a
                    // match, so the drop was left as it was.
                    if (pending.ConvertedCount == 0)
                        Debug.LogWarning($"[CreeperRunner] No confirmed new Huntsman ValuableObject was converted near the death position (spawnValuableCurrent {pending.InitialSpawnValuableCurrent} -> {currentCount}); vanilla drop was left unchanged.");
                    Pending.RemoveAt(p);
                }
            }
        }

        /// <summary>
        /// Starts tracking one death of a marked Huntsman; deaths reported before the template and
        /// ValuableObject type are loaded are not tracked at all.
        /// </summary>
        internal static void NotifyHuntsmanDeath(Component huntsman)
        {
            if (huntsman == null || !IsManagedHuntsman(huntsman)) return;
            if (_visualTemplate == null || _valuableObjectType == null) return;

            HuntsmanBowDropSourceMarker sourceMarker = huntsman.GetComponentInParent<HuntsmanBowDropSourceMarker>();
            if (sourceMarker == null)
                return;

            // Uses the marker's ID instead of the reporting component's ID, so every component
            // under the same marker shares one debounce entry and one pending record.
            int huntsmanId = sourceMarker.GetInstanceID();
            if (RecentHuntsmanDeaths.TryGetValue(huntsmanId, out float recentExpires) && Time.unscaledTime <= recentExpires)
                return;
            RecentHuntsmanDeaths[huntsmanId] = Time.unscaledTime + PendingLifetime + 1f;

            PendingDeath pending = new PendingDeath();
            pending.HuntsmanId = huntsmanId;
            pending.ExpiresAt = Time.unscaledTime + PendingLifetime;
            pending.EnemyHealth = ResolveEnemyHealth(huntsman);
            // The counter's value at death is the baseline that Update subtracts from.
            pending.InitialSpawnValuableCurrent = ReadInt(pending.EnemyHealth, "spawnValuableCurrent");

            // Origins gather the Huntsman, its enemy object, any CustomValuableSpawnTransform and
            // CenterTransform, and the EnemyParent with its own transforms, because the drop may
            // spawn at any of these points.
            AddOrigin(pending.Origins, huntsman.transform.position);
            Component enemy = ReadMember(huntsman, "enemy") as Component;
            if (enemy != null)
            {
                AddOrigin(pending.Origins, enemy.transform.position);
                AddOrigin(pending.Origins, ReadMember(enemy, "CustomValuableSpawnTransform") as Transform);
                AddOrigin(pending.Origins, ReadMember(enemy, "CenterTransform") as Transform);
            }
            Type enemyParentType = FindLoadedType("EnemyParent");
            Component parent = FindInParents(huntsman.transform, enemyParentType);
            if (parent != null)
            {
                AddOrigin(pending.Origins, parent.transform.position);
                AddOrigin(pending.Origins, ReadMember(parent, "CustomValuableSpawnTransform") as Transform);
                AddOrigin(pending.Origins, ReadMember(parent, "CenterTransform") as Transform);
                // When EnemyHealth could not be found earlier, it is looked up under the
                // EnemyParent, and the baseline is read again from that component.
                if (pending.EnemyHealth == null)
                {
                    Type enemyHealthType = FindLoadedType("EnemyHealth");
                    if (enemyHealthType != null)
                        pending.EnemyHealth = parent.GetComponentInChildren(enemyHealthType, true);
                    pending.InitialSpawnValuableCurrent = ReadInt(pending.EnemyHealth, "spawnValuableCurrent");
                }
            }

            // Every live valuable is recorded now, so only ones that appear after this point can
            // match.
            Component[] existing = FindValuableObjects();
            for (int i = 0; i < existing.Length; i++)
                if (existing[i] != null) pending.ExistingValuableIds.Add(existing[i].GetInstanceID());
            if (pending.Origins.Count == 0) pending.Origins.Add(huntsman.transform.position);
            Pending.Add(pending);
            Debug.Log("[CreeperRunner] Tracking the sellable enemy-essence drop for the custom Huntsman.");
        }

        /// <summary>
        /// Clears the debounce entry and any pending record for this marker, so a respawned
        /// Huntsman's next death is tracked afresh.
        /// </summary>
        internal static void NotifyHuntsmanSpawn(Component huntsman)
        {
            if (huntsman == null || !IsManagedHuntsman(huntsman)) return;
            HuntsmanBowDropSourceMarker sourceMarker = huntsman.GetComponentInParent<HuntsmanBowDropSourceMarker>();
            if (sourceMarker == null)
                return;

            int huntsmanId = sourceMarker.GetInstanceID();
            RecentHuntsmanDeaths.Remove(huntsmanId);
            for (int i = Pending.Count - 1; i >= 0; i--)
            {
                if (Pending[i].HuntsmanId == huntsmanId)
                    Pending.RemoveAt(i);
            }
        }

        /// <summary>
        /// A component counts as managed only if it or one of its ancestors carries
        /// HuntsmanBowDropSourceMarker.
        /// </summary>
        private static bool IsManagedHuntsman(Component component)
        {
            return component != null && component.GetComponentInParent<HuntsmanBowDropSourceMarker>() != null;
        }

        /// <summary>
        /// The ValuableObject type is resolved before the model is built, and both must succeed; a
        /// failure leaves _visualTemplate null so Update tries again later.
        /// </summary>
        private static void TryInitialize()
        {
            _nextInitializeAttempt = Time.unscaledTime + 5f;
            if (string.IsNullOrEmpty(_objPath) || !File.Exists(_objPath))
            {
                if (!_missingAssetWarningLogged)
                {
                    _missingAssetWarningLogged = true;
                    Debug.LogWarning($"[CreeperRunner] bow valuable OBJ was not found at: {_objPath}. The original Huntsman essence drop will remain unchanged until the asset is installed.");
                }
                return;
            }
            // Once found, the type is cached and not searched for again.
            if (_valuableObjectType == null)
            {
                _valuableObjectType = FindLoadedType("ValuableObject");
                if (_valuableObjectType == null)
                {
                    if (!_missingValuableTypeWarningLogged)
                    {
                        _missingValuableTypeWarningLogged = true;
                        Debug.LogWarning("[CreeperRunner] ValuableObject type is not loaded yet; bow drop integration will retry.");
                    }
                    return;
                }
            }
            GameObject visual = null;
            try
            {
                // Warnings from the OBJ loader are forwarded to the log with a bow model prefix.
                visual = RuntimeObjModel.Load(_objPath, null, m => Debug.LogWarning($"[CreeperRunner] bow model: {m}"));
                visual.name = "Fan_Huntsman_bow_Drop_Visual_Template";
                // The transform is reset before measuring, so the world-space renderer bounds
                // equal the model's own local bounds.
                visual.transform.position = Vector3.zero;
                visual.transform.rotation = Quaternion.identity;
                visual.transform.localScale = Vector3.one;
                _visualTemplateBounds = CalculateRendererBounds(visual);
                // A model whose bounds are almost zero cannot be scaled, so it is treated as a
                // load failure.
                if (_visualTemplateBounds.size.sqrMagnitude < 0.000001f)
                    throw new InvalidDataException("bow model has empty renderer bounds.");
                // The template is kept inactive and survives scene loads; each copy starts
                // inactive until ReplaceValuableVisual activates it.
                visual.SetActive(false);
                UnityEngine.Object.DontDestroyOnLoad(visual);
                _visualTemplate = visual;
                Debug.Log("[CreeperRunner] bow drop visual loaded. The vanilla sellable ValuableObject will keep its original price, pickup logic, physics and network object.");
            }
            catch (Exception ex)
            {
                // A half-built template is destroyed, so a later retry starts from nothing.
                if (visual != null)
                    UnityEngine.Object.Destroy(visual);
                Debug.LogError("[CreeperRunner] Could not load bow drop visual; vanilla Huntsman essence remains active. " + ex);
            }
        }

        /// <summary>
        /// Returns every loaded ValuableObject as a Component; it returns an empty array when the
        /// type is unknown or the search throws, and Unity's FindObjectsOfType leaves out inactive
        /// objects.
        /// </summary>
        private static Component[] FindValuableObjects()
        {
            if (_valuableObjectType == null)
                return new Component[0];
            try
            {
                UnityEngine.Object[] objects = UnityEngine.Object.FindObjectsOfType(_valuableObjectType);
                List<Component> components = new List<Component>(objects.Length);
                for (int i = 0; i < objects.Length; i++)
                {
                    if (objects[i] is Component component)
                        components.Add(component);
                }
                return components.ToArray();
            }
            catch (Exception ex)
            {
                Debug.LogWarning("[CreeperRunner] Could not scan live ValuableObject instances: " + ex.Message);
                return new Component[0];
            }
        }

        /// <summary>
        /// Returns true only when the bow copy is attached, the native visuals are hidden and the
        /// marker is added; on an exception, the copy is destroyed and false is returned.
        /// </summary>
        private static bool ReplaceValuableVisual(Component valuable)
        {
            if (valuable == null || _visualTemplate == null) return false;
            if (valuable.GetComponent<HuntsmanBowVisualAppliedMarker>() != null) return false;
            GameObject bow = null;
            try
            {
                bow = UnityEngine.Object.Instantiate(_visualTemplate);
                bow.name = "Fan_Huntsman_bow_Drop_Visual";
                // Passing false keeps the local transform values set below relative to the
                // valuable.
                bow.transform.SetParent(valuable.transform, false);
                float largest = Mathf.Max(_visualTemplateBounds.size.x, Mathf.Max(_visualTemplateBounds.size.y, _visualTemplateBounds.size.z));
                if (largest < 0.0001f)
                    throw new InvalidDataException("bow visual has no measurable size.");
                float scale = TargetModelSize / largest;
                bow.transform.localScale = Vector3.one * scale;
                bow.transform.localRotation = Quaternion.identity;
                // Offsets by the scaled bounds centre, so the model's middle sits on the
                // valuable's pivot; for example, a centre of (0, 1, 0) at scale 0.31 gives a local
                // position of (0, -0.31, 0).
                bow.transform.localPosition = -_visualTemplateBounds.center * scale;
                // The bow takes the valuable's layer, so it renders and collides like the
                // original.
                SetLayerRecursively(bow.transform, valuable.gameObject.layer);

                // Visual replacement only. The original ValuableObject keeps its data,
                // network identity, sell UI and pickup behaviour.
                Renderer[] renderers = valuable.GetComponentsInChildren<Renderer>(true);
                // The bow is now a child of the valuable, so its own renderers are skipped and
                // only the original ones are hidden.
                for (int i = 0; i < renderers.Length; i++)
                {
                    Renderer renderer = renderers[i];
                    if (renderer == null || renderer.transform == bow.transform ||
                        renderer.transform.IsChildOf(bow.transform)) continue;
                    renderer.enabled = false;
                }
                // Particles are stopped and cleared at once, so no leftover glow from the original
                // drop stays visible.
                ParticleSystem[] particles = valuable.GetComponentsInChildren<ParticleSystem>(true);
                for (int i = 0; i < particles.Length; i++)
                {
                    if (particles[i] != null)
                        particles[i].Stop(true, ParticleSystemStopBehavior.StopEmittingAndClear);
                }
                Light[] lights = valuable.GetComponentsInChildren<Light>(true);
                for (int i = 0; i < lights.Length; i++)
                {
                    if (lights[i] != null)
                        lights[i].enabled = false;
                }
                TrailRenderer[] trails = valuable.GetComponentsInChildren<TrailRenderer>(true);
                for (int i = 0; i < trails.Length; i++)
                {
                    if (trails[i] != null)
                        trails[i].enabled = false;
                }
                // The marker stops this valuable from being converted again by any pending death.
                valuable.gameObject.AddComponent<HuntsmanBowVisualAppliedMarker>();
                bow.SetActive(true);
                // Collider fitting runs after activation and handles its own failures, so a
                // collider problem does not undo the visual swap.
                FitNativeColliderToBow(valuable, bow, scale);
                return true;
            }
            catch (Exception ex)
            {
                if (bow != null)
                    UnityEngine.Object.Destroy(bow);
                Debug.LogError("[CreeperRunner] bow visual replacement failed; the original essence visual was not intentionally removed. " + ex);
                return false;
            }
        }

        /// <summary>
        /// A name test over the object's name and its root's name: the valuable passes if either
        /// contains enemy, valuable, soul or essence, in any letter case.
        /// </summary>
        private static bool LooksLikeEnemyValuable(Component valuable)
        {
            if (valuable == null)
                return false;

            string text = valuable.gameObject.name + " " + valuable.transform.root.name;
            return text.IndexOf("enemy", StringComparison.OrdinalIgnoreCase) >= 0 ||
                   text.IndexOf("valuable", StringComparison.OrdinalIgnoreCase) >= 0 ||
                   text.IndexOf("soul", StringComparison.OrdinalIgnoreCase) >= 0 ||
                   text.IndexOf("essence", StringComparison.OrdinalIgnoreCase) >= 0;
        }

        /// <summary>
        /// Returns float.MaxValue when there are no origins.
        /// </summary>
        private static float SqrDistanceToNearestOrigin(Vector3 position, List<Vector3> origins)
        {
            float best = float.MaxValue;
            for (int i = 0; i < origins.Count; i++)
            {
                float distance = (position - origins[i]).sqrMagnitude;
                if (distance < best) best = distance;
            }
            return best;
        }

        private static bool IsNearHuntsmanDeath(Vector3 position, List<Vector3> origins)
        {
            float radiusSqr = SearchRadius * SearchRadius;
            for (int i = 0; i < origins.Count; i++)
            {
                if ((position - origins[i]).sqrMagnitude <= radiusSqr)
                    return true;
            }
            return false;
        }

        /// <summary>
        /// The union starts from the first renderer's bounds; null checks apply only to the
        /// renderers after it.
        /// </summary>
        private static Bounds CalculateRendererBounds(GameObject root)
        {
            Renderer[] renderers = root.GetComponentsInChildren<Renderer>(true);
            if (renderers.Length == 0)
                throw new InvalidDataException("bow OBJ did not create any renderers.");
            Bounds bounds = renderers[0].bounds;
            for (int i = 1; i < renderers.Length; i++)
            {
                if (renderers[i] != null) bounds.Encapsulate(renderers[i].bounds);
            }
            return bounds;
        }

        /// <summary>
        /// Swaps the solid colliders on the valuable's Rigidbody for one box around the bow,
        /// keeping trigger colliders, and rolls back if anything throws.
        /// </summary>
        private static void FitNativeColliderToBow(Component valuable, GameObject visual, float visualScale)
        {
            if (valuable == null || visual == null || visualScale <= 0.0001f)
                return;
            // The body is looked for on the valuable, then on its ancestors, then through any
            // child collider's attached Rigidbody.
            Rigidbody body = valuable.GetComponent<Rigidbody>();
            if (body == null)
                body = valuable.GetComponentInParent<Rigidbody>();
            Collider[] colliders = valuable.GetComponentsInChildren<Collider>(true);
            if (body == null)
            {
                for (int i = 0; i < colliders.Length; i++)
                {
                    Collider candidate = colliders[i];
                    if (candidate != null && candidate.attachedRigidbody != null)
                    {
                        body = candidate.attachedRigidbody;
                        break;
                    }
                }
            }
            if (body == null)
            {
                Debug.LogWarning("[CreeperRunner] Could not resolve the native ValuableObject Rigidbody; kept its original Bow-drop colliders to avoid breaking pickup/physics.");
                return;
            }
            // The new box must sit under the body's transform so it joins that body as part of a
            // compound collider.
            if (visual.transform != body.transform && !visual.transform.IsChildOf(body.transform))
            {
                Debug.LogWarning("[CreeperRunner] Bow visual is not under the ValuableObject Rigidbody transform; kept the original colliders rather than creating a detached collider.");
                return;
            }

            Collider referenceSolidCollider = null;
            int solidCount = 0;
            int triggerCount = 0;
            for (int i = 0; i < colliders.Length; i++)
            {
                Collider candidate = colliders[i];
                // Only colliders owned by the same body count, and colliders belonging to the bow
                // itself are excluded.
                if (candidate == null || candidate.transform == visual.transform || candidate.transform.IsChildOf(visual.transform) || candidate.attachedRigidbody != body)
                    continue;
                if (candidate.isTrigger) triggerCount++;
                else
                {
                    solidCount++;
                    // The first enabled solid collider supplies the physics material for the new
                    // box.
                    if (referenceSolidCollider == null && candidate.enabled) referenceSolidCollider = candidate;
                }
            }

            const float minimumSolidSize = 0.07f;
            // Enforces a world-space minimum of 0.07 per side; for example, at scale 0.31 the
            // local minimum is about 0.226, so bounds of (2, 0.5, 0.1) become (2.04, 0.51, 0.226),
            // or about (0.632, 0.158, 0.07) in the world.
            float minimumLocalSize = minimumSolidSize / visualScale;
            Vector3 localSize = new Vector3(
                Mathf.Max(_visualTemplateBounds.size.x * 1.02f, minimumLocalSize),
                Mathf.Max(_visualTemplateBounds.size.y * 1.02f, minimumLocalSize),
                Mathf.Max(_visualTemplateBounds.size.z * 1.02f, minimumLocalSize));
            BoxCollider replacement = null;
            List<Collider> disabled = new List<Collider>();
            try
            {
                replacement = visual.AddComponent<BoxCollider>();
                // Centre and size are given in the bow's local space, so the box lines up with the
                // model's bounds after scaling.
                replacement.center = _visualTemplateBounds.center;
                replacement.size = localSize;
                replacement.isTrigger = false;
                if (referenceSolidCollider != null)
                    replacement.sharedMaterial = referenceSolidCollider.sharedMaterial;
                for (int i = 0; i < colliders.Length; i++)
                {
                    Collider collider = colliders[i];
                    // Uses the same filter as the counting loop, but triggers are also skipped, so
                    // pickup or detection triggers stay active.
                    if (collider == null || collider.transform == visual.transform || collider.transform.IsChildOf(visual.transform) || collider.attachedRigidbody != body || collider.isTrigger)
                        continue;
                    collider.enabled = false;
                    disabled.Add(collider);
                }
                // Wakes the body, so it reacts to the changed collider shape straight away.
                body.WakeUp();
                Vector3 worldSize = localSize * visualScale;
                Debug.Log($"[CreeperRunner] Huntsman Bow drop collider fitted to model bounds. Size={worldSize.ToString("F3")} m; replaced solid colliders={disabled.Count}; preserved trigger colliders={triggerCount}.");
            }
            catch (Exception ex)
            {
                // Restores every collider this call disabled and removes the partly set-up box.
                for (int i = 0; i < disabled.Count; i++)
                    if (disabled[i] != null) disabled[i].enabled = true;
                if (replacement != null)
                    UnityEngine.Object.Destroy(replacement);
                Debug.LogWarning("[CreeperRunner] Could not fit the Bow collider; original solid colliders were restored. " + ex.Message);
            }
        }

        /// <summary>
        /// Sets the layer on the whole hierarchy below root, recursing depth-first.
        /// </summary>
        private static void SetLayerRecursively(Transform root, int layer)
        {
            if (root == null) return;
            root.gameObject.layer = layer;
            for (int i = 0; i < root.childCount; i++)
                SetLayerRecursively(root.GetChild(i), layer);
        }

        /// <summary>
        /// Tries in order the EnemyHealth under the enemy object, then under the Huntsman, then
        /// under the nearest EnemyParent ancestor, and returns null if none is found.
        /// </summary>
        private static Component ResolveEnemyHealth(Component huntsman)
        {
            Component enemy = ReadMember(huntsman, "enemy") as Component;
            Type enemyHealthType = FindLoadedType("EnemyHealth");
            if (enemy != null && enemyHealthType != null)
            {
                Component direct = enemy.GetComponentInChildren(enemyHealthType, true);
                if (direct != null) return direct;
            }
            if (enemyHealthType != null)
            {
                Component local = huntsman.GetComponentInChildren(enemyHealthType, true);
                if (local != null) return local;
                Type enemyParentType = FindLoadedType("EnemyParent");
                Component parent = FindInParents(huntsman.transform, enemyParentType);
                if (parent != null)
                    return parent.GetComponentInChildren(enemyHealthType, true);
            }
            return null;
        }

        private static void AddOrigin(List<Vector3> positions, Transform value)
        {
            if (value != null) AddOrigin(positions, value.position);
        }

        /// <summary>
        /// Ignores a position within 0.01 units of one already stored, since the squared threshold
        /// is 0.0001.
        /// </summary>
        private static void AddOrigin(List<Vector3> positions, Vector3 value)
        {
            for (int i = 0; i < positions.Count; i++)
                if ((positions[i] - value).sqrMagnitude < 0.0001f) return;
            positions.Add(value);
        }

        /// <summary>
        /// Walks from start up through its parents and returns the first component of the type,
        /// with start itself checked first.
        /// </summary>
        private static Component FindInParents(Transform start, Type type)
        {
            if (start == null || type == null) return null;
            for (Transform current = start; current != null; current = current.parent)
            {
                Component found = current.GetComponent(type);
                if (found != null) return found;
            }
            return null;
        }

        /// <summary>
        /// Returns the first match in assembly load order; Assembly.GetType needs the full type
        /// name, so these plain names match only types in the global namespace, and exceptions from
        /// any assembly are ignored.
        /// </summary>
        private static Type FindLoadedType(string name)
        {
            Assembly[] assemblies = AppDomain.CurrentDomain.GetAssemblies();
            for (int i = 0; i < assemblies.Length; i++)
            {
                try
                {
                    Type type = assemblies[i].GetType(name, false);
                    if (type != null) return type;
                }
                catch { }
            }
            return null;
        }

        /// <summary>
        /// At each level, from the most derived type down to its bases, a field is tried before a
        /// property, and indexed properties are skipped; an exception on one level moves the search
        /// on to the next base.
        /// </summary>
        private static object ReadMember(object instance, string name)
        {
            if (instance == null) return null;
            Type type = instance.GetType();
            while (type != null)
            {
                try
                {
                    FieldInfo field = type.GetField(name, MemberFlags | BindingFlags.DeclaredOnly);
                    if (field != null) return field.GetValue(instance);
                    PropertyInfo property = type.GetProperty(name, MemberFlags | BindingFlags.DeclaredOnly);
                    if (property != null && property.GetIndexParameters().Length == 0)
                        return property.GetValue(instance, null);
                }
                catch { }
                type = type.BaseType;
            }
            return null;
        }

        /// <summary>
        /// Returns 0 when the instance is null, the member is missing or null, or the value cannot
        /// be converted to an int.
        /// </summary>
        private static int ReadInt(object instance, string name)
        {
            object value = ReadMember(instance, name);
            if (value == null) return 0;
            try { return Convert.ToInt32(value); } catch { return 0; }
        }
    }

    /// <summary>
    /// Added to a valuable once it shows the bow; its presence blocks any second conversion.
    /// </summary>
    internal sealed class HuntsmanBowVisualAppliedMarker : MonoBehaviour { }
    /// <summary>
    /// Must sit on the Huntsman or one of its ancestors for any of the notify methods to act; its
    /// instance ID is the key for pending and debounce records.
    /// </summary>
    internal sealed class HuntsmanBowDropSourceMarker : MonoBehaviour { }
}
