namespace ControllerUpgrader.Tests
{
    public class ProgramTests
    {
        private const string CONNECTED = "Controller connected";
        private const string DISCONNECTED = "No controller connected";
        private const string PROGRAMMING = "Programming firmware, do not unplug the controller";
        private const string FAILED = "Firmware update failed, unplug the controller and plug it in again";
        private const string UP_TO_DATE = "Firmware up to date";
        // The bundled placeholder firmware.bin's timestamp.
        private const uint BUNDLED_TIMESTAMP = 1700000000;

        // A 2 MiB controller flash of 0xFF with these timestamps in bank 0's and bank 1's info headers.
        private static byte[] Flash(uint bank_0_timestamp, uint bank_1_timestamp = 0xFFFFFFFF)
        {
            // Filled with 0xFF, as erased flash reads, so any unset header counts as blank.
            var flash = Enumerable.Repeat((byte)0xFF, 0x200000).ToArray();
            // 0x10F000 is bank 0's base of 0x20000 plus 0xEF000, the start of its last sector.
            BitConverter.GetBytes(bank_0_timestamp).CopyTo(flash, 0x10F000);
            // 0x1FF000 is 0x110000 plus 0xEF000; bank 1 ends exactly at the 2 MiB end.
            BitConverter.GetBytes(bank_1_timestamp).CopyTo(flash, 0x1FF000);
            return flash;
        }

        private static byte[] BundledFirmware()
        {
            return File.ReadAllBytes(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "firmware.bin"));
        }

        [Fact]
        public void Start_shows_the_firmware_date_and_no_controller()
        {
            using var program = new running_program(null);
            program.WaitFor(() => program.Text("status_label") == DISCONNECTED, "the disconnected state");
            // The expected text is BUNDLED_TIMESTAMP in the format Form1 uses, and it shows even
            // with no controller plugged in.
            Assert.Equal("Bundled firmware: 2023-11-14 22:13:20 UTC", program.Text("firmware_date_label"));
        }

        [Fact]
        public void Finds_each_controller_type_and_sees_it_unplugged()
        {
            using var program = new running_program(null);
            // Two product ids under vendor 054C and one under 1C1A, each plugged into the same
            // folder in turn.
            foreach (var device in new[] { "054C 0CE6", "054C 0DF2", "1C1A 0DF2" })
            {
                program.Plug(device);
                program.WaitFor(() => program.Text("status_label") == CONNECTED, device + " connected");
                program.Plug(null);
                program.WaitFor(() => program.Text("status_label") == DISCONNECTED, device + " disconnected");
                // An unplug must leave no device handle open.
                Assert.Equal(0, program.DeviceHandles());
            }
        }

        [Fact]
        public void Shows_live_input_and_follows_it()
        {
            using var program = new running_program("054C 0CE6");
            var input = new byte[64];
            input[0] = 0x01;
            new byte[] { 10, 20, 30, 40, 50, 60 }.CopyTo(input, 1);
            // Data starts after the report ID, so input[8] is Data[7]: its low nibble 2 is the
            // Right hat, and its high nibble 2 sets button bit 1, Cross.
            input[8] = 0x22;    // d-pad right, cross
            // Data[8] is shifted left by 4, which puts 0x81 at bits 4 and 11, L1 and R3.
            input[9] = 0x81;    // L1, R3
            // Data[9] is masked to 3 bits and shifted by 12: 0x05 sets bits 12 and 14, PS and
            // Mute.
            input[10] = 0x05;   // PS, mute
            // Signed 16-bit little-endian values at Data 15 to 25: three gyro axes, then three
            // accelerometer axes.
            foreach (var (index, value) in new[] { (16, -2), (18, 300), (20, 4), (22, 5), (24, -6), (26, 7) })
                BitConverter.GetBytes((short)value).CopyTo(input, index);
            File.WriteAllBytes(program.FolderFile("input.bin"), input);

            program.WaitFor(() => program.Text("input_label").StartsWith("Left stick: 10, 20"), "the input");
            Assert.Equal("Left stick: 10, 20\nRight stick: 30, 40\nL2: 50  R2: 60\nD-pad: Right\nButtons: Cross L1 R3 PS Mute\nGyro: -2, 300, 4\nAccel: 5, -6, 7",
                program.Text("input_label"));

            input[1] = 11;
            // Hat 8 shows Released and clears bits 0 to 3; the bits from input[9] and input[10]
            // stay set.
            input[8] = 0x08;    // released, no buttons
            File.WriteAllBytes(program.FolderFile("input.bin"), input);
            program.WaitFor(() => program.Text("input_label").StartsWith("Left stick: 11, 20"), "the changed input");
            Assert.Contains("D-pad: Released\nButtons: L1 R3 PS Mute\n", program.Text("input_label"));
        }

        [Fact]
        public void Rumble_controls_send_output_report_2()
        {
            using var program = new running_program("054C 0CE6");
            program.WaitFor(() => program.Text("status_label") == CONNECTED, "connected");
            program.OnUiThread(() => ((TrackBar)program.Control("motor_left_trackbar")).Value = 200);
            program.OnUiThread(() => ((TrackBar)program.Control("motor_right_trackbar")).Value = 100);

            // Report ID 0x02, then the bytes from ToBytes: flag 0x03, the right motor at data[2]
            // and the left at data[3], each shifted by one for the ID.
            var expected = new byte[48];
            expected[0] = 0x02;
            expected[1] = 0x03;
            expected[3] = 100;
            expected[4] = 200;
            var output_path = program.FolderFile("output.bin");
            // Each trackbar change writes a report, so the first holds only the left value;
            // waiting lets the last write land.
            program.WaitFor(() => File.Exists(output_path) && File.ReadAllBytes(output_path).SequenceEqual(expected), "output report 0x02");
        }

        [Fact]
        public void Updates_older_firmware_into_the_spare_bank()
        {
            // Bank 1 is blank and bank 0 is one second older than the bundled image, so bank 0
            // runs and bank 1 is the bank to write.
            using var program = new running_program("054C 0CE6", Flash(BUNDLED_TIMESTAMP - 1));
            program.WaitFor(() => program.Text("status_label") == PROGRAMMING, "programming");
            program.WaitFor(() => program.Progress() > 100 && program.Progress() < 900, "the progress bar to move");
            program.WaitFor(() => program.Text("status_label") == CONNECTED && program.Text("notice_label") == UP_TO_DATE, "up to date", 60);

            var flash = File.ReadAllBytes(program.FolderFile("flash.bin"));
            Assert.Equal(BundledFirmware(), flash.Skip(0x110000).Take(0xF0000));
            Assert.Equal(BUNDLED_TIMESTAMP - 1, BitConverter.ToUInt32(flash, 0x10F000));
        }

        [Fact]
        public void Same_newer_and_unsupported_controllers_are_not_written()
        {
            var cases = new[]
            {
                (Flash(BUNDLED_TIMESTAMP), UP_TO_DATE),
                (Flash(0xFFFFFFFF, BUNDLED_TIMESTAMP + 1), "The controller runs newer firmware than the bundled one"),
                (null, "This controller can't be updated by this program"),
            };
            foreach (var (flash, notice) in cases)
            {
                using var program = new running_program("054C 0CE6", flash);
                program.WaitFor(() => program.Text("status_label") == CONNECTED && program.Text("input_label").StartsWith("Left stick: 1, 0"), "the input");
                Assert.Equal(notice, program.Text("notice_label"));
                // Programming must not appear anywhere among the recorded statuses, not just in
                // the final one.
                Assert.DoesNotContain(PROGRAMMING, program.statuses);
            }
        }

        [Fact]
        public void Blank_controller_is_flashed()
        {
            using var program = new running_program("054C 0CE6", Flash(0xFFFFFFFF));
            program.WaitFor(() => program.Text("status_label") == PROGRAMMING, "programming");
            program.WaitFor(() => program.Text("notice_label") == UP_TO_DATE, "up to date", 60);
            var flash = File.ReadAllBytes(program.FolderFile("flash.bin"));
            Assert.Equal(BundledFirmware(), flash.Skip(0x110000).Take(0xF0000));
        }

        [Fact]
        public void Unplugged_update_fails_keeps_the_old_firmware_running_and_is_done_again()
        {
            using var program = new running_program("054C 0CE6", Flash(BUNDLED_TIMESTAMP - 1));
            program.WaitFor(() => program.Progress() > 100, "programming to get going");
            program.Plug(null);
            program.WaitFor(() => program.Text("status_label") == DISCONNECTED, "disconnected");
            // The mid-write unplug must have shown the failure before the disconnect.
            Assert.Contains(FAILED, program.statuses);

            // Bank 0 still runs, so the update goes to bank 1 again.
            program.Plug("054C 0CE6");
            program.WaitFor(() => program.statuses.Count(status => status == PROGRAMMING) == 2, "programming again");
            program.WaitFor(() => program.Text("notice_label") == UP_TO_DATE, "up to date", 60);
            var flash = File.ReadAllBytes(program.FolderFile("flash.bin"));
            Assert.Equal(BundledFirmware(), flash.Skip(0x110000).Take(0xF0000));
        }

        [Fact]
        public void Closing_the_window_ends_the_worker_and_the_program()
        {
            using var program = new running_program("054C 0CE6");
            program.WaitFor(() => program.Text("status_label") == CONNECTED, "connected");
            // The close goes through FormClosing, which at first only ends the worker; the asserts
            // check that the window then really closed and the device was released.
            program.Close();
            Assert.True(program.form.IsDisposed);
            Assert.True(ControllerComms.IsThreadFinished());
            Assert.Equal(0, program.DeviceHandles());
        }
    }
}
