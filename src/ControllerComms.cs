/*
 * Runs a background worker that finds a USB HID controller, optionally reprograms its firmware
 * through feature reports, and then passes input reports to the UI and output reports back to the
 * device. StartThread stores the form and the optional image and starts DoWork. EndThread sets a
 * flag that the worker polls, and IsThreadFinished joins the worker. The worker publishes
 * connection state, the latest parsed input and programming progress into static fields under one
 * mutex, then asks the form through Invoke to refresh. The UI reads these back through the Get
 * methods and pushes output through SetOutputState, while programming layers flash read, write and
 * erase over a command, status-poll and chunked-payload exchange.
 */
using HidLibrary;
using System.Diagnostics;
using System.Runtime.InteropServices;

namespace ControllerUpgrader {

    [System.Runtime.Versioning.SupportedOSPlatform("windows")]
    public static class ControllerComms {
        /// <summary>
        /// Polled by the worker at the top of each pass and in its read loops; EndThread sets it
        /// and StartThread clears it.
        /// </summary>
        private static bool finish_thread = false;
        /// <summary>
        /// Worker thread running DoWork; IsThreadFinished joins it.
        /// </summary>
        private static Thread myThread;
        /// <summary>
        /// Set by StartThread; each state change invokes ControllerStateChanged on it, and DoWork
        /// closes it on exit.
        /// </summary>
        private static Form1 parentForm;
        /// <summary>
        /// The open HID device. Only the worker thread reads or replaces it, and each enumeration
        /// pass closes the previous one.
        /// </summary>
        private static HidDevice _device;
        /// <summary>
        /// When it has a value, each newly found controller goes through ProgramFirmware before its
        /// input is passed on.
        /// </summary>
        private static firmware_image? firmware_img;
        /// <summary>
        /// Fraction from 0 to 1: the sector writes fill 0 to 0.75 and verification fills 0.75 to 1.
        /// </summary>
        private static float FirmwareProgress = 0.0f;
        private static ControllerConnectionState current_connection_state = ControllerConnectionState.CONTROLLER_DISCONNECTED;
        private static dualsense_input_report current_input_state = new dualsense_input_report();
        /// <summary>
        /// Taken around every read and write of the connection state, input snapshot, output
        /// snapshot, its valid flag and the progress value, and released before any call into the
        /// form.
        /// </summary>
        private static Mutex mut = new Mutex();
        /// <summary>
        /// Set by SetOutputState and never cleared in this class, so after the first call every
        /// received input report is answered with the latest output report.
        /// </summary>
        private static bool current_output_state_valid = false;
        private static dualsense_output_report current_output_state = new dualsense_output_report();
        /// <summary>
        /// Set when the controller info query fails; the UI reads it through GetCurrentInputState.
        /// </summary>
        private static bool UnsupportedFirmware = false;
        /// <summary>
        /// Set when the controller already runs firmware newer than the image.
        /// </summary>
        private static bool NewerFirmware = false;
        // For flushing the handle
        [DllImport("hid.dll", CharSet = CharSet.Unicode)]
        public static extern bool HidD_FlushQueue(nint HidDeviceObject);
        /* public static mthods */
        public static void StartThread(Form1 parent, firmware_image? firmware)
        {
            // All fields are assigned before Start, so the new thread sees them from its first
            // pass.
            parentForm             = parent;
            ControllerComms.finish_thread = false;
            firmware_img           = firmware;
            myThread               = new Thread(DoWork);
            myThread.Start();
        }

        public static DateTime GetFirmwareDate()
        {
            // Without an image, DateTime.MinValue is returned; with one, its info must have a
            // value or Value throws.
            if (firmware_img.HasValue)
                return firmware_img.Value.info.Value.creation_date;

            return DateTime.MinValue;
        }

        /// <summary>
        /// Only requests shutdown. The worker notices at its next flag check, which can come after
        /// a 50 ms read timeout or after a whole programming run, since ProgramFirmware does not
        /// check the flag.
        /// </summary>
        public static void EndThread()
        {
            ControllerComms.finish_thread = true;
        }

        public static bool IsThreadFinished()
        {
            /* If we are ending the thread, join it */
            if (ControllerComms.finish_thread)
            {
                // Blocks the caller until DoWork returns; DoWork's last UI call is BeginInvoke, so
                // that step does not wait on a UI thread blocked here.
                myThread.Join();
                return true;
            }

            return false;
        }

        /* private thread comms */
        private static void UpdateConnectionState(ControllerConnectionState connection_state)
        {
            // The mutex is released before Invoke, because Invoke blocks this worker until the UI
            // thread has run ControllerStateChanged; if that handler read state through the Get
            // methods while the lock was held, both threads would wait on each other.
            mut.WaitOne();
            current_connection_state = connection_state;
            mut.ReleaseMutex();

            // No refresh is requested once shutdown has begun, when the UI thread may already be
            // waiting in IsThreadFinished.
            if (!ControllerComms.finish_thread && parentForm != null)
            {
                /* Tell the program that something changed */
                parentForm.Invoke(new Action(() => parentForm.ControllerStateChanged()));
            }
        }

        /// <summary>
        /// Same store-then-notify order as UpdateConnectionState, here for the latest parsed input
        /// report.
        /// </summary>
        private static void UpdateInputState(dualsense_input_report input_state)
        {
            mut.WaitOne();
            current_input_state = input_state;
            mut.ReleaseMutex();

            if (!ControllerComms.finish_thread && parentForm != null)
            {
                /* Tell the program that something changed */
                parentForm.Invoke(new Action(() => parentForm.ControllerStateChanged()));
            }
        }

        /// <summary>
        /// Called once per sector written or verified during programming, so each one triggers a UI
        /// refresh.
        /// </summary>
        private static void UpdateFirmwareProgress(float progress)
        {
            mut.WaitOne();
            FirmwareProgress = progress;
            mut.ReleaseMutex();

            if (!ControllerComms.finish_thread && parentForm != null)
            {
                /* Tell the program that something changed */
                parentForm.Invoke(new Action(() => parentForm.ControllerStateChanged()));
            }
        }

        /// <summary>
        /// Called from the UI thread; the mutex pairs it with the worker's writes.
        /// </summary>
        public static float GetFirmwareProgrammingProgress()
        {
            float retval;
            mut.WaitOne();
            retval = FirmwareProgress;
            mut.ReleaseMutex();
            return retval;
        }
        /* public thread comms */
        public static void SetOutputState(dualsense_output_report output)
        {
            // Only stores the report; the worker sends it after the next input report arrives.
            mut.WaitOne();
            current_output_state_valid = true;
            current_output_state = output;
            mut.ReleaseMutex();
        }

        public static ControllerConnectionState GetCurrentConnectionState()
        {
            ControllerConnectionState retval;
            mut.WaitOne();
            retval = current_connection_state;
            mut.ReleaseMutex();
            return retval;
        }

        /// <summary>
        /// The report and both firmware flags are read together in one locked section.
        /// </summary>
        public static dualsense_input_report GetCurrentInputState(out bool unsupported_firmware, out bool newer_firmware)
        {
            dualsense_input_report retval;
            mut.WaitOne();
            retval = current_input_state;
            unsupported_firmware = UnsupportedFirmware;
            newer_firmware = NewerFirmware;
            mut.ReleaseMutex();
            return retval;
        }

        /* private controller comms */
        private static uint crc32_ieee_update(uint crc, byte[] data, int len)
        {
            // Processes each byte as two 4-bit halves, low half first; each step shifts the
            // register right by 4 and XORs in a value from this 16-entry table. The register is
            // inverted on entry and exit, so passing a previous result back in as crc continues a
            // running checksum.
            var lut = new UInt32[]
            {
              0x00000000, 0x1db71064, 0x3b6e20c8, 0x26d930ac,
              0x76dc4190, 0x6b6b51f4, 0x4db26158, 0x5005713c,
              0xedb88320, 0xf00f9344, 0xd6d6a3e8, 0xcb61b38c,
              0x9b64c2b0, 0x86d3d2d4, 0xa00ae278, 0xbdbdf21c
            };

            crc = ~crc;
            // Only the first len bytes are covered, and len must not exceed data.Length.
            for (int i = 0; i < len; i++)
            {
                var data_byte = data[i];
                crc = (crc >> 4) ^ lut[(crc ^ (data_byte >> 0)) & 0x0f];
                crc = (crc >> 4) ^ lut[(crc ^ (data_byte >> 4)) & 0x0f];
            }

            return ~crc;
        }

        /// <summary>
        /// The chosen code is written into bytes 16 to 19 of the command report.
        /// </summary>
        private enum firmware_commands
        {
            FIRMWARE_READ_FLASH = 0xAA,
            FIRMWARE_WRITE_FLASH = 0xAB,
            FIRMWARE_ERASE_FLASH = 0xAC,
            FIRMWARE_HASH_FLASH = 0xAD,
            FIRMWARE_READ_I2C = 0xAE,
            FIRMWARE_WRITE_I2C = 0xAF,
            FIRMWARE_RESET = 0xB0,
            FIRMWARE_INFO = 0xB1,
            FIRMWARE_RELOAD_CALIBRATION = 0xB2,
        };

        /// <summary>
        /// Values arrive in byte 1 of feature report 0xF5; FIRMWARE_INVALID_STATE also marks the
        /// first value that is rejected.
        /// </summary>
        private enum firmware_status
        {
            FIRMWARE_IDLE,
            FIRMWARE_RECEIVING_DATA,
            FIRMWARE_EXECUTING,
            FIRMWARE_SENDING_DATA,
            FIRMWARE_ERROR,
            FIRMWARE_INVALID_STATE,
        };

        private static bool FirmwareSendCommand(firmware_commands command, uint address, uint length)
        {
            // The 64-byte command report begins with this fixed 16-byte block, whose first byte
            // 0xF4 matches the first byte of every payload chunk.
            var access_str_data = new byte[] { 0xF4, 0x44, 0x41, 0x54, 0x45, 0x4C, 0x44, 0x41, 0x54, 0x45, 0x4C, 0x44, 0x41, 0x54, 0x45, 0x4C };
            var data = new byte[64];
            Buffer.BlockCopy(access_str_data, 0, data, 0, 16);
            // Command, address and length are each stored little-endian; for example, address
            // 0x10F000 becomes 00 F0 10 00 in bytes 20 to 23, and bytes 28 to 59 stay zero.
            data[16] = (byte)((uint)command & 255);
            data[17] = (byte)(((uint)command >> 8) & 255);
            data[18] = (byte)(((uint)command >> 16) & 255);
            data[19] = (byte)(((uint)command >> 24) & 255);
            data[20] = (byte)(address & 255);
            data[21] = (byte)((address >> 8) & 255);
            data[22] = (byte)((address >> 16) & 255);
            data[23] = (byte)((address >> 24) & 255);
            data[24] = (byte)(length & 255);
            data[25] = (byte)((length >> 8) & 255);
            data[26] = (byte)((length >> 16) & 255);
            data[27] = (byte)((length >> 24) & 255);

            // The checksum covers bytes 0 to 59, including the leading 0xF4, and is stored
            // little-endian in the last four bytes.
            var checksum = crc32_ieee_update(0, data, 60);

            data[60] = (byte)(checksum & 255);
            data[61] = (byte)((checksum >> 8) & 255);
            data[62] = (byte)((checksum >> 16) & 255);
            data[63] = (byte)((checksum >> 24) & 255);

            // Returns whether the feature write succeeded; no reply is read here, so callers
            // follow up with FirmwareWaitStatus.
            return _device.WriteFeatureData(data);
        }

        private static bool FirmwareSendPayload(Span<byte> payload, uint length)
        {
            // Payloads larger than one 4 KiB sector are refused before anything is sent.
            if (length > 0x1000)
                return false;

            // Each report carries 0xF4 plus up to 63 payload bytes, with unused bytes left zero.
            // For example, 4096 bytes take 66 reports, the last holding one byte, and a zero
            // length sends nothing and returns true.
            for (uint offset = 0; offset < length; offset += 63)
            {
                var data = new byte[64];
                uint to_copy = length - offset;
                if (to_copy > 63)
                    to_copy = 63;

                data[0] = 0xF4;
                // payload must hold at least length bytes, or Slice throws.
                payload.Slice((int)offset, (int)to_copy).CopyTo(data.AsSpan(1, (int)to_copy));
                if (!_device.WriteFeatureData(data))
                    return false;
            }
            return true;
        }

        private static bool FirmwareReceivePayload(out byte[] payload, uint length)
        {
            // The array is allocated before the size check, so every false return still hands back
            // an array, possibly only partly filled.
            payload = new byte[length];
            if (length > 0x1000)
                return false;

            for (uint offset = 0; offset < length; offset += 63)
            {
                byte[] data;
                uint to_copy = length - offset;
                if (to_copy > 63)
                    to_copy = 63;

                // Each chunk is one read of feature report 0xF4, with data from byte 1 onward,
                // mirroring FirmwareSendPayload; 512 bytes take nine reads, the last copying eight
                // bytes.
                if (!_device.ReadFeatureData(out data, 0xF4))
                    return false;

                if (data.Length != 64)
                    return false;

                Buffer.BlockCopy(data, 1, payload, (int)offset, (int)to_copy);
            }
            return true;
        }

        private static bool FirmwareGetStatus(out firmware_status status)
        {
            // status stays FIRMWARE_INVALID_STATE on every false return.
            status = firmware_status.FIRMWARE_INVALID_STATE;

            byte[] data;
            if (!_device.ReadFeatureData(out data, 0xF5))
                return false;

            // A value at or above FIRMWARE_INVALID_STATE counts as a failed read instead of being
            // cast.
            if (data[1] >= (int)firmware_status.FIRMWARE_INVALID_STATE)
                return false;
            status = (firmware_status)data[1];
            return true;
        }

        private static bool FirmwareWaitStatus(firmware_status status)
        {
            // Polls back to back with no sleep, and the one-second limit is measured from the
            // first poll.
            var sw = new Stopwatch();
            sw.Start();
            do
            {
                firmware_status current_status;

                if (!FirmwareGetStatus(out current_status))
                    return false;
                // A device-reported error ends the wait at once instead of running out the
                // timeout.
                if (current_status == firmware_status.FIRMWARE_ERROR)
                    return false;
                if (current_status == status)
                {
                    /* wait some milliseconds to let things get ready for us to send payload */
                    sw.Restart();
                    // The stopwatch was restarted, so this 5 ms pause is timed separately from the
                    // one-second limit.
                    do
                    {
                    } while (sw.ElapsedMilliseconds < 5);
                    return true;
                }
            } while (sw.ElapsedMilliseconds <= 1000);

            // Reached after more than 1000 ms without seeing the wanted status.
            return false;
        }

        private static bool FirmwareReadFlash(uint address, out byte[]? buffer, uint length)
        {
            buffer = null;

            // A read is limited to one 4 KiB sector and must end at or below 0x200000.
            if (length > 0x1000)
                return false;

            if ((address + length) > 0x200000)
                return false;

            // The order is: send the command, wait for SENDING_DATA, pull the payload, then wait
            // for IDLE, so that a successful call leaves the device idle for the next command.
            if (!FirmwareSendCommand(firmware_commands.FIRMWARE_READ_FLASH, address, length))
                return false;

            if (!FirmwareWaitStatus(firmware_status.FIRMWARE_SENDING_DATA))
                return false;

            if (!FirmwareReceivePayload(out buffer, length))
                return false;

            if (!FirmwareWaitStatus(firmware_status.FIRMWARE_IDLE))
                return false;

            return true;
        }

        private static bool FirmwareWriteFlash(uint address, Span<byte> buffer, uint length)
        {
            // Same limits as FirmwareReadFlash; the device must report RECEIVING_DATA before any
            // chunk is sent.
            if (length > 0x1000)
                return false;

            if ((address + length) > 0x200000)
                return false;

            if (!FirmwareSendCommand(firmware_commands.FIRMWARE_WRITE_FLASH, address, length))
                return false;

            if (!FirmwareWaitStatus(firmware_status.FIRMWARE_RECEIVING_DATA))
                return false;

            if (!FirmwareSendPayload(buffer, length))
                return false;

            if (!FirmwareWaitStatus(firmware_status.FIRMWARE_IDLE))
                return false;

            return true;
        }

        private static bool FirmwareEraseFlash(uint address, uint length)
        {
            // Erase has no 4 KiB cap, only the end bound. For example, ProgramFirmware erases 960
            // KiB in one command, and the whole erase must reach IDLE within the usual one-second
            // status wait.
            if ((address + length) > 0x200000)
                return false;

            if (!FirmwareSendCommand(firmware_commands.FIRMWARE_ERASE_FLASH, address, length))
                return false;

            if (!FirmwareWaitStatus(firmware_status.FIRMWARE_IDLE))
                return false;

            return true;
        }

        private static bool FirmwareReloadCalibration()
        {
            // Takes no address or length, and no payload moves in either direction.
            if (!FirmwareSendCommand(firmware_commands.FIRMWARE_RELOAD_CALIBRATION, 0, 0))
                return false;

            if (!FirmwareWaitStatus(firmware_status.FIRMWARE_IDLE))
                return false;

            return true;
        }

        private static bool FirmwareReadI2C(uint address, out byte[] buffer, uint length)
        {
            // Same command, status and payload order as FirmwareReadFlash, but with no 0x200000
            // end check; the address is passed through unchanged.
            buffer = null;
            if (length > 0x1000)
                return false;

            if (!FirmwareSendCommand(firmware_commands.FIRMWARE_READ_I2C, address, length))
                return false;

            if (!FirmwareWaitStatus(firmware_status.FIRMWARE_SENDING_DATA))
                return false;

            if (!FirmwareReceivePayload(out buffer, length))
                return false;

            if (!FirmwareWaitStatus(firmware_status.FIRMWARE_IDLE))
                return false;

            return true;
        }

        private static bool FirmwareWriteI2C(uint address, byte[] buffer, uint length)
        {
            // Mirrors FirmwareWriteFlash without the end-address check; buffer must hold at least
            // length bytes.
            if (length > 0x1000)
                return false;

            if (!FirmwareSendCommand(firmware_commands.FIRMWARE_WRITE_I2C, address, length))
                return false;

            if (!FirmwareWaitStatus(firmware_status.FIRMWARE_RECEIVING_DATA))
                return false;

            if (!FirmwareSendPayload(buffer, length))
                return false;

            if (!FirmwareWaitStatus(firmware_status.FIRMWARE_IDLE))
                return false;

            return true;
        }

        private static bool FirmwareReset()
        {
            // Returns as soon as the command is written, without waiting for any status.
            if (!FirmwareSendCommand(firmware_commands.FIRMWARE_RESET, 0, 0))
                return false;

            return true;
        }

        private static bool FirmwareGetInfo(out uint ProductType, out uint RunningMirror)
        {
            // Both outputs are zero whenever false is returned.
            ProductType = 0;
            RunningMirror = 0;
            if (!FirmwareSendCommand(firmware_commands.FIRMWARE_INFO, 0, 0))
                return false;

            if (!FirmwareWaitStatus(firmware_status.FIRMWARE_SENDING_DATA))
                return false;

            byte[] buffer;
            // The info block is 512 bytes, and only two little-endian words are decoded from it,
            // bytes 4 to 7 and bytes 12 to 15.
            if (!FirmwareReceivePayload(out buffer, 512))
                return false;

            if (!FirmwareWaitStatus(firmware_status.FIRMWARE_IDLE))
                return false;

            ProductType = buffer[4] | ((uint)buffer[5] << 8) | ((uint)buffer[6] << 16) | ((uint)buffer[7] << 24);
            // RunningMirror selects which of the two flash mirrors ProgramFirmware treats as
            // running.
            RunningMirror = buffer[12] | ((uint)buffer[13] << 8) | ((uint)buffer[14] << 16) | ((uint)buffer[15] << 24);

            return true;
        }

        private static UInt32 RoundUpToFlashSectors(UInt32 length)
        {
            // Rounds up to a multiple of 0x1000; for example, 0x1234 becomes 0x2000, while 0x2000
            // and 0 stay unchanged.
            if ((length & 0xFFF) != 0)
            {
                length += 0x1000 - (length & 0xFFF);
            }

            return length;
        }

        /// <summary>
        /// Only FAILED and PASSED make DoWork skip its input loop; the other three set the firmware
        /// flags and lead into it.
        /// </summary>
        private enum FirmwareProgramResult
        {
            FIRMWARE_PROGRAMMING_FAILED = 0,
            FIRMWARE_PROGRAMMING_PASSED = 1,
            FIRMWARE_PROGRAMMING_NOT_REQUIRED = 2,
            FIRMWARE_PROGRAMMING_NEWER_FIRMWARE_PRESENT = 3,
            FIRMWARE_UNKNOWN_CONTROLLER_TYPE = 4,
        }

        /// <summary>
        /// Writes the image into the flash mirror that is not running, verifies it and resets the
        /// controller, unless the running mirror's info header shows an equal or newer timestamp.
        /// The two mirrors span 0x20000 to 0x110000 and 0x110000 to 0x200000, 960 KiB each; the
        /// headers read at 0x10F000 and 0x1FF000 are the last 4 KiB sector of each span.
        /// </summary>
        private static FirmwareProgramResult ProgramFirmware()
        {
            uint ProductType, RunningMirror;
            bool force_flash = false;
            if (!firmware_img.HasValue)
                return FirmwareProgramResult.FIRMWARE_PROGRAMMING_FAILED;

            var image = firmware_img.Value;
            // Any failure of the info query is reported as an unknown controller type, which
            // DoWork turns into UnsupportedFirmware.
            if (!FirmwareGetInfo(out ProductType, out RunningMirror))
                return FirmwareProgramResult.FIRMWARE_UNKNOWN_CONTROLLER_TYPE;

            /* get firmware version info */
            var FwInfo = new byte[2][];
            var FwInfoFromBytes = new firmware_image_info?[2];
            uint NewMirrorAddress = 0;

            // The new image goes into the mirror that is not running: running mirror 1 targets
            // 0x20000, and mirror 0 targets 0x110000.
            if (RunningMirror != 0)
                NewMirrorAddress = 0x20000;
            else
                NewMirrorAddress = 0x110000;

            /* Give the controller some time to settle */
            Thread.Sleep(1000);
            // Both info headers are read, but only the running mirror's header, picked by
            // RunningMirror, is compared below.
            if (!FirmwareReadFlash(0x10F000, out FwInfo[0], 512))
                return FirmwareProgramResult.FIRMWARE_PROGRAMMING_FAILED;
            if (!FirmwareReadFlash(0x1FF000, out FwInfo[1], 512))
                return FirmwareProgramResult.FIRMWARE_PROGRAMMING_FAILED;

            FwInfoFromBytes[0] = firmware_image_info.FromBytes(FwInfo[0]);
            FwInfoFromBytes[1] = firmware_image_info.FromBytes(FwInfo[1]);

            // If FromBytes gives no value for the running header, the run fails before anything is
            // erased.
            if (!FwInfoFromBytes[RunningMirror].HasValue)
                return FirmwareProgramResult.FIRMWARE_PROGRAMMING_FAILED;

            /* We should always flash if the firmware is blank */
            if (FwInfoFromBytes[RunningMirror].Value.timestamp == 0xFFFFFFFF)
                force_flash = true;

            // A running firmware that is newer than the bundled image is left in place, and so is
            // an equal one. A blank one (force_flash) reads as newer, so it skips this check.
            if (!force_flash && FwInfoFromBytes[RunningMirror].Value.timestamp > image.info.Value.timestamp)
                return FirmwareProgramResult.FIRMWARE_PROGRAMMING_NEWER_FIRMWARE_PRESENT;

            // Equal timestamps leave flash untouched and report NOT_REQUIRED.
            if (FwInfoFromBytes[RunningMirror].Value.timestamp == image.info.Value.timestamp)
                return FirmwareProgramResult.FIRMWARE_PROGRAMMING_NOT_REQUIRED;

            // Progress and state are published only once writing is about to start, so the UI
            // shows programming only for real flashes.
            UpdateFirmwareProgress(0.0f);
            UpdateConnectionState(ControllerConnectionState.FIRMWARE_PROGRAMMING);

            /* erase backup firmware */
            if (!FirmwareEraseFlash(NewMirrorAddress, 1024 * 960))
                return FirmwareProgramResult.FIRMWARE_PROGRAMMING_FAILED;

            /* write new firmware to flash and verify write */
            for (uint offset = 0; offset < image.data.Length - 0x1000; offset += 0x1000)
            {
                // The loop stops one sector short of the end. For a 0x20000-byte image it writes
                // offsets 0 through 0x1E000, 31 sectors, and progress reaches 0.75 × 0x1E000 /
                // 0x20000 ≈ 0.70 after the last one.
                if (!FirmwareWriteFlash(NewMirrorAddress + offset, image.data.AsSpan((int)offset, 0x1000), 0x1000))
                    return FirmwareProgramResult.FIRMWARE_PROGRAMMING_FAILED;

                /* update UI */
                UpdateFirmwareProgress((((float)offset / image.data.Length) * 0.75f) + 0.00f);
            }

            // Every written sector is read back and compared byte for byte, and any mismatch fails
            // the run with the final sector still unwritten.
            for (uint offset = 0; offset < image.data.Length - 0x1000; offset += 0x1000)
            {
                byte[] flash_buf;
                if (!FirmwareReadFlash(NewMirrorAddress + offset, out flash_buf, 0x1000))
                    return FirmwareProgramResult.FIRMWARE_PROGRAMMING_FAILED;

                if (!image.data.AsSpan((int)offset, 0x1000).SequenceEqual(flash_buf))
                    return FirmwareProgramResult.FIRMWARE_PROGRAMMING_FAILED;

                /* update UI */
                UpdateFirmwareProgress((((float)offset / image.data.Length) * 0.25f) + 0.75f);
            }

            /* write last sector */
            if (!FirmwareWriteFlash(NewMirrorAddress + (uint)image.data.Length - 0x1000, image.data.AsSpan(image.data.Length - 0x1000, 0x1000), 0x1000))
                return FirmwareProgramResult.FIRMWARE_PROGRAMMING_FAILED;

            byte[] read_buffer;
            // The final sector is written and checked only after all the others have passed
            // verification, so an earlier failure leaves that sector of the new mirror erased.
            if (!FirmwareReadFlash(NewMirrorAddress + (uint)image.data.Length - 0x1000, out read_buffer, 0x1000))
                return FirmwareProgramResult.FIRMWARE_PROGRAMMING_FAILED;

            if (!image.data.AsSpan(image.data.Length - 0x1000, 0x1000).SequenceEqual(read_buffer))
                return FirmwareProgramResult.FIRMWARE_PROGRAMMING_FAILED;

            /* If the running firmware info header is blank, erase its info header sector */
            if (force_flash)
            {
                // Mirror 0's header sector is 0x10F000 and mirror 1's is 0x1FF000, the same
                // addresses read above.
                uint InfoHeaderSector;
                if (RunningMirror == 0)
                    InfoHeaderSector = 0x10F000;
                else
                    InfoHeaderSector = 0x1FF000;

                if (!FirmwareEraseFlash(InfoHeaderSector, 0x1000))
                    return FirmwareProgramResult.FIRMWARE_PROGRAMMING_FAILED;
            }

            UpdateFirmwareProgress(1.0f);

            // The reset result is ignored: PASSED is returned once the new mirror is verified, and
            // DoWork then drains reports until the device stops answering.
            FirmwareReset();

            return FirmwareProgramResult.FIRMWARE_PROGRAMMING_PASSED;
        }

        /// <summary>
        /// Loops until EndThread. Each pass closes the previous device, reports DISCONNECTED, waits
        /// 50 ms and searches again, so with nothing attached it retries about every 50 ms. A found
        /// device is opened, optionally programmed, then serviced until a read returns null, a
        /// write fails, the device disconnects or shutdown is requested.
        /// </summary>
        private static void DoWork()
        {
            while (!ControllerComms.finish_thread)
            {
                // The previous pass's device is closed before the next enumeration opens another.
                _device?.CloseDevice();

                UpdateConnectionState(ControllerConnectionState.CONTROLLER_DISCONNECTED);
                Thread.Sleep(50);

                /* Try to find controllers */
                _device = HidDevices.Enumerate(vid: 0x054C, pids: new int[] { 0x0ce6 }).FirstOrDefault();
                // Three vendor and product pairs are tried in a fixed order and the first match
                // wins; if none is present the pass ends and the loop starts over.
                if (_device == null)
                {
                    _device = HidDevices.Enumerate(vid: 0x054C, pids: new int[] { 0x0df2 }).FirstOrDefault();
                }
                if (_device == null)
                {
                    _device = HidDevices.Enumerate(vid: 0x1C1A, pids: new int[] { 0x0df2 }).FirstOrDefault();
                }

                if (_device != null)
                {
                    _device.OpenDevice();

                    // Progress is reset for every newly found device, so a progress display starts
                    // from zero.
                    UpdateFirmwareProgress(0.0f);

                    /* Tell device to send us events */
                    _device.MonitorDeviceEvents = true;

                    if (firmware_img.HasValue)
                    {
                        // Programming runs synchronously on this thread, so no input is read and
                        // the shutdown flag is not checked until it returns.
                        var programming_result = ProgramFirmware();
                        if (programming_result == FirmwareProgramResult.FIRMWARE_PROGRAMMING_FAILED)
                        {
                            // The FAILED state stays shown while the remaining reports are
                            // drained; continue then restarts the pass, which reports
                            // DISCONNECTED.
                            UpdateConnectionState(ControllerConnectionState.FIRMWARE_PROGRAMMING_FAILED);
                            while (_device.IsConnected && !ControllerComms.finish_thread)
                            {
                                HidReport? report = _device.ReadReport(50);
                                if (report == null)
                                    break;
                            }
                            continue;
                        }
                        else if (programming_result == FirmwareProgramResult.FIRMWARE_PROGRAMMING_PASSED)
                        {
                            // After a successful run the state stays FIRMWARE_PROGRAMMING while
                            // reports are drained until a read returns null or the device
                            // disconnects, and then the outer loop searches again.
                            while (_device.IsConnected && !ControllerComms.finish_thread)
                            {
                                HidReport? report = _device.ReadReport(50);
                                if (report == null)
                                    break;
                            }
                            continue;
                        }
                        else
                        {
                            // Both flags are cleared first so a result from an earlier controller
                            // does not carry over, and NOT_REQUIRED leaves both false.
                            NewerFirmware = false;
                            UnsupportedFirmware = false;
                            if (programming_result == FirmwareProgramResult.FIRMWARE_UNKNOWN_CONTROLLER_TYPE)
                            {
                                /* might be a dualsense UVC device?? */
                                UnsupportedFirmware = true;
                            }
                            else if (programming_result == FirmwareProgramResult.FIRMWARE_PROGRAMMING_NEWER_FIRMWARE_PRESENT)
                            {
                                NewerFirmware = true;
                            }
                        }
                    }

                    // Each report received marks the controller CONNECTED and publishes the parsed
                    // input. After each cycle the HID input queue is flushed, so the next read
                    // waits for a fresh report instead of taking a backlog, and a null report
                    // sends control back to re-enumeration.
                    while (_device.IsConnected && !ControllerComms.finish_thread)
                    {
                        HidReport? report = _device.ReadReport(50);
                        if (report == null)
                            break;

                        UpdateConnectionState(ControllerConnectionState.CONTROLLER_CONNECTED);
                        /* Update the UI */
                        UpdateInputState(dualsense_input_report.ParseInputReport(report));

                        /* Handle the output state if set */
                        mut.WaitOne();
                        // Both values are copied under the lock so the write below uses one
                        // consistent snapshot without holding the mutex during I/O; ToBytes runs
                        // even when no output has been set.
                        bool valid = current_output_state_valid;
                        var output_bytes = current_output_state.ToBytes();
                        mut.ReleaseMutex();

                        if (valid)
                        {
                            /* Create out packet */
                            HidReport hid_report = _device.CreateReport();
                            hid_report.Data = output_bytes;
                            // Output goes out as report 0x2, and a write that fails within 50 ms
                            // ends the read loop so the next pass re-enumerates.
                            hid_report.ReportId = 0x2;
                            /* send output report*/
                            if (!_device.WriteReport(hid_report, 50))
                            {
                                break;
                            }
                        }

                        /* flush queued packets */
                        HidD_FlushQueue(_device.ReadHandle);
                    }
                }
            }

            // Closing the device here and closing the form through BeginInvoke lets the thread end
            // without waiting for the UI thread.
            _device?.CloseDevice();

            /* Close the form */
            parentForm.BeginInvoke((Action)(() => parentForm.Close()));
        }
    }
}
