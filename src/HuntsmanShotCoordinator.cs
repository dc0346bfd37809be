/*
 * Adds cosmetic effects after a native Huntsman shot has already dealt its damage: a shot sound,
 * an arrow projectile, and an attack animation. HandleNativeShotAfterDamage receives the firing
 * object, its call arguments and the invoked method. It reads "gunTipTransform" and
 * "gunAimTransform" from that object by reflection, falling back to components in its children. It
 * chooses an arrow direction from the muzzle, a Vector3 target argument, or the aim transform,
 * then passes it to HuntsmanArrowProjectile.Spawn. The BakedMeshAnimationPlayer it uses is found
 * in Awake, Start or on demand, or supplied through BindAnimationPlayer.
 */
using System;
using System.Reflection;
using UnityEngine;

namespace FanRunnerTestClone
{
    internal sealed class HuntsmanShotCoordinator : MonoBehaviour
    {
        /// <summary>
        /// May be set through BindAnimationPlayer; ResolveAnimationPlayer overwrites it only when
        /// it finds a child player, so a later search that finds nothing keeps the current one.
        /// </summary>
        private BakedMeshAnimationPlayer _animationPlayer;
        /// <summary>
        /// Each of these flags limits its message to a single log per component.
        /// </summary>
        private bool _warnedMissingTransforms;
        private bool _loggedFirstNativeShot;

        private void Awake()
        {
            ResolveAnimationPlayer();
        }

        private void Start()
        {
            ResolveAnimationPlayer();
        }

        public void BindAnimationPlayer(BakedMeshAnimationPlayer player)
        {
            _animationPlayer = player;
        }

        private void ResolveAnimationPlayer()
        {
            // Includes inactive children and this object itself.
            BakedMeshAnimationPlayer found = GetComponentInChildren<BakedMeshAnimationPlayer>(true);
            if (found != null)
                _animationPlayer = found;
        }

        public void HandleNativeShotAfterDamage(
            object instance,
            object[] arguments,
            MethodInfo nativeMethod)
        {
            // nativeMethod is used only in this check and in the first-shot log.
            if (instance == null || nativeMethod == null)
                return;

            Component sourceComponent = instance as Component;
            // The sound plays at the firing component's position, or at this object's when the
            // instance is not a Component.
            MobAudio.PlaySkeletonShot(sourceComponent != null
                ? sourceComponent.transform.position
                : transform.position);

            if (!_loggedFirstNativeShot)
            {
                _loggedFirstNativeShot = true;
                Debug.Log(
                    "[CreeperRunner] Huntsman native firing callback reached: " +
                    nativeMethod.DeclaringType.FullName + "." + nativeMethod.Name + ".");
            }

            // Read from the firing instance first; ReadTransformMember also searches the instance
            // type's base classes.
            Transform muzzle = ReadTransformMember(instance, "gunTipTransform");
            Transform aim = ReadTransformMember(instance, "gunAimTransform");

            // Prefer the component that actually fired. Fall back to its child
            // components only if it does not expose these members itself.
            Component nativeComponent = instance as Component;

            // The first Vector3 argument is the shot's world target; it is used
            // for the cosmetic arrow and for diagnostics.
            string targetDiagnostics = "<none>";
            // Only the first Vector3 in the arguments is used; later ones are ignored, and without
            // one there is no target.
            Vector3 shotTarget = Vector3.zero;
            bool hasShotTarget = false;
            if (arguments != null)
            {
                for (int index = 0; index < arguments.Length; index++)
                {
                    if (!(arguments[index] is Vector3))
                        continue;

                    shotTarget = (Vector3)arguments[index];
                    targetDiagnostics = shotTarget.ToString("F2");
                    hasShotTarget = true;
                    break;
                }
            }

            // GetComponentsInChildren also returns the other components on the firing object
            // itself; only the firing component is skipped. The scan stops as soon as both
            // transforms are found.
            if (muzzle == null || aim == null)
            {
                if (nativeComponent != null)
                {
                    Component[] components =
                        nativeComponent.transform.GetComponentsInChildren<Component>(true);

                    for (int index = 0; index < components.Length; index++)
                    {
                        Component candidate = components[index];
                        if (candidate == null || candidate == nativeComponent)
                            continue;

                        if (muzzle == null)
                            muzzle = ReadTransformMember(candidate, "gunTipTransform");
                        if (aim == null)
                            aim = ReadTransformMember(candidate, "gunAimTransform");
                        if (muzzle != null && aim != null)
                            break;
                    }
                }
            }

            if (muzzle != null)
            {
                // The arrow is cosmetic; the native shot remains the sole
                // authority for gameplay and damage. Start from the muzzle's
                // forward direction.
                Vector3 direction = muzzle.forward.sqrMagnitude > 0.0001f
                    ? muzzle.forward.normalized
                    : Vector3.forward;

                // Defaults to the muzzle's forward, which is normalized or Vector3.forward when
                // near zero length.
                Vector3 visualDirection = direction;
                bool targetAccepted = false;
                Vector3 targetImpactPoint = Vector3.zero;
                float targetDistance = 0f;
                float targetAlignment = 0f;
                if (hasShotTarget)
                {
                    // Aim at the shot target when it lies at a plausible
                    // distance and roughly in front of the muzzle.
                    Vector3 targetOffset = shotTarget - muzzle.position;
                    targetDistance = targetOffset.magnitude;
                    // Both distance limits are exclusive. A target 10 units away and 30 degrees
                    // off the muzzle gives a dot of about 0.87, which passes the 0.35 test; 0.35
                    // admits directions up to roughly 69.5 degrees off.
                    if (targetDistance > 0.20f && targetDistance < 80f)
                    {
                        Vector3 targetDirection = targetOffset / targetDistance;
                        targetAlignment = Vector3.Dot(targetDirection, direction);
                        if (targetAlignment > 0.35f)
                        {
                            visualDirection = targetDirection;
                            targetAccepted = true;
                            targetImpactPoint = shotTarget;
                        }
                    }
                }

                // A dot above 0.5 admits an aim direction up to 60 degrees from the muzzle's
                // forward.
                if (!targetAccepted && aim != null)
                {
                    // Otherwise prefer the aim transform's forward when it
                    // roughly agrees with the muzzle.
                    if (aim.forward.sqrMagnitude > 0.0001f)
                    {
                        Vector3 aimVisualDirection = aim.forward.normalized;
                        if (Vector3.Dot(aimVisualDirection, direction) > 0.5f)
                            visualDirection = aimVisualDirection;
                    }
                }

                // Logged on every shot with a muzzle, including the target distance and alignment,
                // even when the target was rejected.
                Debug.Log(
                    "[CreeperRunner] Huntsman shot pose: muzzle=" + muzzle.position.ToString("F2") +
                    "; muzzle.forward=" + direction.ToString("F2") +
                    "; aim.position=" + (aim != null ? aim.position.ToString("F2") : "<missing>") +
                    "; aim.forward=" + (aim != null ? aim.forward.ToString("F2") : "<missing>") +
                    "; ShootRPC world target=" + targetDiagnostics +
                    "; targetAccepted=" + targetAccepted +
                    "; targetDistance=" + targetDistance.ToString("F2") +
                    "; targetAlignment=" + targetAlignment.ToString("F2") +
                    "; arrow direction=" + visualDirection.ToString("F2") +
                    "; dot(direction,muzzle.forward)=" + Vector3.Dot(visualDirection, direction).ToString("F2") + ".");

                // Parent the arrow to the firing component, or to this object
                // when the instance is not a component.
                Transform rootParent = nativeComponent != null
                    ? nativeComponent.transform
                    : transform;

                // The impact point stays Vector3.zero when targetAccepted is false. A false return
                // produces only a warning; the sound and animation steps still run.
                if (!HuntsmanArrowProjectile.Spawn(
                    muzzle,
                    visualDirection,
                    rootParent,
                    targetAccepted,
                    targetImpactPoint))
                {
                    Debug.LogWarning(
                        "[CreeperRunner] Huntsman native ShootRPC returned, but the cosmetic arrow could not be instantiated. Check the preceding arrow-asset/runtime warning.");
                }
            }
            else if (!_warnedMissingTransforms)
            {
                _warnedMissingTransforms = true;
                Debug.LogWarning(
                    "[CreeperRunner] Huntsman arrow visual could not resolve gunTipTransform. Native shot is preserved; no cosmetic arrow was spawned.");
            }

            // Resolved lazily, because the player may not exist in Awake or Start.
            if (_animationPlayer == null)
                ResolveAnimationPlayer();

            // Only an initialized player is asked to play; otherwise every such shot logs a
            // warning.
            if (_animationPlayer != null && _animationPlayer.IsInitialized)
            {
                _animationPlayer.PlayAttack();
            }
            else
            {
                Debug.LogWarning(
                    "[CreeperRunner] Huntsman animation player was not ready after the native shot; the original shot remains complete, but no replacement attack animation was started.");
            }
        }

        /// <summary>
        /// Walks the type chain with DeclaredOnly at each level, so private members of base classes
        /// are found. At each level a field is tried before a property. A value that does not
        /// convert, or a read that throws (logged), moves the search on to the base type; it
        /// returns null once the chain ends.
        /// </summary>
        private static Transform ReadTransformMember(object instance, string memberName)
        {
            if (instance == null)
                return null;

            Type type = instance.GetType();
            while (type != null)
            {
                try
                {
                    FieldInfo field = type.GetField(
                        memberName,
                        BindingFlags.Public | BindingFlags.NonPublic |
                        BindingFlags.Instance | BindingFlags.DeclaredOnly);

                    if (field != null)
                    {
                        Transform found = ConvertToTransform(field.GetValue(instance));
                        if (found != null)
                            return found;
                    }

                    PropertyInfo property = type.GetProperty(
                        memberName,
                        BindingFlags.Public | BindingFlags.NonPublic |
                        BindingFlags.Instance | BindingFlags.DeclaredOnly);

                    if (property != null && property.GetIndexParameters().Length == 0)
                    {
                        Transform found = ConvertToTransform(property.GetValue(instance, null));
                        if (found != null)
                            return found;
                    }
                }
                catch (Exception exception)
                {
                    Debug.LogWarning(
                        "[CreeperRunner] Could not read Huntsman " + memberName + ": " + exception.Message);
                }

                type = type.BaseType;
            }

            return null;
        }

        private static Transform ConvertToTransform(object value)
        {
            // Accepts a Transform, any other Component's transform, or a GameObject's transform;
            // anything else gives null.
            Transform asTransform = value as Transform;
            if (asTransform != null)
                return asTransform;

            Component asComponent = value as Component;
            if (asComponent != null)
                return asComponent.transform;

            GameObject asGameObject = value as GameObject;
            return asGameObject != null ? asGameObject.transform : null;
        }
    }
}
