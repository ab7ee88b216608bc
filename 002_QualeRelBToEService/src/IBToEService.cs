/*
 * Declares the WCF contract between the service and its clients. Each client must keep a session,
 * and the service calls back into it through IBToEServiceCallback. One-way operations return
 * without waiting and give the caller no result or fault. The operations without IsOneWay are
 * request-reply, so their callers block until the service answers.
 */
using System.ServiceModel;

namespace QualeRel.BToE.Service
{
    [ServiceContract(CallbackContract = typeof(IBToEServiceCallback), SessionMode = SessionMode.Required)]
    public interface IBToEService
    {
        [OperationContract(IsOneWay = true)]
        void Subscribe();

        [OperationContract(IsOneWay = true)]
        void UnSubscribe();
        
        [OperationContract(IsOneWay = true)]
        void ConnectToNewPhone(string pairCode);
        
        [OperationContract(IsOneWay = true)]
        void ConnectToNewPort(int port);
                
        [OperationContract(IsOneWay = true)]
        void Enable();

        [OperationContract]
        string GetPairCode();

        [OperationContract]
        int GetTcpPort();

        [OperationContract]
        string GetDeviceName();

        [OperationContract(IsOneWay = true)]
        void Disable();

        [OperationContract]
        VersionInfo GetVersion();

        /// <summary>
        /// Request-reply even though it returns nothing, so the client waits until the service has
        /// handled the data.
        /// </summary>
        [OperationContract]
        void PcAudioControlSendMessage(byte[] data);
    }

    public interface IBToEServiceCallback
    {
        [OperationContract(IsOneWay = true)]
        void SetState(StateDC state);
        
        /// <summary>
        /// Request-reply: the service blocks until the client returns its bool answer.
        /// </summary>
        [OperationContract]
        bool IsLyncSignedIn();
        
        /// <summary>
        /// One-way: the service calls it when the phone sends, outside any operation of the
        /// client's, where a two-way callback fails under Mono.
        /// </summary>
        [OperationContract(IsOneWay = true)]
        void PcAudioControlMessageRecived(byte[] data);
    }

    public enum ServiceState
    {
        Disabled,
        Connecting,
        Connected,
        Disconnected,
        Discovering,
        Enabled,
        Idle,
        Searching
    }
}
