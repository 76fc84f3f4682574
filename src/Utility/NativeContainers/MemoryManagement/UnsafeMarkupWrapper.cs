using Unity.Collections;
using Unity.Collections.LowLevel.Unsafe;
using Unity.Mathematics;

namespace Utility.NativeContainers.MemoryManagement
{
    /// <summary>
    /// Управляемая обертка для разметки памяти.
    /// </summary>
    /// <typeparam name="T">Тип данных в памяти.</typeparam>
    public readonly struct UnsafeMarkupWrapper<T> where T : unmanaged
    {
        /// <summary>
        /// Область памяти.
        /// </summary>
        private readonly UnsafeBlock _memoryBlock;
        /// <summary>
        /// Разметка в области памяти.
        /// </summary>
        private readonly MemoryMarkup _markup;

        /// <summary>
        /// Размер разметка.
        /// </summary>
        public int Length => _markup.Length;

        /// <summary>
        /// Создает обертку с доступом к памяти по разметке.
        /// </summary>
        /// <param name="memoryBlock">Область памяти.</param>
        /// <param name="markup">Разметка памяти</param>
        public UnsafeMarkupWrapper(UnsafeBlock memoryBlock, MemoryMarkup markup)
        {
            // Only the block handle and the offset and length are stored. The wrapper owns no
            // memory and becomes invalid when the block is freed.
            _memoryBlock = memoryBlock;
            _markup = markup;
        }

        /// <summary>
        /// Чтение из памяти по разметке.
        /// </summary>
        /// <param name="markupIndex">Индекс в разметке.</param>
        /// <returns>Данные по указанному индексу.</returns>
        public unsafe T Read(int markupIndex)
        {
            // Indexes are relative to the markup. For example, Offset 8 and index 2 give block
            // element 10. Neither index is range-checked against Length.
            int blockIndex = markupIndex + _markup.Offset;
            return ((T*)_memoryBlock.Ptr)[blockIndex];
        }

        /// <summary>
        /// Записывает данные в разметку.
        /// </summary>
        /// <param name="markupIndex">Индекс в разметке.</param>
        /// <param name="item">Значение, которое будет записано по указанному индексу.</param>
        public unsafe void Write(int markupIndex, T item)
        {
            // Same mapping as Read, with no bounds check. An index at or past Length writes into
            // the next markup's region.
            int blockIndex = markupIndex + _markup.Offset;
            ((T*)_memoryBlock.Ptr)[blockIndex] = item;
        }

        /// <summary>
        /// Копирует данные по разметке в новый блок памяти.
        /// </summary>
        /// <param name="markup">Разметка памяти другого блока.</param>
        /// <param name="lenght">Размер копируемых данных.</param>
        public void CopyFrom(UnsafeMarkupWrapper<T> markup, int lenght)
        {
            // Copies lenght elements from the source markup's offset to this markup's offset. The
            // caller must keep lenght within both markups.
            _memoryBlock.CopyFrom<T>(markup._memoryBlock, markup._markup.Offset, _markup.Offset, lenght);
        }
        
        /// <summary>
        /// Конвертация разметки в унаследованный массив.
        /// </summary>
        /// <param name="length">Размер конвертации.</param>
        /// <returns>Унаследованный массив данных памяти.</returns>
        public unsafe NativeArray<T> AsNativeArray(int length)
        {
            // The array aliases the block with Allocator.None. Disposing it frees nothing, and it
            // must not be used after the block is freed.
            return NativeArrayUnsafeUtility.ConvertExistingDataToNativeArray<T>((T*)_memoryBlock.Ptr + _markup.Offset, length, Allocator.None);
        }
        
        /// <summary>
        /// Доступ к необезопасному указателю памяти используемой разметкой.
        /// </summary>
        /// <returns>Небезопасный указатель памяти.</returns>
        public unsafe void* AsUnsafePtr()
        {
            // The pointer is already shifted by Offset, so element 0 is the first element of this
            // markup.
            return (T*)_memoryBlock.Ptr + _markup.Offset;
        }
    }
}
