/*
 * Integer codes for server lifecycle states, including requested and final states.
 */
namespace PriteVik
{
    public enum ServerState
    {
        Running = 0,
        StopRequested = 1,
        SuspendRequested = 2,
        Stopped = 3,
        Suspended = 4,
        Error = 5,
        FORGOT_HMAC = 6,
        /// <summary>
        /// These aliases share values with Running and Stopped, so ToString may return either name.
        /// </summary>
        RUNNING = Running,
        STOPPED = Stopped
    }
}
