/*
 * Loads the server configuration once, in the constructor, with XmlSerializer from system.xml in
 * the configuration directory. The object is never reloaded, so edits to the file take effect only
 * the next time this class is constructed.
 */
using System.IO;
using System.Xml.Serialization;
using MediaBrowser.Common.Configuration;
using MediaBrowser.Controller.Configuration;
using MediaBrowser.Model.Configuration;

namespace CyvaVio.Implementations.AppBase
{
    /// <summary>
    /// Reads config/system.xml; when the file is missing, writes the defaults there.
    /// </summary>
    public sealed class ServerConfigurationManager : IServerConfigurationManager
    {
        public ServerConfigurationManager(IApplicationPaths appPaths)
        {
            var path = Path.Combine(appPaths.ConfigurationDirectoryPath, "system.xml");
            var serializer = new XmlSerializer(typeof(ServerConfiguration));

            if (File.Exists(path))
            {
                using var reader = File.OpenRead(path);
                // A malformed file makes Deserialize throw InvalidOperationException, which
                // escapes the constructor and stops the host from being built.
                Configuration = (ServerConfiguration)serializer.Deserialize(reader);
                return;
            }

            Configuration = new ServerConfiguration();
            // The directory is created first because File.Create throws DirectoryNotFoundException
            // when the folder is missing, as on a first run.
            Directory.CreateDirectory(appPaths.ConfigurationDirectoryPath);
            using var writer = File.Create(path);
            serializer.Serialize(writer, Configuration);
        }

        public ServerConfiguration Configuration { get; }
    }
}
