/*
 * Translates type names between the server and client sides and resolves server names to Type
 * objects. The static constructor loads ATADevices.dll, fills the list of simple type full names
 * that pass through unchanged, and registers fixed server/client name pairs; every lookup then
 * reads these lists. Each Get and Has method first accepts simple types and arrays of them, then
 * matches a pair by exact name or by name plus "[]". GetServerClass builds on GetServerClassName
 * and searches the app domain, then the loaded assembly, then the extra assembly list.
 */
using System;
using System.Collections.Generic;
using System.Reflection;

namespace Communication {

    public static class CommunicationClassMapping {
        private const string MAPPING_ERROR_MESSAGE = "Error during Communication initialization: name duplication of class mapping";
        public const string ARRAY_BRACKETS = "[]";

        /// <summary>
        /// Loaded once by the static constructor; GetServerClass searches it when Type.GetType
        /// finds nothing.
        /// </summary>
        static readonly Assembly __DataAssembly;
        /// <summary>
        /// Searched last by GetServerClass, in list order, stopping at the first assembly that
        /// knows the name.
        /// </summary>
        static private List<Assembly> __OtherAssemblies = new List<Assembly>();
        static private List<ClassMapping> __ClassMappings;
        /// <summary>
        /// Holds full names such as System.Int32; IsSimpleType is a plain membership test, so names
        /// must match exactly.
        /// </summary>
        static readonly List<string> __SimpleTypes;
        static CommunicationClassMapping() {
            // LoadFrom resolves a relative path against the current directory; if loading fails
            // the static constructor throws, and every member of the class then fails with
            // TypeInitializationException.
            __DataAssembly = Assembly.LoadFrom("ATADevices.dll");

            __SimpleTypes = new List<string>();
            __SimpleTypes.Add(typeof(string).FullName);
            __SimpleTypes.Add(typeof(char).FullName);
            __SimpleTypes.Add(typeof(int).FullName);
            __SimpleTypes.Add(typeof(byte).FullName);
            __SimpleTypes.Add(typeof(sbyte).FullName);
            __SimpleTypes.Add(typeof(short).FullName);
            __SimpleTypes.Add(typeof(ushort).FullName);
            __SimpleTypes.Add(typeof(uint).FullName);
            __SimpleTypes.Add(typeof(long).FullName);
            __SimpleTypes.Add(typeof(ulong).FullName);
            __SimpleTypes.Add(typeof(bool).FullName);
            __SimpleTypes.Add(typeof(DateTime).FullName);
            __SimpleTypes.Add(typeof(decimal).FullName);
            __SimpleTypes.Add(typeof(double).FullName);
            __SimpleTypes.Add(typeof(Guid).FullName);
            __SimpleTypes.Add(typeof(float).FullName);
            __SimpleTypes.Add(typeof(TimeSpan).FullName);

            __ClassMappings = new List<ClassMapping>();
            // Registration goes through AddClassMapping, so a duplicated name stops
            // initialization. The client names use a lower-case first segment, and several of them
            // add an Enums segment.
            AddClassMapping("ATADevices.ATAStatus", "atadevices.ATAStatus");
            AddClassMapping("ATADevices.Information.ATAControllerInfo", "atadevices.Information.ATAControllerInfo");
            AddClassMapping("ATADevices.Information.ATAChannelInfo", "atadevices.Information.ATAChannelInfo");
            AddClassMapping("ATADevices.Information.ATADeviceInfo", "atadevices.Information.ATADeviceInfo");
            AddClassMapping("ATADevices.ATADeviceLocation", "atadevices.Enums.ATADeviceLocation");
            AddClassMapping("ATADevices.ATAResult", "atadevices.Enums.ATAResult");
            AddClassMapping("ATADevices.ATAIdentifyStatus", "atadevices.Enums.ATAIdentifyStatus");
            AddClassMapping("ATADevices.SCSIResult", "atadevices.Enums.SCSIResult");
        }

        static private void Clear() {
            __ClassMappings.Clear();
        }

        static private void AddClassMapping(string serverName, string clientName) {
            // Each new name is checked against both columns, so a name cannot be a server name in
            // one pair and a client name in another; for example, adding ("X",
            // "atadevices.ATAStatus") throws because that client name already exists.
            foreach (ClassMapping classMapping in __ClassMappings)
                if (classMapping.ServerName == serverName || classMapping.ClientName == serverName)
                    throw new InvalidOperationException("Error during Communication initialization: name duplication of class mapping - '" + serverName + "'");
                else if (classMapping.ClientName == clientName || classMapping.ServerName == clientName)
                    throw new InvalidOperationException("Error during Communication initialization: name duplication of class mapping - '" + clientName + "'");

            __ClassMappings.Add(new ClassMapping(serverName, clientName));
        }

        /// <summary>
        /// Maps client names to server names: simple types and arrays of them come back unchanged,
        /// mapped names are translated, and any other name throws CommunicationException.
        /// </summary>
        static public string GetServerClassName(string clientClassName) {
            if (string.IsNullOrEmpty(clientClassName)) throw new ArgumentException(null, "clientClassName");

            string result = null;

            // Simple classes out of {name space}
            if (IsArrayOfSimpleType(clientClassName) || IsSimpleType(clientClassName))
                result = clientClassName;

            // Custom classes
            foreach (ClassMapping classMapping in __ClassMappings) {
                if (classMapping.ClientName == clientClassName) {
                    result = classMapping.ServerName;
                    break;
                }

                // Array names map through their element name, so "atadevices.ATAStatus[]" becomes
                // "ATADevices.ATAStatus[]".
                string serverClientArrayName = classMapping.ClientName + ARRAY_BRACKETS;
                if (serverClientArrayName == clientClassName) {
                    result = classMapping.ServerName + ARRAY_BRACKETS;
                    break;
                }
            }

            if (result == null) throw new CommunicationException("Class '" + clientClassName + "' is not mapped ");

            return result;
        }
        
        /// <summary>
        /// Mirrors GetServerClassName, except that an unmapped name returns null instead of
        /// throwing.
        /// </summary>
        static public string GetClientClassName(string serverClassName) {
            if (string.IsNullOrEmpty(serverClassName)) throw new ArgumentException(null, "serverClassName");

            string result = null;

            // Simple classes out of {name space}
            if (IsArrayOfSimpleType(serverClassName) || IsSimpleType(serverClassName))
                result = serverClassName;

            // Custom classes
            foreach (ClassMapping classMapping in __ClassMappings) {
                if (classMapping.ServerName == serverClassName) {
                    result = classMapping.ClientName;
                    break;
                }

                string serverClientArrayName = classMapping.ServerName + ARRAY_BRACKETS;
                if (serverClientArrayName == serverClassName) {
                    result = classMapping.ClientName + ARRAY_BRACKETS;
                    break;
                }
            }

            return result;
        }

        /// <summary>
        /// Returns true exactly when GetServerClassName would succeed, but gives false instead of
        /// throwing for an unmapped name.
        /// </summary>
        static public bool HasClientClassName(string clientClassName) {
            if (string.IsNullOrEmpty(clientClassName)) throw new ArgumentException(null, "clientClassName");

            if (IsSimpleType(clientClassName) || IsArrayOfSimpleType(clientClassName))
                return true;

            foreach (ClassMapping classMapping in __ClassMappings) {
                string clintClientClassName = classMapping.ClientName + ARRAY_BRACKETS;
                if (classMapping.ClientName == clientClassName || clintClientClassName == clientClassName)
                    return true;
            }

            return false;
        }

        /// <summary>
        /// The server-side counterpart: returns true exactly when GetClientClassName would return a
        /// non-null name.
        /// </summary>
        static public bool HasServerClassName(string serverClassName) {
            if (string.IsNullOrEmpty(serverClassName)) throw new ArgumentException(null, "serverClassName");

            if (IsSimpleType(serverClassName) || IsArrayOfSimpleType(serverClassName))
                return true;

            foreach (ClassMapping classMapping in __ClassMappings) {
                string clintClientClassName = classMapping.ServerName + ARRAY_BRACKETS;
                if (classMapping.ServerName == serverClassName || clintClientClassName == serverClassName)
                    return true;
            }

            return false;
        }

        static public bool IsSimpleType(string typeName) {
            return __SimpleTypes.Contains(typeName);
        }

        /// <summary>
        /// Drops the last two characters of the full name, which for a one-dimensional array are
        /// "[]", and tests what remains. For example, int[] leaves System.Int32 and gives true,
        /// while int[][] leaves System.Int32[] and gives false.
        /// </summary>
        static public bool IsArrayOfSimpleType(Type type) {
            if (type.IsArray) {
                string typeName = type.FullName.Substring(0, type.FullName.Length - 2);
                return IsSimpleType(typeName);
            }

            return false;
        }

        /// <summary>
        /// Resolves the name with Type.GetType without throwing: "System.Byte[]" resolves and gives
        /// true, while a name that cannot be resolved gives false.
        /// </summary>
        static public bool IsArrayOfSimpleType(string typeName) {
            if (string.IsNullOrEmpty(typeName)) throw new ArgumentException(null, "typeName");

            Type type = Type.GetType(typeName, false);
            if (type != null && type.IsArray) {
                string elemType = type.FullName.Substring(0, type.FullName.Length - 2);
                return IsSimpleType(elemType);
            }

            return false;
        }

        /// <summary>
        /// The first test holds for every type, so the remaining tests decide. The result is true
        /// for types that are none of string, arrays, listed simple types, enums or Enum itself;
        /// for example, int and int[] both give false.
        /// </summary>
        static public bool IsObjectType(Type type) {
            if (type == null) throw new ArgumentNullException("type");

            return (typeof(object).IsAssignableFrom(type)) && (!typeof(string).IsAssignableFrom(type)) &&
                !typeof(Array).IsAssignableFrom(type) && !IsSimpleType(type.FullName) && (!type.IsEnum) && (type != typeof(Enum));
        }

        /// <summary>
        /// A trailing "[]" is removed before mapping, so an array name returns its element type,
        /// not the array type.
        /// </summary>
        static public Type GetServerClass(string typeName) {
            if (string.IsNullOrEmpty(typeName)) throw new ArgumentException(null, "typeName");

            Type type = null;
            if (typeName.EndsWith("[]")) {
                typeName = typeName.Substring(0, typeName.Length - 2);
            }
            // Throws CommunicationException for an unmapped name before any search runs.
            typeName = GetServerClassName(typeName);

            // Custom classes [in App domain]
            type = Type.GetType(typeName);

            if (type == null) {
                // Custom classes [in data assembly]
                type = __DataAssembly.GetType(typeName);

                if (type == null) {
                    // Custom classes [in other assemblies]
                    foreach (Assembly assembly in __OtherAssemblies) {
                        // The first assembly that knows the name wins; if none does, null is
                        // returned.
                        type = assembly.GetType(typeName);
                        if (type != null)
                            break;
                    }
                }
            }

            return type;
        }

        /// <summary>
        /// An immutable name pair; the constructor requires both names to be non-empty.
        /// </summary>
        internal class ClassMapping {
            readonly string __ServerName;
            readonly string __ClientName;

            internal ClassMapping(string serverName, string clientName) {
                if (string.IsNullOrEmpty(serverName)) throw new ArgumentException(null, "serverName");
                if (string.IsNullOrEmpty(clientName)) throw new ArgumentException(null, "clientName");

                __ServerName = serverName;
                __ClientName = clientName;
            }

            internal string ServerName { get { return __ServerName; } }
            internal string ClientName { get { return __ClientName; } }
        }
    }
}
