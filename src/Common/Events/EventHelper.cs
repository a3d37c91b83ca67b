using System;
using MediaBrowser.Model.Logging;

namespace MediaBrowser.Common.Events
{
    public static class EventHelper
    {
        /// <summary>
        /// Invokes the handler when there is one; what it throws is logged, not passed on.
        /// </summary>
        public static void FireEventIfNotNull<T>(EventHandler<T> handler, object sender, T args, ILogger logger)
        {
            if (handler == null)
            {
                return;
            }

            try
            {
                handler(sender, args);
            }
            catch (Exception ex)
            {
                logger.ErrorException("Error in event handler", ex);
            }
        }
    }
}
