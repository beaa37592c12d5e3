namespace Lanrovel.OpcUaClient.ControllerEngineeringInterface
{
  using System.Configuration;

  using Opc.Ua;

  /// <summary>
  /// Settings of the controller's Engineering Interface.
  /// </summary>
  public static class ControllerEngineeringInterface
  {
    /// <summary>
    /// The interface version the client speaks; the session name ends with it.
    /// </summary>
    public const string SessionNameVersion = "1.0";

    /// <summary>
    /// The controller's default login, from the application settings "OpcUaDefaultUser" and
    /// "OpcUaDefaultPassword"; anonymous when they are not set.
    /// </summary>
    public static UserIdentity DefaultUserIdentity
    {
      get
      {
        var user = ConfigurationManager.AppSettings["OpcUaDefaultUser"];
        return string.IsNullOrEmpty(user)
          ? new UserIdentity()
          : new UserIdentity(user, ConfigurationManager.AppSettings["OpcUaDefaultPassword"] ?? string.Empty);
      }
    }
  }
}
