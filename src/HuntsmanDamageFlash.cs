/*
 * Briefly tints a model's meshes red when enemy health changes, fading from 82 percent red to the
 * normal color over 0.24 seconds of unscaled time. CacheTargets records every mesh material slot
 * that has a _BaseColor or _Color property, along with its base color and the renderer's current
 * property block. NotifyEnemyHealth finds the nearest flash component from the health object,
 * Trigger starts the fade, and Update applies ApplyTint each frame until RestoreTint puts back the
 * saved property blocks. Tints go through per-renderer property blocks, so the shared materials
 * themselves are never edited.
 */
using System.Collections.Generic;
using UnityEngine;

namespace FanRunnerTestClone
{
    internal sealed class HuntsmanDamageFlash : MonoBehaviour
    {
        /// <summary>
        /// Measured in unscaled time, so the flash still fades while the game is paused or slowed.
        /// </summary>
        private const float FlashDuration = 0.24f;

        private static readonly int BaseColorId = Shader.PropertyToID("_BaseColor");
        private static readonly int ColorId = Shader.PropertyToID("_Color");
        private readonly List<TintTarget> _targets = new();
        private float _flashStartedAt;
        private bool _flashActive;
        private bool _hasAppliedTint;

        private void Awake()
        {
            CacheTargets();
        }

        private void Start()
        {
            CacheTargets();
            if (_targets.Count == 0)
            {
                Debug.LogWarning("[CreeperRunner] Huntsman damage flash found no _BaseColor/_Color material properties; verify the exported material shaders.");
            }
        }

        /// <summary>
        /// From the health object's transform upward, each level checks its own components and then
        /// all of its children, inactive ones included, and the first flash found is triggered.
        /// </summary>
        public static void NotifyEnemyHealth(object instance)
        {
            Component component = instance as Component;
            if (component == null)
            {
                return;
            }

            for (Transform candidate = component.transform; candidate != null; candidate = candidate.parent)
            {
                HuntsmanDamageFlash flash = candidate.GetComponent<HuntsmanDamageFlash>();
                if (flash == null)
                {
                    flash = candidate.GetComponentInChildren<HuntsmanDamageFlash>(true);
                }

                if (flash != null)
                {
                    flash.Trigger();
                    return;
                }
            }
        }

        /// <summary>
        /// Rebuilds the target list from scratch; each material slot with _BaseColor, or else
        /// _Color, becomes one target, and slots without either are skipped.
        /// </summary>
        private void CacheTargets()
        {
            _targets.Clear();
            Renderer[] renderers = GetComponentsInChildren<Renderer>(true);
            for (int rendererIndex = 0; rendererIndex < renderers.Length; rendererIndex++)
            {
                Renderer renderer = renderers[rendererIndex];
                if (renderer == null || (!(renderer is MeshRenderer) && !(renderer is SkinnedMeshRenderer)))
                {
                    continue;
                }

                Material[] materials = renderer.sharedMaterials;
                for (int materialIndex = 0; materialIndex < materials.Length; materialIndex++)
                {
                    Material material = materials[materialIndex];
                    if (material == null)
                    {
                        continue;
                    }

                    // 0 marks a material with neither color property.
                    int colorProperty = material.HasProperty(BaseColorId) ? BaseColorId : material.HasProperty(ColorId) ? ColorId : 0;
                    if (colorProperty == 0)
                    {
                        continue;
                    }

                    TintTarget target = new()
                    {
                        Renderer = renderer,
                        MaterialIndex = materialIndex,
                        ColorProperty = colorProperty,
                        BaseColor = material.GetColor(colorProperty),
                        OriginalBlock = new MaterialPropertyBlock(),
                        WorkingBlock = new MaterialPropertyBlock()
                    };
                    // Saves the slot's current property block so RestoreTint can put back exactly
                    // what was there before the flash.
                    renderer.GetPropertyBlock(target.OriginalBlock, materialIndex);
                    _targets.Add(target);
                }
            }
        }

        private void Trigger()
        {
            // Caches again if nothing was found earlier, for example when materials were assigned
            // after Start.
            if (_targets.Count == 0)
            {
                CacheTargets();
            }

            if (_targets.Count == 0)
            {
                return;
            }

            // Calling again during a flash restarts the fade at full strength.
            _flashStartedAt = Time.unscaledTime;
            _flashActive = true;
            ApplyTint(0.82f);
        }

        private void Update()
        {
            if (!_flashActive)
            {
                return;
            }

            float elapsed = Time.unscaledTime - _flashStartedAt;
            if (elapsed >= FlashDuration)
            {
                _flashActive = false;
                RestoreTint();
                return;
            }

            // Strength falls linearly from 0.82 to 0; halfway, at 0.12 s, it is 0.41.
            float envelope = 1f - Mathf.Clamp01(elapsed / FlashDuration);
            float strength = 0.82f * envelope;
            ApplyTint(strength);
        }

        private void ApplyTint(float strength)
        {
            for (int index = 0; index < _targets.Count; index++)
            {
                TintTarget target = _targets[index];
                if (target.Renderer == null)
                {
                    continue;
                }

                target.Renderer.GetPropertyBlock(target.WorkingBlock, target.MaterialIndex);
                // Blends the material's base color toward a saturated red while keeping the
                // original alpha.
                Color tinted = Color.Lerp(target.BaseColor, new Color(1f, 0.035f, 0.025f, target.BaseColor.a), Mathf.Clamp01(strength));
                target.WorkingBlock.SetColor(target.ColorProperty, tinted);
                target.Renderer.SetPropertyBlock(target.WorkingBlock, target.MaterialIndex);
            }

            _hasAppliedTint = true;
        }

        /// <summary>
        /// Does nothing unless a tint was applied since the last restore.
        /// </summary>
        private void RestoreTint()
        {
            if (!_hasAppliedTint)
            {
                return;
            }

            for (int index = 0; index < _targets.Count; index++)
            {
                TintTarget target = _targets[index];
                if (target.Renderer != null)
                {
                    target.Renderer.SetPropertyBlock(target.OriginalBlock, target.MaterialIndex);
                }
            }

            _hasAppliedTint = false;
        }

        /// <summary>
        /// Disabling mid-flash ends it and restores the saved blocks, so a disabled model is not
        /// left red.
        /// </summary>
        private void OnDisable()
        {
            _flashActive = false;
            RestoreTint();
        }

        /// <summary>
        /// One material slot on one renderer, with its color property, base color and the blocks
        /// used to tint and restore it.
        /// </summary>
        private sealed class TintTarget
        {
            public Renderer Renderer;
            public int MaterialIndex;
            public int ColorProperty;
            public Color BaseColor;
            public MaterialPropertyBlock OriginalBlock;
            public MaterialPropertyBlock WorkingBlock;
        }
    }
}
