/* Stand-in for Windows' hid.dll: Mono resolves the program's DllImport("hid.dll") to libhid.so.
 * The stand-in controller keeps no input queue, so there is nothing to flush. */
int HidD_FlushQueue(void *hid_device_object)
{
    return 1;
}
