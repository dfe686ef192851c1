/*
 * Names the platform kinds a socket factory can report: Console, Mobile and Linux.
 */
namespace RenviRio.Communication
{
    public enum PlatformSocketType
    {
        Console,
        Mobile,
        Linux
    }
}
