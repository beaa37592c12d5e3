using System;

namespace Lanrovel.Engineering.Communication.Contracts.Model
{
    /// <summary>A way to reach devices that a communication adapter offers, such as a bus or a network.</summary>
    public interface IChannel
    {
        ICommunicationAdapter CommunicationAdapter { get; }

        string Id { get; }

        string Name { get; }

        bool IsOpen { get; }

        /// <summary>The path on which connections are searched.</summary>
        string ScanPath { get; set; }

        bool IsOperational { get; }

        bool RequiresAuthentication { get; }

        Credentials DefaultCredentials { get; }

        Credentials Credentials { get; set; }

        /// <summary>Raised when a peer's certificate is to be trusted or refused.</summary>
        event EventHandler<CertificateArgs> CertificateValidating;

        /// <summary>Raised when the channel stops reporting data changes.</summary>
        event EventHandler<ChannelEventArgs> CloseDataChange;

        /// <summary>Raised when the channel stops reporting state changes.</summary>
        event EventHandler<ChannelEventArgs> CloseChannelStateChange;

        string GetDisplayName();

        void RemoveConnection(IConnection connection);
    }
}
