/*
 * Declares one asynchronous operation that sends a raw byte payload.
 */
using System.Threading.Tasks;

namespace LyncPcAudio
{
    public interface ILyncPcAudioSettings
    {
        Task PcAudioSendMessageAsync(byte[] data);
    }
}
