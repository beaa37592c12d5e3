/*
 * An immutable record of a connection and the reason it could not be identified; ApplicationLogic
 * creates it and inserts it into the current project.
 */
using Lanrovel.Engineering.ApplicationLogic.Contracts.Services;
using Lanrovel.Engineering.Communication.Contracts.Model;
using Lanrovel.Model.ProjectManager;

namespace Lanrovel.Implementations.ApplicationLogic
{
    /// <summary>A device of the project known only by its connection.</summary>
    internal sealed class UnidentifiedDevice : IUnidentifiedDevice
    {
        public UnidentifiedDevice(IConnection connection, UnidentificationReason reason)
        {
            this.Connection = connection;
            this.Reason = reason;
        }

        public IConnection Connection { get; }

        public UnidentificationReason Reason { get; }
    }
}
