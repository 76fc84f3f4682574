/*
 * Converts SelectedUnitGameState to and from its int value by plain casts, with no range check.
 */
using Utility.EnumsStorage;
using Utility.InterfacesStorage;

namespace Utility
{
    public struct UnitGameStateConverter : IFlagConverter<SelectedUnitGameState>
    {
        public int Convert(SelectedUnitGameState flag) => (int)flag;

        public SelectedUnitGameState Convert(int flag) => (SelectedUnitGameState)flag;
    }
}
