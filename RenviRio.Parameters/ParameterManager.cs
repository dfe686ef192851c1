using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using RenviRio.Communication;
using RenviRio.Parameters.ApplicationConfig.AppConfigProvider;
using RenviRio.Protocol;

namespace RenviRio.Parameters
{
    /// <summary>
    /// Turns the engine's event-driven reads and writes into awaitable calls that poll for results
    /// up to a timeout.
    /// </summary>
    public class ParameterManager : IParameterManager
    {
        public IParameterGetSetEngine GetSetEngine { get; private set; }

        /// <summary>
        /// Constructor For Parameter Manager. Injection of the Get/Set Engine.
        /// </summary>
        /// <param name="getSetEngine">injected parameter engine</param>
        public ParameterManager(IParameterGetSetEngine getSetEngine)
        {
            GetSetEngine = getSetEngine;
        }

        /// <summary>
        /// Creates and sends asynchronous get parameters request to the engine
        /// </summary>
        /// <param name="gets">The under test object</param>
        /// <param name="timeoutmSec">The waiting time until a timeout exception occur</param>
        /// <param name="delaymSec">Time to wait on </param>
        /// <returns>The parameter controller result</returns>
        public async Task<List<ParameterAsyncGetResult>> GetRequest(List<ParameterId> gets, int timeoutmSec = 5000, int delaymSec = 500)
        {
            //create result list, to be modified by getRequest events
            List<ParameterAsyncGetResult> result = new List<ParameterAsyncGetResult>();
            foreach (var parameterToGet in gets)
            {
                // There is one result per requested id, in request order. A duplicate id gets two
                // entries, but only the first is ever filled by the handlers.
                result.Add(new ParameterAsyncGetResult { ParameterId = parameterToGet });
            }

            //create handler for getRequest event - modify result based on event args
            EventHandler<ParametersGetRequestCompleteEventArgs> handler = delegate (object sender, ParametersGetRequestCompleteEventArgs eventArgs)
            {
                foreach (IParameter controllerResult in eventArgs.Parameters)
                {
                    var matchingResult = result.FirstOrDefault(x => x.ParameterId == controllerResult.Description.ParameterId);

                    if (matchingResult != null)
                    {
                        // the controller result has to be Success for TryGetObject to return a valid value
                        object outValue = null;
                        // The ?? keeps an earlier failure reported by the fail handler from being
                        // overwritten by a later success.
                        matchingResult.ControllerResult = matchingResult.ControllerResult ?? ParameterResultCode.Okay;
                        // The value is read on every event, so a repeated report of the same
                        // request does not blank the value an earlier one gave.
                        var localResult = controllerResult.TryGetObject(out outValue);
                        matchingResult.LocalResult = matchingResult.LocalResult ?? localResult;
                        // Value is overwritten on every matching event, even when LocalResult was
                        // already set.
                        matchingResult.Value = outValue;
                    }
                }
            };

            //create handler for getRequest failure event - modify result based on event args
            EventHandler<ParametersReadFailEventArgs> failHandler = delegate (object sender, ParametersReadFailEventArgs eventArgs)
            {
                foreach (ParameterReadFail controllerResult in eventArgs.Fails)
                {
                    var matchingResult = result.FirstOrDefault(x => x.ParameterId == controllerResult.ParameterId);

                    if (matchingResult != null)
                    {
                        matchingResult.ControllerResult = controllerResult.ControllerResultCode;
                        matchingResult.LocalResult = controllerResult.LocalResultCode;
                    }
                }
            };

            //subscribe handler to event and send request
            GetSetEngine.ParametersGetRequestComplete += handler;
            // Both handlers are subscribed before the request is sent, so a reply arriving at once
            // is not missed.
            GetSetEngine.ParametersReadFailure +=failHandler;
            GetSetEngine.RequestParametersGet(gets);

            //wait until all parameters have a controllerResult filled, or timeout
            for (int i = 0; i < timeoutmSec / delaymSec; i++)
            {
                if (result.Count(x => !x.ControllerResult.HasValue) == 0)
                {
                    break;
                }
                await Task.Delay(TimeSpan.FromMilliseconds(delaymSec));
            }

            //unsubscribe handler from event
            GetSetEngine.ParametersGetRequestComplete -= handler;
            GetSetEngine.ParametersReadFailure -= failHandler;

            //any results that didn't get a handler result will be set as we didn't get a response timeout error
            foreach (var parameterToGet in result)
            {
                if (!parameterToGet.ControllerResult.HasValue)
                {
                    // Timeout is recorded in LocalResult, and ControllerResult stays null.
                    parameterToGet.LocalResult = ParameterResult.ControllerTimeout;
                }
            }

            return result;
        }

        /// <summary>
        /// Sends an asynchronous set request to the engine.
        /// </summary>
        /// <param name="sets">Preprocessed requests sets that will be sent to the controller </param>
        /// <param name="timeoutmSec"> Time in Ms for the request to get the response.</param>
        /// <param name="delaymSec"> Time in Ms that the request will be check by the engine. default is 500ms. </param>
        /// <returns></returns>
        public async Task<List<ParameterAsyncSetResult>> SetRequestByString(List<ParameterSetByStringRequest> sets, int timeoutmSec = 3000, int delaymSec = 500)
        {
            //will be true if any local validations fail, we want to skip sending request in this case
            var anyLocalResultError = false;

            List<ParameterAsyncSetResult> result = new List<ParameterAsyncSetResult>();
            List<ParameterSetRequest> requests = new List<ParameterSetRequest>();

            //set parameter object from string value and validate each set parameter
            foreach (var set in sets)
            {
                // An id missing from the engine gives null here, and the next call then throws
                // NullReferenceException.
                var parameter = GetSetEngine.Parameters.FirstOrDefault(x => x.Description.ParameterId == set.ParameterId);
                var localResult = parameter.ValidateSetFromString(set.ParameterValueString, out object parameterObject);
                requests.Add(new ParameterSetRequest { ParameterId = set.ParameterId, ParameterObject = parameterObject});

                result.Add(new ParameterAsyncSetResult { ParameterId = set.ParameterId, LocalResult = localResult, ControllerResult = null });
                // A nonzero local result means validation failed. If any set fails, nothing is
                // sent, and the results hold only the local codes.
                anyLocalResultError |= (localResult != ParameterResult.Success);
            }

            if (anyLocalResultError) { return result; }

            // The converted objects are sent without a second validation.
            return await SetRequest(requests, result, timeoutmSec, delaymSec);
        }

        /// <summary>
        /// Sends an asynchronous set request to the engine
        /// </summary>
        /// <param name="sets">Preprocessed set parameters to be sent to the controller</param>
        /// <param name="timeoutmSec">Time in Ms for the request to get the response.</param>
        /// <param name="delaymSec">Time in Ms that the request will be check by the engine. default is 500ms. </param>
        /// <returns></returns>
        public async Task<List<ParameterAsyncSetResult>> SetRequest(List<ParameterSetRequest> sets, int timeoutmSec = 3000, int delaymSec = 500)
        {
            //will be true if any local validations fail, we want to skip sending request in this case
            var anyLocalResultError = false;

            //create a result object with each set request parameter, performing validation on each
            List<ParameterAsyncSetResult> result = new List<ParameterAsyncSetResult>();
            foreach (var set in sets)
            {
                var localResult = GetSetEngine.Parameters.FirstOrDefault(x => x.Description.ParameterId == set.ParameterId)
                    .ValidateSet(set.ParameterObject);
                result.Add(new ParameterAsyncSetResult { ParameterId = set.ParameterId, LocalResult = localResult, ControllerResult = null });
                anyLocalResultError |= (localResult != ParameterResult.Success);
            }

            if (anyLocalResultError) { return result; }

            return await SetRequest(sets, result, timeoutmSec, delaymSec);
        }

        /// <summary>
        /// Sets parameters
        /// </summary>
        /// <param name="sets">List of parameters to Set</param>
        /// <param name="result"></param>
        /// <param name="timeoutmSec">waiting time until a timeout exception occur.</param>
        /// <param name="delaymSec">Delay Time between each check of the result completeness</param>
        /// <returns>The set parameter results</returns>
        private async Task<List<ParameterAsyncSetResult>> SetRequest(List<ParameterSetRequest> sets, List<ParameterAsyncSetResult> result, int timeoutmSec, int delaymSec)
        {
            //create handler for setRequest event - modify result based on event args
            EventHandler<SetParameterEventArgs> handler = delegate (object sender, SetParameterEventArgs eventArgs)
            {
                foreach (ParameterSetResult controllerResult in eventArgs.SetResults)
                {
                    var matchingResult = result.FirstOrDefault(x => x.ParameterId == controllerResult.ParameterId);
                    if (matchingResult != null)
                    {
                        matchingResult.ControllerResult = controllerResult.Code;
                    }
                }
            };

            //subscribe handler to get request results and send the set
            GetSetEngine.ParameterSetResult += handler;
            // All objects are set between PrepareForBulkSet and CompleteBulkSet, so the controller
            // receives them as one bulk set.
            GetSetEngine.PrepareForBulkSet();
            foreach (var set in sets)
            {
                var resultParameter = GetSetEngine.Parameters.FirstOrDefault(x => x.Description.ParameterId == set.ParameterId);
                resultParameter.SetObject(set.ParameterObject);
            }
            GetSetEngine.CompleteBulkSet(sets.Select(x => x.ParameterId).ToList());

            //wait until all parameters have a controllerResult filled, or timeout
            for (int i = 0; i < timeoutmSec / delaymSec; i++)
            {
                var numberOfParametersWithoutControllerResult = result.Count(x => x.ControllerResult == null);
                
                if (numberOfParametersWithoutControllerResult == 0) { break; }

                await Task.Delay(TimeSpan.FromMilliseconds(delaymSec));
            }

            //unsubscribe handler from event
            GetSetEngine.ParameterSetResult -= handler;

            //any results that didn't get a handler result will be set as we didn't get a response timeout error
            foreach (var parameterToSet in result)
            {
                if (parameterToSet.ControllerResult == null)
                {
                    // Unlike a get, a timed-out set overwrites the local validation result.
                    parameterToSet.LocalResult = ParameterResult.ControllerTimeout;
                }
            }

            return result;
        }

        /// <summary>
        /// Each parameter is set on its own, without the bulk prepare and complete calls. If any
        /// conversion fails, the list returned is empty, not a list of per-parameter errors.
        /// </summary>
        public List<ParameterSynchronousSetResult> SetRequestByStringWithoutBulkSet(List<ParameterSetByStringRequest> sets)
        {
            //will be true if any local validations fail, we want to skip sending request in this case
            var anyLocalResultError = false;

            List<ParameterSynchronousSetResult> result = new List<ParameterSynchronousSetResult>();
            List<ParameterSetRequest> requests = new List<ParameterSetRequest>();

            //set parameter object from string value and validate each set parameter
            foreach (var set in sets)
            {
                var parameter = GetSetEngine.Parameters.FirstOrDefault(x => x.Description.ParameterId == set.ParameterId);
                var localResult = parameter.ValidateSetFromString(set.ParameterValueString, out var parameterObject);
                requests.Add(new ParameterSetRequest { ParameterId = set.ParameterId, ParameterObject = parameterObject });
                anyLocalResultError |= (localResult != ParameterResult.Success);
            }

            if (anyLocalResultError) { return result; }

            foreach (var set in requests)
            {
                var parameter = GetSetEngine.Parameters.FirstOrDefault(x => x.Description.ParameterId == set.ParameterId);
                var localResult = parameter.SetObject(set.ParameterObject);
                result.Add(new ParameterSynchronousSetResult { ParameterId = set.ParameterId, LocalResult = localResult });
            }

            return result;
        }

        public List<ParameterSynchronousSetResult> SynchronousBulkSetRequest(List<ParameterSetRequest> sets)
        {
            //will be true if any local validations fail, we want to skip sending request in this case
            var anyLocalResultError = false;

            //create a result object with each set request parameter, performing validation on each
            List<ParameterSynchronousSetResult> result = new List<ParameterSynchronousSetResult>();
            foreach (var set in sets)
            {
                var localResult = GetSetEngine.Parameters.FirstOrDefault(x => x.Description.ParameterId == set.ParameterId)
                    .ValidateSet(set.ParameterObject);
                result.Add(new ParameterSynchronousSetResult { ParameterId = set.ParameterId, LocalResult = localResult });
                anyLocalResultError |= (localResult != ParameterResult.Success);
            }

            // Nothing is sent unless every parameter passes local validation. The results hold
            // only local codes, because there is no wait for the controller.
            if (!anyLocalResultError)
            {
                BulkSetSetRequest(sets);
            }

            return result;
        }

        public List<ParameterSynchronousSetResult> SynchronousBulkSetRequestByString(List<ParameterSetByStringRequest> sets)
        {
            //will be true if any local validations fail, we want to skip sending request in this case
            var anyLocalResultError = false;

            List<ParameterSynchronousSetResult> result = new List<ParameterSynchronousSetResult>();
            List<ParameterSetRequest> requests = new List<ParameterSetRequest>();

            //set parameter object from string value and validate each set parameter
            foreach (var set in sets)
            {
                var parameter = GetSetEngine.Parameters.FirstOrDefault(x => x.Description.ParameterId == set.ParameterId);
                var localResult = parameter.ValidateSetFromString(set.ParameterValueString, out var parameterObject);
                requests.Add(new ParameterSetRequest { ParameterId = set.ParameterId, ParameterObject = parameterObject });
                result.Add(new ParameterSynchronousSetResult {ParameterId = set.ParameterId, LocalResult = localResult
});
                anyLocalResultError |= (localResult != ParameterResult.Success);
            }

            if (!anyLocalResultError)
            {
                BulkSetSetRequest(requests);
            }

            return result;
        }

        /// <summary>
        /// Performs a Bulk Set to update the controller parameters
        /// </summary>
        /// <param name="sets"></param>
        private void BulkSetSetRequest(List<ParameterSetRequest> sets)
        {
            GetSetEngine.PrepareForBulkSet();

            foreach (var set in sets)
            {
                var resultParameter = GetSetEngine.Parameters.FirstOrDefault(x => x.Description.ParameterId == set.ParameterId);
                resultParameter.SetObject(set.ParameterObject);
            }

            GetSetEngine.CompleteBulkSet(sets.Select(x => x.ParameterId).ToList());
        }

        public List<IParameter> Parameters {

            get { return GetSetEngine.Parameters; }
        }

        public ApplicationConfiguration AppConfig
        {
            get { return GetSetEngine.AppConfig;}
            set
            {
                GetSetEngine.AppConfig = value;
            }
        }
    }
}
