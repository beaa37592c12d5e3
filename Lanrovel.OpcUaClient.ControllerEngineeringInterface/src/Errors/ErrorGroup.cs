namespace Lanrovel.OpcUaClient.Errors
{
  /// <summary>
  /// What an OPC UA connection failure is about.
  /// </summary>
  public enum ErrorGroup
  {
    /// <summary>The controller's interface takes no further session.</summary>
    ControllerInterface,

    /// <summary>The login with the given user was refused.</summary>
    ControllerLogin,

    /// <summary>The controller's certificate is not trusted.</summary>
    ConnectionCertificate,

    /// <summary>The controller could not be reached.</summary>
    ControllerContact,
  }
}
