namespace UI.InterfacesStorage
{
    /// <summary>
    /// Интерфейс для получения итогового обновления UI
    /// </summary>
    public interface IUIUpdateHandler
    {
        /// <summary>
        /// Called when the final UI update takes place.
        /// </summary>
        void OnUiUpdate();
    }

    /// <summary>
    /// Интерфейс для получения обновления разрешения UI
    /// </summary>
    public interface IResolutionUpdateHandler
    {
        /// <summary>
        /// Called after the UI resolution changes, so layout that depends on screen size can be
        /// rebuilt.
        /// </summary>
        void OnResolutionUpdate();
    }

    /// <summary>
    /// Интерфейс для получения обновления локализации UI
    /// </summary>
    public interface ILocalizationUpdateHandler
    {
        /// <summary>
        /// Called after the UI language changes, so displayed text can be refreshed.
        /// </summary>
        void OnLocalizationUpdate();
    }
}
