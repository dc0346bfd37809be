/*
 * Two short explosion effects that clean up after themselves. The flash grows from 0.25 to 5.5
 * units and fades from orange to transparent over 0.38 s. The shockwave ring is drawn with a
 * LineRenderer; it expands on the horizontal plane around a fixed center and fades over 0.48 s.
 * Each effect adds frame time to its own elapsed counter and turns it into a progress value
 * clamped to 0..1. When that value reaches 1, the effect destroys its GameObject. The ring draws
 * nothing until Initialize hands it a LineRenderer, which needs room for 64 positions.
 */
using System;
using UnityEngine;

namespace FanRunnerTestClone
{
    internal sealed class CreeperExplosionFlash : MonoBehaviour
    {
        private const float Duration = 0.38f;
        private Renderer _renderer;
        private Material _material;
        private float _elapsed;

        private void Awake()
        {
            _renderer = GetComponent<Renderer>();
            // Reading Renderer.material gives this renderer its own material instance, so the
            // color changes below never touch the shared asset; OnDestroy releases that instance.
            if (_renderer != null)
                _material = _renderer.material;
        }

        private void Update()
        {
            _elapsed += Time.deltaTime;
            // Clamping holds t at 1 on the last frame, so the final scale and color are exact.
            // Example: at 0.19 s, t = 0.5 and scale = 0.25 + 0.5 × 5.25 = 2.875.
            float t = Mathf.Clamp01(_elapsed / Duration);
            float scale = Mathf.Lerp(0.25f, 5.5f, t);
            transform.localScale = Vector3.one * scale;

            if (_material != null)
            {
                Color color = Color.Lerp(
                    new Color(1.00f, 0.68f, 0.12f, 0.85f),
                    new Color(0.22f, 0.16f, 0.12f, 0.00f),
                    t);

                // Both property names are written so the fade works whether the shader exposes the
                // legacy _Color or _BaseColor.
                if (_material.HasProperty("_Color"))
                    _material.SetColor("_Color", color);
                if (_material.HasProperty("_BaseColor"))
                    _material.SetColor("_BaseColor", color);
            }

            if (t >= 1f)
                UnityEngine.Object.Destroy(gameObject);
        }

        /// <summary>
        /// The per-renderer material instance is not freed with the GameObject on its own, so it is
        /// destroyed here.
        /// </summary>
        private void OnDestroy()
        {
            if (_material != null)
                UnityEngine.Object.Destroy(_material);
        }
    }

    internal sealed class CreeperShockwaveRing : MonoBehaviour
    {
        private const int Segments = 64;
        private const float Duration = 0.48f;
        private LineRenderer _line;
        private Vector3 _center;
        private float _elapsed;

        /// <summary>
        /// Drawing the ring at t = 0 right away means it shows its start state before the first
        /// Update runs.
        /// </summary>
        internal void Initialize(LineRenderer line, Vector3 center)
        {
            _line = line;
            _center = center;
            UpdateRing(0f);
        }

        private void Update()
        {
            _elapsed += Time.deltaTime;
            float t = Mathf.Clamp01(_elapsed / Duration);
            UpdateRing(t);
            if (t >= 1f)
                UnityEngine.Object.Destroy(gameObject);
        }

        private void UpdateRing(float t)
        {
            if (_line == null)
                return;

            // Ease-out cubic makes the ring expand fast at first and then slow down. Example: t =
            // 0.5 gives eased = 0.875 and radius ≈ 0.22 + 0.875 × 4.13 ≈ 3.84.
            float eased = 1f - Mathf.Pow(1f - t, 3f);
            float radius = Mathf.Lerp(0.22f, 4.35f, eased);
            for (int i = 0; i < Segments; i++)
            {
                // Each segment advances by 2π/64 radians. Points lie in the XZ plane at the
                // center's height.
                float angle = (Mathf.PI * 2f) * i / Segments;
                Vector3 point = new Vector3(
                    Mathf.Cos(angle) * radius,
                    0f,
                    Mathf.Sin(angle) * radius);
                _line.SetPosition(i, _center + point);
            }

            Color color = Color.Lerp(
                new Color(1.00f, 0.88f, 0.52f, 0.92f),
                new Color(1.00f, 0.22f, 0.025f, 0.00f),
                t);
            _line.startColor = color;
            // The end of the line is drawn greener-dimmed and at 65% of the start alpha, so it
            // looks a little darker than the start.
            _line.endColor = new Color(color.r, color.g * 0.66f, color.b, color.a * 0.65f);
            _line.widthMultiplier = Mathf.Lerp(0.24f, 0.018f, t);
        }
    }
}
