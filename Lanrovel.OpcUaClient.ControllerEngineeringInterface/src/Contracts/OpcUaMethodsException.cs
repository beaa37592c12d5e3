namespace Lanrovel.OpcUaClient.Contracts
{
  using System;

  /// <summary>
  /// A method call that the server answered with a bad status.
  /// </summary>
  public class OpcUaMethodsException : Exception
  {
    public OpcUaMethodsException(string message) : base(message)
    {
    }
  }
}
