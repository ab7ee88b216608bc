/*
 * Payload handler: CanExecute tests a payload before Execute runs it.
 */
namespace QualeRel.BToE.Service.Phone.Emulators
{
    interface IEmulator
    {
        bool CanExecute(byte[] payload);
        void Execute(byte[] payload);
        void Abort();
        void Reconnect();
    }
}
