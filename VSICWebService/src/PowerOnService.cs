using System;
using System.Reflection;
using EPSecLib;
using EPSecWebService;
using log4net;
using ServiceStack.ServiceHost;
using ServiceStack.ServiceInterface;

namespace VSICWebService
{
    public class PowerOnService : RestServiceBase<PowerOnRequest>
    {
		private static readonly ILog Log =
            LogManager.GetLogger(MethodInfo.GetCurrentMethod().DeclaringType);

        
        /// <summary>
        /// Attempt to turn on client based on request on URI from state machine.
        /// </summary>
        /// <param name="request"></param>
        /// <returns></returns>
        public override object OnPost(PowerOnRequest request)
        {
            return new PowerOnResponse { Result = PowerOnClient(request.ClientId) };
        }

        private bool PowerOnClient(string clientId)
        {
            Log.DebugFormat("PowerOn: {0}", clientId);

            // Without a handler nothing is registered, so a later power-on for the same client can
            // still succeed.
            if (EPSecEmulationAPI.Handler == null)
            {
                Log.Error("EPSec handler is null.");
                return false;
            }

            EPSecVmHandle newGuestVM = new EPSecVmHandle(clientId);

            Log.DebugFormat("number of guests: {0}", EPSecEmulationAPI.Guests.Count);

            // Registering before raising the event means a duplicate power-on is rejected without
            // a second power-on event.
            var success = EPSecEmulationAPI.Guests.TryAdd(clientId, newGuestVM);

            if (success)
            {
                // The entering event carries no data pointer.
                EPSecEmulationAPI.Handler.EPSecVMEventHandler(
                    EPSecVMEventType.EPSEC_VM_EVENT_POWER_ON, newGuestVM, IntPtr.Zero);
            }
            else
            {
                Log.ErrorFormat("The client \"{0}\" is already powered on.", clientId);
            }

            return success;
        }
    }
}
