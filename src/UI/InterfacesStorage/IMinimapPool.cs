/*
 * Contract for pooled minimap objects: two Init overloads with empty default bodies that
 * implementers may leave out, and a required Restart.
 */
using Unity.Mathematics;

namespace UI.InterfacesStorage
{
    public interface IMinimapPool
    {
        public void Init(float2 worldPos, float2 minimapPos, bool useLink = false) { }

        public void Init(float2 worldPos, float2 minimapPos, float2 size, bool useLink = false) { }

        void Restart();
    }
}
