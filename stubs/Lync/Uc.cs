// Stand-in for the Lync client's Microsoft.Office.Uc audio devices (see Client.cs): the devices the user picks
// on the client's console.
using System;
using System.Collections.Generic;

namespace Microsoft.Office.Uc
{
    /// <summary>
    /// Audio devices exist only once picked on the console. A device's Priority is its pick order:
    /// the first picked is 0. Setting the active device raises its event on the setting thread,
    /// under the shared lock.
    /// </summary>
    public delegate void ActiveAudioDeviceChangedEventHandler(DeviceManager _eventSource, ActiveAudioDeviceChangedEventData _eventData);

    public interface ILyncClient
    {
        DeviceManager DeviceManager { get; }
    }

    public class ActiveAudioDeviceChangedEventData
    {
        internal ActiveAudioDeviceChangedEventData(AudioDevice device)
        {
            NewActiveAudioDevice = device;
        }

        public AudioDevice NewActiveAudioDevice { get; }
    }

    public class AudioDevice
    {
        readonly DeviceManager manager;

        internal AudioDevice(DeviceManager manager, string id, int priority)
        {
            this.manager = manager;
            Id = id;
            Name = id;
            Priority = priority;
        }

        public string Id { get; }
        public string Name { get; internal set; }
        public bool IsActive => manager.ActiveAudioDevice == this;
        public bool IsCertified => false;
        public int Priority { get; }
        public string Type => "Audio";
    }

    public class DeviceManager
    {
        AudioDevice active;

        public event ActiveAudioDeviceChangedEventHandler OnActiveAudioDeviceChanged;

        public List<AudioDevice> AudioDevices { get; } = new List<AudioDevice>();

        /// <summary>Setting it switches the device and raises OnActiveAudioDeviceChanged.</summary>
        public AudioDevice ActiveAudioDevice
        {
            get { return active; }
            set
            {
                lock (Microsoft.Lync.Model.Sdk.Sync)
                {
                    active = value;
                    OnActiveAudioDeviceChanged?.Invoke(this, new ActiveAudioDeviceChangedEventData(value));
                    Console.WriteLine("device {0} {1}", value.Id, value.Name);
                }
            }
        }

        /// <summary>The user picks a device, added to the list when new, and it becomes active.</summary>
        internal void Pick(string id, string name)
        {
            AudioDevice device = AudioDevices.Find(d => d.Id == id);
            if (device == null)
                AudioDevices.Add(device = new AudioDevice(this, id, AudioDevices.Count));
            if (!string.IsNullOrEmpty(name))
                device.Name = name;
            ActiveAudioDevice = device;
        }
    }
}
