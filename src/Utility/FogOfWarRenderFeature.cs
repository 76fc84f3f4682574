using UnityEngine;
using UnityEngine.Rendering.Universal;

namespace Utility
{
    /// <summary>
    /// Render feature that draws the fog of war from the fog population buffers of the current
    /// map.
    /// </summary>
    public class FogOfWarRenderFeature : ScriptableRendererFeature
    {
        private int _globalFieldSize;
        private ComputeBuffer _dynamicPopulationBuffer;
        private ComputeBuffer _staticPopulationBuffer;

        public void ExternalInitialize(int globalFieldSize, ComputeBuffer dynamicPopulationBuffer,
            ComputeBuffer staticPopulationBuffer, bool active)
        {
            _globalFieldSize = globalFieldSize;
            _dynamicPopulationBuffer = dynamicPopulationBuffer;
            _staticPopulationBuffer = staticPopulationBuffer;
            SetActive(active);
        }
    }
}
