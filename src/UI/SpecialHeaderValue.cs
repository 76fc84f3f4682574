/*
 * SpecialHeaderValue lists the special flags a save header can carry, with None as the default.
 */
using Systems;
using Unity.Entities;

namespace UI
{
    public enum SpecialHeaderValue
    {
        None,
        EndlessSaveWithoutInfinityWaves,
        OnlyMapSave,
        SandboxCheats
    }
}
