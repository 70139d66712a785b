namespace ControllerUpgrader
{
    /// <summary>
    /// What the worker thread is doing with the controller, as shown in the window.
    /// </summary>
    public enum ControllerConnectionState
    {
        CONTROLLER_DISCONNECTED,
        CONTROLLER_CONNECTED,
        FIRMWARE_PROGRAMMING,
        FIRMWARE_PROGRAMMING_FAILED,
    }
}
