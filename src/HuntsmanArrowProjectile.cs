using System;
using System.IO;
using UnityEngine;

namespace FanRunnerTestClone
{
    /// <summary>
    /// The Huntsman's cosmetic arrow: one inactive template loaded from the arrow OBJ, copied at the
    /// muzzle on each shot. It deals no damage.
    /// </summary>
    internal static class HuntsmanArrowProjectile
    {
        /// <summary>
        /// Metres per second; a shot across a 20 m room lands in about 0.6 s.
        /// </summary>
        private const float FlightSpeed = 32f;

        /// <summary>
        /// Seconds from spawn until the copy is destroyed, landed or not.
        /// </summary>
        private const float LifeSeconds = 1.5f;

        private static GameObject _template;
        private static bool _initializeAttempted;

        /// <summary>
        /// Called on every Huntsman build attempt, but loads only on the first call, so a missing or
        /// bad asset is reported once. Never throws; on failure no template exists and Spawn
        /// returns false.
        /// </summary>
        public static void Initialize(string arrowObjPath, string arrowTexturePath, Action<string> warning)
        {
            if (_initializeAttempted)
            {
                return;
            }

            _initializeAttempted = true;
            try
            {
                if (string.IsNullOrEmpty(arrowObjPath) || !File.Exists(arrowObjPath))
                {
                    warning?.Invoke("Huntsman arrow OBJ was not found at: " + arrowObjPath + ". Huntsman shots keep their sound and attack animation without a cosmetic arrow.");
                    return;
                }

                GameObject root = RuntimeObjModel.Load(arrowObjPath, arrowTexturePath, delegate(string message)
                {
                    warning?.Invoke("Huntsman arrow model: " + message);
                });
                root.name = "Fan_HuntsmanArrow_Template";
                // Kept inactive so the template never renders, and kept across scene loads; copies
                // start inactive too and are activated by Spawn.
                root.SetActive(false);
                UnityEngine.Object.DontDestroyOnLoad(root);
                _template = root;
                Debug.Log("[CreeperRunner] Huntsman arrow visual loaded from " + Path.GetFileName(arrowObjPath) + ".");
            }
            catch (Exception ex)
            {
                try
                {
                    warning?.Invoke("Could not load the Huntsman arrow visual; shots will have no cosmetic arrow. " + ex.Message);
                }
                catch
                {
                }
            }
        }

        /// <summary>
        /// Copies the template at the muzzle, tip along direction, under rootParent. The copy flies
        /// to impactPoint when hasImpactPoint, else straight along direction, stays where it lands,
        /// and is destroyed after LifeSeconds. Returns false when there is no template or muzzle.
        /// </summary>
        public static bool Spawn(Transform muzzle, Vector3 direction, Transform rootParent, bool hasImpactPoint, Vector3 impactPoint)
        {
            if (_template == null || muzzle == null)
            {
                return false;
            }

            Vector3 forward = direction.sqrMagnitude > 0.0001f ? direction.normalized : muzzle.forward;
            Vector3 start = muzzle.position;
            Vector3 end = hasImpactPoint ? impactPoint : start + forward * (FlightSpeed * LifeSeconds);

            GameObject arrow = UnityEngine.Object.Instantiate(_template, start, Quaternion.LookRotation(forward));
            arrow.name = "Fan_HuntsmanArrow";
            // Parented with its world pose kept, so the arrow goes away with the enemy on a despawn.
            if (rootParent != null)
            {
                arrow.transform.SetParent(rootParent, true);
            }

            ArrowFlight flight = arrow.AddComponent<ArrowFlight>();
            flight.Begin(start, end, arrow.transform.rotation);
            arrow.SetActive(true);
            UnityEngine.Object.Destroy(arrow, LifeSeconds);

            Debug.Log("[CreeperRunner] Huntsman cosmetic arrow spawned at " + start.ToString("F2") + " toward " + end.ToString("F2") +
                      " (" + Vector3.Distance(start, end).ToString("F2") + " m, impact point=" + hasImpactPoint + ").");
            return true;
        }

        /// <summary>
        /// Moves the copy in world space, so a parent that turns or walks does not carry it off its
        /// line.
        /// </summary>
        private sealed class ArrowFlight : MonoBehaviour
        {
            private Vector3 _end;
            private Vector3 _position;
            private Quaternion _rotation;
            private bool _landed;

            public void Begin(Vector3 start, Vector3 end, Quaternion rotation)
            {
                _position = start;
                _end = end;
                _rotation = rotation;
            }

            private void Update()
            {
                if (!_landed)
                {
                    _position = Vector3.MoveTowards(_position, _end, FlightSpeed * Time.deltaTime);
                    if ((_position - _end).sqrMagnitude < 0.000001f)
                    {
                        _landed = true;
                        Debug.Log("[CreeperRunner] Huntsman cosmetic arrow landed at " + _end.ToString("F2") + ".");
                    }
                }

                transform.position = _position;
                transform.rotation = _rotation;
            }
        }
    }
}
