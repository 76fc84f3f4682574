// Stands in for Unity Gaming Services Core and Analytics: initialisation ends at once and analytics events go nowhere.
using System.Collections.Generic;
using System.Threading.Tasks;

namespace Unity.Services.Core
{
    public static class UnityServices
    {
        public static Task InitializeAsync() => Task.CompletedTask;
    }
}

namespace Unity.Services.Analytics
{
    public interface IAnalyticsService
    {
        void StartDataCollection();

        void CustomData(string eventName, IDictionary<string, object> eventParams);
    }

    public static class AnalyticsService
    {
        private sealed class NoAnalytics : IAnalyticsService
        {
            public void StartDataCollection()
            {
            }

            public void CustomData(string eventName, IDictionary<string, object> eventParams)
            {
            }
        }

        public static IAnalyticsService Instance { get; } = new NoAnalytics();
    }
}
