using Unity.Collections;
using Unity.Collections.LowLevel.Unsafe;
using Unity.Jobs.LowLevel.Unsafe;
using Unity.Mathematics;

namespace Utility.NativeContainers.MemoryManagement
{
    /// <summary>
    /// Коллектор для потоков в небезопасной памяти.
    /// </summary>
    /// <typeparam name="T">Тип данных в буфере памяти.</typeparam>
    public struct UnsafeThreadCollector<T> where T : unmanaged
    {
        /// <summary>
        /// Тип аллокации памяти.
        /// </summary>
        private Allocator _allocator;

        /// <summary>
        /// Небезопасный указатель на сырой буфер памяти.
        /// </summary>
        private UnsafeBlockWrapper<T> _threadData;
        /// <summary>
        /// Небезопасный указатель на разметку памяти потоков. 
        /// </summary>
        private UnsafeBlockWrapper<MemoryMarkup> _threadMarkups;

        /// <summary>
        /// True if either buffer remains allocated, so a half-destroyed collector still reports
        /// created.
        /// </summary>
        public bool IsCreated => _threadData.IsCreated || _threadMarkups.IsCreated;

        /// <summary>
        /// Создает коллектор потоков с автоматической разметкой памяти.
        /// </summary>
        /// <param name="capacity">Емкость каждого потока.</param>
        /// <param name="allocator">Тип аллокации памяти.</param>
        public static UnsafeThreadCollector<T> Create(int capacity, Allocator allocator)
        {
            // One slot per possible job worker, so any thread index from the job system maps to
            // its own region.
            int threadCount = JobsUtility.MaxJobThreadCount;
            var collector = new UnsafeThreadCollector<T>
            {
                _allocator = allocator,
                _threadData = UnsafeBlockWrapper<T>.CreateInternal(capacity * threadCount, allocator),
                _threadMarkups = UnsafeBlockWrapper<MemoryMarkup>.CreateInternal(threadCount, allocator)
            };
            
            // Markups must be written before GetThreadCollector is used, or Read returns empty
            // markups.
            collector.Initialize(capacity);

            return collector;
        }
        
        /// <summary>
        /// Both buffers are freed with the allocator saved at creation. After this, the collector
        /// must not be used.
        /// </summary>
        public static void Destroy(ref UnsafeThreadCollector<T> collector)
        {
            UnsafeBlockWrapper<T>.Destroy(ref collector._threadData, collector._allocator);
            UnsafeBlockWrapper<MemoryMarkup>.Destroy(ref collector._threadMarkups, collector._allocator);
            
            collector._allocator = Allocator.None;
        }
        
        /// <summary>
        /// Возвращает коллектор по индексу потока.
        /// </summary>
        /// <param name="threadIndex">Индекс потока.</param>
        /// <param name="count">Ренж элеменов.</param>
        public ThreadCollector GetThreadCollector(int threadIndex, int count = 0)
        {
            // Each thread reads only its own markup, so threads write to disjoint regions without
            // locking.
            MemoryMarkup markup = _threadMarkups.Read(threadIndex);
            return new ThreadCollector(_threadData.GetMarkupWrapper(markup), count);
        }

        /// <summary>
        /// Автоматическая инициализация разметки памяти.
        /// </summary>
        /// <param name="capacity">Объем вместимости потока.</param>
        private void Initialize(int capacity)
        {
            int threadCount = JobsUtility.MaxJobThreadCount;
            // The regions are contiguous and do not overlap. Thread i starts at i * capacity, so
            // with capacity 64 thread 3 starts at 192.
            for (int i = 0, j = 0; i < threadCount; i++)
            {
                _threadMarkups.Write(i, _threadData.GetMarkup(j, capacity));
                j += capacity;
            }
        }
        
        /// <summary>
        /// A value type: the fill count lives in the copy. Writes through a copy do not advance the
        /// count of the original.
        /// </summary>
        public struct ThreadCollector
        {
            /// <summary>
            /// Поток памяти.
            /// </summary>
            private readonly UnsafeMarkupWrapper<T> _threadMarkup;

            /// <summary>
            /// Заполненный объем.
            /// </summary>
            private int _count;

            /// <summary>
            /// Текущее количество объекта в памяти.
            /// </summary>
            public int Count => _count;

            /// <summary>
            /// Статус процесса наполнения. Если True, коллектор заполнен.
            /// </summary>
            public bool IsFull => _count >= _threadMarkup.Length;
            
            /// <summary>
            /// Статус процесса наполнения. Если True, коллектор пуст.
            /// </summary>
            public bool IsEmpty => _count <= 0;

            /// <summary>
            /// Область памяти потока.
            /// </summary>
            public UnsafeMarkupWrapper<T> Markup => _threadMarkup;

            public ThreadCollector(UnsafeMarkupWrapper<T> threadMarkup, int count)
            {
                _count = count;
                _threadMarkup = threadMarkup;
            }
            
            /// <summary>
            /// Запись в поток памяти.
            /// </summary>
            /// <remarks>
            /// Без провиреки памяти.
            /// </remarks>
            public void Write(T item)
            {
                // Nothing checks IsFull first. Callers must check it, or the write spills into the
                // next thread's region.
                _threadMarkup.Write(_count++, item);
            }
        }
    }
}
