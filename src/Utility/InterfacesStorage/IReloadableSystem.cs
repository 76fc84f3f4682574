namespace Utility.InterfacesStorage
{
    /// <summary>
    /// A system whose world-bound state is created and destroyed by hand when a game world is
    /// loaded and unloaded, rather than with the system itself.
    /// </summary>
    public interface IReloadableSystem
    {
        public void ManualCreate();
        public void ManualDestroy();
    }
}
