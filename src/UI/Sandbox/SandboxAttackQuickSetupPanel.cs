/*
 * Drives a Unity panel for setting up a sandbox quick enemy attack: enemy count, power, attack
 * sides and enemy factions, plus a grid previewing which enemy units it would bring. Init must run
 * first, because it reads the available factions, creates one toggle per faction and stores the
 * change callback. Show then loads a given setup into the sliders and toggles without firing their
 * events. Each slider or toggle handler refreshes its label, passes a freshly built
 * QuickWaveAttackData to the callback through OnChange, and mostly rebuilds the preview as well.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Audio;
using ScriptableObjectDefinitions;
using ScriptableObjectDefinitions.ConfigOverrides;
using Systems.GameStateSystems;
using TMPro;
using UI.HelpersStorage;
using UnityEngine;
using UnityEngine.UI;
using Utility.EnumsStorage;

namespace UI.Sandbox
{
    public class SandboxAttackQuickSetupPanel : MonoBehaviour
    {
        [SerializeField] private Canvas _canvas;
        [SerializeField] private Slider _countSlider;
        [SerializeField] private Slider _powerSlider;
        [SerializeField] private Slider _sideSlider;
        [SerializeField] private TMP_Text _countSliderText;
        [SerializeField] private TMP_Text _powerSliderText;
        [SerializeField] private TMP_Text _sideSliderText;
        [SerializeField] private GameObject _factionTogglePrefab;
        [SerializeField] private Transform _factionTogglesContainer;
        [SerializeField] private Image _unitIconPrefab;
        [SerializeField] private Transform _unitIconsContainer;
        [SerializeField] private List<Image> _unitIcons;
        [SerializeField] private Sprite _emptyEnemySprite;

        /// <summary>
        /// Kept parallel to _enemyFactions by index, so index i of each list describes the same
        /// faction; Factions and Show both depend on this.
        /// </summary>
        private List<Toggle> _factionToggles = new();
        private SandboxUnitsGroupDefinition[] _enemyFactions;
        private Action<QuickWaveAttackData> _onDataChange;

        public bool Showed => _canvas.enabled;

        /// <summary>
        /// Rebuilt on every read from the current slider values, cast to int, and the checked
        /// toggles, so repeated reads in UpdateEnemies recompute it each time.
        /// </summary>
        public QuickWaveAttackData QuickWaveAttackData => new()
        {
            attackSides = (int)_sideSlider.value,
            enemyCount = (int)_countSlider.value,
            enemyPower = (int)_powerSlider.value,
            factions = Factions
        };

        private UnitFaction[] Factions
        {
            get
            {
                var list = new List<UnitFaction>();
                // Walks _enemyFactions and reads the toggle at the same index, so it needs Init to
                // have filled both lists.
                for (int i = 0; i < _enemyFactions.Length; i++)
                {
                    if (_factionToggles[i].isOn)
                        list.Add(_enemyFactions[i].faction);
                }
                return list.ToArray();
            }
        }

        /// <summary>
        /// Every value is set with the WithoutNotify variants, so no handler, sound or callback
        /// fires; the preview is refreshed explicitly at the end instead.
        /// </summary>
        public void Show(QuickWaveAttackData data)
        {
            _canvas.enabled = true;
            _countSlider.SetValueWithoutNotify(data.enemyCount);
            _countSliderText.text = data.enemyCount.ToString();
            _powerSlider.SetValueWithoutNotify(data.enemyPower);
            _powerSliderText.text = data.enemyPower + "%";
            _sideSlider.SetValueWithoutNotify(data.attackSides);
            _sideSliderText.text = data.attackSides.ToString();
            // A faction's toggle is on only if data.factions contains it; data with no factions
            // leaves every toggle off, since the keep-one-on rule in Init reacts only to user
            // unchecks.
            for (int i = 0; i < _factionToggles.Count; i++)
                _factionToggles[i].SetIsOnWithoutNotify(data.factions.Contains(_enemyFactions[i].faction));
            UpdateEnemies();
        }

        public void Hide()
        {
            _canvas.enabled = false;
        }

        public void IncSlider(Slider slider)
        {
            // Assigning Slider.value clamps it to the slider's range and notifies its
            // onValueChanged listeners, unlike SetValueWithoutNotify.
            slider.value++;
            AudioManager.PlayUISound(UIAudioEvent.Slider);
        }

        public void DecSlider(Slider slider)
        {
            slider.value--;
            AudioManager.PlayUISound(UIAudioEvent.Slider);
        }

        /// <summary>
        /// Count changes the total enemy power used by UpdateEnemies, so the preview is rebuilt
        /// here.
        /// </summary>
        public void CountSliderChange(float value)
        {
            _countSliderText.text = value.ToString();
            OnChange();
            AudioManager.PlayUISound(UIAudioEvent.Slider);
            UpdateEnemies();
        }

        public void PowerSliderChange(float value)
        {
            _powerSliderText.text = value + "%";
            OnChange();
            AudioManager.PlayUISound(UIAudioEvent.Slider);
            UpdateEnemies();
        }

        public void SideSliderChange(float value)
        {
            // Unlike the count and power handlers, this one does not rebuild the preview.
            _sideSliderText.text = value.ToString();
            OnChange();
            AudioManager.PlayUISound(UIAudioEvent.Slider);
        }

        public void Init(Action<QuickWaveAttackData> onDataChange)
        {
            _enemyFactions = GameState.DefaultSettings.сommonConfiguration.globalSandboxConfig
                .availableEnemyArmy;

            // Icons and hint titles are looked up by the faction's enum value, so those config
            // arrays must be indexed by UnitFaction.
            for (short i = 0; i < _enemyFactions.Length; i++)
            {
                GameObject t = Instantiate(_factionTogglePrefab, _factionTogglesContainer);
                t.GetComponentInChildren<Image>().sprite = GameState.DefaultSettings.сommonConfiguration
                    .globalSandboxConfig.factionIcons[(int)_enemyFactions[i].faction];
                t.GetComponent<HintableElement>().data.Tittle =
                    GameState.DefaultSettings.сommonConfiguration.globalSandboxConfig.factionHintLocales[
                        (int)_enemyFactions[i].faction];
                Toggle toggle = t.GetComponent<Toggle>();
                toggle.onValueChanged.AddListener((value) =>
                {
                    // When the user unchecks a toggle and no toggle is left on, this one is
                    // switched back on silently, so at least one faction always stays selected;
                    // the callback and preview still run afterward.
                    if (!value)
                    {
                        if (!_factionToggles.Any(t => t.isOn))
                        {
                            toggle.SetIsOnWithoutNotify(true);
                        }
                    }

                    AudioManager.PlayUISound(UIAudioEvent.Click);
                    OnChange();
                    UpdateEnemies();
                });
                _factionToggles.Add(toggle);
            }

            // Until this is set, OnChange does nothing because of the null-conditional call.
            _onDataChange = onDataChange;
        }

        public void OnChange()
        {
            _onDataChange?.Invoke(QuickWaveAttackData);
        }

        private void UpdateEnemies()
        {
            // Only Item1 of the groups is used: candidate unit groups, each with a power value and
            // its units.
            var groups = QuickWaveAttackData.GetGroups();

            #region units for preview

            var ui = new Dictionary<int, Components.SingletonComponents.ObjectUiData>();
            var uiIds = new HashSet<int>();

            var g = groups.Item1;

            float oneUnitPower = GameState.DefaultSettings.сommonConfiguration.enemyPowerConfig
                .GetCoeffsByPower(QuickWaveAttackData.enemyPower).Item1;
            float oneUnitCount = GameState.DefaultSettings.сommonConfiguration.enemyPowerConfig
                .GetCoeffsByPower(QuickWaveAttackData.enemyPower).Item2;

            // Total wave power is count times power, clamped to 1..2500000; for example, 10
            // enemies at 50 gives 500.
            float allUnitsPower =
                Mathf.Clamp(QuickWaveAttackData.enemyCount * QuickWaveAttackData.enemyPower, 1, 2500000);
            int enemyCount = QuickWaveAttackData.enemyCount;
            // The per-unit bounds come from the power coefficients, with the minimum at least 1
            // and the maximum at most 100.
            float minUnitPower = Mathf.Max(oneUnitPower * QuickWaveAttackData.enemyPower, 1);
            float maxUnitPower = Mathf.Min(oneUnitCount * QuickWaveAttackData.enemyPower, 100);
            int[] unitPowers = g.Select(g => g.power).ToArray();
            // This is the lowest per-unit power that still reaches the total if every other unit
            // sits at the maximum. With total 500, 10 units, minimum 20 and maximum 60, 500 - 540
            // is negative, so the result is 20.
            int resMinPower =
                Mathf.CeilToInt(Mathf.Max(minUnitPower,
                    allUnitsPower - maxUnitPower * (enemyCount - 1)));
            // Snaps to the nearest power that an actual group has, keeping the later group on a
            // tie. Aggregate without a seed throws on an empty sequence, so at least one group is
            // required.
            resMinPower = unitPowers.Aggregate((p1, p2) =>
                Mathf.Abs(resMinPower - p1) < Mathf.Abs(resMinPower - p2) ? p1 : p2);
            // This is the highest per-unit power that leaves room for the others at the minimum.
            // In the same example, min(60, 500 - 180) gives 60, which is then snapped the same
            // way.
            int resMaxPower =
                Mathf.FloorToInt(Mathf.Min(maxUnitPower,
                    allUnitsPower - minUnitPower * (enemyCount - 1)));
            resMaxPower = unitPowers.Aggregate((p1, p2) =>
                Mathf.Abs(resMaxPower - p1) < Mathf.Abs(resMaxPower - p2) ? p1 : p2);
            // The units of every group whose power falls within the snapped range are flattened
            // into one sequence for the preview.
            IEnumerable<UnitGroupItem> arrs = g.Where(g => g.power >= resMinPower && g.power <= resMaxPower).ToArray()
                .SelectMany(g => g.units);

            foreach (var unit in arrs)
            {
                if (!uiIds.Contains(unit.id))
                {
                    if (GameState.ObjectsUIDataMap.TryGetValue(unit.id, out var uiData))
                    {
                        // For a unit in a same-icon group, the lookup for the group's first id
                        // supplies the icon data. On success, every id in that group is marked
                        // seen, so later members add no icon of their own.
                        if (GameState.DefaultSettings.сommonConfiguration.enemyPowerConfig.sameIconGroups.Any(g =>
                                g.ids.Contains(unit.id)))
                        {
                            var arr = GameState.DefaultSettings.сommonConfiguration.enemyPowerConfig.sameIconGroups
                                .First(g =>
                                    g.ids.Contains(unit.id));
                            if (GameState.ObjectsUIDataMap.TryGetValue(arr.ids[0], out uiData))
                            {
                                foreach (var id in arr.ids)
                                {
                                    uiIds.Add(id);
                                }
                            }
                        }

                        ui[unit.id] = uiData;
                        uiIds.Add(unit.id);
                    }
                }
            }

            var factions = GameState.DefaultSettings.сommonConfiguration.globalSandboxConfig.availableEnemyArmy;
            // Icons are ordered by the index of the last faction whose units contain the prefab
            // id. Ids not found in any faction sort as 0, and OrderBy keeps ties in insertion
            // order.
            var keys = ui.Keys.OrderBy(id =>
            {
                int index = 0;
                for (int i = 0; i < factions.Length; i++)
                {
                    if (factions[i].units.Any(u => u.prefabId == id))
                        index = i;
                }

                return index;
            }).ToArray();
            #endregion

            #region UI

            // The slot count is rounded up to a multiple of four, so 5 icons take 8 slots and 0
            // stays 0.
            int count = ui.Count;
            if (count % 4 != 0)
            {
                count += 4 - count % 4;
            }

            // The icon pool only grows; slots left over from a larger preview are reused or shown
            // as empty.
            int missingIcons = count - _unitIcons.Count;
            for (int i = 0; i < missingIcons; i++)
                _unitIcons.Add(Instantiate(_unitIconPrefab, _unitIconsContainer));
            for (int i = 0; i < _unitIcons.Count; i++)
            {
                Image image = _unitIcons[i];
                if (i < ui.Count)
                {
                    Components.SingletonComponents.ObjectUiData u = ui[keys[i]];
                    image.gameObject.SetActive(true);
                    image.sprite = u.Icon;
                    image.GetComponent<HintableElement>().data = new HintData()
                    {
                        Tittle = LocalizationStrings.GetUnitsString(u.Name),
                        Description = LocalizationStrings.GetUnitsString(u.Description)
                    };
                }
                else
                {
                    image.sprite = _emptyEnemySprite;
                    // Empty slots show the placeholder sprite only within the first 36; any slots
                    // beyond that are hidden.
                    image.gameObject.SetActive(i < 36);
                    image.GetComponent<HintableElement>().data = new HintData();
                }
            }

            #endregion
        }
    }
}
