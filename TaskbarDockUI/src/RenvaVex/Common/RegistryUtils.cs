using System;
using Microsoft.Win32;

namespace RenvaVex.Common {
    /// <summary>
    /// This class provides utility methods for dealing with registry. 
    /// They come in two flavors: Current User, or Local Machine. Just keep in mind
    /// Current User means HKeyCurrentUser hive, and is not administrative privilege limited.
    /// Local Machine registry hive requires
    /// administrative privilege, and as such, if you have limited user, or are running
    /// under Vista or Windows 7, your operations may fail.
    /// The implementation here is not optimized for speed, but created for the
    /// convenience of the programmer who wants to work with registry values without
    /// worrying about if the key exists or not, creating or opening parents sequentially,
    /// respecting the completeness of the key string and not worrying about if the
    /// paths have an extra slew (\) anywhere in the string or not, and not worrying
    /// about the complexities associated with having to dispose of the registry key
    /// after you are done with them.
    /// This set of methods uses c# using statement silenty around the reads and writes
    /// so the registry objects get disposed of automatically.
    /// </summary>
    public static class RegistryUtils {
        /// <summary>
        /// You cannot open a value directly from the registry, without grabbing an
        /// instance into the right hive with proper privilege. All other operations
        /// start with an open using this method, and then operate on the value that is
        /// read.
        /// And it is your job to close the registry after the operation is done. The 
        /// methods below use the using blocks to silently close.
        /// </summary>
        /// <param name="BaseKey">You specify either RegistryKey.CurrentUser or 
        /// RegistryKey.LocalMachine as the value</param>
        /// <param name="SubKey">This is the key under the BaseKey. The slashes need to
        /// point backwards in the path name.</param>
        /// <param name="CreateIfMissing">If you intend to save a value, you'd use true</param>
        /// <param name="WriteAccessNeeded">Again, if you intend to save a value, you'd use
        /// true</param>
        /// <returns>null if not found</returns>
        private static RegistryKey GetKey(RegistryKey BaseKey, string SubKey, bool CreateIfMissing,
            bool WriteAccessNeeded) {
            // Trimming comes before the empty check, so a key made only of spaces also counts as
            // empty and yields null rather than opening the hive root.
            SubKey = SubKey.Trim();
            if (0 == SubKey.Length) return null;
            // ReSharper disable InvertIf
            if (SubKey.EndsWith("\\")) SubKey = SubKey.Substring(0, SubKey.Length - 1);
            // ReSharper restore InvertIf
            if (CreateIfMissing) return BaseKey.CreateSubKey(SubKey,
                WriteAccessNeeded ? RegistryKeyPermissionCheck.ReadWriteSubTree : RegistryKeyPermissionCheck.ReadSubTree);
            // Without creation a missing key gives null, which the delete methods treat as nothing
            // to do and Load treats as "use the default". Only one trailing backslash is removed
            // above, so "A\\B\\\\" still ends with a backslash here.
            return BaseKey.OpenSubKey(SubKey,
                WriteAccessNeeded ? RegistryKeyPermissionCheck.ReadWriteSubTree : RegistryKeyPermissionCheck.Default);
        }
        /// <summary>
        /// This method deletes a value from the desired SubKey and BaseKey combination
        /// but omits the interior methods from having to deal with precisely controlling 
        /// the behavior of the Registry using external parameters.
        /// If you want a method that completely controls the behavior by exposing the
        /// parameters of each call, you should write it this way, and any future changes
        /// should be done exclusively in those methods, where the other methods simply 
        /// call those methods with the right parameters where needed. To make it easier,
        /// I am doing the reversed version, where the core method has limited controls,
        /// and happens to call the methods with more control. Basically, this is a 
        /// wrapper functionality.
        /// </summary>
        /// <param name="SubKey">The non-root part of the registry key where the value resides</param>
        /// <param name="ValueName">The name or key of the value to be deleted</param>
        /// <param name="BaseKey">The base hive</param>
        private static void DeleteValue(string SubKey, string ValueName, RegistryKey BaseKey) {
            // Write access is requested because DeleteValue needs it. The key is never created, so
            // deleting from a path that does not exist leaves the registry untouched.
            using (RegistryKey Key = GetKey(BaseKey, SubKey, false, true)) {
                if (Key == null) {
                    return;
                }
                // Passing false means a value that is already absent is not an error, so repeated
                // deletes are harmless.
                Key.DeleteValue(ValueName, false);
            }
        }
        /// <summary>
        /// This method deletes a value from the Current User hive.
        /// </summary>
        /// <param name="SubKey">The non-root part of the registry key where the value resides</param>
        /// <param name="ValueName">The name or key of the value to be deleted</param>
        public static void DeleteValueCU(string SubKey, string ValueName) {
            // Same rules as DeleteValue, run against the current user hive.
            DeleteValue(SubKey, ValueName, Registry.CurrentUser);
        }
        /// <summary>
        /// This method deletes a value from the Local Machine hive.
        /// </summary>
        /// <param name="SubKey">The non-root part of the registry key where the value resides</param>
        /// <param name="ValueName">The name or key of the value to be deleted</param>
        public static void DeleteValueLM(string SubKey, string ValueName) {
            // Same rules as DeleteValue, run against the local machine hive. This hive usually
            // needs administrative rights to write, as the class summary says.
            DeleteValue(SubKey, ValueName, Registry.LocalMachine);
        }
        /// <summary>
        /// This method deletes a key (along with all of its subtree) for the passed base key, and sub key.
        /// </summary>
        /// <param name="KeyName">The name of the key to be deleted.</param>
        /// <param name="SubKey">The subkey of the BaseKey where the operation is going to take place</param>
        /// <param name="BaseKey">The base hive</param>
        public static void DeleteKey(string KeyName, string SubKey, RegistryKey BaseKey) {
            // An empty KeyName returns before any key is opened, so the parent key and its subtree
            // are never touched.
            if (0 == KeyName.Length) return;
            // The parent SubKey is opened with write access but not created. A missing parent
            // returns quietly.
            using (RegistryKey TargetKey = GetKey(BaseKey, SubKey, false, true)) {
                if (TargetKey == null) return;
                // This removes KeyName and every key and value below it under the opened parent.
                // The overload used here throws if KeyName does not exist under that parent,
                // unlike the missing-parent case above.
                TargetKey.DeleteSubKeyTree(KeyName);
            }
        }
        /// <summary>
        /// This method deletes a key (along with all of its subtree) in the Current User registry hive for the passed base key, and sub key.
        /// </summary>
        /// <param name="SubKey">The subkey of the BaseKey where the operation is going to take place</param>
        /// <param name="KeyName">The name of the key to be deleted.</param>
        public static void DeleteKeyCU(string SubKey, string KeyName) {
            // The parameter order differs from DeleteKey: here SubKey comes first and KeyName
            // second.
            DeleteKey(KeyName, SubKey, Registry.CurrentUser);
        }
        /// <summary>
        /// This method deletes a key (along with all of its subtree) in the Local Machine registry hive for the passed base key, and sub key.
        /// </summary>
        /// <param name="SubKey">The subkey of the BaseKey where the operation is going to take place</param>
        /// <param name="KeyName">The name of the key to be deleted.</param>
        public static void DeleteKeyLM(string SubKey, string KeyName) {
            // The parameter order differs from DeleteKey: here SubKey comes first and KeyName
            // second.
            DeleteKey(KeyName, SubKey, Registry.LocalMachine);
        }
        /// <summary>
        /// This method saves a value in the desired BaseKey and SubKey combination. The
        /// value type can be a string, string array, byte array, and an integer array.
        /// You can use any of the overload convenience methods if you have to save one
        /// of these four data types. For any other types, you want to extend this method
        /// using the same type of code.
        /// </summary>
        /// <param name="SubKey">The sub key of the base key.</param>
        /// <param name="ValueName">The value name where the value will be saved</param>
        /// <param name="Value">Only proper data types are accepted.</param>
        /// <param name="BaseKey">The base hive</param>
        public static void Save(string SubKey, string ValueName, object Value, RegistryKey BaseKey) {
            try {
                // Saving always creates the whole path if it is missing, so callers never need to
                // prepare parent keys.
                using (RegistryKey TargetKey = GetKey(BaseKey, SubKey, true, true)) {
                    if (TargetKey == null) return;
                    // The registry kind follows the runtime type of Value. A string becomes
                    // REG_SZ, a string[] becomes REG_MULTI_SZ, a byte[] becomes REG_BINARY, and an
                    // int becomes REG_DWORD. The matching Load overloads cast back to those same
                    // types.
                    TargetKey.SetValue(ValueName, Value);
                }
            } finally {
            }
        }
        /// <summary>
        /// This method saves a value in the Current User hive. The value type can be a 
        /// string. 
        /// </summary>
        /// <param name="SubKey">The sub key of the base key.</param>
        /// <param name="ValueName">The value name where the value will be saved</param>
        /// <param name="Value">The value to be saved</param>
        public static void SaveCU(string SubKey, string ValueName, string Value) {
            // The string is stored as REG_SZ in the current user hive.
            Save(SubKey, ValueName, Value, Registry.CurrentUser);
        }
        /// <summary>
        /// This method saves a value in the Local Machine hive. The value type can be a 
        /// string.
        /// </summary>
        /// <param name="SubKey">The sub key of the base key.</param>
        /// <param name="ValueName">The value name where the value will be saved</param>
        /// <param name="Value">The value to be saved</param>
        public static void SaveLM(string SubKey, string ValueName, string Value) {
            Save(SubKey, ValueName, Value, Registry.LocalMachine);
        }
        /// <summary>
        /// This method saves a value in the Current User hive. The value type can be a 
        /// string array.
        /// </summary>
        /// <param name="SubKey">The sub key of the base key.</param>
        /// <param name="ValueName">The value name where the value will be saved</param>
        /// <param name="Value">The value to be saved</param>
        public static void SaveCU(string SubKey, string ValueName, string[] Value) {
            Save(SubKey, ValueName, Value, Registry.CurrentUser);
        }
        /// <summary>
        /// This method saves a value in the Local Machine hive. The value type can be a 
        /// string array.
        /// </summary>
        /// <param name="SubKey">The sub key of the base key.</param>
        /// <param name="ValueName">The value name where the value will be saved</param>
        /// <param name="Value">The value to be saved</param>
        public static void SaveLM(string SubKey, string ValueName, string[] Value) {
            Save(SubKey, ValueName, Value, Registry.LocalMachine);
        }
        /// <summary>
        /// This method saves a value in the Current User hive. The value type can be a
        /// byte array.
        /// </summary>
        /// <param name="SubKey">The sub key of the base key.</param>
        /// <param name="ValueName">The value name where the value will be saved</param>
        /// <param name="Value">The value to be saved</param>
        public static void SaveCU(string SubKey, string ValueName, byte[] Value) {
            Save(SubKey, ValueName, Value, Registry.CurrentUser);
        }
        /// <summary>
        /// This method saves a value in the Local Machine hive. The value type can be a
        /// byte array.
        /// </summary>
        /// <param name="SubKey">The sub key of the base key.</param>
        /// <param name="ValueName">The value name where the value will be saved</param>
        /// <param name="Value">The value to be saved</param>
        public static void SaveLM(string SubKey, string ValueName, byte[] Value) {
            Save(SubKey, ValueName, Value, Registry.LocalMachine);
        }
        /// <summary>
        /// This method saves a value in the Current User hive. The value type can be a
        /// four byte integer array, stored as a REG_BINARY value.
        /// </summary>
        /// <param name="SubKey">The sub key of the base key.</param>
        /// <param name="ValueName">The value name where the value will be saved</param>
        /// <param name="Value">The value to be saved</param>
        public static void SaveCU(string SubKey, string ValueName, int[] Value) {
            // The ints are packed to bytes first, so the value is stored as REG_BINARY rather than
            // as a list of numbers. The int[] LoadCU overload reverses the packing.
            Save(SubKey, ValueName, IntArrayToByteArray(Value), Registry.CurrentUser);
        }
        /// <summary>
        /// This method saves a value in the Local Machine hive. The value type can be a
        /// four byte integer array, stored as a REG_BINARY value.
        /// </summary>
        /// <param name="SubKey">The sub key of the base key.</param>
        /// <param name="ValueName">The value name where the value will be saved</param>
        /// <param name="Value">The value to be saved</param>
        public static void SaveLM(string SubKey, string ValueName, int[] Value) {
            // The ints are packed to bytes first, so the value is stored as REG_BINARY. The int[]
            // LoadLM overload reverses the packing.
            Save(SubKey, ValueName, IntArrayToByteArray(Value), Registry.LocalMachine);
        }
        /// <summary>
        /// This method saves a value in the Current User hive. The value type can be a
        /// four byte integer.
        /// </summary>
        /// <param name="SubKey">The sub key of the base key.</param>
        /// <param name="ValueName">The value name where the value will be saved</param>
        /// <param name="Value">The value to be saved</param>
        public static void SaveCU(string SubKey, string ValueName, int Value) {
            // The value is stored as REG_DWORD, which the int LoadCU overload unboxes directly.
            Save(SubKey, ValueName, Value, Registry.CurrentUser);
        }
        /// <summary>
        /// This method saves a value in the Local Machine hive. The value type can be a
        /// four byte integer.
        /// </summary>
        /// <param name="SubKey">The sub key of the base key.</param>
        /// <param name="ValueName">The value name where the value will be saved</param>
        /// <param name="Value">The value to be saved</param>
        public static void SaveLM(string SubKey, string ValueName, int Value) {
            // The value is stored as REG_DWORD, which the int LoadLM overload unboxes directly.
            Save(SubKey, ValueName, Value, Registry.LocalMachine);
        }
        /// <summary>
        /// This method saves a value in the Current User hive. The value type can be a
        /// bool. The bool is saved as "0" or "1" values in a string value type.
        /// </summary>
        /// <param name="SubKey">The sub key of the base key.</param>
        /// <param name="ValueName">The value name where the value will be saved</param>
        /// <param name="Value">The value to be saved</param>
        public static void SaveCU(string SubKey, string ValueName, bool Value) {
            // Flags are written as the strings "1" and "0" so that the bool loaders can compare
            // against "1".
            Save(SubKey, ValueName, Value ? "1" : "0", Registry.CurrentUser);
        }
        /// <summary>
        /// This method saves a value in the Local Machine hive. The value type can be a
        /// bool. The bool is saved as "0" or "1" values in a string value type.
        /// </summary>
        /// <param name="SubKey">The sub key of the base key.</param>
        /// <param name="ValueName">The value name where the value will be saved</param>
        /// <param name="Value">The value to be saved</param>
        public static void SaveLM(string SubKey, string ValueName, bool Value) {
            // Flags are written as the strings "1" and "0" so that the bool loaders can compare
            // against "1".
            Save(SubKey, ValueName, Value ? "1" : "0", Registry.LocalMachine);
        }
        /// <summary>
        /// This method loads a value from the desired BaseKey and SubKey combination. The
        /// value type can be a string, string array, byte array, and an integer array.
        /// You can use any of the overload convenience methods if you have to load one
        /// of these four data types. For any other types, you want to extend this method
        /// using the same type of code.
        /// </summary>
        /// <param name="SubKey">The sub key of the base key.</param>
        /// <param name="ValueName">The value name from where the value will be loaded</param>
        /// <param name="DefaultValue">The return value in case we cannot read it for some
        /// reason, like the value cannot be found.</param>
        /// <param name="BaseKey">The base hive</param>
        public static object Load(string SubKey, string ValueName, object DefaultValue, 
            RegistryKey BaseKey) {
            // The key is opened read only and never created, so loading has no side effects on the
            // registry.
            using (RegistryKey TargetKey = GetKey(BaseKey, SubKey, false, false)) {
                if (TargetKey == null) {
                    return DefaultValue;
                }
                // GetValue already returns DefaultValue when the value name is missing.
                var ReturnValue = TargetKey.GetValue(ValueName, DefaultValue);
                // The null check covers a null result, so callers get the default rather than null
                // unless they passed null themselves.
                return ReturnValue ?? DefaultValue;
            }
        }
        /// <summary>
        /// This method loads a string value from the Current User hive.
        /// </summary>
        /// <param name="SubKey">The sub key of the base key.</param>
        /// <param name="ValueName">The value name from where the value will be loaded</param>
        public static string LoadCU(string SubKey, string ValueName) {
            // The empty string stands in as the default when the key or value is missing.
            return (string)Load(SubKey, ValueName, "", Registry.CurrentUser);
        }
        /// <summary>
        /// This method loads a string value from the Local Machine hive.
        /// </summary>
        /// <param name="SubKey">The sub key of the base key.</param>
        /// <param name="ValueName">The value name from where the value will be loaded</param>
        public static string LoadLM(string SubKey, string ValueName) {
            // The empty string stands in as the default when the key or value is missing.
            return (string)Load(SubKey, ValueName, "", Registry.LocalMachine);
        }
        /// <summary>
        /// This method loads a string value from the Current User hive.
        /// </summary>
        /// <param name="SubKey">The sub key of the base key.</param>
        /// <param name="ValueName">The value name from where the value will be loaded</param>
        /// <param name="DefaultValue">The default value to be returned if it can't be loaded.</param>
        public static string LoadCU(string SubKey, string ValueName, string DefaultValue) {
            return (string)Load(SubKey, ValueName, DefaultValue, Registry.CurrentUser);
        }
        /// <summary>
        /// This method loads a string value from the Local Machine hive.
        /// </summary>
        /// <param name="SubKey">The sub key of the base key.</param>
        /// <param name="ValueName">The value name from where the value will be loaded</param>
        /// <param name="DefaultValue">The default value to be returned if it can't be loaded.</param>
        public static string LoadLM(string SubKey, string ValueName, string DefaultValue) {
            return (string)Load(SubKey, ValueName, DefaultValue, Registry.LocalMachine);
        }
        /// <summary>
        /// This method loads a string array value from the Current User hive.
        /// </summary>
        /// <param name="SubKey">The sub key of the base key.</param>
        /// <param name="ValueName">The value name from where the value will be loaded</param>
        /// <param name="DefaultValue">The default value to be returned if it can't be loaded.</param>
        public static string[] LoadCU(string SubKey, string ValueName, string[] DefaultValue) {
            // A REG_MULTI_SZ value comes back as string[], which matches what SaveCU writes for a
            // string array.
            return (string[]) Load(SubKey, ValueName, DefaultValue, Registry.CurrentUser);
        }
        /// <summary>
        /// This method loads a string array value from the Local Machine hive.
        /// </summary>
        /// <param name="SubKey">The sub key of the base key.</param>
        /// <param name="ValueName">The value name from where the value will be loaded</param>
        /// <param name="DefaultValue">The default value to be returned if it can't be loaded.</param>
        public static string[] LoadLM(string SubKey, string ValueName, string[] DefaultValue) {
            return (string[]) Load(SubKey, ValueName, DefaultValue, Registry.LocalMachine);
        }
        /// <summary>
        /// This method loads a byte array value from the Current User hive.
        /// </summary>
        /// <param name="SubKey">The sub key of the base key.</param>
        /// <param name="ValueName">The value name from where the value will be loaded</param>
        /// <param name="DefaultValue">The default value to be returned if it can't be loaded.</param>
        public static byte[] LoadCU(string SubKey, string ValueName, byte[] DefaultValue) {
            // A REG_BINARY value comes back as byte[], which matches what SaveCU writes for a byte
            // array.
            return (byte[]) Load(SubKey, ValueName, DefaultValue, Registry.CurrentUser);
        }
        /// <summary>
        /// This method loads a byte array value from the Local Machine hive.
        /// </summary>
        /// <param name="SubKey">The sub key of the base key.</param>
        /// <param name="ValueName">The value name from where the value will be loaded</param>
        /// <param name="DefaultValue">The default value to be returned if it can't be loaded.</param>
        public static byte[] LoadLM(string SubKey, string ValueName, byte[] DefaultValue) {
            return (byte[]) Load(SubKey, ValueName, DefaultValue, Registry.LocalMachine);
        }
        /// <summary>
        /// This method loads a four byte int array value from the Current User hive.
        /// </summary>
        /// <param name="SubKey">The sub key of the base key.</param>
        /// <param name="ValueName">The value name from where the value will be loaded</param>
        /// <param name="DefaultValue">The default value to be returned if it can't be loaded.</param>
        public static int[] LoadCU(string SubKey, string ValueName, int[] DefaultValue) {
            // The default is packed to bytes so that Load hands back a byte[] whether the value
            // was found or not. A single unpack step then serves both cases. For example, a
            // default of {5} becomes 4 bytes and unpacks back to {5}.
            return ByteArrayToIntArray((byte[]) Load(SubKey, ValueName, 
                IntArrayToByteArray(DefaultValue), Registry.CurrentUser));
        }
        /// <summary>
        /// This method loads a four byte ine array value from the Local Machine hive.
        /// </summary>
        /// <param name="SubKey">The sub key of the base key.</param>
        /// <param name="ValueName">The value name from where the value will be loaded</param>
        /// <param name="DefaultValue">The default value to be returned if it can't be loaded.</param>
        public static int[] LoadLM(string SubKey, string ValueName, int[] DefaultValue) {
            // The default is packed to bytes so that Load hands back a byte[] on both paths before
            // it is unpacked.
            return ByteArrayToIntArray((byte[]) Load(SubKey, ValueName,
                IntArrayToByteArray(DefaultValue), Registry.LocalMachine));
        }
        /// <summary>
        /// This method loads an integer value from the Current User hive.
        /// </summary>
        /// <param name="SubKey">The sub key of the base key.</param>
        /// <param name="ValueName">The value name from where the value will be loaded</param>
        /// <param name="DefaultValue">The default value to be returned if it can't be loaded.</param>
        public static int LoadCU(string SubKey, string ValueName, int DefaultValue) {
            // The default is boxed as an int, so a missing value unboxes the same way as a stored
            // REG_DWORD.
            return (int) Load(SubKey, ValueName, DefaultValue, Registry.CurrentUser);
        }
        /// <summary>
        /// This method loads an integer value from the Local Machine hive.
        /// </summary>
        /// <param name="SubKey">The sub key of the base key.</param>
        /// <param name="ValueName">The value name from where the value will be loaded</param>
        /// <param name="DefaultValue">The default value to be returned if it can't be loaded.</param>
        public static int LoadLM(string SubKey, string ValueName, int DefaultValue) {
            return (int) Load(SubKey, ValueName, DefaultValue, Registry.LocalMachine);
        }
        /// <summary>
        /// This method loads a bool value from the Current User hive. The assumption is
        /// your bool values are being saved as strings with "0" or "1" values.
        /// </summary>
        /// <param name="SubKey">The sub key of the base key.</param>
        /// <param name="ValueName">The value name from where the value will be loaded</param>
        /// <param name="DefaultValue">The default value to be returned if it can't be loaded.</param>
        public static bool LoadCU(string SubKey, string ValueName, bool DefaultValue) {
            // Only the exact string "1" reads as true. A stored "0", "true" or "" all read as
            // false. A missing value falls back to DefaultValue through its "1" or "0" form.
            return "1" == (string)Load(SubKey, ValueName, DefaultValue? "1": "0",
                Registry.CurrentUser);
        }
        /// <summary>
        /// This method loads a bool value from the Local Machine hive. The assumption is
        /// your bool values are being saved as strings with "0" or "1" values.
        /// </summary>
        /// <param name="SubKey">The sub key of the base key.</param>
        /// <param name="ValueName">The value name from where the value will be loaded</param>
        /// <param name="DefaultValue">The default value to be returned if it can't be loaded.</param>
        public static bool LoadLM(string SubKey, string ValueName, bool DefaultValue) {
            // Only the exact string "1" reads as true. A missing value falls back to DefaultValue
            // through its "1" or "0" form.
            return "1" == (string)Load(SubKey, ValueName, DefaultValue ? "1" : "0",
                Registry.LocalMachine);
        }
        /// <summary>
        /// This method converts an integer array to a byte array, where each integer
        /// is converted to four bytes, and packed into the byte array.
        /// </summary>
        /// <param name="ArrayConvert">The array to convert</param>
        private static byte[] IntArrayToByteArray(int[] ArrayConvert) {
            // Each int takes four bytes, so {1, 256} gives 8 bytes. An empty array gives an empty
            // byte array.
            int DataSize = ArrayConvert.Length * sizeof(int);
            byte[] ByteBuffer = new byte[DataSize];
            // BlockCopy copies the raw memory of the ints, so the bytes follow the machine's byte
            // order. On a little-endian machine {1, 256} becomes 01 00 00 00 00 01 00 00.
            Buffer.BlockCopy(ArrayConvert, 0, ByteBuffer, 0, DataSize);
            return ByteBuffer;
        }
        /// <summary>
        /// This method converts a byte array to an integer array, where each four bytes
        /// are extracted to from the byte array to fill up the integer array.
        /// </summary>
        /// <param name="ArrayConvert">The array to convert</param>
        private static int[] ByteArrayToIntArray(byte[] ArrayConvert) {
            int DataSize = ArrayConvert.Length;
            // Four bytes make one int. For example, 12 bytes give 3 ints and an empty array gives
            // no ints.
            var ReturnValue = new int[DataSize / sizeof(int)];
            // All DataSize bytes are copied in machine byte order, which is the reverse of
            // IntArrayToByteArray, so a saved array reads back unchanged.
            Buffer.BlockCopy(ArrayConvert, 0, ReturnValue, 0, DataSize);
            return ReturnValue;
        }
    }
}
