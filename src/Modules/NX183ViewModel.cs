/*
 * Holds the editable state of one audio device as a Caliburn.Micro view model: mode, config,
 * option, three delays, three volumes, five parametric EQ bands and a pink-noise level. It
 * converts that state to and from byte packets and preset lists. SetAllParam decodes a device
 * buffer and GetAllParam rebuilds one, both using the same fixed field order; GetPresetParam and
 * SetPresetParams do the same for presets. Property setters and the delay and filter change events
 * raise per-parameter dirty flags. CheckParameters drains those flags one call at a time,
 * returning a single packet that starts with its parameter id. Each constructor loads state before
 * subscribing to the delay and filter events, so loading leaves every dirty flag false.
 */
using System;
using System.Collections.Generic;
using System.Windows;

using ParkAudio.Audio;
using ParkAudio.Audio.Components;
using ParkAudio.Audio.Components.ViewModels;
using Caliburn.Micro;
using SolveVio.Enums;

namespace SolveVio.Modules
{
    /// <summary>
    /// Derives from PropertyChangedBase so that the NotifyOfPropertyChange calls in the setters
    /// update bound views.
    /// </summary>
    public class NX183ViewModel : PropertyChangedBase
    {
        /// <summary>
        /// Size of the scratch buffer that GetAllParam fills before trimming. The fields it writes
        /// total 49 bytes: four single bytes, three delays, three 2-byte volumes, five 7-byte bands
        /// and the option byte. So 60 leaves spare room.
        /// </summary>
        private const int MAXPACKETSIZE = 60;
        
        /// <summary>
        /// Payload widths in bytes for USB_DATA packets; USB_PARAM packets add one leading
        /// parameter-id byte. SetAllParam and GetAllParam both advance their offsets by these
        /// values, so changing one shifts every later field in both methods.
        /// </summary>
        private const int VERSION_SIZE = 1;
        private const int MODEL_SIZE = 1;
        private const int MODE_SIZE = 1;
        private const int OPTION_SIZE = 1;
        private const int CONFIG_SIZE = 1;
        private const int DELAY_SIZE = 1;

        /// <summary>
        /// Volumes travel as signed 16-bit tenths, high byte first.
        /// </summary>
        private const int VOLUME_SIZE = 2;
        /// <summary>
        /// One EQ band: state, type, 2-byte frequency, 2-byte boost and Q, in that order.
        /// </summary>
        private const int EQ_SIZE = 7;
        /// <summary>
        /// Initial pink-noise level, and the level restored when the input switches to analog.
        /// </summary>
        private const int PINKNOISE_MIN = -50;


        #region Private fields

        /// <summary>
        /// Backs isChanged. Only the delay and filter handlers set it; the volume, mode, option,
        /// config and pink-noise hooks do not, and CheckParameters never clears it.
        /// </summary>
        private bool _isChanged;

        /// <summary>
        /// Dirty flags. Each is set when its parameter changes and is cleared by CheckParameters
        /// when that method returns the parameter's packet.
        /// </summary>
        private bool _volume_sysChanged;
        private bool _volume_satChanged;
        private bool _volume_subChanged;

        private bool _delay_sysChanged;
        private bool _delay_satChanged;
        private bool _delay_subChanged;

        private bool _configChanged;
        private bool _modeChanged;
        private bool _optionChanged;
        private bool _peq1Changed;
        private bool _peq2Changed;
        private bool _peq3Changed;
        private bool _peq4Changed;
        private bool _peq5Changed;

        /// <summary>
        /// Pink noise travels only through CheckParameters; neither GetAllParam nor GetPresetParam
        /// includes it.
        /// </summary>
        private bool _pinknoiseChanged;

        /// <summary>
        /// Raw device bytes stored as ints. GetMode, GetOption and GetConfig cast them back to a
        /// single byte, so only 0 to 255 round-trip unchanged.
        /// </summary>
        private int _config;
        private int _mode;
        private int _option;

        /// <summary>
        /// SetVolume decodes a signed 16-bit count of tenths, so loaded values fall between −3276.8
        /// and 3276.7.
        /// </summary>
        private double _volume_sys;
        private double _volume_sat;
        private double _volume_sub;

        /// <summary>
        /// Created in each constructor and never replaced, so the ValueChanged subscriptions made
        /// there stay attached for the object's life.
        /// </summary>
        private DelayViewModel _delay_sys;
        private DelayViewModel _delay_sat;
        private DelayViewModel _delay_sub;

        /// <summary>
        /// Exposes the same _filters list object to the view, so the Clear and Add calls in
        /// SetAllParam are visible through Channel.Filters.
        /// </summary>
        private ChannelViewModel _channel;


        /// <summary>
        /// Holds EQ1 to EQ5 at indexes 0 to 4. GetAllParam, GetPresetParam, SetPresetParams and
        /// CheckParameters index it directly, so it must hold five bands.
        /// </summary>
        private List<IFilter> _filters;

        /// <summary>
        /// Read only by OnInputSourceChanged. This class never sends it to the device.
        /// </summary>
        private int _input_source;
        private Visibility _master_gain_panel;

        
        /// <summary>
        /// Setting Model or Version only notifies the view. No dirty flag exists for either, so
        /// CheckParameters never sends them.
        /// </summary>
        public ModelType Model
        {
            get { return this._dev_model; }
            set
            {
                this._dev_model = value;
                NotifyOfPropertyChange(() => this.Model);
            }
        }
        /// <summary>
        /// Travels as one byte of tenths, so 1.0 goes out as 10.
        /// </summary>
        public double Version
        {
            get { return this._dev_version; }
            set
            {
                this._dev_version = value;
                NotifyOfPropertyChange(() => this.Version);
            }
        }
        /// <summary>
        /// Raises PropertyChanged on every set, even when the value is unchanged.
        /// </summary>
        public bool isChanged
        {
            get { return this._isChanged; }
            set
            {
                this._isChanged = value;
                this.NotifyOfPropertyChange(() => this.isChanged);
            }
        }
        public ChannelViewModel Channel
        {
            get { return this._channel; }
            set
            {
                this._channel = value;
                this.NotifyOfPropertyChange(() => this.Channel);
            }
        }

        /// <summary>
        /// Unlike the SUB and SAT setters, this one has no equality check. Assigning the current
        /// value still sets the dirty flag, so CheckParameters sends the volume again.
        /// </summary>
        public double VolumeSYS
        {
            get { return this._volume_sys; }
            set 
            {
                this._volume_sys = value;
                this.OnVolumeSYSChanged();
                this.NotifyOfPropertyChange(() => this.VolumeSYS);
            }
        }
        /// <summary>
        /// The early return on an unchanged value keeps CheckParameters from resending it.
        /// </summary>
        public double VolumeSUB
        {
            get { return this._volume_sub; }
            set 
            {
                if (this._volume_sub == value)
                    return;
                this._volume_sub = value;
                this.OnVolumeSUBChanged();
                this.NotifyOfPropertyChange(() => this.VolumeSUB);
            }
        }
        public double VolumeSAT
        {
            get { return this._volume_sat; }
            set 
            {
                if (this._volume_sat == value)
                    return;
                this._volume_sat = value;
                this.OnVolumeSATChanged();
                this.NotifyOfPropertyChange(() => this.VolumeSAT);
            }
        }

        /// <summary>
        /// OnInputSourceChanged relies on this early return: it sets the dirty flag itself for the
        /// case where the level already equals its target.
        /// </summary>
        public double PinkNoise
        {
            get { return this._pinknoise; }
            set
            {
                if (this._pinknoise == value)
                    return;
                this._pinknoise = value;
                this.OnPinkNoiseChanged();
                this.NotifyOfPropertyChange(() => this.PinkNoise);
            }
        }

        /// <summary>
        /// Read-only. Delay edits reach this class through the ValueChanged events of these
        /// objects, which the constructors subscribe to.
        /// </summary>
        public DelayViewModel DelaySYS
        {
            get { return this._delay_sys; }
        }
        public DelayViewModel DelaySAT
        {
            get { return this._delay_sat; }
        }
        public DelayViewModel DelaySUB
        {
            get { return this._delay_sub; }
        }

        /// <summary>
        /// The On...Changed hook runs before the notification, so the dirty flag is already set
        /// when bound views react.
        /// </summary>
        public int Mode
        {
            get { return this._mode; }
            set
            {
                if (this._mode == value)
                    return;
                this._mode = value;
                this.OnModeChanged();
                this.NotifyOfPropertyChange(() => this.Mode);
            }
        }
        public int Option
        {
            get { return this._option; }
            set
            {
                if (this._option == value)
                    return;
                this._option = value;
                this.OnOptionChanged();
                this.NotifyOfPropertyChange(() => this.Option);
            }
        }
        
        public int Config
        {
            get { return this._config; }
            set
            {
                if (this._config == value)
                    return;
                this._config = value;
                this.OnConfigChanged();
                this.NotifyOfPropertyChange(() => this.Config);
            }
        }
        /// <summary>
        /// A real change toggles the master-gain and pink-noise panels and resets the pink-noise
        /// level through OnInputSourceChanged.
        /// </summary>
        public int InputSource
        {
            get { return this._input_source; }
            set
            {
                if (this._input_source == value)
                    return;
                this._input_source = value;
                this.OnInputSourceChanged();
                this.NotifyOfPropertyChange(() => this.InputSource);
            }
        }
        /// <summary>
        /// No equality check, so every set raises a notification.
        /// </summary>
        public Visibility MasterGainPanel
        {
            get { return this._master_gain_panel; }
            set
            {
                this._master_gain_panel = value;
                this.NotifyOfPropertyChange(() => this.MasterGainPanel);
            }
        }
        public Visibility PinkNoisePanel
        {
            get { return this._pinknoise_panel; }
            set
            {
                this._pinknoise_panel = value;
                this.NotifyOfPropertyChange(() => this.PinkNoisePanel);
            }
        }

        
        #endregion

        /// <summary>
        /// Field initializers run before each constructor body. Every instance therefore starts as
        /// NX183, version 1.0, with pink noise at −50 and its panel hidden, until a buffer or
        /// preset overwrites model and version.
        /// </summary>
        private ModelType _dev_model = ModelType.NX183;
        private double _dev_version = 1.0;
        /// <summary>
        /// PinkNoise's setter compares against this value, so setting the property to −50 on a
        /// fresh instance sets no flag.
        /// </summary>
        private double _pinknoise = PINKNOISE_MIN;

        private Visibility _pinknoise_panel = Visibility.Hidden;

        #region Public methods

        /// <summary>
        /// Builds a default state: five enabled PEQ bands at frequencies 50, 100, 500, 2000 and
        /// 5000, each with boost 0 and Q 1.0. Mode, config, option and volumes start at zero.
        /// </summary>
        public NX183ViewModel()
        {
            this._filters = new List<IFilter>
            {
                new FilterViewModel(FilterState.FilterON, (int)EqType.PEQ, 50, 0f, 1f),
                new FilterViewModel(FilterState.FilterON, (int)EqType.PEQ, 100, 0f, 1f),
                new FilterViewModel(FilterState.FilterON, (int)EqType.PEQ, 500, 0f, 1f),
                new FilterViewModel(FilterState.FilterON, (int)EqType.PEQ, 2000, 0f, 1f),
                new FilterViewModel(FilterState.FilterON, (int)EqType.PEQ, 5000, 0f, 1f)
            };

            // Filters and Name come from the initializer here. The other two constructors assign
            // Filters only after loading.
            this._channel = new ChannelViewModel
            {
                Filters = this._filters,
                Name = "Channel",
            };

            // Each band gets its own handler, so CheckParameters resends only the band that
            // changed, with its current values.
            this._filters[0].AudioFilterChanged += new AudioFilterChangedEventHandler(PEQ1_AudioFilterChanged);
            this._filters[1].AudioFilterChanged += new AudioFilterChangedEventHandler(PEQ2_AudioFilterChanged);
            this._filters[2].AudioFilterChanged += new AudioFilterChangedEventHandler(PEQ3_AudioFilterChanged);
            this._filters[3].AudioFilterChanged += new AudioFilterChangedEventHandler(PEQ4_AudioFilterChanged);
            this._filters[4].AudioFilterChanged += new AudioFilterChangedEventHandler(PEQ5_AudioFilterChanged);

            this._delay_sys = new DelayViewModel("SYS", 0f, 7f);
            this._delay_sat = new DelayViewModel("SAT", 0f, 2f);
            this._delay_sub = new DelayViewModel("SUB", 0f, 2f);
            this._delay_sys.ValueChanged += new EventHandler<RoutedPropertyChangedEventArgs<float>>(_delay_sys_ValueChanged);
            this._delay_sat.ValueChanged += new EventHandler<RoutedPropertyChangedEventArgs<float>>(_delay_sat_ValueChanged);
            this._delay_sub.ValueChanged += new EventHandler<RoutedPropertyChangedEventArgs<float>>(_delay_sub_ValueChanged);
        }

        /// <summary>
        /// Decodes a device buffer laid out as GetAllParam writes it. The buffer must hold at least
        /// 49 bytes, or SetAllParam throws IndexOutOfRangeException.
        /// </summary>
        public NX183ViewModel(byte[] buffer)
        {
            // The delays must exist before SetAllParam runs, because it writes their DmtValue.
            this._delay_sys = new DelayViewModel("SYS", 0f, 7f);
            this._delay_sat = new DelayViewModel("SAT", 0f, 2f);
            this._delay_sub = new DelayViewModel("SUB", 0f, 2f);

            // SetAllParam fills it with the five bands.
            this._filters = new List<IFilter>();
            this._channel = new ChannelViewModel();

            // Loading writes the backing fields directly, so no setter hooks run here.
            this.SetAllParam(buffer);

            // Attached after loading, so Channel receives the list once it holds its five bands.
            this._channel.Filters = this._filters;

            // Subscriptions come after loading, so anything raised while SetAllParam set values
            // reached none of these handlers. All dirty flags stay false.
            this._filters[0].AudioFilterChanged += new AudioFilterChangedEventHandler(PEQ1_AudioFilterChanged);
            this._filters[1].AudioFilterChanged += new AudioFilterChangedEventHandler(PEQ2_AudioFilterChanged);
            this._filters[2].AudioFilterChanged += new AudioFilterChangedEventHandler(PEQ3_AudioFilterChanged);
            this._filters[3].AudioFilterChanged += new AudioFilterChangedEventHandler(PEQ4_AudioFilterChanged);
            this._filters[4].AudioFilterChanged += new AudioFilterChangedEventHandler(PEQ5_AudioFilterChanged);

            this._delay_sys.ValueChanged += new EventHandler<RoutedPropertyChangedEventArgs<float>>(_delay_sys_ValueChanged);
            this._delay_sat.ValueChanged += new EventHandler<RoutedPropertyChangedEventArgs<float>>(_delay_sat_ValueChanged);
            this._delay_sub.ValueChanged += new EventHandler<RoutedPropertyChangedEventArgs<float>>(_delay_sub_ValueChanged);
        }

        /// <summary>
        /// Starts from the default five bands because SetPresetFilter only edits existing filters.
        /// A preset without EQ entries keeps those defaults. Missing scalar entries keep zero or
        /// the field-initializer values.
        /// </summary>
        public NX183ViewModel(PresetParam[] preset)
        {
            this._delay_sys = new DelayViewModel("SYS", 0f, 7f);
            this._delay_sat = new DelayViewModel("SAT", 0f, 2f);
            this._delay_sub = new DelayViewModel("SUB", 0f, 2f);
            this._channel = new ChannelViewModel();
            this._filters = new List<IFilter>
            {
                new FilterViewModel(FilterState.FilterON, (int)EqType.PEQ, 50, 0f, 1f),
                new FilterViewModel(FilterState.FilterON, (int)EqType.PEQ, 100, 0f, 1f),
                new FilterViewModel(FilterState.FilterON, (int)EqType.PEQ, 500, 0f, 1f),
                new FilterViewModel(FilterState.FilterON, (int)EqType.PEQ, 2000, 0f, 1f),
                new FilterViewModel(FilterState.FilterON, (int)EqType.PEQ, 5000, 0f, 1f)
            };

            // SetPresetParams writes fields directly, so it sends no notifications and queues
            // nothing.
            this.SetPresetParams(preset);

            this._channel.Filters = this._filters;

            this._filters[0].AudioFilterChanged += new AudioFilterChangedEventHandler(PEQ1_AudioFilterChanged);
            this._filters[1].AudioFilterChanged += new AudioFilterChangedEventHandler(PEQ2_AudioFilterChanged);
            this._filters[2].AudioFilterChanged += new AudioFilterChangedEventHandler(PEQ3_AudioFilterChanged);
            this._filters[3].AudioFilterChanged += new AudioFilterChangedEventHandler(PEQ4_AudioFilterChanged);
            this._filters[4].AudioFilterChanged += new AudioFilterChangedEventHandler(PEQ5_AudioFilterChanged);

            this._delay_sys.ValueChanged += new EventHandler<RoutedPropertyChangedEventArgs<float>>(_delay_sys_ValueChanged);
            this._delay_sat.ValueChanged += new EventHandler<RoutedPropertyChangedEventArgs<float>>(_delay_sat_ValueChanged);
            this._delay_sub.ValueChanged += new EventHandler<RoutedPropertyChangedEventArgs<float>>(_delay_sub_ValueChanged);
        }

        /// <summary>
        /// Reads fields in a fixed order: model, version, mode, config, delays (SYS, SUB, SAT),
        /// volumes (SYS, SUB, SAT), EQ1 to EQ5, then option. This is the order GetAllParam writes.
        /// Backing fields are written directly, so volumes, mode and config raise no
        /// PropertyChanged and set no flag. The five filter objects are replaced, and PEQ handlers
        /// are attached only in constructors, so bands loaded by a later call are not subscribed.
        /// </summary>
        public void SetAllParam(byte[] buffer)
        {
            // count is the read offset. With the sizes above, delays sit at 4 to 6, volumes at 7
            // to 12, EQ1 starts at 13, EQ5 ends at 47 and option sits at 48.
            int count = 0;
            this._dev_model = SetModel(buffer, count);
            count += MODEL_SIZE;
            this._dev_version = SetVersion(buffer, count);
            count += VERSION_SIZE;
            this._mode = SetMode(buffer, count);
            count += MODE_SIZE;

            this._config = SetConfig(buffer, count);
            count += CONFIG_SIZE;

            // Delays are stored in the order SYS, SUB, SAT. CheckParameters checks them in the
            // order SYS, SAT, SUB; only this order matters for the buffer.
            this._delay_sys.DmtValue = SetDelay(buffer, count);
            count += DELAY_SIZE;
            this._delay_sub.DmtValue = SetDelay(buffer, count);
            count += DELAY_SIZE;
            this._delay_sat.DmtValue = SetDelay(buffer, count);
            count += DELAY_SIZE;

            // Volumes follow the same SYS, SUB, SAT order, two bytes each.
            this._volume_sys = SetVolume(buffer, count);
            count += VOLUME_SIZE;
            this._volume_sub = SetVolume(buffer, count);
            count += VOLUME_SIZE;
            this._volume_sat = SetVolume(buffer, count);
            count += VOLUME_SIZE;

            // The list is cleared first, so bands 1–5 land at indexes 0–4. Within a
            // band, state is at +0, type at +1, frequency at +2..3, boost at +4..5 and Q at +6.
            _filters.Clear();
            _filters.Add(new FilterViewModel(
                    SetEQ_State(buffer, count), 
                    SetEQ_Type(buffer, count + 1), 
                    SetEQ_Freq(buffer, count + 2), 
                    SetEQ_Boost(buffer, count + 4), 
                    SetEQ_Q(buffer, count + 6))
                    );
            count += EQ_SIZE;

            _filters.Add(new FilterViewModel(
                    SetEQ_State(buffer, count),
                    SetEQ_Type(buffer, count + 1),
                    SetEQ_Freq(buffer, count + 2),
                    SetEQ_Boost(buffer, count + 4),
                    SetEQ_Q(buffer, count + 6))
                    );
            count += EQ_SIZE;

            _filters.Add(new FilterViewModel(
                    SetEQ_State(buffer, count),
                    SetEQ_Type(buffer, count + 1),
                    SetEQ_Freq(buffer, count + 2),
                    SetEQ_Boost(buffer, count + 4),
                    SetEQ_Q(buffer, count + 6))
                    );
            count += EQ_SIZE;

            _filters.Add(new FilterViewModel(
                    SetEQ_State(buffer, count),
                    SetEQ_Type(buffer, count + 1),
                    SetEQ_Freq(buffer, count + 2),
                    SetEQ_Boost(buffer, count + 4),
                    SetEQ_Q(buffer, count + 6))
                    );
            count += EQ_SIZE;

            _filters.Add(new FilterViewModel(
                    SetEQ_State(buffer, count),
                    SetEQ_Type(buffer, count + 1),
                    SetEQ_Freq(buffer, count + 2),
                    SetEQ_Boost(buffer, count + 4),
                    SetEQ_Q(buffer, count + 6))
                    );
            count += EQ_SIZE;

            // Option comes last, after the EQ bands, at offset 48.
            this._option = SetOption(buffer, count);
            count += OPTION_SIZE;
        }

        /// <summary>
        /// Builds the USB_DATA image. Each Get helper returns its payload without an id byte, and
        /// the payload is copied in at ind. The order must match SetAllParam exactly. Pink noise
        /// and InputSource are left out.
        /// </summary>
        public byte[] GetAllParam()
        {
            int ind = 0;
            // Oversized scratch buffer; the result is trimmed to what was written.
            byte[] buf = new byte[MAXPACKETSIZE];
            
            // Array.Copy takes exactly the field width from each helper's array, which the
            // USB_DATA branch sizes to match.
            Array.Copy(GetModel(PackageType.USB_DATA, ParamType.MODEL, this._dev_model), 0, buf, ind, MODEL_SIZE); ind = ind + MODEL_SIZE;           
            Array.Copy(GetVersion(PackageType.USB_DATA, ParamType.VERSION, this._dev_version), 0, buf, ind, VERSION_SIZE); ind = ind + VERSION_SIZE;            
            Array.Copy(GetMode(PackageType.USB_DATA, ParamType.MODE, this._mode), 0, buf, ind, MODE_SIZE); ind = ind + MODE_SIZE;
            Array.Copy(GetConfig(PackageType.USB_DATA, ParamType.CONFIG, this._config), 0, buf, ind, CONFIG_SIZE); ind = ind + CONFIG_SIZE;
    
            // SYS, SUB, SAT order mirrors SetAllParam.
            Array.Copy(GetDelay(PackageType.USB_DATA, ParamType.DELAY_SYS, this._delay_sys.DmtValue), 0, buf, ind, DELAY_SIZE); ind = ind + DELAY_SIZE;
            Array.Copy(GetDelay(PackageType.USB_DATA, ParamType.DELAY_SUB, this._delay_sub.DmtValue), 0, buf, ind, DELAY_SIZE); ind = ind + DELAY_SIZE;
            Array.Copy(GetDelay(PackageType.USB_DATA, ParamType.DELAY_SAT, this._delay_sat.DmtValue), 0, buf, ind, DELAY_SIZE); ind = ind + DELAY_SIZE;

            Array.Copy(GetVolume(PackageType.USB_DATA, ParamType.VOLUME_SYS, this._volume_sys), 0, buf, ind, VOLUME_SIZE); ind = ind + VOLUME_SIZE;
            Array.Copy(GetVolume(PackageType.USB_DATA, ParamType.VOLUME_SUB, this._volume_sub), 0, buf, ind, VOLUME_SIZE); ind = ind + VOLUME_SIZE;
            Array.Copy(GetVolume(PackageType.USB_DATA, ParamType.VOLUME_SAT, this._volume_sat), 0, buf, ind, VOLUME_SIZE); ind = ind + VOLUME_SIZE;
            // Bands are written in index order 0 to 4 as EQ1 to EQ5, seven bytes each, starting at
            // offset 13.
            Array.Copy(GetEQ(PackageType.USB_DATA, ParamType.EQ1, this._filters[0]), 0, buf, ind, EQ_SIZE); ind = ind + EQ_SIZE;
            Array.Copy(GetEQ(PackageType.USB_DATA, ParamType.EQ2, this._filters[1]), 0, buf, ind, EQ_SIZE); ind = ind + EQ_SIZE;
            Array.Copy(GetEQ(PackageType.USB_DATA, ParamType.EQ3, this._filters[2]), 0, buf, ind, EQ_SIZE); ind = ind + EQ_SIZE;
            Array.Copy(GetEQ(PackageType.USB_DATA, ParamType.EQ4, this._filters[3]), 0, buf, ind, EQ_SIZE); ind = ind + EQ_SIZE;
            Array.Copy(GetEQ(PackageType.USB_DATA, ParamType.EQ5, this._filters[4]), 0, buf, ind, EQ_SIZE); ind = ind + EQ_SIZE;

            Array.Copy(GetOption(PackageType.USB_DATA, ParamType.OPTION, this._option), 0, buf, ind, OPTION_SIZE); ind = ind + OPTION_SIZE;

            
            // Trims to the bytes actually written: 49 with the current sizes.
            byte[] data = new byte[ind];
            Array.Copy(buf, 0, data, 0, ind);
            
            return data;
        }

        /// <summary>
        /// Returns 36 entries: 11 scalar entries and five sub-entries for each of the five bands.
        /// SetPresetParams matches entries by ParamType and SubParamType, so their order here does
        /// not matter.
        /// </summary>
        public PresetParam[] GetPresetParam()
        {
            PresetParam[] data = new PresetParam[]
            {
                new PresetParam(ParamType.MODEL, SubParamType.NO, (int)_dev_model),
                new PresetParam(ParamType.VERSION, SubParamType.NO, _dev_version),
                new PresetParam(ParamType.MODE, SubParamType.NO, _mode),
                new PresetParam(ParamType.OPTION, SubParamType.NO, _option),
                new PresetParam(ParamType.CONFIG, SubParamType.NO, _config),
                new PresetParam(ParamType.DELAY_SYS, SubParamType.NO, _delay_sys.DmtValue),
                new PresetParam(ParamType.DELAY_SUB, SubParamType.NO, _delay_sub.DmtValue),
                new PresetParam(ParamType.DELAY_SAT, SubParamType.NO, _delay_sat.DmtValue),
                new PresetParam(ParamType.VOLUME_SYS, SubParamType.NO, _volume_sys),
                new PresetParam(ParamType.VOLUME_SUB, SubParamType.NO, _volume_sub),
                new PresetParam(ParamType.VOLUME_SAT, SubParamType.NO, _volume_sat),
                new PresetParam(ParamType.EQ1, SubParamType.EQ_STATE, (int)_filters[0].State),
                new PresetParam(ParamType.EQ1, SubParamType.EQ_TYPE, _filters[0].Type),
                new PresetParam(ParamType.EQ1, SubParamType.EQ_BOOST, _filters[0].Boost),
                new PresetParam(ParamType.EQ1, SubParamType.EQ_FREQ, _filters[0].Freq),
                new PresetParam(ParamType.EQ1, SubParamType.EQ_Q, _filters[0].Q),
                new PresetParam(ParamType.EQ2, SubParamType.EQ_STATE, (int)_filters[1].State),
                new PresetParam(ParamType.EQ2, SubParamType.EQ_TYPE, _filters[1].Type),
                new PresetParam(ParamType.EQ2, SubParamType.EQ_BOOST, _filters[1].Boost),
                new PresetParam(ParamType.EQ2, SubParamType.EQ_FREQ, _filters[1].Freq),
                new PresetParam(ParamType.EQ2, SubParamType.EQ_Q, _filters[1].Q),
                new PresetParam(ParamType.EQ3, SubParamType.EQ_STATE, (int)_filters[2].State),
                new PresetParam(ParamType.EQ3, SubParamType.EQ_TYPE, _filters[2].Type),
                new PresetParam(ParamType.EQ3, SubParamType.EQ_BOOST, _filters[2].Boost),
                new PresetParam(ParamType.EQ3, SubParamType.EQ_FREQ, _filters[2].Freq),
                new PresetParam(ParamType.EQ3, SubParamType.EQ_Q, _filters[2].Q),
                new PresetParam(ParamType.EQ4, SubParamType.EQ_STATE, (int)_filters[3].State),
                new PresetParam(ParamType.EQ4, SubParamType.EQ_TYPE, _filters[3].Type),
                new PresetParam(ParamType.EQ4, SubParamType.EQ_BOOST, _filters[3].Boost),
                new PresetParam(ParamType.EQ4, SubParamType.EQ_FREQ, _filters[3].Freq),
                new PresetParam(ParamType.EQ4, SubParamType.EQ_Q, _filters[3].Q),
                new PresetParam(ParamType.EQ5, SubParamType.EQ_STATE, (int)_filters[4].State),
                new PresetParam(ParamType.EQ5, SubParamType.EQ_TYPE, _filters[4].Type),
                new PresetParam(ParamType.EQ5, SubParamType.EQ_BOOST, _filters[4].Boost),
                new PresetParam(ParamType.EQ5, SubParamType.EQ_FREQ, _filters[4].Freq),
                new PresetParam(ParamType.EQ5, SubParamType.EQ_Q, _filters[4].Q)
            };

            return data;
        }

        /// <summary>
        /// Applies each entry by ParamType. Unmatched types are ignored, and when a type repeats
        /// the last value wins. Casts through int drop fractions from mode, option, config and
        /// model. Setters are bypassed, so nothing is queued or notified. _filters must already
        /// hold five bands.
        /// </summary>
        public void SetPresetParams(PresetParam[] preset)
        {
            foreach (PresetParam param in preset)
            {
                if (param.Param == ParamType.MODEL)
                    _dev_model = (ModelType)((int)param.Value);
                else if (param.Param == ParamType.VERSION)
                    _dev_version = param.Value;
                else if (param.Param == ParamType.MODE)
                    _mode = (int)param.Value;
                else if (param.Param == ParamType.OPTION)
                    _option = (int)param.Value;
                else if (param.Param == ParamType.CONFIG)
                    _config = (int)param.Value;
                else if (param.Param == ParamType.DELAY_SYS)
                    _delay_sys.DmtValue = (float)param.Value;
                else if (param.Param == ParamType.DELAY_SUB)
                    _delay_sub.DmtValue = (float)param.Value;
                else if (param.Param == ParamType.DELAY_SAT)
                    _delay_sat.DmtValue = (float)param.Value;
                else if (param.Param == ParamType.VOLUME_SYS)
                    _volume_sys = param.Value;
                else if (param.Param == ParamType.VOLUME_SUB)
                    _volume_sub = param.Value;
                else if (param.Param == ParamType.VOLUME_SAT)
                    _volume_sat = param.Value;
                else if (param.Param == ParamType.EQ1)
                    SetPresetFilter(_filters[0], param);
                else if (param.Param == ParamType.EQ2)
                    SetPresetFilter(_filters[1], param);
                else if (param.Param == ParamType.EQ3)
                    SetPresetFilter(_filters[2], param);
                else if (param.Param == ParamType.EQ4)
                    SetPresetFilter(_filters[3], param);
                else if (param.Param == ParamType.EQ5)
                    SetPresetFilter(_filters[4], param);
            }
        }

        /// <summary>
        /// Returns the USB_PARAM packet for the first pending change in a fixed order: delays, EQ1
        /// to EQ5, volumes, mode, option, config, then pink noise. It clears only that change's
        /// flag. To send every pending change, call it until it returns null. Example: if EQ2 and
        /// the SAT volume are both dirty, the first call returns the 8-byte EQ2 packet and the
        /// second the 3-byte volume packet.
        /// </summary>
        public byte[] CheckParameters()
        {
            if (_delay_sysChanged)
            {
                _delay_sysChanged = false;
                return GetDelay(PackageType.USB_PARAM, ParamType.DELAY_SYS, _delay_sys.DmtValue);
            }
            if (_delay_satChanged)
            {
                _delay_satChanged = false;
                return GetDelay(PackageType.USB_PARAM, ParamType.DELAY_SAT, _delay_sat.DmtValue);
            }
            if (_delay_subChanged)
            {
                _delay_subChanged = false;
                return GetDelay(PackageType.USB_PARAM, ParamType.DELAY_SUB, _delay_sub.DmtValue);
            }
            if (_peq1Changed)
            {
                _peq1Changed = false;
                return GetEQ(PackageType.USB_PARAM, ParamType.EQ1, _filters[0]);
            }
            if (_peq2Changed)
            {
                _peq2Changed = false;
                return GetEQ(PackageType.USB_PARAM, ParamType.EQ2, _filters[1]);
            }
            if (_peq3Changed)
            {
                _peq3Changed = false;
                return GetEQ(PackageType.USB_PARAM, ParamType.EQ3, _filters[2]);
            }
            if (_peq4Changed)
            {
                _peq4Changed = false;
                return GetEQ(PackageType.USB_PARAM, ParamType.EQ4, _filters[3]);
            }
            if (_peq5Changed)
            {
                _peq5Changed = false;
                return GetEQ(PackageType.USB_PARAM, ParamType.EQ5, _filters[4]);
            }
            if (_volume_sysChanged)
            {
                _volume_sysChanged = false;
                return GetVolume(PackageType.USB_PARAM, ParamType.VOLUME_SYS, _volume_sys);
            }
            if (_volume_satChanged)
            {
                _volume_satChanged = false;
                return GetVolume(PackageType.USB_PARAM, ParamType.VOLUME_SAT, _volume_sat);
            }
            if (_volume_subChanged)
            {
                _volume_subChanged = false;
                return GetVolume(PackageType.USB_PARAM, ParamType.VOLUME_SUB, _volume_sub);
            }

            if (_modeChanged)
            {
                _modeChanged = false;
                return GetMode(PackageType.USB_PARAM, ParamType.MODE, this._mode);
            }
            if (_optionChanged)
            {
                _optionChanged = false;
                return GetOption(PackageType.USB_PARAM, ParamType.OPTION, this._option);
            }
            if (_configChanged)
            {
                _configChanged = false;
                return GetConfig(PackageType.USB_PARAM, ParamType.CONFIG, this._config);
            }
            if (_pinknoiseChanged)
            { 
                _pinknoiseChanged = false;
                return GetPinkNoise(PackageType.USB_PARAM, ParamType.PINKNOISE, this._pinknoise);
            }
            
            // null means nothing is pending; isChanged is left as it is.
            return null;
        }

        #endregion

        #region Private methods

        /// <summary>
        /// Updates one field of an existing band from a preset entry; an unknown SubParam leaves
        /// the filter untouched. State, Type and Freq go through int, so fractions are dropped.
        /// </summary>
        private void SetPresetFilter(IFilter filter, PresetParam param)
        {
            if (param.SubParam == SubParamType.EQ_STATE)
                filter.State = (FilterState)((int)param.Value);
            else if (param.SubParam == SubParamType.EQ_TYPE)
                filter.Type = (int)param.Value;
            else if (param.SubParam == SubParamType.EQ_BOOST)
                filter.Boost = (float)param.Value;
            else if (param.SubParam == SubParamType.EQ_FREQ)
                filter.Freq = (int)param.Value;
            else if (param.SubParam == SubParamType.EQ_Q)
                filter.Q = (float)param.Value;
        }

        /// <summary>
        /// All Get helpers share this shape. USB_PARAM produces the parameter id followed by the
        /// payload; any other package type produces the payload alone, sized to match the width
        /// constants.
        /// </summary>
        private byte[] GetModel(PackageType package, ParamType param, ModelType model)
        {
            byte[] data;
            if (package == PackageType.USB_PARAM)
                data = new byte[2] { (byte)param, (byte)model };
            else
                data = new byte[1] { (byte)model };
            return data;
        }

        private byte[] GetVersion(PackageType package, ParamType param, double ver)
        {
            // Version is stored in tenths, so 1.0 becomes 10. The byte cast truncates the product
            // rather than rounding it.
            byte version = (byte)(ver * 10);
            byte[] data;
            if (package == PackageType.USB_PARAM)
                data = new byte[2] { (byte)param, version };
            else
                data = new byte[1] { version };
            return data;
        }

        /// <summary>
        /// Rounds to tenths and scales by 10. For example, −12.5 becomes −125, whose low 16 bits
        /// are 0xFF83, giving hi 0xFF and lo 0x83. SetVolume reads these back as Int16 −125, which
        /// is −12.5.
        /// </summary>
        private byte[] GetVolume(PackageType package, ParamType param, double volume)
        {
            Int32 vol = (Int32)(Math.Round(volume, 1) * 10);
            byte hi = (byte)((vol & 0xFF00) >> 8);
            byte lo = (byte)(vol & 0xFF);
            byte[] data;
            if (package == PackageType.USB_PARAM)
                data = new byte[3] { (byte)param, hi, lo };
            else
                data = new byte[2] { hi, lo };
            return data;
        }

        private byte[] GetDelay(PackageType package, ParamType param, double delay)
        {
            // One byte of tenths, so 0.0 to 25.5 encodes as 0 to 255; for example, 2.0 becomes 20.
            byte value = (byte)(Math.Round(delay, 1) * 10);
            byte[] data;
            if (package == PackageType.USB_PARAM)
                data = new byte[2] { (byte)param, value };
            else
                data = new byte[1] { value };
            return data;
        }
        private byte[] GetMode(PackageType package, ParamType param,int mode)
        {
            byte model = (byte)mode;
            byte[] data;
            if (package == PackageType.USB_PARAM)
                data = new byte[2] { (byte)param, model };
            else
                data = new byte[1] { model };
            return data;
        }

        private byte[] GetOption(PackageType package, ParamType param, int option)
        {
            byte op = (byte)option;
            byte[] data;
            if (package == PackageType.USB_PARAM)
                data = new byte[2] { (byte)param, op };
            else
                data = new byte[1] { op };
            return data;
        }
        

        private byte[] GetConfig(PackageType package, ParamType param, int config)
        {
            byte cfg = (byte)config;
            byte[] data;
            if (package == PackageType.USB_PARAM)
                data = new byte[2] { (byte)param, cfg };
            else
                data = new byte[1] { cfg };
            return data;
        }
        /// <summary>
        /// Packs a band as state, type, frequency high and low, boost high and low, then Q. This is
        /// the order SetAllParam reads at offsets +0 to +6. Example: a band at 2000 with boost 3.5
        /// and Q 1.0 gives 0x07, 0xD0 for frequency, 0x00, 0x23 for boost (35) and 10 for Q.
        /// </summary>
        private byte[] GetEQ(PackageType package, ParamType param, IFilter filter)
        {
            // Boost uses the same signed 16-bit tenths as volume, so −6.0 becomes −60, sent as
            // 0xFF, 0xC4.
            Int32 boost = (Int32)(Math.Round(filter.Boost, 1) * 10);
            byte state = (byte)filter.State;
            byte type = (byte)filter.Type;
            // Frequency travels as an unsigned 16-bit value, high byte first.
            byte freq_hi = (byte)((filter.Freq & 0xFF00) >> 8);
            byte freq_lo = (byte)(filter.Freq & 0xFF);
            byte gain_hi = (byte)((boost & 0xFF00) >> 8);
            byte gain_lo = (byte)(boost & 0xFF);
            // Q is one byte of tenths, so 1.0 becomes 10.
            byte q = (byte)(Math.Round(filter.Q, 1) * 10);

            byte[] data;
            if (package == PackageType.USB_PARAM)
                data = new byte[8] { (byte)param, state, type, freq_hi, freq_lo, gain_hi, gain_lo, q };
            else
                data = new byte[7] { state, type, freq_hi, freq_lo, gain_hi, gain_lo, q };
            return data;
        }

        /// <summary>
        /// Sends the level as a whole number in one byte. Rounding to tenths and then casting to
        /// int drops the fraction, so −49.5 becomes −49. The byte cast keeps the low eight bits, so
        /// −50 goes out as 206.
        /// </summary>
        private byte[] GetPinkNoise(PackageType package, ParamType param, double value)
        {
            byte pink = (byte)(int)Math.Round(value,1);
            byte[] data;
            if (package == PackageType.USB_PARAM)
                data = new byte[2] { (byte)param, pink };
            else
                data = new byte[1] { pink };
            return data;
        }
            

        /// <summary>
        /// The Set* readers decode one field at the given offset without range checks. An offset
        /// past the end of the buffer throws IndexOutOfRangeException, and enum casts accept any
        /// byte.
        /// </summary>
        private ModelType SetModel(byte[] Buf, int counter)
        {
            return (ModelType)Buf[counter];
        }

        /// <summary>
        /// Divides by 10.0, so 10 reads back as 1.0.
        /// </summary>
        private double SetVersion(byte[] Buf, int counter)
        {
            return Buf[counter] / 10.0;
        }

        /// <summary>
        /// The Int16 cast restores the sign. For example, bytes 0xFF and 0x83 form 0xFF83, which is
        /// −125, returned as −12.5.
        /// </summary>
        private double SetVolume(byte[] Buf, int counter)
        {
            byte hi = Buf[counter];
            byte lo = Buf[counter + 1];
            return (Int16)((hi << 8) | lo) / 10.0;
        }
        /// <summary>
        /// Unsigned tenths, so 70 reads back as 7.0.
        /// </summary>
        private float SetDelay(byte[] Buf, int counter)
        {
            return Buf[counter] / 10.0f;
        }

        private int SetMode(byte[] Buf, int counter)
        {
            return Buf[counter];
        }

        private int SetOption(byte[] Buf, int counter)
        {
            return Buf[counter];
        }

        private int SetConfig(byte[] Buf, int counter)
        {
            return Buf[counter];
        }

        /// <summary>
        /// Casts the byte to FilterState without checking that it names a defined value.
        /// </summary>
        private FilterState SetEQ_State(byte[] Buf, int counter)
        {
            return (FilterState)Buf[counter];
        }

       
        private int SetEQ_Type(byte[] Buf, int counter)
        {
            return Buf[counter];
        }
       
        /// <summary>
        /// Unsigned, high byte first: 0x07 and 0xD0 give 2000.
        /// </summary>
        private int SetEQ_Freq(byte[] Buf, int counter)
        {
            byte hi = Buf[counter];
            byte lo = Buf[counter + 1];
            return (hi << 8) | lo;
        }
        /// <summary>
        /// Signed like SetVolume but returned as float, so 0xFF and 0xC4 give −6.0.
        /// </summary>
        private float SetEQ_Boost(byte[] Buf, int counter)
        {
            byte hi = Buf[counter];
            byte lo = Buf[counter + 1];
            return (Int16)((hi << 8) | lo) / 10.0f;
        }
        /// <summary>
        /// Unsigned tenths, so a Q byte of 10 reads as 1.0.
        /// </summary>
        private float SetEQ_Q(byte[] Buf, int counter)
        {
            return Buf[counter] / 10.0f;
        }

 
        #endregion

        #region Event handlers


        /// <summary>
        /// Each delay and filter handler sets its own flag plus isChanged. None of them reads the
        /// sender or the event arguments.
        /// </summary>
        private void _delay_sys_ValueChanged(object sender, RoutedPropertyChangedEventArgs<float> e)
        {
            this._delay_sysChanged = true;
            this.isChanged = true;
        }

        private void _delay_sat_ValueChanged(object sender, RoutedPropertyChangedEventArgs<float> e)
        {
            this._delay_satChanged = true;
            this.isChanged = true;
        }

        private void _delay_sub_ValueChanged(object sender, RoutedPropertyChangedEventArgs<float> e)
        {
            this._delay_subChanged = true;
            this.isChanged = true;
        }

        /// <summary>
        /// Raised by the band at index 0. The flag makes CheckParameters send EQ1 with that band's
        /// values at the time of the call.
        /// </summary>
        private void PEQ1_AudioFilterChanged(object sender, AudioFilterChangedEventArgs e)
        {
            this._peq1Changed = true;
            this.isChanged = true;
        }

        private void PEQ2_AudioFilterChanged(object sender, AudioFilterChangedEventArgs e)
        {
            this._peq2Changed = true;
            this.isChanged = true;
        }

        private void PEQ3_AudioFilterChanged(object sender, AudioFilterChangedEventArgs e)
        {
            this._peq3Changed = true;
            this.isChanged = true;
        }

        private void PEQ4_AudioFilterChanged(object sender, AudioFilterChangedEventArgs e)
        {
            this._peq4Changed = true;
            this.isChanged = true;
        }

        private void PEQ5_AudioFilterChanged(object sender, AudioFilterChangedEventArgs e)
        {
            this._peq5Changed = true;
            this.isChanged = true;
        }
        
        #endregion

        #region Overrideable event method implementaion
        
        /// <summary>
        /// The property setters call these hooks. They are virtual, so an override that skips the
        /// base call leaves the flag unset, and CheckParameters then never sends that parameter.
        /// </summary>
        protected virtual void OnVolumeSYSChanged()
        {
            this._volume_sysChanged = true;
        }

        protected virtual void OnVolumeSUBChanged()
        {
            this._volume_subChanged = true;
        }

        protected virtual void OnVolumeSATChanged()
        {
            this._volume_satChanged = true;
        }

        /// <summary>
        /// Called only when the PinkNoise setter sees a different value.
        /// </summary>
        protected virtual void OnPinkNoiseChanged()
        {
            this._pinknoiseChanged = true;
        }

        /// <summary>
        /// Any source other than ANALOG or 1 leaves the panels and the pink-noise level unchanged.
        /// </summary>
        protected virtual void OnInputSourceChanged()
        {
            if (this._input_source == (int)InputSourceType.ANALOG)
            {
                this.MasterGainPanel = Visibility.Visible;
                this.PinkNoisePanel = Visibility.Hidden;
                // The PinkNoise setter returns early when the level is already −50, so the next
                // line sets the flag directly to make sure the level is sent.
                this.PinkNoise = PINKNOISE_MIN;
                this._pinknoiseChanged = true;
            }
            else if (this._input_source == 1)
            {
                // Source 1 hides the master-gain panel, shows the pink-noise panel and sets the
                // level to −49; the flag is again forced.
                this.MasterGainPanel = Visibility.Hidden;
                this.PinkNoisePanel = Visibility.Visible;
                this.PinkNoise = PINKNOISE_MIN+1;
                this._pinknoiseChanged = true;
            }
        }

        /// <summary>
        /// The config, mode and option hooks queue their packets but, unlike the delay and filter
        /// handlers, leave isChanged alone.
        /// </summary>
        protected virtual void OnConfigChanged()
        {
            this._configChanged = true;
        }

        protected virtual void OnModeChanged()
        {
            this._modeChanged = true;
        }

        protected virtual void OnOptionChanged()
        {
            this._optionChanged = true;
        }
        #endregion
    }
}
