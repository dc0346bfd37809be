/*
 * Guards one Runner movement step. BeginMovementStep records the start position.
 * ResolveAfterMovement first shortens the whole displacement to a per-frame budget based on the
 * runner's agentSpeed. It then capsule-casts along only the horizontal part and stops the runner
 * short of the nearest steep, non-trigger world collider, keeping the final height. Calls must
 * pair in order: Resolve without a preceding Begin does nothing, and each Begin is used by at most
 * one Resolve.
 */
using System;
using System.Reflection;
using UnityEngine;

namespace FanRunnerTestClone
{
    /// <summary>
    /// Final native-movement guard for the Runner clone.
    ///
    /// It clamps an impossibly large complete movement step, then corrects
    /// only the horizontal remainder against non-trigger world colliders. The
    /// vertical component remains native, so ground repair, ramps, and steps
    /// are not disturbed.
    /// </summary>
    internal sealed class RunnerWorldCollisionGuard : MonoBehaviour
    {
        private const BindingFlags InstanceFlags =
            BindingFlags.Instance | BindingFlags.NonPublic | BindingFlags.Public;

        /// <summary>
        /// Capsule for the horizontal cast: radius 0.29, with sphere centres 0.30 and 1.46 above
        /// the step's start position.
        /// </summary>
        private const float Radius = 0.29f;
        private const float LowerHeight = 0.30f;
        private const float UpperHeight = 1.46f;
        /// <summary>
        /// Upper bound on the per-step budget, however high speed or deltaTime become.
        /// </summary>
        private const float MaximumAllowedStep = 3.5f;
        private const float FallbackAgentSpeed = 8f;
        /// <summary>
        /// A step named "StateAttackPlayerOver" gets the 2.15 multiplier; every other method name
        /// gets 1.2.
        /// </summary>
        private const float OverStateStepMultiplier = 2.15f;
        private const float ReturnStateStepMultiplier = 1.2f;

        /// <summary>
        /// Hits beyond the buffer's 32 entries are not reported by CapsuleCastNonAlloc.
        /// </summary>
        private readonly RaycastHit[] _hitBuffer = new RaycastHit[HitBufferSize];
        private const int HitBufferSize = 32;

        private Component _runnerComponent;
        private FieldInfo _agentSpeedField;
        private Vector3 _stepStartPosition;
        private string _stepMethodName;
        private bool _stepCaptured;
        private bool _reportedStepClamp;
        private bool _reportedBlock;
        private static Type _playerAvatarType;
        private static float _nextPlayerTypeLookup;

        private void Awake()
        {
            // Searches only this GameObject, not its parents; the first component whose type name
            // is exactly "EnemyRunner" is used.
            Component[] components = GetComponents<Component>();
            for (int index = 0; index < components.Length; index++)
            {
                Component component = components[index];
                if (component == null ||
                    !string.Equals(component.GetType().Name, "EnemyRunner", StringComparison.Ordinal))
                    continue;

                _runnerComponent = component;
                _agentSpeedField = component.GetType().GetField("agentSpeed", InstanceFlags);
                return;
            }
        }

        /// <summary>
        /// Records the position before a Runner movement state step so the
        /// resulting displacement can be checked afterwards.
        /// </summary>
        public void BeginMovementStep(string methodName)
        {
            _stepStartPosition = transform.position;
            // A null name becomes empty, which selects the return-state multiplier.
            _stepMethodName = methodName ?? string.Empty;
            _stepCaptured = true;
        }

        public void ResolveAfterMovement()
        {
            if (!_stepCaptured)
                return;

            // Consumed before any early return, so a step is never resolved twice.
            _stepCaptured = false;

            Vector3 finalPosition = transform.position;
            Vector3 actualDelta = finalPosition - _stepStartPosition;
            float actualDistance = actualDelta.magnitude;
            // A step of 1 mm or less is ignored.
            if (actualDistance <= 0.001f)
                return;

            // Floored at 1 ms, so the budget never collapses on a zero deltaTime.
            float deltaTime = Mathf.Max(Time.deltaTime, 0.001f);
            float agentSpeed = ReadAgentSpeed();
            float stateMultiplier =
                string.Equals(_stepMethodName, "StateAttackPlayerOver", StringComparison.Ordinal)
                    ? OverStateStepMultiplier
                    : ReturnStateStepMultiplier;
            // Example: speed 8, deltaTime 0.016 and multiplier 1.2 give 0.154 + 0.10 = 0.254; with
            // 2.15 the budget is 0.375. The result is kept between 0.12 and 3.5.
            float maxStep = Mathf.Clamp(
                agentSpeed * deltaTime * stateMultiplier + 0.10f,
                0.12f,
                MaximumAllowedStep);

            // Shortened along the original 3D direction, so the vertical part shrinks by the same
            // ratio.
            if (actualDistance > maxStep)
            {
                Vector3 direction = actualDelta / actualDistance;
                Vector3 clampedPosition = _stepStartPosition + direction * maxStep;
                transform.position = clampedPosition;
                finalPosition = clampedPosition;
                actualDelta = direction * maxStep;
                actualDistance = maxStep;

                if (!_reportedStepClamp)
                {
                    _reportedStepClamp = true;
                    UnityEngine.Debug.LogWarning(
                        "[CreeperRunner] Clamped an anomalously large " +
                        _stepMethodName +
                        " movement step. Requested 3D displacement exceeded the Runner's frame movement budget.");
                }
            }

            // Only the horizontal part is checked against walls, so the vertical movement is never
            // blocked here.
            Vector3 horizontalDelta = actualDelta;
            horizontalDelta.y = 0f;
            float horizontalDistance = horizontalDelta.magnitude;
            if (horizontalDistance <= 0.001f)
                return;

            Vector3 horizontalDirection = horizontalDelta / horizontalDistance;
            Vector3 lower = _stepStartPosition + Vector3.up * LowerHeight;
            Vector3 upper = _stepStartPosition + Vector3.up * UpperHeight;
            // Cast from the start position across the whole horizontal travel plus a 0.04 margin,
            // against all layers, ignoring triggers. A collider that already overlaps the capsule
            // at the start reports distance zero, which leaves no horizontal progress.
            int count = Physics.CapsuleCastNonAlloc(
                lower,
                upper,
                Radius,
                horizontalDirection,
                _hitBuffer,
                horizontalDistance + 0.04f,
                ~0,
                QueryTriggerInteraction.Ignore);

            float closestDistance = float.MaxValue;
            Collider closestCollider = null;
            for (int index = 0; index < count; index++)
            {
                Collider collider = _hitBuffer[index].collider;
                if (collider == null || collider.isTrigger)
                    continue;

                // Colliders on this runner's own hierarchy, on any of its ancestors, and on the
                // player are excluded.
                Transform candidateTransform = collider.transform;
                if (candidateTransform == transform ||
                    candidateTransform.IsChildOf(transform) ||
                    transform.IsChildOf(candidateTransform) ||
                    IsPlayerCollider(collider))
                    continue;

                // Keep sloped ramps and steps available to the native agent.
                if (_hitBuffer[index].normal.y > 0.68f)
                    continue;

                // Among the remaining steep hits, the nearest one decides the correction.
                if (_hitBuffer[index].distance < closestDistance)
                {
                    closestDistance = _hitBuffer[index].distance;
                    closestCollider = collider;
                }
            }

            // Example: a 0.25 horizontal step that hits a wall at 0.12 is cut back to 0.07, and
            // the result is never negative or longer than the original step.
            if (closestCollider != null)
            {
                float clampedHorizontalMagnitude =
                    Mathf.Clamp(closestDistance - 0.05f, 0f, horizontalDistance);
                Vector3 repaired =
                    _stepStartPosition + horizontalDirection * clampedHorizontalMagnitude;
                // The possibly clamped final height is kept, so the vertical movement is
                // unchanged.
                repaired.y = finalPosition.y;
                transform.position = repaired;

                if (!_reportedBlock)
                {
                    _reportedBlock = true;
                    UnityEngine.Debug.Log(
                        "[CreeperRunner] Clone movement was clamped by world collider '" +
                        closestCollider.name +
                        "'.");
                }
            }
        }

        /// <summary>
        /// Reads the Runner's own agentSpeed field when exposed; otherwise the
        /// conservative constant is used.
        /// </summary>
        private float ReadAgentSpeed()
        {
            // The value is used only when the field holds a float, clamped to 0.5–30. A missing
            // field, another type, or a read exception falls back to 8.
            if (_runnerComponent != null && _agentSpeedField != null)
            {
                try
                {
                    object value = _agentSpeedField.GetValue(_runnerComponent);
                    if (value is float)
                        return Mathf.Clamp((float)value, 0.5f, 30f);
                }
                catch
                {
                }
            }

            return FallbackAgentSpeed;
        }

        /// <summary>
        /// Searches every loaded assembly for a type named "PlayerAvatar", at most once every 5
        /// unscaled seconds until it is found. The result is static and shared by all guards. A
        /// collider counts as the player's when it, or one of its parents, has that component.
        /// </summary>
        private static bool IsPlayerCollider(Collider collider)
        {
            if (collider == null)
                return false;

            if (_playerAvatarType == null &&
                Time.unscaledTime >= _nextPlayerTypeLookup)
            {
                _nextPlayerTypeLookup = Time.unscaledTime + 5f;
                Assembly[] assemblies = AppDomain.CurrentDomain.GetAssemblies();
                for (int index = 0; index < assemblies.Length; index++)
                {
                    Assembly assembly = assemblies[index];
                    _playerAvatarType = assembly.GetType("PlayerAvatar", false);
                    if (_playerAvatarType != null)
                        break;
                }
            }

            return _playerAvatarType != null &&
                   collider.GetComponentInParent(_playerAvatarType) != null;
        }
    }
}
