/*
 * Finds the machine's active IPv4 addresses, picks a local address in the same subnet as a target,
 * resolves a MAC address through ARP, and turns connection strings into an address, a port and a
 * normalized id. FindIpAddresses feeds IsAdressableByRecentIpSetup, and IpAddrToUint supplies the
 * integer form used for the subnet mask comparison. Failures come back as the private result
 * codes, while ARP failures return the all-0xFF sentinel address instead.
 */
namespace Soltano.Protocol.Ip
{
  using System;
  using System.Collections.Generic;
  using System.Diagnostics.CodeAnalysis;
  using System.Globalization;
  using System.Net;
  using System.Net.NetworkInformation;
  using System.Net.Sockets;

  using Soltano.Logger.Contracts;
  using Soltano.Driver.Common;
  using Soltano.Driver.Contracts;
  using Soltano.Logger;

  public static class IpHelper
  {
    /// <summary>
    /// Result codes reported through res or DriverResult on failure; success is 0 or a default
    /// DriverResult.
    /// </summary>
    private const uint NoUsableInterface = 3722516225u;
    private const uint InvalidIp = 3722516241u;
    private const uint InvalidPort = 3722516242u;

    /// <summary>
    /// Collects the IPv4 unicast addresses of interfaces that are up and are Ethernet or Wi-Fi, and
    /// logs one line per such interface with its addresses, masks and gateways. res is 0 when at
    /// least one address was found; otherwise it is NoUsableInterface and the list is empty.
    /// </summary>
    [SuppressMessage("ReSharper", "UnusedMethodReturnValue.Global")]
    [SuppressMessage("ReSharper", "InconsistentNaming")]
    public static List<UnicastIPAddressInformation> FindIpAddresses(out uint res, ISoltanoLog log, LogCat logMask)
    {
      log?.Neop("enter", logMask);
      var localInterfaces = new List<UnicastIPAddressInformation>();

      // Fails early when the host reports no interfaces at all; the later count check covers
      // interfaces that exist but yield no IPv4 address.
      if (NetworkInterface.GetAllNetworkInterfaces().Length == 0)
      {
        res = NoUsableInterface;
        log?.Abort("no Interface", NoUsableInterface, logMask);
        return localInterfaces;
      }

      foreach (var ni in NetworkInterface.GetAllNetworkInterfaces())
      {
        if (ni.OperationalStatus != OperationalStatus.Up)
        {
          continue;
        }

        var niType = ni.NetworkInterfaceType;
        if ((niType != NetworkInterfaceType.Ethernet) && (niType != NetworkInterfaceType.Wireless80211))
        {
          continue;
        }

        LStr xLog = new LStr(ni.Description);
        foreach (var addr in ni.GetIPProperties().UnicastAddresses)
        {
          // Only IPv4 entries are kept, so callers can treat Address and IPv4Mask as four-byte
          // values.
          if (addr.Address.AddressFamily != AddressFamily.InterNetwork)
          {
            continue;
          }

          localInterfaces.Add(addr);
          xLog.aDT(addr.Address.ToString(), "; A-").aDT(addr.IPv4Mask.ToString(), ", S-");
        }

        foreach (var gate in ni.GetIPProperties().GatewayAddresses)
        {
          xLog.aDT(gate.Address.ToString(), "; G-");
        }

        log?.Std(xLog.ToString(), logMask);
      }

      if (localInterfaces.Count == 0)
      {
        res = NoUsableInterface;
        log?.Abort("no Interface", NoUsableInterface, logMask);
        return localInterfaces;
      }

      res = 0;
      log?.Neop("leave", localInterfaces.Count, logMask);
      return localInterfaces;
    }

    public static bool IsAdressableByRecentIpSetup(IPAddress targetIp, ref IPAddress localIp, ISoltanoLog log, LogCat logMask)
    {
      var targetIpAsInt = IpAddrToUint(targetIp);
      var localInterfaces = FindIpAddresses(out var ret, log, logMask);
      if (ret != 0)
      {
        return false;
      }
      foreach (var addr in localInterfaces)
      {
        var localIpAsInt = IpAddrToUint(addr.Address);
        var localMaskAsInt = IpAddrToUint(addr.IPv4Mask);
        if ((targetIpAsInt & localMaskAsInt) != (localIpAsInt & localMaskAsInt))
        {
          // not same subnet
          continue;
        }
        localIp = addr.Address;
        return true;
      }
      return false;
    }

    /// <summary>
    /// Sentinel that ReadMacAddr returns whenever the ARP call throws or reports a nonzero result.
    /// </summary>
    public static PhysicalAddress InvalidMacAddressFromArp { get; } = new PhysicalAddress(new byte[] { 255, 255, 255, 255, 255, 255 });

    public static PhysicalAddress ReadMacAddr(IPAddress ipAddress, ISoltanoLog log, LogCat logMask)
    {
      const int arpAddrLen = 6;
      int arpAddrLenInt = arpAddrLen;
      var arpAddr = new byte[arpAddrLen];
      int retVal;
      try
      {
        // BitConverter packs the address bytes in machine byte order; arpAddrLenInt starts at the
        // six-byte buffer size and is passed by reference.
        retVal = NativeMethods.SendARP(BitConverter.ToInt32(ipAddress.GetAddressBytes(), 0), 0, arpAddr, ref arpAddrLenInt);
      }
      catch (Exception ex)
      {
        log.ROn?.Catch("ABORT", ipAddress.ToString(), ex.HResult, ex.ToString(), InvalidMacAddressFromArp, logMask);
        return InvalidMacAddressFromArp;
      }
      if (retVal != 0)
      {
        log.ROn?.Abort("ARP failed", ipAddress.ToString(), retVal, InvalidMacAddressFromArp, false, logMask);
        return InvalidMacAddressFromArp;
      }

      var adr = new PhysicalAddress(arpAddr);
      log.RNeop?.Neop("leave", ipAddress.ToString(), adr, true, logMask);
      return adr;
    }
    
    public static DriverResult GetIpAndPortAndSetId(string connection, out IPAddress ipAddress, ref int port, out string id, ISoltanoLog log, LogCat logMask)
    {
      ipAddress = IPAddress.None;

      while (connection.Length > 0 && !char.IsDigit(connection, 0))
      {
        connection = connection.Remove(0, 1);
      }
      if (connection.EndsWith("/"))
      {
        connection = connection.Remove(connection.Length - 1);
      }

      var connectionSwap = connection.Replace('_', '.').Replace('/', ':');
      var indexDelimiter = connectionSwap.IndexOf(":", StringComparison.Ordinal);
      if (-1 != indexDelimiter)
      {
        // port is optional: take it only, if present
        var strPort = connectionSwap.Substring(indexDelimiter + 1);
        try
        {
          // Empty or non-numeric text after the colon throws here; this is reported as
          // InvalidPort, with id set to the swapped string.
          port = Convert.ToInt32(strPort, CultureInfo.InvariantCulture);
        }
        catch (Exception ex)
        {
          id = connectionSwap;
          log.ROn?.Catch("ABORT: invalid Port", connection, strPort, ex.ToString(), InvalidPort, logMask, LogCat.pure);
          return new DriverResult(InvalidPort);
        }

        connectionSwap = connectionSwap.Remove(indexDelimiter);
      }

      id = connectionSwap + ":" + port;
      try
      {
        ipAddress = IPAddress.Parse(connectionSwap);
      }
      catch (Exception ex)
      {
        log.ROn?.Catch("ABORT: invalid IP", connection, connectionSwap, ex.ToString(), InvalidIp, logMask, LogCat.pure);
        return new DriverResult(InvalidIp);
      }

      // make id, so same targets with different connection (dns, ip, hex) will have the same id
      var ip4 = ipAddress.GetAddressBytes();
      // Builds the id from the first four address bytes in decimal, so the same target gives the
      // same id however its address text was written.
      id = ip4[0].ToString("D") + "." + ip4[1].ToString("D") + "." + ip4[2].ToString("D") + "." + ip4[3].ToString("D") + ":" + port;

      return new DriverResult();
    }

    private static uint IpAddrToUint(IPAddress addr)
    {
      var addrBytes = addr.GetAddressBytes();
      return ((uint)addrBytes[0] << 24) | ((uint)addrBytes[1] << 16) | ((uint)addrBytes[2] << 8) | addrBytes[3];
    }

    /// <summary>
    /// Throws on text that is not an IP address; returns 4 bytes for IPv4 and 16 for IPv6.
    /// </summary>
    public static byte[] IpStringToByteArray(string ipString)
    {
      // Parse the IP address string using IPAddress.Parse
      IPAddress ipAddress = IPAddress.Parse(ipString);

      // Convert the IPAddress to a byte array using GetAddressBytes()
      return ipAddress.GetAddressBytes();
    }
  }
}
