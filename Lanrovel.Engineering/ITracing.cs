using System;

namespace Lanrovel.Engineering
{
    /// <summary>
    /// Trace output of one object, obtained from <see cref="SystemManager.GetTracing"/>. A format
    /// given without arguments is written as it stands.
    /// </summary>
    public interface ITracing
    {
        void Debug(string format, params object[] args);

        void Info(string format, params object[] args);

        void Error(string format, params object[] args);

        void Exception(Exception exception);

        void Exception(string message, Exception exception);

        /// <summary>Writes a debug line tagged with a category, such as "LD2".</summary>
        void WriteIf(string category, string format, params object[] args);

        void EnterMethod(params object[] args);

        void LeaveMethod(params object[] args);

        void EnterService(params object[] args);

        void LeaveService(params object[] args);
    }
}
