using ScriptableObjectDefinitions;
using UnityEngine.Rendering.Universal;

namespace RenderFeature
{
    /// <summary>
    /// Render feature that draws rain or snow with the mission's weather settings; disasters
    /// raise its intensity.
    /// </summary>
    public class PrecipitationRenderFeature : ScriptableRendererFeature
    {
        private WeatherConfig _weatherConfig;
        private float _intensity;

        public void ExternalInitialize(WeatherConfig weatherConfig)
        {
            _weatherConfig = weatherConfig;
        }

        /// <summary>
        /// Drops the settings and intensity of the previous mission.
        /// </summary>
        public void Reset()
        {
            _weatherConfig = null;
            _intensity = 0f;
        }

        public void UpdateIntensity(float intensity)
        {
            _intensity = intensity;
        }
    }
}
