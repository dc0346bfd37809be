// Stand-in for REPOLib, written for this project: the enemy list, SpawnEnemy, and network prefab ids.
using System.Collections.Generic;
using System.Linq;
using BepInEx;
using Photon.Pun;
using UnityEngine;

namespace REPOLib
{
    [BepInPlugin("REPOLib", "REPOLib", "2.1.0")]
    public class Plugin : BaseUnityPlugin
    {
        private void Awake() => Logger.LogInfo("REPOLib loaded.");
    }
}

namespace REPOLib.Modules
{
    public static class Enemies
    {
        private static readonly List<EnemySetup> s_registered = new List<EnemySetup>();

        /// Every setup in the level's difficulty pools, then every setup a mod registered; null outside a level.
        public static IReadOnlyList<EnemySetup> AllEnemies
        {
            get
            {
                EnemyDirector director = EnemyDirector.instance;
                if (director == null) return null;
                return director.enemiesDifficulty1.Concat(director.enemiesDifficulty2).Concat(director.enemiesDifficulty3)
                    .Concat(s_registered).Where(s => s != null).Distinct().ToList();
            }
        }

        public static void RegisterEnemy(EnemySetup enemySetup)
        {
            if (enemySetup != null && !s_registered.Contains(enemySetup)) s_registered.Add(enemySetup);
        }

        /// Places each prefab of the setup, active, at the pose (its EnemyParent runs the spawn as it starts), and returns the spawned parents.
        public static List<EnemyParent> SpawnEnemy(EnemySetup enemySetup, Vector3 position, Quaternion rotation, bool spawnDespawned)
        {
            var spawned = new List<EnemyParent>();
            if (enemySetup == null) return spawned;
            foreach (PrefabRef prefabRef in enemySetup.spawnObjects)
            {
                if (prefabRef?.Prefab == null) continue;
                GameObject enemyObject = Object.Instantiate(prefabRef.Prefab, position, rotation);
                foreach (PhotonView view in enemyObject.GetComponentsInChildren<PhotonView>(true)) PhotonNetwork.AllocateViewID(view);
                enemyObject.SetActive(true);
                EnemyParent parent = enemyObject.GetComponentInChildren<EnemyParent>(true);
                if (parent == null) { Object.Destroy(enemyObject); continue; }
                parent.SpawnPosition = position;
                parent.StartDespawned = spawnDespawned;
                spawned.Add(parent);
            }
            return spawned;
        }
    }

    public static class NetworkPrefabs
    {
        private static readonly Dictionary<string, GameObject> s_prefabs = new Dictionary<string, GameObject>();

        /// Keeps id -> prefab; null when the id is already taken by another prefab.
        public static PrefabRef RegisterNetworkPrefab(string prefabId, GameObject prefab)
        {
            if (string.IsNullOrEmpty(prefabId) || prefab == null) return null;
            if (s_prefabs.TryGetValue(prefabId, out GameObject existing) && existing != null && existing != prefab) return null;
            s_prefabs[prefabId] = prefab;
            return new PrefabRef(prefabId, prefab);
        }
    }
}
