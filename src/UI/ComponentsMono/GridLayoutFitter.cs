/*
 * Sets the cell size of a GridLayoutGroup so that rowCount rows and colCount columns fit inside
 * the RectTransform, with the width-to-height ratio of each cell kept at
 * elementHorToVerAspectRatio. Init caches both components and fits the grid; Start calls it, and
 * ExecuteInEditMode makes this run in the editor as well.
 */
using System;
using UnityEngine;
using UnityEngine.UI;

namespace UI.ComponentsMono
{
    [ExecuteInEditMode]
    [RequireComponent(typeof(RectTransform), typeof(GridLayoutGroup))]
    public class GridLayoutFitter : MonoBehaviour
    {
        private GridLayoutGroup _gridLayout;
        private RectTransform   _rectTransform;
        
        public int   rowCount;
        public int   colCount;
        public float elementHorToVerAspectRatio;

        
        public void Init()
        {
            _gridLayout = GetComponent<GridLayoutGroup>();
            _rectTransform = GetComponent<RectTransform>();
            Fit();
        }

        private void Start()
        {
            Init();
        }

        private void Fit()
        {
            Vector2     size    = _rectTransform.rect.size;
            RectOffset  padding = _gridLayout.padding;
            // Width left for each column after the left and right padding and the colCount - 1
            // gaps are removed; the next line does the same for the rows.
            float       horSize = (size.x - padding.left - padding.right - (_gridLayout.spacing.x * (colCount - 1))) / colCount;
            float       vertSize = (size.y - padding.bottom - padding.top - (_gridLayout.spacing.y * (rowCount - 1))) / rowCount;


            float newHorSize = horSize / elementHorToVerAspectRatio;
            // Takes whichever cell height fits both ways. Example: a 400x300 rect with no padding
            // or spacing, 4 columns, 3 rows and ratio 2 gives horSize 100, vertSize 100 and
            // newHorSize 50, so cells become 100x50 and the width is the limit.
            float resultVertSize = Math.Min(vertSize, newHorSize);
            
            float resultHorSize = resultVertSize * elementHorToVerAspectRatio;
            _gridLayout.cellSize = new Vector2(resultHorSize, resultVertSize);
        }
    }
}
