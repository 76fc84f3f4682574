/*
 * Editor asset holding the shared world generation inputs: post-processing profile, water
 * material, map and cell dimensions, noise parameters, grass settings, free ranges and sound
 * settings. Its only logic is OnValidate, which Unity runs in the editor when the asset changes.
 * That method checks the size fields in a fixed order and logs the first rule that fails, without
 * changing any value.
 */
using System.Runtime.CompilerServices;
using Unity.Mathematics;
using UnityEngine;
using UnityEngine.Rendering;
using Utility;
using EnumsStorage = Utility.EnumsStorage;

namespace ScriptableObjectDefinitions
{
    [CreateAssetMenu(fileName = "worldGenerationPreset", menuName = "DNO/Generation/World Generation Common Data", order = 1)]
    public class MapGeneratorCommon : ScriptableObject
    {
        public VolumeProfile postProcessing;
        public Material waterMaterial;
        
        /// <summary>
        /// Delayed applies an inspector edit only when Enter is pressed or focus leaves the field,
        /// so OnValidate sees the finished number and not each keystroke.
        /// </summary>
        [Delayed] public int mapWidth;
        [Delayed] public int mapHeight;
        [Delayed] public int playableMapSize;
        public int cellSize; 
        public int nonBuildBufferCellsSize;
        
        public float noiseScale;

        public int octaves;
        [Range(0, 1)]
        public float persistence;
        public float lacunarity;
        public float2 offset;

        [Range(1, 10)] 
        public int connectionsRadius;

        public GrassSettings grassSettings;

        public Structs.GenerationFreeRanges[] freeRanges;

        public EnumsStorage.SoundBiome soundTemplate;
        public bool customMusicTriggers;

        /// <summary>
        /// Checks run in order, and each failure logs one error and stops, so a later rule is
        /// checked only after every earlier one passes. With mapWidth = mapHeight = 512 and
        /// playableMapSize = 256, every check passes and the buffer works out to 256 - 128 = 128.
        /// </summary>
        private void OnValidate()
        {
            if (mapWidth != mapHeight)
            {
                Debug.LogError("Map Generator Error: Map size should be squared (`mapWidth` should be equal to `mapHeight`)!");
                return;
            }
            
            // The checks test divisibility, not powers of two: 100 passes this check even though
            // it is not a power of 2.
            if (mapWidth % 2 != 0)
            {
                Debug.LogError("Map Generator Error: `mapWith` should be power of 2!");
                return;
            }
            
            if (playableMapSize % 2 != 0)
            {
                Debug.LogError("Map Generator Error: `playableMapSize` should be power of 2!");
                return;
            }
            
            // Requires mapWidth to be a multiple of 4. For example, 102 is even, but its half, 51,
            // is odd, so it fails here.
            if ((mapWidth / 2) % 2 != 0)
            {
                Debug.LogError("Map Generator Error: Half `mapWith` should be power of 2!");
                return;
            }
            
            if ((playableMapSize / 2) % 2 != 0)
            {
                Debug.LogError("Map Generator Error: Half `playableMapSize` should be power of 2!");
                return;
            }
            
            // A multiple of 8 also meets the two earlier checks on playableMapSize, but those run
            // first and give their own messages.
            if (playableMapSize % 8 != 0)
            {
                Debug.LogError("Map Generator Error: `playableMapSize` should be power of 8!");
                return;
            }
            
            // Equal sizes would leave a buffer of zero, so this case is rejected before the buffer
            // is computed.
            if (mapWidth == playableMapSize)
            {
                Debug.LogError("Map Generator Error: There is no buffer zone between `mapWidth` and `playableMapSize`");
                return;
            }

            // Half the full width minus half the playable width is the margin on one side. For
            // example, with 512 and 256 the margin is 256 - 128 = 128; with 520 and 256 it is 260
            // - 128 = 132, which passes because it is even.
            var bufferZoneSize = (mapWidth / 2) - (playableMapSize / 2);

            if (bufferZoneSize % 2 != 0)
            {
                Debug.LogError("Map Generator Error: Size of edge between `playableMapSize` and `mapWidth` should be power of 2!");
            }
        }
    }
}
