/*
 * Windows service that, on start, brings up two listeners: a socket-based PCCommSvc for desktop
 * clients and a WCF host exposing the shared WP7CommSvc over plain HTTP. Desktop requests arrive
 * through the RequestReceived event. A device-list request is answered directly from the active
 * session keys. Any other request is queued for its session and, unless it is marked Poll, the
 * handler keeps pulling responses from the pool and writing them back until one arrives without
 * Poll. Exceptions in that handling are logged and answered with a Failed status response, and
 * stopping closes the listeners in reverse start order.
 */
using System;
using System.ComponentModel;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.ServiceModel;
using System.ServiceModel.Description;
using System.ServiceProcess;

namespace Jallero.HandySafe.WP7CommSvc
{
    /// <summary>
    /// Hosts the phone communication service and the desktop communication service.
    /// </summary>
    public class WindowsSvc : ServiceBase
    {
        public static readonly string WinServiceName = "Handy Safe WP7 Connectivity Service";
        /// <summary>
        /// The phone service listens on 63102, its metadata endpoint on 63101 and the desktop
        /// socket listener on 63100.
        /// </summary>
        const int WP7CommSvcPort = 63102;
        const int WP7CommMexPort = 63101;
        const int PCCommSvcPort = 63100;

        ServiceHost _wp7CommService;
        PCCommSvc _pcCommService;


        /// <summary>
        /// Default Constructor.
        /// </summary>
        public WindowsSvc()
        {
            InitializeComponent();
        }

        protected override void OnStart(string[] args)
        {
            StartPCCommSvc();
            StartWP7CommSvc();
        }

        protected override void OnStop()
        {
            StopWP7CommSvc();
            StopPCCommSvc();
        }

        #region WP7CommSvc
        void StartWP7CommSvc()
        {
            // The base address uses the host's first IPv4 address; GetHostIPV4 throws if the host
            // has none, which aborts the start.
            Uri baseAddress = new Uri(String.Format("http://{0}:{1}/WP7CommSvc", GetHostIPV4(), WP7CommSvcPort));
            // Passing an existing object to ServiceHost requires InstanceContextMode.Single on the
            // service class, so every phone call shares the one instance.
            _wp7CommService = new ServiceHost(WP7CommSvc.Instance, baseAddress);

            BasicHttpBinding binding = new BasicHttpBinding(BasicHttpSecurityMode.None);
            // 67108864 bytes is 64 MiB, used for every size quota below. Streamed transfer keeps
            // large message bodies from being fully buffered.
            binding.MaxBufferPoolSize = 67108864;
            binding.MaxBufferSize = 67108864;
            binding.MaxReceivedMessageSize = 67108864;
            binding.SendTimeout = TimeSpan.FromSeconds(15);
            binding.ReaderQuotas.MaxArrayLength = 67108864;
            binding.ReaderQuotas.MaxStringContentLength = 67108864;
            binding.TransferMode = TransferMode.Streamed;
            _wp7CommService.AddServiceEndpoint(typeof(IWP7CommSvc), binding, "");

            // The metadata behavior is added only when none is configured, and it enables HTTP GET
            // for the service description.
            ServiceMetadataBehavior behavior = _wp7CommService.Description.Behaviors.Find<ServiceMetadataBehavior>();
            if (behavior == null)
            {
                behavior = new ServiceMetadataBehavior();
                behavior.HttpGetEnabled = true;
                _wp7CommService.Description.Behaviors.Add(behavior);
            }

            string mexAddress = String.Format("http://localhost:{0}/WP7CommSvc/mex", WP7CommMexPort);
            // The absolute mex address on a separate port overrides the base address for this
            // endpoint.
            _wp7CommService.AddServiceEndpoint(typeof(IMetadataExchange), MetadataExchangeBindings.CreateMexHttpBinding(), mexAddress);

            _wp7CommService.Open();
        }

        void StopWP7CommSvc()
        {
            if (_wp7CommService != null)
            {
                _wp7CommService.Close();
                _wp7CommService = null;
            }
        }

        string GetHostIPV4()
        {
            // Picks the first InterNetwork (IPv4) entry in DNS order and skips IPv6 entries.
            IPHostEntry host = Dns.GetHostEntry(Dns.GetHostName());
            foreach (IPAddress ip in host.AddressList)
            {
                if (ip.AddressFamily == AddressFamily.InterNetwork)
                {
                    return ip.ToString();
                }
            }
            throw new InvalidOperationException("internet network isn't available");
        }
        #endregion

        #region PCCommSvc
        void StartPCCommSvc()
        {
            _pcCommService = new PCCommSvc(PCCommSvcPort);
            // Subscribing before Start ensures no request is delivered before a handler exists.
            _pcCommService.RequestReceived += new RequestReceived(PCCommService_RequestReceived);
            _pcCommService.Start();
        }

        void StopPCCommSvc()
        {
            if (_pcCommService != null)
            {
                _pcCommService.Stop();
                _pcCommService = null;
            }
        }

        void PCCommService_RequestReceived(object sender, RequestReceivedEventArgs e)
        {
            try
            {
                switch (e.Request.Type)
                {
                    case RequestType.GetDevices:
                        PCCommService_GetDevicesRequestReceived(sender, e);
                        break;
                    default:
                        PCCommService_OtherRequestReceived(sender, e);
                        break;
                }
            }
            catch (Exception ex)
            {
                System.Diagnostics.EventLog.WriteEntry(WinServiceName, ex.ToString(), System.Diagnostics.EventLogEntryType.Warning);
                // The error response goes back over the same socket the failed request came in on.
                Socket sock = (Socket)e.Channel;
                PCCommService_SendErrorResponse(sock, e.Request);
            }
        }

        void PCCommService_GetDevicesRequestReceived(object sender, RequestReceivedEventArgs e)
        {
            Response response = new Response()
            {
                Transaction = e.Request.Transaction,
                Type = ResponseType.GetDevices,
                Status = ResponseStatus.Success
            };
            // The device list is the current session keys, each an "address:port" string.
            response.Data = WP7CommSvc.Instance.GetAvailableSessions().ToArray();
            Socket sock = (Socket)e.Channel;
            _pcCommService.SendResponse(sock, response);
        }

        void PCCommService_OtherRequestReceived(object sender, RequestReceivedEventArgs e)
        {
            WP7CommSvc.Instance.AddRequestToPool(e.Request);

            // Poll requests are only queued; no response is read or sent for them here.
            if (e.Request.Poll)
            {
                return;
            }
            
            Socket sock = (Socket)e.Channel;
            Response response;
            // GetResponseFromPool is called with wait set, so it blocks until a response exists; a
            // response marked Poll means more follow, so the loop keeps forwarding.
            do
            {
                response = WP7CommSvc.Instance.GetResponseFromPool(e.Request.Session, true);
                _pcCommService.SendResponse(sock, response);
            } while (response.Poll);
        }

        void PCCommService_SendErrorResponse(Socket sock, Request request)
        {
            // Echoing Session and Transaction lets the client match the failure to its request.
            Response response = new Response()
            {
                Session = request.Session,
                Transaction = request.Transaction,
                Type = ResponseType.Status,
                Status = ResponseStatus.Failed
            };
            _pcCommService.SendResponse(sock, response);
        }
        #endregion

        /// <summary>
        /// Clean up any resources being used.
        /// </summary>
        protected override void Dispose(bool disposing)
        {
            if (disposing && (components != null))
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        #region Windows Service Installer Registration
        /// <summary>
        /// Required for Windows Service Installer Registration.
        /// </summary>
        private System.ComponentModel.IContainer components = null;

        /// <summary>
        /// Method required for setting Service Name.
        /// </summary>
        private void InitializeComponent()
        {
            this.ServiceName = WindowsSvc.WinServiceName;
        }
        #endregion
    }
}
