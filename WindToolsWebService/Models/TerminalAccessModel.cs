/*
 * Result of a terminal access request, held in public fields: a connection address, a success flag
 * and a message.
 */
namespace WindToolsWebService.Models
{
    public class TerminalAccessModel
    {
        public string PuttyAddress;
        public bool Success;
        public string Message;
    }
}
