/*
 * Holds one device parameter's raw bytes together with a cached decoded object, carrying values
 * between the controller side and the application side. Controller data arrives through
 * TryUpdateRawBytes, which does nothing while an application set is pending. Application writes go
 * through SetObject, SetFromString or SetBytesFromApplication; each one stores bytes, marks
 * SetValuePending and raises UpdatedFromApplicationEvent. ClearSetValuePending ends the pending
 * state and makes the next controller update raise change events even if the bytes are unchanged.
 * TryGetObject decodes byte-array and protobuf types lazily into the cache.
 */
using Newtonsoft.Json;
using ProtoBuf;
using System;
using System.ComponentModel;
using System.IO;
using System.Threading;
using System.Linq;
using Newtonsoft.Json.Converters;
using System.Collections.Generic;

namespace RenviRio.Parameters
{
    [ProtoContract]
    public class Parameter : IParameter, INotifyPropertyChanged
    {
        /// <summary>
        /// Cached decoded value. UpdateBytes fills it at once for primitive and string types and
        /// clears it for other types, which TryGetObject then decodes on demand.
        /// </summary>
        private object _shadowCopy;
        /// <summary>
        /// Static, so one lock is shared by every Parameter instance, and a write to any parameter
        /// blocks reads of all the others.
        /// </summary>
        private static readonly ReaderWriterLockSlim _rwlock = new ReaderWriterLockSlim();
        private byte[] _bytes;
        /// <summary>
        /// Set when stored bytes changed or a pending set was cleared, so that the next
        /// TryUpdateRawBytes raises the change events once.
        /// </summary>
        private bool _firePropertyChangedOnNextUpdate;

        public event EventHandler UpdatedFromApplicationEvent;
        public event EventHandler UpdatedFromControllerEvent;
        public event PropertyChangedEventHandler PropertyChanged;

        [ProtoMember(1)]
        [JsonIgnore]
        public bool SetValuePending { get; set; }

        [ProtoMember(2)]
        public ParameterDescriptor Description { get; set; }

        [ProtoMember(3)]
        [JsonIgnore]
        public byte[] RawBytes
        {
            get
            {
                using (_rwlock.Read())
                {
                    return _bytes;
                }
            }
            // Stores through UpdateBytes, so null throws ArgumentNullException and a length that
            // ParameterHelper.ValidateByteLength rejects throws FormatException.
            set
            {
                using (_rwlock.Write())
                {
                    UpdateBytes(value);
                }
            }
        }

        [ProtoMember(4)]
        [JsonIgnore]
        public object BindableObject
        {
            get
            {
                object outObject = null;
                TryGetObject(out outObject);
                return outObject;
            }
        }

        /// <summary>
        /// Returns true only when the bytes differed and were stored. Events fire after a change,
        /// or after ClearSetValuePending even when the bytes match. While SetValuePending is true
        /// nothing is stored or raised, so controller data cannot overwrite an application set
        /// until the pending state is cleared.
        /// </summary>
        public bool TryUpdateRawBytes(byte[] bytesToSet)
        {
            bool result = false;

            if (!SetValuePending)
            {
                if (!CompareBytes(bytesToSet))
                {
                    _firePropertyChangedOnNextUpdate = true;
                    RawBytes = bytesToSet;
                    result = true;
                }

                if (_firePropertyChangedOnNextUpdate)
                {
                    _firePropertyChangedOnNextUpdate = false;
                    UpdatedFromControllerEvent?.Invoke(this, new EventArgs());
                    PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(BindableObject)));
                }
            }

            return result;
        }

        public void ClearSetValuePending()
        {
            SetValuePending = false;
            _firePropertyChangedOnNextUpdate = true;
        }

        public bool CompareBytes(byte[] data)
        {
            // Returns false while no bytes are stored, so the first controller update always
            // counts as a change.
            return _bytes != null && data.SequenceEqual(_bytes);
        }

        public ParameterResult TryGetObject(out object outObject)
        {
            ParameterResult result = ParameterResult.Success;
            outObject = null;

            // The cache is checked first. For primitive and string types a null cache means
            // nothing was ever stored, because every store of those types fills it.
            using (_rwlock.Read())
            {
                if (_shadowCopy != null)
                {
                    outObject = _shadowCopy;
                    result = ParameterResult.Success;
                    return result;
                }
                else if (Description.ParameterType == ParameterType.Primitive
                     || Description.ParameterType == ParameterType.PrimitiveDouble
                     || Description.ParameterType == ParameterType.String)
                {
                    result = ParameterResult.ParameterHasNotBeenUpdatedByController;
                    return result;
                }
                else if (Description.ParameterType == ParameterType.UserDefinedByteArray)
                {
                    if (_bytes == null)
                    {
                        result = ParameterResult.ParameterHasNotBeenUpdatedByController;
                        return result;
                    }

                    List<object> outputList = null;
                    result = ParameterHelper.ByteArrayToObjectList(_bytes, Description.ByteArrayDescriptor, out outputList);
                    
                    if(result != ParameterResult.Success)
                    {
                        return result;
                    }

                    // Cached, so later reads reuse the list until new bytes from UpdateBytes clear
                    // it.
                    _shadowCopy = outputList;

                    outObject = _shadowCopy;
                    
                    return result;
                }
                else if (Description.ParameterType == ParameterType.ProtoBuf)
                {
                    if (_bytes == null)
                    {
                        result = ParameterResult.ParameterHasNotBeenUpdatedByController;
                        return result;
                    }

                    using (MemoryStream stream = new MemoryStream(_bytes))
                    {
                        // Deserializes into Description.ObjectType and caches the result, just as
                        // in the byte-array case.
                        _shadowCopy = ProtoBuf.Serializer.NonGeneric.Deserialize(Description.ObjectType, stream);
                        outObject = _shadowCopy;
                        return result;
                    }
                }
            }

            // Reached only for a ParameterType no branch handles, and returns Success with a null
            // object.
            return result;
        }

        /// <summary>
        /// Returns default(T) when TryGetObject fails, for example 0 for an int parameter not yet
        /// read, so failure and a real zero look the same. A mismatched T throws
        /// InvalidCastException.
        /// </summary>
        public T GetObject<T>()
        {
            object data = null;

            if (TryGetObject(out data) == ParameterResult.Success)
            {
                return (T)data;
            }

            return default(T);
        }

        /// <summary>
        /// Validates first. On success it encodes under the write lock, caches data as the decoded
        /// value and marks the set pending, then raises UpdatedFromApplicationEvent outside the
        /// lock.
        /// </summary>
        public ParameterResult SetObject(object data)
        {
            ParameterResult result = ValidateSet(data);

            if (result == ParameterResult.Success)
            {
                using (_rwlock.Write())
                {
                    if (Description.ParameterType == ParameterType.Primitive || Description.ParameterType == ParameterType.String)
                    {
                        _bytes = ParameterHelper.ConvertDataObjectToBytes(data, Description);
                    }
                    else if (Description.ParameterType == ParameterType.PrimitiveDouble)
                    {
                        // Sent as an integer scaled by 10^DecimalPlaces and rounded to the nearest
                        // one. With 2 places, 0.29 scales to 28.999999999999996 and is sent as 29;
                        // 12.346 is sent as 1235 and cached as 12.35.
                        double multiplier = Math.Pow(10, Description.DecimalPlaces.Value);

                        double scaledValue = Math.Round(((double)data) * multiplier);

                        object castedDouble = ParameterHelper.CastFromDouble(scaledValue, Description);

                        _bytes = ParameterHelper.ConvertDataObjectToBytes(castedDouble, Description);

                        data = scaledValue / multiplier;
                    }
                    else if (Description.ParameterType == ParameterType.UserDefinedByteArray)
                    {
                        // A list that does not convert leaves the parameter as it was.
                        result = ParameterHelper.ObjectListToByteArray(Description.ByteArrayDescriptor, (List<object>)data, out byte[] bytes);
                        // Returning here also skips the pending flag and the event.
                        if (result != ParameterResult.Success)
                        {
                            return result;
                        }
                        _bytes = bytes;
                    }
                    else if (Description.ParameterType == ParameterType.ProtoBuf)
                    {
                        // The capacity is only a starting size and the stream grows as needed.
                        // ToArray is called after the using block, which MemoryStream allows even
                        // once it is disposed.
                        MemoryStream writeStream = new MemoryStream(254);

                        using (writeStream)
                        {
                            ProtoBuf.Serializer.NonGeneric.Serialize(writeStream, data);
                        }

                        _bytes = writeStream.ToArray();
                    }

                    _shadowCopy = data;

                    // Pending blocks TryUpdateRawBytes until ClearSetValuePending, so a controller
                    // read cannot replace the new value in the meantime.
                    SetValuePending = true;
                }

                UpdatedFromApplicationEvent?.Invoke(this, new EventArgs());
            }

            return result;
        }

        public ParameterResult ValidateSet(object data)
        {
            return ParameterHelper.ValidateSet(data, Description);
        }

        /// <summary>
        /// Skips ValidateSet, though UpdateBytes still checks for null and length. Identical bytes
        /// still mark the set pending and raise the event.
        /// </summary>
        public ParameterResult SetBytesFromApplication(byte[] data)
        {
            using (_rwlock.Write())
            {
                UpdateBytes(data);
                SetValuePending = true;
            }

            UpdatedFromApplicationEvent?.Invoke(this, new EventArgs());

            return ParameterResult.Success;
        }

        /// <summary>
        /// Callers hold the write lock. Identical bytes return early and leave the cache as it is;
        /// for byte-array and protobuf types, new bytes clear the cache so that TryGetObject
        /// decodes them again.
        /// </summary>
        private void UpdateBytes(byte[] data)
        {
            if (data == null)
            {
                throw new ArgumentNullException("null bytes");
            }

            else if (ParameterHelper.ValidateByteLength(Description, data) != ParameterResult.Success)
            {
                throw new FormatException("Parameter type does not match the number of bytes received");
            }
            else if (_bytes != null && data.SequenceEqual(_bytes))
            {
                // byte are the same, exit
                
                return;
            }
            else
            {
                _bytes = data;

                if (Description.ParameterType == ParameterType.Primitive
                    || Description.ParameterType == ParameterType.PrimitiveDouble
                    || Description.ParameterType == ParameterType.String)
                {
                    _shadowCopy = ParameterHelper.ConvertBytesToBasicTypes(Description, data);
                }
                else
                {
                    _shadowCopy = null;
                }
            }
        }

        /// <summary>
        /// A null parsed object with a Success result skips the set and still returns Success.
        /// </summary>
        public ParameterResult SetFromString(string objectString)
        {
            ParameterResult result = ParameterResult.Success;
            object parsedInput = null;
            
            result = ParameterHelper.ValidateSetFromString(objectString, Description, out parsedInput);

            if (parsedInput != null && result == ParameterResult.Success)
            {
                result = SetObject(parsedInput);
            }

            return result;
        }

        public ParameterResult ValidateSetFromString(string objectString, out object parameterObject)
        {
            return ParameterHelper.ValidateSetFromString(objectString,Description, out parameterObject);
        }
    }
}
