/*
 * Maps each parameter to a boolean status for a get request.
 */
using System.Collections.Generic;

namespace RenviRio.Parameters
{
    public class GetRequest
    {
        public Dictionary<IParameter, bool> GetParametersResponseStatus { get; set; }
    }
}
