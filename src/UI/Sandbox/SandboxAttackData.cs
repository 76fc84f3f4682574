/*
 * Builds, stores and restores sandbox enemy attacks. QuickWaveAttackData turns a few numbers
 * (factions, enemy count, average power, sides) into a random SandboxWave. It does this by
 * matching a per-enemy power budget against the configured power groups, and GetFromWave estimates
 * those numbers back from an existing wave. AttackData pairs a wave with its optional quick
 * settings, and SandboxAttackSet collects attacks built from a WavesConfig or loaded from a save.
 * Loading regenerates a quick attack's wave and keeps only its stored spawn time and wave id, so a
 * reloaded quick attack gets a new random unit mix.
 */
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using Systems;
using Systems.GameStateSystems;
using UI.HelpersStorage;
using ScriptableObjectDefinitions.ConfigOverrides;
using Utility;
using ScriptableObjectDefinitions;
using Components.SingletonComponents;
using UnitFaction = Utility.EnumsStorage.UnitFaction;

namespace UI.Sandbox
{
    /// <summary>
    /// Compact description of a random attack; GetWaveData expands it into concrete units and
    /// GetFromWave derives it from a wave.
    /// </summary>
    [System.Serializable]
    public struct QuickWaveAttackData
    {
        public UnitFaction[] factions;
        public int enemyCount;
        public int enemyPower;
        public int attackSides;

        /// <summary>
        /// Returns the configured power groups restricted to units of the chosen factions, each
        /// keeping its group's power. The first list holds every matching unit; the second removes
        /// special units and drops groups that end up empty.
        /// </summary>
        public (List<UnitGroup>, List<UnitGroup>) GetGroups()
        {
            UnitFaction[] fact = this.factions;

            IEnumerable<SandboxUnitDefinition[]> availableFactionUnitsArmies = GameState.DefaultSettings.сommonConfiguration.globalSandboxConfig.availableEnemyArmy
                .Where(a => fact.Contains(a.faction)).Select(u => u.units);
            
            HashSet<int> enemiesIds = new();

            // Union of prefab ids from every available army whose faction is selected; an id found
            // in several armies appears once in the set.
            enemiesIds = availableFactionUnitsArmies.Aggregate(enemiesIds, (current, army) => 
                current.Union(army.Select(a => a.prefabId)).ToHashSet());

            List<UnitGroup> groupsWithCountFactors = new();
            List<UnitGroup> groupsWithoutSpecial = new();

            foreach (var group in GameState.DefaultSettings.сommonConfiguration.enemyPowerConfig.groups)
            {
                List<UnitGroupItem> groups = group.units.Where(u => enemiesIds.Contains(u.id)).ToList();

                // l is read once, so only the original items are expanded, not the copies appended
                // inside the loop.
                for (int u = 0, l = groups.Count; u < l; u++)
                {
                    // Each item stays and gains at least one copy holding only its id, e.g.
                    // countFactor 3 yields four entries and 0 or less yields two; the uniform pick
                    // in GetWaveData then favours higher factors.
                    int clampedCount = Mathf.Clamp(groups[u].countFactor, 1, int.MaxValue);

                    for (int i = 0; i < clampedCount; i++)
                    {
                        groups.Add(new UnitGroupItem { id = groups[u].id });
                    }
                    

                }

                // A group with no units of the chosen factions is left out of the first list.
                if (groups.Count > 0)
                {
                    groupsWithCountFactors.Add(new UnitGroup { units = groups.ToArray(), power = group.power });
                }
                var noSpecial = groups.Where(u => !GameState.IsUnitSpecial(u.id)).ToArray();

                if (noSpecial.Length == 0)
                {
                    continue;
                }
                groupsWithoutSpecial.Add(new UnitGroup { units = noSpecial, power = group.power });
            }
            return (groupsWithCountFactors, groupsWithoutSpecial);
        }

        /// <summary>
        /// Splits enemyCount * enemyPower, capped at 2,500,000, into enemyCount random per-enemy
        /// powers. For each enemy it adds one unit from the group whose power is nearest to the
        /// rolled value. Units go to a randomly chosen side list, and empty sides are removed at
        /// the end.
        /// </summary>
        public SandboxWave GetWaveData()
        {
            int powerDifference;
            List<List<WaveUnitsData>> enemies = new();
            // Decremented for each special unit placed; once it reaches zero, only groups without
            // specials are used.
            int enemiesSpecialLimit = GameState.DefaultSettings.сommonConfiguration.globalSandboxConfig.maxEnemySpecialsUnits;
            
            for (int i = 0; i < this.attackSides; i++)
            {
                enemies.Add(new());
            }
            var (groupsWithCountFactors, groupsWithoutSpecial) = GetGroups();
            float minPowerFactor = GameState.DefaultSettings.сommonConfiguration.enemyPowerConfig.GetCoeffsByPower(this.enemyPower).Item1;
            float maxPowerFactor= GameState.DefaultSettings.сommonConfiguration.enemyPowerConfig.GetCoeffsByPower(this.enemyPower).Item2;
            // Total power budget; it stays at least 1 even when count or power is zero.
            float allSpawnPower = Mathf.Clamp(this.enemyCount * this.enemyPower, 1, 2500000);

            int remainCount = this.enemyCount;

            // Per-enemy band, scaled by the coefficients for this power, floored at 1 and capped
            // at 100.
            float minPower = Mathf.Max(minPowerFactor * this.enemyPower, 1f);
            float maxPower = Mathf.Min(maxPowerFactor * this.enemyPower, 100f);
            
            if (groupsWithCountFactors.Count > 0)
            {
                for (int i = 0; i < this.enemyCount; i++)
                {
                    // The bounds keep what is left reachable by the remaining enemies. Example: 3
                    // enemies of power 10 with coefficients 0.5 and 2 give budget 30 and band
                    // 5..20. The first roll is in 5..20, say 18. With 12 left for 2 enemies the
                    // range becomes 5..7, say 6, and the last enemy gets exactly 6, totalling 30.
                    int maxPossiblePower = Mathf.FloorToInt(Mathf.Min(maxPower, allSpawnPower - minPower * (remainCount - 1)));
                    int minPossiblePower = Mathf.CeilToInt(Mathf.Max(minPower, allSpawnPower - maxPower * (remainCount - 1)));

                    // The integer overload excludes the upper bound, hence the +1.
                    powerDifference = Random.Range(minPossiblePower, maxPossiblePower + 1);

                    List<UnitGroup> targetGroup = enemiesSpecialLimit > 0 ? groupsWithCountFactors : groupsWithoutSpecial;
                    if (targetGroup.Count == 0)
                    {
                        Debug.LogWarning($"Has no group of units!");
                        // Stops placing further enemies, so the wave may hold fewer than
                        // enemyCount units.
                        break;
                    }

                    // Keeps the group whose power is nearest the rolled value; on a tie the later
                    // group wins because the comparison is strict.
                    UnitGroup checkingGroup = targetGroup.Aggregate((g1, g2) => Mathf.Abs(powerDifference - g1.power) < Mathf.Abs(powerDifference - g2.power) ? g1 : g2);

                    int selectedUnitId = checkingGroup.units[UnityEngine.Random.Range(0, checkingGroup.units.Length)].id;
                    bool isSpecial = GameState.IsUnitSpecial(selectedUnitId);

                    var enemy = enemies[UnityEngine.Random.Range(0, enemies.Count)];

                    bool existsResult = false;

                    // Merges repeats of the same prefab on one side into a single entry with a
                    // higher count.
                    for (int ei = 0; ei < enemy.Count; ei++)
                    {
                        if (enemy[ei].prefab == selectedUnitId)
                        {
                            enemy[ei] = new WaveUnitsData { prefab = selectedUnitId, count = enemy[ei].count + 1 };
                            if (isSpecial)
                            {
                                enemiesSpecialLimit--;
                            }
                            existsResult = true;
                            break;
                        }
                    }

                    if (!existsResult)
                    {
                        enemy.Add(new WaveUnitsData { prefab = selectedUnitId, count = 1 });
                        if (isSpecial)
                        {
                            enemiesSpecialLimit--;
                        }
                    }

                    allSpawnPower -= powerDifference;
                    remainCount--;
                }
            }

            // Component ids are assigned after removal, so they run from 1 without gaps; every
            // component uses the random spawn side.
            enemies.RemoveAll(s => s.Count == 0);
            return new SandboxWave
            {
                waveComponents = enemies.Select((units, i) => new SandboxWaveComponent
                {
                    waveComponentId = i + 1,
                    spawnSide = ScriptableObjectDefinitions.WaveSide.Random,
                    unitsInWave = units.ToArray()
                })
                .ToArray()
            };
        }

        /// <summary>
        /// Estimates quick settings from a wave: total unit count and average power per unit from
        /// the configured power per prefab. It also collects the factions of the armies containing
        /// each prefab and counts distinct spawn sides.
        /// </summary>
        public static QuickWaveAttackData GetFromWave(SandboxWave wave)
        {
            int count = 0;
            int power = 0;
            HashSet<UnitFaction> factions = new();
            foreach (var waveComponent in wave.waveComponents)
            {
                foreach (var unit in waveComponent.unitsInWave)
                {
                    count += unit.count;

                    power += Systems.GameStateSystems.GameState.DefaultSettings.сommonConfiguration.enemyPowerConfig.powerIdTuples
                        .FirstOrDefault(t => t.id == unit.prefab).power * unit.count;

                    // Every prefab must belong to some available army, since First throws when
                    // nothing matches.
                    factions.Add(GameState.DefaultSettings.сommonConfiguration.globalSandboxConfig.availableEnemyArmy
                        .First(a => a.units.Any(u => u.prefabId == unit.prefab)).faction);
                }
            }

            return new QuickWaveAttackData
            {
                enemyCount = count,
                enemyPower = power / Mathf.Clamp(count, 1, int.MaxValue),
                factions = factions.ToArray(),
                attackSides = wave.waveComponents.Length == 1 ? 1 : wave.waveComponents.Select(c => c.spawnSide).Distinct().Count()
            };
        }
    }

    [System.Serializable]
    public struct AttackData
    {
        public SandboxWave wave;
        public SandboxWave? startWave;
        public QuickWaveAttackData? quickData;
        public bool isChanged;

        /// <summary>
        /// An attack without quick settings is one whose wave is edited directly.
        /// </summary>
        public bool IsAdvanced => !this.quickData.HasValue;

        public float WaveTime => this.wave.spawnTime;

        public AttackData(QuickWaveAttackData quickData)
        {
            this.wave = new SandboxWave();
            this.quickData = quickData;
            this.isChanged = false;
            this.startWave = null;
        }

        /// <summary>
        /// Only quickData and wave are persisted; startWave and isChanged are not.
        /// </summary>
        public SandboxAttackSetSaved.AttackDataSaved Save() => new SandboxAttackSetSaved.AttackDataSaved
        {
            quickData = this.quickData,
            wave = this.wave
        };
    }

    [System.Serializable]
    public struct SandboxAttackSet
    {
        public AttackData[] attacks;
        public bool repeatLast;
        public float repeatInterval;
        public AttackData? lastAttack;
        public int lastAttackIndex;

        /// <summary>
        /// Starts with no attacks and lastAttackIndex set to -1 rather than the default 0.
        /// </summary>
        public static SandboxAttackSet Empty => new SandboxAttackSet
        {
            attacks = System.Array.Empty<AttackData>(),
            lastAttackIndex = -1
        };

        /// <summary>
        /// Copies each configured wave into an attack whose startWave equals the wave. In infinite
        /// mode, a wave already in the past is moved forward by whole repeat intervals to its next
        /// occurrence.
        /// </summary>
        public static SandboxAttackSet FromConfig(WavesConfig config)
        {
            var attacks = new List<AttackData>();

            float repeatInterval = 0f;
            for (int i = 0; i < config.waves.Length; i++)
            {
                var wave = new SandboxWave(config.waves[i]);

                if (config.waveCounterMode == WavesMode.Infinite
                    && wave.repeatInterval > 0)
                {
                    // Example: spawn time 100, interval 50 and elapsed time 230 step through 150,
                    // 200, 250. The positive-interval check keeps this loop finite.
                    while (wave.spawnTime < GameState.CommonState.elapsedTime)
                    {
                        wave.spawnTime += wave.repeatInterval;
                    }
                }

                attacks.Add(new AttackData
                {
                    wave = wave,
                    startWave = wave
                });

                // The set's repeat interval comes from the last configured wave; repeatLast is on
                // only in infinite mode.
                if (i == config.waves.Length - 1)
                {
                    repeatInterval = wave.repeatInterval;
                }
            }
            return new SandboxAttackSet
            {
                attacks = attacks.ToArray(),
                repeatLast = config.waveCounterMode == WavesMode.Infinite,
                repeatInterval = repeatInterval,
            };
        }

        public SandboxAttackSetSaved Save() => new SandboxAttackSetSaved
        {
            attacks = this.attacks.Select(a => a.Save()).ToArray(),
            repeatLast = this.repeatLast,
            repeatInterval = this.repeatInterval,
            lastAttack = this.lastAttack != null ? this.lastAttack.Value.Save() : null,
            lastAttackIndex = this.lastAttackIndex
        };
    }

    [System.Serializable]
    public struct SandboxAttackSetSaved
    {
        public AttackDataSaved[] attacks;
        public bool repeatLast;
        public float repeatInterval;
        public AttackDataSaved? lastAttack;
        public int lastAttackIndex;

        [System.Serializable]
        public struct AttackDataSaved
        {
            public SandboxWave wave;
            public QuickWaveAttackData? quickData;

            public AttackData Load()
            {
                // With quick settings the wave is regenerated randomly, so its units can differ
                // from the saved ones.
                SandboxWave calculatedWave = quickData?.GetWaveData() ?? this.wave;
                // GetWaveData leaves spawn time and id at their defaults, so both are restored
                // from the stored wave; its other fields keep the generated values.
                calculatedWave.spawnTime = this.wave.spawnTime;
                calculatedWave.waveId = this.wave.waveId;
                return new AttackData()
                {
                    quickData = this.quickData,
                    wave = calculatedWave,
                };
            }
        }

        /// <summary>
        /// Rebuilds each attack and the optional last attack through AttackDataSaved.Load, so quick
        /// attacks are regenerated here too.
        /// </summary>
        public SandboxAttackSet Load()
        {
            SandboxAttackSet attackSet = new SandboxAttackSet();
            attackSet.attacks = this.attacks.Select(a => a.Load()).ToArray();
            attackSet.repeatLast = this.repeatLast;
            attackSet.repeatInterval = this.repeatInterval;
            
            attackSet.lastAttack = this.lastAttack?.Load();

            attackSet.lastAttackIndex = this.lastAttackIndex;
            return attackSet;
        }
    }

    [System.Serializable]
    public struct SandboxWave
    {
        public int waveId;
        public float spawnTime;
        public RepeatType repeatMode;
        public float repeatInterval;
        public HealthIncreaseMode increaseHealthMode;
        public int increaseHealthInterval;
        public SandboxWaveComponent[] waveComponents;

        public SandboxWave(ScriptableObjectDefinitions.Wave wave)
        {
            waveId = wave.waveId;
            spawnTime = wave.spawnTime;
            repeatMode = wave.repeatMode;
            repeatInterval = wave.repeatInterval;
            increaseHealthMode = wave.increaseHealthMode;
            increaseHealthInterval = wave.increaseHealthInterval;
            // Each config component is converted to a SandboxWaveComponent.
            waveComponents = wave.waveComponents
                .Select(c => new SandboxWaveComponent(c))
                .ToArray();
        }
    }

    [System.Serializable]
    public struct SandboxWaveComponent
    {
        public int waveComponentId;
        public WaveSide spawnSide;
        public WaveUnitsData[] unitsInWave;

        public SandboxWaveComponent(ScriptableObjectDefinitions.WaveComponent waveComponent)
        {
            waveComponentId = waveComponent.waveComponentId;
            spawnSide = waveComponent.spawnSide;
            // The array reference is assigned, not copied, so this component and the config
            // component share the same elements.
            unitsInWave = waveComponent.unitsInWave;
        }
    }
}
