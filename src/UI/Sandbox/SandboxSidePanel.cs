/*
 * A sandbox side panel with three tabs, info, units and resources, driven by UI toggles so that at
 * most one tab is open at a time. On Start it reads the sandbox override cheats to decide whether
 * to build the resource buttons and which active-cheat labels to show. Resource and population
 * buttons create ECS entities carrying command components. The panel only creates these entities
 * and does not apply the effect itself. It also registers for game-state updates and refreshes its
 * enemy counters only while the info tab is open.
 */
using Audio;
using Components.RawComponents;
using ScriptableObjectDefinitions.ConfigOverrides;
using Systems.GameStateSystems;
using TMPro;
using UI.HelpersStorage;
using Unity.Entities;
using UnityEngine;
using Utility.EnumsStorage;


namespace UI.Sandbox
{
    public class SandboxSidePanel : MonoBehaviour, IGameStateUpdateConsumer
    {
        [SerializeField, Header("Common")]
        public GameObject _resourcesButton;

        [SerializeField]
        public Canvas _infoPanel;

        [SerializeField]
        public Canvas _resourcesPanel;

        [SerializeField, Header("Info")]
        private TMP_Text _unitsCountText;

        [SerializeField]
        private TMP_Text _specialUnitsCountText;

        [SerializeField]
        private TMP_Text _killedEnemyCountText;

        [SerializeField]
        private GameObject _cheatsInfo;

        [SerializeField]
        private GameObject _fogText;

        [SerializeField]
        private GameObject _instantBuildText;

        [SerializeField]
        private GameObject _instantHiringText;

        [SerializeField]
        private GameObject _freeBuildText;

        [SerializeField]
        private GameObject _prerequisitesText;

        [SerializeField]
        private GameObject _freeSpellsText;

        [SerializeField]
        private GameObject _resourcesText;

        [SerializeField]
        private GameObject _famineText;

        [SerializeField]
        private GameObject _diseaseText;

        [SerializeField]
        private GameObject _researches1Text;

        [SerializeField]
        private GameObject _researches2Text;

        [SerializeField]
        private GameObject _researches3Text;

        [SerializeField, Header("Units")]
        private SandboxSideUnitsPanel _unitsPanel;

        [SerializeField, Header("Resources")]
        private SandboxResourceButton _resourceButtonPrefab;

        [SerializeField]
        private Transform _foodButtons;

        [SerializeField]
        private Transform _woodButtons;

        [SerializeField]
        private Transform _stoneButtons;

        [SerializeField]
        private Transform _ironButtons;

        [SerializeField]
        private Transform _moneyButtons;

        [SerializeField]
        private Transform _soulsButtons;

        /// <summary>
        /// Set in Start. AddResource and MaxPopulation depend on it, so no button click may reach
        /// them before Start has run.
        /// </summary>
        private EntityManager _entityManager;
        /// <summary>
        /// Read from the default settings on every access, not cached.
        /// </summary>
        private SandboxGlobalConfig globalSandboxConfig => GameState.DefaultSettings.сommonConfiguration.globalSandboxConfig;

        private void Start()
        {
            _entityManager = World.DefaultGameObjectInjectionWorld.EntityManager;

            // A missing sandbox override counts as false, so the tab button is hidden and no
            // resource buttons are built.
            bool isActive = GameState.Settings.sandboxOverride?.cheats.addResourcesPanel ?? false;
            _resourcesButton.SetActive(isActive);

            if (isActive)
            {
                // Each pass adds one button per resource type, so every row gets four buttons in
                // rate-array order. Each rate array needs at least four entries or the indexing
                // throws.
                for (int i = 0; i < 4; i++)
                {
                    AddResourceButton(globalSandboxConfig.foodCheatRates[i], ResourceType.Food);
                    AddResourceButton(globalSandboxConfig.woodCheatRates[i], ResourceType.Wood);
                    AddResourceButton(globalSandboxConfig.stoneCheatRates[i], ResourceType.Stone);
                    AddResourceButton(globalSandboxConfig.ironCheatRates[i], ResourceType.Iron);
                    AddResourceButton(globalSandboxConfig.soulsCheatRates[i], ResourceType.Souls);
                    AddResourceButton(globalSandboxConfig.moneyCheatRates[i], ResourceType.Money);
                }
            }

            // The pattern matches only when an override exists and HasAnyCheat is true. When it
            // doesn't match, the container is hidden and the individual labels are left as they
            // are in the scene.
            _cheatsInfo.gameObject.SetActive(GameState.Settings.sandboxOverride is { cheats: { HasAnyCheat: true } });
            // Each label mirrors one cheat flag, so only the cheats that are switched on are
            // listed.
            if (GameState.Settings.sandboxOverride is { cheats: { HasAnyCheat: true } })
            {
                _fogText.SetActive(GameState.Settings.sandboxOverride.Value.cheats.removeFogOfWar);
                _instantBuildText.SetActive(GameState.Settings.sandboxOverride.Value.cheats
                    .immediateConstruction);
                _instantHiringText.SetActive(GameState.Settings.sandboxOverride.Value.cheats.immediateTrain);
                _freeBuildText.SetActive(GameState.Settings.sandboxOverride.Value.cheats
                    .freeConstructionAndTrain);
                _prerequisitesText.SetActive(GameState.Settings.sandboxOverride.Value.cheats
                    .disableConstructionRequirements);
                _freeSpellsText.SetActive(GameState.Settings.sandboxOverride.Value.cheats.freeSpells);
                _resourcesText.SetActive(GameState.Settings.sandboxOverride.Value.cheats.addResourcesPanel);
                _famineText.SetActive(GameState.Settings.sandboxOverride.Value.cheats.removeHunger);
                _diseaseText.SetActive(GameState.Settings.sandboxOverride.Value.cheats.removeDisease);
                _researches1Text.SetActive(GameState.Settings.sandboxOverride.Value.cheats
                    .tier1ResearchesFinished);
                _researches2Text.SetActive(GameState.Settings.sandboxOverride.Value.cheats
                    .tier2ResearchesFinished);
                _researches3Text.SetActive(GameState.Settings.sandboxOverride.Value.cheats
                    .tier3ResearchesFinished);
            }

            UIUpdateHandler.GameStateUpdateAddConsumer(this);
            
            // Runs after all buttons and labels have been toggled, so the layout is rebuilt once
            // with the final set of children.
            transform.RebuildContent();
        }

        /// <summary>
        /// Picks the row container for the resource type, then spawns a prefab button there. Any
        /// type outside the six handled cases throws.
        /// </summary>
        private void AddResourceButton(int value, ResourceType type)
        {
            // This default is always replaced by one of the six cases below, or the default case
            // throws.
            Transform buttonsTransform = transform;

            switch (type)
            {
                case ResourceType.Food:
                    buttonsTransform = _foodButtons;
                    break;
                case ResourceType.Wood:
                    buttonsTransform = _woodButtons;
                    break;
                case ResourceType.Stone:
                    buttonsTransform = _stoneButtons;
                    break;
                case ResourceType.Iron:
                    buttonsTransform = _ironButtons;
                    break;
                case ResourceType.Money:
                    buttonsTransform = _moneyButtons;
                    break;
                case ResourceType.Souls:
                    buttonsTransform = _soulsButtons;
                    break;
                default:
                    throw new System.ArgumentOutOfRangeException(nameof(type), type, null);
            }

            // The lambda captures this call's value and type, so each button adds its own amount.
            // For example, a value of 250 for Stone gives a button labelled "+250" that sends
            // Stone 250.
            Instantiate(_resourceButtonPrefab, buttonsTransform)
                    .Init(
                        () =>
                        {
                            AddResource(value, type);
                        },
                        $"+{value}"
                        );
        }

        /// <summary>
        /// Creates a one-off entity holding the resource type and amount. Applying the resource is
        /// left to whatever processes AddResourceCheatCommand entities.
        /// </summary>
        private void AddResource(int value, ResourceType type)
        {
            var e = _entityManager.CreateEntity(typeof(AddResourceCheatCommand));
            _entityManager.SetComponentData(e, new AddResourceCheatCommand()
            {
                Type = type,
                Value = value
            });
        }

        /// <summary>
        /// Creates an entity with only the command component and no data, so the component's
        /// presence is the whole request.
        /// </summary>
        public void MaxPopulation()
        {
            _entityManager.CreateEntity(typeof(MaxPopulationCheatCommand));
        }

        /// <summary>
        /// Copies the current enemy count, special enemy count and enemy death count from the
        /// common state into the info texts.
        /// </summary>
        private void UpdateInfo()
        {
            _unitsCountText.text = GameState.CommonState.enemyCount.ToString();
            _specialUnitsCountText.text = GameState.CommonState.specialEnemyCount.ToString();
            _killedEnemyCountText.text = GameState.CommonState.enemyDeathCount.ToString();
        }

        #region ButtonsMethods
        /// <summary>
        /// The counters are refreshed before the toggle is checked, so the info tab opens with
        /// current values and not the ones from the last update tick.
        /// </summary>
        public void ShowInfo(UnityEngine.UI.Toggle toggle)
        {
            UpdateInfo();

            // Turning the toggle off closes every tab. Turning it on shows info and hides the
            // other two.
            if (!toggle.isOn)
            {
                CloseAll();
            }
            else
            {
                _infoPanel.enabled = true;
                _unitsPanel.Hide();
                _resourcesPanel.enabled = false;
            }

            Audio.AudioManager.PlayUISound(UIAudioEvent.Click);
        }

        /// <summary>
        /// Same pattern as ShowInfo, but the units panel is shown through its own Show method,
        /// which also refreshes its options.
        /// </summary>
        public void ShowUnits(UnityEngine.UI.Toggle toggle)
        {
            if (!toggle.isOn)
            {
                CloseAll();
            }
            else
            {
                _unitsPanel.Show();
                _infoPanel.enabled = _resourcesPanel.enabled = false;
            }

            Audio.AudioManager.PlayUISound(UIAudioEvent.Click);

        }
        /// <summary>
        /// Shows the resources canvas and hides the units and info tabs.
        /// </summary>
        public void ShowResources(UnityEngine.UI.Toggle toggle)
        {
            if (!toggle.isOn)
            {
                CloseAll();
            }
            else
            {
                _resourcesPanel.enabled = true;
                _unitsPanel.Hide();
                _infoPanel.enabled = false;
            }

            Audio.AudioManager.PlayUISound(UIAudioEvent.Click);
        }
        #endregion

        public void StartInit()
        {
        }

        /// <summary>
        /// Update ticks do nothing while the panel is inactive in the hierarchy or the info tab is
        /// closed, so the counters are only copied when they can be seen.
        /// </summary>
        public void GameStateUpdateConsume()
        {
            if (!gameObject.activeInHierarchy)
                return;

            if (_infoPanel.enabled)
            {
                UpdateInfo();
            }
        }

        /// <summary>
        /// The units panel's Hide returns early if it is already hidden, so calling this repeatedly
        /// is harmless for that panel.
        /// </summary>
        private void CloseAll()
        {
            _infoPanel.enabled = false;
            _unitsPanel.Hide();
            _resourcesPanel.enabled = false;
        }
    }
}
