namespace MediaBrowser.Model.System
{
    /// <summary>
    /// Power management that must release what it holds when the server shuts down.
    /// </summary>
    public interface IShutdownAwarePowerManagement
    {
        void OnServerShutdown();
    }
}
