/*
 * Contract for a resource the user holds: read the current amount, raise or lower it, and query or
 * clear daily changes.
 */
namespace Utility.InterfacesStorage
{
    public interface IUserUIResource
    {
        /// <summary>
        /// 用户目前拥有的数量
        /// </summary>
        public int CurrentAmount();

        public void IncreaseAmount(int value);
        public void DecreaseAmount(int value);
        public bool HasDailyChanges();
        public void ClearDailyChanges();
    }
}
