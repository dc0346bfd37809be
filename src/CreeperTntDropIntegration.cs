/*
 * Swaps the look of the sellable drops that appear after a managed creeper runner dies for a TNT
 * model loaded from an OBJ file. The drop's own object, value and logic stay in place.
 * NotifyCreeperDeath records a PendingDeath: the ids of valuables already alive, the enemy
 * health's spawnValuableCurrent counter, and several nearby origin points. Update, called
 * repeatedly, scans live ValuableObjects at most every 0.1 s of unscaled time. It uses the rise in
 * that counter to decide how many new drops to expect, then converts the nearest new candidates.
 * Game types and members are reached only by name through reflection, so a missing type or field
 * gives null or 0 instead of an error. The template loads lazily and retries every 5 s, and a
 * marker component stops a valuable from being converted twice.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using UnityEngine;

namespace FanRunnerTestClone
{
    // Keeps the vanilla sellable Creeper essence valuable and visually replaces it with TNT.
    // The TNT model is only a child visual; the existing ValuableObject keeps extract/sell/network logic.
    internal static class CreeperTntDropIntegration
    {
        /// <summary>
        /// A candidate must lie within this distance of at least one origin. The check compares
        /// squared distances, so the limit is 3.75² = 14.0625.
        /// </summary>
        private const float SearchRadius = 3.75f;
        /// <summary>
        /// A death that never converts all of its expected drops is dropped this many seconds after
        /// it is recorded. The duplicate-death guard lasts one second longer.
        /// </summary>
        private const float PendingLifetime = 7f;
        /// <summary>
        /// Even after every expected drop is converted, the entry stays for this long after the
        /// first conversion. During that time the counter can still rise and more drops can be
        /// picked up.
        /// </summary>
        private const float KeepScanningAfterFirstDrop = 0.65f;
        private const float ScanInterval = 0.10f;
        /// <summary>
        /// Target length, in the valuable's local units, for the model's largest dimension once it
        /// is scaled.
        /// </summary>
        private const float TargetModelSize = 0.48f;

        private static string _objPath;
        private static Type _valuableObjectType;
        private static GameObject _visualTemplate;
        /// <summary>
        /// Measured while the template sits at the origin with identity rotation and scale, so
        /// these bounds are effectively in model space.
        /// </summary>
        private static Bounds _visualTemplateBounds;
        private static float _nextScan;
        /// <summary>
        /// Unscaled time before which Update will not call TryInitialize again.
        /// </summary>
        private static float _nextInitializeAttempt;
        /// <summary>
        /// These flags make each missing-dependency warning appear once, even though initialization
        /// keeps retrying.
        /// </summary>
        private static bool _missingAssetWarningLogged;
        private static bool _missingValuableTypeWarningLogged;
        private static readonly BindingFlags MemberFlags =
            BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance;

        /// <summary>
        /// Tracking state for one creeper death, kept until its drops are converted or it expires.
        /// </summary>
        private sealed class PendingDeath
        {
            public int RunnerId;
            public Component EnemyHealth;
            /// <summary>
            /// The counter's value at death; any increase above it counts as new drops to convert.
            /// </summary>
            public int InitialSpawnValuableCurrent;
            public int ConvertedCount;
            public float ExpiresAt;
            /// <summary>
            /// Instance ids of valuables that existed at death. These are never chosen as
            /// candidates.
            /// </summary>
            public readonly HashSet<int> ExistingValuableIds = new HashSet<int>();
            public readonly List<Vector3> Origins = new List<Vector3>();
            /// <summary>
            /// Stays negative until the first successful conversion. The done check in Update needs
            /// it set.
            /// </summary>
            public float FirstDropFoundAt = -1f;
        }

        private static readonly List<PendingDeath> Pending = new List<PendingDeath>();
        /// <summary>
        /// Maps a runner's instance id to the unscaled time until which further death notifications
        /// for it are ignored.
        /// </summary>
        private static readonly Dictionary<int, float> RecentRunnerDeaths = new Dictionary<int, float>();

        internal static void Initialize(string objPath)
        {
            _objPath = objPath;
            TryInitialize();
        }

        internal static void Update()
        {
            // Template loading is retried here because the OBJ or the game type may become
            // available later. The 5 s spacing is set inside TryInitialize.
            if (_visualTemplate == null && Time.unscaledTime >= _nextInitializeAttempt)
                TryInitialize();

            if (_visualTemplate == null || _valuableObjectType == null || Pending.Count == 0 || Time.unscaledTime < _nextScan)
                return;

            _nextScan = Time.unscaledTime + ScanInterval;
            Component[] valuables = FindValuableObjects();

            for (int p = Pending.Count - 1; p >= 0; p--)
            {
                PendingDeath pending = Pending[p];
                // ReadInt returns 0 when no health component was found. If the snapshot was also
                // 0, nothing is ever expected and the entry only ends by expiring. Example:
                // snapshot 2, current 3 gives one expected drop.
                int currentCount = ReadInt(pending.EnemyHealth, "spawnValuableCurrent");
                int expectedNewDrops = Mathf.Max(0, currentCount - pending.InitialSpawnValuableCurrent);
                if (expectedNewDrops > pending.ConvertedCount)
                {
                    List<Component> candidates = new List<Component>();
                    for (int i = 0; i < valuables.Length; i++)
                    {
                        Component valuable = valuables[i];
                        if (valuable == null)
                            continue;

                        int id = valuable.GetInstanceID();
                        // Skips valuables that existed before the death and any already carrying
                        // the TNT marker, even one converted for another death.
                        if (pending.ExistingValuableIds.Contains(id) ||
                            valuable.GetComponent<CreeperTntVisualAppliedMarker>() != null)
                            continue;

                        if (!IsNearCreeperDeath(valuable.transform.position, pending.Origins))
                            continue;

                        if (!LooksLikeEnemyValuable(valuable))
                            continue;

                        candidates.Add(valuable);
                    }

                    // Sorting by distance to the closest origin means that, when there are more
                    // candidates than expected drops, the nearest ones are converted.
                    candidates.Sort((a, b) => SqrDistanceToNearestOrigin(a.transform.position, pending.Origins)
                        .CompareTo(SqrDistanceToNearestOrigin(b.transform.position, pending.Origins)));

                    int remaining = expectedNewDrops - pending.ConvertedCount;
                    for (int i = 0; i < candidates.Count && remaining > 0; i++)
                    {
                        // Only successful replacements count. A failed one gets no marker, so the
                        // next scan can try it again.
                        if (ReplaceValuableVisual(candidates[i]))
                        {
                            pending.ConvertedCount++;
                            remaining--;
                            if (pending.FirstDropFoundAt < 0f)
                                pending.FirstDropFoundAt = Time.unscaledTime;
                            Debug.Log("[CreeperRunner] Replaced one native Creeper essence drop with the TNT visual. The original ValuableObject and its value were preserved.");
                        }
                    }
                }

                // Removal needs at least one expected drop, all expected drops converted, and the
                // settle window passed. Example: first conversion at 3.00 s means removal no
                // earlier than 3.65 s.
                bool done = expectedNewDrops > 0 &&
                            pending.ConvertedCount >= expectedNewDrops &&
                            pending.FirstDropFoundAt >= 0f &&
                            Time.unscaledTime >= pending.FirstDropFoundAt + KeepScanningAfterFirstDrop;
                bool expired = Time.unscaledTime >= pending.ExpiresAt;
                if (done || expired)
                {
                    // Reached on expiry with nothing converted. The vanilla drop keeps its
                    // original look.
                    if (pending.ConvertedCount == 0)
                        Debug.LogWarning("[CreeperRunner] No confirmed new Creeper ValuableObject was converted near the death position (spawnValuableCurrent " + pending.InitialSpawnValuableCurrent + " -> " + currentCount + "); vanilla drop was left unchanged.");
                    Pending.RemoveAt(p);
                }
            }

            // Expired guard entries are gathered first and removed afterwards, because a
            // Dictionary cannot be changed while it is being enumerated.
            if (RecentRunnerDeaths.Count > 0)
            {
                List<int> expiredDeaths = null;
                foreach (KeyValuePair<int, float> pair in RecentRunnerDeaths)
                {
                    if (Time.unscaledTime > pair.Value)
                    {
                        if (expiredDeaths == null)
                            expiredDeaths = new List<int>();
                        expiredDeaths.Add(pair.Key);
                    }
                }
                if (expiredDeaths != null)
                    for (int i = 0; i < expiredDeaths.Count; i++)
                        RecentRunnerDeaths.Remove(expiredDeaths[i]);
            }
        }

        internal static void NotifyCreeperDeath(Component runner)
        {
            // Deaths are ignored until both the template and the ValuableObject type are ready, so
            // nothing is tracked before conversion is possible.
            if (runner == null || !CloneVisualLifetime.IsManagedRunner(runner))
                return;
            if (_visualTemplate == null || _valuableObjectType == null)
                return;

            int runnerId = runner.GetInstanceID();
            float recentExpires;
            // A repeat notification for the same runner within about 8 s is dropped, so one death
            // cannot create two entries that compete for the same drops.
            if (RecentRunnerDeaths.TryGetValue(runnerId, out recentExpires) && Time.unscaledTime <= recentExpires)
                return;
            RecentRunnerDeaths[runnerId] = Time.unscaledTime + PendingLifetime + 1f;

            PendingDeath pending = new PendingDeath();
            pending.RunnerId = runnerId;
            pending.ExpiresAt = Time.unscaledTime + PendingLifetime;
            // The counter has to be snapshotted at the moment of death. Any increment after this
            // point is then read as a drop from this death.
            pending.EnemyHealth = ResolveEnemyHealth(runner);
            pending.InitialSpawnValuableCurrent = ReadInt(pending.EnemyHealth, "spawnValuableCurrent");
            AddOrigin(pending.Origins, runner.transform.position);

            // Origins are collected from the runner, its enemy, and that enemy's optional spawn
            // and center transforms. AddOrigin ignores null transforms and near-duplicate points.
            Component enemyObject = ReadMember(runner, "enemy") as Component;
            if (enemyObject != null)
            {
                AddOrigin(pending.Origins, enemyObject.transform.position);
                AddOrigin(pending.Origins, ReadMember(enemyObject, "CustomValuableSpawnTransform") as Transform);
                AddOrigin(pending.Origins, ReadMember(enemyObject, "CenterTransform") as Transform);
            }

            Type enemyParentType = FindLoadedType("EnemyParent");
            // An EnemyParent ancestor adds more origins. If ResolveEnemyHealth found nothing, it
            // is also a second place to look for the health component, and the snapshot is retaken
            // from it.
            Component parent = FindInParents(runner.transform, enemyParentType);
            if (parent != null)
            {
                AddOrigin(pending.Origins, parent.transform.position);
                AddOrigin(pending.Origins, ReadMember(parent, "CustomValuableSpawnTransform") as Transform);
                AddOrigin(pending.Origins, ReadMember(parent, "CenterTransform") as Transform);
                if (pending.EnemyHealth == null)
                {
                    Type enemyHealthType = FindLoadedType("EnemyHealth");
                    if (enemyHealthType != null)
                        pending.EnemyHealth = parent.GetComponentInChildren(enemyHealthType, true);
                    pending.InitialSpawnValuableCurrent = ReadInt(pending.EnemyHealth, "spawnValuableCurrent");
                }
            }

            // Every valuable alive right now is recorded, so only valuables that appear afterwards
            // can become candidates.
            Component[] existing = FindValuableObjects();
            for (int i = 0; i < existing.Length; i++)
                if (existing[i] != null)
                    pending.ExistingValuableIds.Add(existing[i].GetInstanceID());

            if (pending.Origins.Count == 0)
                pending.Origins.Add(runner.transform.position);

            Pending.Add(pending);
            Debug.Log("[CreeperRunner] Tracking the sellable enemy-essence drop for the custom Creeper.");
        }

        internal static void NotifyCreeperSpawn(Component runner)
        {
            if (runner == null || !CloneVisualLifetime.IsManagedRunner(runner))
                return;

            int id = runner.GetInstanceID();
            // When the same runner instance spawns again, its guard and any pending tracking are
            // cleared, so its next death is handled fresh.
            RecentRunnerDeaths.Remove(id);

            for (int i = Pending.Count - 1; i >= 0; i--)
                if (Pending[i].RunnerId == id)
                    Pending.RemoveAt(i);
        }

        private static void TryInitialize()
        {
            // The next attempt time is set first, so every early return below also waits 5 s
            // before TryInitialize runs again.
            _nextInitializeAttempt = Time.unscaledTime + 5f;

            if (string.IsNullOrEmpty(_objPath) || !File.Exists(_objPath))
            {
                if (!_missingAssetWarningLogged)
                {
                    _missingAssetWarningLogged = true;
                    Debug.LogWarning("[CreeperRunner] TNT valuable OBJ was not found at: " + _objPath + ". The original Creeper essence drop will remain unchanged until the asset is installed.");
                }
                return;
            }

            // The resolved type is cached, and the lookup is skipped on later attempts once it
            // succeeds.
            if (_valuableObjectType == null)
            {
                _valuableObjectType = FindLoadedType("ValuableObject");
                if (_valuableObjectType == null)
                {
                    if (!_missingValuableTypeWarningLogged)
                    {
                        _missingValuableTypeWarningLogged = true;
                        Debug.LogWarning("[CreeperRunner] ValuableObject type is not loaded yet; TNT drop integration will retry.");
                    }
                    return;
                }
            }

            GameObject root = null;
            try
            {
                // Warnings from the OBJ loader are forwarded to the Unity log with this
                // integration's prefix.
                root = RuntimeObjModel.Load(_objPath, null, delegate(string message)
                {
                    Debug.LogWarning("[CreeperRunner] TNT model: " + message);
                });
                root.name = "Fan_Creeper_TNT_Drop_Visual_Template";
                // Resetting the transform makes the bounds measured next describe the model
                // itself, not where it happened to spawn.
                root.transform.position = Vector3.zero;
                root.transform.rotation = Quaternion.identity;
                root.transform.localScale = Vector3.one;
                _visualTemplateBounds = CalculateRendererBounds(root);
                // A model with no visible extent cannot be scaled to TargetModelSize. Throwing
                // here sends it to the catch block, which destroys the half-built root.
                if (_visualTemplateBounds.size.sqrMagnitude < 0.000001f)
                    throw new InvalidDataException("TNT model has empty renderer bounds.");
                // The template is inactive so it never renders itself. It survives scene loads so
                // later deaths can still clone it.
                root.SetActive(false);
                UnityEngine.Object.DontDestroyOnLoad(root);
                _visualTemplate = root;
                Debug.Log("[CreeperRunner] TNT drop visual loaded. The vanilla sellable ValuableObject will keep its original price, pickup logic, physics and network object.");
            }
            catch (Exception ex)
            {
                if (root != null)
                    UnityEngine.Object.Destroy(root);
                Debug.LogError("[CreeperRunner] Could not load TNT drop visual; vanilla Creeper essence remains active. " + ex);
            }
        }

        private static Component[] FindValuableObjects()
        {
            if (_valuableObjectType == null)
                return new Component[0];

            try
            {
                // The non-generic FindObjectsOfType is needed because the type is only known at
                // runtime. Non-Component results are filtered out below.
                UnityEngine.Object[] raw = UnityEngine.Object.FindObjectsOfType(_valuableObjectType);
                List<Component> list = new List<Component>(raw.Length);
                for (int i = 0; i < raw.Length; i++)
                {
                    Component component = raw[i] as Component;
                    if (component != null)
                        list.Add(component);
                }
                return list.ToArray();
            }
            catch (Exception ex)
            {
                Debug.LogWarning("[CreeperRunner] Could not scan live ValuableObject instances: " + ex.Message);
                // On a scan failure an empty array is returned, so this tick converts nothing and
                // a later scan tries again.
                return new Component[0];
            }
        }

        private static bool ReplaceValuableVisual(Component valuable)
        {
            if (valuable == null || _visualTemplate == null)
                return false;
            if (valuable.GetComponent<CreeperTntVisualAppliedMarker>() != null)
                return false;

            GameObject clone = null;
            try
            {
                clone = UnityEngine.Object.Instantiate(_visualTemplate);
                clone.name = "Fan_Creeper_TNT_Drop_Visual";
                // Passing false keeps the clone's local values, so the scale, rotation and
                // position set below are relative to the valuable.
                clone.transform.SetParent(valuable.transform, false);

                float largest = Mathf.Max(_visualTemplateBounds.size.x,
                    Mathf.Max(_visualTemplateBounds.size.y, _visualTemplateBounds.size.z));
                if (largest < 0.0001f)
                    throw new InvalidDataException("TNT visual has no measurable size.");

                // Example: if the largest bounds side is 2 units, scale is 0.24, so the model's
                // largest side becomes 0.48 in the valuable's local space.
                float scale = TargetModelSize / largest;
                clone.transform.localScale = Vector3.one * scale;
                // The position set next moves the scaled bounds center onto the valuable's pivot.
                // Example: center (0, 1, 0) at scale 0.24 gives localPosition (0, -0.24, 0).
                clone.transform.localRotation = Quaternion.identity;
                // Match the vanilla item convention: grab/sell logic remains on the parent.
                clone.transform.localPosition = -(_visualTemplateBounds.center * scale);
                // Copying the valuable's layer makes cameras and culling treat the TNT like the
                // item it replaces.
                SetLayerRecursively(clone.transform, valuable.gameObject.layer);

                // The clone is already a child of the valuable here, and inactive children are
                // included. Its own renderers are therefore skipped explicitly, so only the
                // original visuals are hidden.
                Renderer[] renderers = valuable.GetComponentsInChildren<Renderer>(true);
                for (int i = 0; i < renderers.Length; i++)
                {
                    if (renderers[i] == null || renderers[i].transform == clone.transform || renderers[i].transform.IsChildOf(clone.transform))
                        continue;
                    renderers[i].enabled = false;
                }

                // Particles, lights and trails are silenced as well, so none of the original
                // effect shows around the TNT.
                ParticleSystem[] particles = valuable.GetComponentsInChildren<ParticleSystem>(true);
                for (int i = 0; i < particles.Length; i++)
                    if (particles[i] != null)
                        particles[i].Stop(true, ParticleSystemStopBehavior.StopEmittingAndClear);

                Light[] lights = valuable.GetComponentsInChildren<Light>(true);
                for (int i = 0; i < lights.Length; i++)
                    if (lights[i] != null)
                        lights[i].enabled = false;

                TrailRenderer[] trails = valuable.GetComponentsInChildren<TrailRenderer>(true);
                for (int i = 0; i < trails.Length; i++)
                    if (trails[i] != null)
                        trails[i].enabled = false;

                // The marker is added only after every change has succeeded, and the clone is
                // activated last, so the TNT appears fully set up.
                valuable.gameObject.AddComponent<CreeperTntVisualAppliedMarker>();
                clone.SetActive(true);
                return true;
            }
            catch (Exception ex)
            {
                // On failure the clone is destroyed and no marker is added, leaving the valuable
                // eligible in later scans.
                if (clone != null)
                    UnityEngine.Object.Destroy(clone);
                Debug.LogError("[CreeperRunner] TNT visual replacement failed; the original essence visual was not intentionally removed. " + ex);
                return false;
            }
        }

        /// <summary>
        /// Matching uses names only. The valuable's own name and its root's name are joined and
        /// searched, ignoring case, for any of four keywords; for example "Enemy Valuable (Clone)"
        /// matches.
        /// </summary>
        private static bool LooksLikeEnemyValuable(Component valuable)
        {
            if (valuable == null)
                return false;
            string name = valuable.gameObject.name + " " + valuable.transform.root.name;
            return name.IndexOf("enemy", StringComparison.OrdinalIgnoreCase) >= 0 ||
                   name.IndexOf("valuable", StringComparison.OrdinalIgnoreCase) >= 0 ||
                   name.IndexOf("soul", StringComparison.OrdinalIgnoreCase) >= 0 ||
                   name.IndexOf("essence", StringComparison.OrdinalIgnoreCase) >= 0;
        }

        private static float SqrDistanceToNearestOrigin(Vector3 position, List<Vector3> origins)
        {
            // With an empty origin list this returns float.MaxValue, which would sort such a
            // valuable last.
            float best = float.MaxValue;
            for (int i = 0; i < origins.Count; i++)
            {
                float d = (position - origins[i]).sqrMagnitude;
                if (d < best)
                    best = d;
            }
            return best;
        }

        private static bool IsNearCreeperDeath(Vector3 position, List<Vector3> origins)
        {
            // Squared distances avoid a square root for each candidate and origin.
            float max = SearchRadius * SearchRadius;
            for (int i = 0; i < origins.Count; i++)
                if ((position - origins[i]).sqrMagnitude <= max)
                    return true;
            return false;
        }

        private static Bounds CalculateRendererBounds(GameObject root)
        {
            Renderer[] renderers = root.GetComponentsInChildren<Renderer>(true);
            if (renderers.Length == 0)
                throw new InvalidDataException("TNT OBJ did not create any renderers.");

            // The result is the world-space union of every renderer's bounds under the root.
            Bounds bounds = renderers[0].bounds;
            for (int i = 1; i < renderers.Length; i++)
                if (renderers[i] != null)
                    bounds.Encapsulate(renderers[i].bounds);
            return bounds;
        }

        private static void SetLayerRecursively(Transform root, int layer)
        {
            if (root == null)
                return;
            root.gameObject.layer = layer;
            for (int i = 0; i < root.childCount; i++)
                SetLayerRecursively(root.GetChild(i), layer);
        }

        /// <summary>
        /// Lookup order: the health component under the runner's enemy, then under the runner
        /// itself, then under the nearest EnemyParent ancestor. Null is returned when the
        /// EnemyHealth type is not loaded.
        /// </summary>
        private static Component ResolveEnemyHealth(Component runner)
        {
            Component enemy = ReadMember(runner, "enemy") as Component;
            Type enemyHealthType = FindLoadedType("EnemyHealth");
            if (enemy != null && enemyHealthType != null)
            {
                Component health = enemy.GetComponentInChildren(enemyHealthType, true);
                if (health != null)
                    return health;
            }
            if (enemyHealthType != null)
            {
                Component health = runner.GetComponentInChildren(enemyHealthType, true);
                if (health != null)
                    return health;
                Type enemyParentType = FindLoadedType("EnemyParent");
                Component parent = FindInParents(runner.transform, enemyParentType);
                if (parent != null)
                    return parent.GetComponentInChildren(enemyHealthType, true);
            }
            return null;
        }

        private static void AddOrigin(List<Vector3> positions, Transform value)
        {
            if (value != null)
                AddOrigin(positions, value.position);
        }

        private static void AddOrigin(List<Vector3> positions, Vector3 value)
        {
            // Points closer than 1 cm (squared distance below 0.0001) count as the same origin, so
            // repeated transforms do not inflate the list.
            for (int i = 0; i < positions.Count; i++)
                if ((positions[i] - value).sqrMagnitude < 0.0001f)
                    return;
            positions.Add(value);
        }

        private static Component FindInParents(Transform start, Type type)
        {
            if (start == null || type == null)
                return null;
            // The walk starts at the given transform itself and climbs to the root, returning the
            // first match.
            for (Transform current = start; current != null; current = current.parent)
            {
                Component component = current.GetComponent(type);
                if (component != null)
                    return component;
            }
            return null;
        }

        private static Type FindLoadedType(string name)
        {
            Assembly[] assemblies = AppDomain.CurrentDomain.GetAssemblies();
            for (int i = 0; i < assemblies.Length; i++)
            {
                try
                {
                    // Assembly.GetType expects a full type name, so these bare names match only
                    // types outside any namespace. The first assembly that defines the name wins,
                    // and assemblies that throw are skipped.
                    Type type = assemblies[i].GetType(name, false);
                    if (type != null)
                        return type;
                }
                catch
                {
                }
            }
            return null;
        }

        private static object ReadMember(object instance, string name)
        {
            if (instance == null)
                return null;
            Type type = instance.GetType();
            // Each level of the class hierarchy is checked on its own, field before property,
            // starting from the runtime type. This finds private members declared on base classes,
            // which a single lookup would miss.
            while (type != null)
            {
                try
                {
                    FieldInfo field = type.GetField(name, MemberFlags | BindingFlags.DeclaredOnly);
                    if (field != null)
                        return field.GetValue(instance);
                    PropertyInfo property = type.GetProperty(name, MemberFlags | BindingFlags.DeclaredOnly);
                    // Indexed properties are skipped because they cannot be read without
                    // arguments.
                    if (property != null && property.GetIndexParameters().Length == 0)
                        return property.GetValue(instance, null);
                }
                catch
                {
                }
                type = type.BaseType;
            }
            return null;
        }

        private static int ReadInt(object instance, string name)
        {
            object value = ReadMember(instance, name);
            if (value == null)
                return 0;
            try
            {
                // Missing members and values that cannot be converted both give 0. Callers cannot
                // tell these apart from a real zero.
                return Convert.ToInt32(value);
            }
            catch
            {
                return 0;
            }
        }
    }

    /// <summary>
    /// A tag with no behavior: its presence on a valuable means the TNT visual has already been
    /// applied there.
    /// </summary>
    internal sealed class CreeperTntVisualAppliedMarker : MonoBehaviour
    {
    }
}
