/*
 * Describes one listening port, whether it serves HTTPS, and the certificate used for it.
 */
using System.Security.Cryptography.X509Certificates;

namespace CyvaVio.Implementations.HttpServer
{
    public sealed class ListenerPrefixInfo
    {
        public int Port { get; set; }

        public bool IsHttps { get; set; }

        public X509Certificate2 Certificate { get; set; }
    }
}
