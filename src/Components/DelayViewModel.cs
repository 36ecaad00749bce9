/*
 * Holds one named delay value whose bounds are fixed at construction. Its setter reports each real
 * change twice: first to WPF bindings through Caliburn's property-change notification, then to
 * ValueChanged listeners along with the old and new value.
 */
using Caliburn.Micro;
using System;
using System.Windows;

namespace ParkAudio.Audio.Components.ViewModels
{
    /// <summary>
    /// One delay, from Minimum to Maximum; a change of DmtValue notifies and raises ValueChanged.
    /// </summary>
    public class DelayViewModel : PropertyChangedBase
    {
        private float _dmtValue;

        public event EventHandler<RoutedPropertyChangedEventArgs<float>> ValueChanged;

        public DelayViewModel(string name, float minimum, float maximum)
        {
            Name = name;
            Minimum = minimum;
            Maximum = maximum;
        }

        public string Name { get; }
        public float Minimum { get; }
        public float Maximum { get; }

        public float DmtValue
        {
            get { return _dmtValue; }
            set
            {
                // This is exact float equality, so setting the same value again returns before any
                // notification and listeners see only real changes.
                if (_dmtValue == value)
                    return;
                float oldValue = _dmtValue;
                _dmtValue = value;
                NotifyOfPropertyChange(() => DmtValue);
                // For a change from 0 to 2.5, the arguments carry OldValue 0 and NewValue 2.5.
                ValueChanged?.Invoke(this, new RoutedPropertyChangedEventArgs<float>(oldValue, value));
            }
        }
    }
}
