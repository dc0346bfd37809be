/*
 * Plays baked per-vertex mesh animations read from a binary cache file ("FANIM001" header, format
 * version 1 or 2) by writing interpolated vertex and normal arrays into Unity meshes. A static
 * loader parses the file, creates one child renderer per mesh part, selects the walk clip and
 * applies frame 0. The parsed geometry and clips go into a static cache keyed by full path, so
 * later instances reuse the arrays. Start then rebinds each instance to its own copies of the
 * child meshes. Every LateUpdate either advances the clip on its own (standalone playback) or
 * reads a bound controller's state and planar speed to choose walk, attack or a held rest pose.
 * The Witch path builds one inactive template in PreloadWitch and clones it in LoadWitch; it never
 * parses at spawn time.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Reflection;
using System.Text;
using UnityEngine;
using UnityEngine.Rendering;

namespace FanRunnerTestClone
{
    internal sealed class BakedMeshAnimationPlayer : MonoBehaviour
    {
        /// <summary>
        /// Maps a full file path, compared case-insensitively, to parsed geometry and clips. Every
        /// instance loading the same path shares the UV, triangle, position and normal arrays by
        /// reference. Nothing in this class ever removes an entry.
        /// </summary>
        private static readonly Dictionary<string, AnimationCacheEntry> SharedAnimationCache =
            new Dictionary<string, AnimationCacheEntry>(StringComparer.OrdinalIgnoreCase);
        /// <summary>
        /// Used to find the controller's "currentState" field by reflection, whether that field is
        /// public or private.
        /// </summary>
        private static readonly BindingFlags InstanceFlags =
            BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic;

        /// <summary>
        /// The single inactive template that LoadWitch clones. It is set only when PreloadWitch
        /// finishes without an exception.
        /// </summary>
        private static GameObject WitchVisualTemplate;
        /// <summary>
        /// Full paths recorded at preload; LoadWitch refuses spawn paths that do not match them,
        /// ignoring case.
        /// </summary>
        private static string WitchTemplateAnimationPath;
        private static string WitchTemplateObjPath;
        /// <summary>
        /// Set before the build starts, so a failed preload is never retried; a later PreloadWitch
        /// call rethrows instead.
        /// </summary>
        private static bool WitchVisualPreloadAttempted;
        /// <summary>
        /// The exception from the failed preload, attached as the inner exception of the errors
        /// thrown by PreloadWitch and LoadWitch.
        /// </summary>
        private static Exception WitchVisualPreloadFailure;

        /// <summary>
        /// Compared against the first eight bytes of the file, decoded as ASCII.
        /// </summary>
        private const string Magic = "FANIM001";
        /// <summary>
        /// Version 1 files store every part in every frame; version 2 adds a per-part animated flag
        /// and stores static parts once per clip.
        /// </summary>
        private const int LegacyFormatVersion = 1;
        private const int OptimizedFormatVersion = 2;

        internal static bool IsWitchVisualTemplateReady
        {
            get { return WitchVisualTemplate != null; }
        }

        internal static bool DidWitchVisualPreloadFail
        {
            // True only when a preload ran and recorded an exception; false before any attempt and
            // after a success.
            get { return WitchVisualPreloadAttempted && WitchVisualPreloadFailure != null; }
        }

        internal static string WitchVisualPreloadFailureMessage
        {
            get { return WitchVisualPreloadFailure == null ? string.Empty : WitchVisualPreloadFailure.ToString(); }
        }

        /// <summary>
        /// Start re-reads the animation data from this path on every instance, including clones, so
        /// it must stay set after loading.
        /// </summary>
        [SerializeField] private string _animationPath;
        [SerializeField] private string _objPath;
        [SerializeField] private string _fallbackSkinPath;
        /// <summary>
        /// LoadConfigured overwrites both clip names. An empty attack name means the cache does not
        /// have to contain an attack clip.
        /// </summary>
        [SerializeField] private string _walkClipName = "Creeper_Walk";
        [SerializeField] private string _attackClipName = "Creeper_Fuse";
        /// <summary>
        /// True selects the runner mode: the state is read from a reflected "currentState" field
        /// and the ancestor searched for is EnemyRunner. False selects EnemyHunter and speed-only
        /// logic.
        /// </summary>
        [SerializeField] private bool _useRunnerState = true;

        /// <summary>
        /// Clip names match case-sensitively here, unlike the shared cache's path keys. ClipData
        /// values are shared with the static cache.
        /// </summary>
        private Dictionary<string, ClipData> _clips = new Dictionary<string, ClipData>(StringComparer.Ordinal);
        /// <summary>
        /// Per-instance part records. The Mesh and blend buffers belong to this instance; the UV
        /// and triangle arrays are shared.
        /// </summary>
        private PartData[] _parts;
        private Component _runner;
        /// <summary>
        /// The transform whose horizontal displacement is sampled for speed. It is normally the
        /// controller's transform but can be replaced by BindMovementTransform.
        /// </summary>
        private Transform _movementTransform;
        private FieldInfo _stateField;
        private ClipData _currentClip;
        /// <summary>
        /// Playback cursor measured in frames. The integer part selects frameA and the fraction is
        /// the blend toward frameB.
        /// </summary>
        private float _framePosition;
        /// <summary>
        /// Set whenever the attack clip is selected. Cleared by Advance when a non-looping attack
        /// reaches its last frame, which also fires the completion callback.
        /// </summary>
        private bool _attackActive;
        private bool _externallyPoseFrozen;
        /// <summary>
        /// Set by PlayFuse. While set, runner-mode LateUpdate never switches the clip back to walk
        /// or idle.
        /// </summary>
        private bool _fuseLocked;
        private bool _initialized;
        /// <summary>
        /// Set only by a successful Start. RuntimeReady needs it in addition to _initialized, which
        /// LoadConfigured already sets.
        /// </summary>
        private bool _runtimeStartCompleted;
        /// <summary>
        /// For the Witch walk: becomes true once an applied frame deforms the mesh measurably away
        /// from frame 0. RuntimeReady waits for it.
        /// </summary>
        private bool _walkHasAdvanced;
        private bool _loggedFirstWitchAdvance;
        private float _walkMaxVertexDisplacement;
        private int _walkMovedVertexCount;
        private int _walkMovedPartCount;
        /// <summary>
        /// Elapsed time not yet spent on Witch walk updates, which run in fixed 30 Hz steps.
        /// </summary>
        private float _witchUpdateAccumulator;
        private const float WitchWalkVisualUpdateRate = 30f;
        /// <summary>
        /// A vertex counts as moved once it lies at least this far from its frame-0 position.
        /// </summary>
        private const float WitchWalkVertexMotionThreshold = 0.00025f;
        /// <summary>
        /// The largest single-vertex displacement in a frame must reach this value before the walk
        /// counts as advanced.
        /// </summary>
        private const float WitchWalkMinimumDeformation = 0.0005f;
        /// <summary>
        /// Keeps the missing-attack-clip warning to one log line per instance.
        /// </summary>
        private bool _reportedAttackMissing;
        private Action _attackCompletionCallback;
        private Vector3 _lastRunnerPosition;
        /// <summary>
        /// False until a first position sample exists; speed is then taken from the difference to
        /// the next sample.
        /// </summary>
        private bool _hasLastRunnerPosition;
        /// <summary>
        /// Smoothed horizontal speed in units per second, computed by UpdateRunnerPlanarSpeed.
        /// </summary>
        private float _runnerPlanarSpeed;
        private bool _hasAppliedFrame;
        /// <summary>
        /// The clip, frames and blend of the last write. ApplyFrame compares against these to skip
        /// rewriting an identical pose; -1 never matches a real frame.
        /// </summary>
        private int _lastAppliedFrameA = -1;
        private int _lastAppliedFrameB = -1;
        private float _lastAppliedBlend = -1.0f;
        /// <summary>
        /// Standalone instances never look for a controller; LateUpdate advances the clip on its
        /// own.
        /// </summary>
        private bool _standalonePlayback;
        /// <summary>
        /// When true, a standalone instance shows frame 0 whenever its movement transform is not
        /// moving horizontally.
        /// </summary>
        private bool _standaloneMovementDriven;
        /// <summary>
        /// The pose captured by BeginPoseTransition, one array per part. ApplyFrame fades from it
        /// to the clip pose while it is non-null.
        /// </summary>
        private Vector3[][] _transitionStartVertices;
        private Vector3[][] _transitionStartNormals;
        private float _transitionElapsed;
        private float _transitionDuration;
        /// <summary>
        /// The cross-fade length used for PlayLoopClip, for attack starts and for the return from
        /// attack to walk.
        /// </summary>
        private const float HuntsmanPoseTransitionSeconds = 0.32f;
        private ClipData _lastAppliedClip;

        /// <summary>
        /// Builds a Creeper visual: walk and fuse clips, with the runner-state mode on.
        /// </summary>
        public static GameObject Load(
            string animationPath,
            string objPath,
            string fallbackSkinPath,
            Action<string> warning
        )
        {
            return LoadConfigured(
                animationPath,
                objPath,
                fallbackSkinPath,
                "Creeper_Walk",
                "Creeper_Fuse",
                true,
                "Fan_CreeperRunner_AnimatedVisual",
                warning
            );
        }

        /// <summary>
        /// Builds a Huntsman visual: walk and attack clips, driven by speed rather than by runner
        /// state.
        /// </summary>
        public static GameObject LoadHuntsman(
            string animationPath,
            string objPath,
            string fallbackSkinPath,
            Action<string> warning
        )
        {
            return LoadConfigured(
                animationPath,
                objPath,
                fallbackSkinPath,
                "Huntsman_Walk",
                "Huntsman_Attack",
                false,
                "Fan_Huntsman_AnimatedVisual",
                warning
            );
        }

        /// <summary>
        /// Builds the dragon visual with no attack clip and switches it to standalone playback, so
        /// it flies on its own clock and never looks for a controller.
        /// </summary>
        public static GameObject LoadOoglyDragon(
            string animationPath,
            string objPath,
            string fallbackSkinPath,
            Action<string> warning
        )
        {
            GameObject result = LoadConfigured(
                animationPath,
                objPath,
                fallbackSkinPath,
                "Oogly_Fly",
                string.Empty,
                false,
                "Fan_Oogly_Dragon_AnimatedVisual",
                warning
            );
            // LoadConfigured returns null when the animation file is missing, so the result can be
            // null here.
            if (result != null)
            {
                BakedMeshAnimationPlayer player = result.GetComponent<BakedMeshAnimationPlayer>();
                if (player != null)
                {
                    player._standalonePlayback = true;
                }
            }
            return result;
        }

        /// <summary>
        /// Builds the shared Witch template once, ahead of any spawn. It returns at once if the
        /// template already exists, and throws if an earlier attempt failed. The template is kept
        /// across scene loads and left inactive.
        /// </summary>
        public static void PreloadWitch(
            string animationPath,
            string objPath,
            Action<string> warning
        )
        {
            if (WitchVisualTemplate != null)
            {
                return;
            }
            if (WitchVisualPreloadAttempted)
            {
                throw new InvalidOperationException(
                    "Witch visual preload was already attempted and failed.",
                    WitchVisualPreloadFailure
                );
            }

            WitchVisualPreloadAttempted = true;
            GameObject template = null;
            try
            {
                // The fallback skin path is null, so materials come only from what the OBJ path
                // provides.
                template = LoadConfigured(
                    animationPath,
                    objPath,
                    null,
                    "Witch_Walk",
                    string.Empty,
                    false,
                    "Fan_MinecraftWitch_AnimatedVisual_Template",
                    warning
                );
                // A null result means the animation file was missing; for the Witch that counts as
                // a failure, not as an optional model.
                if (template == null)
                {
                    throw new InvalidOperationException("Could not build the Witch visual template.");
                }
                BakedMeshAnimationPlayer player =
                    template.GetComponent<BakedMeshAnimationPlayer>();
                if (player == null)
                {
                    throw new InvalidOperationException(
                        "Witch visual template has no BakedMeshAnimationPlayer."
                    );
                }
                player._standalonePlayback = true;
                // The template loops the walk on its own clock and never rests at frame 0 for lack
                // of movement.
                player._standaloneMovementDriven = false;
                UnityEngine.Object.DontDestroyOnLoad(template);
                // The source template stays inactive; spawned instances are activated.
                template.SetActive(false);
                WitchVisualTemplate = template;
                // Paths are stored normalised, so a relative path and an absolute path that point
                // to the same file both match in LoadWitch.
                WitchTemplateAnimationPath = Path.GetFullPath(animationPath);
                WitchTemplateObjPath = Path.GetFullPath(objPath);
                UnityEngine.Debug.Log(
                    "[BakedModel] Preloaded Witch visual template, OBJ/MTL, textures and immutable Walk cache before spawn."
                );
            }
            catch (Exception exception)
            {
                // Recorded before cleanup so later calls see the failure. Any partly built
                // template is destroyed before the exception is rethrown.
                WitchVisualPreloadFailure = exception;
                if (template != null)
                {
                    UnityEngine.Object.Destroy(template);
                }
                throw;
            }
        }

        /// <summary>
        /// Spawns a Witch by cloning the preloaded template instead of parsing files. It throws
        /// when there was no preload or when the paths differ from the preloaded ones.
        /// </summary>
        public static GameObject LoadWitch(
            string animationPath,
            string objPath,
            Action<string> warning
        )
        {
            if (WitchVisualTemplate == null)
            {
                throw new InvalidOperationException(
                    "Witch visual template is not preloaded; spawn-time model construction is disabled to prevent frame hitches.",
                    WitchVisualPreloadFailure
                );
            }

            string fullAnimationPath = Path.GetFullPath(animationPath);
            string fullObjPath = Path.GetFullPath(objPath);
            if (!string.Equals(
                    fullAnimationPath,
                    WitchTemplateAnimationPath,
                    StringComparison.OrdinalIgnoreCase
                ) ||
                !string.Equals(
                    fullObjPath,
                    WitchTemplateObjPath,
                    StringComparison.OrdinalIgnoreCase
                ))
            {
                throw new InvalidOperationException(
                    "Witch spawn assets do not match the preloaded visual template paths."
                );
            }

            // The template is inactive, so the clone also starts inactive; its Start only runs
            // after the reset below and the SetActive call.
            GameObject visual = UnityEngine.Object.Instantiate(WitchVisualTemplate);
            visual.name = "Fan_MinecraftWitch_AnimatedVisual";
            BakedMeshAnimationPlayer player =
                visual.GetComponent<BakedMeshAnimationPlayer>();
            if (player == null)
            {
                // The clone is destroyed before throwing, so a failed spawn leaves no object
                // behind.
                UnityEngine.Object.Destroy(visual);
                throw new InvalidOperationException(
                    "Preloaded Witch template has no animation player."
                );
            }
            // This must run before activation; otherwise Start would run on playback state copied
            // from the template.
            player.PrepareWitchSpawnInstance();
            visual.SetActive(true);
            return visual;
        }

        private void PrepareWitchSpawnInstance()
        {
            // Instantiate copies Unity serialized fields only. Clear every
            // playback reference so this spawned object owns its mesh,
            // clip cursor and completion callback independently of other
            // instances.
            _initialized = false;
            _runtimeStartCompleted = false;
            _walkHasAdvanced = false;
            _loggedFirstWitchAdvance = false;
            _walkMaxVertexDisplacement = 0.0f;
            _walkMovedVertexCount = 0;
            _walkMovedPartCount = 0;
            _witchUpdateAccumulator = 0.0f;
            _hasAppliedFrame = false;
            _currentClip = null;
            _parts = null;
            // A fresh dictionary, so the clips Start adds are held in a map owned by this
            // instance; the ClipData values still come from the shared cache.
            _clips = new Dictionary<string, ClipData>(StringComparer.Ordinal);
            _runner = null;
            _movementTransform = null;
            _stateField = null;
            _attackActive = false;
            _externallyPoseFrozen = false;
            _fuseLocked = false;
            _reportedAttackMissing = false;
            _attackCompletionCallback = null;
            _lastRunnerPosition = Vector3.zero;
            _hasLastRunnerPosition = false;
            _runnerPlanarSpeed = 0.0f;
            _lastAppliedClip = null;
            _lastAppliedFrameA = -1;
            _lastAppliedFrameB = -1;
            _lastAppliedBlend = -1.0f;
            _transitionStartVertices = null;
            _transitionStartNormals = null;
            _transitionElapsed = 0.0f;
            _transitionDuration = 0.0f;
            // Together with Start's clip-name check, this keeps every spawned Witch on standalone
            // playback, not tied to any controller.
            _standalonePlayback = true;
            _standaloneMovementDriven = false;
            _useRunnerState = false;
        }

        /// <summary>
        /// Shared loader behind all the public entry points. A missing or empty animation path
        /// returns null, but a missing OBJ throws. The clip names must be assigned before
        /// ReadAnimationFile, which checks that they exist in the cache. SelectClip must run before
        /// ApplyFrame, which reads the current clip. On any exception the half-built root is
        /// destroyed and the exception is rethrown.
        /// </summary>
        private static GameObject LoadConfigured(
            string animationPath,
            string objPath,
            string fallbackSkinPath,
            string walkClipName,
            string attackClipName,
            bool useRunnerState,
            string objectName,
            Action<string> warning
        )
        {
            if (string.IsNullOrEmpty(animationPath) || !File.Exists(animationPath))
            {
                return null;
            }
            if (string.IsNullOrEmpty(objPath) || !File.Exists(objPath))
            {
                throw new FileNotFoundException("The exported OBJ model was not found.", objPath);
            }

            GameObject root = new GameObject(objectName);
            try
            {
                BakedMeshAnimationPlayer player = root.AddComponent<BakedMeshAnimationPlayer>();
                player._animationPath = animationPath;
                player._objPath = objPath;
                player._fallbackSkinPath = fallbackSkinPath;
                player._walkClipName = walkClipName;
                player._attackClipName = attackClipName;
                player._useRunnerState = useRunnerState;
                player.ReadAnimationFile(animationPath);
                // Needs _parts and the walk clip from ReadAnimationFile; each part's mesh starts
                // at walk frame 0.
                player.CreateRenderers(objPath, fallbackSkinPath, warning);
                player.SelectClip(player._walkClipName, true, true);
                // The meshes already hold frame 0. This call records frame 0 as the last applied
                // pose, so a repeated frame-0 request can be skipped.
                player.ApplyFrame(0, 0.0f);
                player._initialized = true;
                return root;
            }
            catch
            {
                UnityEngine.Object.Destroy(root);
                throw;
            }
        }

        /// <summary>
        /// Requires the attack clip, or the walk clip when no attack clip is configured. So it is
        /// false if the cache lacks the clip this configuration plays.
        /// </summary>
        public bool IsInitialized
        {
            get
            {
                return _initialized &&
                    _clips.ContainsKey(string.IsNullOrEmpty(_attackClipName) ? _walkClipName : _attackClipName);
            }
        }

        public bool RuntimeReady
        {
            get
            {
                // IsInitialized proves that the cache/mesh objects were constructed.
                // This additionally proves the walk pose was applied, and for the
                // Witch that a real runtime vertex advance occurred.
                if (!_runtimeStartCompleted ||
                    !_initialized ||
                    !enabled ||
                    !_hasAppliedFrame ||
                    _parts == null ||
                    _currentClip == null ||
                    !string.Equals(_currentClip.Name, _walkClipName, StringComparison.Ordinal))
                {
                    return false;
                }
                // Every part must have its Mesh; Start replaces these Mesh objects with
                // per-instance copies.
                for (int index = 0; index < _parts.Length; index++)
                {
                    if (_parts[index] == null || _parts[index].Mesh == null)
                    {
                        return false;
                    }
                }
                // Only the Witch also requires proof of a visible deformation, which ApplyFrame
                // sets once frames other than the rest pose are applied.
                if (string.Equals(_walkClipName, "Witch_Walk", StringComparison.Ordinal) &&
                    !_walkHasAdvanced)
                {
                    return false;
                }
                return true;
            }
        }

        public bool HasWalkClip
        {
            get { return _clips != null && !string.IsNullOrEmpty(_walkClipName) && _clips.ContainsKey(_walkClipName); }
        }

        public string ActiveClipName
        {
            get { return _currentClip == null ? string.Empty : _currentClip.Name; }
        }

        /// <summary>
        /// Returns 0 when the walk clip is absent.
        /// </summary>
        public int WalkFrameCount
        {
            get
            {
                ClipData clip;
                return _clips == null || !_clips.TryGetValue(_walkClipName, out clip)
                    ? 0
                    : clip.FrameCount;
            }
        }

        public float WalkFramesPerSecond
        {
            get
            {
                ClipData clip;
                return _clips == null || !_clips.TryGetValue(_walkClipName, out clip)
                    ? 0.0f
                    : clip.FramesPerSecond;
            }
        }

        public int MeshPartCount
        {
            get { return _parts == null ? 0 : _parts.Length; }
        }

        /// <summary>
        /// Unions the per-part bounds that BuildAnimationBounds computed over every clip and frame,
        /// in mesh local space. Parts whose bounds size has a squared length below 0.000001 are
        /// skipped, which is a length below 0.001. Example: parts spanning x -1..0 and 0..2 give
        /// one box spanning -1..2. Returns false when no part qualifies.
        /// </summary>
        internal bool TryGetCombinedAnimationBounds(out Bounds bounds)
        {
            bounds = new Bounds(Vector3.zero, Vector3.zero);
            if (!_initialized || _parts == null || _parts.Length == 0)
            {
                return false;
            }
            bool haveBounds = false;
            for (int partIndex = 0; partIndex < _parts.Length; partIndex++)
            {
                PartData part = _parts[partIndex];
                if (part == null || part.AnimationBounds.size.sqrMagnitude < 0.000001f)
                {
                    continue;
                }
                if (!haveBounds)
                {
                    bounds = part.AnimationBounds;
                    haveBounds = true;
                }
                else
                {
                    bounds.Encapsulate(part.AnimationBounds);
                }
            }
            return haveBounds;
        }

        /// <summary>
        /// Switches to any cached clip as a loop with a 0.32 s cross-fade. It cancels an attack or
        /// fuse, and drops the pending completion callback without calling it. If the clip is
        /// already playing, it keeps its frame position, though a fade from the current pose to
        /// itself still starts.
        /// </summary>
        public bool PlayLoopClip(string clipName)
        {
            if (!_initialized || string.IsNullOrEmpty(clipName) || !_clips.ContainsKey(clipName))
            {
                return false;
            }
            _attackActive = false;
            _fuseLocked = false;
            _attackCompletionCallback = null;
            BeginPoseTransition(HuntsmanPoseTransitionSeconds);
            SelectClip(clipName, true, false);
            return true;
        }

        /// <summary>
        /// Length of the attack from first to last frame: (FrameCount - 1) / FPS, at least 0.02 s,
        /// with FPS treated as at least 1. Example: 31 frames at 30 fps give 1.0 s. Returns 0.5 s
        /// when the attack clip is missing.
        /// </summary>
        public float AttackDurationSeconds
        {
            get
            {
                ClipData attackClip;
                if (!_clips.TryGetValue(_attackClipName, out attackClip))
                {
                    return 0.5f;
                }
                return Mathf.Max(0.02f, (attackClip.FrameCount - 1) / Mathf.Max(1.0f, attackClip.FramesPerSecond));
            }
        }

        public void BindRunner(Component runner)
        {
            BindController(runner, true);
        }

        public void BindHunter(Component hunter)
        {
            BindController(hunter, false);
        }

        /// <summary>
        /// Freezing only affects the controller-driven path of LateUpdate, and an active attack
        /// keeps playing while frozen. Unfreezing resets the speed sample so the distance moved
        /// while frozen is not read as speed.
        /// </summary>
        public void SetExternalPoseFrozen(bool frozen)
        {
            if (_externallyPoseFrozen == frozen)
            {
                return;
            }
            _externallyPoseFrozen = frozen;
            // Without a bound controller there is no sample to re-anchor; the next bind sets one.
            if (!frozen && _runner != null)
            {
                // Re-anchor the movement sample to the current transform before
                // resuming movement updates.
                _lastRunnerPosition = _movementTransform != null
                    ? _movementTransform.position
                    : _runner.transform.position;
                _hasLastRunnerPosition = true;
                _runnerPlanarSpeed = 0.0f;
            }
        }

        /// <summary>
        /// Binds the controller and resets the speed sample. In runner mode it also looks up the
        /// "currentState" field by reflection; when no such field exists, _stateField stays null
        /// and LateUpdate keeps searching ancestors. Clearing _hasAppliedFrame makes the next
        /// ApplyFrame write even an unchanged pose.
        /// </summary>
        private void BindController(Component controller, bool useRunnerState)
        {
            _runner = controller;
            _movementTransform = controller != null ? controller.transform : null;
            _useRunnerState = useRunnerState;
            _stateField = useRunnerState && controller != null
                ? controller.GetType().GetField("currentState", InstanceFlags)
                : null;
            _hasLastRunnerPosition = _movementTransform != null;
            _lastRunnerPosition = _movementTransform != null ? _movementTransform.position : Vector3.zero;
            _runnerPlanarSpeed = 0.0f;
            _hasAppliedFrame = false;
        }

        /// <summary>
        /// Does nothing for the transform already bound. Otherwise the speed sample restarts at the
        /// new transform's position, with speed 0.
        /// </summary>
        public void BindMovementTransform(Transform movementTransform)
        {
            if (_movementTransform == movementTransform)
            {
                return;
            }
            _movementTransform = movementTransform;
            _hasLastRunnerPosition = movementTransform != null;
            _lastRunnerPosition = movementTransform != null ? movementTransform.position : Vector3.zero;
            _runnerPlanarSpeed = 0.0f;
        }

        public void SetStandaloneMovementDriven(bool movementDriven)
        {
            _standaloneMovementDriven = movementDriven;
            // Re-anchor the movement sample so the first application cannot be
            // mistaken for the previous step's speed.
            _hasLastRunnerPosition = _movementTransform != null;
            _lastRunnerPosition = _movementTransform != null ? _movementTransform.position : Vector3.zero;
            _runnerPlanarSpeed = 0.0f;
        }

        /// <summary>
        /// Runs on each active instance, including those built by LoadConfigured and Witch clones.
        /// It reloads the clips (normally from the shared cache) and replaces each child mesh with
        /// a private copy before applying frame 0. Any failure logs an error and disables the
        /// component, so LateUpdate stops running.
        /// </summary>
        private void Start()
        {
            _runtimeStartCompleted = false;
            _walkHasAdvanced = false;
            _loggedFirstWitchAdvance = false;
            _walkMaxVertexDisplacement = 0.0f;
            _walkMovedVertexCount = 0;
            _walkMovedPartCount = 0;
            _witchUpdateAccumulator = 0.0f;

            // Standalone mode is restored by walk-clip name, ignoring case, because spawned copies
            // may carry serialized mode flags from elsewhere.
            if (string.Equals(_walkClipName, "Oogly_Fly", StringComparison.OrdinalIgnoreCase) ||
                string.Equals(_walkClipName, "Witch_Walk", StringComparison.OrdinalIgnoreCase))
            {
                _standalonePlayback = true;
                _useRunnerState = false;
                UnityEngine.Debug.Log("[BakedModel] " + _walkClipName + " standalone playback restored on spawned instance.");
            }

            try
            {
                // Construct per-instance mesh and cache state on the active object.
                _clips.Clear();
                // Rebuilds _parts as new PartData records, so each instance's Mesh and blend
                // buffers are separate even when the geometry comes from the cache.
                ReadAnimationFile(_animationPath);
                // Finds the children by the exact names CreateRenderers gave them. The part index
                // in each name ties each child to its PartData.
                BindExistingMeshesAndMakeUniqueCopies();
                SelectClip(_walkClipName, true, true);
                ApplyFrame(0, 0.0f);
                // Only controller-driven instances search for a controller here; if none is found,
                // LateUpdate retries.
                if (!_standalonePlayback)
                {
                    ResolveControllerAncestor();
                }
                _initialized = true;
                _runtimeStartCompleted = true;
                UnityEngine.Debug.Log(
                    "[BakedModel] Runtime animation initialized: clip=" +
                    (_currentClip == null ? "<none>" : _currentClip.Name) +
                    "; frames=" + (_currentClip == null ? 0 : _currentClip.FrameCount).ToString() +
                    "; fps=" + (_currentClip == null ? 0.0f : _currentClip.FramesPerSecond).ToString("0.0") +
                    "; meshParts=" + (_parts == null ? 0 : _parts.Length).ToString() +
                    "; standalone=" + _standalonePlayback.ToString() +
                    "; movementDriven=" + _standaloneMovementDriven.ToString() + "."
                );
            }
            catch (Exception exception)
            {
                _initialized = false;
                _runtimeStartCompleted = false;
                UnityEngine.Debug.LogError(
                    "[BakedModel] Could not initialize per-instance animation playback: " + exception
                );
                enabled = false;
            }
        }

        /// <summary>
        /// Starts the fuse clip once, not looping, and locks it. Once locked, runner-mode
        /// LateUpdate plays it to the end and then holds the last frame. A missing fuse clip is
        /// warned about once per instance and ignored.
        /// </summary>
        public void PlayFuse()
        {
            ClipData fuse;
            if (!_clips.TryGetValue(_attackClipName, out fuse))
            {
                if (!_reportedAttackMissing)
                {
                    UnityEngine.Debug.LogWarning(
                        "[BakedModel] " + _attackClipName + " was not found in the animation cache."
                    );
                    _reportedAttackMissing = true;
                }
                return;
            }

            // Start the fuse exactly once; restarting on every call would leave
            // the model frozen on frame 0.
            if (_fuseLocked && _currentClip != null && _currentClip.Name == _attackClipName)
            {
                return;
            }

            _fuseLocked = true;
            _attackActive = true;
            SelectClip(_attackClipName, false, true);
            UnityEngine.Debug.Log("[BakedModel] " + _attackClipName + " started.");
        }

        public void PlayAttack()
        {
            PlayAttack(null);
        }

        /// <summary>
        /// Starts the attack clip with a cross-fade and stores a callback that Advance calls when
        /// the clip reaches its final frame. In runner mode it starts the fuse instead and returns
        /// false. If the attack is already playing, it keeps playing; a non-null callback replaces
        /// the pending one and the method returns true.
        /// </summary>
        public bool PlayAttack(Action onCompleted)
        {
            if (!_initialized)
            {
                return false;
            }
            if (_useRunnerState)
            {
                PlayFuse();
                return false;
            }
            if (!_clips.ContainsKey(_attackClipName))
            {
                return false;
            }
            if (_attackActive && _currentClip != null && _currentClip.Name == _attackClipName)
            {
                if (onCompleted != null)
                {
                    _attackCompletionCallback = onCompleted;
                }
                return true;
            }

            _attackCompletionCallback = onCompleted;
            // An attack started here is not locked, so speed-driven LateUpdate can fade back to
            // walk once the clip ends.
            _fuseLocked = false;
            _attackActive = true;
            BeginPoseTransition(HuntsmanPoseTransitionSeconds);
            SelectClip(_attackClipName, false, true);
            return true;
        }

        /// <summary>
        /// Returns at once to walk frame 0 with no cross-fade. Any pending completion callback is
        /// dropped without being called.
        /// </summary>
        public void ResetFuse()
        {
            _fuseLocked = false;
            _attackActive = false;
            _attackCompletionCallback = null;
            SelectClip(_walkClipName, true, true);
            ApplyFrame(0, 0.0f);
        }

        /// <summary>
        /// Chooses and applies this frame's pose after movement has run. Standalone instances
        /// advance on their own clock, with an optional rest pose when their movement transform
        /// stops. Controller-driven instances read the state and the smoothed planar speed. From
        /// these they choose between attack, held fuse, stun hold, rest pose and walk, with walk
        /// played 1.3 times faster in running states.
        /// </summary>
        private void LateUpdate()
        {
            if (!_initialized || _currentClip == null)
            {
                return;
            }

            // Standalone visuals never bind or search for a controller; they
            // advance their own clip, optionally driven by the movement transform.
            if (_standalonePlayback)
            {
                // The transition clock advances before any early return, so a fade keeps
                // progressing even on frames that show the rest pose.
                if (_transitionStartVertices != null)
                {
                    _transitionElapsed = Mathf.Min(
                        _transitionDuration,
                        _transitionElapsed + Time.deltaTime
                    );
                }
                if (_standaloneMovementDriven && _movementTransform != null)
                {
                    Vector3 current = _movementTransform.position;
                    if (!_hasLastRunnerPosition)
                    {
                        _lastRunnerPosition = current;
                        _hasLastRunnerPosition = true;
                    }
                    Vector3 delta = current - _lastRunnerPosition;
                    _lastRunnerPosition = current;
                    delta.y = 0.0f;
                    // This speed is not smoothed, and the division guards against a zero
                    // deltaTime. Example: moving 0.001 in 0.02 s gives 0.05, which is at or below
                    // 0.06, so frame 0 is shown.
                    float observedPlanarSpeed =
                        delta.magnitude / Mathf.Max(Time.deltaTime, 0.0001f);

                    // A stop shows a single rest pose instead of continuing
                    // to advance the cycle.
                    if (observedPlanarSpeed <= 0.06f)
                    {
                        // Writes frame 0 without touching _framePosition, so when movement resumes
                        // the cycle continues where it stopped.
                        ApplyFrame(0, 0.0f);
                        return;
                    }
                }
                if (string.Equals(_walkClipName, "Witch_Walk", StringComparison.Ordinal))
                {
                    _witchUpdateAccumulator += Time.deltaTime;
                    // Example: an accumulated 0.05 s with a 0.0333 s interval gives one step of
                    // 0.0333 s, and 0.0167 s is carried to the next frame.
                    float updateInterval = 1.0f / WitchWalkVisualUpdateRate;
                    if (_witchUpdateAccumulator < updateInterval)
                    {
                        return;
                    }
                    // Spend the real elapsed time in exact 30 Hz animation steps,
                    // with the remainder retained; this reduces skinning work
                    // without changing the clip's duration.
                    float visualDelta = Mathf.Max(
                        1,
                        Mathf.FloorToInt(_witchUpdateAccumulator / updateInterval)
                    ) * updateInterval;
                    _witchUpdateAccumulator = Mathf.Max(
                        0.0f,
                        _witchUpdateAccumulator - visualDelta
                    );
                    Advance(visualDelta);
                    return;
                }
                Advance(Time.deltaTime);
                return;
            }
            // A freeze holds whatever pose was last written, but an attack still plays through.
            if (_externallyPoseFrozen && !_attackActive)
            {
                return;
            }

            // While no controller is bound, the ancestor search repeats every frame; this handles
            // visuals that are parented under a controller after Start.
            if (_runner == null || (_useRunnerState && _stateField == null))
            {
                ResolveControllerAncestor();
            }
            if (_runner == null || (_useRunnerState && _stateField == null))
            {
                return;
            }

            string controllerState = "";
            if (_useRunnerState)
            {
                try
                {
                    object rawState = _stateField.GetValue(_runner);
                    if (rawState != null)
                    {
                        controllerState = rawState.ToString();
                    }
                }
                catch
                {
                    // A failed reflection read skips this frame's update and leaves the last pose
                    // on screen.
                    return;
                }
            }
            // Runs every frame on this path, even during attacks, so the speed is current when
            // walking resumes.
            UpdateRunnerPlanarSpeed();
            if (_transitionStartVertices != null)
            {
                _transitionElapsed = Mathf.Min(
                    _transitionDuration,
                    _transitionElapsed + Time.deltaTime
                );
            }

            // Controllers without runner state play attacks through to the end, then walk (or the
            // loop clip PlayLoopClip chose) while the smoothed speed is above 0.08 and hold frame
            // 0 below it.
            if (!_useRunnerState)
            {
                if (_attackActive)
                {
                    Advance(Time.deltaTime);
                    return;
                }
                // The frame after an attack ends, the attack clip is still current and holds its
                // last frame. This fades back to the walk loop; a clip chosen by PlayLoopClip is
                // not the attack, so it stays.
                if (_currentClip != null && _currentClip.Name == _attackClipName)
                {
                    BeginPoseTransition(HuntsmanPoseTransitionSeconds);
                    SelectClip(_walkClipName, true, false);
                }
                // Like the standalone rest pose, this does not reset _framePosition, so the cycle
                // resumes from the same point.
                if (_runnerPlanarSpeed <= 0.08f)
                {
                    ApplyFrame(0, 0.0f);
                    return;
                }
                Advance(Time.deltaTime);
                return;
            }

            // Once the one-shot fuse has locked, never reset it and never allow
            // run/idle logic to switch it away.
            if (_fuseLocked)
            {
                // After the fuse reaches its final frame, _attackActive is false and the last fuse
                // frame is reapplied every frame.
                if (_attackActive)
                {
                    Advance(Time.deltaTime);
                }
                else
                {
                    ApplyCurrentFrame();
                }
                return;
            }

            // A stunned runner freezes at its current mid-cycle pose instead of dropping to the
            // rest frame.
            if (controllerState == "Stun")
            {
                ApplyCurrentFrame();
                return;
            }
            if (_attackActive)
            {
                Advance(Time.deltaTime);
                return;
            }

            bool stateIsRunning = IsRunningState(controllerState);
            bool stateIsMoving = IsMovingState(controllerState);
            // Use the directly observed transform displacement as a fallback
            // when the controller state does not report movement.
            bool observedMovement = _runnerPlanarSpeed > 0.08f;
            bool effectiveMovement =
                stateIsRunning || stateIsMoving || observedMovement;

            // A no-op when walk is already playing. Any other clip, such as one started by
            // PlayLoopClip, is replaced by walk here without a cross-fade.
            SelectClip(_walkClipName, true, false);
            if (!effectiveMovement)
            {
                ApplyFrame(0, 0.0f);
                return;
            }
            // Running states advance the walk 1.3 times faster. Example: with a 30 fps clip and a
            // 0.02 s frame, that is 0.78 frames instead of 0.6.
            Advance(Time.deltaTime * (stateIsRunning ? 1.3f : 1.0f));
        }

        /// <summary>
        /// Captures each part's current mesh vertices and normals as the start of a cross-fade that
        /// lasts the given number of seconds. Starting a new fade during another one captures the
        /// partly blended pose. If any part lacks a mesh or has arrays of the wrong length, it
        /// returns without starting a fade and leaves the previous transition state untouched.
        /// Clearing _hasAppliedFrame makes sure the next ApplyFrame writes.
        /// </summary>
        private void BeginPoseTransition(float duration)
        {
            if (_parts == null || _parts.Length == 0 || duration <= 0.0f)
            {
                return;
            }
            Vector3[][] startVertices = new Vector3[_parts.Length][];
            Vector3[][] startNormals = new Vector3[_parts.Length][];
            for (int partIndex = 0; partIndex < _parts.Length; partIndex++)
            {
                PartData part = _parts[partIndex];
                if (part.Mesh == null)
                {
                    return;
                }
                startVertices[partIndex] = part.Mesh.vertices;
                startNormals[partIndex] = part.Mesh.normals;
                if (startVertices[partIndex] == null ||
                    startNormals[partIndex] == null ||
                    startVertices[partIndex].Length != part.UVs.Length ||
                    startNormals[partIndex].Length != part.UVs.Length)
                {
                    return;
                }
            }
            _transitionStartVertices = startVertices;
            _transitionStartNormals = startNormals;
            _transitionElapsed = 0.0f;
            _transitionDuration = duration;
            _hasAppliedFrame = false;
        }

        /// <summary>
        /// Smooths the horizontal speed toward the observed value with a factor of deltaTime * 14,
        /// clamped to 1. Example: at 60 fps the factor is about 0.233, so going from 0 toward an
        /// observed 3.0 gives about 0.7 after one frame. Frames of 1/14 s or longer take the
        /// observed speed directly. With no earlier sample, or a deltaTime of 0.0001 or less, the
        /// speed is set to 0 and the sample is re-anchored.
        /// </summary>
        private void UpdateRunnerPlanarSpeed()
        {
            if (_runner == null)
            {
                return;
            }
            Vector3 current = _movementTransform != null
                ? _movementTransform.position
                : _runner.transform.position;
            if (_hasLastRunnerPosition && Time.deltaTime > 0.0001f)
            {
                Vector3 delta = current - _lastRunnerPosition;
                delta.y = 0.0f;
                float observed = delta.magnitude / Time.deltaTime;
                _runnerPlanarSpeed = Mathf.Lerp(
                    _runnerPlanarSpeed,
                    observed,
                    Mathf.Clamp01(Time.deltaTime * 14.0f)
                );
            }
            else
            {
                _runnerPlanarSpeed = 0.0f;
                _hasLastRunnerPosition = true;
            }
            _lastRunnerPosition = current;
        }

        /// <summary>
        /// States that make walk play faster. Any other string, including an empty one, is not a
        /// running state.
        /// </summary>
        private static bool IsRunningState(string state)
        {
            return state == "AttackPlayer" ||
                state == "AttackPlayerOver" ||
                state == "AttackPlayerBackToNavMesh" ||
                state == "LookUnderStart";
        }

        /// <summary>
        /// States that count as movement even when the transform is not seen moving.
        /// </summary>
        private static bool IsMovingState(string state)
        {
            return state == "Roam" ||
                state == "Investigate" ||
                state == "SeekPlayer" ||
                state == "Sneak" ||
                state == "Leave";
        }

        /// <summary>
        /// Fills _parts and _clips from the cache, reusing the shared entry when this full path was
        /// parsed before. On a cache hit the checks for the walk and attack clip names are not
        /// repeated. On a miss, every count, index, flag and float is validated as it is read.
        /// After that, the bounds are built and the result is stored in the shared cache. Callers
        /// start with an empty _clips, so the duplicate check only sees clips from this file.
        /// </summary>
        private void ReadAnimationFile(string path)
        {
            string cacheKey = Path.GetFullPath(path);
            AnimationCacheEntry cached;
            if (SharedAnimationCache.TryGetValue(cacheKey, out cached))
            {
                UseSharedAnimationData(cached);
                return;
            }

            using (FileStream stream = File.OpenRead(path))
            using (BinaryReader reader = new BinaryReader(stream, Encoding.UTF8))
            {
                // A file shorter than eight bytes yields a shorter string, so it fails here as a
                // header mismatch.
                string magic = Encoding.ASCII.GetString(reader.ReadBytes(8));
                if (magic != Magic)
                {
                    throw new InvalidDataException("Unsupported animation cache header: " + magic);
                }

                int formatVersion = reader.ReadInt32();
                if (formatVersion != LegacyFormatVersion && formatVersion != OptimizedFormatVersion)
                {
                    throw new InvalidDataException(
                        "Unsupported animation cache version: " + formatVersion
                    );
                }

                // Layout per part: the object name and the material name as length-prefixed UTF-8
                // strings, then the vertex count and the index count. Then one float pair (the UV)
                // per vertex, then the int32 indices. Version 2 adds an int32 animated flag at the
                // end. BinaryReader reads these values little-endian.
                int partCount = ReadBoundedCount(reader, 1, 256, "mesh part");
                _parts = new PartData[partCount];
                for (int partIndex = 0; partIndex < partCount; partIndex++)
                {
                    PartData part = new PartData();
                    part.ObjectName = ReadSafeString(reader);
                    part.MaterialName = ReadSafeString(reader);
                    int vertexCount = ReadBoundedCount(reader, 3, 200000, "vertex");
                    int indexCount = ReadBoundedCount(reader, 3, 600000, "triangle index");
                    // Counts that are not a multiple of three are rejected; Example: 9 indices
                    // pass as three triangles, while 10 are rejected.
                    if (indexCount % 3 != 0)
                    {
                        throw new InvalidDataException(
                            "Mesh part has a non-triangular index count: " + part.ObjectName
                        );
                    }
                    part.UVs = new Vector2[vertexCount];
                    for (int vertexIndex = 0; vertexIndex < vertexCount; vertexIndex++)
                    {
                        part.UVs[vertexIndex] = new Vector2(
                            reader.ReadSingle(),
                            reader.ReadSingle()
                        );
                    }
                    part.Triangles = new int[indexCount];
                    for (int indexIndex = 0; indexIndex < indexCount; indexIndex++)
                    {
                        int triangleIndex = reader.ReadInt32();
                        // Each index is checked against this part's vertex count, so
                        // mesh.triangles is never given an index that does not exist.
                        if (triangleIndex < 0 || triangleIndex >= vertexCount)
                        {
                            throw new InvalidDataException(
                                "Mesh part contains an out-of-range triangle index."
                            );
                        }
                        part.Triangles[indexIndex] = triangleIndex;
                    }
                    if (formatVersion >= OptimizedFormatVersion)
                    {
                        int animatedFlag = reader.ReadInt32();
                        if (animatedFlag != 0 && animatedFlag != 1)
                        {
                            throw new InvalidDataException(
                                "Mesh part has an invalid animated/static flag: " +
                                animatedFlag + "."
                            );
                        }
                        part.IsAnimated = animatedFlag == 1;
                    }
                    else
                    {
                        // Version 1 has no flag, so every part is stored per frame and treated as
                        // animated.
                        part.IsAnimated = true;
                    }
                    _parts[partIndex] = part;
                }

                // Layout per clip: name, float FPS in (0, 120], frame count 2 to 1200, loop frame
                // count 1 to the frame count, and an int32 loop flag. After these come the static
                // part data (version 2 only), then per frame and per animated part the positions
                // followed by the normals.
                int clipCount = ReadBoundedCount(reader, 1, 16, "animation clip");
                for (int clipIndex = 0; clipIndex < clipCount; clipIndex++)
                {
                    ClipData clip = new ClipData();
                    clip.Name = ReadSafeString(reader);
                    float framesPerSecond = reader.ReadSingle();
                    if (!IsFinite(framesPerSecond) ||
                        framesPerSecond <= 0.0f ||
                        framesPerSecond > 120.0f)
                    {
                        throw new InvalidDataException(
                            "Animation clip has an invalid FPS value: " + framesPerSecond + "."
                        );
                    }
                    clip.FramesPerSecond = framesPerSecond;
                    clip.FrameCount = ReadBoundedCount(reader, 2, 1200, "animation frame");
                    // For looping clips this is the wrap point: Example: 25 stored frames with a
                    // loop count of 24 cycle through frames 0 to 23, and 23 blends back into 0.
                    clip.LoopFrameCount = ReadBoundedCount(
                        reader,
                        1,
                        clip.FrameCount,
                        "loop frame"
                    );
                    int loopFlag = reader.ReadInt32();
                    if (loopFlag != 0 && loopFlag != 1)
                    {
                        throw new InvalidDataException(
                            "Animation clip has an invalid loop flag: " + loopFlag + "."
                        );
                    }
                    clip.Loop = loopFlag == 1;
                    if (clip.Loop && clip.LoopFrameCount < 2)
                    {
                        throw new InvalidDataException(
                            "Looping animation must contain at least two distinct playable frames: " + clip.Name + "."
                        );
                    }
                    // Non-looping clips ignore the stored loop count and play every frame.
                    if (!clip.Loop)
                    {
                        clip.LoopFrameCount = clip.FrameCount;
                    }
                    clip.Positions = new Vector3[clip.FrameCount][][];
                    clip.Normals = new Vector3[clip.FrameCount][][];
                    // A static part's single array is referenced by every frame of this clip, so
                    // it is stored only once in memory. In version 1 these stay null and are never
                    // read, because every part is animated.
                    Vector3[][] staticPositions = new Vector3[partCount][];
                    Vector3[][] staticNormals = new Vector3[partCount][];
                    if (formatVersion >= OptimizedFormatVersion)
                    {
                        for (int partIndex = 0; partIndex < partCount; partIndex++)
                        {
                            if (_parts[partIndex].IsAnimated)
                            {
                                continue;
                            }
                            int valueCount = _parts[partIndex].UVs.Length;
                            staticPositions[partIndex] = ReadFiniteVectorArray(
                                reader,
                                valueCount,
                                clip.Name,
                                "static vertex"
                            );
                            staticNormals[partIndex] = ReadFiniteVectorArray(
                                reader,
                                valueCount,
                                clip.Name,
                                "static normal"
                            );
                        }
                    }
                    for (int frame = 0; frame < clip.FrameCount; frame++)
                    {
                        clip.Positions[frame] = new Vector3[partCount][];
                        clip.Normals[frame] = new Vector3[partCount][];
                        for (int partIndex = 0; partIndex < partCount; partIndex++)
                        {
                            if (!_parts[partIndex].IsAnimated)
                            {
                                clip.Positions[frame][partIndex] = staticPositions[partIndex];
                                clip.Normals[frame][partIndex] = staticNormals[partIndex];
                                continue;
                            }
                            int valueCount = _parts[partIndex].UVs.Length;
                            clip.Positions[frame][partIndex] = ReadFiniteVectorArray(
                                reader,
                                valueCount,
                                clip.Name,
                                "vertex"
                            );
                            clip.Normals[frame][partIndex] = ReadFiniteVectorArray(
                                reader,
                                valueCount,
                                clip.Name,
                                "normal"
                            );
                        }
                    }
                    // Clip names must be unique, compared case-sensitively. Throwing here means a
                    // bad file is never added to the shared cache.
                    if (_clips.ContainsKey(clip.Name))
                    {
                        throw new InvalidDataException("Duplicate animation clip: " + clip.Name);
                    }
                    _clips.Add(clip.Name, clip);
                }
                // Leftover bytes only produce a warning; the data read so far is kept.
                if (stream.Position != stream.Length)
                {
                    UnityEngine.Debug.LogWarning(
                        "[CreeperRunner] Animation cache has " +
                        (stream.Length - stream.Position) + " unused trailing bytes."
                    );
                }
            }
            // These checks run only on a fresh parse. They ensure that CreateRenderers and
            // SelectClip find the configured walk clip.
            if (!_clips.ContainsKey(_walkClipName))
            {
                throw new InvalidDataException(
                    "Animation cache must contain the default clip " + _walkClipName + "."
                );
            }
            if (!string.IsNullOrEmpty(_attackClipName) && !_clips.ContainsKey(_attackClipName))
            {
                throw new InvalidDataException(
                    "Animation cache must contain the attack clip " + _attackClipName + "."
                );
            }

            // Bounds must be computed before storing, because the cache copies each part's
            // AnimationBounds by value.
            BuildAnimationBounds();
            StoreSharedAnimationData(cacheKey);
        }

        /// <summary>
        /// For each part, builds one box that encloses its vertex positions across every frame of
        /// every clip. The box is assigned as the mesh bounds, so culling covers every animated
        /// pose. Example: positions whose y ranges from 0 in one clip to 1.8 in another give a box
        /// from 0 to 1.8 in y. A part with no positions at all would get a unit box.
        /// </summary>
        private void BuildAnimationBounds()
        {
            for (int partIndex = 0; partIndex < _parts.Length; partIndex++)
            {
                bool haveBounds = false;
                Bounds bounds = new Bounds(Vector3.zero, Vector3.zero);
                foreach (ClipData clip in _clips.Values)
                {
                    for (int frame = 0; frame < clip.FrameCount; frame++)
                    {
                        Vector3[] positions = clip.Positions[frame][partIndex];
                        for (int i = 0; i < positions.Length; i++)
                        {
                            if (!haveBounds)
                            {
                                bounds = new Bounds(positions[i], Vector3.zero);
                                haveBounds = true;
                            }
                            else
                            {
                                bounds.Encapsulate(positions[i]);
                            }
                        }
                    }
                }
                _parts[partIndex].AnimationBounds = haveBounds
                    ? bounds
                    : new Bounds(Vector3.zero, Vector3.one);
            }
        }

        /// <summary>
        /// Stores new PartData records that carry only the shareable fields (no Mesh or blend
        /// buffers), so instances cannot write into each other's render state. The clip dictionary
        /// is copied, but its ClipData objects and arrays are shared. An existing entry for the key
        /// is replaced.
        /// </summary>
        private void StoreSharedAnimationData(string cacheKey)
        {
            AnimationCacheEntry entry = new AnimationCacheEntry();
            entry.Parts = new PartData[_parts.Length];
            for (int partIndex = 0; partIndex < _parts.Length; partIndex++)
            {
                PartData source = _parts[partIndex];
                entry.Parts[partIndex] = new PartData
                {
                    ObjectName = source.ObjectName,
                    MaterialName = source.MaterialName,
                    UVs = source.UVs,
                    Triangles = source.Triangles,
                    IsAnimated = source.IsAnimated,
                    AnimationBounds = source.AnimationBounds
                };
            }
            entry.Clips = new Dictionary<string, ClipData>(_clips, StringComparer.Ordinal);
            SharedAnimationCache[cacheKey] = entry;
        }

        private void UseSharedAnimationData(AnimationCacheEntry entry)
        {
            // Spawned instances share only immutable cached geometry after its
            // first parse. Each root still owns its own Unity Mesh objects.
            _parts = new PartData[entry.Parts.Length];
            for (int partIndex = 0; partIndex < entry.Parts.Length; partIndex++)
            {
                PartData source = entry.Parts[partIndex];
                _parts[partIndex] = new PartData
                {
                    ObjectName = source.ObjectName,
                    MaterialName = source.MaterialName,
                    UVs = source.UVs,
                    Triangles = source.Triangles,
                    IsAnimated = source.IsAnimated,
                    AnimationBounds = source.AnimationBounds
                };
            }
            // Any clips already loaded are discarded in favour of the cached set.
            _clips.Clear();
            foreach (KeyValuePair<string, ClipData> clip in entry.Clips)
            {
                _clips.Add(clip.Key, clip.Value);
            }
            _hasAppliedFrame = false;
        }

        /// <summary>
        /// Creates one child GameObject per part with a new dynamic Mesh posed at walk frame 0 and
        /// a material from RuntimeObjModel. Vertices are assigned before triangles, because Unity
        /// checks triangle indices against the current vertex count. The child names built here are
        /// the ones BindExistingMeshesAndMakeUniqueCopies looks up later.
        /// </summary>
        private void CreateRenderers(string objPath, string fallbackSkinPath, Action<string> warning)
        {
            ClipData walk = _clips[_walkClipName];
            for (int partIndex = 0; partIndex < _parts.Length; partIndex++)
            {
                PartData part = _parts[partIndex];
                Mesh mesh = new Mesh();
                mesh.name = "CreeperRunner_Animated_" + SafeName(part.ObjectName) + "_" +
                    SafeName(part.MaterialName);
                // 16-bit indices can only address vertices 0 to 65535, so larger parts switch to
                // 32-bit indices.
                if (part.UVs.Length > 65535)
                {
                    mesh.indexFormat = IndexFormat.UInt32;
                }
                mesh.MarkDynamic();
                mesh.vertices = walk.Positions[0][partIndex];
                mesh.uv = part.UVs;
                mesh.triangles = part.Triangles;
                mesh.normals = walk.Normals[0][partIndex];
                mesh.bounds = part.AnimationBounds;
                part.Mesh = mesh;
                // Reusable buffers, one entry per vertex, that ApplyFrame fills when blending.
                // This avoids allocating arrays every frame.
                part.BlendVertices = new Vector3[part.UVs.Length];
                part.BlendNormals = new Vector3[part.UVs.Length];

                GameObject partObject = new GameObject(
                    "AnimatedMeshPart_" + partIndex.ToString(CultureInfo.InvariantCulture) + "_" +
                    SafeName(part.ObjectName) + "_" + SafeName(part.MaterialName)
                );
                // Passing false keeps the child's local transform at identity under the root, so
                // the baked positions stay in the root's space.
                partObject.transform.SetParent(transform, false);
                partObject.AddComponent<MeshFilter>().sharedMesh = mesh;
                MeshRenderer renderer = partObject.AddComponent<MeshRenderer>();
                renderer.sharedMaterial = RuntimeObjModel.LoadMaterialForAnimation(
                    part.MaterialName,
                    objPath,
                    fallbackSkinPath,
                    warning
                );
            }
        }

        /// <summary>
        /// For each part, finds the direct child named by index and sanitized names, then replaces
        /// its shared mesh with a private copy. Deforming one instance therefore never changes a
        /// template or another clone. A missing child or mesh throws, which makes Start disable the
        /// component.
        /// </summary>
        private void BindExistingMeshesAndMakeUniqueCopies()
        {
            for (int partIndex = 0; partIndex < _parts.Length; partIndex++)
            {
                PartData part = _parts[partIndex];
                string childName =
                    "AnimatedMeshPart_" + partIndex.ToString(CultureInfo.InvariantCulture) + "_" +
                    SafeName(part.ObjectName) + "_" + SafeName(part.MaterialName);
                Transform existing = transform.Find(childName);
                if (existing == null)
                {
                    throw new InvalidDataException(
                        "Animated mesh child was not found in the spawned prefab: " + childName
                    );
                }
                MeshFilter filter = existing.GetComponent<MeshFilter>();
                if (filter == null || filter.sharedMesh == null)
                {
                    throw new InvalidDataException(
                        "Animated mesh child has no MeshFilter/Mesh: " + childName
                    );
                }

                // Instantiate on a Mesh creates a separate Mesh object. Its bounds are then reset
                // to the animation bounds, because the copy still holds the bounds of whatever
                // pose the source had.
                Mesh mesh = Instantiate(filter.sharedMesh);
                mesh.name = filter.sharedMesh.name + "_Instance";
                mesh.MarkDynamic();
                filter.sharedMesh = mesh;
                mesh.bounds = part.AnimationBounds;
                part.Mesh = mesh;
                part.BlendVertices = new Vector3[part.UVs.Length];
                part.BlendNormals = new Vector3[part.UVs.Length];
            }
        }

        /// <summary>
        /// Walks up from the direct parent (this object itself is skipped), looking for a component
        /// whose short type name is exactly EnemyRunner or EnemyHunter. In runner mode, a match
        /// without a "currentState" field is bound but the search continues. If nothing matches,
        /// the current binding is left as it is.
        /// </summary>
        private void ResolveControllerAncestor()
        {
            string expectedType = _useRunnerState ? "EnemyRunner" : "EnemyHunter";
            for (Transform parent = transform.parent; parent != null; parent = parent.parent)
            {
                Component[] components = parent.GetComponents<Component>();
                for (int index = 0; index < components.Length; index++)
                {
                    Component component = components[index];
                    if (component == null)
                    {
                        continue;
                    }
                    if (string.Equals(component.GetType().Name, expectedType, StringComparison.Ordinal))
                    {
                        BindController(component, _useRunnerState);
                        if (!_useRunnerState || _stateField != null)
                        {
                            return;
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Makes the named clip current, rewinds it to frame 0 and forces the next ApplyFrame to
        /// write. Unknown names are ignored without a log. Selecting the clip already playing does
        /// nothing unless restart is true. Reselecting the Witch walk clears its deformation
        /// metrics, so readiness must be proven again. Selecting the attack clip always marks the
        /// attack as active.
        /// </summary>
        private void SelectClip(string name, bool loop, bool restart)
        {
            ClipData next;
            if (!_clips.TryGetValue(name, out next))
            {
                return;
            }
            if (ReferenceEquals(_currentClip, next) && !restart)
            {
                return;
            }
            if (ReferenceEquals(_currentClip, next) && !loop && !restart)
            {
                return;
            }
            string previousName = _currentClip != null ? _currentClip.Name : "<none>";
            _currentClip = next;
            _framePosition = 0.0f;
            _hasAppliedFrame = false;
            if (string.Equals(_walkClipName, "Witch_Walk", StringComparison.Ordinal) &&
                string.Equals(name, "Witch_Walk", StringComparison.Ordinal))
            {
                _walkHasAdvanced = false;
                _loggedFirstWitchAdvance = false;
                _walkMaxVertexDisplacement = 0.0f;
                _walkMovedVertexCount = 0;
                _walkMovedPartCount = 0;
            }
            if (name == _attackClipName)
            {
                _attackActive = true;
            }
            // A restart of the same clip changes no name, so it is not logged.
            if (!string.Equals(previousName, name, StringComparison.Ordinal))
            {
                UnityEngine.Debug.Log(
                    "[CreeperRunner] Animation changed: " + previousName + " -> " + name + "."
                );
            }
        }

        /// <summary>
        /// Moves the cursor by deltaTime times FPS, then wraps or clamps it and applies the blended
        /// pose. Example: at 30 fps and a 0.02 s frame the cursor gains 0.6 frames. A looping clip
        /// with a loop count of 24 at position 24.3 wraps to 0.3. A non-looping attack stops at
        /// FrameCount - 1 and completes once. Zero or negative time only reapplies the current
        /// pose.
        /// </summary>
        private void Advance(float deltaTime)
        {
            if (_currentClip == null || deltaTime <= 0.0f)
            {
                ApplyCurrentFrame();
                return;
            }
            _framePosition += deltaTime * _currentClip.FramesPerSecond;
            int wrapFrameCount = _currentClip.Loop
                ? _currentClip.LoopFrameCount
                : _currentClip.FrameCount;
            bool attackCompleted = false;
            if (_currentClip.Loop)
            {
                if (_framePosition >= wrapFrameCount)
                {
                    // The modulo also handles a deltaTime long enough to span several loops.
                    _framePosition %= wrapFrameCount;
                }
            }
            else if (_framePosition >= _currentClip.FrameCount - 1)
            {
                _framePosition = _currentClip.FrameCount - 1;
                if (_currentClip.Name == _attackClipName && _attackActive)
                {
                    _attackActive = false;
                    attackCompleted = true;
                }
            }

            int frameA = Mathf.Clamp(
                Mathf.FloorToInt(_framePosition),
                0,
                _currentClip.FrameCount - 1
            );
            // In a loop, the last playable frame blends toward frame 0; a non-looping clip blends
            // its last frame with itself.
            int frameB = frameA + 1;
            if (_currentClip.Loop)
            {
                frameB %= wrapFrameCount;
            }
            else
            {
                frameB = Mathf.Min(frameB, _currentClip.FrameCount - 1);
            }
            ApplyFrame(frameA, _framePosition - frameA, frameB);
            if (attackCompleted)
            {
                // The callback is cleared before it is invoked, so a callback that starts a new
                // attack keeps its own new callback. Exceptions from the callback are logged and
                // do not stop this update.
                Action completion = _attackCompletionCallback;
                _attackCompletionCallback = null;
                if (completion != null)
                {
                    try
                    {
                        completion();
                    }
                    catch (Exception exception)
                    {
                        UnityEngine.Debug.LogError(
                            "[BakedModel] Attack completion callback failed: " + exception
                        );
                    }
                }
            }
        }

        /// <summary>
        /// Reapplies the pose at the current cursor without moving it; this is used for held fuse
        /// and stun poses.
        /// </summary>
        private void ApplyCurrentFrame()
        {
            if (_currentClip == null)
            {
                return;
            }
            int frameA = Mathf.Clamp(
                Mathf.FloorToInt(_framePosition),
                0,
                _currentClip.FrameCount - 1
            );
            int frameB = _currentClip.Loop
                ? (frameA + 1) % _currentClip.LoopFrameCount
                : Mathf.Min(frameA + 1, _currentClip.FrameCount - 1);
            ApplyFrame(frameA, _framePosition - frameA, frameB);
        }

        // Two-argument form for explicit static poses; frameB follows from the current clip.
        private void ApplyFrame(int frameA, float blend)
        {
            // Reads _currentClip without a null check, so it must only be called after a clip is
            // selected, as LoadConfigured, Start and LateUpdate do.
            int frameB = _currentClip.Loop
                ? (frameA + 1) % _currentClip.LoopFrameCount
                : Mathf.Min(frameA + 1, _currentClip.FrameCount - 1);
            ApplyFrame(frameA, blend, frameB);
        }

        /// <summary>
        /// Writes the pose between frameA and frameB into each part's mesh. While a transition
        /// runs, that pose is cross-faded from the captured start pose; parts flagged static are
        /// skipped otherwise. For the Witch walk it also measures how far vertices moved from frame
        /// 0. The last-applied bookkeeping lets identical requests be skipped.
        /// </summary>
        private void ApplyFrame(int frameA, float blend, int frameB)
        {
            if (_currentClip == null)
            {
                return;
            }
            blend = Mathf.Clamp01(blend);
            bool transitioning = _transitionStartVertices != null &&
                _transitionStartNormals != null &&
                _transitionDuration > 0.0f;
            // Example: 0.16 s elapsed of a 0.32 s fade gives 0.5, halfway between the captured
            // pose and the clip pose.
            float transitionBlend = transitioning
                ? Mathf.Clamp01(_transitionElapsed / _transitionDuration)
                : 1.0f;
            bool measureWitchWalk =
                string.Equals(_walkClipName, "Witch_Walk", StringComparison.Ordinal) &&
                string.Equals(_currentClip.Name, "Witch_Walk", StringComparison.Ordinal);
            float frameMaxDisplacement = 0.0f;
            int movedVertexCount = 0;
            int movedPartCount = 0;

            // Reapplying the identical clip/frame/blend combination adds no
            // visual information; skip it unless a transition is running.
            if (!transitioning &&
                _hasAppliedFrame &&
                ReferenceEquals(_lastAppliedClip, _currentClip) &&
                _lastAppliedFrameA == frameA &&
                _lastAppliedFrameB == frameB &&
                Mathf.Abs(_lastAppliedBlend - blend) < 0.00001f)
            {
                return;
            }

            for (int partIndex = 0; partIndex < _parts.Length; partIndex++)
            {
                PartData part = _parts[partIndex];
                // Static parts keep the same data in every frame, so they are rewritten only
                // during a fade, where they must be brought back from the captured pose.
                if (!part.IsAnimated && !transitioning)
                {
                    continue;
                }
                Vector3[] sourceA = _currentClip.Positions[frameA][partIndex];
                Vector3[] sourceB = _currentClip.Positions[frameB][partIndex];
                Vector3[] normalA = _currentClip.Normals[frameA][partIndex];
                Vector3[] normalB = _currentClip.Normals[frameB][partIndex];
                Vector3[] vertices;
                Vector3[] normals;
                if (transitioning)
                {
                    vertices = part.BlendVertices;
                    normals = part.BlendNormals;
                    Vector3[] startVertices = _transitionStartVertices[partIndex];
                    Vector3[] startNormals = _transitionStartNormals[partIndex];
                    for (int index = 0; index < vertices.Length; index++)
                    {
                        // Blends at or below 0.001, or a frame blended with itself, use frameA
                        // exactly instead of interpolating.
                        Vector3 targetVertex = blend <= 0.001f || frameA == frameB
                            ? sourceA[index]
                            : Vector3.LerpUnclamped(sourceA[index], sourceB[index], blend);
                        Vector3 targetNormal = blend <= 0.001f || frameA == frameB
                            ? normalA[index]
                            : Vector3.LerpUnclamped(normalA[index], normalB[index], blend);
                        vertices[index] = Vector3.LerpUnclamped(
                            startVertices[index],
                            targetVertex,
                            transitionBlend
                        );
                        Vector3 transitionNormal = Vector3.LerpUnclamped(
                            startNormals[index],
                            targetNormal,
                            transitionBlend
                        );
                        // A blended normal is renormalised to unit length; when it collapses
                        // toward zero length, as with opposite normals at the midpoint, the target
                        // normal is used instead.
                        float normalLengthSquared = transitionNormal.sqrMagnitude;
                        normals[index] = normalLengthSquared > 0.000001f
                            ? transitionNormal * (1.0f / Mathf.Sqrt(normalLengthSquared))
                            : targetNormal;
                    }
                }
                else if (blend <= 0.001f || frameA == frameB)
                {
                    // Preserve the exact imported frame when no interpolation is
                    // requested, including the first frame of a non-looping fuse.
                    vertices = sourceA;
                    normals = normalA;
                }
                else
                {
                    // Interpolate into the part's reusable blend buffers.
                    vertices = part.BlendVertices;
                    normals = part.BlendNormals;
                    for (int vertexIndex = 0; vertexIndex < vertices.Length; vertexIndex++)
                    {
                        vertices[vertexIndex] = Vector3.LerpUnclamped(
                            sourceA[vertexIndex],
                            sourceB[vertexIndex],
                            blend
                        );
                        Vector3 blendedNormal = Vector3.LerpUnclamped(
                            normalA[vertexIndex],
                            normalB[vertexIndex],
                            blend
                        );
                        // The same renormalisation as in the fade branch, falling back to frameA's
                        // normal when the blend nearly cancels out.
                        float normalLengthSquared = blendedNormal.sqrMagnitude;
                        normals[vertexIndex] = normalLengthSquared > 0.000001f
                            ? blendedNormal * (1.0f / Mathf.Sqrt(normalLengthSquared))
                            : normalA[vertexIndex];
                    }
                }
                if (measureWitchWalk)
                {
                    // Displacement is measured against walk frame 0, so the rest pose itself
                    // measures as zero movement.
                    Vector3[] firstVertices = _currentClip.Positions[0][partIndex];
                    int movedInPart = 0;
                    for (int index = 0; index < vertices.Length; index++)
                    {
                        float displacement = (vertices[index] - firstVertices[index]).magnitude;
                        if (displacement > frameMaxDisplacement)
                        {
                            frameMaxDisplacement = displacement;
                        }
                        if (displacement >= WitchWalkVertexMotionThreshold)
                        {
                            movedInPart++;
                        }
                    }
                    if (movedInPart > 0)
                    {
                        movedPartCount++;
                    }
                    movedVertexCount += movedInPart;
                }
                part.Mesh.vertices = vertices;
                part.Mesh.normals = normals;
            }
            // The fade ends only after a frame at full blend has been written, so the final clip
            // pose is never skipped.
            if (transitioning && transitionBlend >= 1.0f)
            {
                _transitionStartVertices = null;
                _transitionStartNormals = null;
                _transitionElapsed = 0.0f;
                _transitionDuration = 0.0f;
            }
            if (measureWitchWalk)
            {
                // The maximum is kept across the whole run, while the moved counts describe only
                // the latest frame.
                if (frameMaxDisplacement > _walkMaxVertexDisplacement)
                {
                    _walkMaxVertexDisplacement = frameMaxDisplacement;
                }
                _walkMovedVertexCount = movedVertexCount;
                _walkMovedPartCount = movedPartCount;
                // The walk counts as advanced once a frame deforms at least three
                // vertices beyond the minimum deformation; no-op clips stay false.
                _walkHasAdvanced = _walkHasAdvanced ||
                    (frameMaxDisplacement >= WitchWalkMinimumDeformation &&
                     movedVertexCount >= 3 &&
                     movedPartCount > 0);
                if (_walkHasAdvanced && !_loggedFirstWitchAdvance)
                {
                    _loggedFirstWitchAdvance = true;
                    UnityEngine.Debug.Log(
                        "[BakedModel] Witch_Walk deformed the replacement mesh: frameDelta=" +
                        frameMaxDisplacement.ToString("0.0000") + "m; maxDelta=" +
                        _walkMaxVertexDisplacement.ToString("0.0000") + "m; movedVerticesInFrame=" +
                        _walkMovedVertexCount + "; movedParts=" + _walkMovedPartCount +
                        "; appliedFrames=" + frameA + "/" + frameB +
                        "; blend=" + blend.ToString("0.00") + "."
                    );
                }
            }
            // Recorded after every write, including fade frames, so an identical later request can
            // be skipped once the fade has ended.
            _lastAppliedClip = _currentClip;
            _lastAppliedFrameA = frameA;
            _lastAppliedFrameB = frameB;
            _lastAppliedBlend = blend;
            _hasAppliedFrame = true;
        }

        /// <summary>
        /// Reads count XYZ float triples. Any NaN or infinite component aborts the load with the
        /// clip and label named in the message. A truncated file makes BinaryReader throw
        /// EndOfStreamException.
        /// </summary>
        private static Vector3[] ReadFiniteVectorArray(
            BinaryReader reader,
            int count,
            string clipName,
            string label
        )
        {
            Vector3[] values = new Vector3[count];
            for (int index = 0; index < count; index++)
            {
                float x = reader.ReadSingle();
                float y = reader.ReadSingle();
                float z = reader.ReadSingle();
                if (!IsFinite(x) || !IsFinite(y) || !IsFinite(z))
                {
                    throw new InvalidDataException(
                        "Animation cache contains a non-finite " + label +
                        " coordinate in " + clipName + "."
                    );
                }
                values[index] = new Vector3(x, y, z);
            }
            return values;
        }

        private static bool IsFinite(float value)
        {
            return !float.IsNaN(value) && !float.IsInfinity(value);
        }

        /// <summary>
        /// Reads an int32 and accepts it only within min..max inclusive; Example: with bounds
        /// 1..16, a value of 0 or 17 throws.
        /// </summary>
        private static int ReadBoundedCount(
            BinaryReader reader,
            int min,
            int max,
            string label
        )
        {
            int value = reader.ReadInt32();
            if (value < min || value > max)
            {
                throw new InvalidDataException(
                    "Invalid " + label + " count in animation cache: " + value
                );
            }
            return value;
        }

        /// <summary>
        /// Reads an int32 byte length from 0 to 4096, then that many bytes decoded as UTF-8.
        /// ReadBytes returns fewer bytes at end of stream, which is why the length is checked.
        /// </summary>
        private static string ReadSafeString(BinaryReader reader)
        {
            int length = ReadBoundedCount(reader, 0, 4096, "string byte");
            byte[] bytes = reader.ReadBytes(length);
            if (bytes.Length != length)
            {
                throw new EndOfStreamException("Unexpected end of animation cache string.");
            }
            return Encoding.UTF8.GetString(bytes);
        }

        /// <summary>
        /// Turns a name into a form usable in object names: letters, digits, underscore and hyphen
        /// are kept, and every other character becomes an underscore. Example: "Body.001" becomes
        /// "Body_001"; null or empty gives "unnamed". The same input always gives the same output,
        /// which the child-name lookup relies on.
        /// </summary>
        private static string SafeName(string value)
        {
            if (string.IsNullOrEmpty(value))
            {
                return "unnamed";
            }
            StringBuilder builder = new StringBuilder(value.Length);
            for (int i = 0; i < value.Length; i++)
            {
                char c = value[i];
                builder.Append(
                    char.IsLetterOrDigit(c) || c == '_' || c == '-' ? c : '_'
                );
            }
            return builder.ToString();
        }

        /// <summary>
        /// UVs.Length is the part's vertex count, and every position, normal and blend array must
        /// match it. UVs, Triangles and bounds may be shared through the cache; Mesh and the blend
        /// buffers belong to one instance.
        /// </summary>
        private sealed class PartData
        {
            public string ObjectName;
            public string MaterialName;
            public Vector2[] UVs;
            public int[] Triangles;
            public Mesh Mesh;
            public Vector3[] BlendVertices;
            public Vector3[] BlendNormals;
            public Bounds AnimationBounds;
            public bool IsAnimated = true;
        }

        /// <summary>
        /// Positions and Normals are indexed [frame][part][vertex]. For static parts, every frame
        /// of a clip refers to the same array.
        /// </summary>
        private sealed class ClipData
        {
            public string Name;
            public float FramesPerSecond;
            public int FrameCount;
            public int LoopFrameCount;
            public bool Loop;
            public Vector3[][][] Positions;
            public Vector3[][][] Normals;
        }

        /// <summary>
        /// One parsed file as stored in the shared cache: part records without meshes and the clips
        /// keyed by name.
        /// </summary>
        private sealed class AnimationCacheEntry
        {
            public PartData[] Parts;
            public Dictionary<string, ClipData> Clips;
        }
    }
}
