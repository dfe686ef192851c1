/*
 * Identifies a parameter by Id plus ControllerIndex, serialized with protobuf-net as fields 1 and
 * 2. Two ParameterIds are equal, and hash alike, exactly when both numbers match.
 */
using System;
using ProtoBuf;

namespace RenviRio.Parameters {
    [ProtoContract]
    public class ParameterId {
        [ProtoMember(1)]
        public UInt32 Id { get; set; }

        [ProtoMember(2)]
        public UInt32 ControllerIndex { get; set; }  //Use for future referencing of multidevice parameter calls

        #region Equality and Equality Tests

        public override bool Equals(Object obj) {
            // Equals delegates to ==, so Equals and the operators always agree.
            return ((obj is ParameterId) ? this == (ParameterId)obj : false);
        }
        public override int GetHashCode() {
            // The XOR of both values gives equal ids equal hashes.
            return (Id.GetHashCode() ^ ControllerIndex.GetHashCode());
        }

        public static bool operator ==(ParameterId p1, ParameterId p2) {
            // Two nulls are equal, and null never equals an id.
            if (p1 is null || p2 is null) {
                return p1 is null && p2 is null;
            }
            return p1.Id == p2.Id && p1.ControllerIndex == p2.ControllerIndex;
        }
        public static bool operator !=(ParameterId p1, ParameterId p2) {
            return !(p1 == p2);
        }

        #endregion

        public override string ToString() {
            return String.Format("Id:{0} ControllerIndex:{1}", Id, ControllerIndex);
        }
    }
}
