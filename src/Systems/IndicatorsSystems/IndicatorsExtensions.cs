using Unity.Entities;
using Unity.Mathematics;
using UI.HelpersStorage;
using Utility.EntityCommands;
using Utility.EnumsStorage;

namespace Systems.IndicatorsSystems
{
    /// <summary>
    /// The IndicatorsUtility requests in extension form (commands.AddIndicator(...)). They stay
    /// apart from IndicatorsUtility because files that import it with using static call its
    /// methods as plain names, which extension methods cannot be.
    /// </summary>
    public static class IndicatorsExtensions
    {
        public static void AddIndicator<T>(this T commands, IndicatorType type, Entity target) where T : IEntityCommands =>
            IndicatorsUtility.AddIndicator(commands, type, target);

        public static void RemoveIndicator<T>(this T commands, IndicatorType type, Entity target) where T : IEntityCommands =>
            IndicatorsUtility.RemoveIndicator(commands, type, target);

        public static void AddUiIndicator<T>(this T commands, UIIndicatorType uiIndicatorType, Entity target,
            int additionalData = 0) where T : IEntityCommands =>
            IndicatorsUtility.AddUiIndicator(commands, uiIndicatorType, target, additionalData);

        public static void RemoveUiIndicator<T>(this T commands, UIIndicatorType uiIndicatorType, Entity target,
            int additionalData = 0) where T : IEntityCommands =>
            IndicatorsUtility.RemoveUiIndicator(commands, uiIndicatorType, target, additionalData);

        public static void AddUiIndicator<T>(this T commands, UIIndicatorType uiIndicatorType, float2 worldPosition,
            float cooldown) where T : IEntityCommands =>
            IndicatorsUtility.AddUiIndicator(commands, uiIndicatorType, worldPosition, cooldown);
    }
}
