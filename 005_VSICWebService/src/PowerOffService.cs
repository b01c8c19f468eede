using System.Reflection;
using EPSecLib;
using EPSecWebService;
using log4net;
using ServiceStack.ServiceInterface;

namespace VSICWebService
{
    public class PowerOffService : RestServiceBase<PowerOffRequest>
    {
		private static readonly ILog Log =
            LogManager.GetLogger(MethodInfo.GetCurrentMethod().DeclaringType);
        
        /// <summary>
        /// Attempt to turn off client based on request on URI from state machine.
        /// </summary>
        /// <param name="request"></param>
        /// <returns></returns>
        public override object OnPost(PowerOffRequest request)
        {
            return new PowerOffResponse { Result = PowerOffClient(request.ClientId) };
        }

        private bool PowerOffClient(string clientId)
        {
            Log.DebugFormat("PowerOff: {0}", clientId);

            // Without a handler the guest list is left untouched.
            if (EPSecEmulationAPI.Handler == null)
            {
                Log.Error("EPSec handler is null.");
                return false;
            }

            EPSecVmHandle guestVM;
            var success = EPSecEmulationAPI.Guests.TryGetValue(clientId, out guestVM);
            if (success)
            {
                // The exit event is raised while the guest is still registered and receives the
                // Data stored on its handle.
                EPSecEmulationAPI.Handler.EPSecVMEventHandler(
                    EPSecVMEventType.EPSEC_VM_EVENT_POWER_OFF, guestVM, guestVM.Data);

                // Removal fails if another request removed the client after the lookup. The result
                // is then false even though the event was raised.
                success = EPSecEmulationAPI.Guests.TryRemove(clientId, out guestVM);
            }
            else
            {
                Log.ErrorFormat("The client \"{0}\" is not powered on.", clientId);
            }

            return success;
        }
    }
}
