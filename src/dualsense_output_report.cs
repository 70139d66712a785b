namespace ControllerUpgrader
{
    /// <summary>
    /// The rumble motors of USB output report 0x02.
    /// </summary>
    public struct dualsense_output_report
    {
        public byte motor_left;
        public byte motor_right;

        /// <summary>
        /// The 47 bytes that follow the report ID. valid_flag0 = 0x03 enables the compatible
        /// vibration and selects haptics; the rest stays 0.
        /// </summary>
        public byte[] ToBytes()
        {
            var data = new byte[47];
            data[0] = 0x03;
            data[2] = motor_right;
            data[3] = motor_left;
            return data;
        }
    }
}
