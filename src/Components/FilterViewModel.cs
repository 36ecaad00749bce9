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
                if (_state == value)
                    return;
                _state = value;
                OnFilterChanged(nameof(State));
            }
        }

        public int Type
        {
            get { return _type; }
            set
            {
                if (_type == value)
                    return;
                _type = value;
                OnFilterChanged(nameof(Type));
            }
        }

        public int Freq
        {
            get { return _freq; }
            set
            {
                if (_freq == value)
                    return;
                _freq = value;
                OnFilterChanged(nameof(Freq));
            }
        }

        public float Boost
        {
            get { return _boost; }
            set
            {
                if (_boost == value)
                    return;
                _boost = value;
                OnFilterChanged(nameof(Boost));
            }
        }

        public float Q
        {
            get { return _q; }
            set
            {
                if (_q == value)
                    return;
                _q = value;
                OnFilterChanged(nameof(Q));
            }
        }

        protected virtual void OnFilterChanged(string propertyName)
        {
            NotifyOfPropertyChange(propertyName);
            AudioFilterChanged?.Invoke(this, new AudioFilterChangedEventArgs());
        }
    }
}
