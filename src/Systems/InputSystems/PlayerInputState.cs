/*
 * PlayerInputState gathers one input snapshot in a single serializable struct. It holds cursor
 * positions on screen and ground, the entity under the ray, wheel and mouse deltas, the Ctrl,
 * Shift and middle-button states, GUI, minimap, fog and playable-world flags, a float4 screen
 * rectangle and the map-cell flags under the cursor.
 */
using System;
using Utility.EnumsStorage;
using Unity.Entities;
using Unity.Mathematics;

namespace Systems.InputSystems
{
    #region Data

    [Serializable]
    public struct PlayerInputState
    {
        #region Properties

        public float2 mousePosition;
        public float2 groundPosition;
        public Entity rayObject;

        //Modification bound value in to world bounds
        public float2 boundGroundPosition;
        public float2 boundGroundDirection;
        public float wheelDelta;
        public float2 mouseDelta;
        public bool isOverGui;
        public bool isOverMinimap;
        public bool isInsidePlayableWorld;
        public bool notInFog;
        public bool isCtrlPress;
        public bool isShiftPress;
        public bool hasGroundChange;
        public bool hasOverGuiClick;
        public bool isMiddleMousePress;
        public float4 screenRect;

        public GlobalMapCellFlags cursorCellFlags;

        #endregion
    }

    #endregion
}
