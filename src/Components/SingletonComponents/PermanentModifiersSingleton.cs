/*
 * Builds the permanent modifiers container from the current difficulty's optional config and
 * registers it as a shared container through the loader system's entity manager.
 */
using ScriptableObjectDefinitions;
using Systems;
using Unity.Entities;
using Utility;

namespace Components.SingletonComponents
{
    public class PermanentModifiersSingleton : SharedNativeHandler<PermanentModifiers>
    {
        /// <summary>
        /// difficultyIndex in currentSettings must be valid, since missionDifficultyConfiguration
        /// indexes the difficulties array.
        /// </summary>
        public static void Initialize(GameWorldLoaderSystem system, CurrentSettingsSingleton currentSettings)
        {
            PermanentModifiersSingleton singleton = new PermanentModifiersSingleton()
            {
                Container = PermanentModifiers.Initialize(currentSettings.missionDifficultyConfiguration.optionalPermanentModifiersConfig)
            };
            SharedNativeContainersUtility.CreateSharedContainer<PermanentModifiers, PermanentModifiersSingleton>(system.EntityManager, singleton);
        }
    }
}
