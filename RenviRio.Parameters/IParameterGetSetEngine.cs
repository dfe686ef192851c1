/*
 * Contract for the engine that gets, polls and sets parameters against a controller, holding the
 * parameter lists and the application config. Outcomes come back through events rather than return
 * values, so callers subscribe before issuing requests.
 */
using System.Collections.Generic;
using System;

namespace RenviRio.Parameters
{
    public interface IParameterGetSetEngine
    {
        List<IParameter> Parameters { get; }
        List<IParameter> PolledParameters { get; }
        ApplicationConfiguration AppConfig { get; set; }
        void RequestParametersToPoll(List<ParameterId> parameters);
        void RequestParametersGet(List<ParameterId> parameters);
        /// <summary>
        /// Declared as a pair with CompleteBulkSet, which takes the ids involved in the bulk set.
        /// </summary>
        void PrepareForBulkSet();
        void CompleteBulkSet(List<ParameterId> parameters);
        event EventHandler<ParametersReadAndUpdatedEventArgs> ParametersReadAndUpdated;
        event EventHandler<ParametersGetRequestCompleteEventArgs> ParametersGetRequestComplete;
        event EventHandler<ParametersReadFailEventArgs> ParametersReadFailure;
        event EventHandler<SetParameterEventArgs> ParameterSetResult;
        void Start();
        void Stop();
        void StopNoWait();
    }
}
