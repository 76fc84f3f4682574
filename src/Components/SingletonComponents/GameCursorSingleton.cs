/*
 * Singleton holding the current cursor view type.
 */
using System;
using Unity.Entities;
using Utility.EnumsStorage;

namespace Components.SingletonComponents
{
    [Serializable]
    public struct GameCursorSingleton : IComponentData
    {
        public CursorViewType cursorViewType;
    }
}
