namespace Utility.InterfacesStorage
{
    /// <summary>
    /// Marks a mode override (sandbox, endless) that rewrites the mission settings; each override
    /// has its own OverrideMissionConfig and Save shape.
    /// </summary>
    public interface IConfigOverride
    {
    }
}
