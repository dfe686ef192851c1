// Stand-in for the maker's Common.Tools helper library (no registry serves it): null-safe event raising.
using System;

namespace Common.Tools
{
    public static class EventsHelper
    {
        /// <summary>
        /// Raises the event when it has handlers.
        /// </summary>
        public static void Fire<T>(this EventHandler<T> handler, object sender, T args)
        {
            handler?.Invoke(sender, args);
        }
    }
}
