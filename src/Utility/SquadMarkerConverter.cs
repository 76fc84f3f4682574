/*
 * Converts SquadMarkerType to and from its int value by plain casts, with no range check.
 */
using Utility.EnumsStorage;
using Utility.InterfacesStorage;

namespace Utility
{
    public struct SquadMarkerConverter : IFlagConverter<SquadMarkerType>
    {
        public int Convert(SquadMarkerType flag) => (int)flag;

        public SquadMarkerType Convert(int flag) => (SquadMarkerType)flag;
    }
}
