using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Runtime.Serialization.Json;
using System.ServiceModel;
using System.Text;
using System.Threading;
using Xunit;

namespace Jallero.HandySafe.WP7CommSvc.Tests
{
    /// <summary>
    /// Starts the service as the program does and plays the desktop over TCP and a phone over SOAP.
    /// </summary>
    [Collection("Service ports")]
    public class WindowsSvcTests : IDisposable
    {
        #region Helpers
        class StartedSvc : WindowsSvc
        {
            public StartedSvc()
            {
                OnStart(new string[0]);
            }

            public void StopService()
            {
                OnStop();
            }
        }

        class Desktop : IDisposable
        {
            readonly TcpClient _client = new TcpClient("127.0.0.1", 63100);
            readonly StreamReader _reader;

            public Desktop()
            {
                // A lost response makes a read fail after 10 seconds instead of hanging the test.
                _client.ReceiveTimeout = 10000;
                _reader = new StreamReader(_client.GetStream());
            }

            public void Send(string line)
            {
                // The server reads one request per line, so each request must end in a newline.
                byte[] bytes = Encoding.UTF8.GetBytes(line + "\n");
                _client.GetStream().Write(bytes, 0, bytes.Length);
            }

            public string ReadLine()
            {
                return _reader.ReadLine();
            }

            public Response Read()
            {
                return (Response)new DataContractJsonSerializer(typeof(Response)).ReadObject(new MemoryStream(Encoding.UTF8.GetBytes(ReadLine())));
            }

            public string[] Sessions()
            {
                // Type 0 is GetDevices, and the reply's Data holds the session names.
                Send("{\"Type\":0,\"Transaction\":1}");
                return Read().Data;
            }

            public void Dispose()
            {
                _client.Close();
            }
        }

        /// <summary>
        /// Field initializers run in textual order, so the service is listening before Desktop
        /// connects in its initializer; swapping these two lines would make the connection fail.
        /// </summary>
        readonly StartedSvc _service = new StartedSvc();
        readonly Desktop _desktop = new Desktop();

        static IWP7CommSvc NewPhone()
        {
            BasicHttpBinding binding = new BasicHttpBinding(BasicHttpSecurityMode.None);
            binding.TransferMode = TransferMode.Streamed;
            // 67108864 is 64 × 1024 × 1024 bytes, so received messages may be up to 64 MiB.
            binding.MaxReceivedMessageSize = 67108864;
            return new ChannelFactory<IWP7CommSvc>(binding, new EndpointAddress("http://127.0.0.1:63102/WP7CommSvc")).CreateChannel();
        }

        string ConnectPhone(IWP7CommSvc phone)
        {
            // Only the session that appears after Connect is new; Single throws if none or more
            // than one appeared, for example if another phone connected in between.
            string[] before = _desktop.Sessions();
            phone.Connect();
            return _desktop.Sessions().Except(before).Single();
        }

        static Request WaitForRequest(IWP7CommSvc phone)
        {
            // With 50 tries 100 ms apart, the wait gives up after about 5 seconds and returns
            // null.
            for (int i = 0; i < 50; i++)
            {
                Request request = phone.GetRequest();
                if (request != null)
                {
                    return request;
                }
                Thread.Sleep(100);
            }
            return null;
        }

        public void Dispose()
        {
            _desktop.Dispose();
            _service.StopService();
        }
        #endregion

        [Fact]
        public void StopClosesBothSides()
        {
            IWP7CommSvc phone = NewPhone();
            phone.Dummy();

            _service.StopService();

            // Nothing listens on the desktop port after the stop, so connecting throws.
            Assert.Throws<SocketException>(() => new TcpClient("127.0.0.1", 63100));
            Assert.ThrowsAny<CommunicationException>(() => NewPhone().Dummy());
        }

        [Fact]
        public void MetadataServesTheWsdl()
        {
            string wsdl = new WebClient().DownloadString(String.Format("http://{0}:63102/WP7CommSvc?wsdl", Dns.GetHostName()));

            Assert.Contains("IWP7CommSvc", wsdl);
        }

        [Fact]
        public void GetDevicesListsConnectedPhonesUntilTheyDisconnect()
        {
            IWP7CommSvc phone = NewPhone();
            string[] before = _desktop.Sessions();
            // The in-process list is taken before Connect, so it must match what the desktop saw
            // at that moment.
            ICollection<string> listed = WP7CommSvc.Instance.GetAvailableSessions();
            phone.Connect();
            Assert.Equal(before, listed);

            _desktop.Send("{\"Type\":0,\"Transaction\":42}");
            Response response = _desktop.Read();

            Assert.Equal(ResponseType.GetDevices, response.Type);
            Assert.Equal(ResponseStatus.Success, response.Status);
            Assert.Equal(42, response.Transaction);
            string session = Assert.Single(response.Data.Except(before));
            phone.Disconnect();
            Assert.DoesNotContain(session, _desktop.Sessions());
        }

        [Fact]
        public void RelayReturnsPhoneResponsesUntilTheFirstWithoutPoll()
        {
            IWP7CommSvc phone = NewPhone();
            string session = ConnectPhone(phone);
            Assert.Null(phone.GetRequest());

            _desktop.Send(String.Format("{{\"Type\":1,\"Transaction\":7,\"Session\":\"{0}\"}}", session));
            Request request = WaitForRequest(phone);
            Assert.Equal(RequestType.Status, request.Type);
            Assert.Equal(7, request.Transaction);
            // Poll true marks more responses to come; the next response has no Poll and ends the
            // relay, so "later" must never reach the desktop.
            phone.SendResponse(new Response() { Transaction = 7, Data = new[] { "first" }, Poll = true });
            phone.SendResponse(new Response() { Transaction = 7, Data = new[] { "last" } });
            phone.SendResponse(new Response() { Transaction = 7, Data = new[] { "later" } });

            Assert.Equal("first", _desktop.Read().Data.Single());
            Assert.Equal("last", _desktop.Read().Data.Single());
            // The next line that is read answers transaction 8, which shows that "later" was
            // dropped rather than sent.
            _desktop.Send("{\"Type\":0,\"Transaction\":8}");
            Assert.Equal(8, _desktop.Read().Transaction);
        }

        [Fact]
        public void PollRequestIsQueuedWithoutAnAnswer()
        {
            IWP7CommSvc phone = NewPhone();
            string session = ConnectPhone(phone);

            // A request with Poll true gets no answer on the connection, so the first line that
            // comes back answers transaction 6.
            _desktop.Send(String.Format("{{\"Type\":1,\"Transaction\":5,\"Session\":\"{0}\",\"Poll\":true}}", session));
            _desktop.Send("{\"Type\":0,\"Transaction\":6}");

            Assert.Equal(6, _desktop.Read().Transaction);
            Assert.Equal(5, WaitForRequest(phone).Transaction);
        }

        [Fact]
        public void RequestForUnknownSessionFailsAndTheConnectionGoesOn()
        {
            // The session is unknown, so the reply must be Failed, with the session and
            // transaction sent back.
            _desktop.Send("{\"Type\":1,\"Transaction\":3,\"Session\":\"nobody\"}");
            Response response = _desktop.Read();

            Assert.Equal(ResponseType.Status, response.Type);
            Assert.Equal(ResponseStatus.Failed, response.Status);
            Assert.Equal("nobody", response.Session);
            Assert.Equal(3, response.Transaction);
            Assert.NotNull(_desktop.Sessions());
        }

        [Fact]
        public void BrokenLineClosesOnlyItsConnection()
        {
            // The server can't parse this line and closes this connection, so ReadLine returns
            // null; a second connection must still work.
            _desktop.Send("not a request");

            Assert.Null(_desktop.ReadLine());
            using (Desktop other = new Desktop())
            {
                Assert.NotNull(other.Sessions());
            }
        }

        [Fact]
        public void IdleSessionDisappearsAfter40Seconds()
        {
            string session = ConnectPhone(NewPhone());

            // 41 seconds waits just past the 40-second idle limit that the test name states.
            Thread.Sleep(41000);

            Assert.DoesNotContain(session, _desktop.Sessions());
        }
    }
}
