/*
 * Bit flags naming parameter kinds for a command. Non is 0 and eight bits combine; for example
 * GroundPosition | UpdateView = 2 | 128 = 130.
 */
using System;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;

namespace Systems.GameStateSystems.InputHandle
{
    [Flags]
    public enum CommandParameterType
    {
        Non = 0,
        ActionParameter = 1 << 0,
        GroundPosition = 1 << 1,
        BoundGroundPosition = 1 << 2,
        BoundGroundDirection = 1 << 3,
        RayEntityParameter = 1 << 4,
        CameraParameters = 1 << 5,
        ScreenRect = 1 << 6,
        UpdateView = 1 << 7,
    }
}
