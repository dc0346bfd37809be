/*
 * Tints the lights, particle systems, trails, lines, selected sprites and renderer material colors
 * under this GameObject toward one violet hue, keeping each color's brightness and alpha. Start
 * runs a full pass, and LateUpdate repeats it each time 0.35 seconds of unscaled time have passed,
 * so objects added or enabled later are also caught. ApplyNow lets other code force a pass at
 * once. Renderer colors go through one reused MaterialPropertyBlock per material slot instead of
 * into the shared materials. The first pass logs how many components of each kind it touched.
 */
using System;
using UnityEngine;

namespace FanRunnerTestClone
{
    internal sealed class OoglyPurpleEmissionController : MonoBehaviour
    {
        /// <summary>
        /// Set after the first pass so the summary log is written once per component instance.
        /// </summary>
        private bool _loggedInitialScan;
        /// <summary>
        /// Unscaled time at which LateUpdate may run its next pass.
        /// </summary>
        private float _nextScanTime;
        /// <summary>
        /// Shared scratch block: RecolorRendererEmission loads each slot's current block into it,
        /// the two color helpers add to it, and it is written back only when something changed.
        /// </summary>
        private readonly MaterialPropertyBlock _propertyBlock = new MaterialPropertyBlock();

        /// <summary>
        /// Cached shader property IDs; the first two are emission colors, and the last two are
        /// recolored only on objects whose names mark them as effects.
        /// </summary>
        private static readonly int EmissionColorId = Shader.PropertyToID("_EmissionColor");
        private static readonly int EmissiveColorId = Shader.PropertyToID("_EmissiveColor");
        private static readonly int ColorId = Shader.PropertyToID("_Color");
        private static readonly int BaseColorId = Shader.PropertyToID("_BaseColor");
        /// <summary>
        /// Target hue; ToViolet scales it by the brightest channel of the color it replaces.
        /// </summary>
        private static readonly Color Violet = new Color(0.56f, 0.16f, 1f, 1f);

        private void Start()
        {
            ApplyToHierarchy();
            _nextScanTime = Time.unscaledTime + 0.35f;
        }

        private void LateUpdate()
        {
            // Unscaled time keeps the rescan interval running while the game is paused or slowed.
            if (Time.unscaledTime < _nextScanTime)
            {
                return;
            }

            _nextScanTime = Time.unscaledTime + 0.35f;
            ApplyToHierarchy();
        }

        /// <summary>
        /// Runs a pass immediately without moving the timed schedule, so the next timed pass still
        /// happens when planned.
        /// </summary>
        public void ApplyNow()
        {
            ApplyToHierarchy();
        }

        /// <summary>
        /// Visits each supported component type under this object, including inactive children
        /// because of the true argument, and counts changes for the one-time log. Renderer is the
        /// base of TrailRenderer, LineRenderer, SpriteRenderer and ParticleSystemRenderer, so those
        /// also reach the emission check in the last loop. Repeated passes are stable: a color that
        /// is already violet maps to itself, since its brightest channel equals the scale ToViolet
        /// applies.
        /// </summary>
        private void ApplyToHierarchy()
        {
            int lights = 0;
            int particleSystems = 0;
            int trails = 0;
            int lines = 0;
            int sprites = 0;
            int renderers = 0;

            foreach (Light source in GetComponentsInChildren<Light>(true))
            {
                if (source == null)
                {
                    continue;
                }

                source.color = ToViolet(source.color);
                lights++;
            }

            foreach (ParticleSystem particleSystem in GetComponentsInChildren<ParticleSystem>(true))
            {
                if (particleSystem == null)
                {
                    continue;
                }

                RecolorParticleSystem(particleSystem);
                particleSystems++;
            }

            foreach (TrailRenderer trail in GetComponentsInChildren<TrailRenderer>(true))
            {
                if (trail == null)
                {
                    continue;
                }

                trail.startColor = ToViolet(trail.startColor);
                trail.endColor = ToViolet(trail.endColor);
                // Both the end colors and the full gradient are converted, so intermediate
                // gradient keys are tinted as well.
                trail.colorGradient = RecolorGradient(trail.colorGradient);
                trails++;
            }

            foreach (LineRenderer line in GetComponentsInChildren<LineRenderer>(true))
            {
                if (line == null)
                {
                    continue;
                }

                line.startColor = ToViolet(line.startColor);
                line.endColor = ToViolet(line.endColor);
                line.colorGradient = RecolorGradient(line.colorGradient);
                lines++;
            }

            foreach (SpriteRenderer sprite in GetComponentsInChildren<SpriteRenderer>(true))
            {
                if (sprite == null)
                {
                    continue;
                }

                // Sprites change only when their object name looks like an effect or their color
                // is clearly green. After one pass a green sprite is violet and no longer
                // green-dominant, so later passes leave it alone unless its name matches.
                bool effectName = IsEffectName(sprite.gameObject == null ? string.Empty : sprite.gameObject.name);
                bool greenDominant = IsGreenDominant(sprite.color);
                if (!effectName && !greenDominant)
                {
                    continue;
                }

                sprite.color = ToViolet(sprite.color);
                sprites++;
            }

            foreach (Renderer source in GetComponentsInChildren<Renderer>(true))
            {
                if (source == null)
                {
                    continue;
                }

                // Counted only when at least one material slot received a property block override.
                if (RecolorRendererEmission(source))
                {
                    renderers++;
                }
            }

            // Counts from later passes are gathered but never logged.
            if (!_loggedInitialScan)
            {
                _loggedInitialScan = true;
                Debug.Log("[OoglyPurpleVFX] Applied violet tint to Oogly effects: " +
                          $"lights={lights}; particleSystems={particleSystems}; trails={trails}; " +
                          $"lines={lines}; sprites={sprites}; emissiveRenderers={renderers}. " +
                          "Only this Oogly clone hierarchy is affected.");
            }
        }

        /// <summary>
        /// Module structs write straight through to the particle system, so assigning into these
        /// local copies changes the system. The start color is always recolored; disabled color
        /// modules are left as they are.
        /// </summary>
        private static void RecolorParticleSystem(ParticleSystem particleSystem)
        {
            ParticleSystem.MainModule main = particleSystem.main;
            main.startColor = Recolor(main.startColor);

            var colorOverLifetime = particleSystem.colorOverLifetime;
            if (colorOverLifetime.enabled)
            {
                colorOverLifetime.color = Recolor(colorOverLifetime.color);
            }

            var colorBySpeed = particleSystem.colorBySpeed;
            if (colorBySpeed.enabled)
            {
                colorBySpeed.color = Recolor(colorBySpeed.color);
            }

            var trails = particleSystem.trails;
            if (trails.enabled)
            {
                trails.colorOverLifetime = Recolor(trails.colorOverLifetime);
                trails.colorOverTrail = Recolor(trails.colorOverTrail);
            }
        }

        /// <summary>
        /// Converts every color in each gradient mode; the default branch covers the remaining
        /// modes, such as RandomColor, and turns them into one violet color taken from
        /// source.color.
        /// </summary>
        private static ParticleSystem.MinMaxGradient Recolor(ParticleSystem.MinMaxGradient source)
        {
            switch (source.mode)
            {
                case ParticleSystemGradientMode.Color:
                    return new ParticleSystem.MinMaxGradient(ToViolet(source.color));
                case ParticleSystemGradientMode.TwoColors:
                    return new ParticleSystem.MinMaxGradient(ToViolet(source.colorMin), ToViolet(source.colorMax));
                case ParticleSystemGradientMode.Gradient:
                    return new ParticleSystem.MinMaxGradient(RecolorGradient(source.gradient));
                case ParticleSystemGradientMode.TwoGradients:
                    return new ParticleSystem.MinMaxGradient(
                        RecolorGradient(source.gradientMin),
                        RecolorGradient(source.gradientMax));
                default:
                    return new ParticleSystem.MinMaxGradient(ToViolet(source.color));
            }
        }

        /// <summary>
        /// A null gradient becomes a flat, fully opaque violet. Otherwise each color key is tinted,
        /// alpha keys and blend mode are carried over unchanged, and a new Gradient is returned
        /// rather than editing the source.
        /// </summary>
        private static Gradient RecolorGradient(Gradient source)
        {
            if (source == null)
            {
                var fallback = new Gradient();
                fallback.SetKeys(
                    new[]
                    {
                        new GradientColorKey(Violet, 0f),
                        new GradientColorKey(Violet, 1f)
                    },
                    new[]
                    {
                        new GradientAlphaKey(1f, 0f),
                        new GradientAlphaKey(1f, 1f)
                    });
                return fallback;
            }

            var result = new Gradient();
            GradientColorKey[] colorKeys = source.colorKeys;
            for (int index = 0; index < colorKeys.Length; index++)
            {
                colorKeys[index].color = ToViolet(colorKeys[index].color);
            }

            result.SetKeys(colorKeys, source.alphaKeys);
            result.mode = source.mode;
            return result;
        }

        /// <summary>
        /// Reads sharedMaterials only to inspect them; all changes go into per-slot property blocks
        /// that affect this renderer alone. Returns false when there are no materials and skips
        /// null slots. Per slot it ORs the two emission results with, for effect-named objects
        /// only, the green base-color results; the &amp;&amp; keeps the named-effect helpers from
        /// running at all when the name does not match.
        /// </summary>
        private bool RecolorRendererEmission(Renderer renderer)
        {
            Material[] materials = renderer.sharedMaterials;
            if (materials == null || materials.Length == 0)
            {
                return false;
            }

            bool namedEffect = IsEffectName(renderer.gameObject == null ? string.Empty : renderer.gameObject.name);
            bool changedBlock = false;

            for (int materialIndex = 0; materialIndex < materials.Length; materialIndex++)
            {
                Material material = materials[materialIndex];
                if (material == null)
                {
                    continue;
                }

                // Loads the slot's existing block so overrides already present are written back
                // along with the new colors.
                renderer.GetPropertyBlock(_propertyBlock, materialIndex);
                bool changed = false;
                changed |= RecolorEmissionProperty(renderer, material, materialIndex, EmissionColorId, "_EmissionColor");
                changed |= RecolorEmissionProperty(renderer, material, materialIndex, EmissiveColorId, "_EmissiveColor");
                changed |= namedEffect && RecolorNamedEffectColor(renderer, material, materialIndex, ColorId, "_Color");
                changed |= namedEffect && RecolorNamedEffectColor(renderer, material, materialIndex, BaseColorId, "_BaseColor");

                if (changed)
                {
                    renderer.SetPropertyBlock(_propertyBlock, materialIndex);
                    changedBlock = true;
                }
            }

            return changedBlock;
        }

        /// <summary>
        /// Recolors an emission color when the material has the property and either the color is
        /// visible or an emission keyword is on. A black emission with the keyword set has
        /// intensity below 0.001, so ToViolet turns it into full-strength violet (0.56, 0.16, 1).
        /// </summary>
        private bool RecolorEmissionProperty(
            Renderer renderer,
            Material material,
            int materialIndex,
            int propertyId,
            string propertyName)
        {
            if (!material.HasProperty(propertyId))
            {
                return false;
            }

            Color color = material.GetColor(propertyId);
            bool keywordEnabled = material.IsKeywordEnabled("_EMISSION") || material.IsKeywordEnabled("_EMISSIVE_COLOR");
            if (!IsVisibleColor(color) && !keywordEnabled)
            {
                return false;
            }

            _propertyBlock.SetColor(propertyId, ToViolet(color));
            return true;
        }

        /// <summary>
        /// Only green-dominant base colors are replaced, so an effect-named object tinted red keeps
        /// its color.
        /// </summary>
        private bool RecolorNamedEffectColor(
            Renderer renderer,
            Material material,
            int materialIndex,
            int propertyId,
            string propertyName)
        {
            if (!material.HasProperty(propertyId))
            {
                return false;
            }

            Color color = material.GetColor(propertyId);
            if (!IsGreenDominant(color))
            {
                return false;
            }

            _propertyBlock.SetColor(propertyId, ToViolet(color));
            return true;
        }

        /// <summary>
        /// True when any color channel exceeds 0.002; alpha is not considered.
        /// </summary>
        private static bool IsVisibleColor(Color color)
        {
            float max = Mathf.Max(color.r, Mathf.Max(color.g, color.b));
            return max > 0.002f;
        }

        /// <summary>
        /// Green must beat both red and blue by more than 12% and exceed 0.05. For (0.2, 0.9, 0.3):
        /// 0.9 &gt; 0.224, 0.9 &gt; 0.336 and 0.9 &gt; 0.05, so it counts; for (0.5, 0.55, 0.1),
        /// 0.55 is not above 0.56, so it does not.
        /// </summary>
        private static bool IsGreenDominant(Color color)
        {
            return color.g > color.r * 1.12f && color.g > color.b * 1.12f && color.g > 0.05f;
        }

        /// <summary>
        /// Scales Violet by the brightest source channel and keeps the source alpha. For (0.2, 0.8,
        /// 0.1, 0.5) the intensity is 0.8, giving (0.448, 0.128, 0.8, 0.5). Near-black input, with
        /// every channel below 0.001, uses intensity 1 and becomes full violet, while HDR inputs
        /// above 1 scale Violet past 1.
        /// </summary>
        private static Color ToViolet(Color source)
        {
            float intensity = Mathf.Max(source.r, Mathf.Max(source.g, source.b));
            if (intensity < 0.001f)
            {
                intensity = 1f;
            }

            return new Color(
                Violet.r * intensity,
                Violet.g * intensity,
                Violet.b * intensity,
                source.a);
        }

        /// <summary>
        /// Case-insensitive substring test against a fixed word list, so a name containing any of
        /// the words anywhere matches; null or empty names never match.
        /// </summary>
        private static bool IsEffectName(string value)
        {
            if (string.IsNullOrEmpty(value))
            {
                return false;
            }

            return value.IndexOf("laser", StringComparison.OrdinalIgnoreCase) >= 0 ||
                   value.IndexOf("beam", StringComparison.OrdinalIgnoreCase) >= 0 ||
                   value.IndexOf("ray", StringComparison.OrdinalIgnoreCase) >= 0 ||
                   value.IndexOf("effect", StringComparison.OrdinalIgnoreCase) >= 0 ||
                   value.IndexOf("vfx", StringComparison.OrdinalIgnoreCase) >= 0 ||
                   value.IndexOf("glow", StringComparison.OrdinalIgnoreCase) >= 0 ||
                   value.IndexOf("trail", StringComparison.OrdinalIgnoreCase) >= 0 ||
                   value.IndexOf("particle", StringComparison.OrdinalIgnoreCase) >= 0;
        }
    }
}
