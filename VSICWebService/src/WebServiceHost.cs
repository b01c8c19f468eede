using System;

namespace VSICWebService
{
    using System.Collections.Generic;
    using System.Net;
    using System.Net.Sockets;
    using Funq;
    using log4net;

    /// <summary>
    /// This class represents the Cache WebService which exposes the Cache Service APIs,
    /// like List Guests, Cache store statistics etc.
    /// </summary>
    public class WebServiceHost : ServiceStack.WebHost.Endpoints.AppHostHttpListenerBase
    {
        /// <summary>
        /// Namespace for the Web service
        /// </summary>
        public const string DefaultNamespace = "VSICWebService";

        /// <summary>
        /// Logger used to log the info in this class
        /// </summary>
        private static readonly ILog Log =
            LogManager.GetLogger(System.Reflection.MethodBase.GetCurrentMethod().DeclaringType);

        /// <summary>
        /// Initializes a new instance of the <see cref="WebServiceHost"/> class.
        /// </summary>
        public WebServiceHost()
            : base("vSICWebService", typeof(WebServiceHost).Assembly)
        {
        }

        /// <summary>
        /// Gets the IP address for the running VM
        /// </summary>
        /// <returns>Machine IP address.</returns>
        public static IPAddress GetMachineAddress()
        {

            IPAddress address = new IPAddress(0);

            // Adapted from https://msdn.microsoft.com/en-us/library/system.net.networkinformation.ipinterfaceproperties(v=vs.110).aspx
            System.Net.NetworkInformation.NetworkInterface[] nics =
                System.Net.NetworkInformation.NetworkInterface.GetAllNetworkInterfaces();
            // The first qualifying address wins, in the order the system lists adapters; a machine
            // with several adapters gets no further preference.
            foreach (System.Net.NetworkInformation.NetworkInterface adapter in nics)
            {
                System.Net.NetworkInformation.IPInterfaceProperties properties = adapter.GetIPProperties();
                foreach (
                    System.Net.NetworkInformation.IPAddressInformation uni in properties.UnicastAddresses)
                {
                    // Keeps only IPv4 addresses that are not loopback and are eligible for DNS
                    // registration.
                    if (!IPAddress.IsLoopback(uni.Address) &&
                        uni.Address.AddressFamily != AddressFamily.InterNetworkV6 && uni.IsDnsEligible)
                    {
                        Log.DebugFormat("IPAddress is {0}", uni.Address);
                        return uni.Address;
                    }
                }
            }


            return address; //the IP address of the host
        }

        /// <summary>
        /// Configures the WebService, called on service start.
        /// </summary>
        /// <param name="container">The funq IoC container.</param>
        public override void Configure(Container container)
        {
            this.ContentTypeFilters.ClearCustomFilters();
            // Any origin may call the service, JSONP is refused and error details are kept out of
            // responses.
            this.SetConfig(new ServiceStack.WebHost.Endpoints.EndpointHostConfig
            {
                GlobalResponseHeaders =
                        {
                            { "Access-Control-Allow-Origin", "*" },
                            { "Access-Control-Allow-Headers", "Content-Type" },
                                                },
                MarkdownSearchPath = AppDomain.CurrentDomain.BaseDirectory,
                AllowJsonpRequests = false,
                DebugMode = false,
                WriteErrorsToResponse = false,
                WsdlServiceNamespace = DefaultNamespace,
                DefaultContentType = "application/xml"
            });

            // clear all the response filters that were derived from the base class
            this.ResponseFilters.Clear();
            this.ContentTypeFilters.ClearCustomFilters();
            // Reapplied after SetConfig and the filter clearing so that requests which name no
            // content type are answered in XML.
            this.Config.DefaultContentType = "application/xml";

            // add routes
            this.AddRoutes();
        }

        /// <summary>
        /// Dispose all the resources. for Funq IoC container.
        /// </summary>
        public override void Dispose()
        {
            base.Dispose();
        }

        // Define route uris and service request with verb
        /// <summary>
        /// Add routes adds all the URLs to the services and configures the services to accept POST/GET verbs.
        /// </summary>
        ///  
        private void AddRoutes()
        {
            // common routes, the emulation routes are added below
            this.Routes.Add<CacheStatisticsRequest>(UriConstants.CacheStatsUri, "GET").
                Add<CacheStatisticsRequest>(UriConstants.CacheStatisticsType, "GET").
                Add<GuestsRequest>(UriConstants.GuestsUri, "GET").
                Add<GuestsRequest>(UriConstants.GuestsCountUri, "GET").
                Add<GuestsRequest>(UriConstants.GuestsWithoutNullClientIdsUri, "GET").
                Add<CacheConfigurationRequest>(UriConstants.CacheConfigurationUri, "GET").
                Add<CacheConfigurationRequest>(UriConstants.CacheConfigurationConfigTypeUri, "GET");

            // Emulation routes are registered only when EmulatedEPSec is not null; otherwise those
            // URIs have no route.
            if (VSICWebService.EmulatedEPSec != null)
            {
                // Both pruning-test routes map to PopulateCacheRequest, so the request type alone
                // does not tell a start from a stop; they differ by URI and verb.
                this.Routes.
                    Add<PowerOffRequest>(UriConstants.PowerOffRequestUri, "POST").
                    Add<PowerOnRequest>(UriConstants.PowerOnRequestUri, "POST").
                    Add<PopulateCacheRequest>(UriConstants.StopPruningTestUri, "GET").
                    Add<PopulateCacheRequest>(UriConstants.StartPruningTestUri, "POST");
            }
            
        }

    }
}
