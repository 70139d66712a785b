namespace ControllerUpgrader
{
    /// <summary>
    /// The 512-byte info header at the start of a bank's last sector. The timestamp is the
    /// little-endian word at offset 0, in seconds since 1970-01-01 UTC. Erased flash reads as
    /// 0xFFFFFFFF.
    /// </summary>
    public struct firmware_image_info
    {
        public uint timestamp;
        public DateTime creation_date;

        public static firmware_image_info? FromBytes(byte[] bytes)
        {
            if (bytes.Length < 512)
                return null;

            var info = new firmware_image_info();
            info.timestamp = BitConverter.ToUInt32(bytes, 0);
            info.creation_date = DateTimeOffset.FromUnixTimeSeconds(info.timestamp).UtcDateTime;
            return info;
        }
    }
}
