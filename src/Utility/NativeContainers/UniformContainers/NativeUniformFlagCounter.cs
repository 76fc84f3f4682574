/*
 * Counts occurrences per enum flag by converting each flag with TConverter to an index in a
 * wrapped UnsafeUniformCounter. Every method converts first and then forwards to the counter, so
 * the converter decides which slot a flag uses. Create sizes the counter from the number of names
 * the enum declares. AsConcurrent hands copies of the converter and the counter value to a
 * Concurrent struct that uses the atomic counter operations.
 */
using System;
using Attributes;
using Unity.Collections;
using Unity.Collections.LowLevel.Unsafe;
using Utility.InterfacesStorage;

namespace Utility.NativeContainers.UniformContainers
{
    [NativeContainer]
    public struct NativeUniformFlagCounter<T, TConverter> : IDisposable where T : struct, Enum where TConverter : struct, IFlagConverter<T> 
    {
        private Allocator _allocator;
        /// <summary>
        /// Built with new TConverter(), so it holds only the state its default construction gives
        /// it.
        /// </summary>
        private TConverter _converter;
        
        private UnsafeUniformCounter _uniformCounter;

        public bool IsCreated { get { return _uniformCounter.IsCreated; } }

        public int Length { get { return _uniformCounter.Length; } }

        public NativeUniformFlagCounter(int length, Allocator allocator)
        {
            _allocator = allocator;
            _converter = new TConverter();            
            
            _uniformCounter = UnsafeUniformCounter.CreateInternal(length, _allocator);
        }

        public static NativeUniformFlagCounter<T, TConverter> Create(Allocator allocator)
        {
            // Enum.GetNames counts every declared name, aliases included; e.g. an enum naming
            // None, A and B gives length 3. Converted flags are then used as indexes, so they need
            // to fall within 0 to 2.
            return new NativeUniformFlagCounter<T, TConverter>(Enum.GetNames(typeof(T)).Length, allocator);
        }
        
        public void Dispose()
        {
            UnsafeUniformCounter.Destroy(ref _uniformCounter, _allocator);
            _allocator = Allocator.None;
        }

        public int Increment(T flag)
        {
            // The converter turns the flag into the counter index; the same flag always goes to
            // the same slot as long as the converter maps it the same way.
            int convertedFlag = _converter.Convert(flag);
            return _uniformCounter.Increment(convertedFlag);
        }

        public int Decrement(T flag)
        {
            int convertedFlag = _converter.Convert(flag);
            return _uniformCounter.Decrement(convertedFlag);
        }

        public int Get(T flag)
        {
            int convertedFlag = _converter.Convert(flag);
            return _uniformCounter.Get(convertedFlag);
        }

        public void Set(T flag, int count)
        {
            int convertedFlag = _converter.Convert(flag);
            _uniformCounter.Set(convertedFlag, count);
        }

        public void Clear()
        {
            _uniformCounter.Clear();
        }

        public Concurrent AsConcurrent()
        {
            // Converter and counter are passed by value into the Concurrent struct, which carries
            // no allocator and so cannot dispose the counter.
            return new Concurrent(_converter, _uniformCounter);
        }

        public struct Concurrent
        {
            private TConverter _converter;
            
            private UnsafeUniformCounter _uniformCounter;

            internal Concurrent(TConverter converter, UnsafeUniformCounter uniformCounter)
            {
                _converter = converter;
                _uniformCounter = uniformCounter;
            }

            public int Increment(T flag)
            {
                int convertedFlag = _converter.Convert(flag);
                return _uniformCounter.AtomicIncrement(convertedFlag);
            }
            
            public int Add(T flag, int count)
            {
                int convertedFlag = _converter.Convert(flag);
                // Adds count to the converted flag's slot in a single atomic call rather than
                // through repeated increments.
                return _uniformCounter.AtomicAdd(convertedFlag, count);
            }

            public int Decrement(T flag)
            {
                int convertedFlag = _converter.Convert(flag);
                return _uniformCounter.AtomicDecrement(convertedFlag);
            }
        }
    }
}
