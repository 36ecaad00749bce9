/*
 * Keeps the five fields of one equalizer band and turns any real change to them into a single
 * AudioFilterChanged event with empty arguments. A listener therefore learns only that the band
 * changed and must read State, Type, Freq, Boost and Q itself to see what. The constructor writes
 * the fields directly, so building a band raises nothing.
 */
using Caliburn.Micro;

namespace ParkAudio.Audio.Components.ViewModels
{
    /// <summary>
    /// A band whose setters notify and raise AudioFilterChanged when their value changes.
    /// </summary>
    public class FilterViewModel : PropertyChangedBase, IFilter
    {
        private FilterState _state;
        private int _type;
        private int _freq;
        private float _boost;
        private float _q;

        public event AudioFilterChangedEventHandler AudioFilterChanged;

        public FilterViewModel(FilterState state, int type, int freq, float boost, float q)
        {
            _state = state;
            _type = type;
            _freq = freq;
            _boost = boost;
            _q = q;
        }

        public FilterState State
        {
            get { return _state; }
            set
            {
                // Caliburn's Set stores the value, notifies the binding and returns true only when
                // the value differs, so an equal value raises neither notification nor
                // AudioFilterChanged.
                if (Set(ref _state, value))
                    OnFilterChanged();
            }
        }

        public int Type
        {
            get { return _type; }
            set
            {
                if (Set(ref _type, value))
                    OnFilterChanged();
            }
        }

        public int Freq
        {
            get { return _freq; }
            set
            {
                if (Set(ref _freq, value))
                    OnFilterChanged();
            }
        }

        public float Boost
        {
            get { return _boost; }
            set
            {
                if (Set(ref _boost, value))
                    OnFilterChanged();
            }
        }

        public float Q
        {
            get { return _q; }
            set
            {
                if (Set(ref _q, value))
                    OnFilterChanged();
            }
        }

        /// <summary>
        /// Each of the five setters funnels through here, and it is virtual so a subclass can act
        /// when any field changes.
        /// </summary>
        protected virtual void OnFilterChanged()
        {
            AudioFilterChanged?.Invoke(this, new AudioFilterChangedEventArgs());
        }
    }
}
