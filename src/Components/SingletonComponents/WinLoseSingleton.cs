/*
 * Singleton recording whether the game ended in a win.
 */
using System;
using Unity.Entities;

namespace Components.SingletonComponents
{
    [Serializable]
    public struct WinLoseSingleton : IComponentData
    {
        public bool isWin;
    }

}
