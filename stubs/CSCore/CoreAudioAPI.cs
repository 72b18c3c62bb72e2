/*
 * Stand-in for CSCore.CoreAudioAPI (a sound device, not rebuilt here), with only the members the
 * program calls: the default render device's master volume, kept in memory as a scalar 0..1.
 */
using System;

namespace CSCore.CoreAudioAPI
{
    public enum DataFlow { Render, Capture, All }

    public enum Role { Console, Multimedia, Communications }

    public class MMDevice : IDisposable
    {
        internal float MasterVolumeLevelScalar = 1f;
        public void Dispose() { }
    }

    public class MMDeviceEnumerator : IDisposable
    {
        static readonly MMDevice defaultRenderDevice = new MMDevice();

        public MMDevice GetDefaultAudioEndpoint(DataFlow dataFlow, Role role) => defaultRenderDevice;
        public void Dispose() { }
    }

    public class AudioEndpointVolume : IDisposable
    {
        readonly MMDevice device;

        AudioEndpointVolume(MMDevice device) { this.device = device; }

        public static AudioEndpointVolume FromDevice(MMDevice device) => new AudioEndpointVolume(device);

        public float GetMasterVolumeLevelScalar() => device.MasterVolumeLevelScalar;

        public void SetMasterVolumeLevelScalar(float level, Guid eventContext)
        {
            device.MasterVolumeLevelScalar = Math.Max(0f, Math.Min(1f, level));
        }

        public void Dispose() { }
    }
}
