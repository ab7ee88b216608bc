/*
 * Runs a console walk-through of LyncPcAudioManager against the Lync client. It sets up the
 * client, registers the phone's audio device and raises an incoming call routed to that device. It
 * then feeds the manager two phone commands, answer and hang up, and prints the Lync call state
 * after each. Program itself is the settings object, and its PcAudioSendMessageAsync prints each
 * outgoing message instead of sending it.
 */
using System;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using LyncPcAudio;
using Microsoft.Lync.Model;
using Microsoft.Lync.Model.Conversation;
using Microsoft.Lync.Model.Conversation.AudioVideo;

/// <summary>
/// Plays the Lync client (on the SDK stand-in) through one call on the phone's audio device, and
/// prints each XML message LyncPcAudio would send to the phone.
/// </summary>
public class Program : ILyncPcAudioSettings
{
    public Task PcAudioSendMessageAsync(byte[] data)
    {
        Console.WriteLine("To the phone: " + Encoding.UTF8.GetString(data));
        // An already completed task, since nothing is actually sent.
        return Task.FromResult(true);
    }

    public static void Main()
    {
        // Only warnings and errors reach the console, so the printed messages stay readable.
        log4net.Config.BasicConfigurator.Configure(new log4net.Appender.ConsoleAppender { Threshold = log4net.Core.Level.Warn, Layout = new log4net.Layout.SimpleLayout() });
        LyncClient.SetUpAndRunning(2);
        var manager = new LyncPcAudioManager(new Program());
        manager.Start();
        manager.DeviceConnected("BToE Phone");
        var client = LyncClient.GetClient();
        client.DeviceManager.AddAudioDevice("Handset (BToE Phone)");

        Console.WriteLine("-- An incoming video call on the phone's device");
        var conversation = client.ConversationManager.AddConversation();
        conversation.AddParticipant(new Contact("sip:alice@example.org", "Alice"));
        var av = conversation.AudioVideo;
        av.AudioChannel.SetState(ChannelState.Notified);
        av.SetState(ModalityState.Notified);
        // The render device is the same name registered with AddAudioDevice above.
        av.SetProperty(ModalityProperty.AudioRenderDevice, "Handset (BToE Phone)");
        av.VideoChannel.SetState(ChannelState.Notified);
        Thread.Sleep(500);

        Console.WriteLine("-- The phone answers");
        manager.LyncPcAudioMessageReceived(Encoding.UTF8.GetBytes("<PcAudioMessage MessageType=\"IppCmdAnswerCall\" Version=\"1\"><AnswerCall /></PcAudioMessage>"));
        Thread.Sleep(500);
        Console.WriteLine("Lync call state: " + av.State);

        Console.WriteLine("-- The phone hangs up");
        manager.LyncPcAudioMessageReceived(Encoding.UTF8.GetBytes("<PcAudioMessage MessageType=\"IppCmdTerminateCall\" Version=\"1\"><TerminateCall /></PcAudioMessage>"));
        Thread.Sleep(500);
        // Removing the conversation after the hang-up raises ConversationRemoved before the final
        // state is printed.
        client.ConversationManager.RemoveConversation(conversation);
        Console.WriteLine("Lync call state: " + av.State);
        manager.Stop();
    }
}
