/*
 * Serializable state of one UI indicator: its UIIndicatorType, whether a right click may close it,
 * and an int counter.
 */
using System;
using UnityEngine;

namespace UI.HelpersStorage
{
    [Serializable]
    public struct IndicatorObjectData
    {
        public UIIndicatorType indicatorType;
        public bool allowCloseOnRightClick;
        public int counter;
    }
}
