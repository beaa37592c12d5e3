/*
 * Result types for worker lookups, each wrapping either one found Channel, Client, Connection,
 * Driver or MonitoringGroup, or an Error held by the ServerResult base. The success constructor
 * sets only the payload, and the error constructor passes the error to ServerResult and sets the
 * payload to null.
 */
using Soltano.Service.Contracts;
using Soltano.Service.Worker.Contracts;
using Error = Soltano.Service.Contracts.Error;

namespace Soltano.Service.Worker
{
    /// <summary>
    /// GetChannel query result containing: Worker.Channel
    /// </summary>
    internal class GetChannelResult : ServerResult
    {
        public Channel Channel { get; }

        /// <summary>
        /// Stores the channel as given, with no null check; the success state is whatever the
        /// parameterless ServerResult constructor sets.
        /// </summary>
        public GetChannelResult(Channel channel)
        {
            Channel = channel;
        }

        /// <summary>
        /// On the failure path the error goes to ServerResult and Channel is null, so callers
        /// should check the result before reading it. The Client, Connection and Driver results
        /// follow the same pattern.
        /// </summary>
        public GetChannelResult(Error error) : base(error)
        {
            Channel = null;
        }
    }

    /// <summary>
    /// GetClient query result containing: Worker.Client
    /// </summary>
    internal class GetClientResult : ServerResult
    {
        public Client Client { get; }

        public GetClientResult(Client client)
        {
            Client = client;
        }

        public GetClientResult(Error error) : base(error)
        {
            Client = null;
        }
    }

    /// <summary>
    /// GetConnection query result containing: Worker.Connection
    /// </summary>
    internal class GetConnectionResult : ServerResult
    {
        public Connection Connection { get; }

        public GetConnectionResult(Connection connection)
        {
            Connection = connection;
        }

        public GetConnectionResult(Error error) : base(error)
        {
            Connection = null;
        }
    }

    /// <summary>
    /// GetDriver query result containing: Worker.Driver
    /// </summary>
    internal class GetDriverResult : ServerResult
    {
        public Driver Driver { get; }

        public GetDriverResult(Driver driver)
        {
            Driver = driver;
        }

        public GetDriverResult(Error error) : base(error)
        {
            Driver = null;
        }
    }

    /// <summary>
    /// GetMonitoringGroup query result containing: Worker.MonitoringGroup
    /// </summary>
    internal class GetMonitoringGroupResult : ServerResult
    {
        public MonitoringGroup MonitoringGroup { get; }

        public GetMonitoringGroupResult(MonitoringGroup monitoringGroup)
        {
            MonitoringGroup = monitoringGroup;
            // Unlike the other result types, this one sets the success flag explicitly in both
            // constructors: true here and false on the error path.
            SetSuccess(true);
        }

        public GetMonitoringGroupResult(Error error) : base(error)
        {
            MonitoringGroup = null;
            SetSuccess(false);
        }
    }
}
