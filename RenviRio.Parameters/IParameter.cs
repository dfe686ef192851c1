/*
 * Contract for a single parameter whose state is a raw byte array, offering typed, object and
 * string views of it. Values can be validated without applying them. Separate events report
 * updates from the controller and from the application, and property changes are raised through
 * INotifyPropertyChanged.
 */
using System;
using System.ComponentModel;

namespace RenviRio.Parameters
{
    public interface IParameter : System.ComponentModel.INotifyPropertyChanged
    {
        bool SetValuePending { get; set; }
        ParameterDescriptor Description { get; set; }
        byte[] RawBytes { get; set; }
        object BindableObject { get; }
        bool CompareBytes(byte[] data);
        /// <summary>
        /// Returns a bool instead of a ParameterResult, so it reports only whether the bytes were
        /// accepted.
        /// </summary>
        bool TryUpdateRawBytes(byte[] bytesToSet);
        void ClearSetValuePending();
        ParameterResult TryGetObject(out object outObject);
        T GetObject<T>();
        ParameterResult SetObject(object data);
        ParameterResult ValidateSet(object data);
        ParameterResult SetFromString(string objectString);
        /// <summary>
        /// Gives out the parsed object along with the result, so a caller can check a string before
        /// committing it.
        /// </summary>
        ParameterResult ValidateSetFromString(string objectString, out object parameterObject);
        ParameterResult SetBytesFromApplication(byte[] data);
        event System.EventHandler UpdatedFromControllerEvent;
        event System.EventHandler UpdatedFromApplicationEvent;
    }
}
