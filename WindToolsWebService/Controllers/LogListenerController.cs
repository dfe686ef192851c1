/*
 * Keeps the log listener it is given at construction and exposes it through a read-only property.
 */
using RenviRio.LoggingInterface;

namespace WindToolsWebService.Controllers
{
    public class LogListenerController : ILogListenerController
    {
        public LogListenerController(ILogListener logListener)
        {
            LogListener = logListener;
        }
        public ILogListener LogListener { get; private set; }
    }
}
