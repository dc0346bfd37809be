// Stand-in for the game's own world (Assembly-CSharp), written for this project from the plug-in's look-ups:
// the level generator, the directors, the mission banner, the host check, and the vanilla enemy setups and
// prefabs (Runner, Hunter, Oogly) that the game ships as assets. All types are in the global namespace.
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using Photon.Pun;
using UnityEngine;
using UnityEngine.AI;

public static class SemiFunc
{
    public static bool IsMasterClientOrSingleplayer() => !PhotonNetwork.InRoom || PhotonNetwork.IsMasterClient;
}

public class MissionUI : MonoBehaviour
{
    public static MissionUI instance;
    public string LastText { get; private set; } = "";
    public Color LastColor { get; private set; }

    private void Awake() => instance = this;

    public void MissionText(string message, Color colorMain, Color colorFlash, float time)
    {
        LastText = message;
        LastColor = colorMain;
        Debug.Log("[MissionUI] " + message);
    }
}

public class GameDirector : MonoBehaviour
{
    public static GameDirector instance;
    public List<PlayerAvatar> PlayerList = new List<PlayerAvatar>();
    private void Awake() => instance = this;
}

public class EnemyDirector : MonoBehaviour
{
    public static EnemyDirector instance;
    public List<EnemySetup> enemiesDifficulty1 = new List<EnemySetup>();
    public List<EnemySetup> enemiesDifficulty2 = new List<EnemySetup>();
    public List<EnemySetup> enemiesDifficulty3 = new List<EnemySetup>();
    public List<EnemySetup> enemyList = new List<EnemySetup>();

    private void Awake() => instance = this;

    /// Picks this level's enemies from the difficulty pools (the level's setup step).
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void PickEnemies(List<EnemySetup> _enemiesList)
    {
        if (_enemiesList.Count == 0) return;
        enemyList.Add(_enemiesList[UnityEngine.Random.Range(0, _enemiesList.Count)]);
    }

    public void PickAll()
    {
        enemyList.Clear();
        PickEnemies(enemiesDifficulty1);
        PickEnemies(enemiesDifficulty2);
        PickEnemies(enemiesDifficulty3);
    }
}

public class LevelGenerator : MonoBehaviour
{
    public static LevelGenerator instance;
    public bool Generated;
    public Vector3 FloorSize;
    private void Awake() => instance = this;

    /// Bakes the walkable area of the map that was just built.
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void BuildNavMesh()
    {
        NavMesh.Clear();
        foreach (Collider c in GetComponentsInChildren<Collider>())
            if (c.gameObject.name.StartsWith("Floor")) NavMesh.AddWalkableArea(c.bounds);
        Generated = true;
    }
}

/// What the game builds when a level loads; the host calls it for its `level` command.
public static class GameWorld
{
    public const float CeilingHeight = 3.6f;
    private static GameObject s_assets;
    public static readonly List<EnemySetup> VanillaSetups = new List<EnemySetup>();

    /// The enemy setups and prefabs the game ships as assets: made once, kept across levels, inactive.
    public static void EnsureAssets()
    {
        if (s_assets != null) return;
        s_assets = new GameObject("Game Assets");
        s_assets.SetActive(false);
        UnityEngine.Object.DontDestroyOnLoad(s_assets);
        VanillaSetups.Clear();
        VanillaSetups.Add(EnemyPrefabs.Setup("Enemy - Runner", EnemyPrefabs.Runner()));
        VanillaSetups.Add(EnemyPrefabs.Setup("Enemy - Hunter", EnemyPrefabs.Hunter()));
        VanillaSetups.Add(EnemyPrefabs.Setup("Enemy - Oogly", EnemyPrefabs.Oogly()));
        foreach (EnemySetup setup in VanillaSetups)
            foreach (PrefabRef r in setup.spawnObjects) r.Prefab.transform.SetParent(s_assets.transform, false);
        GameObject bang = new GameObject("Enemy - Bang");
        bang.transform.SetParent(s_assets.transform, false);
        EnemyBang enemyBang = bang.AddComponent<EnemyBang>();
        enemyBang.particleScriptExplosion = bang.AddComponent<ParticleScriptExplosion>();
    }

    /// Unloads the old level and builds a new map: floor, a ceiling over most of it, one wall, the
    /// NavMesh, the local player and the directors. A compact map is 24 m square instead of 80 m.
    public static void LoadLevel(bool compact, int playerCount = 1)
    {
        EnsureAssets();
        EngineLoop.UnloadScene();
        float half = compact ? 12f : 40f;
        GameObject level = new GameObject("Level");
        LevelGenerator generator = level.AddComponent<LevelGenerator>();
        generator.FloorSize = new Vector3(half * 2f, 1f, half * 2f);
        Box(level, "Floor", new Vector3(0f, -0.5f, 0f), new Vector3(half * 2f, 1f, half * 2f));
        // The ceiling leaves an open strip on the +x side of the large map (a shaft with no ceiling).
        float ceilingEnd = compact ? half : 20f;
        Box(level, "Ceiling", new Vector3((ceilingEnd - half) * 0.5f, CeilingHeight + 0.5f, 0f), new Vector3(ceilingEnd + half, 1f, half * 2f));
        Box(level, "Wall", new Vector3(0f, 1.5f, -6f), new Vector3(4f, 3f, 0.4f));

        GameObject directors = new GameObject("Directors");
        directors.transform.SetParent(level.transform, false);
        directors.AddComponent<GameDirector>();
        EnemyDirector enemyDirector = directors.AddComponent<EnemyDirector>();
        directors.AddComponent<MissionUI>();
        foreach (EnemySetup setup in VanillaSetups)
        {
            enemyDirector.enemiesDifficulty1.Add(setup);
            enemyDirector.enemiesDifficulty2.Add(setup);
            enemyDirector.enemiesDifficulty3.Add(setup);
        }
        LevelLoading?.Invoke(enemyDirector);

        for (int i = 0; i < playerCount; i++)
        {
            PlayerAvatar player = PlayerAvatar.Create("Player" + (i + 1), new Vector3(i * 1.5f, 0f, 0f), i == 0);
            GameDirector.instance.PlayerList.Add(player);
        }

        enemyDirector.PickAll();
        generator.BuildNavMesh();
    }

    /// Mods that add enemies hook here to put their setups into the pools of a level being loaded.
    public static event Action<EnemyDirector> LevelLoading;

    private static void Box(GameObject level, string name, Vector3 center, Vector3 size)
    {
        GameObject box = new GameObject(name);
        box.transform.SetParent(level.transform, false);
        box.transform.position = center;
        box.AddComponent<BoxCollider>().size = size;
    }
}
