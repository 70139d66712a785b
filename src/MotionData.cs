/*
 * Plain mutable holder for six integer motion readings: acceleration and gyro x, y, z.
 */
namespace ControllerUpgrader
{
    public class MotionData
    {
        public int acc_x;
        public int acc_y;
        public int acc_z;
        public int gyro_x;
        public int gyro_y;
        public int gyro_z;
    }
}
