/*
 * Per-mission starting state: the opening stock of each resource and of citizens, then camera
 * pose, zoom, drag and move speeds, an optional unit to focus on load, and movement bounds. Each
 * camera group sits behind a bool named for overriding global settings or enabling the feature.
 */
using Attributes;
using Unity.Mathematics;
using UnityEngine;

namespace ScriptableObjectDefinitions
{
    [CreateAssetMenu(fileName = "playerInitialDataConfigDefinition", menuName = "DNO/Settings/Player Initial Data Config",
        order = 0)]
    public class PlayerInitialDataConfig : ScriptableObject
    {
        public int food;
        public int wood;
        public int stone;
        public int iron;
        public int money;
        public int souls;
        public int bones;
        public int spirit;
        public int initialPeople;
        public int customResource;
        public bool overrideGlobalCameraProperties;
        public float initialRotation;
        public float initialSlope;
        public float2 initialPosition;
        public bool overrideGlobalZoomProperties;
        public float initialZoom;
        public float2 zoomLimit;
        public float minZoomDragMoveMultiplier;
        public float maxZoomDragMoveMultiplier;
        public float2 moveCameraSpeed;
        public bool goToSpecialUnitOnLoad;
        [UniqueIdentifierReference] public int specialUnitIdForCameraFocus;
        public bool overrideCameraMovementBounds;
        [Tooltip("Bounding box size in Unity meters. Camera can move from -Size/2 to Size/2.")]
        public float cameraAllowedMovementAreaSize;
    }
}
