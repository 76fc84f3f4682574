/*
 * Three formation distances; the radius grows linearly with density from the view radius, and Max
 * combines two sets field by field.
 */
using System;
using System.Runtime.CompilerServices;
using Unity.Mathematics;

namespace Utility
{
    [Serializable]
    public struct FormationRadiusData
    {
        public readonly float formationOffset;
        public readonly float formationViewRadius;
        public readonly float formationViewBorder;
        
        public FormationRadiusData(float formationOffset, float formationViewRadius, float formationViewBorder)
        {
            this.formationOffset = formationOffset;
            this.formationViewRadius = formationViewRadius;
            this.formationViewBorder = formationViewBorder;
        }

        /// <summary>
        /// Twice the density-scaled radius, e.g. 10 for a radius of 5.
        /// </summary>
        public float GetDiameter(float density)
        {
            return 2 * GetRadius(density);
        }

        /// <summary>
        /// offset * density + viewRadius, e.g. offset 0.5, density 4, view radius 3 give 5.
        /// formationViewBorder takes no part.
        /// </summary>
        public float GetRadius(float density)
        {
            return math.mad(formationOffset, density, formationViewRadius);
        }

        /// <summary>
        /// Each field is maxed separately, so the result can mix fields from both inputs.
        /// </summary>
        public static FormationRadiusData Max(FormationRadiusData a, FormationRadiusData b)
        {
            float offset = math.max(a.formationOffset, b.formationOffset);
            float radius = math.max(a.formationViewRadius, b.formationViewRadius);
            float border = math.max(a.formationViewBorder, b.formationViewBorder);

            return new FormationRadiusData(offset, radius, border);
        }
    }
}
