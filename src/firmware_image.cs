namespace ControllerUpgrader
{
    /// <summary>
    /// One whole flash bank (0xF0000 bytes) to be written to the controller, and the info header
    /// from the start of its last 0x1000 sector.
    /// </summary>
    public struct firmware_image
    {
        public byte[] data;
        public firmware_image_info? info;
    }
}
