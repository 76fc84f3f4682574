/*
 * Runs the main HUD buttons. Each public click handler plays a click sound and queues a
 * PlayerActionCallback into UIInputHandler.PlayerActionContainer instead of changing game state
 * itself. StartInit must run first: it writes soul prices into the spell hints and applies the
 * mission's UISpecialsConfig to the gate toggles, the research button and
 * _spellButtonsDeactivated. After that, GameStateUpdateConsume reads GameState.UpdateFlag and
 * redraws only the groups whose flags are set: spell buttons and hints, time-speed highlighting,
 * the research button and panel frames, and gate cooldowns. A localization change rebuilds the
 * spell hint texts through the same UpdateSpellButtons path.
 */
using Audio;
using Components.Structs;
using ScriptableObjectDefinitions;
using Systems.GameStateSystems;
using Systems.InputSystems.PlayerActionGroups;
using UI.InterfacesStorage;
using UnityEngine;
using UnityEngine.UI;
using Utility.EnumsStorage;
using Object = UnityEngine.Object;

namespace UI
{
    /// <summary>
    /// Receives game state updates and localization changes through its two interfaces. Button
    /// OnClick events call its public methods, and they only queue actions for other systems to
    /// handle.
    /// </summary>
    public class MainButtonsManager : MonoBehaviour, IGameStateUpdateConsumer, ILocalizationUpdateHandler
    {
        [SerializeField]
        private Image _pause;
        [SerializeField]
        private Image _firstSpeed;
        [SerializeField]
        private Image _secondSpeed;
        [SerializeField]
        private Image _thirdSpeed;

        [SerializeField]
        private Color _timeButtonsDarkColor;
        [SerializeField]
        private Button _meteoriteSpellButton;
        [SerializeField]
        private Button _healSpellButton;
        [SerializeField]
        private Button _undeadResurrectionButton;
        [SerializeField]
        private Button _summonSpellButton;
        [SerializeField]
        private Button _deathRaySpellButton;

        [SerializeField]
        private HintableElement _meteoriteSpellHintable;
        [SerializeField]
        private HintableElement _healSpellHintable;
        [SerializeField]
        private HintableElement _summonSpellHintable;
        [SerializeField]
        private HintableElement _deathRaySpellHintable;
        [SerializeField]
        private HintableElement _undeadSpellHintable;
        
        [SerializeField]
        private CooldownProcessor _openAllGatesCooldown;
        [SerializeField]
        private CooldownProcessor _closeAllGatesCooldown;

        [SerializeField]
        private Button _researchButton;
        [SerializeField]
        private Image _workerPanelButtonFrame;
        [SerializeField]
        private Image formationPanelButtonFrame;

        [SerializeField]
        private Toggle _openGatesToggle;
        [SerializeField]
        private Toggle _closeGatesToggle;

        /// <summary>
        /// Set only in StartInit and left false when the mission has no UISpecialsConfig.
        /// UpdateSpellButtons ANDs its negation into every spell button, so a true value keeps them
        /// disabled however available the spells are.
        /// </summary>
        private bool _spellButtonsDeactivated;

        public void StartInit()
        {
            // Spells are free only in Sandbox missions with the freeSpells cheat on. Because of
            // the null-conditional compared with true, a null sandboxOverride counts as not free
            // and does not throw. When spells are free, every price below becomes 0 souls.
            bool freeSpells = GameState.Settings.missionConfiguration.type == MissionConfiguration.MissionType.Sandbox && GameState.Settings.sandboxOverride?.cheats.freeSpells == true;
            _meteoriteSpellHintable.data.price = new PriceBaseData
            {
                soulsPrice = freeSpells ? 0 : GameState.Settings.globalSettings.data.meteoriteSpellData.meteoriteCost
            };
            _healSpellHintable.data.price = new PriceBaseData
            {
                soulsPrice = freeSpells ? 0 : GameState.Settings.globalSettings.data.healSpellData.healCost
            };
            // For a non-undead player, the undead hint's price is never written and keeps its
            // serialized value.
            if (GameState.IsUndead)
            {
                _undeadSpellHintable.data.price = new PriceBaseData
                {
                    soulsPrice = freeSpells ? 0 : GameState.Settings.globalSettings.data.undeadResurrectionSpellData.cost
                };
            }
            // Unlike the other spells, the summon cost comes from GameState.CurrentSummonSpellData
            // and not from global settings.
            _summonSpellHintable.data.price = new PriceBaseData
            {
                soulsPrice = freeSpells ? 0 : GameState.CurrentSummonSpellData.summonCost
            };
            _deathRaySpellHintable.data.price = new PriceBaseData
            {
                soulsPrice = freeSpells ? 0 : GameState.Settings.globalSettings.data.deathRaySpellData.deathRayCost
            };
            // With no UISpecialsConfig, the toggles and research button keep their scene settings.
            if (GameState.Settings.missionDifficultyConfiguration.UISpecialsConfig != null)
            {
                if (GameState.Settings.missionDifficultyConfiguration.UISpecialsConfig.DeactivateGatesButtons)
                {
                    // Nothing in this class sets the toggles back to interactable, so they stay
                    // disabled for the mission.
                    _openGatesToggle.interactable = _closeGatesToggle.interactable = false;
                }

                if (GameState.Settings.missionDifficultyConfiguration.UISpecialsConfig.DeactivateResearchButton)
                {
                    // UpdateResearchButton checks the same flag again, so later UI updates cannot
                    // re-enable the button.
                    _researchButton.interactable = false;
                }

                _spellButtonsDeactivated = GameState.Settings.missionDifficultyConfiguration.UISpecialsConfig.DeactivateSpellButtons;
            }
        }
        public void GameStateUpdateConsume()
        {
            // Any one of the four flags is enough to rebuild all spell buttons and hints. The
            // checks below are independent, so one call can run several of these updates.
            if (GameStateUpdateTasksUtility.HasAnyFlags(GameState.UpdateFlag,
                    GameStateUpdateFlag.Resources | GameStateUpdateFlag.Spells | GameStateUpdateFlag.Researches | GameStateUpdateFlag.ObeliskLevel))
            {
                UpdateSpellButtons();
            }
            
            if (GameState.UpdateFlag.HasFlag(GameStateUpdateFlag.TimeScale))
            {
                UpdateTimeButtons();
            }

            if (GameState.UpdateFlag.HasFlag(GameStateUpdateFlag.UI))
            {
                UpdateResearchButton();
                // The frames show whether the statistic panel and the formation order panel are
                // open. They follow UIState only when the UI flag is set.
                _workerPanelButtonFrame.enabled = GameState.UIState.statisticPanelOpened;
                formationPanelButtonFrame.enabled = GameState.UIState.formationOrderPanelOpened;
            }

            if (GameState.UpdateFlag.HasFlag(GameStateUpdateFlag.Buildings))
            {
                UpdateOpenCloseGateToggles();
            }
        }
        
        public void ShowBuildingsShop()
        {
            // Here and in the panel toggles, the action argument is -1. Only the gate, time and
            // spell actions pass other values.
            UIInputHandler.PlayerActionContainer.Add(new PlayerActionCallback(PlayerActionType.OpenBuildingShop, -1));
            AudioManager.PlayUISound(UIAudioEvent.Click);
        }

        public void CopyBuildingsForConstruction()
        {
            var state = GameState.SelectionCommonState;
            // Returns without queuing or playing a sound unless MultipleSame or SingleSelection
            // holds, no enemies are selected and at least one building is selected. For example,
            // one building plus one enemy selected does nothing.
            if (!(state.MultipleSame || state.SingleSelection) ||
                GameState.SelectionCommonState.enemiesSelectedCount > 0 ||
                GameState.SelectionCommonState.buildingsSelectedCount <= 0) return;

            UIInputHandler.PlayerActionContainer.Add(new PlayerActionCallback(PlayerActionType.CopyBuildingForConstruction, -1));
            AudioManager.PlayUISound(UIAudioEvent.Click);
        }

        public void ToggleResearch()
        {
            AudioManager.PlayUISound(UIAudioEvent.Click);
            UIInputHandler.PlayerActionContainer.Add(new PlayerActionCallback(PlayerActionType.ResearchPanel,-1));
        }

        public void ToggleWorkPriorityPanel()
        {
            AudioManager.PlayUISound(UIAudioEvent.Click);
            UIInputHandler.PlayerActionContainer.Add(new PlayerActionCallback(PlayerActionType.StatisticPanel,-1));
        }

        public void ToggleMenu()
        {
            AudioManager.PlayUISound(UIAudioEvent.Click);
            UIInputHandler.PlayerActionContainer.Add(new PlayerActionCallback(PlayerActionType.MainMenu,-1));
        }

        public void ToggleMissionDetails()
        {
            AudioManager.PlayUISound(UIAudioEvent.Click);
            UIInputHandler.PlayerActionContainer.Add(new PlayerActionCallback(PlayerActionType.MissionPanel,-1));
        }

        public void DestroyTool()
        {
            AudioManager.PlayUISound(UIAudioEvent.Click);
            UIInputHandler.PlayerActionContainer.Add(new PlayerActionCallback(PlayerActionType.DestroyTool,-1));
        }

        public void CloseAllGates()
        {
            AudioManager.PlayUISound(UIAudioEvent.Click);
            // Close and open both use AllGateOpenClose and differ only in the argument: 1 here and
            // 0 in OpenAllGates.
            UIInputHandler.PlayerActionContainer.Add(new PlayerActionCallback(PlayerActionType.AllGateOpenClose,1));
        }

        public void OpenAllGates()
        {
            AudioManager.PlayUISound(UIAudioEvent.Click);
            UIInputHandler.PlayerActionContainer.Add(new PlayerActionCallback(PlayerActionType.AllGateOpenClose,0));
        }

        public void Pause()
        {
            // Pause sends 8 and the three speeds send 3, 4 and 5. UpdateTimeButtons highlights the
            // result from CommonState.timeSpeed, not from these arguments.
            UIInputHandler.PlayerActionContainer.Add(new PlayerActionCallback(PlayerActionType.GameTimeControl,8));
            AudioManager.PlayUISound(UIAudioEvent.Click);
        }

        public void FirstSpeed()
        {
            UIInputHandler.PlayerActionContainer.Add(new PlayerActionCallback(PlayerActionType.GameTimeControl,3));
            AudioManager.PlayUISound(UIAudioEvent.Click);
        }

        public void SecondSpeed()
        {
            UIInputHandler.PlayerActionContainer.Add(new PlayerActionCallback(PlayerActionType.GameTimeControl,4));
            AudioManager.PlayUISound(UIAudioEvent.Click);
        }

        public void ThirdSpeed()
        {
            UIInputHandler.PlayerActionContainer.Add(new PlayerActionCallback(PlayerActionType.GameTimeControl,5));
            AudioManager.PlayUISound(UIAudioEvent.Click);
        }

        public void CastMeteorite()
        {
            // The spell-type arguments are meteorite 1, heal 2, summon 3, death ray 6 and undead
            // resurrection 7. UpdateSpellButtons checks IsAvailable with the same pairs, so
            // changing one means changing the other.
            UIInputHandler.PlayerActionContainer.Add(new PlayerActionCallback(PlayerActionType.ChangeSpellType, 1));
            AudioManager.PlayUISound(UIAudioEvent.Click);
        }
        
        public void CastDeathRay()
        {
            UIInputHandler.PlayerActionContainer.Add(new PlayerActionCallback(PlayerActionType.ChangeSpellType, 6));
            AudioManager.PlayUISound(UIAudioEvent.Click);
        }

        public void CastMeteoriteRain()
        {
            AudioManager.PlayUISound(UIAudioEvent.Click);
        }

        public void CastHeal()
        {
            UIInputHandler.PlayerActionContainer.Add(new PlayerActionCallback(PlayerActionType.ChangeSpellType, 2));
            AudioManager.PlayUISound(UIAudioEvent.Click);
        }

        public void CastUndeadResurrection()
        {
            UIInputHandler.PlayerActionContainer.Add(new PlayerActionCallback(PlayerActionType.ChangeSpellType, 7));
            AudioManager.PlayUISound(UIAudioEvent.Click);
        }

        public void CastSummon()
        {
            UIInputHandler.PlayerActionContainer.Add(new PlayerActionCallback(PlayerActionType.ChangeSpellType, 3));
            AudioManager.PlayUISound(UIAudioEvent.Click);
        }

        /// <summary>
        /// Only the button that matches the current TimeSpeed is white and the rest take
        /// _timeButtonsDarkColor. If timeSpeed matches none of the four, all four are dark.
        /// </summary>
        private void UpdateTimeButtons()
        {
            _pause.color = GameState.CommonState.timeSpeed == TimeSpeed.Pause ? Color.white : _timeButtonsDarkColor;
            _firstSpeed.color = GameState.CommonState.timeSpeed == TimeSpeed.FirstSpeed ? Color.white : _timeButtonsDarkColor;
            _secondSpeed.color = GameState.CommonState.timeSpeed == TimeSpeed.SecondSpeed ? Color.white : _timeButtonsDarkColor;
            _thirdSpeed.color = GameState.CommonState.timeSpeed == TimeSpeed.ThirdSpeed ? Color.white : _timeButtonsDarkColor;
        }
        
        private void UpdateResearchButton()
        {
            // Example: the research window is closed and the config is null, so the button is
            // interactable. Opening the window disables it until a later UI update sees it closed.
            _researchButton.interactable = !GameState.UIState.researchWindowOpened && (GameState.Settings.missionDifficultyConfiguration.UISpecialsConfig == null || 
                                                                                       !GameState.Settings.missionDifficultyConfiguration.UISpecialsConfig.DeactivateResearchButton);
        }

        private void UpdateSpellButtons()
        {
            // Each button needs the action to be available and spell buttons not to be
            // deactivated.
            _meteoriteSpellButton.interactable = GameState.PlayerActionState.IsAvailable(PlayerActionType.ChangeSpellType, 1) && !_spellButtonsDeactivated;
            _healSpellButton.interactable = GameState.PlayerActionState.IsAvailable(PlayerActionType.ChangeSpellType, 2) && !_spellButtonsDeactivated;
            _summonSpellButton.interactable = GameState.PlayerActionState.IsAvailable(PlayerActionType.ChangeSpellType, 3) && !_spellButtonsDeactivated;
            _deathRaySpellButton.interactable = GameState.PlayerActionState.IsAvailable(PlayerActionType.ChangeSpellType, 6) && !_spellButtonsDeactivated;
            _healSpellHintable._constValue = false;

            // The undead button and hint are touched only for undead players. Otherwise they keep
            // whatever state the scene gave them.
            if (GameState.IsUndead)
            {
                _undeadResurrectionButton.interactable =
                    GameState.PlayerActionState.IsAvailable(PlayerActionType.ChangeSpellType, 7) && !_spellButtonsDeactivated;
                _undeadSpellHintable._constValue = false;
                _undeadSpellHintable.data.Tittle = LocalizationStrings.GetHintsString("hint_undead_resurrection");
            }

            _summonSpellHintable._constValue = false;
            _healSpellHintable.data.Tittle = LocalizationStrings.GetHintsString("hint_heal");
            _summonSpellHintable.data.Tittle = LocalizationStrings.GetHintsString(GameState.IsUndead ? "hint_undead_summon" : "hint_summon");
            // Computed the same way as in StartInit, so the restriction lines vanish exactly when
            // the prices are 0.
            bool freeSpells = GameState.Settings.missionConfiguration.type == MissionConfiguration.MissionType.Sandbox && GameState.Settings.sandboxOverride?.cheats.freeSpells == true;
            // Restriction text is a sprite tag, then the localized restriction_build string, then
            // the required obelisk's localized name in textColor1. sprite=1 is used while the
            // current obelisk level is below the requirement and sprite=0 otherwise. Example:
            // required 2 and current 1 give "<sprite=1> …restriction_build…
            // <color=#RRGGBB>…obelisk_2_name…</color>". When the requirement is 0, meteorite and
            // death ray leave Restrictions unchanged, while heal, undead and summon set it to an
            // empty string.
            if (GameState.Settings.globalSettings.data.meteoriteSpellData.meteoriteObeliskLevel > 0)
            {
                _meteoriteSpellHintable.data.Restrictions = freeSpells ? "" :
                    (GameState.CommonState.obeliskLevel < GameState.Settings.globalSettings.data.meteoriteSpellData.meteoriteObeliskLevel ? "<sprite=1>" : "<sprite=0>") +
                    " " + LocalizationStrings.GetUIString("restriction_build") + " <color=#" +
                    ColorUtility.ToHtmlStringRGB(GameState.Settings.globalSettings.data.uiSettings.textColor1) + ">" +
                    LocalizationStrings.GetObjectString($"obelisk_{GameState.Settings.globalSettings.data.meteoriteSpellData.meteoriteObeliskLevel}_name") +
                    "</color>";
            }

            _healSpellHintable.data.Restrictions = GameState.Settings.globalSettings.data.healSpellData.healObeliskLevel > 0
                ? (freeSpells ? "" :
                    (GameState.CommonState.obeliskLevel < GameState.Settings.globalSettings.data.healSpellData.healObeliskLevel ? "<sprite=1>" : "<sprite=0>") +
                    " " + LocalizationStrings.GetUIString("restriction_build") + " <color=#" +
                    ColorUtility.ToHtmlStringRGB(GameState.Settings.globalSettings.data.uiSettings.textColor1) + ">" +
                    LocalizationStrings.GetObjectString($"obelisk_{GameState.Settings.globalSettings.data.healSpellData.healObeliskLevel}_name") +
                    "</color>")
                : "";
            // The heal amount and regeneration time from SpellsSettingSingleton fill the
            // placeholders of the heal description string.
            _healSpellHintable.data.Description = LocalizationStrings.GetHintsString("hint_heal_description",
                GameState.SpellsSettingSingleton.healValue, GameState.SpellsSettingSingleton.regenerationTime);
            if (GameState.IsUndead)
            {
                // The nested ternary reads as level > 0 ? (freeSpells ? "" : built text) : "". The
                // concatenation belongs to the inner false branch.
                _undeadSpellHintable.data.Restrictions =
                    GameState.Settings.globalSettings.data.undeadResurrectionSpellData.obeliskLevel > 0
                        ? freeSpells ? "" :
                        (GameState.CommonState.obeliskLevel < GameState.Settings.globalSettings.data.undeadResurrectionSpellData.obeliskLevel
                            ? "<sprite=1>"
                            : "<sprite=0>") + " " + LocalizationStrings.GetUIString("restriction_build") + " <color=#" +
                        ColorUtility.ToHtmlStringRGB(GameState.Settings.globalSettings.data.uiSettings.textColor1) + ">" +
                        LocalizationStrings.GetObjectString(
                            $"obelisk_{GameState.Settings.globalSettings.data.undeadResurrectionSpellData.obeliskLevel}_name") +
                        "</color>"
                        : "";
                _undeadSpellHintable.data.Description =
                    LocalizationStrings.GetHintsString("hint_undead_resurrection");
            }

            if (GameState.Settings.globalSettings.data.deathRaySpellData.deathRayObeliskLevel > 0)
            {
                _deathRaySpellHintable.data.Restrictions = freeSpells ? "" :
                    (GameState.CommonState.obeliskLevel < GameState.Settings.globalSettings.data.deathRaySpellData.deathRayObeliskLevel ? "<sprite=1>" : "<sprite=0>") +
                    " " + LocalizationStrings.GetUIString("restriction_build") + " <color=#" +
                    ColorUtility.ToHtmlStringRGB(GameState.Settings.globalSettings.data.uiSettings.textColor1) + ">" +
                    LocalizationStrings.GetObjectString($"obelisk_{GameState.Settings.globalSettings.data.deathRaySpellData.deathRayObeliskLevel}_name") +
                    "</color>";
            }
            
            _summonSpellHintable.data.Restrictions = GameState.CurrentSummonSpellData.summonObeliskLevel > 0
                ? freeSpells ? "" :
                (GameState.CommonState.obeliskLevel < GameState.CurrentSummonSpellData.summonObeliskLevel ? "<sprite=1>" : "<sprite=0>") +
                " " + LocalizationStrings.GetUIString("restriction_build") + " <color=#" +
                ColorUtility.ToHtmlStringRGB(GameState.Settings.globalSettings.data.uiSettings.textColor1) + ">" +
                LocalizationStrings.GetObjectString($"obelisk_{GameState.CurrentSummonSpellData.summonObeliskLevel}_name") + "</color>"
                : "";
            // The summon count fills the description, and the key changes with the undead flag,
            // like the title key above.
            _summonSpellHintable.data.Description =
                LocalizationStrings.GetHintsString(GameState.IsUndead ? "hint_undead_summon_description" : "hint_summon_description",
                    GameState.SpellsSettingSingleton.summonCount);

            // Refresh is called only after every data field is written, so each refreshed hint
            // shows the whole new set of values.
            _healSpellHintable.Refresh();
            _summonSpellHintable.Refresh();
            _deathRaySpellHintable.Refresh();
            _meteoriteSpellHintable.Refresh();
        }

        private void UpdateOpenCloseGateToggles()
        {
            // Both gate cooldown displays are fed again from CommonState on every Buildings
            // update, using the x and y components of each cooldown vector.
            _openAllGatesCooldown.SetCooldown(GameState.CommonState.openGateCooldown.x, GameState.CommonState.openGateCooldown.y, false);
            _closeAllGatesCooldown.SetCooldown(GameState.CommonState.closeGateCooldown.x, GameState.CommonState.closeGateCooldown.y, false);
        }

        /// <summary>
        /// All hint titles, restrictions and descriptions come from localized strings in
        /// UpdateSpellButtons, so a language switch only needs to run it again. The prices set in
        /// StartInit do not depend on language.
        /// </summary>
        public void OnLocalizationUpdate() =>
            UpdateSpellButtons();
    }
}
