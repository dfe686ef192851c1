/*
 * Reports a reprogramming step: a numeric status, a message, the controller index and whether it
 * succeeded.
 */
namespace WindToolsWebService.Models
{
    public class ReprogrammerModel
    {
        public int Status { get; set; }
        public string Message { get; set; }
        public uint ControllerIndex { get; set; }
        public bool Success { get; set; }
    }
}
