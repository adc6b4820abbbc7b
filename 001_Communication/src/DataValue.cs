/*
 * An immutable typed, named value with an optional reference id, used as an entry of
 * DataPacket.DataValues. A value can itself be a DataValue array, which gives nested structures.
 * Equals compares type, name, value and reference id, and walks nested arrays element by element.
 */
using System;
using System.Diagnostics;

namespace Communication {

    [DebuggerDisplay("Type = {Type.Name}, Name = {Name}, ReferenceId = {ReferenceId}, Value = {Value.ToString()}")]
    public sealed class DataValue {
        private readonly Type __Type;
        private readonly string __Name;
        private readonly object __Value;
        private readonly uint __ReferenceId;

        /// <summary>
        /// The value may be null; ReferenceId stays 0 when this overload is used.
        /// </summary>
        public DataValue(Type type, string name, object value) {
            if (type == null) throw new ArgumentNullException("type");
            if (name == null) throw new ArgumentNullException("name");

            __Type = type;
            __Name = name;
            __Value = value;
        }

        public DataValue(Type type, string name, object value, UInt32 referenceId)
            : this(type, name, value) {
            // The test is against System.ValueType itself, so only that exact type with a nonzero
            // id is rejected; typeof(int) with id 5 passes.
            if (type == typeof(ValueType) && referenceId > 0)
                throw new ArgumentException(null, "type/referenceId");

            __ReferenceId = referenceId;
        }

        public Type Type { get { return __Type; } }
        public string Name { get { return __Name; } }
        public object Value { get { return __Value; } }
        public UInt32 ReferenceId { get { return __ReferenceId; } }

        public override bool Equals(object obj) {
            if (obj == null)
                return false;

            DataValue toCompare = (DataValue)obj;

            if (__Type != toCompare.__Type) {
                if (__Type == null || !__Type.Equals(toCompare.__Type))
                    return false;
            }

            if (__Name != toCompare.__Name) {
                if (__Name == null || !__Name.Equals(toCompare.__Name))
                    return false;
            }

            // Two DataValue arrays are equal when their lengths match and each pair of elements is
            // equal, recursing into nested arrays.
            if (__Value is DataValue[] && toCompare.__Value is DataValue[]) {
                DataValue[] myDataValues = (DataValue[])__Value;
                DataValue[] compareDataValues = (DataValue[])toCompare.__Value;
                if (myDataValues.Length != compareDataValues.Length)
                    return false;

                for (int i = 0; i < myDataValues.Length; ++i)
                    if (! myDataValues[i].Equals(compareDataValues[i]))
                        return false;
            }
            else {
                // Other values use reference equality first, then Equals. Two boxed 5s are
                // therefore equal, but two distinct byte arrays with the same contents are not,
                // because arrays compare by reference.
                if (__Value != toCompare.__Value) {
                    if (__Value == null || !__Value.Equals(toCompare.__Value))
                        return false;
                }
            }

            if (__ReferenceId != toCompare.__ReferenceId)
                return false;

            return true;
        }
    }
}
