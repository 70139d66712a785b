/* Stand-in for HidLibrary's HidReport, which no package registry here serves: a report ID and the
 * bytes that follow it. */
namespace HidLibrary
{
    public class HidReport
    {
        public byte ReportId;
        public byte[] Data = new byte[0];
    }
}
