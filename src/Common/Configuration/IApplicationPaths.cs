namespace MediaBrowser.Common.Configuration
{
    public interface IApplicationPaths
    {
        string ProgramDataPath { get; }

        /// <summary>
        /// The folder that holds the program itself.
        /// </summary>
        string ProgramSystemPath { get; }

        string LogDirectoryPath { get; }

        string ConfigurationDirectoryPath { get; }

        string TempDirectory { get; }
    }
}
