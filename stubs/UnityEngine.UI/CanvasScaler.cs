// Stand-in for uGUI's CanvasScaler and GraphicRaycaster (UnityEngine.UI): settings held; no screen hit testing.
using System.Collections.Generic;
using UnityEngine.EventSystems;

namespace UnityEngine.UI
{
    public class CanvasScaler : UIBehaviour
    {
        public float matchWidthOrHeight { get; set; }
    }

    public class GraphicRaycaster : UIBehaviour
    {
        /// <summary>
        /// Nothing is drawn on screen in the stand-in, so a pointer hits no graphic and no result is added.
        /// </summary>
        public virtual void Raycast(PointerEventData eventData, List<RaycastResult> resultAppendList)
        {
        }
    }
}
