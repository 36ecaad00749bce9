/*
 * Holds one device's settings and moves them between three forms: bindable properties, a flat byte
 * block and an array of preset entries. The settings are model, version, mode, config, three
 * delays, three volumes, five parametric EQ bands and a pink-noise level. Each constructor loads
 * defaults, a byte block (SetAllParam) or presets (SetPresetParams), and only then attaches change
 * handlers. Setters and child events raise per-parameter flags. Each CheckParameters call clears
 * one raised flag and returns a short command packet for it. GetAllParam and GetPresetParam give
 * the full state back in the same orders the loaders read.
 */
using Caliburn.Micro;
using ParkAudio.Audio.Components;
using ParkAudio.Audio.Components.ViewModels;
using System;
using System.Windows;
using SolveVio.Enums;

namespace SolveVio.Modules
{
    public class SPIKE3610ViewModel : PropertyChangedBase
    {
        /// <summary>
        /// Starting identity for a new instance; SetAllParam and SetPresetParams overwrite both
        /// without raising notifications.
        /// </summary>
        ModelType _dev_model         = ModelType.SPIKE3610;
        double    _dev_version       = 1.0;

        /// <summary>
        /// Size of the scratch buffer GetAllParam fills; the finished block is 48 bytes, so 12
        /// bytes stay unused and are trimmed off.
        /// </summary>
        const int MAXPACKETSIZE = 60;

        /// <summary>
        /// Byte widths of each field in the flat USB_DATA layout. A USB_PARAM packet for the same
        /// field is one byte longer, because it carries a leading parameter byte; an EQ packet is
        /// therefore 8 bytes.
        /// </summary>
        const int VERSION_SIZE = 1;
        const int MODEL_SIZE   = 1;
        const int MODE_SIZE    = 1;
        const int CONFIG_SIZE  = 1;
        const int DELAY_SIZE   = 1;
        const int VOLUME_SIZE  = 2;
        const int EQ_SIZE      = 7;
        #region Fields
        /// <summary>
        /// Set to true by the delay and EQ handlers; nothing in this class sets it back to false.
        /// </summary>
        bool _isChanged;
        /// <summary>
        /// One pending-send flag per parameter. A setter or event handler raises it, and
        /// CheckParameters clears it when it builds that parameter's packet.
        /// </summary>
        bool _volume_sysChanged;
        bool _volume_satChanged;
        bool _volume_subChanged;
        bool _delay_sysChanged;
        bool _delay_satChanged;
        bool _delay_subChanged;
        bool _configChanged;
        bool _modeChanged;
        bool _peq1Changed;
        bool _peq2Changed;
        bool _peq3Changed;
        bool _peq4Changed;
        bool _peq5Changed;
        bool _pinknoiseChanged;

        int    _config;
        int    _mode;
        double _volume_sys;
        double _volume_sat;
        double _volume_sub;
        /// <summary>
        /// Starts at PINKNOISE_MIN, so a PinkNoise assignment of -50 right after construction hits
        /// the equality check and raises no flag.
        /// </summary>
        double _pinknoise = -50;

        DelayViewModel   _delay_sys;
        DelayViewModel   _delay_sat;
        DelayViewModel   _delay_sub;
        ChannelViewModel _channel;
        /// <summary>
        /// Same list instance as Channel.Filters; index 0 to 4 map to EQ1 to EQ5 in every packet,
        /// preset and handler below.
        /// </summary>
        System.Collections.Generic.List<IFilter> _filters;
        Visibility       _pinknoise_panel = Visibility.Hidden;
       
        /// <summary>
        /// Level PinkNoise is forced to when the analog input is chosen; the other input uses one
        /// unit above it.
        /// </summary>
        const int PINKNOISE_MIN      = -50;
   
        #endregion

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
        

        /// <summary>
        /// Shows that a delay or EQ band was edited; volume, mode, config and pink-noise edits only
        /// raise their own send flags and leave this alone.
        /// </summary>
        public bool isChanged
        {
            get { return _isChanged; }
            set
            {
                _isChanged = value;
                NotifyOfPropertyChange(() => isChanged);
            }
        }

        public ChannelViewModel Channel
        {
            get { return _channel; }
            set
            {
                _channel = value;
                NotifyOfPropertyChange(() => Channel);
            }
        }

        /// <summary>
        /// Unlike the other setters this one has no equality check, so assigning the current value
        /// still raises the send flag and a notification.
        /// </summary>
        public double VolumeSYS
        {
            get { return _volume_sys; }
            set
            {
                _volume_sys = value;
                OnVolumeSYSChanged();
                NotifyOfPropertyChange(() => VolumeSYS);
            }
        }
        /// <summary>
        /// Assigning the value already held returns early: no send flag and no PropertyChanged.
        /// </summary>
        public double VolumeSUB
        {
            get { return _volume_sub; }
            set
            {
                if (_volume_sub == value) return;
                _volume_sub = value;
                OnVolumeSUBChanged();
                NotifyOfPropertyChange(() => VolumeSUB);
            }
        }
        public double VolumeSAT
        {
            get { return _volume_sat; }
            set
            {
                if (_volume_sat == value) return;
                _volume_sat = value;
                OnVolumeSATChanged();
                NotifyOfPropertyChange(() => VolumeSAT);
            }
        }

        /// <summary>
        /// A real change raises the pink-noise send flag. The level is never part of GetAllParam or
        /// GetPresetParam, so it only reaches the device as a single command.
        /// </summary>
        public double PinkNoise
        {
            get { return _pinknoise; }
            set
            {
                if (_pinknoise == value) return;
                _pinknoise = value;
                OnPinkNoiseChanged();
                NotifyOfPropertyChange(() => PinkNoise);
            }
        }

        /// <summary>
        /// Read-only so the same instance keeps its ValueChanged subscription; edits go through the
        /// child and come back through _delay_sys_ValueChanged.
        /// </summary>
        public DelayViewModel DelaySYS
        {
            get { return _delay_sys; }
        }

        public DelayViewModel DelaySAT
        {
            get { return _delay_sat; }
        }

        public DelayViewModel DelaySUB
        {
            get { return _delay_sub; }
        }

        /// <summary>
        /// Stored as a plain int; GetMode later sends only its low byte.
        /// </summary>
        public int Mode
        {
            get { return _mode; }
            set
            {
                if (_mode == value) return;
                _mode = value;
                OnModeChanged();
                NotifyOfPropertyChange(() => Mode);
            }
        }

        public int Config
        {
            get { return _config; }
            set
            {
                if (_config == value) return;
                _config = value;
                OnConfigChanged();
                NotifyOfPropertyChange(() => Config);
            }
        }

        int _input_source;
        /// <summary>
        /// A real change runs OnInputSourceChanged, which can switch panels and force the
        /// pink-noise level, before listeners hear of InputSource itself.
        /// </summary>
        public int InputSource
        {
            get { return _input_source; }
            set
            {
                if (_input_source == value) return;
                _input_source = value;
                OnInputSourceChanged();
                NotifyOfPropertyChange(() => InputSource);
            }
        }

        Visibility _master_gain_panel;
        /// <summary>
        /// Starts as Visibility's default value, Visible, until an input source is chosen.
        /// </summary>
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

        /// <summary>
        /// Builds a neutral setup: five enabled PEQ bands, zero mode, config and volumes, and three
        /// delay controls. Handlers are attached last.
        /// </summary>
        public SPIKE3610ViewModel()
        {
            // Arguments follow the order SetAllParam uses: state, type, frequency, boost, Q. Each
            // band starts flat at 0 boost with Q 1.0, at 50, 100, 500, 2000 and 5000.
            _filters = new System.Collections.Generic.List<IFilter>()
            {
                new FilterViewModel(FilterState.FilterON, (int)EqType.PEQ, 50,   0.0f, 1.0f),
                new FilterViewModel(FilterState.FilterON, (int)EqType.PEQ, 100,  0.0f, 1.0f),
                new FilterViewModel(FilterState.FilterON, (int)EqType.PEQ, 500,  0.0f, 1.0f),
                new FilterViewModel(FilterState.FilterON, (int)EqType.PEQ, 2000, 0.0f, 1.0f),
                new FilterViewModel(FilterState.FilterON, (int)EqType.PEQ, 5000, 0.0f, 1.0f),	
            };

            _channel = new ChannelViewModel();
            _channel.Filters = _filters;
            _channel.Name = "Channel";

			// The five subscriptions use fixed indices, so the list must hold at least five
			// filters at this point.
			_filters[0].AudioFilterChanged += PEQ1_AudioFilterChanged;
			_filters[1].AudioFilterChanged += PEQ2_AudioFilterChanged;
			_filters[2].AudioFilterChanged += PEQ3_AudioFilterChanged;
			_filters[3].AudioFilterChanged += PEQ4_AudioFilterChanged;
			_filters[4].AudioFilterChanged += PEQ5_AudioFilterChanged;

            // Each delay control gets a name and two numbers. The 7.0 for SYS against 2.0 for the
            // others decides how large a value each can send; 7.0 encodes as 70 in one byte.
            _delay_sys = new DelayViewModel("SYS", 0.0f, 7.0f);
            _delay_sat = new DelayViewModel("SAT", 0.0f, 2.0f);
            _delay_sub = new DelayViewModel("SUB", 0.0f, 2.0f);

            _delay_sys.ValueChanged += _delay_sys_ValueChanged;
            _delay_sat.ValueChanged += _delay_sat_ValueChanged;
            _delay_sub.ValueChanged += _delay_sub_ValueChanged;
        }

        /// <summary>
        /// Loads a block in the GetAllParam layout. The buffer needs at least 48 bytes, or reading
        /// it throws IndexOutOfRangeException.
        /// </summary>
        public SPIKE3610ViewModel(byte[] buffer)
        {
            _delay_sys = new DelayViewModel("SYS", 0.0f, 7.0f);
            _delay_sat = new DelayViewModel("SAT", 0.0f, 2.0f);
            _delay_sub = new DelayViewModel("SUB", 0.0f, 2.0f);

            // Left empty on purpose: SetAllParam clears it and adds the five bands read from the
            // buffer.
            _filters = new System.Collections.Generic.List<IFilter>();
            _channel = new ChannelViewModel();
            // Runs before any handler is attached, so writing the delay values and building the
            // filters raises no send flags.
            SetAllParam(buffer);
            // Handed to the channel after loading; it is the same list object, so later edits are
            // visible on both sides.
            _channel.Filters = _filters;

			_filters[0].AudioFilterChanged += PEQ1_AudioFilterChanged;
			_filters[1].AudioFilterChanged += PEQ2_AudioFilterChanged;
			_filters[2].AudioFilterChanged += PEQ3_AudioFilterChanged;
			_filters[3].AudioFilterChanged += PEQ4_AudioFilterChanged;
			_filters[4].AudioFilterChanged += PEQ5_AudioFilterChanged;

            _delay_sys.ValueChanged += _delay_sys_ValueChanged;
            _delay_sat.ValueChanged += _delay_sat_ValueChanged;
            _delay_sub.ValueChanged += _delay_sub_ValueChanged;
        }

        /// <summary>
        /// Filters get the same defaults as the parameterless constructor before presets apply. Any
        /// EQ field missing from the preset array keeps its default.
        /// </summary>
        public SPIKE3610ViewModel(PresetParam[] preset)
        {
            _delay_sys = new DelayViewModel("SYS", 0.0f, 7.0f);
            _delay_sat = new DelayViewModel("SAT", 0.0f, 2.0f);
            _delay_sub = new DelayViewModel("SUB", 0.0f, 2.0f);

            _channel = new ChannelViewModel();

            _filters = new System.Collections.Generic.List<IFilter>()
            {
                new FilterViewModel(FilterState.FilterON, (int)EqType.PEQ,  50, 0.0f, 1.0f),
                new FilterViewModel(FilterState.FilterON, (int)EqType.PEQ, 100, 0.0f, 1.0f),
                new FilterViewModel(FilterState.FilterON, (int)EqType.PEQ, 500, 0.0f, 1.0f),
                new FilterViewModel(FilterState.FilterON, (int)EqType.PEQ, 2000, 0.0f, 1.0f),
                new FilterViewModel(FilterState.FilterON, (int)EqType.PEQ, 5000, 0.0f, 1.0f),	
            };
            // Needs the five filters above, because it writes through _filters[0] to _filters[4]
            // by index. Runs before the handlers are attached, so no send flags are raised.
            SetPresetParams(preset);
            _channel.Filters = _filters;

			_filters[0].AudioFilterChanged += PEQ1_AudioFilterChanged;
			_filters[1].AudioFilterChanged += PEQ2_AudioFilterChanged;
			_filters[2].AudioFilterChanged += PEQ3_AudioFilterChanged;
			_filters[3].AudioFilterChanged += PEQ4_AudioFilterChanged;
			_filters[4].AudioFilterChanged += PEQ5_AudioFilterChanged;

            _delay_sys.ValueChanged += _delay_sys_ValueChanged;
            _delay_sat.ValueChanged += _delay_sat_ValueChanged;
            _delay_sub.ValueChanged += _delay_sub_ValueChanged;
        }

        /// <summary>
        /// Decodes the flat block in this fixed order: model, version, mode, config, delays
        /// SYS/SUB/SAT, volumes SYS/SUB/SAT, then five 7-byte EQ bands. That is 4 + 3 + 6 + 35 = 48
        /// bytes. Backing fields are written directly, so no PropertyChanged or send flag comes
        /// from the setters.
        /// </summary>
        public void SetAllParam(byte[] buffer)
        {
            int counter = 0;

            // counter moves forward by each field's width after it is read; the order here must
            // match GetAllParam byte for byte.
            _dev_model = SetModel(buffer, counter);
            counter += MODEL_SIZE;

            _dev_version = SetVersion(buffer, counter);
            counter += VERSION_SIZE;

            _mode = SetMode(buffer, counter);
            counter += MODE_SIZE;

            _config = SetConfig(buffer, counter);
            counter += CONFIG_SIZE;

            // Delays come in SYS, SUB, SAT order, not the SYS, SAT, SUB order CheckParameters
            // uses. Each is one byte in tenths.
            _delay_sys.DmtValue = SetDelay(buffer, counter);
            counter += DELAY_SIZE;
            _delay_sub.DmtValue = SetDelay(buffer, counter);
            counter += DELAY_SIZE;
            _delay_sat.DmtValue = SetDelay(buffer, counter);
            counter += DELAY_SIZE;

            // Volumes are two signed bytes each, high byte first, in tenths; they take offsets 7
            // to 12.
            _volume_sys = SetVolume(buffer, counter);
            counter += VOLUME_SIZE;
            _volume_sub = SetVolume(buffer, counter);
            counter += VOLUME_SIZE;
            _volume_sat = SetVolume(buffer, counter);
            counter += VOLUME_SIZE;

            // Clears and rebuilds the list. Filter objects added here carry no handlers of their
            // own, so the constructors attach them after this call.
            _filters.Clear();
            // Within a band: state at +0, type at +1, frequency at +2..+3, boost at +4..+5, Q at
            // +6. The first band starts at offset 13, the fifth at 41.
            _filters.Add(new FilterViewModel(SetEQ_State(buffer, counter), SetEQ_Type(buffer, counter + 1), SetEQ_Freq(buffer, counter + 2), SetEQ_Boost(buffer, counter + 4), SetEQ_Q(buffer, counter + 6)));
            counter += EQ_SIZE;
            _filters.Add(new FilterViewModel(SetEQ_State(buffer, counter), SetEQ_Type(buffer, counter + 1), SetEQ_Freq(buffer, counter + 2), SetEQ_Boost(buffer, counter + 4), SetEQ_Q(buffer, counter + 6)));
            counter += EQ_SIZE;
            _filters.Add(new FilterViewModel(SetEQ_State(buffer, counter), SetEQ_Type(buffer, counter + 1), SetEQ_Freq(buffer, counter + 2), SetEQ_Boost(buffer, counter + 4), SetEQ_Q(buffer, counter + 6)));
            counter += EQ_SIZE;
            _filters.Add(new FilterViewModel(SetEQ_State(buffer, counter), SetEQ_Type(buffer, counter + 1), SetEQ_Freq(buffer, counter + 2), SetEQ_Boost(buffer, counter + 4), SetEQ_Q(buffer, counter + 6)));
            counter += EQ_SIZE;
            _filters.Add(new FilterViewModel(SetEQ_State(buffer, counter), SetEQ_Type(buffer, counter + 1), SetEQ_Freq(buffer, counter + 2), SetEQ_Boost(buffer, counter + 4), SetEQ_Q(buffer, counter + 6)));
            counter += EQ_SIZE;

        }

        /// <summary>
        /// Encodes the full state into the same 48-byte layout SetAllParam reads. Each Get* helper
        /// is called with USB_DATA, so no parameter byte is added.
        /// </summary>
        public byte[] GetAllParam()
        {
            int counter = 0;
            // Writing into a 60-byte scratch array first lets each step copy at the running
            // offset; the exact length comes from counter at the end.
            byte[] writeBuf = new byte[MAXPACKETSIZE];

            // Copies exactly the field width from the helper's result, so the helper must return
            // at least that many bytes; USB_DATA results match these widths.
            Array.Copy(GetModel(PackageType.USB_DATA, ParamType.MODEL, _dev_model), 0, writeBuf, counter, MODEL_SIZE);
            counter += MODEL_SIZE;

            Array.Copy(GetVersion(PackageType.USB_DATA, ParamType.VERSION, _dev_version), 0, writeBuf, counter, VERSION_SIZE);
            counter += VERSION_SIZE;

            Array.Copy(GetMode(PackageType.USB_DATA, ParamType.MODE, _mode), 0, writeBuf, counter, MODE_SIZE);
            counter += MODE_SIZE;

            Array.Copy(GetConfig(PackageType.USB_DATA, ParamType.CONFIG, _config), 0, writeBuf, counter, CONFIG_SIZE);
            counter += CONFIG_SIZE;

            Array.Copy(GetDelay(PackageType.USB_DATA, ParamType.DELAY_SYS, _delay_sys.DmtValue), 0, writeBuf, counter, DELAY_SIZE);
            counter += DELAY_SIZE;

            Array.Copy(GetDelay(PackageType.USB_DATA, ParamType.DELAY_SUB, _delay_sub.DmtValue), 0, writeBuf, counter, DELAY_SIZE);
            counter += DELAY_SIZE;

            Array.Copy(GetDelay(PackageType.USB_DATA, ParamType.DELAY_SAT, _delay_sat.DmtValue), 0, writeBuf, counter, DELAY_SIZE);
            counter += DELAY_SIZE;

            Array.Copy(GetVolume(PackageType.USB_DATA, ParamType.VOLUME_SYS, _volume_sys), 0, writeBuf, counter, VOLUME_SIZE);
            counter += VOLUME_SIZE;

            Array.Copy(GetVolume(PackageType.USB_DATA, ParamType.VOLUME_SUB, _volume_sub), 0, writeBuf, counter, VOLUME_SIZE);
            counter += VOLUME_SIZE;

            Array.Copy(GetVolume(PackageType.USB_DATA, ParamType.VOLUME_SAT, _volume_sat), 0, writeBuf, counter, VOLUME_SIZE);
            counter += VOLUME_SIZE;

            // Each 7-byte EQ band follows the last volume, starting at offset 13 and ending at 47.
            Array.Copy(GetEQ(PackageType.USB_DATA, ParamType.EQ1, _filters[0]), 0, writeBuf, counter, EQ_SIZE);
            counter += EQ_SIZE;

            Array.Copy(GetEQ(PackageType.USB_DATA, ParamType.EQ2, _filters[1]), 0, writeBuf, counter, EQ_SIZE);
            counter += EQ_SIZE;

            Array.Copy(GetEQ(PackageType.USB_DATA, ParamType.EQ3, _filters[2]), 0, writeBuf, counter, EQ_SIZE);
            counter += EQ_SIZE;

            Array.Copy(GetEQ(PackageType.USB_DATA, ParamType.EQ4, _filters[3]), 0, writeBuf, counter, EQ_SIZE);
            counter += EQ_SIZE;

            Array.Copy(GetEQ(PackageType.USB_DATA, ParamType.EQ5, _filters[4]), 0, writeBuf, counter, EQ_SIZE);
            counter += EQ_SIZE;

            // Trims to the bytes actually written (48), leaving the unused scratch tail out of the
            // result.
            byte[] tmp = new byte[counter];
            Array.Copy(writeBuf, 0, tmp, 0, counter);

            return tmp;
        }

        /// <summary>
        /// Returns 35 entries: 10 single values, then 5 per EQ band in state, type, boost, freq, Q
        /// order. Pink noise and input source are not included. SetPresetParams accepts this array
        /// back.
        /// </summary>
        public PresetParam[] GetPresetParam()
        {
            return new PresetParam[]
            {
                new PresetParam(ParamType.MODEL, SubParamType.NO, (int)_dev_model),
                new PresetParam(ParamType.VERSION, SubParamType.NO, _dev_version),
                new PresetParam(ParamType.MODE, SubParamType.NO, _mode),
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
        }

        /// <summary>
        /// Applies entries in array order, so a later entry for the same parameter overwrites an
        /// earlier one. Unknown parameter or sub-parameter types are skipped. Scalars are written
        /// to backing fields, bypassing setters and send flags.
        /// </summary>
        public void SetPresetParams(PresetParam[] preset)
        {
            // The loop reads preset as given; a null array throws before anything changes, while
            // an empty one changes nothing.
            foreach(PresetParam pm in preset)
            {
                // SYS
                if (pm.Param == ParamType.MODEL)
                {
                    // Values come as doubles; the int casts truncate toward zero, so 2.9 becomes 2
                    // before the enum cast.
                    _dev_model = (ModelType)((int)pm.Value);
                }
                else if (pm.Param == ParamType.VERSION)
                {
                    _dev_version = pm.Value;
                }
                else if (pm.Param == ParamType.MODE)
                {
                    _mode = (int)pm.Value;
                }
                else if (pm.Param == ParamType.CONFIG)
                {
                    _config = (int)pm.Value;
                }
                else if (pm.Param == ParamType.DELAY_SYS)
                {
                    // Delays are set on the child control itself; whether that raises ValueChanged
                    // depends on the control, but in the constructors no handler is attached yet.
                    _delay_sys.DmtValue = (float)pm.Value;
                }
                else if (pm.Param == ParamType.DELAY_SUB)
                {
                    _delay_sub.DmtValue = (float)pm.Value;
                }
                else if (pm.Param == ParamType.DELAY_SAT)
                {
                    _delay_sat.DmtValue = (float)pm.Value;
                }
                else if (pm.Param == ParamType.VOLUME_SYS)
                {
                    _volume_sys = pm.Value;
                }
                else if (pm.Param == ParamType.VOLUME_SUB)
                {
                    _volume_sub = pm.Value;
                }
                else if (pm.Param == ParamType.VOLUME_SAT)
                {
                    _volume_sat = pm.Value;
                }
                else if (pm.Param == ParamType.EQ1)
                {
                    // Filter properties are assigned one at a time, so a partial preset can change
                    // a single field of a band and leave the rest.
                    if (pm.SubParam == SubParamType.EQ_STATE)
                    {
                        _filters[0].State = (FilterState)((int)pm.Value);
                    }
                    else if (pm.SubParam == SubParamType.EQ_TYPE)
                    {
                        _filters[0].Type = (int)pm.Value;
                    }
                    else if (pm.SubParam == SubParamType.EQ_BOOST)
                    {
                        _filters[0].Boost = (float)pm.Value;
                    }
                    else if (pm.SubParam == SubParamType.EQ_FREQ)
                    {
                        _filters[0].Freq = (int)pm.Value;
                    }
                    else if (pm.SubParam == SubParamType.EQ_Q)
                    {
                        _filters[0].Q = (float)pm.Value;
                    }
                }
                else if (pm.Param == ParamType.EQ2)
                {
                    if (pm.SubParam == SubParamType.EQ_STATE)
                    {
                        _filters[1].State = (FilterState)((int)pm.Value);
                    }
                    else if (pm.SubParam == SubParamType.EQ_TYPE)
                    {
                        _filters[1].Type = (int)pm.Value;
                    }
                    else if (pm.SubParam == SubParamType.EQ_BOOST)
                    {
                        _filters[1].Boost = (float)pm.Value;
                    }
                    else if (pm.SubParam == SubParamType.EQ_FREQ)
                    {
                        _filters[1].Freq = (int)pm.Value;
                    }
                    else if (pm.SubParam == SubParamType.EQ_Q)
                    {
                        _filters[1].Q = (float)pm.Value;
                    }
                }
                else if (pm.Param == ParamType.EQ3)
                {
                    if (pm.SubParam == SubParamType.EQ_STATE)
                    {
                        _filters[2].State = (FilterState)((int)pm.Value);
                    }
                    else if (pm.SubParam == SubParamType.EQ_TYPE)
                    {
                        _filters[2].Type = (int)pm.Value;
                    }
                    else if (pm.SubParam == SubParamType.EQ_BOOST)
                    {
                        _filters[2].Boost = (float)pm.Value;
                    }
                    else if (pm.SubParam == SubParamType.EQ_FREQ)
                    {
                        _filters[2].Freq = (int)pm.Value;
                    }
                    else if (pm.SubParam == SubParamType.EQ_Q)
                    {
                        _filters[2].Q = (float)pm.Value;
                    }
                }
                else if (pm.Param == ParamType.EQ4)
                {
                    if (pm.SubParam == SubParamType.EQ_STATE)
                    {
                        _filters[3].State = (FilterState)((int)pm.Value);
                    }
                    else if (pm.SubParam == SubParamType.EQ_TYPE)
                    {
                        _filters[3].Type = (int)pm.Value;
                    }
                    else if (pm.SubParam == SubParamType.EQ_BOOST)
                    {
                        _filters[3].Boost = (float)pm.Value;
                    }
                    else if (pm.SubParam == SubParamType.EQ_FREQ)
                    {
                        _filters[3].Freq = (int)pm.Value;
                    }
                    else if (pm.SubParam == SubParamType.EQ_Q)
                    {
                        _filters[3].Q = (float)pm.Value;
                    }
                }
                else if (pm.Param == ParamType.EQ5)
                {
                    if (pm.SubParam == SubParamType.EQ_STATE)
                    {
                        _filters[4].State = (FilterState)((int)pm.Value);
                    }
                    else if (pm.SubParam == SubParamType.EQ_TYPE)
                    {
                        _filters[4].Type = (int)pm.Value;
                    }
                    else if (pm.SubParam == SubParamType.EQ_BOOST)
                    {
                        _filters[4].Boost = (float)pm.Value;
                    }
                    else if (pm.SubParam == SubParamType.EQ_FREQ)
                    {
                        _filters[4].Freq = (int)pm.Value;
                    }
                    else if (pm.SubParam == SubParamType.EQ_Q)
                    {
                        _filters[4].Q = (float)pm.Value;
                    }
                }
            }
        }

        /// <summary>
        /// Returns at most one command packet per call, or null when nothing is pending. The first
        /// raised flag wins in this order: delays SYS, SAT, SUB, EQ1 to EQ5, volumes SYS, SAT, SUB,
        /// mode, config, pink noise. A caller that wants all pending edits must call repeatedly
        /// until null.
        /// </summary>
        public byte[] CheckParameters()
        {
            // The flag is cleared before the packet is built, so a change made after this call
            // raises it again and is sent on a later call.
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

            // Volume packets are 3 bytes: parameter byte, then the signed value in tenths, high
            // byte first.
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
                return GetMode(PackageType.USB_PARAM, ParamType.MODE, _mode);
            }

            if (_configChanged)
            {
                _configChanged = false;
                return GetConfig(PackageType.USB_PARAM, ParamType.CONFIG, _config);
            }

            // A pink-noise packet is 2 bytes and carries the level in whole units, not tenths like
            // the other values.
            if (_pinknoiseChanged)
            {
                _pinknoiseChanged = false;
                return GetPinkNoise(PackageType.USB_PARAM, ParamType.PINKNOISE, _pinknoise);
            }

            // null means every flag was clear; it is not an empty array.
            return null;
        }

        /// <summary>
        /// Each Get* helper follows one pattern: USB_PARAM puts the parameter byte in front of the
        /// value bytes, and any other package type returns the value bytes alone.
        /// </summary>
        byte[] GetModel(PackageType package, ParamType param, ModelType model)
        {
            byte[] writeBuf;
            if (package == PackageType.USB_PARAM)
            {
                writeBuf = new byte[] { (byte)param, (byte)model };
            }
            else
            {
                writeBuf = new byte[] { (byte)model };
            }

            return writeBuf;
        }
        /// <summary>
        /// Sends the version in tenths: 1.0 gives 10, and SetVersion divides by 10 again. There is
        /// no rounding, so the cast drops any fraction after scaling.
        /// </summary>
        byte[] GetVersion(PackageType package, ParamType param, double ver)
        {
            byte val = (byte)(ver * 10);

            byte[] writeBuf;
            if (package == PackageType.USB_PARAM)
            {
                writeBuf = new byte[] { (byte)param, val };
            }
            else
            {
                writeBuf = new byte[] { val };
            }

            return writeBuf;
        }
        /// <summary>
        /// Encodes a volume as 16-bit two's complement in tenths, high byte first; SetVolume
        /// reverses it.
        /// </summary>
        byte[] GetVolume(PackageType package, ParamType param, double volume)
        {
            // Rounds to one decimal, scales by 10 and truncates. 6.5 gives 65, or 0x00 0x41. -6.5
            // gives -65, whose low 16 bits are 0xFF 0xBF.
            int vol = (int)(Math.Round(volume, 1) * 10);
            byte hi_vol = (byte)((vol & 0xFF00) >> 8);
            byte lo_vol = (byte)(vol & 0xFF);

            byte[] writeBuf;
            if (package == PackageType.USB_PARAM)
            {
                writeBuf = new byte[] { (byte)param, hi_vol, lo_vol };
            }
            else
            {
                writeBuf = new byte[] { hi_vol, lo_vol };
            }

            return writeBuf;
        }
        /// <summary>
        /// One byte in tenths: 2.5 gives 25. Only values that scale to 0 through 255 survive the
        /// byte cast intact.
        /// </summary>
        byte[] GetDelay(PackageType package, ParamType param, double delay)
        {
            byte val = (byte)(Math.Round(delay, 1) * 10);

            byte[] writeBuf;
            if (package == PackageType.USB_PARAM)
            {
                writeBuf = new byte[] { (byte)param, val };
            }
            else
            {
                writeBuf = new byte[] { val };
            }
            return writeBuf;
        }
        /// <summary>
        /// Sends only the low byte of mode; GetConfig does the same for config.
        /// </summary>
        byte[] GetMode(PackageType package, ParamType param, int mode)
        {
            byte val = (byte)mode;

            byte[] writeBuf;
            if (package == PackageType.USB_PARAM)
            {
                writeBuf = new byte[] { (byte)param, val };
            }
            else
            {
                writeBuf = new byte[] { val };
            }
            return writeBuf;
        }
        byte[] GetConfig(PackageType package, ParamType param, int config)
        {
            byte val = (byte)config;
            byte[] writeBuf;
            if (package == PackageType.USB_PARAM)
            {
                writeBuf = new byte[] { (byte)param, val };
            }
            else
            {
                writeBuf = new byte[] { val };
            }
            return writeBuf;
        }
        /// <summary>
        /// Packs a band as state, type, frequency (2 bytes), boost (2 bytes, tenths, signed) and Q
        /// (1 byte, tenths). This matches the offsets SetAllParam reads.
        /// </summary>
        byte[] GetEQ(PackageType package, ParamType param, IFilter filter)
        {
            // Boost uses the same tenths scheme as volume: -3.0 gives -30, sent as 0xFF 0xE2 and
            // read back as -3.0 through the short cast in SetEQ_Boost.
            int boost = (int)(Math.Round(filter.Boost, 1) * 10);
            byte state = (byte)filter.State;
            byte type = (byte)(filter.Type);
            // Frequency is sent unscaled and unsigned: 5000 is 0x1388, giving high 0x13 and low
            // 0x88.
            byte hi_freq = (byte)((filter.Freq & 0xFF00) >> 8);
            byte lo_freq = (byte)(filter.Freq & 0xFF);
            byte hi_boost = (byte)((boost & 0xFF00) >> 8);
            byte lo_boost = (byte)(boost & 0xFF);
            // Q in tenths fits one byte: Q 1.0 gives 10 and SetEQ_Q divides by 10 again.
            byte bw = (byte)(Math.Round(filter.Q, 1) * 10);

            byte[] writeBuf;
            if (package == PackageType.USB_PARAM)
            {
                // This 8-byte form is only for single commands; the 7-byte form is what
                // GetAllParam copies.
                writeBuf = new byte[] { (byte)param, state, type, hi_freq, lo_freq, hi_boost, lo_boost, bw };
            }
            else
            {
                writeBuf = new byte[] { state, type, hi_freq, lo_freq, hi_boost, lo_boost, bw };
            }
            return writeBuf;
        }
        /// <summary>
        /// Unlike the other helpers there is no scaling by 10. The level is rounded to one decimal
        /// and the int cast then keeps whole units only, so -49.7 becomes -49.
        /// </summary>
        byte[] GetPinkNoise(PackageType package, ParamType param, double value)
        {
            // A negative int wraps on the byte cast in an unchecked context: -50 becomes 0xCE.
            byte val = (byte)(int)Math.Round(value,1);
            byte[] writeBuf;
            if (package == PackageType.USB_PARAM)
            {
                writeBuf = new byte[] { (byte)param, val };
            }
            else
            {
                writeBuf = new byte[] { val };
            }
            return writeBuf;
        }

        //===========================================================================================================

        ModelType SetModel(byte[] Buf, int counter)
        {
            // Each Set* reader returns the value at Buf[counter] onward and never moves counter
            // itself; SetAllParam advances it.
            return (ModelType)(Buf[counter]);
        }
        /// <summary>
        /// Reverses GetVersion: byte 10 gives 1.0.
        /// </summary>
        double SetVersion(byte[] Buf, int counter)
        {
            return Buf[counter] / 10.0;
        }
        /// <summary>
        /// Reads two bytes, high first, and reverses GetVolume.
        /// </summary>
        double SetVolume(byte[] Buf, int counter)
        {
            byte lo_gain = Buf[counter + 1];
            byte hi_gain = Buf[counter];
            // The short cast restores the sign: 0xFF 0xBF forms 0xFFBF, which is -65, and the
            // method returns -6.5.
            short vol = (short)(((hi_gain) << 8) | lo_gain);
            return vol / 10.0;
        }
        /// <summary>
        /// Reverses GetDelay: byte 25 gives 2.5. The result is never negative and never above 25.5.
        /// </summary>
        float SetDelay(byte[] Buf, int counter)
        {
            return Buf[counter] / 10.0f;
        }
        int SetMode(byte[] Buf, int counter)
        {
            return Buf[counter];
        }
        int SetConfig(byte[] Buf, int counter)
        {
            return Buf[counter];
        }
        FilterState SetEQ_State(byte[] Buf, int counter)
        {
            return (FilterState)Buf[counter];
        }
        int SetEQ_Type(byte[] Buf, int counter)
        {
            return Buf[counter];
        }
        /// <summary>
        /// No short cast here, so frequencies read back as 0 to 65535: 0x13 0x88 gives 5000.
        /// </summary>
        int SetEQ_Freq(byte[] Buf, int counter)
        {
            byte hi_freq = Buf[counter];
            byte lo_freq = Buf[counter + 1];
            return (hi_freq << 8) | lo_freq;
        }
        /// <summary>
        /// Signed like volume: 0xFF 0xE2 forms -30 through the short cast, giving -3.0.
        /// </summary>
        float SetEQ_Boost(byte[] Buf, int counter)
        {
            byte hi_boost = Buf[counter];
            byte lo_boost = Buf[counter + 1];
            return (short)((hi_boost << 8) | lo_boost) / 10.0f;
        }
        /// <summary>
        /// Reverses the Q byte of GetEQ: 10 gives 1.0.
        /// </summary>
        float SetEQ_Q(byte[] Buf, int counter)
        {
            return Buf[counter] / 10.0f;
        }
        //===========================================================================================================
        #region ValueChanged

        void _delay_sys_ValueChanged(object sender, System.Windows.RoutedPropertyChangedEventArgs<float> e)
        {
            // Delay and EQ handlers raise both the matching send flag and isChanged. The event
            // arguments are not read; CheckParameters reads the current value from the control
            // when it builds the packet.
            _delay_sysChanged = true;
            isChanged = true;
        }
        void _delay_sat_ValueChanged(object sender, System.Windows.RoutedPropertyChangedEventArgs<float> e)
        {
            _delay_satChanged = true;
            isChanged = true;
        }
        void _delay_sub_ValueChanged(object sender, System.Windows.RoutedPropertyChangedEventArgs<float> e)
        {
            _delay_subChanged = true;
            isChanged = true;
        }

        void PEQ1_AudioFilterChanged(object sender, AudioFilterChangedEventArgs e)
        {
            // Raised for any change on band 1; the whole 8-byte band packet is sent, whichever
            // field changed.
            _peq1Changed = true;
            isChanged = true;
        }
        void PEQ2_AudioFilterChanged(object sender, AudioFilterChangedEventArgs e)
        {
            _peq2Changed = true;
            isChanged = true;
        }
        void PEQ3_AudioFilterChanged(object sender, AudioFilterChangedEventArgs e)
        {
            _peq3Changed = true;
            isChanged = true;
        }
        void PEQ4_AudioFilterChanged(object sender, AudioFilterChangedEventArgs e)
        {
            _peq4Changed = true;
            isChanged = true;
        }
        void PEQ5_AudioFilterChanged(object sender, AudioFilterChangedEventArgs e)
        {
            _peq5Changed = true;
            isChanged = true;
        }

        /// <summary>
        /// Volume, pink-noise, config and mode hooks raise only their send flag and leave isChanged
        /// unchanged. They are virtual, so a subclass override that skips the flag would stop these
        /// values from being sent.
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
        /// <summary>
        /// Only two input values react: InputSourceType.ANALOG and the literal 1. Any other value
        /// changes InputSource but leaves the panels and pink noise as they were.
        /// </summary>
        protected virtual void OnInputSourceChanged()
        {
            if (_input_source == (int)InputSourceType.ANALOG)
            {
                MasterGainPanel = Visibility.Visible;
                PinkNoisePanel = Visibility.Hidden;
                // Goes through the setter so listeners are notified; the setter skips the flag
                // when the level already equals PINKNOISE_MIN.
                PinkNoise = PINKNOISE_MIN;
                // Raised again explicitly so the level is still sent when the setter returned
                // early on an equal value.
                _pinknoiseChanged = true;
            }
            else if (_input_source == 1)
            {
                MasterGainPanel = Visibility.Hidden;
                PinkNoisePanel = Visibility.Visible;
                // One above the minimum, -49 here; like the analog branch, the flag below makes
                // sure it is sent even if unchanged.
                PinkNoise = PINKNOISE_MIN + 1;
                _pinknoiseChanged = true;
            }
        }
        /// <summary>
        /// Raises the config flag; CheckParameters then sends config as a 2-byte packet.
        /// </summary>
        protected virtual void OnConfigChanged()
        {
            _configChanged = true;
        }
        protected virtual void OnModeChanged()
        {
            _modeChanged = true;
        }
        #endregion
    }
}
