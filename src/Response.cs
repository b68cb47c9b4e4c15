using System.Runtime.Serialization;

namespace Jallero.HandySafe.WP7CommSvc
{
    /// <summary>
    /// The kinds of response.
    /// </summary>
    public enum ResponseType
    {
        GetDevices,
        Status
    }

    /// <summary>
    /// The outcome that a response reports.
    /// </summary>
    public enum ResponseStatus
    {
        Success,
        Failed
    }

    /// <summary>
    /// A response to a desktop request, from the service or from a phone.
    /// </summary>
    [DataContract]
    public class Response
    {
        /// <summary>
        /// The phone session the response comes from.
        /// </summary>
        [DataMember]
        public string Session { get; set; }

        /// <summary>
        /// The Transaction of the request that it answers.
        /// </summary>
        [DataMember]
        public int Transaction { get; set; }

        /// <summary>
        /// What kind of response it is.
        /// </summary>
        [DataMember]
        public ResponseType Type { get; set; }

        /// <summary>
        /// Whether the request succeeded.
        /// </summary>
        [DataMember]
        public ResponseStatus Status { get; set; }

        /// <summary>
        /// The data of the response, such as the session names for GetDevices.
        /// </summary>
        [DataMember]
        public string[] Data { get; set; }

        /// <summary>
        /// True when more responses to the same request follow.
        /// </summary>
        [DataMember]
        public bool Poll { get; set; }
    }
}
