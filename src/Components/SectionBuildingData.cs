/*
 * Maps each section shape to one object id. GetObjectId returns the id for the L, T or X shape and
 * falls back to skinI for any other shape. Has reports whether an id matches any of the four ids.
 */
using System;
using Utility;
using EnumsStorage = Utility.EnumsStorage;

namespace Components
{
    [Serializable]
    public struct SectionBuildingData
    {
        public int skinI;
        public int skinL;
        public int skinT;
        public int skinX;

        public int GetObjectId(EnumsStorage.SectionShapeType shapeType)
        {
            switch (shapeType)
            {
                case EnumsStorage.SectionShapeType.SectionL:
                    return skinL;
                case EnumsStorage.SectionShapeType.SectionT:
                    return skinT;
                case EnumsStorage.SectionShapeType.SectionX:
                    return skinX;
                default:
                    return skinI;
            }
        }

        public bool Has(int objectId)
        {
            // Matches if any slot holds the id, so an id reused across shapes still returns true.
            return objectId == skinI || objectId == skinL || objectId == skinT || objectId == skinX;
        }
    }
}
