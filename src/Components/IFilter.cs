using System;

namespace ParkAudio.Audio.Components
{
    /// <summary>
    /// The band state byte sent to the device: 0 off, 1 on.
    /// </summary>
    public enum FilterState
    {
        FilterOFF,
        FilterON
    }

    public class AudioFilterChangedEventArgs : EventArgs
    {
    }

    public delegate void AudioFilterChangedEventHandler(object sender, AudioFilterChangedEventArgs e);

    /// <summary>
    /// One equalizer band.
    /// </summary>
    public interface IFilter
    {
        FilterState State { get; set; }
        int Type { get; set; }
        int Freq { get; set; }
        float Boost { get; set; }
        float Q { get; set; }

        event AudioFilterChangedEventHandler AudioFilterChanged;
    }
}
