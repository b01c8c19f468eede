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
            // Removing before raising the event means only the request that removed the guest
            // raises it; the event receives the Data stored on its handle.
            var success = EPSecEmulationAPI.Guests.TryRemove(clientId, out guestVM);
            if (success)
            {
                EPSecEmulationAPI.Handler.EPSecVMEventHandler(
                    EPSecVMEventType.EPSEC_VM_EVENT_POWER_OFF, guestVM, guestVM.Data);
            }
            else
            {
                Log.ErrorFormat("The client \"{0}\" is not powered on.", clientId);
            }

            return success;
        }
    }
}
