/*
 * Base for instructions, giving each an optional place in the execution order.
 */
namespace RenviRio.BulkOperations
{
    public class BaseInstruction
    {
        public int? OperationOrder
        {
            get;
            set;
        }
    }
}
