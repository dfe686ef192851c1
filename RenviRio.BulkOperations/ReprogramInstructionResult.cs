/*
 * Records whether reprogramming one controller with one file succeeded.
 */
namespace RenviRio.BulkOperations
{ 
    public class ReprogramInstructionResult
    {
        public uint ControllerIndex { get; set; }
        public string FileName { get; set; }
        public bool Result { get; set; }

        /// <summary>
        /// Copies only the controller index and file name from the instruction; Result keeps its
        /// default, false.
        /// </summary>
        public static ReprogramInstructionResult Create(ReprogramInstruction instruction)
        {
            return new ReprogramInstructionResult() {
                ControllerIndex = instruction.ControllerIndex,
                FileName = instruction.FileName
            };
        }
    }
}
