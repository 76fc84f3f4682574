/*
 * Holds what a player hotkey resolves to: modifier delays, a modification type and the callback to
 * run.
 */
using ScriptableObjectDefinitions.Input;
using Systems.InputSystems.PlayerActionGroups;

namespace Systems.InputSystems.Interactions
{
    [System.Serializable]
    public readonly struct InteractionLink
    {
        public readonly float CtrlDelay;

        public readonly float ShiftDelay;
        
        public readonly InteractionModificationType ModificationType;

        public readonly PlayerActionCallback Callback;

        public InteractionLink(PlayerHotkey playerHotkey)
        {
            // Each delay comes from the hotkey only when its override flag is set; otherwise it is
            // zero.
            CtrlDelay = playerHotkey.overrideCtrlDelay ? playerHotkey.ctrlDelay : 0f;
            ShiftDelay = playerHotkey.overrideShiftDelay ? playerHotkey.shiftDelay : 0f;
            ModificationType = playerHotkey.modificationType;
            Callback = playerHotkey.GetCallback();
        }
    }
}
