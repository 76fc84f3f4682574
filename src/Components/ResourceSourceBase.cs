/*
 * Pairs an immutable source data blob with a mutable maximum amount. IncreaseMax scales the
 * maximum and truncates the result to an int. DecreaseMax divides and floors it, clamps it at
 * zero, and clears the increased flag; for example, 10 divided by 3 gives 3.
 */
using System;
using Components.Structs;
using Unity.Entities;
using Unity.Mathematics;

namespace Components
{
    [Serializable]
    public struct ResourceSourceBase : IComponentData
    {
        public BlobAssetReference<ResourceSourceBaseData> value;
        public int maxTotalAmount;
        public bool increased;

        public void IncreaseMax(float multiplier)
        {
            maxTotalAmount = (int) (maxTotalAmount * multiplier);
            increased = true;
        }

        public void DecreaseMax(float divider)
        {
            maxTotalAmount = (int) math.clamp(math.floor(maxTotalAmount / divider), 0f, int.MaxValue);
            increased = false;
        }
    }
}
