/*
 * Snaps a dragged UI panel's corners to nearby panels and tracks membership in a shared snap root;
 * ClampPosition takes GetSnappedRect's result, which also updates the root, and clamps it onto the
 * screen.
 */
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using UnityEngine.Serialization;

namespace DefaultNamespace
{
   public class SnapablePanel : DragablePanel
   {

      [SerializeField]
      protected List<RectTransform> _panelsToSnap;

      [SerializeField]
      protected DragableSnapRoot _snapRoot;

      [SerializeField]
      protected bool _findAllInSameParent = true;


      protected const float _snapOffset = 30f;


      protected override void Awake()
      {
         base.Awake();
         if (_findAllInSameParent)
         {
            // Searches the parent's whole subtree, nested panels included, and appends to any
            // entries set in the Inspector; the panel needs a parent.
            _panelsToSnap.AddRange(transform.parent.GetComponentsInChildren<SnapablePanel>().Where(sp => sp != this).Select(sp => sp.GetComponent<RectTransform>()));
         }
      }

     
      protected override void ClampPosition(Vector3 position)
      {
         Vector2 clampedCenter = GetSnappedRect(position).GetCenterClampedToScreen(_rectTransform.pivot, _canvas.scaleFactor);

         transform.position = clampedCenter;
      }

      protected virtual Rect GetSnappedRect(Vector3 position)
      {
         
         Vector3[] corners = new Vector3[4];
         _rectTransform.GetWorldCorners(corners);

         // Shifting the current corners by the move delta gives the corners the panel would have
         // at the requested position.
         Vector3 direction = position - transform.position;

         for (int i = 0; i < 4; i++)
         {
            corners[i] += direction;
         }

         Rect snappedRect = _rectTransform.WorldRect();
         snappedRect.center = position;


         foreach (var panel in _panelsToSnap)
         {
            Vector3[] panelCorners = new Vector3[4];
            panel.GetWorldCorners(panelCorners);
            for (int i = 0; i < 4; i++)
            {
               Vector3 tempCorner = panelCorners[i];
               for (int j = 0; j < 4; j++)
               {
                  Vector3 prevCorner = corners[j];
                  direction = tempCorner - prevCorner;
                  // An index difference of 2 means diagonally opposite corners in GetWorldCorners
                  // order, and those never snap; a pair 20 units apart snaps, 35 does not. The
                  // first match in list and corner order wins.
                  if (Mathf.Abs(i - j) != 2 && direction.magnitude < _snapOffset)
                  {
                     Vector2 size = _rectTransform.rect.size* _canvas.scaleFactor;
                     snappedRect = j.GetRectByCornerAndSize(tempCorner, size);
                     snappedRect.center += new Vector2((_rectTransform.pivot.x-1) * size.x * 0.5f,_rectTransform.pivot.y * size.y * 0.5f);
                     
                     // The panel joins the root only through the root itself or an already snapped
                     // panel; snapping to any other panel moves this one but leaves its root state
                     // unchanged.
                     if (panel.gameObject == _snapRoot.gameObject || _snapRoot.IsSnapped(panel.gameObject))
                     {
                        _snapRoot.Snap(gameObject);
                     }

                     return snappedRect;
                  }
               }
            }
         }
         
         // No match: leave the root group and keep the rect centred on the requested position.
         _snapRoot.UnSnap(gameObject);
         return snappedRect;
      }
   }
}
