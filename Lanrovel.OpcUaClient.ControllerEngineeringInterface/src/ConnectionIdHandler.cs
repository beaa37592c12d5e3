namespace Lanrovel.OpcUaClient.ControllerEngineeringInterface
{
  /// <summary>
  /// A connection id starts with the controller's IP address; a device behind the controller adds
  /// its address after a slash, e.g. "192.168.1.10/ECT1/1001".
  /// </summary>
  public static class ConnectionIdHandler
  {
    /// <summary>
    /// The IP address of the controller whose session serves the connection.
    /// </summary>
    public static string GetSessionIp(string connectionId)
    {
      return connectionId?.Split('/')[0].Trim();
    }
  }
}
