namespace LocalPult
{
  /// <summary>
  /// Frame checksum of protocol 20302-008: CRC-16/MODBUS (reflected polynomial 0xA001, initial
  /// value 0xFFFF, no final XOR; "123456789" gives 0x4B37).
  /// </summary>
  public static class Crc16
  {
    public static ushort ComputeChecksum(byte[] bytes, int length)
    {
      ushort crc = 0xFFFF;
      for (int i = 0; i < length; i++)
      {
        crc ^= bytes[i];
        for (int bit = 0; bit < 8; bit++)
          crc = (crc & 1) != 0 ? (ushort)((crc >> 1) ^ 0xA001) : (ushort)(crc >> 1);
      }
      return crc;
    }
  }
}
