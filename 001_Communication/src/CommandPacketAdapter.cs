/*
 * Converts command packets to and from their wire form. TransformToDataPacket walks each parameter
 * by reflection into a tree of DataValue nodes, and TransformToCommandPacket rebuilds objects from
 * such a tree. Both directions use reference ids, so an object or string met twice, even in a
 * cycle, is written once and afterwards only referred to by its id. The id maps are reset at the
 * start of each call, so one instance should not run two conversions at the same time. Field
 * lookups are cached per type and name for the life of the adapter.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using Communication.Services;

namespace Communication
{
    public sealed class CommandPacketAdapter
    {
        private const String SYSTEM_OBJECT_TYPE_NAME = "System.Object";

        /// <summary>
        /// Write side: maps each object already emitted to its id. Lookup uses the objects' own
        /// Equals and GetHashCode, so two distinct but equal strings share one id.
        /// </summary>
        private readonly Dictionary<Object, UInt32> __ObjectToReferenceIdMap;
        /// <summary>
        /// Read side: maps ids found in the incoming tree to the objects already rebuilt for them.
        /// </summary>
        private readonly Dictionary<UInt32, Object> __ReferenceIdToObjectMap;
        /// <summary>
        /// Next id to hand out. It is reset to 1 for each outgoing packet, so id 0 is left to mean
        /// "no reference".
        /// </summary>
        private UInt32 __CurrentReferenceId;

        /// <summary>
        /// Caches GetFieldInfo answers, including null when the type has no field of that name.
        /// </summary>
        private readonly Dictionary<TypeWithFieldName, FieldInfo> __TypeWithFieldToFieldInfoMap;
        private readonly Dictionary<AssemblyWithTypeName, Type> __AssemblyWithTypeNameToTypeMap;

        public CommandPacketAdapter()
        {
            __ObjectToReferenceIdMap = new Dictionary<object, uint>();
            __ReferenceIdToObjectMap = new Dictionary<uint, object>();

            __TypeWithFieldToFieldInfoMap = new Dictionary<TypeWithFieldName, FieldInfo>();
            __AssemblyWithTypeNameToTypeMap = new Dictionary<AssemblyWithTypeName, Type>();
        }

        /// <summary>
        /// Rebuilds one object from a node. A node with no value and id 0 is null. A node whose id
        /// is already in the read map is a back-reference and returns the earlier object. Otherwise
        /// the node's Type picks the branch: mapped object types are created and filled field by
        /// field, arrays are created at the child count and filled recursively, strings are taken
        /// as they are, enums are parsed from text, and any other type is returned as the stored
        /// value.
        /// </summary>
        private Object TransformFromDataValue(DataValue dataValue)
        {
            Object result;
            Type type = dataValue.Type;

            if (dataValue.Value == null && dataValue.ReferenceId == 0)
            {
                return null;
            }

            if (__ReferenceIdToObjectMap.TryGetValue(dataValue.ReferenceId, out result))
            {
                return result;
            }

            if (CommunicationClassMapping.IsObjectType(type))
            {
                Type objectType = type;
                // Activator.CreateInstance needs a public parameterless constructor. The fields
                // are then set directly.
                result = Activator.CreateInstance(objectType);

                var dataValues = CastToDataValues(dataValue);

                if (dataValues != null)
                {
                    // The new object is registered before its children are read. A child that
                    // points back at it therefore finds it in the map instead of recursing without
                    // end.
                    if (dataValue.ReferenceId > 0)
                    {
                        __ReferenceIdToObjectMap[dataValue.ReferenceId] = result;
                    }

                    foreach (var childDataValue in dataValues)
                    {
                        CreateObjectProperty(result, objectType, childDataValue);
                    }
                }
            }
            else if (typeof(Array).IsAssignableFrom(type))
            {
                var arrayType = type;
                var arrayElementType = arrayType.GetElementType();
                var dataValues = CastToDataValues(dataValue);
                var array = Array.CreateInstance(arrayElementType, dataValues.Length);

                // Registered before the elements, like objects are, so an element can refer back
                // to its own array.
                __ReferenceIdToObjectMap[dataValue.ReferenceId] = array;

                for (var i = 0; i < dataValues.Length; i++)
                {
                    var childDataValue = dataValues[i];
                    var childValue = TransformFromDataValue(childDataValue);
                    array.SetValue(childValue, i);
                }

                result = array;
            }
            else if (typeof(String).IsAssignableFrom(type))
            {
                result = dataValue.Value;
                __ReferenceIdToObjectMap[dataValue.ReferenceId] = result;
            }
            else if (type.IsEnum)
            {
                // The node's Value must be the member's name as text. For example, "Blue" becomes
                // that member of the node's enum type.
                result = Enum.Parse(type, (String)dataValue.Value);
            }
            else
            {
                result = dataValue.Value;
            }

            return result;
        }

        /// <summary>
        /// Sets one field of the object being rebuilt. The child node's Name selects the field
        /// through GetFieldInfo.
        /// </summary>
        private void CreateObjectProperty(Object parentObject, Type objectType, DataValue childDataValue)
        {
            FieldInfo childFieldInfo = GetFieldInfo(objectType, childDataValue);
            Object childObject = TransformFromDataValue(childDataValue);

            childFieldInfo.SetValue(parentObject, childObject);
        }

        /// <summary>
        /// A composite node's Value must be a DataValue array, and any other type surfaces as
        /// CommunicationException carrying the cast error. A null Value casts to null without
        /// error, and the object branch then skips the fields.
        /// </summary>
        private static DataValue[] CastToDataValues(DataValue dataValue)
        {
            try
            {
                return (DataValue[])dataValue.Value;
            }
            catch (InvalidCastException ex)
            {
                throw new CommunicationException(ex.Message, ex);
            }
        }

        private Type GetTypeFromAssembly(Assembly assembly, String typeName)
        {
            Type result;

            var assemblyAndTypeName = new AssemblyWithTypeName(assembly, typeName);

            if (!__AssemblyWithTypeNameToTypeMap.TryGetValue(assemblyAndTypeName, out result))
            {
                result = assembly.GetType(typeName);
                __AssemblyWithTypeNameToTypeMap[assemblyAndTypeName] = result;
            }

            return result;
        }

        private Type GetTypeFromAssemblyWithoutError(Assembly assembly, String objectTypeName)
        {
            Type result = null;

            var assemblyAndTypeName = new AssemblyWithTypeName(assembly, objectTypeName);

            if (!__AssemblyWithTypeNameToTypeMap.TryGetValue(assemblyAndTypeName, out result))
            {
                result = assembly.GetType(objectTypeName, false);
                __AssemblyWithTypeNameToTypeMap[assemblyAndTypeName] = result;
            }

            return result;
        }

        /// <summary>
        /// Resolves a field by name, trying non-public instance fields first and then public ones.
        /// The answer is cached per type and name.
        /// </summary>
        private FieldInfo GetFieldInfo(Type objectType, DataValue childDataValue)
        {
            FieldInfo childFieldInfo = null;

            String fieldName = childDataValue.Name;
            var typeWithField = new TypeWithFieldName(objectType, fieldName);

            if (!__TypeWithFieldToFieldInfoMap.TryGetValue(typeWithField, out childFieldInfo))
            {
                childFieldInfo = objectType.GetField(fieldName, BindingFlags.Instance | BindingFlags.NonPublic);

                if (childFieldInfo == null)
                {
                    childFieldInfo = objectType.GetField(fieldName, BindingFlags.Instance | BindingFlags.Public);
                }

                __TypeWithFieldToFieldInfoMap[typeWithField] = childFieldInfo;
            }

            return childFieldInfo;
        }

        /// <summary>
        /// Returns the current id and records the object under it. Dictionary.Add throws if the
        /// object already has an id.
        /// </summary>
        private UInt32 GetAndIncreaseReferenceId(Object @object)
        {
            UInt32 objectReference = __CurrentReferenceId;

            __ObjectToReferenceIdMap.Add(@object, objectReference);
            __CurrentReferenceId++;

            return objectReference;
        }

        /// <summary>
        /// Writes every instance field, public or not, as a child node named after the field. A
        /// node takes the runtime type of the field's value, or the declared field type when the
        /// value is null. So a field declared as Object that holds an int is written as Int32.
        /// </summary>
        private object TransformObjectToDataValueArray(Object @object, Type objectType)
        {
            Object result;

            FieldInfo[] fieldInfos = objectType.GetFields(BindingFlags.Instance | BindingFlags.NonPublic | BindingFlags.Public);
            List<DataValue> dataValues = new List<DataValue>(fieldInfos.Length);

            foreach (FieldInfo fieldInfo in fieldInfos)
            {
                Object fieldValue = fieldInfo.GetValue(@object);
                Type fieldType = fieldValue == null ? fieldInfo.FieldType : fieldValue.GetType();

                DataValue childDataValue = TransformToDataValue(fieldValue, fieldType, fieldInfo.Name);
                dataValues.Add(childDataValue);
            }

            result = dataValues.ToArray();

            return result;
        }

        /// <summary>
        /// Writes each element in order. The element type starts as the array's declared element
        /// type and switches to the runtime type of each non-null element. Null elements reuse the
        /// last type seen: object[] { "a", null, 3 } gives nodes typed String, String, Int32.
        /// </summary>
        private object TransformArrayToDataValueArray(Object @object)
        {
            Object result;

            Array array = (Array)@object;
            var dataValues = new List<DataValue>(array.Length);
            var arrayElementType = array.GetType().GetElementType();

            foreach (var arrayElement in array)
            {
                if (arrayElement != null)
                {
                    var arrayItemType = arrayElement.GetType();

                    if (arrayElementType != arrayItemType)
                    {
                        arrayElementType = arrayItemType;
                    }
                }

                var childDataValue = TransformToDataValue(arrayElement, arrayElementType, "");
                dataValues.Add(childDataValue);
            }

            result = dataValues.ToArray();

            return result;
        }

        /// <summary>
        /// Builds one node. A reference object already written becomes a back-reference that
        /// carries only its id and a null value. Otherwise, arrays, strings and mapped object types
        /// that are reference types get a fresh id, then their contents are walked. Other values
        /// are stored as they are, with id 0.
        /// </summary>
        private DataValue TransformToDataValue(Object @object, Type objectType, String name)
        {
            if (objectType == null)
            {
                throw new ArgumentNullException("objectType");
            }

            UInt32 objectReferenceId = 0;
            Object objectValue = @object;

            if (@object != null)
            {
                // Value types stay out of the reference map, so two equal boxed numbers are
                // written twice rather than linked.
                bool isRealObject = objectType.IsValueType == false && @object.GetType().IsValueType == false;

                if (isRealObject && __ObjectToReferenceIdMap.ContainsKey(@object))
                {
                    objectReferenceId = __ObjectToReferenceIdMap[@object];
                    objectValue = null;
                }

                if (objectReferenceId == 0)
                {
                    if (CommunicationClassMapping.IsObjectType(objectType))
                    {
                        if (isRealObject)
                        {
                            // The id is assigned before the fields are walked. A field pointing
                            // back at this object then becomes a back-reference instead of causing
                            // endless recursion.
                            objectReferenceId = GetAndIncreaseReferenceId(@object);
                        }

                        objectValue = TransformObjectToDataValueArray(@object, objectType);
                    }
                    else if (typeof(Array).IsAssignableFrom(objectType))
                    {
                        objectReferenceId = GetAndIncreaseReferenceId(@object);
                        objectValue = TransformArrayToDataValueArray(@object);
                    }
                    else if (typeof(String).IsAssignableFrom(objectType))
                    {
                        objectReferenceId = GetAndIncreaseReferenceId(@object);
                    }
                }
            }

            DataValue result = new DataValue(objectType, name, objectValue, objectReferenceId);
            return result;
        }

        /// <summary>
        /// Reads a received packet. The read map is cleared first, so ids resolve only within this
        /// packet. A top-level parameter whose Value is null becomes null without any id lookup.
        /// </summary>
        public CommandPacket TransformToCommandPacket(DataPacket dataPacket)
        {
            if (dataPacket == null)
            {
                throw new ArgumentNullException("dataPacket");
            }

            List<Object> parameters = new List<object>(dataPacket.DataValues.Length);
            __ReferenceIdToObjectMap.Clear();

            foreach (var parameter in dataPacket.DataValues)
            {
                object parameterValue = parameter.Value == null ? null : TransformFromDataValue(parameter);
                parameters.Add(parameterValue);
            }

            CommandPacket result = new CommandPacket(dataPacket.RequestId, dataPacket.CommandName, dataPacket.ChannelIndex, dataPacket.DeviceIndex, dataPacket.IsException, parameters.ToArray());

            return result;
        }

        /// <summary>
        /// Writes a packet for sending. Ids restart at 1 for each packet. If any parameter fails to
        /// convert, the partial list is dropped and replaced by a single exception node, and the
        /// result is flagged as an exception while keeping the original request id.
        /// </summary>
        public DataPacket TransformToDataPacket(CommandPacket commandPacket)
        {
            if (commandPacket == null)
            {
                throw new ArgumentNullException("commandPacket");
            }

            __ObjectToReferenceIdMap.Clear();
            __CurrentReferenceId = 1;

            List<DataValue> parameters = new List<DataValue>(commandPacket.Parameters.Length);
            Boolean isException = commandPacket.IsException;

            try
            {
                foreach (var parameter in commandPacket.Parameters)
                {
                    if (parameter == null)
                    {
                        // A null parameter becomes an Object-typed node with an empty name and a
                        // null value.
                        DataValue dataValue = new DataValue(typeof(Object), String.Empty, null);
                        parameters.Add(dataValue);
                    }
                    else
                    {
                        Type parameterType = parameter.GetType();
                        DataValue dataValue = TransformToDataValue(parameter, parameterType, "");
                        parameters.Add(dataValue);
                    }
                }
            }
            catch (Exception ex)
            {
                isException = true;
                parameters.Clear();
                parameters.Add(CommunicationHelper.CreateExceptionDataValue(ex));
            }

            DataPacket result = new DataPacket(commandPacket.RequestId, commandPacket.CommandName, commandPacket.ChannelIndex, commandPacket.DeviceIndex, isException, parameters.ToArray());
            return result;
        }

        #region private structs

        /// <summary>
        /// Key for the field cache. Equality falls back to ValueType.Equals over both fields, and
        /// the hash combines both by XOR, with 0 for a null part.
        /// </summary>
        private struct TypeWithFieldName
        {
            private Type __type;
            private String __field;

            public Type Type
            {
                get
                {
                    return __type;
                }
                set
                {
                    __type = value;
                }
            }

            public String Field
            {
                get
                {
                    return __field;
                }
                set
                {
                    __field = value;
                }
            }

            public TypeWithFieldName(Type type, String field)
            {
                __type = type;
                __field = field;
            }

            public override Int32 GetHashCode()
            {
                Int32 result = (__type == null ? 0 : __type.GetHashCode()) ^ (__field == null ? 0 : __field.GetHashCode());
                return result;
            }
        }

        /// <summary>
        /// Key for type lookups by assembly and type name, built the same way as TypeWithFieldName.
        /// </summary>
        private struct AssemblyWithTypeName
        {
            private Assembly __assembly;
            private String __typeName;

            public Assembly Assembly
            {
                get
                {
                    return __assembly;
                }
                set
                {
                    __assembly = value;
                }
            }

            public String TypeName
            {
                get
                {
                    return __typeName;
                }
                set
                {
                    __typeName = value;
                }
            }

            public AssemblyWithTypeName(Assembly assembly, String typeName)
            {
                __assembly = assembly;
                __typeName = typeName;
            }

            public override Int32 GetHashCode()
            {
                Int32 result = (__assembly == null ? 0 : __assembly.GetHashCode()) ^ (__typeName == null ? 0 : __typeName.GetHashCode());
                return result;
            }
        }

        #endregion
    }
}
