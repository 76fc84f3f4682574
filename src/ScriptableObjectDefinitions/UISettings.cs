/*
 * Holds one editor-made asset of UI data for other code to read at run time: colors, a material,
 * sprites, button slot numbers, preset messages, a minimap palette, tutorial media and win-screen
 * skins. Almost every member is a public field that Unity serializes into the asset. The class
 * adds only switch lookups that turn an indicator enum value into the sprite or text container set
 * for it. GetIndicatorSpriteType and GetHintTextsKey cover the same UIIndicatorType values, and
 * GetIndicatorInfoPanelSpriteType and GetObjectAlertDescription cover the same IndicatorType
 * values, so each sprite lookup has a text lookup that must be kept in step. GameTextConfig and
 * WinScreenSkins are serializable helper classes stored inline in the asset.
 */
using System;
using ScriptableObjectDefinitions.Structs;
using Attributes;
using UI.HelpersStorage;
using UnityEngine;
using UnityEngine.AddressableAssets;
using UnityEngine.Serialization;
using Utility.EnumsStorage;

namespace ScriptableObjectDefinitions
{
    /// <summary>
    /// CreateAssetMenu adds an entry at the given menu path to the editor's Create menu. New assets
    /// made from it get the default file name UISettings. The order value only sets the entry's
    /// position within that menu.
    /// </summary>
    [CreateAssetMenu(fileName = "UISettings", menuName = "DNO/Settings/Create UISettings data", order = 0)]
    public class UISettings: ScriptableObject
    {
        /// <summary>
        /// Color32 stores each channel as a byte from 0 to 255, so an inspector value of 128 is
        /// about half intensity. The minimap Color fields further down use floats from 0 to 1
        /// instead.
        /// </summary>
        public Color32 textColor1;
        public Color32 textColor2;
        public Color32 textColor3;
        public Color32 textColor4;
        public Color32 textColor5;
        public Color32 textColor6;
        public Material uiGrayscaleMaterial;
        /// <summary>
        /// Header attributes only group fields under captions in the inspector and have no effect
        /// at run time. Unity serializes fields by name, so moving a field to another header keeps
        /// its saved value.
        /// </summary>
        [Header("Predefined global messages")]
        public CharacterMessageContainer notEnoughFoodСounselorMessage;
        public CharacterMessageContainer notEnoughFoodСounselorRebelMessage;
        public CharacterMessageContainer notEnoughFoodСounselorSarangaMessage;
        public CharacterMessageContainer notEnoughFoodShanharMessage;
        [Header("Main Menu")]
        public MenuColorSet menuColorSet;
        [Header("Game Text Config")]
        public GameTextConfig textConfig;
        [Header("Game")]
        public float mouseHintPreShowTime;
        public float warningMessageLifeTime;
        public float assemblyFlagLineWidth;
        public float loseHidingTime;
        [Header("Object functions buttons indexes")]
        public int undeadDisbandIndex;
        public int destroyBuildingIndex;
        public int repairBuildingIndex;
        public int workerPlusIndex;
        public int workerMinusIndex;
        public int pauseWorkIndex;
        public int rangePlusIndex;
        public int rangeMinusIndex;
        public int buildingAuraIndex;
        public int onlyWoodIndex;
        public int onlyStoneIndex;
        public int onlyIronIndex;
        public int upgradeIndex;
        public int gateIndex;
        public int assemblyFlagIndex;
        public int researchButtonIndex;
        public int pauseResumeConstructionButtonIndex;
        public int pauseResumeSelfProducerButtonIndex;
        public int workLinkIconIndex;
        public int workLinkResetIconIndex;
        public int buildingQueueUpIndex;
        public int upgradeCancelIndex;
        public int woodConsumingIndex;
        public int ironConsumingIndex;
        public int spiritConsumingIndex;
        public int basaltAuraIndex;
        public int sarangaRitualCircleIndex;
        public int curseGroundIndex;
        public int toggleBurialAutoConvertIndex;
        public int toggleLichAutoConvertIndex;
        [Header("Function buttons sprites")]
        public Sprite backButtonSprite;
        public Sprite noneIronStorage;
        public Sprite noneStoneStorage;
        public Sprite noneWoodStorage;
        public Sprite undeadDisbandIcon;
        public Sprite destroyIcon;
        public Sprite repairIcon;
        public Sprite rangePlusIcon;
        public Sprite rangeMinusIcon;
        public Sprite workersPlusIcon;
        public Sprite workersMinusIcon;
        public Sprite openGateIcon;
        public Sprite closeGateIcon;
        public Sprite upgradeIcon;
        public Sprite multipleObjectSelectionIcon;
        public Sprite market;
        public Sprite flagSet;
        public Sprite pauseWork;
        public Sprite returnToWork;
        public Sprite auraWorkshopButton;
        public Sprite auraTavernButton;
        public Sprite auraFountainButton;
        public Sprite auraBurialImproverButton;
        public Sprite researchButtonIcon;
        public Sprite workLinkIcon;
        public Sprite workLinkResetIcon;
        public Sprite buildingQueueUp;
        public Sprite upgradeCancelIcon;
        public Sprite woodConsumingIcon;
        public Sprite ironConsumingIcon;
        public Sprite spiritConsumingIcon;
        public Sprite basaltKeeperIcon;
        public Sprite sarangaRitualCircleIcon;
        public Sprite curseGroundIcon;
        public Sprite toggleBurialAutoConvertIcon;
        public Sprite toggleLichAutoConvertIcon;
        [Header("Statuses sprites")]
        public Sprite auraWorkshop;
        public Sprite auraTavern;
        public Sprite auraFountain;
        public Sprite auraBurialImprover;
        public Sprite spawnerStatus;
        [Header("Skills sprites")]
        public UnitSpellInfoData skillSplash;
        public UnitSpellInfoData criticalHit;
        public UnitSpellInfoData dodge;
        public UnitSpellInfoData arrowProtection;
        public UnitSpellInfoData singleArrowProtection;
        public UnitSpellInfoData berserk;
        public UnitSpellInfoData heal;
        public UnitSpellInfoData massHeal;
        public UnitSpellInfoData healEnemy;
        public UnitSpellInfoData cavalryAttack;
        public UnitSpellInfoData spearmanBonus;
        public UnitSpellInfoData branderExplode;
        public UnitSpellInfoData rage;
        public UnitSpellInfoData lastStand;
        public UnitSpellInfoData knockdownImmunity;
        public UnitSpellInfoData speeds;
        public UnitSpellInfoData horseDose;
        public UnitSpellInfoData healthRegen;
        public UnitSpellInfoData explosiveArrows;
        public UnitSpellInfoData summonAroundTarget;
        public UnitSpellInfoData summonRandomInCircle;
        /// <summary>
        /// An int array marked UniqueIdentifierReference(false). An empty array is a valid
        /// serialized value, and this class never reads the ids.
        /// </summary>
        [UniqueIdentifierReference(false)] public int[] uniqueSummonSkillUnitsIds;
        public UnitSpellInfoData summonRandomInCircleUnique;
        /// <summary>
        /// FormerlySerializedAs makes Unity load a value saved under the key resurrection into
        /// enemyResurrection. Removing the attribute would leave this field empty in any asset
        /// still stored under that key.
        /// </summary>
        [FormerlySerializedAs("resurrection")] public UnitSpellInfoData enemyResurrection;
        /// <summary>
        /// The same mechanism applies here: playerResurrection reads values saved under
        /// resurrectionMainLich.
        /// </summary>
        [FormerlySerializedAs("resurrectionMainLich")] public UnitSpellInfoData playerResurrection;
        public UnitSpellInfoData playerSummon;
        public UnitSpellInfoData kamikaze;
        public UnitSpellInfoData kamikazePlayerUndead;
        public UnitSpellInfoData meteorCast;
        public UnitSpellInfoData cocoon;
        public UnitSpellInfoData magicalShell;
        [Header("Parameters sprites")]
        public Sprite foodStorage;
        public Sprite woodStorage;
        public Sprite stoneStorage;
        public Sprite ironStorage;
        public Sprite wsiStorage;
        public Sprite bonesStorage;
        public Sprite moneyStorage;
        public Sprite soulStorage;
        public Sprite peopleCapacity;
        public Sprite workersCapacity;
        public Sprite corpseStorage;
        public Sprite peopleIncome;
        public Sprite spawnerDay;
        public Sprite spawnerNight;
        public Sprite spawnerPeriod;
        public Sprite spawnerTrigger;
        public Sprite spawnerDamageTrigger;
        public Sprite spawnerDisasterTrigger;
        public Sprite spawnerMove;
        public Sprite spawnerStand;
        public Sprite basaltParameter;
        public Sprite zombieIncome;
        public Sprite zombieCapacity;
        [Header("Other")]
        public Sprite People;
        public Sprite Food;
        public Sprite Wood;
        public Sprite Stone;
        public Sprite Iron;
        public Sprite Money;
        public Sprite Souls;
        public Sprite Spirit;
        public Sprite Bones;
        public Sprite Allowance;
        public Sprite Spreader;
        public Sprite Zombie;
        public Sprite towerUnavailablePlaces;
        public Sprite counsellorSprite;
        public Sprite FoodNtr;
        public Sprite WoodNtr;
        public Sprite StoneNtr;
        public Sprite IronNtr;
        public Sprite MoneyNtr;
        public Sprite SarangaPointsNtr;
        [Header("Units buttons indexes")]
        public int moveToPositionIndex;
        public int stopIndex;
        public int holdPositionIndex;
        public int attackIndex;
        public int patrolIndex;
        public int attackPointIndex;
        public int defendStateIndex;
        public int selectedUndeadToBaseIndex;
        public int selectedUndeadToConvertIndex;
        [Header("Units buttons icons")]
        public Sprite moveToPositionIcon;
        public Sprite stopIcon;
        public Sprite holdPositionIcon;
        public Sprite attackIcon;
        public Sprite patrolIcon;
        public Sprite attackPointIcon;
        public Sprite attackNearestIcon;
        public Sprite attackStrongestIcon;
        public Sprite undefinedAttackPriorityIcon;
        public Sprite selectedUndeadToBaseIcon;
        public Sprite selectedUndeadToConvertIcon;
        [Header("Unit parameters")]
        public Sprite damageMelee;
        public Sprite damageRange;
        public Sprite damageDark;
        public Sprite damageSiege;
        public Sprite attackRange;
        public Sprite attackRate;
        public Sprite maxTargetSearchRange;
        public Sprite speed;
        public Sprite accuracy;
        [Header("Unit statuses")]
        public Sprite armorHeavy;
        public Sprite armorNoArmor;
        public Sprite armorMachines;
        public Sprite armorFortress;
        public Sprite armorCitizenBuilding;
        public Sprite inCold;
        [Header("Tower buttons indexes")]
        public int towerOverviewIndex;
        public int towerAdditionRangeIndex;
        public int towerOutputIndex;
        public int towerCustomOutputIndex;
        [Header("Tower icons")]
        public Sprite towerOverviewIcon;
        public Sprite towerAdditionRangeIcon;
        public Sprite towerOutputIcon;
        public Sprite towerShipOutputIcon;
        [Header("Indicators Panel sprites")]
        public Sprite noFoodIndicatorsPanelIcon;
        public Sprite noStoneIndicatorsPanelIcon;
        public Sprite noIronIndicatorsPanelIcon;
        public Sprite pausedIndicatorsPanelIcon;
        public Sprite noTreesInRangeIndicatorsPanelIcon;
        public Sprite noBerriesInRangeIndicatorsPanelIcon;
        public Sprite cemeteryFullIndicatorsPanelIcon;
        public Sprite homelessIndicatorsPanelIcon;
        public Sprite diseaseIndicatorsPanelIcon;
        public Sprite noBuildersIndicatorsPanelIcon;
        public Sprite corpsesIndicatorsPanelIcon;
        public Sprite coldIndicatorsPanelIcon;
        public Sprite hungryIndicatorsPanelIcon;
        public Sprite noPathIndicatorsPanelIcon;
        public Sprite underAttackIndicatorsPanelIcon;
        public Sprite noWoodForConsumeIndicatorsPanelIcon;
        public Sprite noSpiritForConsumeIndicatorsPanelIcon;
        public Sprite noIronForConsumeIndicatorsPanelIcon;
        public Sprite undeadDisabledIndicatorsPanelIcon;
        public Sprite droughtAndPestilenceIndicatorsPanelIcon;
        public Sprite sarangaRitualPauseIndicatorsPanelIcon;
        public Sprite undeadSpreaderIndicatorsPanelIcon;
        [Header("Squad Priority")]
        [UniqueIdentifierReference(false)] public int[] squadUnitsPriorities;
        [UniqueIdentifierReference(false)] public int[] squadBuildingsPriorities;
        [Header("Indicators Building Info Panel sprites")]
        public Sprite noFoodHintBuildingInfoIcon;
        public Sprite noStoneHintBuildingInfoIcon;
        public Sprite noIronHintBuildingInfoIcon;
        public Sprite storageFullHintBuildingInfoIcon;
        public Sprite foodStorageFullHintBuildingInfoIcon;
        public Sprite pausedHintBuildingInfoIcon;
        public Sprite noTreesInRangeHintBuildingInfoIcon;
        public Sprite noBerriesInRangeHintBuildingInfoIcon;
        public Sprite cemeteryFullHintBuildingInfoIcon;
        public Sprite noBuildersBuildingInfoIcon;
        public Sprite noPathBuildingInfoIcon;
        public Sprite noWoodForConsumeBuildingInfoIcon;
        public Sprite noSpiritForConsumeBuildingInfoIcon;
        public Sprite noIronForConsumeBuildingInfoIcon;
        public Sprite bonesStorageFullBuildingInfoIcon;
        public Sprite undeadDisabledBuildingInfoIcon;
        public Sprite droughtAndPestilenceBuildingInfoIcon;
        public Sprite sarangaRitualPauseBuildingInfoIcon;
        [Header("MiniMap")]
        public Color staticFogColor;
        public Color dynamicFogColor;
        public Color playerColor;
        public Color enemyColor;
        public Color enemyAndPlayerColor;
        public Color waterColor;
        public Color hardForestColor;
        public Color lightForestColor;
        public Color singleTreeColor;
        public Color bigCliffsColor;
        public Color smallCliffsColor;
        public Color singleCliffsColor;
        public Color grassColor;
        public Color fishColor;
        public Color ironColor;
        public Color stoneColor;
        public Color neutralColor;
        [Header("Videos")]
        public AssetReference [] tutorialClipsReference;
        public Sprite [] tutorialSprites;
        [Header("Traps data")]
        public TrapsUIData oilTrap;
        public TrapsUIData mineTrap;
        public TrapsUIData spikeTrap;
        [Header("Game Win screens skins")]
        public WinScreenSkins[] winSkins;
        
        /// <summary>
        /// Maps a UIIndicatorType value to its indicators-panel sprite, covering 22 values. Any
        /// other value throws NotImplementedException instead of returning null. A new enum member
        /// therefore needs a sprite field, a case here and a matching case in
        /// GameTextConfig.GetHintTextsKey. A listed value whose field was never assigned returns
        /// that empty reference without error. Example: UIIndicatorType.Cold returns
        /// coldIndicatorsPanelIcon.
        /// </summary>
        public Sprite GetIndicatorSpriteType(UIIndicatorType type)
        {
            switch (type)
            {
                case UIIndicatorType.NoFood:
                    return noFoodIndicatorsPanelIcon;
                case UIIndicatorType.NoStone:
                    return noStoneIndicatorsPanelIcon;
                case UIIndicatorType.NoIron:
                    return noIronIndicatorsPanelIcon;
                case UIIndicatorType.Paused:
                    return pausedIndicatorsPanelIcon;
                case UIIndicatorType.NoTreesInRange:
                    return noTreesInRangeIndicatorsPanelIcon;
                case UIIndicatorType.NoBerriesInRange:
                    return noBerriesInRangeIndicatorsPanelIcon;
                case UIIndicatorType.CemeteryFull:
                    return cemeteryFullIndicatorsPanelIcon;
                case UIIndicatorType.Homeless:
                    return homelessIndicatorsPanelIcon;
                case UIIndicatorType.Disease:
                    return diseaseIndicatorsPanelIcon;
                case UIIndicatorType.NoBuilders:
                    return noBuildersIndicatorsPanelIcon;
                case UIIndicatorType.Corpses:
                    return corpsesIndicatorsPanelIcon;
                case UIIndicatorType.Cold:
                    return coldIndicatorsPanelIcon;
                case UIIndicatorType.Hungry:
                    return hungryIndicatorsPanelIcon;
                case UIIndicatorType.NoPath:
                    return noPathIndicatorsPanelIcon;
                case UIIndicatorType.UnderAttack:
                    return underAttackIndicatorsPanelIcon;
                case UIIndicatorType.NoWoodForConsume:
                    return noWoodForConsumeIndicatorsPanelIcon;
                case UIIndicatorType.NoSpiritForConsume:
                    return noSpiritForConsumeIndicatorsPanelIcon;
                case UIIndicatorType.NoIronForConsume:
                    return noIronForConsumeIndicatorsPanelIcon;
                case UIIndicatorType.UndeadDisabled:
                    return undeadDisabledIndicatorsPanelIcon;
                case UIIndicatorType.DroughtAndPestilence:
                    return droughtAndPestilenceIndicatorsPanelIcon;
                case UIIndicatorType.SarangaRitualPause:
                    return sarangaRitualPauseIndicatorsPanelIcon;
                case UIIndicatorType.UndeadSpreader:
                    return undeadSpreaderIndicatorsPanelIcon;
                default:
                    // The interpolated message shows the enum value by name. An integer cast to
                    // the enum that matches no member prints as its number, for example 99.
                    throw new NotImplementedException($"Sprite for {type} not implemented");
            }
        }
        
        /// <summary>
        /// The building info panel counterpart, keyed by IndicatorType rather than UIIndicatorType.
        /// It maps 18 values, including StorageFull, FoodStorageFull and BonesStorageFull, which
        /// the UIIndicatorType method does not list. Unlisted values throw, and
        /// GameTextConfig.GetObjectAlertDescription covers the same 18 values, so the two must
        /// change together. Example: IndicatorType.NoPath returns noPathBuildingInfoIcon.
        /// </summary>
        public Sprite GetIndicatorInfoPanelSpriteType(IndicatorType type)
        {
            switch (type)
            {
                case IndicatorType.NoFood:
                    return noFoodHintBuildingInfoIcon;
                case IndicatorType.NoStone:
                    return noStoneHintBuildingInfoIcon;
                case IndicatorType.NoIron:
                    return noIronHintBuildingInfoIcon;
                case IndicatorType.StorageFull:
                    return storageFullHintBuildingInfoIcon;
                case IndicatorType.FoodStorageFull:
                    return foodStorageFullHintBuildingInfoIcon;
                case IndicatorType.Paused:
                    return pausedHintBuildingInfoIcon;
                case IndicatorType.NoTreesInRange:
                    return noTreesInRangeHintBuildingInfoIcon;
                case IndicatorType.NoBerriesInRange:
                    return noBerriesInRangeHintBuildingInfoIcon;
                case IndicatorType.CemeteryFull:
                    return cemeteryFullHintBuildingInfoIcon;
                case IndicatorType.NoBuilders:
                    return noBuildersBuildingInfoIcon;
                case IndicatorType.NoPath:
                    return noPathBuildingInfoIcon;
                case IndicatorType.NoWoodForConsume:
                    return noWoodForConsumeBuildingInfoIcon;
                case IndicatorType.NoSpiritForConsume:
                    return noSpiritForConsumeBuildingInfoIcon;
                case IndicatorType.NoIronForConsume:
                    return noIronForConsumeBuildingInfoIcon;
                case IndicatorType.BonesStorageFull:
                    return bonesStorageFullBuildingInfoIcon;
                case IndicatorType.UndeadDisabled:
                    return undeadDisabledBuildingInfoIcon;
                case IndicatorType.DroughtAndPestilence:
                    return droughtAndPestilenceBuildingInfoIcon;
                case IndicatorType.SarangaRitualPause:
                    return sarangaRitualPauseBuildingInfoIcon;
                default:
                    throw new NotImplementedException($"Sprite for {type} not implemented");
            }
        }
    }

    /// <summary>
    /// Serializable lets Unity store each entry inline in the owning asset's winSkins array. The
    /// class has no behaviour of its own: it pairs an end-screen type with a background sprite, a
    /// value icon and a string key.
    /// </summary>
    [Serializable]
    public class WinScreenSkins
    {
        public MissionConfiguration.MissionEndScreenType type;
        public Sprite backImage;
        public Sprite valueIcon;
        public string valueKey;
    }

    /// <summary>
    /// Stores hint containers for UIIndicatorType values and alert containers for IndicatorType
    /// values, with one switch lookup for each. It mirrors the two sprite lookups in UISettings.
    /// </summary>
    [Serializable]
    public class GameTextConfig
    {
        /// <summary>
        /// The hint fields serve GetHintTextsKey. Their order here differs from the case order
        /// there, which has no effect because each case names its field directly.
        /// </summary>
        public UIIndicatorHintText diseaseHintText;
        public UIIndicatorHintText homelessHintText;
        public UIIndicatorHintText noFoodHintText;
        public UIIndicatorHintText noTreesInRangeHintText;
        public UIIndicatorHintText noStoneHintText;
        public UIIndicatorHintText noIronHintText;
        public UIIndicatorHintText pausedHintText;
        public UIIndicatorHintText noBuildersHintText;
        public UIIndicatorHintText noBerriesInRangeHintText;
        public UIIndicatorHintText cemeteryFullHintText;
        public UIIndicatorHintText corpsesHintText;
        public UIIndicatorHintText coldHintText;
        public UIIndicatorHintText hungryHintText;
        public UIIndicatorHintText noPathHintText;
        public UIIndicatorHintText underAttackHintText;
        public UIIndicatorHintText noWoodForConsumeHintText;
        public UIIndicatorHintText noSpiritForConsumeHintText;
        public UIIndicatorHintText noIronForConsumeHintText;
        public UIIndicatorHintText undeadDisabledHintText;
        public UIIndicatorHintText droughtAndPestilenceHintText;
        public UIIndicatorHintText sarangaRitualPauseHintText;
        public UIIndicatorHintText undeadSpreaderHintText;
        /// <summary>
        /// Space(10f) adds a 10-pixel gap in the inspector between the hint fields and the alert
        /// fields and has no run-time effect.
        /// </summary>
        [Space(10f)]
        public UIIndicatorAlertText noFoodAlertText;
        public UIIndicatorAlertText noStoneAlertText;
        public UIIndicatorAlertText noIronAlertText;
        public UIIndicatorAlertText storageFullAlertText;
        public UIIndicatorAlertText foodStorageFullAlertText;
        public UIIndicatorAlertText pausedAlertText;
        public UIIndicatorAlertText noTreesInRangeAlertText;
        public UIIndicatorAlertText noBerriesInRangeAlertText;
        public UIIndicatorAlertText cemeteryFullAlertText;
        public UIIndicatorAlertText noBuildersAlertText;
        public UIIndicatorAlertText noPathAlertText;
        public UIIndicatorAlertText noWoodForConsumeAlertText;
        public UIIndicatorAlertText noSpiritForConsumeAlertText;
        public UIIndicatorAlertText noIronForConsumeAlertText;
        public UIIndicatorAlertText bonesStorageFullAlertText;
        /// <summary>
        /// Although these names end in FullAlertText, GetObjectAlertDescription returns this one
        /// for IndicatorType.UndeadDisabled and the next two for DroughtAndPestilence and
        /// SarangaRitualPause. Rename them only with FormerlySerializedAs, or saved texts are lost.
        /// </summary>
        public UIIndicatorAlertText undeadDisabledFullAlertText;
        public UIIndicatorAlertText droughtAndPestilenceFullAlertText;
        public UIIndicatorAlertText sarangaRitualPauseFullAlertText;
        
        /// <summary>
        /// Returns the hint container for a UIIndicatorType and covers the same 22 values as
        /// UISettings.GetIndicatorSpriteType, so one enum value finds both an icon and a hint.
        /// Unlisted values throw NotImplementedException. Example: UIIndicatorType.UnderAttack
        /// gives underAttackHintText here and underAttackIndicatorsPanelIcon there.
        /// </summary>
        public UIIndicatorHintText GetHintTextsKey(UIIndicatorType type)
        {
            switch (type)
            {
                case UIIndicatorType.NoFood:
                    return noFoodHintText;
                case UIIndicatorType.NoStone:
                    return noStoneHintText;
                case UIIndicatorType.NoIron:
                    return noIronHintText;
                case UIIndicatorType.Paused:
                    return pausedHintText;
                case UIIndicatorType.NoTreesInRange:
                    return noTreesInRangeHintText;
                case UIIndicatorType.NoBerriesInRange:
                    return noBerriesInRangeHintText;
                case UIIndicatorType.CemeteryFull:
                    return cemeteryFullHintText;
                case UIIndicatorType.Homeless:
                    return homelessHintText;
                case UIIndicatorType.Disease:
                    return diseaseHintText;
                case UIIndicatorType.NoBuilders:
                    return noBuildersHintText;
                case UIIndicatorType.Corpses:
                    return corpsesHintText;
                case UIIndicatorType.Cold:
                    return coldHintText;
                case UIIndicatorType.Hungry:
                    return hungryHintText;
                case UIIndicatorType.NoPath:
                    return noPathHintText;
                case UIIndicatorType.UnderAttack:
                    return underAttackHintText;
                case UIIndicatorType.NoWoodForConsume:
                    return noWoodForConsumeHintText;
                case UIIndicatorType.NoSpiritForConsume:
                    return noSpiritForConsumeHintText;
                case UIIndicatorType.NoIronForConsume:
                    return noIronForConsumeHintText;
                case UIIndicatorType.UndeadDisabled:
                    return undeadDisabledHintText;
                case UIIndicatorType.DroughtAndPestilence:
                    return droughtAndPestilenceHintText;
                case UIIndicatorType.SarangaRitualPause:
                    return sarangaRitualPauseHintText;
                case UIIndicatorType.UndeadSpreader:
                    return undeadSpreaderHintText;
                default:
                    throw new NotImplementedException($"Hint UIIndicatorHintText container for {type} not implemented");
            }
        }
        
        /// <summary>
        /// Returns the alert container for an IndicatorType and covers the same 18 values as
        /// UISettings.GetIndicatorInfoPanelSpriteType. Unlisted values throw. Example:
        /// IndicatorType.BonesStorageFull gives bonesStorageFullAlertText here and
        /// bonesStorageFullBuildingInfoIcon there.
        /// </summary>
        public UIIndicatorAlertText GetObjectAlertDescription(IndicatorType type)
        {
            switch (type)
            {
                case IndicatorType.NoFood:
                    return noFoodAlertText;
                case IndicatorType.NoStone:
                    return noStoneAlertText;
                case IndicatorType.NoIron:
                    return noIronAlertText;
                case IndicatorType.StorageFull:
                    return storageFullAlertText;
                case IndicatorType.FoodStorageFull:
                    return foodStorageFullAlertText;
                case IndicatorType.Paused:
                    return pausedAlertText;
                case IndicatorType.NoTreesInRange:
                    return noTreesInRangeAlertText;
                case IndicatorType.NoBerriesInRange:
                    return noBerriesInRangeAlertText;
                case IndicatorType.CemeteryFull:
                    return cemeteryFullAlertText;
                case IndicatorType.NoBuilders:
                    return noBuildersAlertText;
                case IndicatorType.NoPath:
                    return noPathAlertText;
                case IndicatorType.NoWoodForConsume:
                    return noWoodForConsumeAlertText;
                case IndicatorType.NoSpiritForConsume:
                    return noSpiritForConsumeAlertText;
                case IndicatorType.NoIronForConsume:
                    return noIronForConsumeAlertText;
                case IndicatorType.BonesStorageFull:
                    return bonesStorageFullAlertText;
                case IndicatorType.UndeadDisabled:
                    return undeadDisabledFullAlertText;
                case IndicatorType.DroughtAndPestilence:
                    return droughtAndPestilenceFullAlertText;
                case IndicatorType.SarangaRitualPause:
                    return sarangaRitualPauseFullAlertText;
                default:
                    throw new NotImplementedException($"Alert UIIndicatorHintText container for {type} not implemented");
            }
        }
    }
}
