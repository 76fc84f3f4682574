/*
 * Keeps a value-type ledger of game resource counts and checks, charges or credits them against a
 * PriceBaseData cost. ResourcesContainer holds the counts and does the per-field comparison,
 * subtraction and addition. ResourcesChangeTracker wraps two containers. One is a current
 * snapshot, loaded from the ECS resource singletons when it is built or refreshed through
 * UpdateToCurrent. The other is a separate set of refill amounts for five resources. Both types
 * are structs, so every change lands only in the variable the caller holds, and a tracker passed
 * or returned by value carries its own independent copy.
 */
using System;
using Unity.Entities;
using Components.RawComponents;
using Components.Structs;

namespace Utility
{
    /// <summary>
    /// Plain counters with no bounds, so nothing here stops a field from going negative or
    /// overflowing when it is set directly or credited.
    /// </summary>
    public struct ResourcesContainer
    {
        public int Wood;
        public int Stone;
        public int Iron;
        public int Food;
        public int Money;
        public int UnemployedCitizens;
        public int Souls;
        public int Bones;
        public int Spirit;
        public int Allowance;
        public int Spreader;

        /// <summary>
        /// Checks all eleven fields, including UnemployedCitizens, Allowance and Spreader, so a
        /// snapshot with only citizens left is not empty.
        /// </summary>
        public bool IsEmpty => Food == 0
                               && Wood == 0 && Stone == 0 && Iron == 0 && Money == 0
                               && Souls == 0 && UnemployedCitizens == 0
                               && Bones == 0
                               && Spirit == 0
                               && Allowance == 0
                               && Spreader == 0;

        /// <summary>
        /// Builds and returns a new container and leaves this one unchanged, so callers must assign
        /// the result. It adds every price field, including allowance, spreader and peoplePrice
        /// into UnemployedCitizens. For example, Wood 10 with woodPrice 3 gives Wood 13.
        /// </summary>
        public ResourcesContainer Increment(PriceBaseData priceBaseData)
        {
            var container = new ResourcesContainer
            {
                Wood = Wood + priceBaseData.woodPrice,
                Stone = Stone + priceBaseData.stonePrice,
                Iron = Iron + priceBaseData.ironPrice,
                Food = Food + priceBaseData.foodPrice,
                Money = Money + priceBaseData.moneyPrice,
                Souls = Souls + priceBaseData.soulsPrice,
                Bones = Bones + priceBaseData.bonesPrice,
                Spirit = Spirit + priceBaseData.spiritPrice,
                Allowance = Allowance + priceBaseData.allowancePrice,
                Spreader = Spreader + priceBaseData.spreaderPrice,
                UnemployedCitizens = UnemployedCitizens + priceBaseData.peoplePrice
            };

            return container;
        }

        /// <summary>
        /// Compares nine fields, each needing a count at or above its price. Allowance and Spreader
        /// are not compared. For example, Stone 4 with stonePrice 5 returns false even if
        /// everything else is covered.
        /// </summary>
        public bool Enough(PriceBaseData priceBaseData)
        {
            // Reads from a local copy only; nothing is written back.
            var container = this;

            return container.Wood >= priceBaseData.woodPrice
                   && container.Stone >= priceBaseData.stonePrice
                   && container.Iron >= priceBaseData.ironPrice
                   && container.Food >= priceBaseData.foodPrice
                   && container.Money >= priceBaseData.moneyPrice
                   && container.Souls >= priceBaseData.soulsPrice
                   && container.Bones >= priceBaseData.bonesPrice
                   && container.Spirit >= priceBaseData.spiritPrice
                   && !(container.UnemployedCitizens < priceBaseData.peoplePrice);
        }

        /// <summary>
        /// All-or-nothing: when Enough fails, no field changes. Otherwise it subtracts the same
        /// nine fields in place, so it only affects the container variable it is called on.
        /// </summary>
        public bool Spent(PriceBaseData priceBaseData)
        {
            if (Enough(priceBaseData) == false)
            {
                return false;
            }

            Wood -= priceBaseData.woodPrice;
            Stone -= priceBaseData.stonePrice;
            Iron -= priceBaseData.ironPrice;
            Food -= priceBaseData.foodPrice;
            Money -= priceBaseData.moneyPrice;
            Souls -= priceBaseData.soulsPrice;
            Bones -= priceBaseData.bonesPrice;
            Spirit -= priceBaseData.spiritPrice;
            UnemployedCitizens -= priceBaseData.peoplePrice;
            return true;
        }

        /// <summary>
        /// Maps the eight spendable resource types to their counts as float. Any other type, such
        /// as one for citizens, throws ArgumentOutOfRangeException.
        /// </summary>
        public float GetValueByType(EnumsStorage.ResourceType type)
        {
            switch (type)
            {
                case EnumsStorage.ResourceType.Food: return Food;
                case EnumsStorage.ResourceType.Wood: return Wood;
                case EnumsStorage.ResourceType.Stone: return Stone;
                case EnumsStorage.ResourceType.Iron: return Iron;
                case EnumsStorage.ResourceType.Money: return Money;
                case EnumsStorage.ResourceType.Souls: return Souls;
                case EnumsStorage.ResourceType.Bones: return Bones;
                case EnumsStorage.ResourceType.Spirit: return Spirit;
                default: throw new ArgumentOutOfRangeException(nameof(type), type, null);
            }
        }
    }

    //With this tracker can update it in different places, but these changes will be applied all at once at a "single point"
    public struct ResourcesChangeTracker
    {
        /// <summary>
        /// Mutable snapshot that all the public getters, setters and spend/add calls work on.
        /// Because it is a non-readonly field, calls like Spent change it in place.
        /// </summary>
        private ResourcesContainer _currentResources;
        private ResourcesContainer _resourcesRefill; //Only Food, Wood, Stone, Iron and Bones will be here

        /// <summary>
        /// Each property reads and overwrites the matching field of the current snapshot directly,
        /// with no validation.
        /// </summary>
        public int Wood
        {
            get => _currentResources.Wood;
            set => _currentResources.Wood = value;
        }

        public int Stone
        {
            get => _currentResources.Stone;
            set => _currentResources.Stone = value;
        }

        public int Iron
        {
            get => _currentResources.Iron;
            set => _currentResources.Iron = value;
        }

        public int Food
        {
            get => _currentResources.Food;
            set => _currentResources.Food = value;
        }

        public int Money
        {
            get => _currentResources.Money;
            set => _currentResources.Money = value;
        }

        public int Souls
        {
            get => _currentResources.Souls;
            set => _currentResources.Souls = value;
        }

        public int Bones
        {
            get => _currentResources.Bones;
            set => _currentResources.Bones = value;
        }

        public int Spirit
        {
            get => _currentResources.Spirit;
            set => _currentResources.Spirit = value;
        }

        /// <summary>
        /// True only when all eleven current fields are zero, including unemployed citizens,
        /// allowance and spreader.
        /// </summary>
        public bool IsEmptyCurrent => _currentResources.IsEmpty;

        /// <summary>
        /// Only these five setters write to the refill container, so its other fields stay zero
        /// from construction.
        /// </summary>
        public int WoodToRefill
        {
            get => _resourcesRefill.Wood;
            set => _resourcesRefill.Wood = value;
        }

        public int StoneToRefill
        {
            get => _resourcesRefill.Stone;
            set => _resourcesRefill.Stone = value;
        }

        public int IronToRefill
        {
            get => _resourcesRefill.Iron;
            set => _resourcesRefill.Iron = value;
        }

        public int FoodToRefill
        {
            get => _resourcesRefill.Food;
            set => _resourcesRefill.Food = value;
        }

        public int BonesToRefill
        {
            get => _resourcesRefill.Bones;
            set => _resourcesRefill.Bones = value;
        }

        /// <summary>
        /// Since only five refill fields can ever be non-zero, this is true exactly when those five
        /// are zero, for example right after ClearRefill.
        /// </summary>
        public bool IsEmptyToRefill => _resourcesRefill.IsEmpty;

        public ResourcesChangeTracker(SystemBase system, int unemployedCitizens = 0)
        {
            // Zero-initialises every field, including the whole refill container, before any
            // member is used inside the struct constructor.
            this = new ResourcesChangeTracker();
            _currentResources.UnemployedCitizens = unemployedCitizens;
            // The load sets only the eight resource counts, so the unemployed value set just
            // before survives. Allowance and Spreader start at zero. Each GetSingleton call needs
            // exactly one entity with that component, as Unity Entities requires.
            UpdateToCurrentResourcesViaSystem(system);
        }

        /// <summary>
        /// Checks by subtraction. For example, Food 5 with requiredAmount 7 gives -2 and returns
        /// false, while requiredAmount 5 gives 0 and returns true. Types outside the eight listed
        /// throw.
        /// </summary>
        public bool EnoughCurrentByType(EnumsStorage.ResourceType type, int requiredAmount)
        {
            switch (type)
            {
                case EnumsStorage.ResourceType.Food: return _currentResources.Food - requiredAmount >= 0;
                case EnumsStorage.ResourceType.Wood: return _currentResources.Wood - requiredAmount >= 0;
                case EnumsStorage.ResourceType.Stone: return _currentResources.Stone - requiredAmount >= 0;
                case EnumsStorage.ResourceType.Iron: return _currentResources.Iron - requiredAmount >= 0;
                case EnumsStorage.ResourceType.Money: return _currentResources.Money - requiredAmount >= 0;
                case EnumsStorage.ResourceType.Souls: return _currentResources.Souls - requiredAmount >= 0;
                case EnumsStorage.ResourceType.Bones: return _currentResources.Bones - requiredAmount >= 0;
                case EnumsStorage.ResourceType.Spirit: return _currentResources.Spirit - requiredAmount >= 0;
                default: throw new System.Exception(
                    "Only Food, Wood, Stone, Iron, Money and Souls allowed for that method!");
            }
        }

        /// <summary>
        /// Adds with no upper limit. A negative amount lowers the count, and unlisted types throw
        /// before anything changes.
        /// </summary>
        public void AddCurrentByType(EnumsStorage.ResourceType type, int increaseAmount)
        {
            switch (type)
            {
                case EnumsStorage.ResourceType.Food: _currentResources.Food += increaseAmount;
                    break;
                case EnumsStorage.ResourceType.Wood: _currentResources.Wood += increaseAmount;
                    break;
                case EnumsStorage.ResourceType.Stone: _currentResources.Stone += increaseAmount;
                    break;
                case EnumsStorage.ResourceType.Iron: _currentResources.Iron += increaseAmount;
                    break;
                case EnumsStorage.ResourceType.Money: _currentResources.Money += increaseAmount;
                    break;
                case EnumsStorage.ResourceType.Souls: _currentResources.Souls += increaseAmount;
                    break;
                case EnumsStorage.ResourceType.Bones: _currentResources.Bones += increaseAmount;
                    break;
                case EnumsStorage.ResourceType.Spirit: _currentResources.Spirit += increaseAmount;
                    break;
                default: throw new System.Exception(
                    "Only Food, Wood, Stone, Iron, Money, Souls, Bones, Spirit allowed for that method!");
            }
        }

        /// <summary>
        /// Subtracts without checking Enough first, so the count can go negative. Call
        /// EnoughCurrentByType beforehand when that must not happen.
        /// </summary>
        public void SpentCurrentByType(EnumsStorage.ResourceType type, int decreaseAmount)
        {
            switch (type)
            {
                case EnumsStorage.ResourceType.Food: _currentResources.Food -= decreaseAmount;
                    break;
                case EnumsStorage.ResourceType.Wood: _currentResources.Wood -= decreaseAmount;
                    break;
                case EnumsStorage.ResourceType.Stone: _currentResources.Stone -= decreaseAmount;
                    break;
                case EnumsStorage.ResourceType.Iron: _currentResources.Iron -= decreaseAmount;
                    break;
                case EnumsStorage.ResourceType.Money: _currentResources.Money -= decreaseAmount;
                    break;
                case EnumsStorage.ResourceType.Souls: _currentResources.Souls -= decreaseAmount;
                    break;
                case EnumsStorage.ResourceType.Bones: _currentResources.Bones -= decreaseAmount;
                    break;
                case EnumsStorage.ResourceType.Spirit: _currentResources.Spirit -= decreaseAmount;
                    break;
                default: throw new System.Exception(
                    "Only Food, Wood, Stone, Iron, Money and Souls allowed for that method!");
            }
        }

        /// <summary>
        /// Resets the five writable refill fields, which leaves IsEmptyToRefill true. The current
        /// snapshot is not touched.
        /// </summary>
        public void ClearRefill()
        {
            WoodToRefill = 0;
            StoneToRefill = 0;
            IronToRefill = 0;
            FoodToRefill = 0;
            BonesToRefill = 0;
        }

        /// <summary>
        /// Delegates to the snapshot's nine-field check, so allowance and spreader never block a
        /// purchase here.
        /// </summary>
        public bool Enough(PriceBaseData priceBaseData)
        {
            return _currentResources.Enough(priceBaseData);
        }

        /// <summary>
        /// Together with AddToCurrent and the constructor, this is the only way the tracker changes
        /// the unemployed count.
        /// </summary>
        public void SetUnemployed(int unemployedCitizens)
        {
            _currentResources.UnemployedCitizens = unemployedCitizens;
        }

        public void SetAllowance(int allowedAllowance)
        {
            _currentResources.Allowance = allowedAllowance;
        }

        public void SetSpreader(int spreader)
        {
            _currentResources.Spreader = spreader;
        }

        /// <summary>
        /// Changes the snapshot only when the whole price is affordable. The return value tells
        /// whether the charge was made.
        /// </summary>
        public bool SpentCurrent(PriceBaseData priceBaseData)
        {
            return _currentResources.Spent(priceBaseData);
        }

        /// <summary>
        /// Reassignment is required because Increment returns a new container rather than changing
        /// the field.
        /// </summary>
        public void AddToCurrent(PriceBaseData priceBaseData)
        {
            _currentResources = _currentResources.Increment(priceBaseData);
        }

        /// <summary>
        /// Overwrites the eight resource counts from the given components. Unemployed citizens,
        /// allowance, spreader and all refill amounts keep their values.
        /// </summary>
        public void UpdateToCurrent(CurrentWood wood, CurrentStone stone, CurrentIron iron, CurrentFood food,
            CurrentMoney money, CurrentSouls souls, CurrentBones bones, CurrentSpirit spirit)
        {
            _currentResources.Wood = wood.CurrentAmount();
            _currentResources.Stone = stone.CurrentAmount();
            _currentResources.Iron = iron.CurrentAmount();
            _currentResources.Food = food.CurrentAmount();
            _currentResources.Money = money.CurrentAmount();
            _currentResources.Souls = souls.CurrentAmount();
            _currentResources.Bones = bones.CurrentAmount();
            _currentResources.Spirit = spirit.CurrentAmount();
        }

        /// <summary>
        /// Fills the same eight fields as UpdateToCurrent, but reads them from the system's
        /// singletons instead of from passed-in components.
        /// </summary>
        private void UpdateToCurrentResourcesViaSystem(SystemBase system)
        {
            _currentResources.Food = system.GetSingleton<CurrentFood>().CurrentAmount();
            _currentResources.Wood = system.GetSingleton<CurrentWood>().CurrentAmount();
            _currentResources.Stone = system.GetSingleton<CurrentStone>().CurrentAmount();
            _currentResources.Iron = system.GetSingleton<CurrentIron>().CurrentAmount();
            _currentResources.Money = system.GetSingleton<CurrentMoney>().CurrentAmount();
            _currentResources.Souls = system.GetSingleton<CurrentSouls>().CurrentAmount();
            _currentResources.Bones = system.GetSingleton<CurrentBones>().CurrentAmount();
            _currentResources.Spirit = system.GetSingleton<CurrentSpirit>().CurrentAmount();
        }
    }
}
