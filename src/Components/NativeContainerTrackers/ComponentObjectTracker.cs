namespace Components.NativeContainerTrackers
{
    /// <summary>
    /// Companion GameObjects of hybrid entities; the world unloader destroys them after the
    /// entities are gone. Conversion here makes no companion objects, so there is nothing to
    /// destroy.
    /// </summary>
    public static class ComponentObjectTracker
    {
        public static void DestroyCompanions()
        {
        }
    }
}
