using UnityEngine;

namespace Utility
{
    /// <summary>
    /// The game's log channel for data and save problems.
    /// </summary>
    public static class DNOLogger
    {
        public static void Log(string message)
        {
            Debug.Log(message);
        }
    }
}
