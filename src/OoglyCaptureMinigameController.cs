/*
 * Runs a key-press escape minigame on top of an enemy's own grab. Each frame it finds the
 * EnemyOogly component on this object by reflection and starts a capture once that component's
 * grabbedPlayer member is set. The host, or a single-player session, makes an eight-letter
 * sequence and a session id and sends them to the other clients over a PhotonView RPC. The host
 * also deals 10 damage per second to the held player and ends the capture on death or on a
 * completion message; the held player's own client reads the keys and draws the HUD. Release is
 * broadcast so every client clears the grab, restores the hurt collider values it zeroed, and
 * resets the same state.
 */
using System;
using System.IO;
using System.Reflection;
using Photon.Pun;
using UnityEngine;

namespace FanRunnerTestClone;

/// <summary>
/// Must sit on the GameObject that carries the EnemyOogly component, because ResolveReferences
/// scans only this object's components; the static prefixes reach it from the enemy component
/// through GetComponent and then GetComponentInParent.
/// </summary>
internal sealed class OoglyCaptureMinigameController : MonoBehaviour
{
    /// <summary>
    /// Raw numbers that InvokeStateSet turns into whatever enum StateSet takes; they must equal
    /// that enum's underlying values, or a different state is set.
    /// </summary>
    private const int StateFindCeiling = 3;
    private const int StateLeave = 2;
    private const int QteLetterCount = 8;
    /// <summary>
    /// Damage is paced by accumulating frame time: with 2.3 s banked, the loop in Update deals two
    /// ticks of DamagePerTick and keeps 0.3 s for the next frame.
    /// </summary>
    private const float DamageInterval = 1f;
    private const int DamagePerTick = 10;
    private static readonly BindingFlags InstanceFlags = BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic;
    private static readonly BindingFlags StaticFlags = BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic;
    /// <summary>
    /// Must hold exactly the letters that CreateSequence draws from (21 in both); a letter
    /// generated but missing here could never be matched in ReadQteInput.
    /// </summary>
    private static readonly KeyCode[] QteKeys = {
        KeyCode.A, KeyCode.S, KeyCode.D, KeyCode.F, KeyCode.J, KeyCode.K, KeyCode.L, KeyCode.Q, KeyCode.W, KeyCode.E,
        KeyCode.R, KeyCode.U, KeyCode.I, KeyCode.O, KeyCode.Z, KeyCode.X, KeyCode.C, KeyCode.V, KeyCode.B, KeyCode.N, KeyCode.M
    };

    /// <summary>
    /// Enemy component, matched by type name in ResolveReferences and read and written only through
    /// the reflection helpers.
    /// </summary>
    private Component _oogly;
    private Component _capturedPlayer;
    /// <summary>
    /// Hurt collider whose damage fields are zeroed during a capture; the four _saved fields hold
    /// its original boxed values, and a null saved value is skipped on restore.
    /// </summary>
    private Component _hurtCollider;
    private Rigidbody _body;
    private PhotonView _photonView;
    private bool _captureActive;
    /// <summary>
    /// Set once the originals are read and cleared on restore, so a second BeginCapture for a new
    /// player mid-hold does not overwrite the originals with the zeros already written.
    /// </summary>
    private bool _nativeHurtColliderSaved;
    private object _savedPlayerDamage;
    private object _savedPlayerKill;
    private object _savedTumbleImpactDamage;
    private object _savedTumbleImpactHurtTime;
    private float _damageTimer;
    /// <summary>
    /// Letters for the current capture, set by the host in BeginCapture or by
    /// OoglySetMiniGameSequenceRPC on clients; null until then, which makes OnGUI skip the letter.
    /// </summary>
    private string _sequence;
    private int _sequenceProgress;
    /// <summary>
    /// Zero means no session; CreateSessionId never returns zero, and the release and completion
    /// RPCs compare against this value to drop stale messages.
    /// </summary>
    private int _sessionId;
    /// <summary>
    /// ViewID of the held player's PhotonView, or -1 when unknown; unknown ids match anything in
    /// the RPC checks.
    /// </summary>
    private int _capturedPlayerViewId = -1;
    /// <summary>
    /// Makes completion fire once per sequence, even if the final key is seen again before release.
    /// </summary>
    private bool _completionSent;
    /// <summary>
    /// One flag covers all damage errors and is never reset, so at most one such error is logged
    /// per controller.
    /// </summary>
    private bool _warnedMissingDamage;
    private bool _warnedMissingPhotonView;
    /// <summary>
    /// Static styles and textures are shared by every controller and built lazily from OnGUI, where
    /// GUI.skin can be read.
    /// </summary>
    private static GUIStyle _titleStyle;
    private static GUIStyle _subtitleStyle;
    private static GUIStyle _letterStyle;
    private static Texture2D _whiteTexture;
    private static Texture2D _dragonFaceTexture;
    /// <summary>
    /// Unscaled time at which the current letter appeared; OnGUI measures its 0.3 s pop-in from it.
    /// </summary>
    private float _letterSpawnTime;

    private void Start()
    {
        // Resolves early; Update retries every frame until the enemy component is found.
        ResolveReferences();
    }

    private void Update()
    {
        if (!ResolveReferences())
        {
            return;
        }

        // Re-read every frame: null here means the enemy's own code has let go.
        Component grabbedPlayer = ReadMember(_oogly, "grabbedPlayer") as Component;
        if (!_captureActive && grabbedPlayer != null)
        {
            BeginCapture(grabbedPlayer);
        }

        if (!_captureActive)
        {
            return;
        }

        // The grab ended on the enemy's side. Only the host releases; clients keep the capture
        // until the release RPC arrives, so every client resets from the same message.
        if (grabbedPlayer == null)
        {
            if (IsHostOrSinglePlayer())
            {
                ReleaseCapture(playerDied: true);
            }
            return;
        }

        // The enemy is now holding a different player, so the capture restarts for that player;
        // BeginCapture keeps an incoming sequence only if the view ids agree.
        if (_capturedPlayer != grabbedPlayer)
        {
            BeginCapture(grabbedPlayer);
        }

        // Renewed every frame because the overrides it sets run only 1.5 s and 1 s.
        KeepNativeCaptureAlive();
        // Reapplied every frame so any value written to the hurt collider during the hold is
        // zeroed again.
        SuppressNativeCaptureDamage();

        if (IsHostOrSinglePlayer())
        {
            _damageTimer += Time.deltaTime;
            // The death check stops the catch-up loop as soon as a tick kills the player, so no
            // further ticks are dealt to a dead player.
            while (_damageTimer >= DamageInterval && !IsPlayerDeadOrDisabled(_capturedPlayer))
            {
                _damageTimer -= DamageInterval;
                ApplyCaptureDamage();
            }

            // Checked after damage so a death from this frame's tick releases at once rather than
            // on the next frame.
            if (IsPlayerDeadOrDisabled(_capturedPlayer))
            {
                ReleaseCapture(playerDied: true);
            }
        }

        // Only the client that owns the held player reads keys; the others just show state.
        if (IsCapturedPlayerLocal() && !string.IsNullOrEmpty(_sequence))
        {
            ReadQteInput();
        }
    }

    /// <summary>
    /// Returns true once the enemy component is found, even if the rigidbody, hurt collider or
    /// PhotonView are still missing; those are retried on each call. The type is matched by its
    /// simple name with an ordinal comparison, and the first match wins.
    /// </summary>
    private bool ResolveReferences()
    {
        if (_oogly == null)
        {
            foreach (Component component in GetComponents<Component>())
            {
                if (component != null && string.Equals(component.GetType().Name, "EnemyOogly", StringComparison.Ordinal))
                {
                    _oogly = component;
                    break;
                }
            }
        }

        if (_oogly == null)
        {
            return false;
        }

        if (_body == null)
        {
            _body = ReadMember(_oogly, "rb") as Rigidbody;
        }

        if (_hurtCollider == null)
        {
            _hurtCollider = ReadMember(_oogly, "hurtCollider") as Component;
        }

        if (_photonView == null)
        {
            _photonView = GetComponent<PhotonView>();
            if (_photonView == null)
            {
                _photonView = GetComponentInParent<PhotonView>();
            }
        }

        return true;
    }

    /// <summary>
    /// Returns false only while this controller holds a capture of a player who is alive and
    /// enabled; any other case, including no controller at all, returns true.
    /// </summary>
    public static bool ReleaseGrabbedPlayerPrefix(object __instance)
    {
        OoglyCaptureMinigameController controller = GetController(__instance);
        return controller == null || !controller._captureActive || IsPlayerDeadOrDisabled(controller._capturedPlayer);
    }

    /// <summary>
    /// During a live capture the only requested states allowed through are those whose text
    /// contains "WrestlePlayer", ignoring case; all others return false. ReleaseCapture calls
    /// StateSet only after the capture has been reset, so its own call passes this check.
    /// </summary>
    public static bool StateSetPrefix(object __instance, object[] __args)
    {
        OoglyCaptureMinigameController controller = GetController(__instance);
        if (controller == null || !controller._captureActive || IsPlayerDeadOrDisabled(controller._capturedPlayer))
        {
            return true;
        }

        if (__args != null && __args.Length > 0 && __args[0] != null)
        {
            string requestedState = __args[0].ToString();
            if (requestedState.IndexOf("WrestlePlayer", StringComparison.OrdinalIgnoreCase) >= 0)
            {
                return true;
            }
        }

        return false;
    }

    /// <summary>
    /// The instance must be a Component; the controller is looked up on its object first, then on
    /// its parents.
    /// </summary>
    private static OoglyCaptureMinigameController GetController(object instance)
    {
        Component component = instance as Component;
        if (component == null)
        {
            return null;
        }

        OoglyCaptureMinigameController controller = component.GetComponent<OoglyCaptureMinigameController>();
        if (controller == null)
        {
            controller = component.GetComponentInParent<OoglyCaptureMinigameController>();
        }

        return controller;
    }

    private void BeginCapture(Component grabbedPlayer)
    {
        if (grabbedPlayer == null)
        {
            return;
        }

        int grabbedPlayerViewId = GetPhotonViewId(grabbedPlayer);
        // A sequence may have arrived by RPC before this client saw the grab. It is kept when the
        // view ids agree or either is unknown. For example, if an RPC set view 1001 and the
        // grabbed player is 1001, the sequence and session stay; if the grabbed player is 1002,
        // both are dropped and the session becomes 0.
        string incomingSequence = !string.IsNullOrEmpty(_sequence) &&
                                  (_capturedPlayerViewId == grabbedPlayerViewId || grabbedPlayerViewId < 0 || _capturedPlayerViewId < 0)
            ? _sequence
            : null;
        int incomingSessionId = incomingSequence == null ? 0 : _sessionId;
        // When an RPC sequence is kept, its player id wins over the one just read, so later RPC
        // checks compare against the id the host used.
        int viewIdForNetwork = incomingSequence != null && _capturedPlayerViewId >= 0 ? _capturedPlayerViewId : grabbedPlayerViewId;

        _capturedPlayer = grabbedPlayer;
        _captureActive = true;
        _damageTimer = 0f;
        _sequenceProgress = 0;
        _letterSpawnTime = Time.unscaledTime;
        _sequence = incomingSequence;
        _sessionId = incomingSessionId;
        _completionSent = false;
        _capturedPlayerViewId = viewIdForNetwork;
        // Save before zeroing; the save happens only on the first capture since the last restore.
        SaveAndSuppressNativeDamage();
        MobAudio.PlayEnderDragonAttack(transform.position);

        // The host always replaces any incoming sequence, so each grab gets a fresh session id and
        // completion messages from an earlier grab no longer match.
        if (IsHostOrSinglePlayer())
        {
            _sequence = CreateSequence();
            _sessionId = CreateSessionId();
            _sequenceProgress = 0;

            if (_photonView != null && PhotonNetwork.InRoom)
            {
                // Sent to Others only, because the host already holds these values locally.
                _photonView.RPC(nameof(OoglySetMiniGameSequenceRPC), RpcTarget.Others, _sequence, _capturedPlayerViewId, _sessionId);
            }
            else if (PhotonNetwork.InRoom && !_warnedMissingPhotonView)
            {
                // Logged only once per controller, however many captures follow.
                _warnedMissingPhotonView = true;
                Debug.LogError("[CreeperRunner/Oogly] The cloned Oogly has no PhotonView on its controller object; remote QTE synchronization is unavailable.");
            }
        }

        Debug.Log("[CreeperRunner/Oogly] Native grab detected. Original Oogly flight/carry movement remains active. QTE length=" + QteLetterCount + "; damage=" + DamagePerTick + " HP/s.");
    }

    /// <summary>
    /// Looks up HurtOther first with the five-parameter signature and then with the four-parameter
    /// one; each argument array is built to match the signature it goes with. The hit position is
    /// the enemy's rigidbody position, or the transform's position when no rigidbody was found.
    /// </summary>
    private void ApplyCaptureDamage()
    {
        if (_capturedPlayer == null || IsPlayerDeadOrDisabled(_capturedPlayer))
        {
            return;
        }

        Component playerHealth = ReadMember(_capturedPlayer, "playerHealth") as Component;
        if (playerHealth == null)
        {
            if (!_warnedMissingDamage)
            {
                _warnedMissingDamage = true;
                Debug.LogError("[CreeperRunner/Oogly] PlayerHealth was not found; 10 HP/s capture damage could not be applied.");
            }
            return;
        }

        Type[] newDeathCauseParameterTypes = { typeof(int), typeof(Vector3), typeof(bool), typeof(int), typeof(bool) };
        MethodInfo hurtMethod = playerHealth.GetType().GetMethod("HurtOther", InstanceFlags, null, newDeathCauseParameterTypes, null);
        // The constant arguments after the position are passed through unchanged to whichever
        // overload is found.
        object[] hurtArguments = { DamagePerTick, _body != null ? _body.position : transform.position, false, -1, false };

        if (hurtMethod == null)
        {
            Type[] legacyParameterTypes = { typeof(int), typeof(Vector3), typeof(bool), typeof(int) };
            hurtMethod = playerHealth.GetType().GetMethod("HurtOther", InstanceFlags, null, legacyParameterTypes, null);
            hurtArguments = new object[] { DamagePerTick, _body != null ? _body.position : transform.position, false, -1 };
        }
        if (hurtMethod == null)
        {
            if (!_warnedMissingDamage)
            {
                _warnedMissingDamage = true;
                Debug.LogError("[CreeperRunner/Oogly] Compatible PlayerHealth.HurtOther overload was not found.");
            }
            return;
        }

        // Reflection wraps exceptions thrown by the target in TargetInvocationException; Unwrap
        // logs the inner exception.
        try
        {
            hurtMethod.Invoke(playerHealth, hurtArguments);
        }
        catch (Exception exception)
        {
            if (!_warnedMissingDamage)
            {
                _warnedMissingDamage = true;
                Debug.LogError("[CreeperRunner/Oogly] Capture damage failed: " + Unwrap(exception));
            }
        }
    }

    /// <summary>
    /// Checks keys in QteKeys order and acts on only the first one pressed this frame. A wrong key
    /// leaves progress unchanged. For example, if 'K' is expected and A and K go down in the same
    /// frame, A is checked first, fails, and K is ignored.
    /// </summary>
    private void ReadQteInput()
    {
        if (_completionSent || string.IsNullOrEmpty(_sequence) || _sequenceProgress >= _sequence.Length)
        {
            return;
        }

        char expected = _sequence[_sequenceProgress];
        for (int keyIndex = 0; keyIndex < QteKeys.Length; keyIndex++)
        {
            KeyCode key = QteKeys[keyIndex];
            if (!Input.GetKeyDown(key))
            {
                continue;
            }

            // A letter KeyCode's name is that letter, so its first character is the letter itself.
            char pressed = char.ToUpperInvariant(key.ToString()[0]);
            if (pressed != expected)
            {
                break;
            }

            _sequenceProgress++;
            _letterSpawnTime = Time.unscaledTime;
            if (_sequenceProgress >= _sequence.Length)
            {
                SendQteCompletion();
            }
            break;
        }
    }

    /// <summary>
    /// The host releases directly. A client sends its view id and session id to the master client,
    /// which checks both in OoglyMinigameCompleteRPC before it releases.
    /// </summary>
    private void SendQteCompletion()
    {
        if (_completionSent)
        {
            return;
        }

        _completionSent = true;
        if (IsHostOrSinglePlayer())
        {
            ReleaseCapture(playerDied: false);
            return;
        }

        if (_photonView != null && PhotonNetwork.InRoom)
        {
            _photonView.RPC(nameof(OoglyMinigameCompleteRPC), RpcTarget.MasterClient, _capturedPlayerViewId, _sessionId);
        }
    }

    [PunRPC]
    public void OoglySetMiniGameSequenceRPC(string sequence, int playerViewId, int sessionId)
    {
        // Clients receive the host's sequence here; _captureActive is not set, and the next
        // BeginCapture picks the sequence up when the grab is seen locally.
        if (string.IsNullOrEmpty(sequence))
        {
            return;
        }

        // Ignored when an active capture is for a different known player, so a message for another
        // grab cannot replace the current letters.
        if (_captureActive && _capturedPlayerViewId >= 0 && playerViewId >= 0 && _capturedPlayerViewId != playerViewId)
        {
            return;
        }

        _sequence = sequence;
        _capturedPlayerViewId = playerViewId;
        _sessionId = sessionId;
        _sequenceProgress = 0;
        _letterSpawnTime = Time.unscaledTime;
        _completionSent = false;
    }

    [PunRPC]
    public void OoglyMinigameCompleteRPC(int playerViewId, int sessionId)
    {
        // Only the host decides releases; the capture must be active, the player must match when
        // both ids are known, and the session id must match exactly.
        if (!IsHostOrSinglePlayer())
        {
            return;
        }

        if (!_captureActive || (_capturedPlayerViewId >= 0 && playerViewId >= 0 && _capturedPlayerViewId != playerViewId) || _sessionId != sessionId)
        {
            return;
        }

        ReleaseCapture(playerDied: false);
    }

    [PunRPC]
    public void OoglyReleaseCaptureRPC(int playerViewId, int sessionId, int attacksRemaining)
    {
        // The session check is skipped when this client's session is 0, meaning it never received
        // a sequence, so a client that missed the sequence still resets on release.
        if ((_capturedPlayerViewId >= 0 && playerViewId >= 0 && _capturedPlayerViewId != playerViewId) ||
            (_sessionId != 0 && _sessionId != sessionId))
        {
            return;
        }

        // Clearing grabbedPlayer on every client stops Update from seeing the old grab and
        // starting a capture again on the next frame.
        SetMember(_oogly, "grabbedPlayer", null);
        SetMember(_oogly, "attacksRemaining", attacksRemaining);
        // TumbleStop runs only on the client that owns a live held player.
        if (_capturedPlayer != null && IsCapturedPlayerLocal() && !IsPlayerDeadOrDisabled(_capturedPlayer))
        {
            InvokeNoArgument(_capturedPlayer, "TumbleStop");
        }

        RestoreNativeDamage();
        ResetCaptureState();
    }

    /// <summary>
    /// Host only. The player id and session id are copied first, because with RpcTarget.All PUN
    /// runs OoglyReleaseCaptureRPC on the sender at once, and that call resets those fields.
    /// </summary>
    private void ReleaseCapture(bool playerDied)
    {
        if (!IsHostOrSinglePlayer() || !_captureActive)
        {
            return;
        }

        // Counts this attack: 3 becomes 2 and leads to StateFindCeiling; 1 becomes 0 and leads to
        // StateLeave. A missing member reads as the fallback 1, so it also gives StateLeave, and
        // the result is never below 0.
        int attacksRemaining = ReadInt(_oogly, "attacksRemaining", 1) - 1;
        if (attacksRemaining < 0)
        {
            attacksRemaining = 0;
        }
        int nextState = attacksRemaining <= 0 ? StateLeave : StateFindCeiling;
        int releasedPlayerViewId = _capturedPlayerViewId;
        int releasedSessionId = _sessionId;

        if (_photonView != null && PhotonNetwork.InRoom)
        {
            _photonView.RPC(nameof(OoglyReleaseCaptureRPC), RpcTarget.All, releasedPlayerViewId, releasedSessionId, attacksRemaining);
        }
        else
        {
            // Offline, or without a PhotonView, the same release logic runs directly on this
            // instance.
            OoglyReleaseCaptureRPC(releasedPlayerViewId, releasedSessionId, attacksRemaining);
        }

        SetMember(_oogly, "attacksRemaining", attacksRemaining);
        // Runs after the reset above, so StateSetPrefix sees no active capture and lets this call
        // through.
        InvokeStateSet(nextState);
        Debug.Log("[CreeperRunner/Oogly] Capture ended: " + (playerDied ? "player died from 10 HP/s damage" : "QTE completed") + "; nextState=" + nextState + "; attacksRemaining=" + attacksRemaining + ".");
    }

    /// <summary>
    /// Uses the first method named StateSet that takes a single enum parameter, converting the int
    /// with Enum.ToObject; it stops after that candidate even if the call throws.
    /// </summary>
    private void InvokeStateSet(int stateValue)
    {
        if (_oogly == null)
        {
            return;
        }

        foreach (MethodInfo candidate in _oogly.GetType().GetMethods(InstanceFlags))
        {
            if (!string.Equals(candidate.Name, "StateSet", StringComparison.Ordinal))
            {
                continue;
            }

            ParameterInfo[] parameters = candidate.GetParameters();
            if (parameters.Length != 1 || !parameters[0].ParameterType.IsEnum)
            {
                continue;
            }

            try
            {
                object enumValue = Enum.ToObject(parameters[0].ParameterType, stateValue);
                candidate.Invoke(_oogly, new[] { enumValue });
            }
            catch (Exception exception)
            {
                Debug.LogWarning("[CreeperRunner/Oogly] StateSet failed: " + Unwrap(exception));
            }
            break;
        }
    }

    /// <summary>
    /// Renews the player's tumble override and pauses the enemy's spawn timer; each member is
    /// skipped without a message when it cannot be found.
    /// </summary>
    private void KeepNativeCaptureAlive()
    {
        Component tumble = ReadMember(_capturedPlayer, "tumble") as Component;
        if (tumble != null)
        {
            InvokeFloatArgument(tumble, "TumbleOverrideTime", 1.5f);
        }

        object enemy = ReadMember(_oogly, "enemy");
        Component enemyParent = ReadMember(enemy, "EnemyParent") as Component;
        if (enemyParent != null)
        {
            InvokeFloatArgument(enemyParent, "SpawnedTimerPause", 1f);
        }
    }

    /// <summary>
    /// The hurt collider is read again here because it may have been missing when ResolveReferences
    /// last ran.
    /// </summary>
    private void SaveAndSuppressNativeDamage()
    {
        if (_hurtCollider == null)
        {
            _hurtCollider = ReadMember(_oogly, "hurtCollider") as Component;
        }

        if (_hurtCollider == null)
        {
            return;
        }

        if (!_nativeHurtColliderSaved)
        {
            _savedPlayerDamage = ReadMember(_hurtCollider, "playerDamage");
            _savedPlayerKill = ReadMember(_hurtCollider, "playerKill");
            _savedTumbleImpactDamage = ReadMember(_hurtCollider, "playerTumbleImpactHurtDamage");
            _savedTumbleImpactHurtTime = ReadMember(_hurtCollider, "playerTumbleImpactHurtTime");
            _nativeHurtColliderSaved = true;
        }

        SuppressNativeCaptureDamage();
    }

    /// <summary>
    /// Plain 0 values are passed whatever the field types are; ConvertValue adapts them, for
    /// example to 0f for a float field.
    /// </summary>
    private void SuppressNativeCaptureDamage()
    {
        if (_hurtCollider == null)
        {
            return;
        }

        SetMember(_hurtCollider, "playerDamage", 0);
        SetMember(_hurtCollider, "playerKill", false);
        SetMember(_hurtCollider, "playerTumbleImpactHurtDamage", 0);
        SetMember(_hurtCollider, "playerTumbleImpactHurtTime", 0f);
    }

    /// <summary>
    /// Clearing the saved flag makes the next capture read fresh originals.
    /// </summary>
    private void RestoreNativeDamage()
    {
        if (_hurtCollider == null || !_nativeHurtColliderSaved)
        {
            return;
        }

        if (_savedPlayerDamage != null)
        {
            SetMember(_hurtCollider, "playerDamage", _savedPlayerDamage);
        }
        if (_savedPlayerKill != null)
        {
            SetMember(_hurtCollider, "playerKill", _savedPlayerKill);
        }
        if (_savedTumbleImpactDamage != null)
        {
            SetMember(_hurtCollider, "playerTumbleImpactHurtDamage", _savedTumbleImpactDamage);
        }
        if (_savedTumbleImpactHurtTime != null)
        {
            SetMember(_hurtCollider, "playerTumbleImpactHurtTime", _savedTumbleImpactHurtTime);
        }
        _nativeHurtColliderSaved = false;
    }

    /// <summary>
    /// The saved hurt-collider values and the warning flags are left alone; RestoreNativeDamage
    /// handles the former.
    /// </summary>
    private void ResetCaptureState()
    {
        _captureActive = false;
        _capturedPlayer = null;
        _sequence = null;
        _sequenceProgress = 0;
        _sessionId = 0;
        _capturedPlayerViewId = -1;
        _damageTimer = 0f;
        _completionSent = false;
    }

    /// <summary>
    /// Checked in order: ownership of a PhotonView on the player or its parents, then reference
    /// equality with the static PlayerAvatar.instance, then an isLocal bool, which defaults to
    /// false.
    /// </summary>
    private bool IsCapturedPlayerLocal()
    {
        if (_capturedPlayer == null)
        {
            return false;
        }

        PhotonView view = _capturedPlayer.GetComponent<PhotonView>();
        if (view == null)
        {
            view = _capturedPlayer.GetComponentInParent<PhotonView>();
        }
        if (view != null)
        {
            return view.IsMine;
        }

        Type playerAvatarType = FindLoadedType("PlayerAvatar");
        object localAvatar = ReadStaticMember(playerAvatarType, "instance");
        if (localAvatar != null)
        {
            return localAvatar == (object)_capturedPlayer;
        }

        return ReadBool(_capturedPlayer, "isLocal", false);
    }

    /// <summary>
    /// A null player counts as dead. A missing health member reads as 1, so the player counts as
    /// alive unless a flag says otherwise.
    /// </summary>
    private static bool IsPlayerDeadOrDisabled(Component player)
    {
        if (player == null)
        {
            return true;
        }
        if (ReadBool(player, "isDisabled", false) || ReadBool(player, "deadSet", false))
        {
            return true;
        }

        Component playerHealth = ReadMember(player, "playerHealth") as Component;
        return playerHealth != null && ReadInt(playerHealth, "health", 1) <= 0;
    }

    /// <summary>
    /// Returns -1 when neither the component nor its parents has a PhotonView; the RPC checks treat
    /// -1 as unknown.
    /// </summary>
    private static int GetPhotonViewId(Component component)
    {
        if (component == null)
        {
            return -1;
        }

        PhotonView view = component.GetComponent<PhotonView>();
        if (view == null)
        {
            view = component.GetComponentInParent<PhotonView>();
        }
        return view != null ? view.ViewID : -1;
    }

    /// <summary>
    /// Multiplication binds tighter than ^, so this is (base*397) ^ (player*7919) ^ time ^ instance
    /// id. Overflow wraps in C#'s default unchecked context. For example, with base 0 and player
    /// -1, the first two terms XOR to -7919. A result of 0 maps to 1, since 0 means no session.
    /// </summary>
    private int CreateSessionId()
    {
        int networkBase = _photonView != null ? _photonView.ViewID : 0;
        int timeBase = Mathf.RoundToInt(Time.unscaledTime * 1000f);
        int generated = networkBase * 397 ^ _capturedPlayerViewId * 7919 ^ timeBase ^ GetInstanceID();
        return generated == 0 ? 1 : generated;
    }

    /// <summary>
    /// Each of the eight letters is drawn uniformly from 21 characters and may repeat; each call
    /// seeds its own Random from a new Guid's hash.
    /// </summary>
    private static string CreateSequence()
    {
        const string QteKeyChars = "ASDFJKLQWERUIOZXCVBNM";
        System.Text.StringBuilder chars = new System.Text.StringBuilder(QteLetterCount);
        System.Random random = new System.Random(Guid.NewGuid().GetHashCode());
        for (int index = 0; index < QteLetterCount; index++)
        {
            chars.Append(QteKeyChars[random.Next(0, QteKeyChars.Length)]);
        }
        return chars.ToString();
    }

    /// <summary>
    /// Prefers the game's SemiFunc.IsMasterClientOrSingleplayer, looked up by reflection on every
    /// call. If it is missing or does not return a bool, Photon decides: inside a room the master
    /// client counts as host, and outside a room this always returns true.
    /// </summary>
    private static bool IsHostOrSinglePlayer()
    {
        try
        {
            Type semiFuncType = FindLoadedType("SemiFunc");
            MethodInfo method = semiFuncType == null ? null : semiFuncType.GetMethod("IsMasterClientOrSingleplayer", StaticFlags);
            if (method != null)
            {
                object result = method.Invoke(null, null);
                if (result is bool)
                {
                    return (bool)result;
                }
            }
        }
        catch (Exception exception)
        {
            Debug.LogWarning("[CreeperRunner/Oogly] Host check failed; using Photon fallback: " + Unwrap(exception));
        }

        if (PhotonNetwork.InRoom)
        {
            return PhotonNetwork.IsMasterClient;
        }

        return true;
    }

    /// <summary>
    /// Assembly.GetType needs a namespace-qualified name, so these bare names find only types in
    /// the global namespace; the first loaded assembly that has one wins.
    /// </summary>
    private static Type FindLoadedType(string name)
    {
        foreach (Assembly assembly in AppDomain.CurrentDomain.GetAssemblies())
        {
            Type type = assembly.GetType(name, false);
            if (type != null)
            {
                return type;
            }
        }
        return null;
    }

    private static object ReadStaticMember(Type type, string name)
    {
        if (type == null)
        {
            return null;
        }

        FieldInfo field = type.GetField(name, StaticFlags);
        if (field != null)
        {
            return field.GetValue(null);
        }

        PropertyInfo property = type.GetProperty(name, StaticFlags);
        return property != null && property.CanRead ? property.GetValue(null, null) : null;
    }

    /// <summary>
    /// Walks from the runtime type up through its base types with DeclaredOnly, because a lookup on
    /// the derived type does not return private members declared on a base class. At each level a
    /// field is checked before a property; the nearest level wins, and a missing member gives null.
    /// </summary>
    private static object ReadMember(object instance, string name)
    {
        if (instance == null)
        {
            return null;
        }

        for (Type type = instance.GetType(); type != null; type = type.BaseType)
        {
            FieldInfo field = type.GetField(name, InstanceFlags | BindingFlags.DeclaredOnly);
            if (field != null)
            {
                return field.GetValue(instance);
            }
            PropertyInfo property = type.GetProperty(name, InstanceFlags | BindingFlags.DeclaredOnly);
            if (property != null && property.CanRead)
            {
                return property.GetValue(instance, null);
            }
        }
        return null;
    }

    /// <summary>
    /// Uses the same walk as ReadMember. The first level with a field or writable property handles
    /// the value and stops, even if setting it fails and is only logged. A read-only property is
    /// passed over, and a missing member is ignored without a message.
    /// </summary>
    private static void SetMember(object instance, string name, object value)
    {
        if (instance == null)
        {
            return;
        }

        for (Type type = instance.GetType(); type != null; type = type.BaseType)
        {
            FieldInfo field = type.GetField(name, InstanceFlags | BindingFlags.DeclaredOnly);
            if (field != null)
            {
                try
                {
                    field.SetValue(instance, ConvertValue(value, field.FieldType));
                }
                catch (Exception exception)
                {
                    Debug.LogWarning("[CreeperRunner/Oogly] Could not set " + name + ": " + Unwrap(exception));
                }
                return;
            }
            PropertyInfo property = type.GetProperty(name, InstanceFlags | BindingFlags.DeclaredOnly);
            if (property != null && property.CanWrite)
            {
                try
                {
                    property.SetValue(instance, ConvertValue(value, property.PropertyType), null);
                }
                catch (Exception exception)
                {
                    Debug.LogWarning("[CreeperRunner/Oogly] Could not set " + name + ": " + Unwrap(exception));
                }
                return;
            }
        }
    }

    /// <summary>
    /// Null and already-assignable values pass through unchanged. Nullable targets convert to their
    /// underlying type, ints become enum values through Enum.ToObject, and any other value goes
    /// through Convert.ChangeType, so int 0 becomes 0f for a float field.
    /// </summary>
    private static object ConvertValue(object value, Type destinationType)
    {
        if (value == null || destinationType.IsInstanceOfType(value))
        {
            return value;
        }

        Type nullableUnderlying = Nullable.GetUnderlyingType(destinationType);
        if (nullableUnderlying != null)
        {
            destinationType = nullableUnderlying;
        }

        if (destinationType.IsEnum)
        {
            return Enum.ToObject(destinationType, value);
        }

        return Convert.ChangeType(value, destinationType);
    }

    /// <summary>
    /// Only a real bool counts; any other type gives the fallback.
    /// </summary>
    private static bool ReadBool(object instance, string name, bool fallback)
    {
        object value = ReadMember(instance, name);
        return value is bool ? (bool)value : fallback;
    }

    /// <summary>
    /// Convert.ToInt32 rounds to the nearest integer, so 2.6 becomes 3 and 2.5 becomes 2; null or
    /// an unconvertible value gives the fallback.
    /// </summary>
    private static int ReadInt(object instance, string name, int fallback)
    {
        object value = ReadMember(instance, name);
        try
        {
            return value == null ? fallback : Convert.ToInt32(value);
        }
        catch
        {
            return fallback;
        }
    }

    /// <summary>
    /// Matches only the exact parameterless signature; a missing method is skipped without a
    /// message.
    /// </summary>
    private static void InvokeNoArgument(object instance, string methodName)
    {
        if (instance == null)
        {
            return;
        }

        MethodInfo method = instance.GetType().GetMethod(methodName, InstanceFlags, null, Type.EmptyTypes, null);
        if (method == null)
        {
            return;
        }

        try
        {
            method.Invoke(instance, null);
        }
        catch (Exception exception)
        {
            Debug.LogWarning("[CreeperRunner/Oogly] " + methodName + " failed: " + Unwrap(exception));
        }
    }

    private static void InvokeFloatArgument(object instance, string methodName, float value)
    {
        if (instance == null)
        {
            return;
        }

        MethodInfo method = instance.GetType().GetMethod(methodName, InstanceFlags, null, new[] { typeof(float) }, null);
        if (method == null)
        {
            return;
        }

        try
        {
            method.Invoke(instance, new object[] { value });
        }
        catch (Exception exception)
        {
            Debug.LogWarning("[CreeperRunner/Oogly] " + methodName + " failed: " + Unwrap(exception));
        }
    }

    private static string Unwrap(Exception exception)
    {
        TargetInvocationException invocationException = exception as TargetInvocationException;
        return invocationException != null && invocationException.InnerException != null
            ? invocationException.InnerException.ToString()
            : exception.ToString();
    }

    /// <summary>
    /// Drawn only on the held player's client. The tint's alpha pulses between 0.19 and 0.225 over
    /// about 2.4 s (2π / 2.6).
    /// </summary>
    private void OnGUI()
    {
        if (!_captureActive || !IsCapturedPlayerLocal()) return;

        EnsureHudAssets();
        EnsureHudStyles();
        Color previousColor = GUI.color;
        float pulse = 0.5f + 0.5f * Mathf.Sin(Time.unscaledTime * 2.6f);

        GUI.color = new Color(0.30f, 0.045f, 0.58f, 0.19f + pulse * 0.035f);
        GUI.DrawTexture(new Rect(0f, 0f, Screen.width, Screen.height), _whiteTexture);
        GUI.color = previousColor;

        float titleWidth = Mathf.Min(760f, Screen.width - 32f);
        float iconTop = Mathf.Max(16f, Screen.height * 0.055f);
        // At 1080 px height: 81 px icon, top edge at 59.4 px; at 720 px: 54 px icon, top edge at
        // 39.6 px.
        float iconSize = Mathf.Clamp(Screen.height * 0.075f, 52f, 82f);
        Rect iconRect = new Rect((Screen.width - iconSize) * 0.5f, iconTop, iconSize, iconSize);
        if (_dragonFaceTexture != null)
        {
            GUI.color = Color.white;
            GUI.DrawTexture(iconRect, _dragonFaceTexture, ScaleMode.ScaleToFit, true);
        }

        float titleTop = iconTop + iconSize + 1f;
        GUI.color = new Color(0.96f, 0.84f, 1f, 1f);
        GUI.Label(new Rect((Screen.width - titleWidth) * 0.5f, titleTop, titleWidth, 34f),
                  "THE ENDER DRAGON IS ATTACKING YOU!", _titleStyle);
        GUI.color = new Color(0.80f, 0.62f, 0.96f, 0.96f);
        GUI.Label(new Rect((Screen.width - titleWidth) * 0.5f, titleTop + 31f, titleWidth, 24f),
                  "PRESS THE SHOWN KEYS TO ESCAPE", _subtitleStyle);
        GUI.color = previousColor;

        // A client still waiting for the sequence shows the titles without a letter.
        if (string.IsNullOrEmpty(_sequence)) return;
        // Clamped so that after the last key, when progress equals the length, the last letter
        // stays shown until the release arrives.
        char letter = _sequence[Mathf.Clamp(_sequenceProgress, 0, _sequence.Length - 1)];

        // The position comes from a hash of session, progress and letter, so the letter stays put
        // across frames and jumps only when progress changes. It lands between 0.31 and 0.69 of
        // the width and 0.39 and 0.66 of the height; a remainder of 500 gives x = 0.31 + 0.5 ×
        // 0.38 = 0.50.
        int randomSeed = _sessionId * 397 ^ _sequenceProgress * 7919 ^ letter;
        float normalizedX = 0.31f + PositiveMod(randomSeed * 17 + 31, 1000) / 1000f * 0.38f;
        float normalizedY = 0.39f + PositiveMod(randomSeed * 29 + 73, 1000) / 1000f * 0.27f;
        // A 0.3 s cubic ease-out. At 0.15 s, elapsed is 0.5, eased is 0.875 and scale is 0.9275;
        // alpha reaches 1 after about 0.115 s.
        float elapsed = Mathf.Clamp01((Time.unscaledTime - _letterSpawnTime) / 0.30f);
        float eased = 1f - Mathf.Pow(1f - elapsed, 3f);
        float scale = Mathf.Lerp(0.42f, 1f, eased);
        float alpha = Mathf.Clamp01(elapsed * 2.6f);
        // At 1080 px height, 0.135 × 1080 = 145.8, which clamps to 142 before scaling.
        float size = Mathf.Clamp(Screen.height * 0.135f, 78f, 142f) * scale;
        Rect letterBackdrop = new Rect(Screen.width * normalizedX - size * 0.5f, Screen.height * normalizedY - size * 0.5f, size, size);

        GUI.color = new Color(0.12f, 0.015f, 0.23f, 0.68f * alpha);
        GUI.DrawTexture(letterBackdrop, _whiteTexture);
        GUI.color = new Color(0.60f, 0.19f, 0.95f, 0.48f * alpha);
        // Offset copy drawn first as a shadow behind the main letter.
        GUI.Label(new Rect(letterBackdrop.x + 3f, letterBackdrop.y + 4f, letterBackdrop.width, letterBackdrop.height), letter.ToString(), _letterStyle);
        GUI.color = new Color(1f, 0.96f, 1f, alpha);
        // The tilt peaks at 7° halfway through the pop-in and is back to 0 at 0.3 s. The rotation
        // is undone after drawing so later GUI calls are not rotated.
        float rotation = Mathf.Sin(elapsed * Mathf.PI) * 7f;
        GUIUtility.RotateAroundPivot(rotation, letterBackdrop.center);
        GUI.Label(letterBackdrop, letter.ToString(), _letterStyle);
        GUIUtility.RotateAroundPivot(-rotation, letterBackdrop.center);
        GUI.color = previousColor;
    }

    /// <summary>
    /// C# % keeps the dividend's sign, so -7 % 1000 is -7; adding the modulus gives 993. The seed
    /// can be negative after overflow or from a negative session id.
    /// </summary>
    private static int PositiveMod(int value, int modulus)
    {
        int remainder = value % modulus;
        return remainder < 0 ? remainder + modulus : remainder;
    }

    /// <summary>
    /// The 1×1 white texture is tinted through GUI.color for every filled rectangle.
    /// </summary>
    private static void EnsureHudAssets()
    {
        if (_whiteTexture == null)
        {
            _whiteTexture = new Texture2D(1, 1, TextureFormat.RGBA32, false);
            _whiteTexture.SetPixel(0, 0, Color.white);
            _whiteTexture.Apply();
        }

        // Uses the first manifest resource whose name ends with the icon's file name. LoadImage
        // resizes the 2×2 placeholder. If no resource matches or loading fails, the icon stays
        // null and the search runs again on the next OnGUI call.
        if (_dragonFaceTexture != null) return;
        try
        {
            Assembly assembly = typeof(OoglyCaptureMinigameController).Assembly;
            string[] resources = assembly.GetManifestResourceNames();
            for (int index = 0; index < resources.Length; index++)
            {
                if (!resources[index].EndsWith("ender_dragon_face.png", StringComparison.OrdinalIgnoreCase)) continue;
                using (Stream stream = assembly.GetManifestResourceStream(resources[index]))
                {
                    if (stream == null) continue;
                    using (MemoryStream memory = new MemoryStream())
                    {
                        stream.CopyTo(memory);
                        byte[] data = memory.ToArray();
                        _dragonFaceTexture = new Texture2D(2, 2, TextureFormat.RGBA32, false);
                        if (!_dragonFaceTexture.LoadImage(data))
                        {
                            UnityEngine.Object.Destroy(_dragonFaceTexture);
                            _dragonFaceTexture = null;
                        }
                    }
                }
                break;
            }
        }
        catch (Exception exception)
        {
            Debug.LogWarning("[CreeperRunner/Oogly] Could not load Ender Dragon HUD icon: " + Unwrap(exception));
        }
    }

    /// <summary>
    /// Font sizes are fixed from the screen height when each style is first built; at 1080 px they
    /// are 112 (154 clamped), 25 and 15. They do not follow later resolution changes.
    /// </summary>
    private static void EnsureHudStyles()
    {
        if (_letterStyle == null)
        {
            _letterStyle = new GUIStyle(GUI.skin.label)
            {
                alignment = TextAnchor.MiddleCenter,
                fontSize = Mathf.Clamp(Screen.height / 7, 54, 112),
                fontStyle = FontStyle.Bold,
                normal = { textColor = Color.white }
            };
        }
        if (_titleStyle == null)
        {
            _titleStyle = new GUIStyle(GUI.skin.label)
            {
                alignment = TextAnchor.MiddleCenter,
                fontSize = Mathf.Clamp(Screen.height / 42, 18, 26),
                fontStyle = FontStyle.Bold,
                wordWrap = false,
                normal = { textColor = new Color(0.96f, 0.84f, 1f) }
            };
        }
        if (_subtitleStyle == null)
        {
            _subtitleStyle = new GUIStyle(GUI.skin.label)
            {
                alignment = TextAnchor.MiddleCenter,
                fontSize = Mathf.Clamp(Screen.height / 72, 12, 17),
                fontStyle = FontStyle.Bold,
                wordWrap = false,
                normal = { textColor = new Color(0.80f, 0.62f, 0.96f) }
            };
        }
    }

    /// <summary>
    /// Restores the hurt collider if this controller is destroyed mid-capture, so its damage values
    /// are not left at zero.
    /// </summary>
    private void OnDestroy()
    {
        RestoreNativeDamage();
    }
}
