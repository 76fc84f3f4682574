/*
 * Converts SelectedBuildingGameState to and from its int value by plain casts, with no range
 * check.
 */
using Utility.EnumsStorage;
using Utility.InterfacesStorage;

namespace Utility
{
    public struct BuildingGameStateConverter : IFlagConverter<SelectedBuildingGameState>
    {
        public int Convert(SelectedBuildingGameState flag) => (int)flag;

        public SelectedBuildingGameState Convert(int flag) => (SelectedBuildingGameState)flag;
    }
}
