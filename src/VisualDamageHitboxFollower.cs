/*
 * Keeps a box collider matched to a region of a source transform each frame: centered on the
 * source-local point, aligned with its rotation, and sized so the box covers the same region
 * despite the two objects' different world scales.
 */
using UnityEngine;

namespace FanRunnerTestClone
{
    internal sealed class VisualDamageHitboxFollower : MonoBehaviour
    {
        [SerializeField]
        private Transform _source;
        [SerializeField]
        private Vector3 _localCenter;
        [SerializeField]
        private Vector3 _localSize;
        [SerializeField]
        private BoxCollider _box;

        public void Initialize(Transform source, Vector3 localCenter, Vector3 localSize, BoxCollider box)
        {
            _source = source;
            _localCenter = localCenter;
            _localSize = localSize;
            _box = box;
            // Runs the placement once at once, so the collider is correct before the next frame.
            LateUpdate();
        }

        private void LateUpdate()
        {
            if (_source == null || _box == null)
            {
                return;
            }

            transform.position = _source.TransformPoint(_localCenter);
            transform.rotation = _source.rotation;
            Vector3 sourceScale = _source.lossyScale;
            Vector3 ownScale = transform.lossyScale;
            _box.center = Vector3.zero;
            // Converts the size into this object's scale; local size 1, source scale 2 and own
            // scale 0.5 give 1 × 2 / 0.5 = 4, and the 0.0001 floor avoids dividing by zero.
            _box.size = new Vector3(
                _localSize.x * Mathf.Abs(sourceScale.x) / Mathf.Max(0.0001f, Mathf.Abs(ownScale.x)),
                _localSize.y * Mathf.Abs(sourceScale.y) / Mathf.Max(0.0001f, Mathf.Abs(ownScale.y)),
                _localSize.z * Mathf.Abs(sourceScale.z) / Mathf.Max(0.0001f, Mathf.Abs(ownScale.z)));
        }
    }
}
