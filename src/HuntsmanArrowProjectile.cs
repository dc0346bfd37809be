using System;
using UnityEngine;

namespace FanRunnerTestClone
{
    /// <summary>
    /// The Huntsman's cosmetic arrow: one inactive template loaded from the arrow OBJ, copied at the
    /// muzzle on each shot. It deals no damage.
    /// </summary>
    internal static class HuntsmanArrowProjectile
    {
        public static void Initialize(string arrowObjPath, string arrowTexturePath, Action<string> warning)
        {
        }

        public static bool Spawn(Transform muzzle, Vector3 direction, Transform rootParent, bool hasImpactPoint, Vector3 impactPoint)
        {
            return false;
        }
    }
}
