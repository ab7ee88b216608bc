/*
 * Stand-in for the Lync client SDK (Microsoft.Lync.Model): the Lync client is a host program that
 * can't run here. Only the types and members LyncPcAudio calls, in the SDK's namespaces. There is
 * one in-process client; its state changes are plain setters and methods that raise the same
 * events the SDK raises, so an example or a test plays the Lync client's part. "Lync is running"
 * is the HKCU Software\IM Providers\Lync value UpAndRunning = 2, as the real client writes it
 * (SetUpAndRunning, or the UpAndRunning program beside this library).
 */
using System;
using System.Collections.Generic;
using System.Threading;
using Microsoft.Lync.Model.Conversation;
using Microsoft.Lync.Model.Device;
using Microsoft.Win32;

namespace Microsoft.Lync.Model
{
    public enum ClientState
    {
        Invalid = -1,
        Uninitialized,
        SignedOut,
        SigningIn,
        SignedIn,
        SigningOut,
        ShuttingDown
    }

    public class LyncClientException : Exception
    {
        public LyncClientException(string message) : base(message) { }
    }

    public class ClientStateChangedEventArgs : EventArgs
    {
        public ClientStateChangedEventArgs(ClientState oldState, ClientState newState, int statusCode = 0)
        {
            OldState = oldState;
            NewState = newState;
            StatusCode = statusCode;
        }

        public ClientState OldState { get; private set; }
        public ClientState NewState { get; private set; }
        public int StatusCode { get; private set; }
    }

    public class LyncClient
    {
        public const string RegistryKey = @"Software\IM Providers\Lync";
        public const string UpAndRunningName = "UpAndRunning";
        private static readonly object s_lock = new object();
        private static LyncClient s_client;
        private ClientState _state = ClientState.SignedIn;

        private LyncClient()
        {
            ConversationManager = new ConversationManager();
            DeviceManager = new DeviceManager();
            Self = new Self(new Contact("sip:me@example.org", "Me"));
        }

        public event EventHandler<ClientStateChangedEventArgs> StateChanged;
        public event EventHandler ClientDisconnected;

        public ConversationManager ConversationManager { get; private set; }
        public DeviceManager DeviceManager { get; private set; }
        public Self Self { get; private set; }

        /// <summary>
        /// Blocks while Lync is marked as starting (UpAndRunning = 1), as the SDK's calls can
        /// while the client starts.
        /// </summary>
        public ClientState State
        {
            get
            {
                while (GetUpAndRunning() == 1)
                {
                    Thread.Sleep(100);
                }
                return _state;
            }
        }

        /// <summary>The in-process client; throws while Lync is not marked running.</summary>
        public static LyncClient GetClient(bool sideBySide = false)
        {
            if (GetUpAndRunning() != 2)
            {
                throw new LyncClientException("The Lync client is not running");
            }
            lock (s_lock)
            {
                return s_client ?? (s_client = new LyncClient());
            }
        }

        public static int GetUpAndRunning()
        {
            using (var key = Registry.CurrentUser.OpenSubKey(RegistryKey))
            {
                var value = key == null ? null : key.GetValue(UpAndRunningName);
                return value is int ? (int)value : 0;
            }
        }

        /// <summary>Marks the Lync client stopped (0), starting (1) or running (2).</summary>
        public static void SetUpAndRunning(int value)
        {
            using (var key = Registry.CurrentUser.CreateSubKey(RegistryKey))
            {
                key.SetValue(UpAndRunningName, value, RegistryValueKind.DWord);
            }
        }

        public void SetState(ClientState state)
        {
            var old = _state;
            _state = state;
            StateChanged?.Invoke(this, new ClientStateChangedEventArgs(old, state));
        }

        /// <summary>The client process went away: the next GetClient gives a new client.</summary>
        public void Disconnect()
        {
            lock (s_lock)
            {
                s_client = null;
            }
            ClientDisconnected?.Invoke(this, EventArgs.Empty);
        }
    }

    public class Self
    {
        public Self(Contact contact)
        {
            Contact = contact;
        }

        public Contact Contact { get; private set; }
    }

    public enum ContactInformationType
    {
        DisplayName,
        ContactEndpoints
    }

    public enum ContactEndpointType
    {
        WorkPhone,
        MobilePhone,
        HomePhone,
        VoiceMail,
        Lync
    }

    public class ContactEndpoint
    {
        public ContactEndpoint(ContactEndpointType type, string uri)
        {
            Type = type;
            Uri = uri;
        }

        public ContactEndpointType Type { get; private set; }
        public string Uri { get; private set; }
    }

    public class Contact
    {
        public Contact(string uri, string displayName)
        {
            Uri = uri;
            DisplayName = displayName;
            Endpoints = new List<object>();
        }

        public string Uri { get; private set; }
        public string DisplayName { get; set; }
        public List<object> Endpoints { get; private set; }

        public object GetContactInformation(ContactInformationType type)
        {
            return type == ContactInformationType.DisplayName ? (object)DisplayName : Endpoints;
        }
    }
}

namespace Microsoft.Lync.Model.Device
{
    public class Device
    {
        public Device(string name)
        {
            Name = name;
        }

        public string Name { get; private set; }
    }

    public class AudioDevice : Device
    {
        public AudioDevice(string name) : base(name) { }
    }

    public class DeviceManager
    {
        private readonly List<Device> _audioDevices = new List<Device>();

        /// <summary>A copy: devices come and go on other threads.</summary>
        public IList<Device> AudioDevices
        {
            get { lock (_audioDevices) return _audioDevices.ToArray(); }
        }

        /// <summary>The first device added, until set; when it goes, the first one left.</summary>
        public AudioDevice ActiveAudioDevice { get; set; }

        public AudioDevice AddAudioDevice(string name)
        {
            var device = new AudioDevice(name);
            lock (_audioDevices) _audioDevices.Add(device);
            if (ActiveAudioDevice == null) ActiveAudioDevice = device;
            return device;
        }

        public void RemoveAudioDevice(string name)
        {
            lock (_audioDevices)
            {
                _audioDevices.RemoveAll(d => d.Name == name);
                if (ActiveAudioDevice != null && ActiveAudioDevice.Name == name)
                {
                    ActiveAudioDevice = _audioDevices.Count > 0 ? (AudioDevice)_audioDevices[0] : null;
                }
            }
        }
    }
}
