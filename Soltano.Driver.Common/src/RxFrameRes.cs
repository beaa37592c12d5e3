using System;
using System.Linq;
using Soltano.Driver.Contracts;
using Soltano.ErrorCodes;

namespace Soltano.Driver.Common
{
    /// <summary>
    /// represent the result of a driver function for receiving a buffer. 
    /// </summary>
    public class RxFrameRes : DriverResult
    {
        /// <summary>
        /// Buffer that will contain the received message.
        /// </summary>
        public byte[] Data { get; }

        /// <summary>
        /// Size gives the count of valid bytes in Data, which may be smaller than the array length.
        /// Both stay null and 0 on error results.
        /// </summary>
        public int Size { get; }

        /// <summary>
        /// Initializes a new instance of the class RxFrame according to a successfule recieved frame.
        /// </summary>
        /// <param name="data">array containing the received message as frame </param>
        /// <param name="size">length of <c>data</c></param>
        public RxFrameRes(byte[] data, int size)
        {
            // The array is stored without copying.
            Data = data;
            Size = size;
        }

        /// <summary>
        /// Initializes a new instance of the class RxFrame according to error conditions.
        /// </summary>
        /// <param name="errCode">error code</param>
        public RxFrameRes(uint errCode) : base(errCode, LanrovelExtErrorClass.Contravent) { }

        /// <summary>
        /// Initializes a new instance of the class RxFrame according to error conditions.
        /// </summary>
        /// <param name="errCode">error code as unsigned integer value</param>
        /// <param name="errClass">error class.</param>
        public RxFrameRes(int errCode, LanrovelExtErrorClass errClass) : base(errCode, errClass) { }

        /// <summary>
        /// Initializes a new instance of the class RxFrame copying its state form another DriverResult.
        /// </summary>
        /// <param name="res">result of an action that this instance will represent from now</param>
        public RxFrameRes(DriverResult res) : base(res) { }
    }
}
