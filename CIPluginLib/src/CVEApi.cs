using log4net;
using System.Reflection;

namespace CIPluginLib
{
    public class CVEApi: ICVEApi
    {
        private static readonly ILog Log = LogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);

        public ICVEHandle Load()
        {
            Log.Debug("Loading CVE API...");

            var handle = (CVEHandle)CVEPlugin.LoadPlugin();
            // LoadPlugin signals failure with a zero pointer; callers get null then, so they must
            // check before use.
            if(System.IntPtr.Zero == handle)
            {
                Log.Error("Failed to load CVE...");
                return null;
            }

            Log.Debug("Loaded CVE API.");
            return handle;
        }
    }
}
