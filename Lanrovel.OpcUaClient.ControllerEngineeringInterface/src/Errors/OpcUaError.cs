namespace Lanrovel.OpcUaClient.Errors
{
  using System.Globalization;

  /// <summary>
  /// The failure of an OPC UA connection: the name of the status code, its group and the code.
  /// </summary>
  public class OpcUaError
  {
    public OpcUaError(string id, ErrorGroup group, uint? code)
    {
      this.Id = id;
      this.Group = group;
      this.Code = code;
    }

    public string Id { get; }

    public ErrorGroup Group { get; }

    public uint? Code { get; }

    /// <summary>
    /// A text for the user, e.g. "The login to the controller failed (BadUserAccessDenied, 0x801F0000)".
    /// </summary>
    public string GetErrorMessage()
    {
      string text;
      switch (this.Group)
      {
        case ErrorGroup.ControllerInterface:
          text = "The controller takes no further connection";
          break;
        case ErrorGroup.ControllerLogin:
          text = "The login to the controller failed";
          break;
        case ErrorGroup.ConnectionCertificate:
          text = "The controller's certificate is not trusted";
          break;
        default:
          text = "The controller cannot be reached";
          break;
      }

      return string.Format(CultureInfo.InvariantCulture, "{0} ({1}, 0x{2:X8})", text, this.Id, this.Code ?? 0);
    }

    public override string ToString()
    {
      return string.Format(CultureInfo.InvariantCulture, "OpcUaError {0}: {1} (0x{2:X8})", this.Group, this.Id, this.Code ?? 0);
    }
  }
}
