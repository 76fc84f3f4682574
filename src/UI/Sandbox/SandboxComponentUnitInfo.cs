/*
 * Fills a canvas panel with the stats, skills and hints of one unit or building type chosen by its
 * integer id. Show reads the localized name, description and icon from GameState.ObjectsUIDataMap,
 * then looks up the prefab entity in GameState.PrefabsMap and reads its ECS components through the
 * default world's EntityManager. Show caches that EntityManager and the enemy flag in fields
 * before calling the Set* helpers, and the helpers rely on both. Each helper fills one row and
 * hides it when the prefab lacks the data. Distances and speeds are divided by
 * GameState.CommonState.cellSize so they are shown in grid cells.
 */
using System;
using System.Linq;
using Components;
using static Components.Navigation;
using Components.Skills;
using Components.SingletonComponents;
using Components.Structs;
using Systems.GameStateSystems;
using TMPro;
using UI.HelpersStorage;
using Unity.Entities;
using Unity.Mathematics;
using UnityEngine;
using UnityEngine.UI;
using Utility;
using Utility.EnumsStorage;
using Object = UnityEngine.Object;

namespace UI.Sandbox
{
    public class SandboxComponentUnitInfo : MonoBehaviour
    {
        [SerializeField] private Canvas _canvas;

        [SerializeField] private TMP_Text _name;
        [SerializeField] private TMP_Text _description;
        [SerializeField] private Image _icon;
        [SerializeField] private TMP_Text _hpValue;
        [SerializeField] private Image _armorIcon;
        [SerializeField] private HintableElement _armorHintable;
        [SerializeField] private TMP_Text _damageValue;
        [SerializeField] private Image _damageIcon;
        [SerializeField] private HintableElement _damageHintable;
        [SerializeField] private TMP_Text _speedValue;
        [SerializeField] private TMP_Text _rangeValue;
        [SerializeField] private TMP_Text _searchRangeValue;
        [SerializeField] private TMP_Text _attackRateValue;
        [SerializeField] private HintableElement _accuracyHintable;
        [SerializeField] private TMP_Text _accuracyValue;

        [SerializeField] private Image[] _skillIcons;
        [SerializeField] private HintableElement[] _skillHintables;
        [SerializeField] private GameObject _skillsDivider;

        /// <summary>
        /// Set on each Show and read by every Set* helper, so the helpers must only run after Show
        /// has assigned it.
        /// </summary>
        private EntityManager _entityManager;
        /// <summary>
        /// True when the prefab carries the Enemy component; SetSkills uses it to pick the enemy
        /// variant of the heal hint.
        /// </summary>
        private bool _isEnemy;
        
        /// <summary>
        /// The prefab must carry UnitBase, HealthBase and AgentBase, because GetComponentData on an
        /// absent component throws; ArmorData, ProjectileDataBase and Enemy are optional and
        /// checked first.
        /// </summary>
        public void Show(int id)
        {
            _canvas.enabled = true;

            var ui = GameState.ObjectsUIDataMap[id];

            _name.text = LocalizationStrings.GetObjectString(ui.Name);
            _description.text = LocalizationStrings.GetObjectString(ui.Description);
            _icon.sprite = ui.Icon;

            var prefab = GameState.PrefabsMap[id];
            var world = World.DefaultGameObjectInjectionWorld;
            _entityManager = world.EntityManager;

            // UnitBase wraps a blob reference, and value.Value dereferences it into the plain data
            // struct that the damage, range, search range and attack rate helpers receive.
            var unitData = _entityManager.GetComponentData<UnitBase>(prefab).value.Value;
            _isEnemy = _entityManager.HasComponent<Enemy>(prefab);

            SetHp(prefab);
            SetArmor(prefab);
            SetDamage(unitData);            
            SetRange(unitData);
            SetSearchRange(unitData);
            SetAttackRate(unitData);
            SetSpeed(prefab);
            SetSkills(id);
            SetAccuracy(prefab);
        }

        public void Hide()
        {
            _canvas.enabled = false;
        }
        
        /// <summary>
        /// When ArmorData is present, builds a resistance percentage for every WeaponType and picks
        /// an armor icon; otherwise the whole armor element is hidden.
        /// </summary>
        private void SetArmor(Entity prefab)
        {
            if (_entityManager.HasComponent<ArmorData>(prefab))
            {
                _armorHintable.gameObject.SetActive(true);

                var armor = _entityManager.GetComponentData<ArmorData>(prefab);
                var type = armor.type;
                // Enum.GetValues returns values sorted by their numeric value, so resistances[k]
                // lines up with the k-th WeaponType in that order.
                var weaponTypes = Enum.GetValues(typeof(WeaponType)).Cast<WeaponType>().ToArray();
                var armorWeaponMatrix = GameState.Settings.globalSettings.data.armorWeaponMatrixNative;

                var resistances = new float[weaponTypes.Length];
                for (var i = 0; i < weaponTypes.Length; i++)
                {
                    // Matrix entries are fractions turned into percentages, e.g. 0.25 becomes 25
                    // for the hint text.
                    resistances[i] = (armorWeaponMatrix[UtilityMethods.GetArmorWeaponMatrixIndex(type, weaponTypes[i])]) * 100;
                }

                // Heavy armor is the fallback icon for any ArmorType the switch does not list.
                var icon =  GameState.Settings.globalSettings.data.uiSettings.armorHeavy;
                switch (type)
                {
                    case ArmorType.Fortress:
                        icon =  GameState.Settings.globalSettings.data.uiSettings.armorFortress;
                        break;
                    case ArmorType.CitizenBuilding:
                        icon =  GameState.Settings.globalSettings.data.uiSettings.armorCitizenBuilding;
                        break;
                    case ArmorType.NoArmor:
                        icon =  GameState.Settings.globalSettings.data.uiSettings.armorNoArmor;
                        break;
                    case ArmorType.HeavyArmor:
                        icon =  GameState.Settings.globalSettings.data.uiSettings.armorHeavy;
                        break;
                    case ArmorType.MachinesArmor:
                        icon =  GameState.Settings.globalSettings.data.uiSettings.armorMachines;
                        break;
                }
                
                // The title key comes from the lowercased enum name, e.g. HeavyArmor gives
                // "armor_type_heavyarmor"; the description takes exactly the first three
                // resistances, so WeaponType must have at least three values.
                _armorHintable.data = new HintData
                {
                    Tittle = LocalizationStrings.GetHintsString("hint_status_armor_type_is")
                             + " "
                             + LocalizationStrings.GetHintsString("armor_type_" + type.ToString().ToLower()),
                    Description = LocalizationStrings.GetHintsString("hint_armor",
                        resistances[0], resistances[1], resistances[2])
                };
                _armorIcon.sprite = icon;
                
                return;
            }

            _armorHintable.gameObject.SetActive(false);
        }

        private void SetHp(Entity prefab)
        {
            var healthData = _entityManager.GetComponentData<HealthBase>(prefab);
            var maxValue = healthData.value.Value.maxHealth;
            // A prefab is never damaged, so current and max health are the same, e.g. 120 shows
            // "120/120".
            _hpValue.text = $"{maxValue}/{maxValue}";
        }

        private void SetSpeed(Entity prefab)
        {
            var agentData = _entityManager.GetComponentData<AgentBase>(prefab);
            var speed = agentData.value.Value.speed;
            // Converts world speed to cells and rounds to one decimal, e.g. speed 3 with cellSize
            // 2 shows "1.5".
            _speedValue.text = Math.Round((speed / GameState.CommonState.cellSize), 1).ToString();
        }

        private void SetAccuracy(Entity prefab)
        {
            // Units without projectile data get spread 0, which hides the accuracy row below.
            var spread = _entityManager.HasComponent<ProjectileDataBase>(prefab)
                ? _entityManager.GetComponentData<ProjectileDataBase>(prefab).Value.Value.spread
                : 0;

            if (spread > 0)
            {
                string status;

                // Smaller spread means better accuracy: 0.5 gives "high", 3 gives "medium", 6
                // gives "low"; the word becomes the suffix of both localization keys.
                if (spread <= 1)
                    status = "high";
                else if (spread <= 4)
                    status = "medium";
                else
                    status = "low";

                _accuracyValue.transform.parent.gameObject.SetActive(true);
                _accuracyValue.text = LocalizationStrings.GetUIString("parameter_accuracy_" + status);
                _accuracyHintable.data = new HintData
                {
                    Tittle = LocalizationStrings.GetHintsString("hint_parameter_accuracy_" + status)
                };
                return;
            }

            _accuracyValue.transform.parent.gameObject.SetActive(false);
        }

        /// <summary>
        /// Zero damage hides the damage element; otherwise the icon depends on weapon type, and any
        /// type the switch does not list keeps the melee icon.
        /// </summary>
        private void SetDamage(UnitBaseData unitData)
        {
            if (unitData.damage > 0)
            {
                _damageHintable.gameObject.SetActive(true);

                var damage = GameState.Settings.globalSettings.data.uiSettings.damageMelee;
                var weaponType = unitData.weaponType;
                switch (weaponType)
                {
                    case WeaponType.ColdWeapon:
                        // Cold weapons use the same 5.0 world-unit threshold as SetRange, so a
                        // unit whose range row is visible also gets the ranged damage icon.
                        damage = unitData.maxAttackRange > 5.0f ? GameState.Settings.globalSettings.data.uiSettings.damageRange : GameState.Settings.globalSettings.data.uiSettings.damageMelee;
                        break;
                    case WeaponType.SiegeWeapon:
                        damage = GameState.Settings.globalSettings.data.uiSettings.damageSiege;
                        break;
                    case WeaponType.DarkWeapon:
                        damage = GameState.Settings.globalSettings.data.uiSettings.damageDark;
                        break;
                }

                _damageHintable.data = new HintData
                {
                    Tittle = LocalizationStrings.GetHintsString("hint_parameter_damage_by") + " " +
                             LocalizationStrings.GetHintsString("weapon_type_" + unitData.weaponType.ToString().ToLower())
                };
                _damageIcon.sprite = damage;
                _damageValue.text = unitData.damage.ToString();
                return;
            }

            _damageHintable.gameObject.SetActive(false);
        }

        /// <summary>
        /// The range row is visible only when max range exceeds 5.0 world units; its text is filled
        /// either way.
        /// </summary>
        private void SetRange(UnitBaseData unitData)
        {
            _rangeValue.transform.parent.gameObject.SetActive(unitData.maxAttackRange > 5.0f);
            var hasMinRange = unitData.minAttackRange > 0;
            // With a minimum range the text is "min-max" in cells, e.g. min 4, max 12, cellSize 2
            // gives "2-6"; without one it is just the max, e.g. "6".
            _rangeValue.text = hasMinRange
                ? (unitData.minAttackRange / GameState.CommonState.cellSize).ToString() + "-" + (unitData.maxAttackRange / GameState.CommonState.cellSize)
                : (unitData.maxAttackRange / GameState.CommonState.cellSize).ToString();
        }
        
        private void SetSearchRange(UnitBaseData unitData)
        {
            // Shown in cells with default float formatting and no rounding, e.g. 15 with cellSize
            // 2 gives "7.5".
            _searchRangeValue.text = (unitData.maxTargetSearchRange / GameState.CommonState.cellSize).ToString();
        }

        private void SetAttackRate(UnitBaseData unitData)
        {
            if (unitData.attackRate > 0)
            {
                _attackRateValue.transform.parent.gameObject.SetActive(true);
                // Rounding 20/attackRate to an integer and multiplying by 0.05 snaps 1/attackRate
                // to the nearest 0.05, e.g. attackRate 3 gives 6.67, then 7, then "0.35";
                // attackRate 0.5 gives 40, then "2".
                _attackRateValue.text = (math.round(20.0f / unitData.attackRate) * 0.05).ToString("0.##");
                return;
            }

            _attackRateValue.transform.parent.gameObject.SetActive(false);
        }

        /// <summary>
        /// Fills skill slots in the fixed order of the checks below, so slot order never depends on
        /// how the skills are stored; _skillIcons and _skillHintables are parallel arrays indexed
        /// by the same counter.
        /// </summary>
        private void SetSkills(int objectId)
        {
            var skillsContainer = SharedNativeContainersUtility.GetContainer<SkillsContainer, SkillsContainerSingleton>(_entityManager);

            // Counts filled slots and is captured by SetSkill; the number of enabled skills must
            // not exceed _skillIcons.Length or the indexing fails.
            var i = 0;

            // Shows the next slot, sets its icon and hint, and passes args into the localized
            // description format, then advances the shared counter.
            void SetSkill(UnitSpellInfoData data, params object[] args)
            {
                _skillIcons[i].transform.parent.gameObject.SetActive(true);
                _skillIcons[i].sprite = data.Sprite;
                _skillHintables[i].data = new HintData
                {
                    Tittle = LocalizationStrings.GetHintsString(data.Title),
                    Description = LocalizationStrings.GetHintsString(data.Description, args)
                };
                i++;
            }
            
            if (skillsContainer.HasInEnabledSkills(objectId, UnitSkillType.Splash))
            {
                SetSkill(GameState.Settings.globalSettings.data.uiSettings.skillSplash);
            }

            if (skillsContainer.HasInEnabledSkills(objectId, UnitSkillType.Critical))
            {
                skillsContainer.GetSkillData(objectId, out CriticalHitSkill skill);
                SetSkill(GameState.Settings.globalSettings.data.uiSettings.criticalHit, skill.criticalHitChance);
            }

            if (skillsContainer.HasInEnabledSkills(objectId, UnitSkillType.Dodge))
            {
                skillsContainer.GetSkillData(objectId, out DodgeSkill skill);
                SetSkill(GameState.Settings.globalSettings.data.uiSettings.dodge, skill.dodgeChance);
            }

            if (skillsContainer.HasInEnabledSkills(objectId, UnitSkillType.ArrowsProtection))
            {
                skillsContainer.GetSkillData(objectId, out ArrowProtectionSkill skill);
                // The damage multiplier is shown as a percentage, e.g. 0.5 becomes 50.
                SetSkill(GameState.Settings.globalSettings.data.uiSettings.singleArrowProtection, skill.takenDamageMultiplier * 100.0f);
            }

            if (skillsContainer.HasInEnabledSkills(objectId, UnitSkillType.MagicalShell))
            {
                skillsContainer.GetSkillData(objectId, out MagicalShellSkill skill);
                SetSkill(GameState.Settings.globalSettings.data.uiSettings.magicalShell, skill.takenDamageMultiplier);
            }

            if (skillsContainer.HasInEnabledSkills(objectId, UnitSkillType.Berserk))
            {
                skillsContainer.GetSkillData(objectId, out BerserkSkill skill);
                // Arguments: the speed multiplier cut to two decimals, the damage bonus in percent
                // (1.5 gives 50), the attack-speed change in percent (0.8 gives 20), then duration
                // and cooldown. The int casts truncate fractions.
                SetSkill(
                    GameState.Settings.globalSettings.data.uiSettings.berserk,
                    skill.movementSpeedMultiplier.CutFloatToString(2), 
                    (int) ((skill.damageMultiplier - 1) * 100),
                    (int) ((1 - skill.attackSpeedMultiplier) * 100), 
                    (int) skill.duration,
                    (int) skill.cooldown);
            }

            if (skillsContainer.HasInEnabledSkills(objectId, UnitSkillType.Heal))
            {
                skillsContainer.GetSkillData(objectId, out HealerSkill skill);
                // Enemy healers get a separate hint so the text can differ from the player's
                // healer.
                SetSkill(_isEnemy ? GameState.Settings.globalSettings.data.uiSettings.healEnemy : GameState.Settings.globalSettings.data.uiSettings.heal, skill.healValue);
            }

            if (skillsContainer.HasInEnabledSkills(objectId, UnitSkillType.MassHeal))
            {
                skillsContainer.GetSkillData(objectId, out MassHealSkill skill);
                // "#.#" keeps at most one decimal and drops trailing zeros, e.g. 2.56 gives "2.6"
                // and 3 gives "3".
                SetSkill(GameState.Settings.globalSettings.data.uiSettings.massHeal, skill.healValue.ToString("#.#"),
                    skill.regenerationValue.ToString("#.#"), skill.regenerationDuration.ToString("#.#"));
            }
            
            if (skillsContainer.HasInEnabledSkills(objectId, UnitSkillType.CavalryAttack))
            {
                skillsContainer.GetSkillData(objectId, out CavalrySkill skill);
                SetSkill(GameState.Settings.globalSettings.data.uiSettings.cavalryAttack,
                    (skill.damageMultiplier * 100).ToString("#.#"));
            }

            if (skillsContainer.HasInEnabledSkills(objectId, UnitSkillType.BranderExplosion))
            {
                SetSkill(GameState.Settings.globalSettings.data.uiSettings.branderExplode);
            }

            if (skillsContainer.HasInEnabledSkills(objectId, UnitSkillType.Rage))
            {
                skillsContainer.GetSkillData(objectId, out RageSkill skill);
                SetSkill(
                    GameState.Settings.globalSettings.data.uiSettings.rage,
                    (1.0f / skill.attackSpeedMultiplier).CutFloatToString(2),
                    (int) skill.duration,
                    (int) skill.cooldown);
            }

            if (skillsContainer.HasInEnabledSkills(objectId, UnitSkillType.LastStand))
            {
                SetSkill(GameState.Settings.globalSettings.data.uiSettings.lastStand);
            }

            if (skillsContainer.HasInEnabledSkills(objectId, UnitSkillType.SpearmanBonus))
            {
                SetSkill(GameState.Settings.globalSettings.data.uiSettings.spearmanBonus);
            }
            
            if (skillsContainer.HasInEnabledSkills(objectId, UnitSkillType.KnockdownImmunity))
            {
                SetSkill(GameState.Settings.globalSettings.data.uiSettings.knockdownImmunity);
            }
            
            if (skillsContainer.HasInEnabledSkills(objectId, UnitSkillType.Speeds))
            {
                SetSkill(GameState.Settings.globalSettings.data.uiSettings.speeds);
            }
            
            if (skillsContainer.HasInEnabledSkills(objectId, UnitSkillType.HorseDose))
            {
                SetSkill(GameState.Settings.globalSettings.data.uiSettings.horseDose);
            }
            
            if (skillsContainer.HasInEnabledSkills(objectId, UnitSkillType.Speeds))
            {
                SetSkill(GameState.Settings.globalSettings.data.uiSettings.healthRegen);
            }
            
            if (skillsContainer.HasInEnabledSkills(objectId, UnitSkillType.ExplosiveArrows))
            {
                SetSkill(GameState.Settings.globalSettings.data.uiSettings.explosiveArrows);
            }
            
            if (skillsContainer.HasInEnabledSkills(objectId, UnitSkillType.Summon))
            {
                skillsContainer.GetSkillData(objectId, out SummonSkill skill);
                // AroundTarget summons get their own hint; every other mode uses the
                // random-in-circle hint, and units listed in uniqueSummonSkillUnitsIds get its
                // unique variant.
                if (skill.mode == SummonSkill.SummonMode.AroundTarget)
                {
                    SetSkill(GameState.Settings.globalSettings.data.uiSettings.summonAroundTarget);
                }
                else
                {
                    SetSkill(GameState.Settings.globalSettings.data.uiSettings.uniqueSummonSkillUnitsIds.Contains(objectId)
                        ? GameState.Settings.globalSettings.data.uiSettings.summonRandomInCircleUnique
                        : GameState.Settings.globalSettings.data.uiSettings.summonRandomInCircle);
                }
            }

            if (skillsContainer.HasInEnabledSkills(objectId, UnitSkillType.EnemyResurrection))
            {
                SetSkill(GameState.Settings.globalSettings.data.uiSettings.enemyResurrection);
            }
            
            if (skillsContainer.HasInEnabledSkills(objectId, UnitSkillType.Kamikaze))
            {
                skillsContainer.GetSkillData(objectId, out KamikazeSkill skill);
                // Kamikaze damage is passed raw and its radius in cells, e.g. radius 6 with
                // cellSize 2 gives 3.
                SetSkill(GameState.Settings.globalSettings.data.uiSettings.kamikaze,
                    skill.damage, skill.radius / GameState.CommonState.cellSize);
            }
            
            if (skillsContainer.HasInEnabledSkills(objectId, UnitSkillType.MeteorCast))
            {
                SetSkill(GameState.Settings.globalSettings.data.uiSettings.meteorCast);
            }
            
            if (skillsContainer.HasInEnabledSkills(objectId, UnitSkillType.Cocoon))
            {
                SetSkill(GameState.Settings.globalSettings.data.uiSettings.cocoon);
            }
            
            // Hides the unused slots left over from an earlier Show of a unit with more skills.
            for (var index = i; index < _skillIcons.Length; index++)
            {
                _skillIcons[index].transform.parent.gameObject.SetActive(false);
            }

            // The divider is shown only when at least one skill slot was filled.
            _skillsDivider.SetActive(i > 0);
        }
    }
}
