namespace Lanrovel.SmartMotor.Model
{
  /// <summary>
  /// The motor's parameter set as it is kept on the RFID tag.
  /// </summary>
  public static class ParameterSetManager
  {
    /// <summary>
    /// Bytes in one block of the tag.
    /// </summary>
    public const int BlockSize = 4;

    /// <summary>
    /// Turns tag data into parameter set order, in place: the tag keeps each 4-byte block with its
    /// lowest byte first, the parameter set with its highest byte first. A shorter last block is
    /// reversed as far as it goes.
    /// </summary>
    public static void TransformData(byte[] data)
    {
      for (int start = 0; start < data.Length; start += BlockSize)
      {
        System.Array.Reverse(data, start, System.Math.Min(BlockSize, data.Length - start));
      }
    }
  }
}
