// The start: does the part of BepInEx and the game for the plug-in, and no more. It sets the config folder,
// loads the plug-in assemblies (REPOLib first, the witch mod when present, then the plug-in), adds each
// [BepInPlugin] class to a manager GameObject, runs the engine loop at 60 frames per second of game time,
// and carries out one command a line.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using BepInEx;
using Photon.Pun;
using UnityEngine;

namespace FanRunnerHost
{
    /// <summary>
    /// Plays the loader's and the game's part for the plug-ins. Start must run once before Execute
    /// or RunSeconds, because it creates the manager object the plug-in components live on, and
    /// Unload later destroys that object. Most commands that change the world run at least one
    /// engine frame afterwards, so Update-driven reactions show up before the next printing
    /// command.
    /// </summary>
    public sealed class GameHost
    {
        /// The plug-in assemblies, in the order BepInEx loads them (hard dependencies first).
        public static readonly string[] PluginAssemblies = { "REPOLib", "SampleWitchMod", "FanRunnerTestClone" };

        private readonly string _pluginDirectory;
        /// <summary>
        /// Compared case-insensitively against both assembly names and BepInPlugin GUIDs, so one
        /// set serves either kind of --without value.
        /// </summary>
        private readonly HashSet<string> _without;
        /// <summary>
        /// The one object every plug-in component is added to. Start sets it, and Unload destroys
        /// it.
        /// </summary>
        private GameObject _manager;

        /// <param name="without">Plug-in GUIDs or assembly names to leave out, as if not installed.</param>
        public GameHost(string pluginDirectory, IEnumerable<string> without)
        {
            _pluginDirectory = pluginDirectory;
            // A null list becomes an empty set, so every assembly that is found loads.
            _without = new HashSet<string>(without ?? Enumerable.Empty<string>(), StringComparer.OrdinalIgnoreCase);
        }

        public void Start()
        {
            // Set before any plug-in component exists, because each plug-in's Config path is built
            // from Paths.ConfigPath on first use.
            Paths.ConfigPath = Path.Combine(Directory.GetCurrentDirectory(), "BepInEx", "config");
            Directory.CreateDirectory(Paths.ConfigPath);
            GameWorld.EnsureAssets();
            _manager = new GameObject("BepInEx_Manager");
            // Keeps the manager, and so all plug-ins, alive across later level loads.
            UnityEngine.Object.DontDestroyOnLoad(_manager);
            foreach (string name in PluginAssemblies)
            {
                string path = Path.Combine(_pluginDirectory, name + ".dll");
                // A missing dll is skipped silently, just like an excluded name. For example,
                // "--without SampleWitchMod" drops every plug-in class in that assembly.
                if (_without.Contains(name) || !File.Exists(path)) continue;
                Assembly assembly = Assembly.LoadFrom(path);
                // Takes only concrete BaseUnityPlugin subclasses. One assembly may add several
                // components.
                foreach (Type type in assembly.GetTypes().Where(t => typeof(BaseUnityPlugin).IsAssignableFrom(t) && !t.IsAbstract))
                {
                    BepInPlugin info = type.GetCustomAttribute<BepInPlugin>();
                    // Classes without the attribute are skipped. Excluding one GUID leaves the
                    // other plug-in classes of the same assembly loaded.
                    if (info == null || _without.Contains(info.GUID)) continue;
                    Console.WriteLine("[Info   :   BepInEx] Loading [" + info.Name + " " + info.Version + "]");
                    _manager.AddComponent(type);
                }
            }
            // Runs one frame before any command is read, so the new components have been through
            // the loop once.
            EngineLoop.RunFrame();
        }

        public void RunSeconds(float seconds)
        {
            // Rounds to the nearest whole frame and never goes below one. With FrameSeconds at
            // 1/60, "wait 0.5" runs 30 frames and "wait 0" still runs 1.
            int frames = Mathf.Max(1, Mathf.RoundToInt(seconds / EngineLoop.FrameSeconds));
            for (int i = 0; i < frames; i++) EngineLoop.RunFrame();
        }

        /// Carries out one command line; false after quit.
        public bool Execute(string line)
        {
            // Splitting on a null separator array splits on any whitespace, and RemoveEmptyEntries
            // collapses runs of spaces.
            string[] words = line.Trim().Split((char[])null, StringSplitOptions.RemoveEmptyEntries);
            // Blank lines and lines starting with # are neither echoed nor run, and reading goes
            // on.
            if (words.Length == 0 || words[0].StartsWith("#")) return true;
            Console.WriteLine("> " + line.Trim());
            // Everything after the command word, with its inner spacing kept. This lets click,
            // objects and loaded take multi-word text: "click  Start Game" gives "Start Game".
            string rest = line.Trim().Substring(words[0].Length).Trim();
            // Only the command word is case-insensitive. Each case reads its own arguments by
            // position, so a missing or non-numeric argument throws out of Execute.
            switch (words[0].ToLowerInvariant())
            {
                case "wait": RunSeconds(Number(words, 1)); break;
                // The key name is parsed case-insensitively into a KeyCode, and a frame follows so
                // the press is seen.
                case "key": Input.Press((KeyCode)Enum.Parse(typeof(KeyCode), words[1], true)); EngineLoop.RunFrame(); break;
                case "click": GUI.Click(rest); EngineLoop.RunFrame(); break;
                case "screen": PrintScreen(); break;
                case "level": LoadLevel(words); break;
                case "pools": PrintPools(); break;
                case "objects": PrintObjects(rest); break;
                // Usage is "player x y z [yaw]". Yaw is optional and taken only when a fifth word
                // exists.
                case "player": MovePlayer(new Vector3(Number(words, 1), Number(words, 2), Number(words, 3)), words.Length > 4 ? Number(words, 4) : (float?)null); break;
                case "spawn": Spawn(words[1], new Vector3(Number(words, 2), Number(words, 3), Number(words, 4))); break;
                // The push direction runs from the local player (or the origin when there is none)
                // to the enemy. The cast truncates the damage: "hurt runner 2.9" deals 2.
                case "hurt": WithEnemy(words[1], e => e.Enemy.Health.Hurt((int)Number(words, 2), (e.Enemy.transform.position - LocalPlayerPosition()).normalized)); break;
                case "stun": WithEnemy(words[1], e => e.Enemy.Stun(Number(words, 2))); break;
                // Usage is "remove <enemy> <TypeName>". The type name must match a component's
                // short class name exactly, including case.
                case "remove": WithEnemy(words[1], e => RemoveComponent(e, words[2])); break;
                case "enemies": PrintEnemies(); break;
                case "look": WithEnemy(words[1], PrintLook); break;
                case "players": PrintPlayers(); break;
                case "valuables": PrintValuables(); break;
                case "sounds": PrintSounds(); break;
                case "client": PhotonNetwork.SetClient(true); Console.WriteLine("Session: non-host client."); break;
                case "host": PhotonNetwork.SetClient(false); Console.WriteLine("Session: host."); break;
                case "unload": Unload(); break;
                case "loaded": PrintLoaded(rest); break;
                // The false return is how the caller learns to stop reading. Quit has already shut
                // the loop down.
                case "quit": Quit(); return false;
                default: Console.WriteLine("Unknown command: " + words[0]); break;
            }
            return true;
        }

        public void Quit()
        {
            EngineLoop.Shutdown();
            Console.WriteLine("Game closed.");
        }

        /// Destroys the plug-ins' manager object as the game does when it closes (their OnDestroy runs), but keeps the game running.
        private void Unload()
        {
            // Destroy only requests removal. The frames that follow carry it out, which is when
            // the plug-ins' OnDestroy can run.
            UnityEngine.Object.Destroy(_manager);
            EngineLoop.RunFrame();
            EngineLoop.RunFrame();
            Console.WriteLine("Plug-ins unloaded.");
        }

        /// Every loaded GameObject and asset (not components), active or not, whose name contains the text.
        private static void PrintLoaded(string text)
        {
            // FindObjectsOfTypeAll also returns inactive objects and assets. Components are
            // filtered out so each object appears once by name. An empty text matches everything,
            // because IndexOf("") is 0.
            var found = Resources.FindObjectsOfTypeAll<UnityEngine.Object>().Where(o => !(o is Component) && o.name.IndexOf(text, StringComparison.OrdinalIgnoreCase) >= 0).ToList();
            Console.WriteLine("Loaded: " + found.Count);
            foreach (UnityEngine.Object o in found) Console.WriteLine("  " + o.name + " (" + o.GetType().Name + ")");
        }

        private static void LoadLevel(string[] words)
        {
            // Arguments may come in any order: "level 3 compact" and "level compact 3" are the
            // same. The first word that parses as an integer is the count, and the count defaults
            // to 1.
            bool compact = words.Skip(1).Any(w => w.Equals("compact", StringComparison.OrdinalIgnoreCase));
            string count = words.Skip(1).FirstOrDefault(w => int.TryParse(w, out _));
            GameWorld.LoadLevel(compact, count != null ? int.Parse(count, CultureInfo.InvariantCulture) : 1);
            EngineLoop.RunFrame();
        }

        /// <summary>
        /// Parsing uses the invariant culture, so "1.5" reads the same on any system locale.
        /// </summary>
        private static float Number(string[] words, int index)
            => float.Parse(words[index], NumberStyles.Float, CultureInfo.InvariantCulture);

        /// <summary>
        /// The origin stands in when there is no local player. This affects both the hurt direction
        /// and which matching enemy counts as nearest.
        /// </summary>
        private static Vector3 LocalPlayerPosition() => PlayerAvatar.instance != null ? PlayerAvatar.instance.transform.position : Vector3.zero;

        private static void MovePlayer(Vector3 position, float? yaw)
        {
            if (PlayerAvatar.instance == null) { Console.WriteLine("No local player."); return; }
            PlayerAvatar.instance.transform.position = position;
            // Yaw is in degrees about the vertical axis only, so any earlier pitch or roll is
            // dropped.
            if (yaw.HasValue) PlayerAvatar.instance.transform.rotation = Quaternion.Euler(0f, yaw.Value, 0f);
            EngineLoop.RunFrame();
        }

        private static void Spawn(string name, Vector3 position)
        {
            // Takes the first setup in VanillaSetups order whose name contains the text. A short
            // text such as "h" can therefore pick a different enemy than intended.
            EnemySetup setup = GameWorld.VanillaSetups.FirstOrDefault(s => s.name.IndexOf(name, StringComparison.OrdinalIgnoreCase) >= 0);
            if (setup == null) { Console.WriteLine("No vanilla enemy setup matches " + name + "."); return; }
            List<EnemyParent> spawned = REPOLib.Modules.Enemies.SpawnEnemy(setup, position, Quaternion.identity, false);
            Console.WriteLine("Spawned " + spawned.Count + " x " + setup.name + ".");
            EngineLoop.RunFrame();
        }

        private static IEnumerable<EnemyParent> LiveEnemies()
            => UnityEngine.Object.FindObjectsOfType<EnemyParent>();

        private static void WithEnemy(string name, Action<EnemyParent> action)
        {
            // Matches either the display name or the object name. When several enemies match, the
            // one nearest the local player is chosen.
            EnemyParent target = LiveEnemies()
                .Where(e => e.enemyName.IndexOf(name, StringComparison.OrdinalIgnoreCase) >= 0 || e.name.IndexOf(name, StringComparison.OrdinalIgnoreCase) >= 0)
                .OrderBy(e => Vector3.Distance(e.Enemy.transform.position, LocalPlayerPosition())).FirstOrDefault();
            if (target == null) { Console.WriteLine("No enemy matches " + name + "."); return; }
            action(target);
            EngineLoop.RunFrame();
        }

        private static void RemoveComponent(EnemyParent enemy, string typeName)
        {
            // Passing true includes inactive children, so parts kept inactive, such as the hurt
            // collider, can still be removed. The first match in hierarchy order wins.
            Component component = enemy.GetComponentsInChildren<Component>(true).FirstOrDefault(c => c.GetType().Name == typeName);
            if (component == null) { Console.WriteLine("No " + typeName + " on " + enemy.name + "."); return; }
            Console.WriteLine("Removed " + typeName + " from " + component.gameObject.name + ".");
            // The message is written first because the component cannot be used once it is
            // destroyed. The immediate destroy takes effect before the frame WithEnemy runs next.
            UnityEngine.Object.DestroyImmediate(component);
        }

        private static string Drawn(GameObject root)
        {
            // Only active objects are searched, and disabled renderers are dropped too. A fully
            // hidden or despawned enemy prints "nothing".
            var names = root.GetComponentsInChildren<Renderer>().Where(r => r.enabled).Select(r => r.gameObject.name).ToList();
            return names.Count == 0 ? "nothing" : string.Join(", ", names);
        }

        private static void PrintScreen()
        {
            Console.WriteLine("Screen (" + GUI.LastFrame.Count + " elements; cursor " + Cursor.lockState + (Cursor.visible ? ", visible" : ", hidden") + "):");
            foreach (GuiElement element in GUI.LastFrame) Console.WriteLine("  " + element);
            // Prints an empty mission text when there is no MissionUI.
            Console.WriteLine("Mission: " + (MissionUI.instance != null ? MissionUI.instance.LastText : ""));
        }

        private static void PrintEnemies()
        {
            var enemies = LiveEnemies().ToList();
            Console.WriteLine("Enemies: " + enemies.Count);
            foreach (EnemyParent e in enemies)
            {
                Enemy enemy = e.Enemy;
                // A missing brain prints an empty state name. "facing" is the yaw rounded to whole
                // degrees.
                Console.WriteLine(string.Format(CultureInfo.InvariantCulture, "  {0} [{1}] at {2} facing {3:0} state {4}/{5} health {6}{7} vision [{8}] drawn: {9}",
                    e.enemyName, e.name, enemy.transform.position.ToString("F2"), enemy.transform.eulerAngles.y, enemy.Brain?.StateName, enemy.CurrentState,
                    enemy.Health.healthCurrent, e.Spawned ? "" : " (despawned)", string.Join(" ", enemy.Vision.VisionTriggered.Select(v => v.Key + (v.Value ? "=seen" : "=unseen"))), Drawn(e.gameObject)));
            }
        }

        /// Each drawn renderer of the enemy: where it is, its tilt from upright and yaw, and the colour each
        /// material slot shows (its property-block colour over its material's).
        private static void PrintLook(EnemyParent e)
        {
            Console.WriteLine("Look of " + e.enemyName + ":");
            foreach (Renderer r in e.GetComponentsInChildren<Renderer>().Where(r => r.enabled))
            {
                Transform t = r.transform;
                Console.WriteLine(string.Format(CultureInfo.InvariantCulture, "  {0} at {1} tilt {2:0} yaw {3:0}",
                    r.gameObject.name, t.position.ToString("F2"), Vector3.Angle(t.up, Vector3.up), t.eulerAngles.y));
                // Each material slot is read with its own index, since a renderer can hold a
                // separate property block per slot.
                Material[] materials = r.sharedMaterials;
                for (int i = 0; i < materials.Length; i++)
                {
                    var block = new MaterialPropertyBlock();
                    r.GetPropertyBlock(block, i);
                    // Uses _BaseColor when the material has it, otherwise _Color. A null material
                    // falls back to _Color.
                    string id = materials[i] != null && materials[i].HasProperty("_BaseColor") ? "_BaseColor" : "_Color";
                    // A property-block colour wins over the material's own. With neither a block
                    // value nor a material, the slot prints 0.00 0.00 0.00.
                    Color c = block.HasProperty(id) ? block.GetColor(id) : materials[i] != null ? materials[i].GetColor(id) : Color.clear;
                    Console.WriteLine(string.Format(CultureInfo.InvariantCulture, "    colour[{0}] {1:0.00} {2:0.00} {3:0.00}", i, c.r, c.g, c.b));
                }
            }
        }

        private static void PrintObjects(string part)
        {
            // Only active objects are searched. An empty text lists every transform in the scene.
            var found = UnityEngine.Object.FindObjectsOfType<Transform>().Where(t => t.gameObject.name.IndexOf(part, StringComparison.OrdinalIgnoreCase) >= 0).ToList();
            Console.WriteLine("Objects matching " + part + ": " + found.Count);
            foreach (Transform t in found)
            {
                // A mesh's pose shows as the sum of its vertex coordinates (it changes whenever a vertex moves).
                Mesh mesh = t.GetComponent<MeshFilter>()?.sharedMesh;
                string pose = mesh == null ? "" : string.Format(CultureInfo.InvariantCulture, " pose {0:0.0000}", mesh.vertices.Sum(v => v.x + v.y + v.z));
                Collider collider = t.GetComponent<Collider>();
                Renderer renderer = t.GetComponent<Renderer>();
                // Collider and renderer states are printed only when that component exists on the
                // object itself.
                string parts = (collider == null ? "" : collider.enabled ? " collider on" : " collider off") + (renderer == null ? "" : renderer.enabled ? " drawn" : " hidden");
                Console.WriteLine("  " + t.gameObject.name + " at " + t.position.ToString("F2") + " rotation " + t.eulerAngles.ToString("F0") + " scale " + t.localScale.ToString("F2") + pose + parts);
            }
        }

        private static void PrintPools()
        {
            EnemyDirector director = EnemyDirector.instance;
            // There is no director until a level has been loaded.
            if (director == null) { Console.WriteLine("No level."); return; }
            Console.WriteLine("enemiesDifficulty1: " + string.Join(", ", director.enemiesDifficulty1.Select(s => s.name)));
            Console.WriteLine("enemiesDifficulty2: " + string.Join(", ", director.enemiesDifficulty2.Select(s => s.name)));
            Console.WriteLine("enemiesDifficulty3: " + string.Join(", ", director.enemiesDifficulty3.Select(s => s.name)));
            // Lists the setups chosen for this level, next to the three difficulty pools they may
            // come from.
            Console.WriteLine("picked: " + string.Join(", ", director.enemyList.Select(s => s.name)));
            Console.WriteLine("REPOLib AllEnemies: " + string.Join(", ", REPOLib.Modules.Enemies.AllEnemies.Select(s => s.name)));
        }

        private static void PrintPlayers()
        {
            // Without a GameDirector the list is empty and "Players: 0" prints. Null entries count
            // toward the total but are not listed.
            var players = GameDirector.instance != null ? GameDirector.instance.PlayerList : new List<PlayerAvatar>();
            Console.WriteLine("Players: " + players.Count);
            foreach (PlayerAvatar p in players.Where(p => p != null))
                Console.WriteLine("  " + p.playerName + " at " + p.transform.position.ToString("F2") + " health " + p.playerHealth.health
                    + (p.playerHealth.dead ? " dead" : "") + (p.tumble.isTumbling ? " tumbling" : ""));
        }

        private static void PrintSounds()
        {
            var played = AudioLog.TakePlayed();
            Console.WriteLine("Sounds played: " + played.Count);
            foreach (string line in played) Console.WriteLine("  " + line);
        }

        private static void PrintValuables()
        {
            var valuables = UnityEngine.Object.FindObjectsOfType<ValuableObject>();
            Console.WriteLine("Valuables: " + valuables.Length);
            foreach (ValuableObject v in valuables)
                Console.WriteLine("  " + v.name + " at " + v.transform.position.ToString("F2") + " drawn: " + Drawn(v.gameObject));
        }
    }
}
