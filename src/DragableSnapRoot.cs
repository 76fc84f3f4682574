/*
 * Acts as a root that gathers other snappable panels into one group that is dragged and clamped
 * together. Start and Snap reparent panels under it and track them in _snappedPanels. While that
 * set is empty, ClampPosition uses GetSnappedRect to pull the root against a nearby panel corner,
 * and on drop OnEndDrag sets _inSelfSnap so a matched panel is also adopted into the group. Once
 * the group is non-empty, clamping keeps the whole bounding box on screen.
 */
using System.Collections.Generic;
using System.Linq;
using DefaultNamespace;
using Unity.Mathematics;
using UnityEngine;
using UnityEngine.EventSystems;

public class DragableSnapRoot : SnapablePanel, IEndDragHandler
{
    private Vector3 _centerDelta;
    private HashSet<GameObject> _snappedPanels;
    /// <summary>
    /// True only inside OnEndDrag, so panels join the group on drop and never mid-drag.
    /// </summary>
    private bool _inSelfSnap;

    private void Start()
    {
        // Passing true includes inactive children; the root finds itself too, hence the check
        // below.
        var panelsToSnap = GetComponentsInChildren<SnapablePanel>(true);
        foreach (var panel in panelsToSnap)
        {
            if (panel != this)
            {
                Snap(panel.gameObject);
            }
        }
    }

    public bool IsSnapped(GameObject panel)
    {
        return _snappedPanels != null && _snappedPanels.Contains(panel);
    }
    
    public void Snap(GameObject panel)
    {
        if (_snappedPanels == null)
        {
            _snappedPanels = new HashSet<GameObject>();
        }

        _snappedPanels.Add(panel);
        panel.transform.SetParent(transform);
    }
    
    public void UnSnap(GameObject panel)
    {
        if (!IsSnapped(panel))
        {
            return;
        }

        _snappedPanels?.Remove(panel);
        // Passing true for worldPositionStays keeps the world position when reparenting, so the
        // panel stays in place on screen.
        panel.transform.SetParent(transform.parent, true);
    }

    private Rect GetAllChildrenBoundedRect()
    {
        Rect rect = _rectTransform.WorldRect();
        rect.size *= _canvas.scaleFactor;
        var children = GetComponentsInChildren<DragablePanel>();
        foreach (var child in children)
        {
            Rect childRect = child.GetComponent<RectTransform>().WorldRect();
            childRect.size *= _canvas.scaleFactor;
            for (int i = 0; i < 4; i++)
            {
                rect.xMin = Mathf.Min(childRect.xMin, rect.xMin);
                rect.yMin = Mathf.Min(childRect.yMin, rect.yMin);
                rect.xMax = Mathf.Max(childRect.xMax, rect.xMax);
                rect.yMax = Mathf.Max(childRect.yMax, rect.yMax);
            }
        }

        // Kept for ClampPosition, which moves the box and then converts back to the root's own
        // position.
        _centerDelta = rect.center - (Vector2)transform.position;

        return rect;
    }

    protected override void ClampPosition(Vector3 position)
    {
        // With any snapped panel, GetSnappedRect is no longer reached; the already scaled box is
        // clamped with a centred pivot and default scale.
        if (_snappedPanels?.Count > 0)
        {
            Rect rect = GetAllChildrenBoundedRect();
            rect.center = _targetPosition + _centerDelta;
            rect.center = rect.GetCenterClampedToScreen(new float2(0.5f, 0.5f));
            transform.position = rect.center - (Vector2)_centerDelta;
            return;
        }
        
        Vector3 finalPosition = GetSnappedRect(position).GetCenterClampedToScreen(_rectTransform.pivot, _canvas.scaleFactor);
        transform.position = finalPosition;
    }

    protected override Rect GetSnappedRect(Vector3 position)
    {
        Vector3[] corners = new Vector3[4];
        _rectTransform.GetWorldCorners(corners);
        // Shifts the root's current corners to where they would be at the proposed position.
        Vector3 delta = position - transform.position;
        for (int i = 0; i < 4; i++)
        {
            corners[i] += delta;
        }

        Rect rect = _rectTransform.WorldRect();
        rect.center = position;
        foreach (var panel in _panelsToSnap)
        {
            Vector3[] panelCorners = new Vector3[4];
            panel.GetWorldCorners(panelCorners);
            for (int i = 0; i < 4; i++)
            {
                Vector3 panelCorner = panelCorners[i];
                for (int j = 0; j < 4; j++)
                {
                    Vector3 rectCorner = corners[j];
                    Vector3 distance = panelCorner - rectCorner;
                    // Skips diagonally opposite corners (0 and 2, 1 and 3); the first pair closer
                    // than 30 world units wins.
                    if (Mathf.Abs(i - j) != 2 && distance.magnitude < 30f)
                    {
                        Vector2 size = _rectTransform.rect.size * _canvas.scaleFactor;
                        // Places the root so its corner j sits on the panel's corner i.
                        rect = RectExtensions.GetRectByCornerAndSize(j, panelCorner, size);
                        // With pivot (0.5, 0.5) and size 200×100 this shift is (−50, 25).
                        var pivotDelta = new Vector2((_rectTransform.pivot.x - 1) * size.x * 0.5f, _rectTransform.pivot.y * size.y * 0.5f);
                        rect.center += pivotDelta;
                        if (!IsSnapped(panel.gameObject))
                        {
                            if (_inSelfSnap)
                            {
                                _inSelfSnap = false;
                                Snap(panel.gameObject);
                            }
                        }
                        return rect;
                    }
                }
            }
        }

        return rect;
    }

    public override void OnEndDrag(PointerEventData eventData)
    {
        base.OnEndDrag(eventData);
        _inSelfSnap = true;
        // Clamps from where the root now sits rather than from a stale drag target.
        _targetPosition = transform.position;
        ClampPosition(transform.position);
        _inSelfSnap = false;
    }
}
