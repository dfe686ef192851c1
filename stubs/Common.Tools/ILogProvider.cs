// Stand-in for the maker's Common.Tools helper library (no registry serves it): the logger provider interface.
using Common.Logging;

namespace Common.Tools
{
    /// <summary>
    /// Hands out a Common.Logging logger for a type.
    /// </summary>
    public interface ILogProvider
    {
        ILog GetLogger<T>();
    }
}
