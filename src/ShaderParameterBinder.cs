using UnityEngine;

namespace Plugin
{
    /// <summary>
    /// Standard material parameter names bound for the afterimage shader.
    ///
    /// Shaders that don't declare a given property simply ignore the bind,
    /// so binding the full set is safe.
    /// </summary>
    public class ShaderParameterBinder
    {
        private Material _material;

        /// <summary>
        /// A null material is allowed, and every bind is then a no-op until SetMaterial supplies
        /// one.
        /// </summary>
        public ShaderParameterBinder(Material material)
        {
            _material = material;
        }

        /// <summary>
        /// This lets one binder be reused across materials.
        /// </summary>
        public void SetMaterial(Material material)
        {
            _material = material;
        }

        /// <summary>
        /// A null texture leaves the material's existing _MainTex in place rather than clearing it.
        /// </summary>
        public void BindTexture(Texture texture)
        {
            if (_material != null && texture != null)
            {
                _material.SetTexture("_MainTex", texture);
            }
        }

        /// <summary>
        /// The value is clamped to 0 to 1, so 1.3 is written as 1.
        /// </summary>
        public void BindFadeProgress(float fadeProgress)
        {
            if (_material != null)
            {
                _material.SetFloat("_FadeProgress", Mathf.Clamp01(fadeProgress));
            }
        }

        /// <summary>Sets an arbitrary float on the afterimage material. No-op for a blank name.</summary>
        public void BindFloat(string propertyName, float value)
        {
            if (_material != null && !string.IsNullOrWhiteSpace(propertyName))
            {
                _material.SetFloat(propertyName, value);
            }
        }

        /// <summary>Sets an arbitrary color on the afterimage material. No-op for a blank name.</summary>
        public void BindColor(string propertyName, Color color)
        {
            if (_material != null && !string.IsNullOrWhiteSpace(propertyName))
            {
                _material.SetColor(propertyName, color);
            }
        }

        /// <summary>Sets an arbitrary texture on the afterimage material. No-op for a blank name.</summary>
        public void BindCustomTexture(string propertyName, Texture texture)
        {
            if (_material != null && !string.IsNullOrWhiteSpace(propertyName) && texture != null)
            {
                _material.SetTexture(propertyName, texture);
            }
        }

        /// <summary>Sets an arbitrary vector on the afterimage material. No-op for a blank name.</summary>
        public void BindVector(string propertyName, Vector4 value)
        {
            if (_material != null && !string.IsNullOrWhiteSpace(propertyName))
            {
                _material.SetVector(propertyName, value);
            }
        }

        /// <summary>
        /// Without a gradient, the material keeps whatever _MainTex it already had. The fade
        /// progress is always written.
        /// </summary>
        public void BindStandardParameters(Texture gradientTexture, float fadeProgress)
        {
            if (_material == null)
            {
                return;
            }

            if (gradientTexture != null)
            {
                BindTexture(gradientTexture);
            }

            BindFadeProgress(fadeProgress);
        }

        /// <summary>Player position and its capsule's vertical segment, in world space.</summary>
        public void BindPlayer(Vector3 position, Vector3 segmentBottom, Vector3 segmentTop)
        {
            if (_material == null)
            {
                return;
            }

            // Each Vector3 widens to a Vector4 with w set to 0.
            _material.SetVector("_PlayerWorldPos", position);
            _material.SetVector("_PlayerSegA", segmentBottom);
            _material.SetVector("_PlayerSegB", segmentTop);
        }

        public void BindAge(float seconds)
        {
            if (_material != null)
            {
                // Unlike fade progress, age is written unclamped.
                _material.SetFloat("_Age", seconds);
            }
        }

        /// <summary>Per-spawn values: lifetime, fade speed, random seed and spawn index.</summary>
        public void BindSpawnInfo(float lifetime, float fadeSpeed, float seed, float index)
        {
            if (_material == null)
            {
                return;
            }

            // Every property name written by this class must also appear in
            // ShaderSettings.PluginDriven. Otherwise a config entry for it would be bound and then
            // overwritten.
            _material.SetFloat("_Lifetime", lifetime);
            _material.SetFloat("_FadeSpeed", fadeSpeed);
            _material.SetFloat("_Seed", seed);
            _material.SetFloat("_Index", index);
        }
    }
}
