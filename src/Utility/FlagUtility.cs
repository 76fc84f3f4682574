/*
 * Bit-flag operations on enums through a converter struct that maps each enum value to an int and
 * back. `FlagUtility` is stateless: each call converts its arguments, combines them as ints and
 * converts the result back. `FlagWrapper` instead keeps the combined flags as an int and updates
 * it in place. Both concrete converters cast through byte, so only the low eight bits survive a
 * round trip.
 */
using System;
using System.Runtime.CompilerServices;
using Unity.Mathematics;

namespace Utility
{
    public struct FlagUtility<TFlag, TConverter>
        where TFlag : struct, Enum
        where TConverter : struct, InterfacesStorage.IFlagConverter<TFlag>
    {
        private TConverter _converter;

        private FlagUtility(TConverter converter)
        {
            this._converter = converter;
        }

        /// <summary>
        /// Builds the utility with a default-constructed converter.
        /// </summary>
        public static FlagUtility<TFlag, TConverter> Create()
            => new(new());
        
        /// <summary>
        /// True when the converted value is positive, meaning at least one flag is set.
        /// </summary>
        public bool Any(TFlag flag) => _converter.Convert(flag) > 0;

        public bool EqualFlag(TFlag flag, TFlag comparer)
        {
            var flagValue = _converter.Convert(flag);
            var comparerValue = _converter.Convert(comparer);
            
            return flagValue == comparerValue;
        }

        /// <summary>
        /// True only when every bit of `comparer` is present in `flag`. An empty comparer therefore
        /// always matches.
        /// </summary>
        public bool HasFlag(TFlag flag, TFlag comparer)
        {
            var flagValue = _converter.Convert(flag);
            var comparerValue = _converter.Convert(comparer);
            
            return (flagValue & comparerValue) == comparerValue;
        }

        /// <summary>
        /// True when any bit of `comparer` is present in `flag`.
        /// </summary>
        public bool HasAnyFlag(TFlag flag, TFlag comparer)
        {
            var flagValue = _converter.Convert(flag);
            var comparerValue = _converter.Convert(comparer);
            
            return (flagValue & comparerValue) > 0;
        }

        public void Add(ref TFlag flag, TFlag add)
        {
            var flagValue = _converter.Convert(flag);
            var addValue = _converter.Convert(add);

            // Combines the bits, then converts back through the converter. For example, 1 | 4
            // gives 5.
            flag = _converter.Convert(flagValue | addValue);
        }

        public void Remove(ref TFlag flag, TFlag remove)
        {
            var flagValue = _converter.Convert(flag);
            var removeValue = _converter.Convert(remove);

            // Clears every bit of `remove`: 7 with 2 removed gives 5.
            flag = _converter.Convert(flagValue & ~removeValue);
        }
    }

    /// <summary>
    /// Holds the flags as a raw int. The constructor creates a default converter; a
    /// default-initialised wrapper starts at 0 with a default converter too.
    /// </summary>
    public struct FlagWrapper<TFlag, TConverter>
        where TFlag : struct, Enum
        where TConverter : struct, InterfacesStorage.IFlagConverter<TFlag>
    {
        private int _value;
        private TConverter _converter;

        public int Value => _value;
        
        public FlagWrapper(int value)
        {
            _value = value;
            _converter = new();
        }

        public bool Any() => _value > 0;

        public bool Equal(TFlag flag)
        {
            var flagValue = _converter.Convert(flag);
            
            return _value == flagValue;
        }

        public bool Has(TFlag flag)
        {
            var flagValue = _converter.Convert(flag);
            
            // Matches when any bit of the flag is set, not necessarily all of them.
            return (_value & flagValue) > 0;
        }

        public void Add(TFlag flag)
        {
            var flagValue = _converter.Convert(flag);

            _value |= flagValue;
        }

        public void Remove(TFlag flag)
        {
            var flagValue = _converter.Convert(flag);

            _value &= ~flagValue;
        }
    }

    public struct ConstructionCellTypeConverter : InterfacesStorage.IFlagConverter<EnumsStorage.ConstructionCellType>
    {
        /// <summary>
        /// Casting through byte keeps only the low eight bits, so converting the int 256 back
        /// yields 0.
        /// </summary>
        public int Convert(EnumsStorage.ConstructionCellType flag) => (byte)flag;
        public EnumsStorage.ConstructionCellType Convert(int flag) => (EnumsStorage.ConstructionCellType)(byte)flag;
    }

    public struct ResourceTypeConverter : InterfacesStorage.IFlagConverter<EnumsStorage.ResourceType>
    {
        public int Convert(EnumsStorage.ResourceType flag) => (byte)flag;
        public EnumsStorage.ResourceType Convert(int flag) => (EnumsStorage.ResourceType)(byte)flag;
    }
}
