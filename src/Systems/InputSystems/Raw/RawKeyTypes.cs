using System;

namespace Systems.InputSystems.Raw
{
    #region Data

    /// <summary>
    /// Данные о состоянии кнопки в методах InputSystem.GetKeyCode
    /// </summary>
    [Serializable]
    public enum RawKeyStateType
    {
        /// <summary>
        /// Explicit values keep the state codes fixed even if members are reordered.
        /// </summary>
        Up = 0,
        Down = 1,
        Press = 2,
        Release = 3
    }

    [Serializable]
    public enum RawSourceType
    {
        /// <summary>
        /// Non = 0 is the default value of an unset source.
        /// </summary>
        Non = 0,
        Keyboard = 1,
        Mouse = 2,
        Axis = 3
    }

    #endregion
}
