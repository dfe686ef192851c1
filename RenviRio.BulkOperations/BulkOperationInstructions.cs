/*
 * Holds one bulk operation's instructions, grouped into three lists by kind plus one optional
 * config-file instruction. The methods treat a null list as empty throughout.
 * GetUsedControllerIndexes gathers controller indexes from the three lists and removes duplicates.
 * ValidateAndGetInstructionCount uses GetTotalInstructionCount as the upper bound and checks that
 * every position from 1 to that bound belongs to some instruction.
 */
using System.Collections.Generic;
using System.Linq;

namespace RenviRio.BulkOperations
{
    public class BulkOperationInstructions
    {
        public List<ReprogramInstruction> ReprogramInstructions { get; set; }
        public List<FileOperationInstruction> FileOperationInstructions { get; set; }
        public List<ParameterInstruction> ParameterInstructions { get; set; }
        public ConfigFileInstruction ConfigFileInstruction { get; set; }
        public string DescriptionHeader { get; set; }
        public string Description { get; set; }

        /// <summary>
        /// Get controller indexes used in this bulk operation
        /// Caution: controller indexes may not be contiguous, may be the same or not even in the connected controllers
        /// </summary>
        /// <returns></returns>
        public List<uint> GetUsedControllerIndexes()
        {
            List<uint> allUsedIndexes = new List<uint>();

            if (ReprogramInstructions != null)
            {
                allUsedIndexes.AddRange(ReprogramInstructions.Select(i => i.ControllerIndex).ToList());
            }

            if (FileOperationInstructions != null)
            {
                allUsedIndexes.AddRange(FileOperationInstructions.Select(i => i.ControllerIndex).ToList());
            }

            if (ParameterInstructions != null)
            {
                // Parameter instructions carry their controller index inside ParameterId, not as a
                // property of their own.
                allUsedIndexes.AddRange(ParameterInstructions.Select(i => i.ParameterId.ControllerIndex).ToList());
            }

            // Distinct keeps first-seen order, so reprogram indexes come first. The config-file
            // instruction adds no index.
            return allUsedIndexes.Distinct().ToList();
        }

        /// <summary>
        /// Passes only if each position from 1 to the total count is claimed by at least one
        /// instruction of any kind. The count is set even when validation fails. Example: four
        /// instructions ordered 1, 2, 2, 4 give a total of 4, position 3 matches nothing, and the
        /// method returns false.
        /// </summary>
        public bool ValidateAndGetInstructionCount(out int totalInstructionCount, out string validationMessage)
        {
            validationMessage = string.Empty;

            totalInstructionCount = GetTotalInstructionCount();

            for (int i = 1; i < totalInstructionCount + 1; i++)
            {
                var instReprogram = ReprogramInstructions?.FirstOrDefault(x => x.OperationOrder == i);
                var instFileOperation = FileOperationInstructions?.FirstOrDefault(x => x.OperationOrder == i);
                var instParameter = ParameterInstructions?.FirstOrDefault(x => x.OperationOrder == i);
                // This is a lifted comparison, so a null config instruction or a null order yields
                // false rather than throwing.
                var instConfigFile = (ConfigFileInstruction?.OperationOrder == i);

                if (instReprogram == null && instFileOperation == null && instParameter == null && !instConfigFile)
                {
                    validationMessage = "Invalid bulk operation order";

                    return false;
                }
            }

            return true;
        }

        /// <summary>
        /// Null lists add nothing, and the single config-file instruction counts as one. This total
        /// sets the range that validation checks.
        /// </summary>
        public int GetTotalInstructionCount()
        {
            int totalInst = 0;

            if (ReprogramInstructions != null)
            {
                totalInst += ReprogramInstructions.Count;
            }

            if (FileOperationInstructions != null)
            {
                totalInst += FileOperationInstructions.Count;
            }

            if (ParameterInstructions != null)
            {
                totalInst += ParameterInstructions.Count;
            }

            if (ConfigFileInstruction != null)
            {
                totalInst++;
            }

            return totalInst;
        }

        public bool AutoSkipMissingControllers { get; set; }
    }
}
