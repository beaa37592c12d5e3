/*
 * Abstract base for IP protocols that forwards the link, configuration and logging to
 * ProtocolCommon and adds a broadcast test.
 */
namespace Soltano.Protocol.Ip
{
  using System.Collections.Generic;
  using System.Net;

  using Soltano.Driver.Common;
  using Soltano.Logger.Contracts;

  public abstract class ProtocolIp : ProtocolCommon
  {
    protected ProtocolIp(LinkCommon linkParent, Dictionary<string, string> configData, ISoltanoLog log, LogCat logMask)
      : base(linkParent, configData, log, logMask)
    {
    }
  
    /// <summary>
    /// True when any of the first four bytes is 255, e.g. 192.168.1.255.
    /// </summary>
    public static bool IsBroadcast(IPAddress ip)
    {
      var ipBytes = ip.GetAddressBytes();
      return (ipBytes[0] == 255) || (ipBytes[1] == 255) || (ipBytes[2] == 255) || (ipBytes[3] == 255);
    }
  }
}
