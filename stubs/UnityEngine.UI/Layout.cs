// Stand-in for uGUI's auto-layout (UnityEngine.UI): layout groups, fitters and elements hold their settings; a forced rebuild calls each controller in the subtree, but no sizes are measured.
using System.Collections.Generic;
using UnityEngine.EventSystems;

namespace UnityEngine.UI
{
    public interface ILayoutElement
    {
        void CalculateLayoutInputHorizontal();

        void CalculateLayoutInputVertical();

        float preferredWidth { get; }

        float preferredHeight { get; }
    }

    public interface ILayoutController
    {
        void SetLayoutHorizontal();

        void SetLayoutVertical();
    }

    public interface ILayoutIgnorer
    {
        bool ignoreLayout { get; }
    }

    [RequireComponent(typeof(RectTransform))]
    public abstract class LayoutGroup : UIBehaviour, ILayoutElement, ILayoutController
    {
        [SerializeField] protected RectOffset m_Padding = new RectOffset();

        protected DrivenRectTransformTracker m_Tracker;

        public RectOffset padding
        {
            get => m_Padding;
            set => m_Padding = value;
        }

        protected RectTransform rectTransform => transform as RectTransform;

        /// <summary>No text or sprite is measured in the stand-in, so a group prefers zero size.</summary>
        public virtual float preferredWidth => 0f;

        public virtual float preferredHeight => 0f;

        public virtual void CalculateLayoutInputHorizontal()
        {
        }

        public abstract void CalculateLayoutInputVertical();

        public abstract void SetLayoutHorizontal();

        public abstract void SetLayoutVertical();

        protected override void OnDisable()
        {
            m_Tracker.Clear();
            base.OnDisable();
        }
    }

    public class GridLayoutGroup : LayoutGroup
    {
        [SerializeField] private Vector2 m_CellSize = new Vector2(100, 100);
        [SerializeField] private Vector2 m_Spacing = Vector2.zero;

        public Vector2 cellSize
        {
            get => m_CellSize;
            set => m_CellSize = value;
        }

        public Vector2 spacing
        {
            get => m_Spacing;
            set => m_Spacing = value;
        }

        /// <summary>
        /// This and the two setters below are empty; Unity's GridLayoutGroup sizes the children to
        /// cellSize and places them with spacing.
        /// </summary>
        public override void CalculateLayoutInputVertical()
        {
        }

        public override void SetLayoutHorizontal()
        {
        }

        public override void SetLayoutVertical()
        {
        }
    }

    [RequireComponent(typeof(RectTransform))]
    public class ContentSizeFitter : UIBehaviour, ILayoutController
    {
        /// <summary>
        /// This and SetLayoutVertical are empty; Unity's ContentSizeFitter resizes its own rect
        /// according to its fit settings.
        /// </summary>
        public virtual void SetLayoutHorizontal()
        {
        }

        public virtual void SetLayoutVertical()
        {
        }
    }

    [RequireComponent(typeof(RectTransform))]
    public class LayoutElement : UIBehaviour, ILayoutElement, ILayoutIgnorer
    {
        [SerializeField] private bool m_IgnoreLayout;
        [SerializeField] private float m_PreferredWidth = -1;
        [SerializeField] private float m_PreferredHeight = -1;

        public virtual bool ignoreLayout
        {
            get => m_IgnoreLayout;
            set => m_IgnoreLayout = value;
        }

        public virtual float preferredWidth
        {
            get => m_PreferredWidth;
            set => m_PreferredWidth = value;
        }

        public virtual float preferredHeight
        {
            get => m_PreferredHeight;
            set => m_PreferredHeight = value;
        }

        public virtual void CalculateLayoutInputHorizontal()
        {
        }

        public virtual void CalculateLayoutInputVertical()
        {
        }
    }

    public static class LayoutRebuilder
    {
        /// <summary>
        /// Asks every layout element under the rect for its sizes (children first), then lets every layout
        /// controller lay out (parents first), horizontally before vertically.
        /// </summary>
        public static void ForceRebuildLayoutImmediate(RectTransform layoutRoot)
        {
            if (layoutRoot == null)
            {
                return;
            }

            // Both input passes run before both layout passes. Unity's rebuilder interleaves them
            // (horizontal inputs, horizontal layout, vertical inputs, vertical layout), so
            // vertical inputs here never see widths set in the horizontal pass.
            CalculateInputs(layoutRoot, true);
            CalculateInputs(layoutRoot, false);
            SetLayouts(layoutRoot, true);
            SetLayouts(layoutRoot, false);
        }

        private static void CalculateInputs(Transform rect, bool horizontal)
        {
            if (!rect.gameObject.activeInHierarchy)
            {
                return;
            }

            for (var i = 0; i < rect.childCount; i++)
            {
                CalculateInputs(rect.GetChild(i), horizontal);
            }

            foreach (var element in EnabledComponents<ILayoutElement>(rect))
            {
                if (horizontal)
                {
                    element.CalculateLayoutInputHorizontal();
                }
                else
                {
                    element.CalculateLayoutInputVertical();
                }
            }
        }

        private static void SetLayouts(Transform rect, bool horizontal)
        {
            if (!rect.gameObject.activeInHierarchy)
            {
                return;
            }

            foreach (var controller in EnabledComponents<ILayoutController>(rect))
            {
                if (horizontal)
                {
                    controller.SetLayoutHorizontal();
                }
                else
                {
                    controller.SetLayoutVertical();
                }
            }

            for (var i = 0; i < rect.childCount; i++)
            {
                SetLayouts(rect.GetChild(i), horizontal);
            }
        }

        private static IEnumerable<T> EnabledComponents<T>(Transform rect)
        {
            foreach (var component in rect.GetComponents<T>())
            {
                if (component is Behaviour behaviour && !behaviour.isActiveAndEnabled)
                {
                    continue;
                }

                yield return component;
            }
        }
    }

    public static class LayoutUtility
    {
        /// <summary>The largest preferred height among the enabled layout elements on the rect.</summary>
        public static float GetPreferredHeight(RectTransform rect)
        {
            var result = 0f;
            if (rect == null)
            {
                return result;
            }

            foreach (var element in rect.GetComponents<ILayoutElement>())
            {
                if (element is Behaviour behaviour && !behaviour.isActiveAndEnabled)
                {
                    continue;
                }

                // The maximum starts at 0, so a LayoutElement's unset -1 never wins. Unlike Unity,
                // min height and layout priority are not weighed.
                result = Mathf.Max(result, element.preferredHeight);
            }

            return result;
        }
    }
}
