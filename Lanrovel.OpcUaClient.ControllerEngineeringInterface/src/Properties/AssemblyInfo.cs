using System.Runtime.CompilerServices;

// The OPC UA communication adapter creates OpcUaMethods and reads a session's Error.
[assembly: InternalsVisibleTo("Lanrovel.Adapters.Communication.OpcUa")]
[assembly: InternalsVisibleTo("OpcUaClient.Tests")]
