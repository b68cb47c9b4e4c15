using System.ServiceModel;

namespace Jallero.HandySafe.WP7CommSvc
{
    /// <summary>
    /// The service contract that the phone clients call.
    /// </summary>
    [ServiceContract]
    public interface IWP7CommSvc
    {
        /// <summary>
        /// Does nothing; lets a phone check that the service answers.
        /// </summary>
        [OperationContract]
        void Dummy();

        /// <summary>
        /// Opens the session of the calling phone.
        /// </summary>
        [OperationContract]
        void Connect();

        /// <summary>
        /// Closes the session of the calling phone.
        /// </summary>
        [OperationContract]
        void Disconnect();

        /// <summary>
        /// Takes the next desktop request queued for the calling phone, or null.
        /// </summary>
        [OperationContract]
        Request GetRequest();

        /// <summary>
        /// Queues a response of the calling phone for the desktop.
        /// </summary>
        [OperationContract]
        void SendResponse(Response response);
    }
}
