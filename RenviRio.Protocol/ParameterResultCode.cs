/*
 * Status codes returned by parameter operations, with zero meaning success.
 */
namespace RenviRio.Protocol
{
    public enum ParameterResultCode
    {
        Okay = 0,
        Error = 1,
        InvalidParameter = 2,
        OutOfRange = 3,
        AccessDenied = 4,
        IncorrectFormat = 5,
        Unknown = 255,
    }
}
