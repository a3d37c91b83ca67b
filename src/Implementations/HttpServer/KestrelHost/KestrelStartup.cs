/*
 * Builds the request pipeline for the Kestrel host. Web socket support with a two-minute
 * keep-alive comes first, then middleware that sends web socket requests to
 * KestrelListener.Current, then a terminal step that sends every other request to the same
 * ProcessHttpContext.
 */
using System;
using System.Net.WebSockets;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.DependencyInjection;

namespace CyvaVio.Implementations.HttpServer.KestrelHost
{
    public sealed class KestrelStartup
    {
        // This method gets called by the runtime. Use this method to configure the HTTP request pipeline.
        public void Configure(IApplicationBuilder app)
        {
            app.UseWebSockets(new WebSocketOptions
            {
                KeepAliveInterval = TimeSpan.FromMinutes(2)
            });

            app.Use(ProcessContext);

            // Current must already be set by the listener's constructor before this runs.
            app.Run(KestrelListener.Current!.ProcessHttpContext);
        }

        private Task ProcessContext(HttpContext context, Func<Task> next)
        {
            if (context.WebSockets.IsWebSocketRequest)
            {
                return KestrelListener.Current!.ProcessHttpContext(context);
            }

            return next();
        }
    }
}
