/*
 * Runs the main-menu special missions screen: a column of mission-block buttons, the missions of
 * the chosen block, and the details of the chosen mission at one difficulty. Show rebuilds the
 * block buttons from the current profile's completion data and opens a block. ShowBlockInfo
 * rebuilds that block's mission buttons and opens one mission, and ShowMissionInfo labels the
 * difficulty buttons and calls SetDifficulty to fill in enemies, win targets, wave count and map
 * size. SetDifficulty writes the chosen mission and difficulty into the profile, and StartMission
 * starts the game from those stored values.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using System.Linq;
using Audio;
using Components.SingletonComponents;
using Options;
using TMPro;
using UI.HelpersStorage;
using UI.InterfacesStorage;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;
using Utility;

namespace UI.MainMenuScripts
{
    public class SpecialMissionsPanel : MonoBehaviour, ICancelHandler, ISubmitHandler, ILocalizationUpdateHandler
    {
        [SerializeField] private TMP_Text _passedBlocksCount;
        [SerializeField] private Transform _blockButonsContainer;

        [SerializeField] private TMP_Text _missionBlockTittle;
        [SerializeField] private TMP_Text _missionBlockDescription;
        [SerializeField] private Image _missionBlockIcon;

        [SerializeField] private List<MainMenuButton> _difficultyButtons;

        [SerializeField] private TMP_Text _passedMissionCount;
        [SerializeField] private TMP_Text _chosenMissionTittle;
        [SerializeField] private TMP_Text _chosenMissionDescription;
        [SerializeField] private TMP_Text[] _chosenMissionTargets;
        [SerializeField] private Transform _missionButonsContainer;

        [SerializeField] private TMP_Text _wavesCount;
        [SerializeField] private TMP_Text _mapSize;
        [SerializeField] private Image[] _enemyIcons;

        [SerializeField] private Canvas _canvas;

        [SerializeField] private MainMenu _menu;
        [SerializeField] private SpecialMissionButton _blockButtonPrefab;
        [SerializeField] private SpecialMissionButton _missionButtonPrefab;

        [SerializeField] private Sprite _defaultIcon;

        /// <summary>
        /// Filled by Show and ShowBlockInfo; each list is destroyed and cleared before the next
        /// rebuild.
        /// </summary>
        private List<SpecialMissionButton> _blockButtons = new List<SpecialMissionButton>();
        private List<SpecialMissionButton> _missionButtons = new List<SpecialMissionButton>();

        /// <summary>
        /// Set by ShowMissionInfo and read by SetDifficulty and StartMission.
        /// </summary>
        private ScriptableObjectDefinitions.MissionConfiguration _chosenMissionConfiguration;

        public void Show()
        {
            // Old block buttons are destroyed so opening the panel again does not stack
            // duplicates.
            foreach (var button in _blockButtons)
            {
                Destroy(button.gameObject);
            }

            _blockButtons.Clear();

            UnityEngine.EventSystems.EventSystem.current.SetSelectedGameObject(gameObject);

            int passedBlocksCount = 0;

            for (int i = 0; i < _menu.defaultSettings.сommonConfiguration.specialMissionBlocks.Length; i++)
            {
                var block = _menu.defaultSettings.сommonConfiguration.specialMissionBlocks[i];
                List<SpecialMissionButton.DoneState> doneStates = new List<SpecialMissionButton.DoneState>();
                
                foreach (var mission in block.missions)
                {
                    // The highest completed difficulty wins: a mission done on indexes 0 and 2
                    // gets Hard.
                    SpecialMissionButton.DoneState state = SpecialMissionButton.DoneState.Undone;
                    
                    if (Profiles.CurrentProfileData.completedMissionsData.Any(d => d.id == mission.missionId && d.difficultyIndexes.Contains(2)))
                    {
                        state = SpecialMissionButton.DoneState.Hard;
                    }
                    else if (Profiles.CurrentProfileData.completedMissionsData.Any(d => d.id == mission.missionId && d.difficultyIndexes.Contains(1)))
                    {
                        state = SpecialMissionButton.DoneState.Middle;
                    }
                    else if (Profiles.CurrentProfileData.completedMissionsData.Any(d => d.id == mission.missionId && d.difficultyIndexes.Contains(0)))
                    {
                        state = SpecialMissionButton.DoneState.Easy;
                    }
                        
                    doneStates.Add(state);
                }

                // A block counts as passed when every mission has some completed difficulty; a
                // block with no missions also passes, because All is true on an empty list.
                if (doneStates.All(s => s != SpecialMissionButton.DoneState.Undone))
                {
                    passedBlocksCount++;
                }

                var blockComponent =  Instantiate(_blockButtonPrefab, _blockButonsContainer);
                // The loop variable is copied so each click callback opens its own block rather
                // than sharing the final value of i.
                int index = i;
                blockComponent.Init(LocalizationStrings.GetMissionsString(block.blockTitle), () => ShowBlockInfo(index), doneStates.ToArray());
                
                _blockButtons.Add(blockComponent);
            }

            _passedBlocksCount.text = string.Format("{0}/{1}", passedBlocksCount, _menu.defaultSettings.сommonConfiguration.specialMissionBlocks.Length);

            // The last block is reopened only when a last chosen mission is stored and that
            // mission is of Block type; otherwise block 0 opens.
            bool hasReturnedToLastMissionBlock = Profiles.CurrentProfileData.lastChosenMissionId != null && (_menu.defaultSettings.сommonConfiguration.GetMissionById(Profiles.CurrentProfileData.lastChosenMissionId.Value).type == ScriptableObjectDefinitions.MissionConfiguration.MissionType.Block);
            // The index comes from the first block whose missions contain the last chosen id.
            // Passing false lets ShowBlockInfo reopen that mission instead of the first one.
            ShowBlockInfo(hasReturnedToLastMissionBlock ? _menu.defaultSettings.сommonConfiguration.specialMissionBlocks.ToList().IndexOf(_menu.defaultSettings.сommonConfiguration.specialMissionBlocks.First(b => b.missions.Any(m => m.missionId == Profiles.CurrentProfileData.lastChosenMissionId))) : 0, false);

            _canvas.enabled = true;
        }

        public void Hide()
        {
            // Only the canvas is disabled; the buttons stay until the next Show rebuilds them.
            _canvas.enabled = false;
            
            _menu.ShowAsInitialState(false);
            _menu.DeselectAllButtons();
        }

        /// <summary>
        /// With asButton true, as for a block button click, the block's first mission opens; Show
        /// passes false to restore the last chosen mission.
        /// </summary>
        public void ShowBlockInfo(int index, bool asButton = true)
        {
            foreach (var button in _missionButtons)
            {
                Destroy(button.gameObject);
            }

            foreach (var button in _blockButtons)
            {
                button.SetUnpressed();
            }
            // All block buttons are unpressed first so only the chosen one looks pressed.
            _blockButtons[index].SetPressed();

            _missionButtons.Clear();

            ScriptableObjectDefinitions.SpecialMissionBlockConfiguration config = _menu.defaultSettings.сommonConfiguration.specialMissionBlocks[index];

            _missionBlockTittle.text = LocalizationStrings.GetMissionsString(config.blockTitle);
            _missionBlockDescription.text = LocalizationStrings.GetMissionsString(config.blockDescription);
            // The default icon is used when the block has no sprite.
            _missionBlockIcon.sprite = config.sprite ? config.sprite : _defaultIcon;

            int passedMissionsCount = 0;

            // Stays -1 unless the last chosen mission is in this block; then it holds that
            // mission's button index.
            int wantedButtonState = -1;

            for (int i = 0; i < config.missions.Length; i++)
            {
                var mission = config.missions[i];
                var missionButton = Instantiate(_missionButtonPrefab, _missionButonsContainer);

                // A mission counts as passed when its completion entry lists at least one
                // difficulty.
                bool isMissionPassed = Profiles.CurrentProfileData.completedMissionsData.Any(p => p.id == mission.missionId && p.difficultyIndexes.Count > 0);

                // Copied for the closure for the same reason as in Show.
                int selectedIndex = i;

                // The highest completed difficulty index plus one gives the done state, clamped at
                // Hard. For example, indexes {0, 1} give 2, which is Middle.
                SpecialMissionButton.DoneState doneState = isMissionPassed ? (SpecialMissionButton.DoneState)Mathf.Clamp(Profiles.CurrentProfileData.completedMissionsData.First(p => p.id == mission.missionId && p.difficultyIndexes.Count > 0).difficultyIndexes.Max() + 1, 0, 3) : SpecialMissionButton.DoneState.Undone;
                
                missionButton.Init(LocalizationStrings.GetMissionsString(mission.missionTitle), () => ShowMissionInfo(mission, selectedIndex), new []{doneState});
                _missionButtons.Add(missionButton);
                
               // Each mission button gets the menu colour set for its highlighted, default and
               // non-interactable looks.
               missionButton.GetComponent<MainMenuButton>().Init(_menu.defaultSettings.сommonConfiguration.globalSettings.data.uiSettings.menuColorSet.highlightedColor2, _menu.defaultSettings.сommonConfiguration.globalSettings.data.uiSettings.menuColorSet.defaultColor2, _menu.defaultSettings.сommonConfiguration.globalSettings.data.uiSettings.menuColorSet.notInteractableColor);
               
                if (isMissionPassed)
                {
                    passedMissionsCount++;
                }

                if (mission.missionId == Profiles.CurrentProfileData.lastChosenMissionId)
                {
                    wantedButtonState = i;
                }
            }

            // Shows passed over total, such as 2/5.
            _passedMissionCount.text = string.Format("{0}/{1}", passedMissionsCount, config.missions.Length);


            // With asButton false, the last chosen mission is shown only if it is in this
            // block; otherwise the first mission is shown and button 0 is highlighted.
            ShowMissionInfo(asButton || Profiles.CurrentProfileData.lastChosenMissionId == null || wantedButtonState < 0 ? config.missions[0] : _menu.defaultSettings.сommonConfiguration.GetMissionById(Profiles.CurrentProfileData.lastChosenMissionId.Value), asButton || wantedButtonState < 0 ? 0 : wantedButtonState);
        }

        /// <summary>
        /// index is the position of this mission's button in _missionButtons and must be in range.
        /// </summary>
        private void ShowMissionInfo(ScriptableObjectDefinitions.MissionConfiguration missionConfig, int index)
        {
            _chosenMissionConfiguration = missionConfig;

            _chosenMissionTittle.text = LocalizationStrings.GetMissionsString(missionConfig.missionTitle);
            _chosenMissionDescription.text = LocalizationStrings.GetMissionsString(missionConfig.missionDescription);

            // Every mission button is deselected before the one at index is selected.
            foreach (var missionButton in _missionButtons)
            {
                missionButton.GetComponent<MainMenuButton>().Deselect();
            }

            // Button i takes the name of difficulty i, so the mission needs at least as many
            // difficulties as there are buttons.
            for (int i = 0; i < _difficultyButtons.Count; i++)
            {
                _difficultyButtons[i].GetComponentInChildren<TMP_Text>().text = LocalizationStrings.GetMissionsString(_chosenMissionConfiguration.difficulties[i].difficultyName);
            }

            _missionButtons[index].GetComponent<MainMenuButton>().Select();

            // The last chosen difficulty carries over to this mission; when none is stored, index
            // 1 is used.
            SetDifficulty(Profiles.CurrentProfileData.lastChosenMissionDifficulty ?? 1);
        }

        /// <summary>
        /// difficultyIndex picks both the difficulty config and the one difficulty button to
        /// select.
        /// </summary>
        public void SetDifficulty(int difficultyIndex)
        {
            var set = _chosenMissionConfiguration.difficulties[difficultyIndex];
            var infoForPlayerDefinition = set.infoForPlayerConfig;

            for (int i = 0; i < _difficultyButtons.Count; i++)
            {
                if (i != difficultyIndex)
                {
                    _difficultyButtons[i].Deselect();
                    continue;
                }

                _difficultyButtons[i].Select();
            }

            for (int i = 0; i < _enemyIcons.Length; i++)
            {
                // An icon slot is shown only while the definition has an icon for it; extra slots
                // are hidden.
                bool iconActive = infoForPlayerDefinition != null && i < infoForPlayerDefinition.enemyIcons.Length;
                // Hint text is set only when both names and descriptions reach this slot;
                // otherwise the slot keeps whatever hint it had before.
                bool namesActive = infoForPlayerDefinition != null && infoForPlayerDefinition.enemyNames != null && infoForPlayerDefinition.enemyDescriptions != null && i < infoForPlayerDefinition.enemyNames.Length && i < infoForPlayerDefinition.enemyDescriptions.Length;

                _enemyIcons[i].gameObject.SetActive(iconActive);
                if (iconActive)
                {
                    _enemyIcons[i].sprite = infoForPlayerDefinition.enemyIcons[i];
                }

                if (namesActive)
                {
                    _enemyIcons[i].gameObject.GetComponent<HintableElement>().data = new HintData()
                    {
                        Tittle = LocalizationStrings.GetUnitsString(infoForPlayerDefinition.enemyNames[i]),
                        Description = LocalizationStrings.GetUnitsString(infoForPlayerDefinition.enemyDescriptions[i])
                    };
                }
            }

            // Only win targets are listed. With two win targets and four text slots, the parent
            // objects of slots 2 and 3 are hidden.
            var missionEvents = set.missionEvents.targets.Where(t => t.type == ScriptableObjectDefinitions.MissionTargetEventType.Win).ToArray();
            for (int i = 0; i < _chosenMissionTargets.Length; i++)
            {
                if (i < missionEvents.Length)
                {
                    _chosenMissionTargets[i].transform.parent.gameObject.SetActive(true);
                    _chosenMissionTargets[i].text = LocalizationStrings.GetMissionsString(missionEvents[i].localeString);
                }
                else
                {
                    _chosenMissionTargets[i].transform.parent.gameObject.SetActive(false);
                }
            }

            // Only Major waves are counted.
            _wavesCount.text = set.wavesSettings.waves.Count(a => a.waveType == ScriptableObjectDefinitions.WaveType.Major).ToString();
            // The same size is used on both axes, so a playable size of 64 reads 64x64.
            _mapSize.text = set.mapGenerator.data.common.playableMapSize + "x" + set.mapGenerator.data.common.playableMapSize;

            // The layout is rebuilt after the text changes so element sizes fit the new content.
            ContentRebuilder.RebuildContent(GetComponent<RectTransform>());

            // The choice is kept in the in-memory profile; Show uses it to reopen the same block
            // and mission, and StartMission reads it.
            Profiles.CurrentProfileData.lastChosenMissionId = _chosenMissionConfiguration.missionId;
            Profiles.CurrentProfileData.lastChosenMissionDifficulty = difficultyIndex;
        }

        public void StartMission()
        {
            // The profile is saved before the check, so the last choice is written even when the
            // start is abandoned.
            Profiles.SaveProfileToJson(true);
            if (Profiles.CurrentProfileData.lastChosenMissionDifficulty == null || Profiles.CurrentProfileData.lastChosenMissionId == null)
            {
                DNOLogger.Log("Has no value of mission id in special mission panel");
                return;
            }
            AudioManager.PlayUISound(UIAudioEvent.Click);
            // The game starts as a new game with the chosen mission and the stored difficulty.
            CurrentSettingsSingleton settings = new CurrentSettingsSingleton()
            {
                globalSettings = _menu.defaultSettings.сommonConfiguration.globalSettings,
                missionConfiguration = _chosenMissionConfiguration,
                difficultyIndex = Profiles.CurrentProfileData.lastChosenMissionDifficulty.Value,
                isNewGame = true
            };

            _menu.StartNewGame(settings);
            Options.Options.Instance.currentMissionOpenState = MissionOpenState.Menu;
        }

        public void OnCancel(BaseEventData eventData)
        {
            Hide();
        }

        public void OnSubmit(BaseEventData eventData)
        {
            
        }

        public void OnLocalizationUpdate()
        {
            ContentRebuilder.RebuildContent(GetComponent<RectTransform>());
            // Toggling the active state makes the components on this object and its children run
            // OnDisable and OnEnable again after the language change.
            gameObject.SetActive(false);
            gameObject.SetActive(true);
        }
    }
}
