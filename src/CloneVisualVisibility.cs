/*
 * Reports whether any of the renderers handed to Initialize is enabled, active in the hierarchy
 * and currently seen by some camera.
 */
using UnityEngine;

namespace FanRunnerTestClone
{
    internal sealed class CloneVisualVisibility : MonoBehaviour
    {
        [SerializeField]
        private Renderer[] _renderers = System.Array.Empty<Renderer>();

        public void Initialize(Renderer[] renderers)
        {
            // A null list becomes an empty array, so IsVisibleToCamera simply returns false.
            _renderers = renderers ?? System.Array.Empty<Renderer>();
        }

        public bool IsVisibleToCamera()
        {
            for (int index = 0; index < _renderers.Length; index++)
            {
                Renderer renderer = _renderers[index];
                if (renderer != null && renderer.enabled && renderer.gameObject.activeInHierarchy && renderer.isVisible)
                {
                    return true;
                }
            }

            return false;
        }
    }
}
