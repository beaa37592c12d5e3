/*
 * Stores one socket option level, name and integer value, and applies it to any socket passed to
 * Set.
 */
namespace Soltano.Protocol.Ip
{
  using System.Net.Sockets;

  public class SocketOption
  {
    public SocketOption(SocketOptionLevel level, SocketOptionName name, int value)
    {
      Level = level;
      Name = name;
      Value = value;
    }

    public SocketOptionLevel Level;
    public SocketOptionName Name;
    public int Value;

    public void Set(Socket socket)
    {
      socket.SetSocketOption(Level, Name, Value);
    }
  }
}
