/*
 * One status entry for an object's info UI: icon, hint, an alert-flashing flag and an Action
 * stored for clicks.
 */
using System;
using UnityEngine;

namespace UI.HelpersStorage
{
    [Serializable]
    public struct ObjectInfoUIStatusData
    {
        public Sprite icon;
        public HintData hint;
        public bool doAlertFlashing;
        public Action clickAction;
    }
}
