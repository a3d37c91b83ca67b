namespace MediaBrowser.Model.Configuration
{
    /// <summary>
    /// The settings kept in config/system.xml.
    /// </summary>
    public class ServerConfiguration
    {
        public int HttpServerPortNumber { get; set; } = 8096;

        public int HttpsPortNumber { get; set; } = 8920;

        /// <summary>
        /// A PFX file. When set, the server also listens for HTTPS on HttpsPortNumber.
        /// </summary>
        public string CertificatePath { get; set; }

        public string CertificatePassword { get; set; }

        public string UICulture { get; set; } = "en-US";
    }
}
