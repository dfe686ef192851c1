/*
 * Gathers a bulk run's outcome: a validation code and message, per-instruction reprogram, file and
 * parameter results, and one config file result.
 */
using System.Collections.Generic;

namespace RenviRio.BulkOperations
{
    public class BulkOperationResult
    {
        public BulkOperationValidationCode ValidationCode;
        public string ValidationMessage;

        public List<ReprogramInstructionResult> ReprogramResults;
        public List<FileOperationInstructionResult> FileOperationsResults;
        public List<ParameterInstructionResult> ParameterResults;
        public ConfigFileInstructionResult ConfigFileResult;
    }
}
