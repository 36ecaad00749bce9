using Caliburn.Micro;
using System.Collections.Generic;

namespace ParkAudio.Audio.Components.ViewModels
{
    /// <summary>
    /// The equalizer bands of one channel.
    /// </summary>
    public class ChannelViewModel : PropertyChangedBase
    {
        public List<IFilter> Filters { get; set; }
        public string Name { get; set; }
    }
}
