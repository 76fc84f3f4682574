/*
 * Forces Unity UI layout to settle at once. RebuildContent walks a RectTransform subtree children
 * first and runs each LayoutGroup's calculate and set passes by hand. It also triggers an
 * immediate rebuild wherever a ContentSizeFitter sits. RedrawGraphics marks every Graphic below a
 * transform dirty.
 */
using UnityEngine;
using UnityEngine.UI;

namespace UI.HelpersStorage
{
    public static class ContentRebuilder
    {
        public static void RebuildContent(this Transform transform)
        {
            // A Transform that is not a RectTransform becomes null here and is then ignored by the
            // guard in the other overload.
            RebuildContent(transform as RectTransform);
        }
        
        public static void RebuildContent(this RectTransform rectTransform)
        {
            // Inactive objects are skipped together with their whole subtree.
            if (rectTransform == null || !rectTransform.gameObject.activeInHierarchy)
            {
                return;
            }
            
            // Children are processed first so nested groups already have their sizes when the
            // parent group lays them out.
            foreach (RectTransform child in rectTransform)
            {
                RebuildContent(child);
            }
            var layoutController = rectTransform.GetComponent<LayoutGroup>();
            if (layoutController != null)
            {
                // ReSharper disable Unity.InefficientPropertyAccess
                layoutController.CalculateLayoutInputHorizontal();
                layoutController.CalculateLayoutInputVertical();
                layoutController.SetLayoutHorizontal();
                layoutController.SetLayoutVertical();
            }
            
            if (rectTransform.GetComponent<ContentSizeFitter>() != null)
            {
                LayoutRebuilder.ForceRebuildLayoutImmediate(rectTransform);
            }
        }

        public static void RedrawGraphics(Transform transform)
        {
            // GetComponentsInChildren with default arguments includes the transform itself but
            // leaves out inactive children.
            var graphics = transform.GetComponentsInChildren<Graphic>();
            foreach (var graphic in graphics)
            {
                graphic.SetAllDirty();
            }
        }
    }
}
