/*
 * Holds a parameter's identifier and current value in a form that serializes directly, built
 * either from a live parameter or from an asynchronous read result.
 */
using RenviRio.Parameters;

namespace WindToolsWebService.Models
{
    public class ParameterModel
    {
        public ParameterId ParameterId;
        public object Value { get; set; }
        
        public void UpdateFromParameter(IParameter parameter)
        {
            this.ParameterId = parameter.Description.ParameterId;
            object value;
            // The success flag returned by TryGetObject is not checked, so Value takes whatever
            // the out argument holds whether or not the read succeeded.
            parameter.TryGetObject(out value);
            this.Value = value;
        }

        /// <summary>
        /// Performs the same conversion as UpdateFromParameter, but into a new model instead of
        /// overwriting an existing one, and likewise ignores TryGetObject's return value.
        /// </summary>
        public static ParameterModel Create(IParameter parameter)
        {
            var model = new ParameterModel()
            {
                ParameterId = parameter.Description.ParameterId,
            };
            object value;
            parameter.TryGetObject(out value);
            model.Value = value;
            return model;
        }

        public static ParameterModel Create(ParameterAsyncGetResult parameter)
        {
            return new ParameterModel()
            {
                ParameterId = parameter.ParameterId,
                Value = parameter.Value,
            };
        }
    }
}
