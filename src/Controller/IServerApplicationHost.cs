/*
 * Exposes the host's name, its version and the local URL of its HTTP API.
 */
using System;

namespace MediaBrowser.Controller
{
    public interface IServerApplicationHost
    {
        string Name { get; }

        Version ApplicationVersion { get; }

        string GetLocalHostApiUrl();
    }
}
