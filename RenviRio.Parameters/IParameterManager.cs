/*
 * Caller-facing parameter access built on an IParameterGetSetEngine. The Task-returning methods
 * give per-parameter get or set results. Default timeout and delay values of 3000 and 500 apply
 * when callers omit them.
 */
using System.Collections.Generic;
using System.Threading.Tasks;

namespace RenviRio.Parameters
{    
    public interface IParameterManager
    {
        IParameterGetSetEngine GetSetEngine { get; }
        Task<List<ParameterAsyncGetResult>> GetRequest(List<ParameterId> gets, int timeoutmSec = 3000, int delaymSec = 500); 
        Task<List<ParameterAsyncSetResult>> SetRequest(List<ParameterSetRequest> sets, int timeoutmSec = 3000, int delaymSec = 500);
        Task<List<ParameterAsyncSetResult>> SetRequestByString(List<ParameterSetByStringRequest> sets, int timeoutmSec = 3000, int delaymSec = 500);
        /// <summary>
        /// Unlike the other string setter, this one is synchronous and its name excludes bulk set.
        /// </summary>
        List<ParameterSynchronousSetResult> SetRequestByStringWithoutBulkSet(List<ParameterSetByStringRequest> sets);
        /// <summary>
        /// These synchronous variants return their results directly instead of through a Task and
        /// take no timeout or delay.
        /// </summary>
        List<ParameterSynchronousSetResult> SynchronousBulkSetRequest(List<ParameterSetRequest> sets);
        List<ParameterSynchronousSetResult> SynchronousBulkSetRequestByString(List<ParameterSetByStringRequest> sets);
        List<IParameter> Parameters { get; }
        ApplicationConfiguration AppConfig { get; set; }
    }
}
