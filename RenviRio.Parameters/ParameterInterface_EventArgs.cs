using RenviRio.Communication;
using System;
using System.Collections.Generic;

namespace RenviRio.Parameters
{
    /// <summary>
    /// Raised when a get request completes. The list is stored as given, not copied.
    /// </summary>
    public class ParametersGetRequestCompleteEventArgs : EventArgs
    {
        public List<IParameter> Parameters { get; }

        public ParametersGetRequestCompleteEventArgs(List<IParameter> parameters)
        {
            Parameters = parameters;
        }
    }

    /// <summary>
    /// Parameters read from one device and applied; Device says which one.
    /// </summary>
    public class ParametersReadAndUpdatedEventArgs : EventArgs
    {
        /// <summary>
        /// The device that supplied the parameter
        /// </summary>
        /// 
        public IDeviceConnection Device { get; }

        public List<IParameter> Parameters { get; }

        public ParametersReadAndUpdatedEventArgs(IDeviceConnection device, List<IParameter> parameters)
        {
            Device = device;
            Parameters = parameters;
        }
    }

    /// <summary>
    /// Reads that failed, each with its own result codes.
    /// </summary>
    public class ParametersReadFailEventArgs : EventArgs
    {
        /// <summary>
        /// The fails
        /// </summary>
        public List<ParameterReadFail> Fails { get; }

        public ParametersReadFailEventArgs(List<ParameterReadFail> fails)
        {
            Fails = fails;
        }
    }

    /// <summary>
    /// Controller answers to a set request, one per parameter.
    /// </summary>
    public class SetParameterEventArgs : EventArgs
    {
        /// <summary>
        /// The results of the set request.
        /// </summary>
        public List<ParameterSetResult> SetResults { get; }

        /// <summary>
        /// The constructor.
        /// </summary>
        /// <param name="setResults">The results of the set request.</param>
        public SetParameterEventArgs(List<ParameterSetResult> setResults)
        {
            SetResults = setResults;
        }
    }


}
