/*
 * Names the two parameter operations, get and set.
 */
namespace RenviRio.BulkOperations
{
    public enum ParameterOperation
    {
        Get,
        Set
    }
}
