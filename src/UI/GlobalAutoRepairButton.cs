/*
 * Button that toggles global auto-repair and shows the count of things that can be repaired. A
 * click queues an AutoRepair player action instead of switching the state directly. Building
 * updates refresh the hint and counter, global-repair updates toggle the working animation, and
 * localization changes rebuild the hint text.
 */
using Audio;
using Components.Structs;
using Systems;
using Systems.GameStateSystems;
using Systems.InputSystems.PlayerActionGroups;
using UI.HelpersStorage;
using UI.InterfacesStorage;
using UI.New;
using UI.Utility;
using Unity.Collections;
using UnityEngine;

namespace UI
{
    [RequireComponent(typeof(ExtendedButton))]
    public class GlobalAutoRepairButton : HintableElement,IGameStateUpdateConsumer,ILocalizationUpdateHandler
    {
        [SerializeField] private GameObject _autoRepairAnimation;
        [SerializeField] private GameObject _autoRepairCounterWrapper;
        [SerializeField] private TMPro.TMP_Text _autoRepairCounter;
        [SerializeField] private ScriptableObjectDefinitions.Input.PlayerHotkey hotkey;
        public void ToggleAutoRepairState()
        {
            UIInputHandler.PlayerActionContainer.Add(new PlayerActionCallback(PlayerActionType.AutoRepair, -1));
        }

        private void UpdateButtonCounter()
        {
            // counterActive tracks the wrapper's state, so SetActive is called only when the count
            // crosses zero.
            bool counterActive = _autoRepairCounterWrapper.activeSelf;
            if (GameState.CommonState.canBeRepairedGlobalCount <= 0 & counterActive)
            {
                _autoRepairCounterWrapper.SetActive(false);
                counterActive = false;
            }
            else if (GameState.CommonState.canBeRepairedGlobalCount > 0 && counterActive == false)
            {
                _autoRepairCounterWrapper.SetActive(true);
                counterActive = true;
            }

            if (counterActive)
            {
                string counter = GameState.CommonState.canBeRepairedGlobalCount.ToString();
                // The layout is rebuilt only when the displayed number changes.
                if (counter != _autoRepairCounter.text)
                    ContentRebuilder.RebuildContent(_autoRepairCounter.rectTransform);
                _autoRepairCounter.text = counter;
            }
        }

        private void UpdateHint()
        {
            var price = GameState.CommonState.globalRepairPrice;
            // spreaderPrice is set to zero before the price goes into the hint, so that component
            // counts as zero there.
            price.spreaderPrice = 0;
            // The title follows the on/off state. The comment lists the repairable and in-repair
            // counts, with labels in the second UI text colour and numbers in the first.
            data = new HintData()
            {
                Tittle =  GameState.CommonState.globalAutoRepairOn ? LocalizationStrings.GetHintsString("hint_autorepair_on") : LocalizationStrings.GetHintsString("hint_autorepair_off"),
                Comment = $"<font=\"Rubik-Regular\"><color=#{ColorUtility.ToHtmlStringRGB(GameState.Settings.globalSettings.data.uiSettings.textColor2)}>{LocalizationStrings.GetHintsString("hint_functions_repair_counter")}</color>:<b><color=#{ColorUtility.ToHtmlStringRGB(GameState.Settings.globalSettings.data.uiSettings.textColor1)}> {GameState.CommonState.canBeRepairedGlobalCount.ToString()}</color></b>" + 
                          $"\n<color=#{ColorUtility.ToHtmlStringRGB(GameState.Settings.globalSettings.data.uiSettings.textColor2)}>{LocalizationStrings.GetHintsString("hint_repairing_counter")}</color>:<b><color=#{ColorUtility.ToHtmlStringRGB(GameState.Settings.globalSettings.data.uiSettings.textColor1)}> {GameState.CommonState.inRepairGlobalCount.ToString()}</color>",
                price = price,
                type = HintType.MainButtonsFull,
                hotKey = hotkey
            };
            // If the hint is already open, it is redrawn at once with the new data.
            if (IsShowing)
                UIViewManager.ShowHintStatic(data, true);
        }

        public void StartInit()
        { }

        public void GameStateUpdateConsume()
        {
            // Building changes affect both counts, so the hint and counter are refreshed together.
            if (GameState.UpdateFlag.HasFlag(GameStateUpdateFlag.Buildings))
            {
                UpdateHint();
                UpdateButtonCounter();
            }

            if (GameState.UpdateFlag.HasFlag(GameStateUpdateFlag.GlobalRepair))
                _autoRepairAnimation.SetActive(GameState.CommonState.globalAutoRepairOn);
        }

        /// <summary>
        /// Does the same toggle as ToggleAutoRepairState and also plays the click sound.
        /// </summary>
        public void RepairAll()
        { 
            ToggleAutoRepairState();
            AudioManager.PlayUISound(UIAudioEvent.Click);
        }

        public void OnLocalizationUpdate()
        {
            UpdateHint();
        }
    }
}
