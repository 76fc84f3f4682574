// Stand-in for uGUI's ScrollRect (UnityEngine.UI): holds its scrollbars; no content is moved.
using UnityEngine.EventSystems;

namespace UnityEngine.UI
{
    [RequireComponent(typeof(RectTransform))]
    public class ScrollRect : UIBehaviour
    {
        [SerializeField] private Scrollbar m_HorizontalScrollbar;
        [SerializeField] private Scrollbar m_VerticalScrollbar;

        public Scrollbar horizontalScrollbar
        {
            get => m_HorizontalScrollbar;
            set => m_HorizontalScrollbar = value;
        }

        public Scrollbar verticalScrollbar
        {
            get => m_VerticalScrollbar;
            set => m_VerticalScrollbar = value;
        }

        /// <summary>
        /// This is empty; Unity's ScrollRect moves its content and syncs its scrollbars here each
        /// frame.
        /// </summary>
        protected virtual void LateUpdate()
        {
        }

        public virtual void Rebuild(CanvasUpdate executing)
        {
        }
    }

    public enum CanvasUpdate
    {
        Prelayout = 0,
        Layout = 1,
        PostLayout = 2,
        PreRender = 3,
        LatePreRender = 4
    }
}
