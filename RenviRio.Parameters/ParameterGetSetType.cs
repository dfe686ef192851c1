/*
 * Says whether a parameter operation is a get or a set.
 */
namespace RenviRio.Parameters
{
    public enum ParameterGetSetType
    {
        Get,
        Set
    }
}
