/*
 * Hands out named ILogger instances and can add console output.
 */
namespace MediaBrowser.Model.Logging
{
    public interface ILogManager
    {
        ILogger GetLogger(string name);

        void AddConsoleOutput();
    }
}
