/*
 * Defines protobuf-serializable messages for parameter get and set traffic. Requests carry a
 * parameter id with either an object or a string to parse. Results pair the id with a controller
 * result code, a local ParameterResult, or both.
 */
using Newtonsoft.Json;
using Newtonsoft.Json.Converters;
using ProtoBuf;
using System;

namespace RenviRio.Parameters
{
    [ProtoContract]
    public class ParameterAsyncGetResult
    {
        [ProtoMember(1)]
        public ParameterId ParameterId { get; set; }

        /// <summary>
        /// StringEnumConverter makes JSON carry the enum name instead of its number, and the
        /// nullable type lets a get result leave either code absent.
        /// </summary>
        [ProtoMember(2)]
        [JsonConverter(typeof(StringEnumConverter))]
        public Protocol.ParameterResultCode? ControllerResult { get; set; }

        [ProtoMember(3)]
        [JsonConverter(typeof(StringEnumConverter))]
        public ParameterResult? LocalResult { get; set; }

        [ProtoMember(4)]
        public Object Value { get; set; }
    }

    [ProtoContract]
    public class ParameterAsyncSetResult
    {
        [ProtoMember(1)]
        public ParameterId ParameterId { get; set; }

        [ProtoMember(2)]
        [JsonConverter(typeof(StringEnumConverter))]
        public Protocol.ParameterResultCode? ControllerResult { get; set; }

        /// <summary>
        /// Unlike the get result, this is not nullable, so a set result always carries a local
        /// code, which is the enum's zero value when never assigned.
        /// </summary>
        [ProtoMember(3)]
        [JsonConverter(typeof(StringEnumConverter))]
        public ParameterResult LocalResult { get; set; }

    }

    [ProtoContract]
    public class ParameterReadFail
    {
        [ProtoMember(1)]
        public ParameterId ParameterId { get; set; }

        [ProtoMember(2)]
        public Protocol.ParameterResultCode? ControllerResultCode { get; set; }

        [ProtoMember(3)]
        public ParameterResult? LocalResultCode { get; set; }
    }

    /// <summary>
    /// The text counterpart of ParameterSetRequest; Parameter.SetFromString is the method that
    /// validates such a string against the descriptor and then sets it.
    /// </summary>
    [ProtoContract]
    public class ParameterSetByStringRequest
    {
        /// <summary>
        /// The parameter to set.
        /// </summary>
        [ProtoMember(1)]
        public ParameterId ParameterId { get; set; }

        /// <summary>
        /// The string that will be parsed into the local data structure.
        /// </summary>
        [ProtoMember(2)]
        public string ParameterValueString { get; set; }
    }

    [ProtoContract]
    public class ParameterSetRequest
    {
        /// <summary>
        /// The parameter to set
        /// </summary>
        [ProtoMember(1)]
        public ParameterId ParameterId { get; set; }

        /// <summary>
        /// The object to be applied to the parameter.
        /// </summary>
        [ProtoMember(2)]
        public Object ParameterObject { get; set; }
    }

    /// <summary>
    /// Holds only a non-nullable controller code, while ParameterSynchronousSetResult holds only a
    /// local code.
    /// </summary>
    [ProtoContract]
    public class ParameterSetResult
    {
        [ProtoMember(1)]
        public ParameterId ParameterId { get; set; }

        [ProtoMember(2)]
        public Protocol.ParameterResultCode Code { get; set; }
    }

    [ProtoContract]
    public class ParameterSynchronousSetResult
    {
        [ProtoMember(1)]
        public ParameterId ParameterId { get; set; }

        [ProtoMember(2)]
        [JsonConverter(typeof(StringEnumConverter))]
        public ParameterResult LocalResult { get; set; }

    }
}
