using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Runtime.InteropServices;
using System.Security.Permissions;
using Soltano.Driver.Contracts;
using Soltano.ErrorCodes;
using Soltano.Logger.Contracts;

namespace Soltano.Driver.Common
{
    /// <summary>
    /// helper class for encapsuling commonly used methods and functions used by the driver.
    /// </summary>
    public static class DriverHelper
    {
        /// <summary>
        /// returns the array Index given by the DRV-Code. This mapping is used e.g. in Parameter.cs (_dctCommandParameter) and in CmdMemory.cs (mapArrayParIndex)
        /// </summary>
        /// <param name="code">the DRV code</param>
        /// <returns>the index which corresponds to the given code</returns>
        public static ushort Code2Index(ushort code)
        {
            // The mapping mirrors codes downward from 24575: code 24575 gives index 0 and code
            // 24570 gives index 5. Any code above 24575 also gives 0, so index 0 is ambiguous.
            return code <= 24575 ? (ushort)(24575 - code) : (ushort)0;
        }

        /// <summary>
        /// returns the DRV-Index as given by the array index.
        /// </summary>
        /// <param name="index">the array Index</param>
        /// <returns>the DRV-Index which corresponds to the given Index</returns>
        public static ushort Index2Code(ushort index)
        {
            // This is the same mirror as Code2Index, so the two are inverses within 0..24575.
            // Index 3 gives code 24572, and any index above 24575 collapses to 0.
            return index <= 24575 ? (ushort)(24575 - index) : (ushort)0;
        }

        /// <summary>
        /// Converts a <code>string</code> to a pointer to unmanaged memory.
        /// </summary>
        /// <param name="data"><code>string</code> to convert</param>
        /// <returns>pointer to unmanaged memory</returns>
        [PermissionSet(SecurityAction.Demand, Name = "FullTrust")]
        public static IntPtr GetPtrFromString(string data)
        {
            // copy the string into the new buffer
            return Marshal.StringToCoTaskMemAnsi(data);
        }

        /// <summary>
        /// Converts a pointer to unmanaged memory to a <code>string</code>.
        /// </summary>
        /// <param name="data">pointer to convert</param>
        /// <param name="size">size of the data in the unmanaged memory</param>
        /// <returns><code>string</code> found under the pointer</returns>
        [PermissionSet(SecurityAction.Demand, Name = "FullTrust")]
        public static string GetStringFromPtr(IntPtr data, int size)
        {
            // convert the data
            return Marshal.PtrToStringAnsi(data, size);
        }

        /// <summary>
        /// Converts a pointer to unmanaged memory to a <code>byte[]</code>.
        /// </summary>
        /// <param name="data">pointer to convert</param>
        /// <param name="size">size of the data in the unmanaged memory</param>
        /// <returns><code>byte[]</code> found under the pointer</returns>
        [PermissionSet(SecurityAction.Demand, Name = "FullTrust")]
        public static byte[] GetBufferFromPtr(IntPtr data, int size)
        {
            // the destination buffer
            byte[] buffer;

            // now prepare the destination buffer
            buffer = new byte[size];

            // copy the data from the pointer
            for (int idx = 0; idx < size; idx++)
            {
                // read the byte
                buffer[idx] = Marshal.ReadByte(data, idx);
            }

            // return the result
            return buffer;
        }

        /// <summary>
        /// Converts a <code>byte[]</code> to a pointer to unmanaged memory.
        /// </summary>
        /// <param name="data"><code>string</code> to convert</param>
        /// <param name="size">size of the buffer</param>
        /// <returns>pointer to unmanaged memory</returns>
        [PermissionSet(SecurityAction.Demand, Name = "FullTrust")]
        public static IntPtr GetPtrForBuffer(byte[] data, int size)
        {
            // create a pointer to allocate the memory
            IntPtr buffer = Marshal.AllocCoTaskMem(size);

            // copy the data
            for (int idx = 0; idx < size; idx++)
            {
                // write the byte to the pointer
                Marshal.WriteByte(buffer, idx, data[idx]);
            }

            // return the pointer
            return buffer;
        }

        /// <summary>
        /// allocates memory on the unmanaged heap
        /// </summary>
        /// <param name="size">in bytes</param>
        /// <returns>pointer to the unmanaged heap</returns>
        [PermissionSet(SecurityAction.Demand, Name = "FullTrust")]
        public static IntPtr AllocDataPtr(int size)
        {
            // allocate the memory
            return Marshal.AllocCoTaskMem(size);
        }

        /// <summary>
        /// Converts a structure to a pointer to unmanaged memory.
        /// </summary>
        /// <param name="structData">the managed structure</param>
        /// <param name="size">size of the buffer</param>
        /// <returns>pointer to unmanaged memory</returns>
        [PermissionSet(SecurityAction.Demand, Name = "FullTrust")]
        public static IntPtr GetPtrForStruct(object structData, int size)
        {
            // A size of zero means "use the marshalled size of the structure". A nonzero size
            // smaller than that would let StructureToPtr write past the allocation.
            if (size == 0)
                size = Marshal.SizeOf(structData);

            // create a pointer to allocate the memory
            IntPtr buffer = Marshal.AllocCoTaskMem(size);

            // copy the data
            Marshal.StructureToPtr(structData, buffer, false);

            // return the pointer
            return buffer;
        }

        /// <summary>
        /// sticks two memory blocks together.
        /// </summary>
        /// <param name="header">pointer to the header data.</param>
        /// <param name="headerSize">size of the header data</param>
        /// <param name="data">pointer to the data. The buffer is untouched.</param>
        /// <param name="dataLength">lenght of the data in bytes</param>
        /// <returns>pointer to the new buffer, if header is not Zero. Otherwise returns Zero pointer.</returns>
        [PermissionSet(SecurityAction.Demand, Name = "FullTrust")]
        public static IntPtr JoinBuffer(IntPtr header, int headerSize, IntPtr data, int dataLength)
        {
            // test input parameters
            if (IntPtr.Zero == header) { return IntPtr.Zero; }
            // Negative sizes are rejected before any copy. A null data pointer returns the header
            // itself rather than a new buffer, so the caller must not free both pointers in that
            // case.
            if (headerSize < 0 || dataLength < 0) { return IntPtr.Zero; }
            if (IntPtr.Zero == data) { return header; }

            // duplicate the values
            byte[] buffer = new byte[headerSize + dataLength];

            // copy the buffers into the new array:
            Marshal.Copy(header, buffer, 0, headerSize);
            // The data follows the header directly. The result is a fresh CoTaskMem block that the
            // caller must release with FreeMemoryForPtr; the inputs are left allocated.
            Marshal.Copy(data, buffer, headerSize, dataLength);

            // return the pointer to the unmanaged data
            return GetPtrForBuffer(buffer, headerSize + dataLength);
        }

        /// <summary>
        /// Frees the memory reserved for the <code>IntPtr</code>..
        /// </summary>
        /// <param name="data"><code>IntPtr</code> to free</param>
        [PermissionSet(SecurityAction.Demand, Name = "FullTrust")]
        public static void FreeMemoryForPtr(IntPtr data)
        {
            // Only pointers from the CoTaskMem allocators in this class may be passed here;
            // freeing the same pointer twice is not allowed.
            Marshal.FreeCoTaskMem(data);
        }

        /// <summary>
        /// reads Values from a configuration data set in a parameterized datatype.
        /// </summary>
        /// <param name="configData">configuration data map to read values from</param>
        /// <param name="name">key as name of the key entry </param>
        /// <param name="defaultValue">value that will be returned, if no entry with the given key is found inside the configuration data</param>
        /// <param name="type">datatype of entry that is to read and converted</param>
        /// <param name="log">link to the log interface</param>
        /// <param name="logMask">logging category used for the log messages</param>
        /// <returns><code>Object</code> as the configuration value with type <c>type</c> as type</returns>
        public static object GetConfigValue(IDictionary<string, string> configData, string name, object defaultValue, Type type, ISoltanoLog log, LogCat logMask)
        {
            // A missing key is logged and the default is converted to the requested type, so a
            // default that cannot convert to type throws here, outside the try.
            if (!configData.ContainsKey(name))
            {
                log.ROn?.Abort("not found", name, defaultValue, logMask, LogCat.LCatDriverIntrnl);
                return Convert.ChangeType(defaultValue, type);
            }

            // When the key is present, the default is returned unconverted on the unsupported-type
            // path; a value that does not parse gives the default converted, as a missing key does.
            try
            {
                // the value is found, so read it (use the culture invariant version of Convert)
                switch (type.FullName)
                {
                    case "System.Int32":
                        // The value is parsed twice, once for the log and once for the return. A
                        // failing parse throws in the log call and falls to the catch.
                        log.RNeop?.Neop(name, Convert.ToInt32(configData[name], CultureInfo.InvariantCulture), logMask, LogCat.LCatDriverIntrnl);
                        return Convert.ToInt32(configData[name], CultureInfo.InvariantCulture);
                    case "System.UInt32":
                        log.RNeop?.Neop(name, Convert.ToUInt32(configData[name], CultureInfo.InvariantCulture), logMask, LogCat.LCatDriverIntrnl);
                        return Convert.ToUInt32(configData[name], CultureInfo.InvariantCulture);
                    case "System.String":
                        log.RNeop?.Neop(name, configData[name], logMask, LogCat.LCatDriverIntrnl);
                        return configData[name];
                    default:
                        // Only Int32, UInt32 and String are supported. Any other type is logged
                        // and falls through to return the raw default.
                        log.ROn?.Abort("type", name, defaultValue, type.FullName, logMask, LogCat.LCatDriverIntrnl);
                        break;
                }

                // if all fails, return the result
                return defaultValue;
            }
            catch (Exception e)
            {
                log.ROn?.Catch("ABORT", name, defaultValue, $"{e}", logMask, LogCat.LCatDriverIntrnl);
                return Convert.ChangeType(defaultValue, type);
            }
        }

        /// <summary>
        /// check wheter a sub byte array is included inside a host array
        /// If hostArrayCompareStartIndex is undefined or -1 the whole host array is searched for the subArray.
        /// If hostArrayCompareStartIndex is defined then only the "windows frame" inside the host array is used for the search.
        /// e.g.:  
        /// This frame can used to verify the structure of an incomming communication frame: e.g. start data in LSP=0x40 + protocol type in LSP=0x1B + communication length in LSP=0x05.
        /// </summary>
        /// <param name="subArray">the sub-array that is supposed to be found</param>
        /// <param name="hostArray">the array that is to be searched in. It can contain additional bytes at the front and/or at the end</param>
        /// <param name="hostArrayCompareStartIndex">position in the host array, where the byte-wise comparison of the sub-array starts.</param>
        /// <returns>true if the sub-array is found inside the host array, otherwise false</returns>
        /// <example>this method will return false in e.g the following case
        ///     subArray = new byte[] { 0x40, 0x1B, 0x05 };
        ///     hostArray = new byte[] { 0x60, 0x10, 0x08, 0x40, 0x1C, 0x07 };
        /// </example>

        public static bool IsSubArrayContainedIn(IReadOnlyList<byte> subArray, IReadOnlyList<byte> hostArray, int hostArrayCompareStartIndex = -1)
        {
            // return true if sub-array is empty
            if (subArray.Count == 0)
            { return true; }

            // return false if sub-array is loger than host-array or if host-array is empty
            if (hostArray.Count == 0)
            { return false; }
            // A window start of -1 searches the whole host. Any other start pins the match to
            // exactly that index and fails if fewer than subArray.Count bytes remain after it.
            if (hostArray.Count < subArray.Count)
            { return false; }

            // defensive programning: don't allow hoatArrayCompareStart to be behind the last index of the host array.
            if (hostArrayCompareStartIndex >= hostArray.Count)
            { return false; }

            // defensive programning: don't allow windows frame that is too small to store the whole sub-array
            if (hostArrayCompareStartIndex != -1 && hostArray.Count - hostArrayCompareStartIndex < subArray.Count)
            { return false; }

            // handling of algorithm user options to set the initial index in host array From where the search algorithm starts to compare
            int hostArraySearchIdx = (hostArrayCompareStartIndex == -1) ? 0 : hostArrayCompareStartIndex;

            // counter variable for the sub-array
            int subArrayCompareIdx = 0;

            // find a start byte of the sub-array in the host array
            while (hostArraySearchIdx < hostArray.Count)
            {
                // This is a naive matcher. On a mismatch the scan restarts one byte after the
                // previous candidate start, so overlapping prefixes are still found. Host {1,1,2}
                // with sub {1,2} returns true.
                if (hostArray[hostArraySearchIdx] == subArray[subArrayCompareIdx])
                {
                    hostArraySearchIdx++;
                    subArrayCompareIdx++;

                    // we have reached the end of the sub-array, so return 'true'
                    if (subArrayCompareIdx == subArray.Count) { return true; }
                }
                // no match beteen start byte of the sub-array and a byte of the host array
                else
                {
                    // CASE 1:
                    // if a window frame is deffined then we simply skip additional verifications, because all bytes of the frame have to be verified
                    if (hostArrayCompareStartIndex != -1) { return false; }

                    // CASE 2:
                    // if the far end of hostArray cannot be reached by the sub-array then we can exit here and return false.
                    hostArraySearchIdx = hostArraySearchIdx - subArrayCompareIdx + 1;
                    // For example, with host length 6 and sub length 3, a restart at index 4
                    // leaves only 2 bytes, so the search stops early.
                    if (hostArray.Count - hostArraySearchIdx < subArray.Count) { return false; }

                    // in the previous attempt we did not succeed so reset the counter
                    subArrayCompareIdx = 0;
                }
            }

            // we haven't found the sub-array so return false.
            return false;

        }

        /// <summary>
        /// helper method for converting an object to the specified type
        /// </summary>
        /// <param name="val">value to convert</param>
        /// <param name="vtType">parameter type in which the serialization has been done.</param>
        /// <returns>instance of the converted parameter.</returns>
        public static ObjToByteListRes ObjToByteList(object val, ushort vtType)
        {
            byte[] buffer;
            List<byte> list;
            // assume successful serialization
            try
            {
                // The bytes use BitConverter, so numeric types come out in the machine's byte
                // order, which is little-endian on x86. A value of 0x1234 as Unsigned16 gives
                // {0x34, 0x12}.
                switch ((VTTypes)vtType)
                {
                    case VTTypes.String: // String
                        // Non-ASCII characters become '?' under ASCIIEncoding, while
                        // ByteArrayToObject decodes String with Encoding.Default. The two
                        // directions are not symmetric.
                        System.Text.ASCIIEncoding encoding = new System.Text.ASCIIEncoding();
                        buffer = encoding.GetBytes(val.ToString());
                        break;
                    case VTTypes.VtString: // VtString
                        // A VtString value must already be a byte[]. Any other type throws an
                        // InvalidCastException and maps to the conversion error code.
                        buffer = (byte[])val;
                        break;
                    case VTTypes.Real32: // Real32
                        buffer = BitConverter.GetBytes(Convert.ToSingle(val));
                        break;
                    case VTTypes.Real64: // Real64
                        buffer = BitConverter.GetBytes(Convert.ToDouble(val));
                        break;
                    case VTTypes.Int8: // Int8
                        buffer = new byte[1];
                        // Only the first byte of the GetBytes result is kept. Convert.ToSByte
                        // throws on values outside -128..127, which are reported as a conversion
                        // error.
                        Buffer.BlockCopy(BitConverter.GetBytes(Convert.ToSByte(val)), 0, buffer, 0, 1);
                        break;
                    case VTTypes.Unsigned8: // Unsigned8
                        buffer = new byte[1];
                        Buffer.BlockCopy(BitConverter.GetBytes(Convert.ToByte(val)), 0, buffer, 0, 1);
                        break;
                    case VTTypes.Int16: // Int16
                        buffer = BitConverter.GetBytes(Convert.ToInt16(val));
                        break;
                    case VTTypes.Unsigned16: // Unsigned16
                        buffer = BitConverter.GetBytes(Convert.ToUInt16(val));
                        break;
                    case VTTypes.Int32: // Int32
                        buffer = BitConverter.GetBytes(Convert.ToInt32(val));
                        break;
                    case VTTypes.Unsigned32: // Unsigned32
                        buffer = BitConverter.GetBytes(Convert.ToUInt32(val));
                        break;
                    case VTTypes.Int64: // Int64
                        buffer = BitConverter.GetBytes(Convert.ToInt64(val));
                        break;
                    case VTTypes.Unsigned64: // Unsigned64
                        buffer = BitConverter.GetBytes(Convert.ToUInt64(val));
                        break;
                    case VTTypes.Boolean: // Boolean
                        // BitConverter encodes a Boolean as a single byte, 1 for true and 0 for
                        // false.
                        buffer = BitConverter.GetBytes(Convert.ToBoolean(val));
                        break;
                    default:
                        // unsupported datatype
                        return new ObjToByteListRes(3722514445u, LanrovelExtErrorClass.Contravent);
                }
            }
            catch (Exception)
            {
                // conversion error, so return the suitable error code
                return new ObjToByteListRes(3722514435u, LanrovelExtErrorClass.Contravent);
            }

            // get a list of bytes
            list = new List<byte>();
            // A null val throws NullReferenceException in ToString for String and yields an empty
            // buffer for VtString. Convert.ToXxx turns null into zero, so a null numeric becomes a
            // zero value.
            list.AddRange(buffer);

            return new ObjToByteListRes(list);
        }

        /// <summary>
        /// helper method for serialierung an dobjected to the specified datatype.
        /// </summary>
        /// <param name="arr">buffer with value to convert.</param>
        /// <param name="type">parameter type in which the serialization has been done.</param>
        /// <returns>instance of parameter value</returns>
        public static ByteArrayToObjectRes ByteArrayToObject(byte[] arr, ushort type)
        {
            object value;
            // check the specified type and convert it to the desired value
            try
            {
                switch ((VTTypes)type)
                {
                    case VTTypes.Int8: // Int8
                        // An empty or too-short array throws inside the try and returns the
                        // conversion error code. Extra trailing bytes are ignored.
                        value = (sbyte)arr[0];
                        break;
                    case VTTypes.Unsigned8: // Unsigned8
                        value = arr[0];
                        break;
                    case VTTypes.Int16: // Int16
                        value = BitConverter.ToInt16(arr, 0);
                        break;
                    case VTTypes.Unsigned16: // Unsigned16
                        value = BitConverter.ToUInt16(arr, 0);
                        break;
                    case VTTypes.Int32: // Int32
                        value = BitConverter.ToInt32(arr, 0);
                        break;
                    case VTTypes.Unsigned32: // Unsigned32
                        value = BitConverter.ToUInt32(arr, 0);
                        break;
                    case VTTypes.Int64: // Int64
                        value = BitConverter.ToInt64(arr, 0);
                        break;
                    case VTTypes.Unsigned64: // Unsigned64
                        value = BitConverter.ToUInt64(arr, 0);
                        break;
                    case VTTypes.Real32: // Real32
                        value = BitConverter.ToSingle(arr, 0);
                        break;
                    case VTTypes.Real64: // Real64
                        value = BitConverter.ToDouble(arr, 0);
                        break;
                    case VTTypes.String: // String
                        string str = System.Text.Encoding.Default.GetString(arr);
                        // Trailing NUL padding is stripped, so a fixed-length field {0x41, 0x42,
                        // 0x00, 0x00} becomes "AB".
                        value = !string.IsNullOrEmpty(str) ? str.TrimEnd((char)0x00) : str;
                        break;
                    case VTTypes.VtString: // VtString
                        // The input array itself is returned, not a copy, so later writes to it
                        // change the result.
                        value = arr;
                        break;
                    case VTTypes.Boolean: // Boolean
                        // Any nonzero first byte reads as true.
                        value = BitConverter.ToBoolean(arr, 0);
                        break;
                    default:
                        // unsupported datatype
                        return new ByteArrayToObjectRes(3722514445u, LanrovelExtErrorClass.Contravent);
                }
            }
            catch (Exception)
            {
                // conversion error, so return the suitable error code
                return new ByteArrayToObjectRes(3722514435u);
            }

            // conversion succeeded
            return new ByteArrayToObjectRes(value);
        }
    }
}
