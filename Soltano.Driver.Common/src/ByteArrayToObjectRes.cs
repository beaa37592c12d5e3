using Soltano.Driver.Contracts;
using Soltano.ErrorCodes;
using Soltano.Logger.Contracts;

namespace Soltano.Driver.Common
{
    /// <summary>
    /// represents the result of the method <code>DriverHelper.ByteArrayToObject</code>.
    /// </summary>
    public class ByteArrayToObjectRes : DriverResult
    {
        /// <summary> the converted value (as boxed object). </summary>
        public object Value;

        /// <summary>
        /// Initializes a new instance of the class ByteArrayToObject class.
        /// </summary>
        /// <param name="value">the converted value</param>
        public ByteArrayToObjectRes(object value)
        {
            // Only this constructor carries a value; the error constructor leaves Value null, so
            // callers check the result state before reading it.
            this.Value = value;
        }

        /// <summary>
        /// Initializes a new instance of the class ByteArrayToObject class according to error conditions.
        /// </summary>
        /// <param name="errCode">error code as unsigned integer value</param>
        /// <param name="errClass">error class.</param>
        public ByteArrayToObjectRes(uint errCode, LanrovelExtErrorClass errClass = LanrovelExtErrorClass.Contravent) : base(errCode, errClass) { }
    }
}
