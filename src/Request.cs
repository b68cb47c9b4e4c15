using System.Runtime.Serialization;

namespace Jallero.HandySafe.WP7CommSvc
{
    /// <summary>
    /// The kinds of request that the desktop sends.
    /// </summary>
    public enum RequestType
    {
        GetDevices,
        Status
    }

    /// <summary>
    /// A request from the desktop, answered by the service or relayed to a phone.
    /// </summary>
    [DataContract]
    public class Request
    {
        /// <summary>
        /// The phone session the request is for.
        /// </summary>
        [DataMember]
        public string Session { get; set; }

        /// <summary>
        /// The desktop's number for the request, given back in its responses.
        /// </summary>
        [DataMember]
        public int Transaction { get; set; }

        /// <summary>
        /// What the request asks for.
        /// </summary>
        [DataMember]
        public RequestType Type { get; set; }

        /// <summary>
        /// True when the desktop waits for no response on its connection.
        /// </summary>
        [DataMember]
        public bool Poll { get; set; }
    }
}
