/*
 * Holds the settings of one device: model and version, mode, config, option, three delays, three
 * volumes, five parametric EQ bands and a pink-noise level. It converts them to and from byte
 * packets. SetAllParam decodes a full settings block and GetAllParam encodes one, both in the same
 * fixed field order. GetPresetParam and SetPresetParams exchange the same values as typed
 * PresetParam entries. Most edits arrive through property setters, filter events or delay events
 * and raise a per-parameter pending flag; CheckParameters turns one pending flag per call into a
 * short command packet that starts with its ParamType byte.
 */
using UsbLibrary;
using ParkAudio.Audio.Components;
using ParkAudio.Audio.Components.ViewModels;
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Forms;
using System.Collections.Generic;
using Caliburn.Micro;
using SolveVio.Enums;

namespace SolveVio.Modules
{
    /// <summary>
    /// Derives from Caliburn.Micro's PropertyChangedBase, so every NotifyOfPropertyChange call here
    /// raises PropertyChanged with the name taken from the lambda.
    /// </summary>
    public class PS182ViewModel:PropertyChangedBase
    {
        /// <summary>
        /// Size of the scratch buffer in GetAllParam. The encoded fields fill only 49 of its 60
        /// bytes, and the returned array is trimmed to that count.
        /// </summary>
        const int MAXPACKETSIZE = 60;

        /// <summary>
        /// Byte widths of the fields in a full data packet, in SetAllParam and GetAllParam order:
        /// 4×1 for model, version, mode and config, 3×1 for delays, 3×2 for volumes, 5×7 for EQ
        /// bands and 1 for option, 49 bytes in all. A command packet from CheckParameters has the
        /// same field width plus one leading ParamType byte.
        /// </summary>
        const int VERSION_SIZE = 1;
        const int MODEL_SIZE = 1;
        const int MODE_SIZE = 1;
        const int OPTION_SIZE = 1;
        const int CONFIG_SIZE = 1;
        const int DELAY_SIZE = 1;
        const int VOLUME_SIZE = 2;
        const int EQ_SIZE = 7;
        /// <summary>
        /// Starting value of PinkNoise, and the level OnInputSourceChanged restores (or sets one
        /// above) when the input source changes.
        /// </summary>
        const int PINKNOISE_MIN = -50;


        /// <summary>
        /// Only the delay and EQ event handlers set this, and always to true. Nothing in this class
        /// clears it, so resetting it is left to callers of the public setter.
        /// </summary>
        private bool _isChanged = false;
        /// <summary>
        /// Pending-send flags, one per parameter. A setter hook or event handler sets a flag to
        /// true, and CheckParameters clears it when it emits the matching command packet. Several
        /// edits made before the next poll therefore collapse into one packet that carries the
        /// latest value.
        /// </summary>
        private bool _volume_sysChanged = false;
        private bool _volume_satChanged = false;
        private bool _volume_subChanged = false;
        private bool _delay_sysChanged = false;
        private bool _delay_satChanged = false;
        private bool _delay_subChanged = false;
        private bool _configChanged = false;
        private bool _modeChanged = false;
        private bool _optionChanged = false;

        /// <summary>
        /// The PEQ flags map to _filters[0] through _filters[4] through the handlers each
        /// constructor wires up. _pinknoiseChanged is set both by the PinkNoise setter hook and
        /// directly by OnInputSourceChanged.
        /// </summary>
        private bool _peq1Changed = false;
        private bool _peq2Changed = false;
        private bool _peq3Changed = false;
        private bool _peq4Changed = false;
        private bool _peq5Changed = false;
        private bool _pinknoiseChanged = false;



        #region PROPERTIES

        /// <summary>
        /// SetAllParam and SetPresetParams write these backing fields directly and bypass the
        /// setters, so loading never raises pending flags or property notifications for them.
        /// </summary>
        private int _config;
        private int _mode;
        private int _option;
        private double _volume_sys;
        private double _volume_sat;
        private double _volume_sub;

        /// <summary>
        /// Created in every constructor and never reassigned, so the ValueChanged subscriptions
        /// made there stay bound for the object's lifetime.
        /// </summary>
        private DelayViewModel _delay_sys;
        private DelayViewModel _delay_sat;
        private DelayViewModel _delay_sub;


        /// <summary>
        /// Holds exactly five filters once any constructor finishes. CheckParameters, GetAllParam,
        /// GetPresetParam and SetPresetParams index positions 0 to 4 directly.
        /// </summary>
        private ChannelViewModel _channel;
        private List<IFilter> _filters;
        /// <summary>
        /// Appears in no packet or preset. It only drives panel visibility and the pink-noise level
        /// through OnInputSourceChanged.
        /// </summary>
        private int _input_source;

        private ModelType _dev_model = ModelType.PS182;

        

        /// <summary>
        /// Encoded as tenths in one byte, so only one decimal place survives a round trip. For
        /// example, 1.25 scales to 12.5, truncates to 12 and reads back as 1.2.
        /// </summary>
        private double _dev_version = 1.0;

        private double _pinknoise = PINKNOISE_MIN;

        /// <summary>
        /// Starts as default(Visibility), which is Visible in WPF, until OnInputSourceChanged
        /// assigns it.
        /// </summary>
        private Visibility _master_gain_panel;
        private Visibility _pinknoise_panel = Visibility.Hidden;
        #endregion
        #region INTERFACE

        public ModelType Model
        {
            get { return _dev_model; }
            set
            {
                _dev_model = value;
                NotifyOfPropertyChange(() => Model);
            }
        }

        public double Version
        {
            get { return _dev_version; }
            set
            {
                _dev_version = value;
                NotifyOfPropertyChange(() => Version);
            }
        }

        public bool isChanged
        {
            get { return _isChanged; }
            set
            {
                _isChanged = value;
                NotifyOfPropertyChange(() => isChanged);
            }
        }

        /// <summary>
        /// The setter only swaps the reference. It neither assigns _filters to the new channel nor
        /// subscribes to its filters; only the constructors do that.
        /// </summary>
        public ChannelViewModel Channel
        {
            get { return _channel; }
            set
            {
                _channel = value;
                NotifyOfPropertyChange(() => Channel);
            }
        }

        public double VolumeSYS
        {
            get
            {
                return _volume_sys;
            }
            set
            {
                // This setter has no equality guard, unlike the other guarded setters. Assigning
                // the current value still marks the SYS volume as pending and raises a
                // notification.
                _volume_sys = value;
                OnVolumeSYSChanged();
                NotifyOfPropertyChange(() => VolumeSYS);
            }
        }

        public double VolumeSUB
        {
            get
            {
                return _volume_sub;
            }
            set
            {
                // The guard means reassigning the same value queues nothing. Volume hooks set only
                // their own flag and leave isChanged as it is.
                if (_volume_sub == value) return;
                _volume_sub = value;
                OnVolumeSUBChanged();
                NotifyOfPropertyChange(() => VolumeSUB);
            }
        }

        public double VolumeSAT
        {
            get
            {
                return _volume_sat;
            }
            set
            {

                if (_volume_sat == value) return;
                _volume_sat = value;
                OnVolumeSATChanged();
                NotifyOfPropertyChange(() => VolumeSAT);
            }
        }

        public double PinkNoise
        {
            get
            {
                return _pinknoise;
            }
            set
            {
                // Because of this early return, OnInputSourceChanged also sets _pinknoiseChanged
                // itself, so a reset to an unchanged level is still sent.
                if (_pinknoise == value) return;
                _pinknoise = value;
                OnPinkNoiseChanged();
                NotifyOfPropertyChange(() => PinkNoise);
            }
        }

        


        /// <summary>
        /// Read-only. Edits go through the DelayViewModel, whose ValueChanged event marks that
        /// delay as pending via the handler wired in the constructor.
        /// </summary>
        public DelayViewModel DelaySYS
        {
            get
            {
                return _delay_sys;
            }
        }

        public DelayViewModel DelaySAT
        {
            get
            {
                return _delay_sat;
            }
        }

        public DelayViewModel DelaySUB
        {
            get
            {
                return _delay_sub;
            }
        }

        public int Mode
        {
            get
            {
                return _mode;
            }
            set
            {
                // Mode, Option and Config all use the same guarded pattern: skip equal values,
                // store the new value, raise the pending flag through the On…Changed hook, then
                // notify.
                if (_mode == value) return;
                _mode = value;
                OnModeChanged();
                NotifyOfPropertyChange(() => Mode);
            }
        }

        public int Option
        {
            get
            {
                return _option;
            }
            set
            {
                if (_option == value) return;
                _option = value;
                OnOptionChanged();
                NotifyOfPropertyChange(() => Option);
            }
        }

        public int Config
        {
            get
            {
                return _config;
            }
            set
            {
                if (_config == value) return;
                _config = value;
                OnConfigChanged();
                NotifyOfPropertyChange(() => Config);
            }
        }

        public int InputSource
        {
            get { return _input_source; }
            set
            {
                // A change resets the pink-noise level and swaps the two panels' visibility, all
                // before the InputSource notification is raised.
                if (_input_source == value) return;
                _input_source = value;
                OnInputSourceChanged();
                NotifyOfPropertyChange(() => InputSource);
            }
        }

        public Visibility MasterGainPanel
        {
            get { return _master_gain_panel; }
            set
            {
                _master_gain_panel = value;
                NotifyOfPropertyChange(() => MasterGainPanel);
            }
        }

        public Visibility PinkNoisePanel
        {
            get { return _pinknoise_panel; }
            set
            {
                _pinknoise_panel = value;
                
                NotifyOfPropertyChange(() => PinkNoisePanel);
            }
        }




        #endregion

        #region INTERFACE METHODS
        /// <summary>
        /// Builds five FilterON PEQ bands at 50, 100, 500, 2000 and 5000 with boost 0 and Q 1. The
        /// positional order is state, type, frequency, boost, Q, the same order SetAllParam passes
        /// them in. It gives the list to the channel, then subscribes each band and each delay to
        /// the handler that raises its pending flag.
        /// </summary>
        public PS182ViewModel()
        {
            _filters = new List<IFilter>()
            {
                new FilterViewModel(FilterState.FilterON,(int)EqType.PEQ,50,0,1),
                new FilterViewModel(FilterState.FilterON,(int)EqType.PEQ,100,0,1),
                new FilterViewModel(FilterState.FilterON,(int)EqType.PEQ,500,0,1),
                new FilterViewModel(FilterState.FilterON,(int)EqType.PEQ,2000,0,1),
                new FilterViewModel(FilterState.FilterON,(int)EqType.PEQ,5000,0,1)
            };
            _channel = new ChannelViewModel();
            _channel.Filters = _filters;
            _channel.Name = "Channel";
            _filters[0].AudioFilterChanged += new AudioFilterChangedEventHandler(this.PEQ1_AudioFilterChanged);
            _filters[1].AudioFilterChanged += new AudioFilterChangedEventHandler(this.PEQ2_AudioFilterChanged);
            _filters[2].AudioFilterChanged += new AudioFilterChangedEventHandler(this.PEQ3_AudioFilterChanged);
            _filters[3].AudioFilterChanged += new AudioFilterChangedEventHandler(this.PEQ4_AudioFilterChanged);
            _filters[4].AudioFilterChanged += new AudioFilterChangedEventHandler(this.PEQ5_AudioFilterChanged);
            _delay_sys = new DelayViewModel("SYS", 0.0f, 7.0f);
            _delay_sat = new DelayViewModel("SAT", 0.0f, 2.0f);
            _delay_sub = new DelayViewModel("SUB", 0.0f, 2.0f);
            _delay_sys.ValueChanged += new EventHandler<RoutedPropertyChangedEventArgs<float>>(this._delay_sys_ValueChanged);
            _delay_sat.ValueChanged += new EventHandler<RoutedPropertyChangedEventArgs<float>>(this._delay_sat_ValueChanged);
            _delay_sub.ValueChanged += new EventHandler<RoutedPropertyChangedEventArgs<float>>(this._delay_sub_ValueChanged);
        }// PS182ViewModel()

        /// <summary>
        /// Builds the object from a full data packet. A null buffer throws NullReferenceException.
        /// A buffer shorter than 49 bytes throws IndexOutOfRangeException inside the Set* readers.
        /// </summary>
        public PS182ViewModel(byte[] buffer)
        {
            _delay_sys = new DelayViewModel("SYS", 0.0f, 7.0f);
            _delay_sat = new DelayViewModel("SAT", 0.0f, 2.0f);
            _delay_sub = new DelayViewModel("SUB", 0.0f, 2.0f);
            _filters = new List<IFilter>();
            _channel = new ChannelViewModel();

            // This call must come first, because it creates the five filters subscribed to below.
            // Handlers are attached only afterwards, so events raised while values load reach no
            // handler here and every pending flag stays false.
            SetAllParam(buffer);
            _channel.Filters = _filters;
            _filters[0].AudioFilterChanged += new AudioFilterChangedEventHandler(this.PEQ1_AudioFilterChanged);
            _filters[1].AudioFilterChanged += new AudioFilterChangedEventHandler(this.PEQ2_AudioFilterChanged);
            _filters[2].AudioFilterChanged += new AudioFilterChangedEventHandler(this.PEQ3_AudioFilterChanged);
            _filters[3].AudioFilterChanged += new AudioFilterChangedEventHandler(this.PEQ4_AudioFilterChanged);
            _filters[4].AudioFilterChanged += new AudioFilterChangedEventHandler(this.PEQ5_AudioFilterChanged);
            _delay_sys.ValueChanged += new EventHandler<RoutedPropertyChangedEventArgs<float>>(this._delay_sys_ValueChanged);
            _delay_sat.ValueChanged += new EventHandler<RoutedPropertyChangedEventArgs<float>>(this._delay_sat_ValueChanged);
            _delay_sub.ValueChanged += new EventHandler<RoutedPropertyChangedEventArgs<float>>(this._delay_sub_ValueChanged);
        }// PS182ViewModel()

        /// <summary>
        /// Starts from the same default bands as the parameterless constructor, so any band field
        /// the preset omits keeps its default. The filters must exist before SetPresetParams runs,
        /// because it indexes them directly.
        /// </summary>
        public PS182ViewModel(PresetParam[] preset)
        {
            _delay_sys = new DelayViewModel("SYS", 0.0f, 7.0f);
            _delay_sat = new DelayViewModel("SAT", 0.0f, 2.0f);
            _delay_sub = new DelayViewModel("SUB", 0.0f, 2.0f);
            _channel = new ChannelViewModel();
            _filters = new List<IFilter>()
            {
                new FilterViewModel(FilterState.FilterON,(int)EqType.PEQ,50,0,1),
                new FilterViewModel(FilterState.FilterON,(int)EqType.PEQ,100,0,1),
                new FilterViewModel(FilterState.FilterON,(int)EqType.PEQ,500,0,1),
                new FilterViewModel(FilterState.FilterON,(int)EqType.PEQ,2000,0,1),
                new FilterViewModel(FilterState.FilterON,(int)EqType.PEQ,5000,0,1)
            };

            // Handlers are attached after this call, so filter and delay updates made while the
            // preset is applied mark nothing as pending.
            SetPresetParams(preset);
            _channel.Filters = _filters;
            _filters[0].AudioFilterChanged += new AudioFilterChangedEventHandler(this.PEQ1_AudioFilterChanged);
            _filters[1].AudioFilterChanged += new AudioFilterChangedEventHandler(this.PEQ2_AudioFilterChanged);
            _filters[2].AudioFilterChanged += new AudioFilterChangedEventHandler(this.PEQ3_AudioFilterChanged);
            _filters[3].AudioFilterChanged += new AudioFilterChangedEventHandler(this.PEQ4_AudioFilterChanged);
            _filters[4].AudioFilterChanged += new AudioFilterChangedEventHandler(this.PEQ5_AudioFilterChanged);
            _delay_sys.ValueChanged += new EventHandler<RoutedPropertyChangedEventArgs<float>>(this._delay_sys_ValueChanged);
            _delay_sat.ValueChanged += new EventHandler<RoutedPropertyChangedEventArgs<float>>(this._delay_sat_ValueChanged);
            _delay_sub.ValueChanged += new EventHandler<RoutedPropertyChangedEventArgs<float>>(this._delay_sub_ValueChanged);
        }// PS182ViewModel()

        /// <summary>
        /// Reads the fields in sequence and advances counter by each field's size. Byte offsets:
        /// model 0, version 1, mode 2, config 3, delays 4 to 6, volumes 7–8, 9–10 and 11–12, EQ
        /// bands from 13 in steps of 7, option at 48. GetAllParam must keep exactly this order,
        /// including SYS, SUB, SAT for the delays and volumes.
        /// </summary>
        public void SetAllParam(byte[] buffer)
        {
            int counter = 0;
            this._dev_model = SetModel(buffer, counter); counter = counter + MODEL_SIZE;
            this._dev_version = SetVersion(buffer, counter); counter = counter + VERSION_SIZE;
            this._mode = SetMode(buffer, counter); counter = counter + MODE_SIZE;
            this._config = SetConfig(buffer, counter); counter = counter + CONFIG_SIZE;

            this._delay_sys.DmtValue = SetDelay(buffer, counter); counter = counter + DELAY_SIZE;
            this._delay_sub.DmtValue = SetDelay(buffer, counter); counter = counter + DELAY_SIZE;
            this._delay_sat.DmtValue = SetDelay(buffer, counter); counter = counter + DELAY_SIZE;

            // Each volume is a signed 16-bit big-endian count of tenths of a unit; SetVolume shows
            // the decoding.
            this._volume_sys = SetVolume(buffer, counter); counter = counter + VOLUME_SIZE;
            this._volume_sub = SetVolume(buffer, counter); counter = counter + VOLUME_SIZE;
            this._volume_sat = SetVolume(buffer, counter); counter = counter + VOLUME_SIZE;

            // Offsets inside each 7-byte band: state +0, type +1, freq +2..+3, boost +4..+5, Q +6.
            // _filters is cleared first, so the bands land at indices 0-4.
            this._filters.Clear();
            this._filters.Add(new FilterViewModel(SetEQ_State(buffer, counter), SetEQ_Type(buffer, counter + 1), SetEQ_Freq(buffer, counter + 2), SetEQ_Boost(buffer, counter + 4), SetEQ_Q(buffer, counter + 6))); counter = counter + EQ_SIZE;
            this._filters.Add(new FilterViewModel(SetEQ_State(buffer, counter), SetEQ_Type(buffer, counter + 1), SetEQ_Freq(buffer, counter + 2), SetEQ_Boost(buffer, counter + 4), SetEQ_Q(buffer, counter + 6))); counter = counter + EQ_SIZE;
            this._filters.Add(new FilterViewModel(SetEQ_State(buffer, counter), SetEQ_Type(buffer, counter + 1), SetEQ_Freq(buffer, counter + 2), SetEQ_Boost(buffer, counter + 4), SetEQ_Q(buffer, counter + 6))); counter = counter + EQ_SIZE;
            this._filters.Add(new FilterViewModel(SetEQ_State(buffer, counter), SetEQ_Type(buffer, counter + 1), SetEQ_Freq(buffer, counter + 2), SetEQ_Boost(buffer, counter + 4), SetEQ_Q(buffer, counter + 6))); counter = counter + EQ_SIZE;
            this._filters.Add(new FilterViewModel(SetEQ_State(buffer, counter), SetEQ_Type(buffer, counter + 1), SetEQ_Freq(buffer, counter + 2), SetEQ_Boost(buffer, counter + 4), SetEQ_Q(buffer, counter + 6))); counter = counter + EQ_SIZE;

            // Option comes after the five bands, not next to mode, at offset 48.
            this._option = SetOption(buffer, counter); counter = counter + OPTION_SIZE;

        }// SetAllParam

        /// <summary>
        /// Mirrors SetAllParam field for field, so its output feeds back into SetAllParam with only
        /// one-decimal rounding lost. Every encoder is called with USB_DATA, so it returns bare
        /// field bytes without a ParamType prefix. Array.Copy then takes exactly the field width.
        /// </summary>
        public byte[] GetAllParam()
        {
            int counter = 0;
            byte[] buffer = new byte[MAXPACKETSIZE];
            Array.Copy(GetModel(PackageType.USB_DATA,ParamType.MODEL, this._dev_model), 0, buffer, counter, MODEL_SIZE); counter = counter + MODEL_SIZE;
            Array.Copy(GetVersion(PackageType.USB_DATA,ParamType.VERSION, this._dev_version), 0, buffer, counter, VERSION_SIZE); counter = counter + VERSION_SIZE;
            Array.Copy(GetMode(PackageType.USB_DATA,ParamType.MODE, this._mode), 0, buffer, counter, MODE_SIZE); counter = counter + MODE_SIZE;
            Array.Copy(GetConfig(PackageType.USB_DATA,ParamType.CONFIG, this._config), 0, buffer, counter, CONFIG_SIZE); counter = counter + CONFIG_SIZE;

            Array.Copy(GetDelay(PackageType.USB_DATA,ParamType.DELAY_SYS, this._delay_sys.DmtValue), 0, buffer, counter, DELAY_SIZE); counter = counter + DELAY_SIZE;
            Array.Copy(GetDelay(PackageType.USB_DATA,ParamType.DELAY_SUB, this._delay_sub.DmtValue), 0, buffer, counter, DELAY_SIZE); counter = counter + DELAY_SIZE;
            Array.Copy(GetDelay(PackageType.USB_DATA,ParamType.DELAY_SAT, this._delay_sat.DmtValue), 0, buffer, counter, DELAY_SIZE); counter = counter + DELAY_SIZE;

            Array.Copy(GetVolume(PackageType.USB_DATA,ParamType.VOLUME_SYS, this._volume_sys), 0, buffer, counter, VOLUME_SIZE); counter = counter + VOLUME_SIZE;
            Array.Copy(GetVolume(PackageType.USB_DATA,ParamType.VOLUME_SUB, this._volume_sub), 0, buffer, counter, VOLUME_SIZE); counter = counter + VOLUME_SIZE;
            Array.Copy(GetVolume(PackageType.USB_DATA,ParamType.VOLUME_SAT, this._volume_sat), 0, buffer, counter, VOLUME_SIZE); counter = counter + VOLUME_SIZE;

            Array.Copy(GetEQ(PackageType.USB_DATA,ParamType.EQ1, this._filters[0]), 0, buffer, counter, EQ_SIZE); counter = counter + EQ_SIZE;
            Array.Copy(GetEQ(PackageType.USB_DATA,ParamType.EQ2, this._filters[1]), 0, buffer, counter, EQ_SIZE); counter = counter + EQ_SIZE;
            Array.Copy(GetEQ(PackageType.USB_DATA,ParamType.EQ3, this._filters[2]), 0, buffer, counter, EQ_SIZE); counter = counter + EQ_SIZE;
            Array.Copy(GetEQ(PackageType.USB_DATA,ParamType.EQ4, this._filters[3]), 0, buffer, counter, EQ_SIZE); counter = counter + EQ_SIZE;
            Array.Copy(GetEQ(PackageType.USB_DATA,ParamType.EQ5, this._filters[4]), 0, buffer, counter, EQ_SIZE); counter = counter + EQ_SIZE;

            Array.Copy(GetOption(PackageType.USB_DATA,ParamType.OPTION, this._option), 0, buffer, counter, OPTION_SIZE); counter = counter + OPTION_SIZE;

            // counter now equals 49, the number of bytes actually written, so the trailing unused
            // bytes of the scratch buffer are dropped.
            byte[] result = new byte[counter];
            Array.Copy(buffer, 0, result, 0, counter);
            return result;

        }//GetAllParam

        /// <summary>
        /// Produces 36 entries: 11 single values, then five entries per EQ band. The order differs
        /// from the packet order (option follows mode, and boost comes before freq), but
        /// SetPresetParams matches on Param and SubParam, not position. Values are stored unscaled
        /// as doubles, so no tenths rounding applies.
        /// </summary>
        public PresetParam[] GetPresetParam()
        {
            PresetParam[] preset = new PresetParam[]
            {
                new PresetParam(ParamType.MODEL,SubParamType.NO,(double)this._dev_model),
                new PresetParam(ParamType.VERSION,SubParamType.NO,this._dev_version),
                new PresetParam(ParamType.MODE,SubParamType.NO,this._mode),
                new PresetParam(ParamType.OPTION,SubParamType.NO,this._option),
                new PresetParam(ParamType.CONFIG,SubParamType.NO,this._config),

                new PresetParam(ParamType.DELAY_SYS,SubParamType.NO,this._delay_sys.DmtValue),
                new PresetParam(ParamType.DELAY_SUB,SubParamType.NO,this._delay_sub.DmtValue),
                new PresetParam(ParamType.DELAY_SAT,SubParamType.NO,this._delay_sat.DmtValue),

                new PresetParam(ParamType.VOLUME_SYS,SubParamType.NO,this._volume_sys),
                new PresetParam(ParamType.VOLUME_SUB,SubParamType.NO,this._volume_sub),
                new PresetParam(ParamType.VOLUME_SAT,SubParamType.NO,this._volume_sat),

                new PresetParam(ParamType.EQ1, SubParamType.EQ_STATE, (double)this._filters[0].State),
                new PresetParam(ParamType.EQ1, SubParamType.EQ_TYPE, this._filters[0].Type),
                new PresetParam(ParamType.EQ1, SubParamType.EQ_BOOST, this._filters[0].Boost),
                new PresetParam(ParamType.EQ1, SubParamType.EQ_FREQ, this._filters[0].Freq),
                new PresetParam(ParamType.EQ1, SubParamType.EQ_Q, this._filters[0].Q),

                new PresetParam(ParamType.EQ2, SubParamType.EQ_STATE, (double)this._filters[1].State),
                new PresetParam(ParamType.EQ2, SubParamType.EQ_TYPE, this._filters[1].Type),
                new PresetParam(ParamType.EQ2, SubParamType.EQ_BOOST, this._filters[1].Boost),
                new PresetParam(ParamType.EQ2, SubParamType.EQ_FREQ, this._filters[1].Freq),
                new PresetParam(ParamType.EQ2, SubParamType.EQ_Q, this._filters[1].Q),

                new PresetParam(ParamType.EQ3, SubParamType.EQ_STATE, (double)this._filters[2].State),
                new PresetParam(ParamType.EQ3, SubParamType.EQ_TYPE, this._filters[2].Type),
                new PresetParam(ParamType.EQ3, SubParamType.EQ_BOOST, this._filters[2].Boost),
                new PresetParam(ParamType.EQ3, SubParamType.EQ_FREQ, this._filters[2].Freq),
                new PresetParam(ParamType.EQ3, SubParamType.EQ_Q, this._filters[2].Q),

                new PresetParam(ParamType.EQ4, SubParamType.EQ_STATE, (double)this._filters[3].State),
                new PresetParam(ParamType.EQ4, SubParamType.EQ_TYPE, this._filters[3].Type),
                new PresetParam(ParamType.EQ4, SubParamType.EQ_BOOST, this._filters[3].Boost),
                new PresetParam(ParamType.EQ4, SubParamType.EQ_FREQ, this._filters[3].Freq),
                new PresetParam(ParamType.EQ4, SubParamType.EQ_Q, this._filters[3].Q),

                new PresetParam(ParamType.EQ5, SubParamType.EQ_STATE, (double)this._filters[4].State),
                new PresetParam(ParamType.EQ5, SubParamType.EQ_TYPE, this._filters[4].Type),
                new PresetParam(ParamType.EQ5, SubParamType.EQ_BOOST, this._filters[4].Boost),
                new PresetParam(ParamType.EQ5, SubParamType.EQ_FREQ, this._filters[4].Freq),
                new PresetParam(ParamType.EQ5, SubParamType.EQ_Q, this._filters[4].Q)
                };

            return preset;
        }//GetPresetParam

        /// <summary>
        /// Tests every entry against every case. Entries with an unrecognised Param or SubParam are
        /// ignored, and when a parameter appears twice the later entry wins. A null array throws
        /// when the foreach starts. Numeric casts truncate toward zero; for example, a MODE value
        /// of 2.9 becomes 2.
        /// </summary>
        public void SetPresetParams(PresetParam[] preset)
        {
            foreach (PresetParam pp in preset)
            {
                if (pp.Param == ParamType.MODEL)
                    this._dev_model = (ModelType)pp.Value;
                if (pp.Param == ParamType.VERSION)
                    this._dev_version = pp.Value;
                if (pp.Param == ParamType.MODE)
                    this._mode = (int)pp.Value;
                if (pp.Param == ParamType.OPTION )
                    this._option = (int)pp.Value;
                if (pp.Param == ParamType.CONFIG)
                    this._config = (int)pp.Value;

                // Delays and filters are updated through their own objects, while the scalar
                // settings go straight to backing fields, so none of the setter hooks here raise a
                // pending flag.
                if (pp.Param == ParamType.DELAY_SYS)
                    this._delay_sys.DmtValue = (float)pp.Value;
                if (pp.Param == ParamType.DELAY_SUB)
                    this._delay_sub.DmtValue = (float)pp.Value;
                if (pp.Param == ParamType.DELAY_SAT)
                    this._delay_sat.DmtValue = (float)pp.Value;

                if (pp.Param == ParamType.VOLUME_SYS)
                    this._volume_sys = pp.Value;
                if (pp.Param == ParamType.VOLUME_SUB)
                    this._volume_sub = pp.Value;
                if (pp.Param == ParamType.VOLUME_SAT)
                    this._volume_sat = pp.Value;

                // SubParam is consulted only inside the EQ blocks; for every other Param it is
                // ignored.
                if (pp.Param == ParamType.EQ1)
                {
                    if (pp.SubParam == SubParamType.EQ_STATE)
                        _filters[0].State = (FilterState)pp.Value;
                    if (pp.SubParam == SubParamType.EQ_TYPE)
                        _filters[0].Type = (int)pp.Value;
                    if (pp.SubParam == SubParamType.EQ_BOOST)
                        _filters[0].Boost = (float)pp.Value;
                    if (pp.SubParam == SubParamType.EQ_FREQ)
                        _filters[0].Freq = (int)pp.Value;
                    if (pp.SubParam == SubParamType.EQ_Q)
                        _filters[0].Q = (float)pp.Value;
                }// if EQ1
                if (pp.Param == ParamType.EQ2)
                {
                    if (pp.SubParam == SubParamType.EQ_STATE)
                        _filters[1].State = (FilterState)pp.Value;
                    if (pp.SubParam == SubParamType.EQ_TYPE)
                        _filters[1].Type = (int)pp.Value;
                    if (pp.SubParam == SubParamType.EQ_BOOST)
                        _filters[1].Boost = (float)pp.Value;
                    if (pp.SubParam == SubParamType.EQ_FREQ)
                        _filters[1].Freq = (int)pp.Value;
                    if (pp.SubParam == SubParamType.EQ_Q)
                        _filters[1].Q = (float)pp.Value;
                }// if EQ2
                if (pp.Param == ParamType.EQ3)
                {
                    if (pp.SubParam == SubParamType.EQ_STATE)
                        _filters[2].State = (FilterState)pp.Value;
                    if (pp.SubParam == SubParamType.EQ_TYPE)
                        _filters[2].Type = (int)pp.Value;
                    if (pp.SubParam == SubParamType.EQ_BOOST)
                        _filters[2].Boost = (float)pp.Value;
                    if (pp.SubParam == SubParamType.EQ_FREQ)
                        _filters[2].Freq = (int)pp.Value;
                    if (pp.SubParam == SubParamType.EQ_Q)
                        _filters[2].Q = (float)pp.Value;
                }// if EQ3
                if (pp.Param == ParamType.EQ4)
                {
                    if (pp.SubParam == SubParamType.EQ_STATE)
                        _filters[3].State = (FilterState)pp.Value;
                    if (pp.SubParam == SubParamType.EQ_TYPE)
                        _filters[3].Type = (int)pp.Value;
                    if (pp.SubParam == SubParamType.EQ_BOOST)
                        _filters[3].Boost = (float)pp.Value;
                    if (pp.SubParam == SubParamType.EQ_FREQ)
                        _filters[3].Freq = (int)pp.Value;
                    if (pp.SubParam == SubParamType.EQ_Q)
                        _filters[3].Q = (float)pp.Value;
                }// if EQ4

                if (pp.Param == ParamType.EQ5)
                {
                    if (pp.SubParam == SubParamType.EQ_STATE)
                        _filters[4].State = (FilterState)pp.Value;
                    if (pp.SubParam == SubParamType.EQ_TYPE)
                        _filters[4].Type = (int)pp.Value;
                    if (pp.SubParam == SubParamType.EQ_BOOST)
                        _filters[4].Boost = (float)pp.Value;
                    if (pp.SubParam == SubParamType.EQ_FREQ)
                        _filters[4].Freq = (int)pp.Value;
                    if (pp.SubParam == SubParamType.EQ_Q)
                        _filters[4].Q = (float)pp.Value;
                }// if EQ5



            }// foreach
        }//SetPresetParams
        

        /// <summary>
        /// Returns at most one command packet per call, from the first pending flag in a fixed
        /// priority: delays SYS, SAT, SUB, then PEQ1–5, volumes SYS, SAT, SUB, mode, option, config
        /// and finally pink noise. Only the reported flag is cleared, so callers drain all pending
        /// edits by calling until null. isChanged is never touched here.
        /// </summary>
        public byte[] CheckParameters()
        {
            if (_delay_sysChanged)
            {
                _delay_sysChanged = false;
                // The value is read now, not when the flag was set, so the packet carries the
                // latest setting. Lengths are 2 bytes for delay, mode, option, config and pink
                // noise, 3 for volume and 8 for an EQ band.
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
                return GetMode(PackageType.USB_PARAM,ParamType.MODE,this._mode);
            }
            if (_optionChanged)
            {
                _optionChanged = false;
                return GetOption(PackageType.USB_PARAM, ParamType.OPTION, this._option);
            }
            if(_configChanged)
            {
                _configChanged = false;
                return GetConfig(PackageType.USB_PARAM, ParamType.CONFIG, this._config);
            }
            if (_pinknoiseChanged)
            {
                _pinknoiseChanged = false;
                return GetPinkNoise(PackageType.USB_PARAM, ParamType.PINKNOISE, _pinknoise);
            }
            // No flag was set, so there is nothing to send.
            return null;
        }// CheckParameters

        #endregion

        #region SERVICE METHODS


        /// <summary>
        /// Every Get* encoder has this shape: with USB_PARAM the ParamType byte is prepended as a
        /// command header, and with any other package type only the field bytes come back. Within
        /// this class, GetModel and GetVersion are called only with USB_DATA, from GetAllParam.
        /// </summary>
        private byte[] GetModel(PackageType package,ParamType param, ModelType model)
        {
            byte modelByte = (byte)model;
            byte[] result;
            if(package==PackageType.USB_PARAM)
                result = new byte[] {(byte)param,modelByte };
            else
                result = new byte[] { modelByte };
            return result;
        }// GetModel()

        private byte[] GetVersion(PackageType package,ParamType param, double ver)
        {
            byte version = (byte)(ver * 10);
            byte[] result;
            if (package == PackageType.USB_PARAM)
                result = new byte[] { (byte)param, version };
            else
                result = new byte[] {  version };
            return result;
        }// GetVersion()

        private byte[] GetVolume(PackageType package,ParamType param, double volume)
        {
            // Rounds to one decimal (Math.Round defaults to banker's rounding at midpoints),
            // scales to tenths, then splits the low 16 bits big-endian. Example: -12.5 becomes
            // -125, which is 0xFFFFFF83, giving high 0xFF and low 0x83. Volumes outside -3276.8 to
            // 3276.7 lose their upper bits.
            int vol = (int)(Math.Round(volume,1) * 10);
            byte high = (byte)((vol & 0xFF00)>>8);
            byte low = (byte)(vol & 0x00FF);
            byte[] result;
            if (package == PackageType.USB_PARAM)
                result = new byte[] {(byte)param, high,low};
            else
                result = new byte[] { high, low };
            return result;
        }// GetVolume()

        private byte[] GetDelay(PackageType package,ParamType param, double delay)
        {
            // One unsigned byte of tenths; for example, a delay of 2.0 is sent as 20.
            byte delayByte = (byte)(Math.Round(delay,1) * 10);
            byte[] result;
            if (package == PackageType.USB_PARAM)
                result = new byte[] {(byte)param, delayByte};
            else
                result = new byte[] { delayByte};
            return result;
        }// GetDelay

        private byte[] GetMode(PackageType package,ParamType param, int mode)
        {
            byte modeByte = (byte)mode;
            byte[] result;
            if (package == PackageType.USB_PARAM)
                result = new byte[] {(byte)param, modeByte};
            else
                result = new byte[] {  modeByte};
            return result;
        }// GetMode

        private byte[] GetOption(PackageType package,ParamType param, int option)
        {
            byte optionByte = (byte)option;
            byte[] result;
            if (package == PackageType.USB_PARAM)
                result = new byte[] {(byte)param, optionByte};
            else
                result = new byte[] {  optionByte};
            return result;
        }//GetOption

        private byte[] GetConfig(PackageType package,ParamType param, int config)
        {
            byte configByte = (byte)config;
            byte[] result;
            if (package == PackageType.USB_PARAM)
                result = new byte[] { (byte)param,configByte};
            else
                result = new byte[] { configByte };
            return result;
        }//GetConfig

        private byte[] GetEQ(PackageType package,ParamType param, IFilter filter)
        {
            // Boost uses the same signed 16-bit tenths scheme as GetVolume, frequency is a raw
            // unsigned 16-bit integer, and Q is one byte of tenths. Example: freq 2000 = 0x07D0
            // gives 0x07, 0xD0; boost -3.5 gives -35, that is 0xFF, 0xDD; Q 1 gives 10.
            int boost = (int)(Math.Round(filter.Boost, 1) * 10);
            byte state = (byte)filter.State;
            byte type = (byte)filter.Type;
            byte highFreq = (byte)((filter.Freq & 0xFF00) >> 8);
            byte lowFreq = (byte)(filter.Freq & 0x00FF);
            byte highBoost = (byte)((boost & 0xFF00) >> 8);
            byte lowBoost = (byte)(boost & 0x00FF);
            byte q = (byte)(Math.Round(filter.Q, 1) * 10);
            byte[] result;
            // The byte order matches the 7-byte band layout SetAllParam reads; USB_PARAM adds the
            // ParamType byte for 8 bytes in total.
            if (package == PackageType.USB_PARAM)
                result = new byte[] { (byte)param,state, type, highFreq, lowFreq,highBoost, lowBoost, q };
            else
                result = new byte[] { state, type, highFreq, lowFreq, highBoost, lowBoost, q };
            return result;
        }// GetEQ

        private byte[] GetPinkNoise(PackageType package, ParamType param, double value)
        {
            // The only encoder with no ×10 scaling: the level is rounded to one decimal and then
            // truncated toward zero to a whole number, so -49.7 is sent as -49. In C#'s default
            // unchecked context, a negative level keeps only its two's-complement low byte, so -50
            // goes out as 0xCE.
            byte level = (byte)((int)Math.Round(value,1));
            byte[] result;
            if (package == PackageType.USB_PARAM)
                result = new byte[] { (byte)param, level};
            else
                result = new byte[] { level};
            return result;
        }// GetPinkNoise()

        /// <summary>
        /// The Set* readers undo the Get* encoders. Each reads at counter with no ParamType prefix
        /// expected, so they fit only the USB_DATA field layout.
        /// </summary>
        private ModelType SetModel(byte[] Buf, int counter)
        {
            return (ModelType)Buf[counter];
        }// SetModel()

        private double SetVersion(byte[] Buf, int counter)
        {
            // Inverse of GetVersion's scaling; a stored 12 reads back as 1.2.
            return Buf[counter] / 10.0;
        }//SetVersion

        private double SetVolume(byte[] Buf, int counter)
        {
            byte high = Buf[counter];
            byte low = Buf[counter + 1];
            // The short cast restores the sign: 0xFF and 0x83 form 0xFF83, read as -125, giving
            // -12.5.
            return (short)((high << 8) | low ) / 10.0;
        }//SetVolume()

        private float SetDelay(byte[] Buf, int counter)
        {
            // One unsigned byte of tenths, so delays decode to the range 0.0 to 25.5.
            return Buf[counter] / 10.0f;
        }//SetDelay()

        private int SetMode(byte[] Buf, int counter)
        {
            return Buf[counter];
        }//SetMode

        private int SetOption(byte[] Buf, int counter)
        {
            return Buf[counter];
        }//SetOption()

        private int SetConfig(byte[] Buf, int counter)
        {
            return Buf[counter];
        }//SetConfig()
        private FilterState SetEQ_State(byte[] Buf, int counter)
        {
            return (FilterState)Buf[counter];
        }//SetEQ.State()
        private int SetEQ_Type(byte[] Buf, int counter)
        {
            return Buf[counter];
        }//SetEQ.Type()
        private int SetEQ_Freq(byte[] Buf, int counter)
        {
            byte highFreq = Buf[counter];
            int lowFreq = Buf[counter + 1];
            // Unsigned, unlike boost: 0x07 and 0xD0 give 2000, and values up to 65535 come back
            // positive.
            return (highFreq << 8) | lowFreq;
        }//SetEQ.Freq()
        private float SetEQ_Boost(byte[] Buf, int counter)
        {
            byte highBoost = Buf[counter];
            int lowBoost = Buf[counter + 1];
            // Signed like SetVolume: 0xFF and 0xDD form 0xFFDD, read as -35, giving -3.5.
            return (short)((highBoost << 8) | lowBoost) / 10.0f;
        }//SetEQ.Boost()
        private float SetEQ_Q(byte[] Buf, int counter)
        {
            // One unsigned byte of tenths: 0x0A gives Q 1.0, and the largest readable Q is 25.5.
            return Buf[counter] / 10.0f;
        }//SetEQ.Q()



        #endregion

        #region EVENT HANDLERS
        /// <summary>
        /// The delay and EQ handlers set both their own pending flag and isChanged, whose setter
        /// raises a property notification. The hooks for volume, mode, option, config and pink
        /// noise set only their flag.
        /// </summary>
        void _delay_sys_ValueChanged(object sender, RoutedPropertyChangedEventArgs<float> e)
        {
            _delay_sysChanged = true;
            isChanged = true;
        }
        void _delay_sat_ValueChanged(object sender, RoutedPropertyChangedEventArgs<float> e)
        {
            _delay_satChanged = true;
            isChanged = true;
        }
        void _delay_sub_ValueChanged(object sender, RoutedPropertyChangedEventArgs<float> e)
        {
            _delay_subChanged = true;
            isChanged = true;
        }
        void PEQ1_AudioFilterChanged(Object sender, AudioFilterChangedEventArgs e)
        {
            _peq1Changed = true;
            isChanged = true;
        }
        void PEQ2_AudioFilterChanged(Object sender, AudioFilterChangedEventArgs e)
        {
            _peq2Changed = true;
            isChanged = true;
        }
        void PEQ3_AudioFilterChanged(Object sender, AudioFilterChangedEventArgs e)
        {
            _peq3Changed = true;
            isChanged = true;
        }
        void PEQ4_AudioFilterChanged(Object sender, AudioFilterChangedEventArgs e)
        {
            _peq4Changed = true;
            isChanged = true;
        }
        void PEQ5_AudioFilterChanged(Object sender, AudioFilterChangedEventArgs e)
        {
            _peq5Changed = true;
            isChanged = true;
        }
        /// <summary>
        /// Protected virtual hooks that the setters call after storing the new value and before
        /// notifying. An override that skips the base call leaves that parameter out of
        /// CheckParameters.
        /// </summary>
        protected virtual void OnVolumeSYSChanged()
        {
            _volume_sysChanged = true;
        }
        protected virtual void OnVolumeSUBChanged()
        {

            _volume_subChanged = true;
        }
        protected virtual void OnVolumeSATChanged()
        {
            _volume_satChanged = true;
        }

        protected virtual void OnPinkNoiseChanged()
        {
            _pinknoiseChanged = true;
        }

        protected virtual void OnInputSourceChanged()
        {
            // For ANALOG: show the master gain panel, hide the pink-noise panel and drop the level
            // to the minimum. The explicit flag assignment covers a level that was already -50,
            // when the PinkNoise setter returns early and flags nothing.
            if (_input_source == (int)InputSourceType.ANALOG)
            {
                MasterGainPanel = Visibility.Visible;
                PinkNoisePanel = Visibility.Hidden;
                PinkNoise = PINKNOISE_MIN;
                _pinknoiseChanged = true;
            }
            // An input source of 1 reverses the panels and sets the level to -49, again forcing
            // the flag in case the level was already -49. Any input value matched by neither test
            // leaves panels and level unchanged.
            if (_input_source == 1)
            {
                MasterGainPanel = Visibility.Hidden;
                PinkNoisePanel = Visibility.Visible;
                PinkNoise = PINKNOISE_MIN + 1;
                _pinknoiseChanged = true;
            }
        }
        protected virtual void OnConfigChanged()
        {
            _configChanged = true;
        }

        protected virtual void OnModeChanged()
        {
            _modeChanged = true;
        }

        protected virtual void OnOptionChanged()
        {
            _optionChanged = true;
        }
        #endregion

    }//PS182ViewModel
}
