using System.Collections.Generic;
using Soltano.Driver.Contracts;
using Soltano.ErrorCodes;
using Soltano.Logger.Contracts;

namespace Soltano.Driver.Common
{
    /// <summary>
    /// represents the result of the method <code>DriverHelper.ObjToByteList</code>.
    /// </summary>
    public class ObjToByteListRes : DriverResult
    {
        /// <summary> the list of converted value. </summary>
        public List<byte> List;

        /// <summary>
        /// Initializes a new instance of the class ObjectToByteList class.
        /// </summary>
        /// <param name="byteList">list containing the converted bytes</param>
        public ObjToByteListRes(List<byte> byteList)
        {
            // The list is stored as given, not copied, so later changes by the caller show through
            // this result. The error constructor leaves List null.
            this.List = byteList;
        }

        /// <summary>
        /// Initializes a new instance of the class ObjectToByteList class.
        /// </summary>
        /// <param name="errCode">Error code of the conversion</param>
        /// <param name="errClass">Error class of the conversion</param>
        public ObjToByteListRes(uint errCode, LanrovelExtErrorClass errClass = LanrovelExtErrorClass.Contravent) : base(errCode, errClass) { }
    }
}
