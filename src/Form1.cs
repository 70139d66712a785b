/*
 * Shows the controller's state and drives its rumble motors. Form1_Load reads the bundled
 * firmware.bin and starts the ControllerComms worker with it. ControllerStateChanged reads
 * connection state, input, firmware date and progress back from ControllerComms and rewrites every
 * label. The trackbars send rumble values through SetOutputState. Closing takes two steps: the
 * first close only ends the worker, and the window stays open until the worker has finished.
 */
namespace ControllerUpgrader
{
    public partial class Form1 : Form
    {
        /// <summary>
        /// Indexed by the hat value 0 to 7, clockwise from up; any value of 8 or more shows as
        /// Released.
        /// </summary>
        private static readonly string[] dpad_names = { "Up", "Up-Right", "Right", "Down-Right", "Down", "Down-Left", "Left", "Up-Left" };
        /// <summary>
        /// Index i names bit i of the buttons word, so the 15 names cover bits 0 to 14.
        /// </summary>
        private static readonly string[] button_names = { "Square", "Cross", "Circle", "Triangle", "L1", "R1", "L2", "R2", "Create", "Options", "L3", "R3", "PS", "Touchpad", "Mute" };

        public Form1()
        {
            InitializeComponent();
        }

        private void Form1_Load(object sender, EventArgs e)
        {
            // The image is one whole bank; its info header starts the last 0x1000 sector.
            firmware_image? firmware = null;
            var path = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "firmware.bin");
            if (File.Exists(path))
            {
                var data = File.ReadAllBytes(path);
                // For a full 0xF0000-byte bank the header slice starts at 0xEF000 and is exactly
                // 512 bytes, the length FromBytes needs to return a value.
                firmware = new firmware_image { data = data, info = firmware_image_info.FromBytes(data.AsSpan(data.Length - 0x1000, 512).ToArray()) };
            }

            // Started here and not in the constructor, since the worker's Invoke needs the handle.
            ControllerComms.StartThread(this, firmware);
        }

        public void ControllerStateChanged()
        {
            var state = ControllerComms.GetCurrentConnectionState();
            var input = ControllerComms.GetCurrentInputState(out bool unsupported_firmware, out bool newer_firmware);
            var firmware_date = ControllerComms.GetFirmwareDate();

            switch (state)
            {
                case ControllerConnectionState.CONTROLLER_DISCONNECTED:
                    status_label.Text = "No controller connected";
                    break;
                case ControllerConnectionState.CONTROLLER_CONNECTED:
                    status_label.Text = "Controller connected";
                    break;
                case ControllerConnectionState.FIRMWARE_PROGRAMMING:
                    status_label.Text = "Programming firmware, do not unplug the controller";
                    break;
                case ControllerConnectionState.FIRMWARE_PROGRAMMING_FAILED:
                    status_label.Text = "Firmware update failed, unplug the controller and plug it in again";
                    break;
            }

            // DateTime.MinValue is read as no bundled firmware.
            if (firmware_date == DateTime.MinValue)
                firmware_date_label.Text = "Bundled firmware: none";
            else
                firmware_date_label.Text = "Bundled firmware: " + firmware_date.ToString("yyyy-MM-dd HH:mm:ss") + " UTC";

            // The progress is read as a fraction and scaled to the bar's 0 to 1000 range, so 0.25
            // gives 250.
            programming_progress.Value = (int)(ControllerComms.GetFirmwareProgrammingProgress() * programming_progress.Maximum);

            // Unsupported firmware outranks newer firmware, and up to date shows only while
            // connected with a bundled date; any other state clears the notice.
            if (unsupported_firmware)
                notice_label.Text = "This controller can't be updated by this program";
            else if (newer_firmware)
                notice_label.Text = "The controller runs newer firmware than the bundled one";
            else if (state == ControllerConnectionState.CONTROLLER_CONNECTED && firmware_date != DateTime.MinValue)
                notice_label.Text = "Firmware up to date";
            else
                notice_label.Text = "";

            // Keeps each name whose bit is set: a buttons word of 0x0012 has bits 1 and 4 set and
            // yields Cross and L1.
            var pressed = button_names.Where((name, bit) => (input.buttons & (1 << bit)) != 0);
            input_label.Text =
                $"Left stick: {input.left_x}, {input.left_y}\n" +
                $"Right stick: {input.right_x}, {input.right_y}\n" +
                $"L2: {input.l2}  R2: {input.r2}\n" +
                $"D-pad: {(input.dpad < dpad_names.Length ? dpad_names[input.dpad] : "Released")}\n" +
                $"Buttons: {string.Join(" ", pressed)}\n" +
                $"Gyro: {input.motion.gyro_x}, {input.motion.gyro_y}, {input.motion.gyro_z}\n" +
                $"Accel: {input.motion.acc_x}, {input.motion.acc_y}, {input.motion.acc_z}";
        }

        private void motor_trackbar_ValueChanged(object sender, EventArgs e)
        {
            // Both trackbars share this handler, so each change sends both motor values; Maximum
            // 255 keeps the byte casts lossless.
            ControllerComms.SetOutputState(new dualsense_output_report { motor_left = (byte)motor_left_trackbar.Value, motor_right = (byte)motor_right_trackbar.Value });
        }

        private void Form1_FormClosing(object sender, FormClosingEventArgs e)
        {
            // While the worker runs, a close only asks it to end; the worker then closes the
            // window itself, and that close goes through.
            if (!ControllerComms.IsThreadFinished())
            {
                ControllerComms.EndThread();
                e.Cancel = true;
            }
        }
    }
}
