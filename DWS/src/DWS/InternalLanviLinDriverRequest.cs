/*
 * Builds a device-manager request for a command raised inside the process: marked internal, with
 * no remote endpoint.
 */
using Fennerex.Components.LanviLinManager;

namespace DWS
{
    internal class InternalLanviLinDriverRequest : LanviLinDriverRequest
    {
        public InternalLanviLinDriverRequest(SMCommands command)
        {
            Command = command;
            IsInternal = true;
            RemoteEndpoint = null;
        }
    }
}
