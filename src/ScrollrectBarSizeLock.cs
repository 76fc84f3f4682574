/*
 * A ScrollRect that keeps its scrollbar handles at the size they had on Awake, undoing the resize
 * the base class applies from the content and viewport sizes.
 */
using UnityEngine.EventSystems;
using UnityEngine.UI;

public class ScrollrectBarSizeLock : ScrollRect
{
    float _verticalScrollbarSize = 0;
    float _horizontalScrollbarSize = 0;

    protected override void Awake()
    {
        base.Awake();

        if (horizontalScrollbar)
        {
            // A scrollbar assigned after Awake keeps the stored 0 and is forced to that size.
            _horizontalScrollbarSize = horizontalScrollbar.size;
        }

        if (verticalScrollbar)
        {
            _verticalScrollbarSize = verticalScrollbar.size;
        }
    }

    protected override void LateUpdate()
    {
        base.LateUpdate();

        if (horizontalScrollbar)
        {
            horizontalScrollbar.size = _horizontalScrollbarSize;
        }

        if (verticalScrollbar)
        {
            verticalScrollbar.size = _verticalScrollbarSize;
        }
    }

    public override void Rebuild(CanvasUpdate executing)
    {
        // Reapplied after layout rebuilds as well as in LateUpdate, so the base resize never
        // shows.
        base.Rebuild(executing);

        if (horizontalScrollbar)
        {
            horizontalScrollbar.size = _horizontalScrollbarSize;
        }

        if (verticalScrollbar)
        {
            verticalScrollbar.size = _verticalScrollbarSize;
        }
    }
}
