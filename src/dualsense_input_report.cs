using HidLibrary;

namespace ControllerUpgrader
{
    /// <summary>
    /// The state carried by USB input report 0x01.
    /// </summary>
    public class dualsense_input_report
    {
        public byte left_x;
        public byte left_y;
        public byte right_x;
        public byte right_y;
        public byte l2;
        public byte r2;
        // Hat: 0 up, clockwise to 7 up-left, 8 released.
        public byte dpad = 8;
        // Bit 0 to 14: square, cross, circle, triangle, L1, R1, L2, R2, create, options, L3, R3,
        // PS, touchpad, mute.
        public ushort buttons;
        public MotionData motion = new MotionData();

        public static dualsense_input_report ParseInputReport(HidReport report)
        {
            var data = report.Data;
            var input = new dualsense_input_report();
            input.left_x = data[0];
            input.left_y = data[1];
            input.right_x = data[2];
            input.right_y = data[3];
            input.l2 = data[4];
            input.r2 = data[5];
            input.dpad = (byte)(data[7] & 0x0F);
            input.buttons = (ushort)((data[7] >> 4) | (data[8] << 4) | ((data[9] & 0x07) << 12));
            input.motion.gyro_x = BitConverter.ToInt16(data, 15);
            input.motion.gyro_y = BitConverter.ToInt16(data, 17);
            input.motion.gyro_z = BitConverter.ToInt16(data, 19);
            input.motion.acc_x = BitConverter.ToInt16(data, 21);
            input.motion.acc_y = BitConverter.ToInt16(data, 23);
            input.motion.acc_z = BitConverter.ToInt16(data, 25);
            return input;
        }
    }
}
