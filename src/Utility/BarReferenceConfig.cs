/*
 * Serializable set of a GameObject reference with width, height and scale values.
 */
using System;
using UnityEngine;
using UnityEngine.UI;

namespace Utility
{
    [Serializable]
    public class BarReferenceConfig
    {
        public GameObject reference;
        public float width;
        public float height;
        public float scale;
    }
}
