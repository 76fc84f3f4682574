/*
 * Converts RayGameState to and from its int value by plain casts.
 */
using Utility.EnumsStorage;
using Utility.InterfacesStorage;

namespace Utility
{
    public struct RayGameStateConverter : IFlagConverter<RayGameState>
    {
        public int Convert(RayGameState flag) => (int)flag;

        public RayGameState Convert(int flag) => (RayGameState)flag;
    }
}
