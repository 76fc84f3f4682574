/*
 * TextBubbleTailsType lists the tail layouts a cutscene text bubble can use, with Custom at 0.
 * TweenTransformData stores an anchored position, rotation and size delta to tween toward.
 */
using System;
using UnityEngine;

namespace UI.Cutscenes.TextBubbleTimeline
{
    public enum TextBubbleTailsType
    {
        Custom = 0,
        BottomLeftTail = 1,
        BottomRightTail = 2,
        TopLeftTail = 3,
        TopRightTail = 4,
        BottomBothTail = 5,
        TopBothTail = 6,
        AllTails = 7
    }

    [Serializable]
    public struct TweenTransformData
    {
        public Vector2 AnchoredPosition;
        public Vector3 Rotation;
        public Vector2 SizeDelta;
    }
}
