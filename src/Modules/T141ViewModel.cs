/*
 * Holds the editable state of a T141 device and converts it to and from byte packets: model,
 * version, mode, configuration, three delays, three volumes, five parametric EQ bands, input
 * source and pink noise level. State comes in from a device buffer through SetAllParam or from a
 * preset array through SetPresetParams. It goes out as one untagged USB_DATA block from
 * GetAllParam, as a preset array from GetPresetParam, or as single tagged USB_PARAM packets from
 * CheckParameters. Property setters and the delay and filter event handlers raise per-parameter
 * dirty flags, which CheckParameters drains one at a time. The private Get helpers encode and the
 * Set helpers decode the same fixed-point fields at matching offsets.
 */
using Caliburn.Micro;
using ParkAudio.Audio.Components;
using ParkAudio.Audio.Components.ViewModels;
using System;
using System.Collections.Generic;
using System.Windows;
using SolveVio.Enums;

namespace SolveVio.Modules
{
    /// <summary>
    /// Derives from Caliburn.Micro's PropertyChangedBase, so a public setter that calls
    /// NotifyOfPropertyChange updates bound views. All three constructors attach the filter and
    /// delay handlers only after the state is loaded, so loading during construction marks nothing
    /// as pending.
    /// </summary>
    public class T141ViewModel : PropertyChangedBase
    {
        #region Constants
        /// <summary>
        /// Size of the scratch buffer that GetAllParam fills before trimming. The full block holds
        /// 4 single-byte header fields, 3 delays, 3 two-byte volumes and 5 seven-byte bands: 4 + 3
        /// + 6 + 35 = 48 bytes.
        /// </summary>
        private const int MAXPACKETSIZE = 60;

        /// <summary>
        /// Device version : 1 Byte 
        /// </summary>
        private const int VERSION_SIZE = 1;

        /// <summary>
        /// Device model : 1 Byte 
        /// </summary>
        private const int MODEL_SIZE = 1;

        /// <summary>
        /// Device mode : 1 Byte 
        /// </summary>
        private const int MODE_SIZE = 1;

        /// <summary>
        /// Device Configuration : 1 Byte 
        /// </summary>
        private const int CONFIG_SIZE = 1;

        /// <summary>
        /// Time Delay : 1 Byte
        /// </summary>
        private const int DELAY_SIZE = 1;

        /// <summary>
        /// Volume : 2 Bytes 
        /// </summary>
        private const int VOLUME_SIZE = 2;

        /// <summary>
        /// PEQ : 7 Bytes
        /// </summary>
        private const int EQ_SIZE = 7;

        /// <summary>
        /// Lowest pink noise level. It is the startup value of _pinknoise and the level
        /// OnInputSourceChanged sets for the analog input; input source 1 gets one step above it.
        /// </summary>
        private const int PINKNOISE_MIN = -50;
        #endregion /Constants

        #region Class variables

        /// <summary>
        /// Backing field of isChanged. Only the delay and PEQ handlers set it; the volume, mode,
        /// config and pink noise setters raise only their own flags.
        /// </summary>
        private bool _isChanged;

        /// <summary>
        /// One dirty flag per parameter that CheckParameters can send. Each is set by a property
        /// setter or event handler and cleared by CheckParameters just before it returns that
        /// parameter's packet.
        /// </summary>
        private bool _volume_sysChanged;
        private bool _volume_satChanged;
        private bool _volume_subChanged;

        private bool _delay_sysChanged;
        private bool _delay_satChanged;
        private bool _delay_subChanged;
        private bool _configChanged;
        private bool _modeChanged;

        private bool _peq1Changed;
        private bool _peq2Changed;
        private bool _peq3Changed;
        private bool _peq4Changed;
        private bool _peq5Changed;

        private bool _pinknoiseChanged;

        /// <summary>
        /// These defaults stand when the parameterless constructor is used. The buffer constructor
        /// always overwrites them, and the preset constructor does so only if the preset carries
        /// MODEL or VERSION entries.
        /// </summary>
        private ModelType _dev_model = ModelType.T141;
        private double _dev_version = 1.0;
        private int _config;
        private int _mode;

        private double _volume_sys;
        private double _volume_sat;
        private double _volume_sub;

        /// <summary>
        /// Starts at PINKNOISE_MIN rather than zero, so the PinkNoise setter's equality check
        /// ignores a first assignment of PINKNOISE_MIN.
        /// </summary>
        private double _pinknoise = PINKNOISE_MIN;

        /// <summary>
        /// Each constructor creates these delay editors before SetAllParam or SetPresetParams runs,
        /// because both write DmtValue on them.
        /// </summary>
        private DelayViewModel _delay_sys;
        private DelayViewModel _delay_sat;
        private DelayViewModel _delay_sub;

        /// <summary>
        /// Its Filters property is pointed at _filters in each constructor, once the list holds its
        /// five bands.
        /// </summary>
        private ChannelViewModel _channel;

        /// <summary>
        /// The five PEQ bands, mapped to EQ1 to EQ5 in index order. GetAllParam, GetPresetParam,
        /// SetPresetParams and CheckParameters index it as 0 to 4, so it must hold at least five
        /// entries whenever they run.
        /// </summary>
        private List<IFilter> _filters;

        /// <summary>
        /// Part of no packet. Changing it only switches panels and resets the pink noise level
        /// through OnInputSourceChanged.
        /// </summary>
        private int _input_source;
        private Visibility _master_gain_panel;
        /// <summary>
        /// The pink noise panel starts hidden. MasterGainPanel has no initializer, so it starts as
        /// Visible, the default value of the WPF Visibility enum.
        /// </summary>
        private Visibility _pinknoise_panel = Visibility.Hidden;
        #endregion /Class variables

        #region Properties

        /// <summary>
        /// Writes and notifies but raises no dirty flag, so the model travels only in the full
        /// block and in presets.
        /// </summary>
        public ModelType Model
        {
            get { return _dev_model; }
            set
            {
                _dev_model = value;
                NotifyOfPropertyChange(() => Model);
            }
        }

        /// <summary>
        /// Like Model, the version goes only into full blocks and presets. It is encoded in tenths,
        /// so 1.0 is sent as 10.
        /// </summary>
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
        /// Set to true by the delay and PEQ handlers. Resetting it to false is left to callers.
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
        /// Unlike the other value setters, this one has no equality guard. Assigning the current
        /// value still queues a VOLUME_SYS packet through OnVolumeSYSChanged.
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
        /// An equal value returns early, with no flag and no notification. The flag is set before
        /// the notification goes out.
        /// </summary>
        public double VolumeSUB
        {
            get { return _volume_sub; }
            set
            {
                if (_volume_sub == value)
                    return;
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
                if (_volume_sat == value)
                    return;
                _volume_sat = value;
                OnVolumeSATChanged();
                NotifyOfPropertyChange(() => VolumeSAT);
            }
        }

        /// <summary>
        /// A new level queues a PINKNOISE packet. The level is sent only by CheckParameters and
        /// appears in neither the full block nor the presets.
        /// </summary>
        public double PinkNoise
        {
            get { return _pinknoise; }
            set
            {
                if (_pinknoise == value)
                    return;
                _pinknoise = value;
                OnPinkNoiseChanged();
                NotifyOfPropertyChange(() => PinkNoise);
            }
        }

        /// <summary>
        /// Read-only, because the ValueChanged handlers are attached to these exact delay
        /// instances; replacing an instance would leave its edits unflagged.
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
        /// Mode and Config follow the same pattern: an equality guard, then a flag for
        /// CheckParameters, then a notification.
        /// </summary>
        public int Mode
        {
            get { return _mode; }
            set
            {
                if (_mode == value)
                    return;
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
                if (_config == value)
                    return;
                _config = value;
                OnConfigChanged();
                NotifyOfPropertyChange(() => Config);
            }
        }

        /// <summary>
        /// Drives the panel switch in OnInputSourceChanged. Because equal values do nothing,
        /// selecting the source that is already active does not reset pink noise.
        /// </summary>
        public int InputSource
        {
            get { return _input_source; }
            set
            {
                if (_input_source == value)
                    return;
                _input_source = value;
                OnInputSourceChanged();
                NotifyOfPropertyChange(() => InputSource);
            }
        }

        /// <summary>
        /// Plain view state with no dirty flag; OnInputSourceChanged sets it together with
        /// PinkNoisePanel.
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
        #endregion /Properties

        #region Constructors
        //affects default values
        public T141ViewModel()
        {
            //init filter list
            _filters = new List<IFilter>
            {
                new FilterViewModel(FilterState.FilterON, (int)EqType.PEQ, 50, 0, 1),
                new FilterViewModel(FilterState.FilterON, (int)EqType.PEQ, 100, 0, 1),
                new FilterViewModel(FilterState.FilterON, (int)EqType.PEQ, 500, 0, 1),
                new FilterViewModel(FilterState.FilterON, (int)EqType.PEQ, 2000, 0, 1),
                new FilterViewModel(FilterState.FilterON, (int)EqType.PEQ, 5000, 0, 1),
            };

            //init io channels
            _channel = new ChannelViewModel();
            // The channel receives the list only after it holds the five default bands, built in
            // the argument order SetAllParam uses: state, type, frequency, boost, Q.
            _channel.Filters = _filters;
            _channel.Name = "Channel";

            //subscribe to filter events
            _filters[0].AudioFilterChanged += PEQ1_AudioFilterChanged;
            // Each band gets its own handler, so CheckParameters can resend only the band that was
            // edited.
            _filters[1].AudioFilterChanged += PEQ2_AudioFilterChanged;
            _filters[2].AudioFilterChanged += PEQ3_AudioFilterChanged;
            _filters[3].AudioFilterChanged += PEQ4_AudioFilterChanged;
            _filters[4].AudioFilterChanged += PEQ5_AudioFilterChanged;

            //init delay filters
            _delay_sys = new DelayViewModel("SYS", 0, 7);
            _delay_sat = new DelayViewModel("SAT", 0, 2);
            _delay_sub = new DelayViewModel("SUB", 0, 2);

            //delay methods subscribe
            _delay_sys.ValueChanged += _delay_sys_ValueChanged;
            // Like the bands, each delay has a separate handler, so a change to one delay flags
            // only that delay.
            _delay_sat.ValueChanged += _delay_sat_ValueChanged;
            _delay_sub.ValueChanged += _delay_sub_ValueChanged;
        }

        /// <summary>
        /// Builds the state from a device buffer laid out as GetAllParam writes it. The delays and
        /// the channel must exist before SetAllParam, which writes DmtValue on the delays. Handlers
        /// are attached afterwards, so values read from the buffer raise no pending flags. A buffer
        /// shorter than 48 bytes makes the reads throw IndexOutOfRangeException.
        /// </summary>
        public T141ViewModel(byte[] buffer)
        {
            _delay_sys = new DelayViewModel("SYS", 0, 7);
            _delay_sat = new DelayViewModel("SAT", 0, 2);
            _delay_sub = new DelayViewModel("SUB", 0, 2);
            // SetAllParam fills it with the five bands read from the buffer. They
            // must sit at indices 0 to 4 before the handlers below are attached.
            _filters = new List<IFilter>();
            _channel = new ChannelViewModel();
            SetAllParam(buffer);
            _channel.Filters = _filters;
            // Attached after SetAllParam so they bind to the band objects it just created.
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
        /// Builds the defaults first and then overlays the preset, so any parameter the preset
        /// lacks keeps its default. Those defaults are the five bands at 50, 100, 500, 2000 and
        /// 5000 with the other band arguments as in the parameterless constructor, and the field
        /// initializers for everything else. The bands must exist before SetPresetParams, because
        /// it writes into _filters[0] to _filters[4].
        /// </summary>
        public T141ViewModel(PresetParam[] preset)
        {
            _delay_sys = new DelayViewModel("SYS", 0, 7);
            _delay_sat = new DelayViewModel("SAT", 0, 2);
            _delay_sub = new DelayViewModel("SUB", 0, 2);
            _channel = new ChannelViewModel();
            _filters = new List<IFilter>
            {
                new FilterViewModel(FilterState.FilterON, (int)EqType.PEQ, 50, 0, 1),
                new FilterViewModel(FilterState.FilterON, (int)EqType.PEQ, 100, 0, 1),
                new FilterViewModel(FilterState.FilterON, (int)EqType.PEQ, 500, 0, 1),
                new FilterViewModel(FilterState.FilterON, (int)EqType.PEQ, 2000, 0, 1),
                new FilterViewModel(FilterState.FilterON, (int)EqType.PEQ, 5000, 0, 1),
            };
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
        #endregion /Constructors

        #region Class methods
        /// <summary>
        /// Decodes from offset 0 in a fixed order, advancing j by each field's size: model,
        /// version, mode, config, delay SYS, SUB, SAT, volume SYS, SUB, SAT, then five bands.
        /// GetAllParam writes in the same order. Backing fields are assigned directly, so mode,
        /// config and volume raise no notifications or dirty flags. For example, a byte of 0x0A at
        /// offset 1 gives version 1.0.
        /// </summary>
        public void SetAllParam(byte[] buffer)
        {
            int j = 0;
            _dev_model = SetModel(buffer, j);
            j += MODEL_SIZE;

            _dev_version = SetVersion(buffer, j);
            j += VERSION_SIZE;

            _mode = SetMode(buffer, j);
            j += MODE_SIZE;

            _config = SetConfig(buffer, j);
            j += CONFIG_SIZE;

            // On the wire the delays run SYS, SUB, SAT, which differs from the SYS, SAT, SUB order
            // that CheckParameters checks them in.
            _delay_sys.DmtValue = SetDelay(buffer, j);
            j += DELAY_SIZE;

            _delay_sub.DmtValue = SetDelay(buffer, j);
            j += DELAY_SIZE;

            _delay_sat.DmtValue = SetDelay(buffer, j);
            j += DELAY_SIZE;

            // Volumes take two bytes each from offset 7, so SYS, SUB and SAT sit at 7, 9 and 11,
            // and the first band starts at 13.
            _volume_sys = SetVolume(buffer, j);
            j += VOLUME_SIZE;

            _volume_sub = SetVolume(buffer, j);
            j += VOLUME_SIZE;

            _volume_sat = SetVolume(buffer, j);
            j += VOLUME_SIZE;

            // _filters is cleared first, so the bands land at indices 0 to 4. A band at offset j
            // holds state, type, frequency (2 bytes), boost (2 bytes) and Q.
            _filters.Clear();
            // A band at offset 13 with bytes 01 00 07 D0 FF DD 0A decodes as follows: state 1,
            // type 0, frequency 0x07D0 = 2000, boost (short)0xFFDD = -35 / 10 = -3.5, and Q 10 /
            // 10 = 1.0.
            _filters.Add(new FilterViewModel(SetEQ_State(buffer, j), SetEQ_Type(buffer, j+1), SetEQ_Freq(buffer, j+2), SetEQ_Boost(buffer, j+4), SetEQ_Q(buffer, j+6)));
            j += EQ_SIZE;
            _filters.Add(new FilterViewModel(SetEQ_State(buffer, j), SetEQ_Type(buffer, j + 1), SetEQ_Freq(buffer, j + 2), SetEQ_Boost(buffer, j + 4), SetEQ_Q(buffer, j + 6)));
            j += EQ_SIZE;
            _filters.Add(new FilterViewModel(SetEQ_State(buffer, j), SetEQ_Type(buffer, j + 1), SetEQ_Freq(buffer, j + 2), SetEQ_Boost(buffer, j + 4), SetEQ_Q(buffer, j + 6)));
            j += EQ_SIZE;
            _filters.Add(new FilterViewModel(SetEQ_State(buffer, j), SetEQ_Type(buffer, j + 1), SetEQ_Freq(buffer, j + 2), SetEQ_Boost(buffer, j + 4), SetEQ_Q(buffer, j + 6)));
            j += EQ_SIZE;
            _filters.Add(new FilterViewModel(SetEQ_State(buffer, j), SetEQ_Type(buffer, j + 1), SetEQ_Freq(buffer, j + 2), SetEQ_Boost(buffer, j + 4), SetEQ_Q(buffer, j + 6)));
            // After the last band j is 48, the full block length.
            j += EQ_SIZE;
        }

        /// <summary>
        /// Encodes the whole state as untagged USB_DATA fields. Each encoder's output is copied
        /// into a 60-byte scratch buffer at a running offset, and the buffer is then trimmed to the
        /// bytes written. Each Array.Copy takes exactly the field size, so it relies on the
        /// USB_DATA encoders returning no ParamType prefix; a tagged array would copy the tag in
        /// place of the value.
        /// </summary>
        public byte[] GetAllParam()
        {
            int counter = 0;
            //max packet
            byte[] buffer = new byte[MAXPACKETSIZE];

            // Model first and version second, matching the order SetAllParam reads; swapping
            // either side would shift every later field by one.
            Array.Copy(GetModel(PackageType.USB_DATA, ParamType.MODEL, _dev_model), 0, buffer, counter, MODEL_SIZE);
            counter += MODEL_SIZE;
            Array.Copy(GetVersion(PackageType.USB_DATA, ParamType.VERSION, _dev_version), 0, buffer, counter, VERSION_SIZE);
            counter += VERSION_SIZE;
            Array.Copy(GetMode(PackageType.USB_DATA, ParamType.MODE, _mode), 0, buffer, counter, MODE_SIZE);
            counter += MODE_SIZE;
            Array.Copy(GetConfig(PackageType.USB_DATA, ParamType.CONFIG, _config), 0, buffer, counter, CONFIG_SIZE);
            counter += CONFIG_SIZE;
            // Delays go out as SYS, SUB, SAT, the same order SetAllParam reads them.
            Array.Copy(GetDelay(PackageType.USB_DATA, ParamType.DELAY_SYS, _delay_sys.DmtValue), 0, buffer, counter, DELAY_SIZE);
            counter += DELAY_SIZE;
            Array.Copy(GetDelay(PackageType.USB_DATA, ParamType.DELAY_SUB, _delay_sub.DmtValue), 0, buffer, counter, DELAY_SIZE);
            counter += DELAY_SIZE;
            Array.Copy(GetDelay(PackageType.USB_DATA, ParamType.DELAY_SAT, _delay_sat.DmtValue), 0, buffer, counter, DELAY_SIZE);
            counter += DELAY_SIZE;
            Array.Copy(GetVolume(PackageType.USB_DATA, ParamType.VOLUME_SYS, _volume_sys), 0, buffer, counter, VOLUME_SIZE);
            counter += VOLUME_SIZE;
            Array.Copy(GetVolume(PackageType.USB_DATA, ParamType.VOLUME_SUB, _volume_sub), 0, buffer, counter, VOLUME_SIZE);
            counter += VOLUME_SIZE;
            Array.Copy(GetVolume(PackageType.USB_DATA, ParamType.VOLUME_SAT, _volume_sat), 0, buffer, counter, VOLUME_SIZE);
            counter += VOLUME_SIZE;
            // Bands are copied in index order. The EQ1 to EQ5 tags are passed but dropped, because
            // USB_DATA output carries no tag.
            Array.Copy(GetEQ(PackageType.USB_DATA, ParamType.EQ1, _filters[0]), 0, buffer, counter, EQ_SIZE);
            counter += EQ_SIZE;

            Array.Copy(GetEQ(PackageType.USB_DATA, ParamType.EQ2, _filters[1]), 0, buffer, counter, EQ_SIZE);
            counter += EQ_SIZE;

            Array.Copy(GetEQ(PackageType.USB_DATA, ParamType.EQ3, _filters[2]), 0, buffer, counter, EQ_SIZE);
            counter += EQ_SIZE;

            Array.Copy(GetEQ(PackageType.USB_DATA, ParamType.EQ4, _filters[3]), 0, buffer, counter, EQ_SIZE);
            counter += EQ_SIZE;

            Array.Copy(GetEQ(PackageType.USB_DATA, ParamType.EQ5, _filters[4]), 0, buffer, counter, EQ_SIZE);
            counter += EQ_SIZE;

            //get packet of exact len
            byte[] packet = new byte[counter];
            // counter ends at 48. SetAllParam restores the same values from this packet when each
            // value fits its field, up to the encoders' rounding and truncation.
            Array.Copy(buffer, 0, packet, 0, counter);
            return packet;
        }

        /// <summary>
        /// Returns a flat snapshot of 35 entries. The ten header, delay and volume fields each give
        /// one entry with SubParamType.NO. Each band gives five entries in the order state, type,
        /// boost, frequency, Q. SetPresetParams reads the same pairs; input source and pink noise
        /// are left out.
        /// </summary>
        public PresetParam[] GetPresetParam()
        {
            return new PresetParam[]
            {
                new PresetParam(ParamType.MODEL, SubParamType.NO, (double)_dev_model),
                new PresetParam(ParamType.VERSION, SubParamType.NO, _dev_version),
                new PresetParam(ParamType.MODE, SubParamType.NO, _mode),
                new PresetParam(ParamType.CONFIG, SubParamType.NO, _config),
                new PresetParam(ParamType.DELAY_SYS, SubParamType.NO, _delay_sys.DmtValue),
                new PresetParam(ParamType.DELAY_SUB, SubParamType.NO, _delay_sub.DmtValue),
                new PresetParam(ParamType.DELAY_SAT, SubParamType.NO, _delay_sat.DmtValue),
                new PresetParam(ParamType.VOLUME_SYS, SubParamType.NO, _volume_sys),
                new PresetParam(ParamType.VOLUME_SUB, SubParamType.NO, _volume_sub),
                new PresetParam(ParamType.VOLUME_SAT, SubParamType.NO, _volume_sat),
                new PresetParam(ParamType.EQ1, SubParamType.EQ_STATE, (double)_filters[0].State),
                new PresetParam(ParamType.EQ1, SubParamType.EQ_TYPE, _filters[0].Type),
                new PresetParam(ParamType.EQ1, SubParamType.EQ_BOOST, _filters[0].Boost),
                new PresetParam(ParamType.EQ1, SubParamType.EQ_FREQ, _filters[0].Freq),
                new PresetParam(ParamType.EQ1, SubParamType.EQ_Q, _filters[0].Q),
                new PresetParam(ParamType.EQ2, SubParamType.EQ_STATE, (double)_filters[1].State),
                new PresetParam(ParamType.EQ2, SubParamType.EQ_TYPE, _filters[1].Type),
                new PresetParam(ParamType.EQ2, SubParamType.EQ_BOOST, _filters[1].Boost),
                new PresetParam(ParamType.EQ2, SubParamType.EQ_FREQ, _filters[1].Freq),
                new PresetParam(ParamType.EQ2, SubParamType.EQ_Q, _filters[1].Q),
                new PresetParam(ParamType.EQ3, SubParamType.EQ_STATE, (double)_filters[2].State),
                new PresetParam(ParamType.EQ3, SubParamType.EQ_TYPE, _filters[2].Type),
                new PresetParam(ParamType.EQ3, SubParamType.EQ_BOOST, _filters[2].Boost),
                new PresetParam(ParamType.EQ3, SubParamType.EQ_FREQ, _filters[2].Freq),
                new PresetParam(ParamType.EQ3, SubParamType.EQ_Q, _filters[2].Q),
                new PresetParam(ParamType.EQ4, SubParamType.EQ_STATE, (double)_filters[3].State),
                new PresetParam(ParamType.EQ4, SubParamType.EQ_TYPE, _filters[3].Type),
                new PresetParam(ParamType.EQ4, SubParamType.EQ_BOOST, _filters[3].Boost),
                new PresetParam(ParamType.EQ4, SubParamType.EQ_FREQ, _filters[3].Freq),
                new PresetParam(ParamType.EQ4, SubParamType.EQ_Q, _filters[3].Q),
                new PresetParam(ParamType.EQ5, SubParamType.EQ_STATE, (double)_filters[4].State),
                new PresetParam(ParamType.EQ5, SubParamType.EQ_TYPE, _filters[4].Type),
                new PresetParam(ParamType.EQ5, SubParamType.EQ_BOOST, _filters[4].Boost),
                new PresetParam(ParamType.EQ5, SubParamType.EQ_FREQ, _filters[4].Freq),
                new PresetParam(ParamType.EQ5, SubParamType.EQ_Q, _filters[4].Q)
            };
        }

        /// <summary>
        /// Applies each entry by matching ParamType and, for bands, SubParamType; entries with
        /// other types are skipped. If a parameter appears twice, the later entry wins, and a null
        /// array throws at the foreach. Casting to int truncates toward zero, so 2000.9 becomes
        /// frequency 2000. Backing fields are written directly, so the mode, config and volume
        /// flags stay clear.
        /// </summary>
        public void SetPresetParams(PresetParam[] preset)
        {
            foreach (PresetParam param in preset)
            {
                if (param.Param == ParamType.MODEL)
                {
                    _dev_model = (ModelType)param.Value;
                }
                else if (param.Param == ParamType.VERSION)
                {
                    _dev_version = param.Value;
                }
                else if (param.Param == ParamType.MODE)
                {
                    _mode = (int)param.Value;
                }
                else if (param.Param == ParamType.CONFIG)
                {
                    _config = (int)param.Value;
                }
                else if (param.Param == ParamType.DELAY_SYS)
                {
                    _delay_sys.DmtValue = (float)param.Value;
                }
                else if (param.Param == ParamType.DELAY_SUB)
                {
                    _delay_sub.DmtValue = (float)param.Value;
                }
                else if (param.Param == ParamType.DELAY_SAT)
                {
                    _delay_sat.DmtValue = (float)param.Value;
                }
                else if (param.Param == ParamType.VOLUME_SYS)
                {
                    _volume_sys = param.Value;
                }
                else if (param.Param == ParamType.VOLUME_SUB)
                {
                    _volume_sub = param.Value;
                }
                else if (param.Param == ParamType.VOLUME_SAT)
                {
                    _volume_sat = param.Value;
                }
                else if (param.Param == ParamType.EQ1)
                {
                    // SubParam selects one property of the band; an unknown SubParam leaves the
                    // band unchanged.
                    if (param.SubParam == SubParamType.EQ_STATE)
                    {
                        _filters[0].State = (FilterState)param.Value;
                    }
                    else if (param.SubParam == SubParamType.EQ_TYPE)
                    {
                        _filters[0].Type = (int)param.Value;
                    }
                    else if (param.SubParam == SubParamType.EQ_BOOST)
                    {
                        _filters[0].Boost = (float)param.Value;
                    }
                    else if (param.SubParam == SubParamType.EQ_FREQ)
                    {
                        _filters[0].Freq = (int)param.Value;
                    }
                    else if (param.SubParam == SubParamType.EQ_Q)
                    {
                        _filters[0].Q = (float)param.Value;
                    }
                }
                else if (param.Param == ParamType.EQ2)
                {
                    if (param.SubParam == SubParamType.EQ_STATE)
                    {
                        _filters[1].State = (FilterState)param.Value;
                    }
                    else if (param.SubParam == SubParamType.EQ_TYPE)
                    {
                        _filters[1].Type = (int)param.Value;
                    }
                    else if (param.SubParam == SubParamType.EQ_BOOST)
                    {
                        _filters[1].Boost = (float)param.Value;
                    }
                    else if (param.SubParam == SubParamType.EQ_FREQ)
                    {
                        _filters[1].Freq = (int)param.Value;
                    }
                    else if (param.SubParam == SubParamType.EQ_Q)
                    {
                        _filters[1].Q = (float)param.Value;
                    }
                }
                else if (param.Param == ParamType.EQ3)
                {
                    if (param.SubParam == SubParamType.EQ_STATE)
                    {
                        _filters[2].State = (FilterState)param.Value;
                    }
                    else if (param.SubParam == SubParamType.EQ_TYPE)
                    {
                        _filters[2].Type = (int)param.Value;
                    }
                    else if (param.SubParam == SubParamType.EQ_BOOST)
                    {
                        _filters[2].Boost = (float)param.Value;
                    }
                    else if (param.SubParam == SubParamType.EQ_FREQ)
                    {
                        _filters[2].Freq = (int)param.Value;
                    }
                    else if (param.SubParam == SubParamType.EQ_Q)
                    {
                        _filters[2].Q = (float)param.Value;
                    }
                }
                else if (param.Param == ParamType.EQ4)
                {
                    if (param.SubParam == SubParamType.EQ_STATE)
                    {
                        _filters[3].State = (FilterState)param.Value;
                    }
                    else if (param.SubParam == SubParamType.EQ_TYPE)
                    {
                        _filters[3].Type = (int)param.Value;
                    }
                    else if (param.SubParam == SubParamType.EQ_BOOST)
                    {
                        _filters[3].Boost = (float)param.Value;
                    }
                    else if (param.SubParam == SubParamType.EQ_FREQ)
                    {
                        _filters[3].Freq = (int)param.Value;
                    }
                    else if (param.SubParam == SubParamType.EQ_Q)
                    {
                        _filters[3].Q = (float)param.Value;
                    }
                }
                else if (param.Param == ParamType.EQ5)
                {
                    if (param.SubParam == SubParamType.EQ_STATE)
                    {
                        _filters[4].State = (FilterState)param.Value;
                    }
                    else if (param.SubParam == SubParamType.EQ_TYPE)
                    {
                        _filters[4].Type = (int)param.Value;
                    }
                    else if (param.SubParam == SubParamType.EQ_BOOST)
                    {
                        _filters[4].Boost = (float)param.Value;
                    }
                    else if (param.SubParam == SubParamType.EQ_FREQ)
                    {
                        _filters[4].Freq = (int)param.Value;
                    }
                    else if (param.SubParam == SubParamType.EQ_Q)
                    {
                        _filters[4].Q = (float)param.Value;
                    }
                }
            }
        }

        /// <summary>
        /// Returns at most one tagged USB_PARAM packet per call. The first pending flag is cleared
        /// and its packet returned, checked in this order: delays SYS, SAT, SUB; bands 1 to 5;
        /// volumes SYS, SAT, SUB; mode; config; pink noise. Callers must poll until null to flush
        /// everything. After a band edit and a SUB volume change, for example, the first call
        /// returns the EQ packet and the second the volume packet.
        /// </summary>
        public byte[] CheckParameters()
        {
            if (_delay_sysChanged)
            {
                // The packet is built from the current value at call time. Several edits before
                // one poll therefore produce a single packet, and a later edit sets the flag
                // again.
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
                return GetMode(PackageType.USB_PARAM, ParamType.MODE, _mode);
            }
            if (_configChanged)
            {
                _configChanged = false;
                return GetConfig(PackageType.USB_PARAM, ParamType.CONFIG, _config);
            }
            if (_pinknoiseChanged)
            {
                _pinknoiseChanged = false;
                return GetPinkNoise(PackageType.USB_PARAM, ParamType.PINKNOISE, _pinknoise);
            }
            // null, not an empty array, means that no flag is set.
            return null;
        }
        #endregion /Class methods

        #region Get methods
        /// <summary>
        /// In each Get helper, USB_PARAM puts the ParamType byte first, and any other package type
        /// returns only the payload, which is the form GetAllParam relies on. The model is sent as
        /// the enum's raw value narrowed to one byte.
        /// </summary>
        byte[] GetModel(PackageType package, ParamType param, ModelType model)
        {
            byte[] buffer;

            if (package == PackageType.USB_PARAM)
            {
                buffer = new byte[] { (byte)param, (byte)model };
            }
            else
            {
                buffer = new byte[] { (byte)model };
            }
            return buffer;
        }

        /// <summary>
        /// The version travels in tenths and the cast truncates: 1.0 becomes 10 and 1.25 becomes
        /// 12.
        /// </summary>
        byte[] GetVersion(PackageType package, ParamType param, double ver)
        {
            byte version = (byte)(ver * 10);
            byte[] buffer;

            if (package == PackageType.USB_PARAM)
            {
                buffer = new byte[] { (byte)param, version };
            }
            else
            {
                buffer = new byte[] { version };
            }
            return buffer;
        }

        /// <summary>
        /// The volume is rounded to one decimal, scaled to tenths and split big-endian into two
        /// bytes. For -12.5 the scaled value is -125, which is 0xFF83 in 16 bits, so MSB is 0xFF
        /// and LSB 0x83. SetVolume's cast to short turns that back into -12.5.
        /// </summary>
        byte[] GetVolume(PackageType package, ParamType param, double volume)
        {
            int volume_tmp = (int)(Math.Round(volume, 1) * 10);
            byte volume_MSB = (byte)((volume_tmp & 0XFF00) >> 8);
            byte volume_LSB = (byte)(volume_tmp & 0X00FF);
            byte[] buffer;

            if (package == PackageType.USB_PARAM)
            {
                buffer = new byte[] { (byte)param, volume_MSB, volume_LSB };
            }
            else
            {
                buffer = new byte[] { volume_MSB, volume_LSB };
            }
            return buffer;
        }

        /// <summary>
        /// The delay is rounded to one decimal and sent as tenths in one byte, so 3.4 becomes 34;
        /// SetDelay divides by 10 to restore it.
        /// </summary>
        byte[] GetDelay(PackageType package, ParamType param, double delay)
        {
            byte delay_tmp = (byte)(Math.Round(delay, 1) * 10);
            byte[] buffer;

            if (package == PackageType.USB_PARAM)
            {
                buffer = new byte[] { (byte)param, delay_tmp };
            }
            else
            {
                buffer = new byte[] { delay_tmp };
            }
            return buffer;
        }

        /// <summary>
        /// Narrowed to one byte as it is; SetMode reads the byte back unchanged.
        /// </summary>
        byte[] GetMode(PackageType package, ParamType param, int mode)
        {
            byte buf = (byte)mode;
            byte[] buffer;

            if (package == PackageType.USB_PARAM)
            {
                buffer = new byte[] { (byte)param, buf };
            }
            else
            {
                buffer = new byte[] { buf };
            }
            return buffer;
        }
        
        /// <summary>
        /// Same one-byte form as GetMode, carrying the CONFIG tag in USB_PARAM packets.
        /// </summary>
        byte[] GetConfig(PackageType package, ParamType param, int config)
        {
            byte buf = (byte)config;
            byte[] buffer;

            if (package == PackageType.USB_PARAM)
            {
                buffer = new byte[] { (byte)param, buf };
            }
            else
            {
                buffer = new byte[] { buf };
            }
            return buffer;
        }

        /// <summary>
        /// A band is encoded as state, type, frequency (two bytes, big-endian), boost (tenths, two
        /// bytes) and Q (tenths, one byte). That makes seven bytes untagged and eight with the tag.
        /// For example, frequency 500 is 0x01F4, giving 0x01 0xF4; boost 6.0 gives 60 = 0x003C; Q
        /// 1.0 gives 10.
        /// </summary>
        byte[] GetEQ(PackageType package, ParamType param, IFilter filter)
        {
            int boost_tmp = (int)(Math.Round(filter.Boost, 1) * 10);
            byte state = (byte)filter.State;
            byte type = (byte)filter.Type;
            // The frequency is masked to its low 16 bits and decoded by SetEQ_Freq without sign
            // extension, so it round-trips as an unsigned value up to 65535, unlike boost.
            byte frequency_MSB = (byte)((filter.Freq & 0XFF00) >> 8);
            byte frequency_LSB = (byte)(filter.Freq & 0X00FF);
            byte boost_MSB = (byte)((boost_tmp & 0XFF00) >> 8);
            byte boost_LSB = (byte)(boost_tmp & 0X00FF);
            byte q = (byte)(Math.Round(filter.Q, 1) * 10);
            byte[] buffer;

            if (package == PackageType.USB_PARAM)
            {
                buffer = new byte[] { (byte)param, state, type, frequency_MSB, frequency_LSB, boost_MSB, boost_LSB, q };
            }
            else
            {
                buffer = new byte[] { state, type, frequency_MSB, frequency_LSB, boost_MSB, boost_LSB, q };
            }
            return buffer;
        }

        /// <summary>
        /// Unlike the other encoders, this one does not scale to tenths. The value is rounded to
        /// one decimal, truncated to an int and narrowed to a byte, so 12.34 becomes 12.
        /// </summary>
        byte[] GetPinkNoise(PackageType package, ParamType param, double value)
        {
            byte value_tmp = (byte)(int)Math.Round(value, 1);
            byte[] buffer;

            if (package == PackageType.USB_PARAM)
            {
                buffer = new byte[] { (byte)param, value_tmp };
            }
            else
            {
                buffer = new byte[] { value_tmp };
            }
            return buffer;
        }
        #endregion /Get methods

        #region Set methods
        /// <summary>
        /// Each Set helper is a pure decoder: it reads at counter and returns a value without
        /// touching state, and SetAllParam supplies the offsets. A read past the end of the buffer
        /// throws IndexOutOfRangeException.
        /// </summary>
        ModelType SetModel(byte[] Buf, int counter)
        {
            return (ModelType)Buf[counter];
        }

        double SetVersion(byte[] Buf, int counter)
        {
            return Buf[counter] / 10.0;
        }

        /// <summary>
        /// Reads a big-endian pair. The cast to short sign-extends bit 15, so 0xFF 0x83 decodes to
        /// -125 / 10.0 = -12.5, matching GetVolume.
        /// </summary>
        double SetVolume(byte[] Buf, int counter)
        {
            byte volume_MSB = Buf[counter];
            byte volume_LSB = Buf[counter + 1];
            return (short)((volume_MSB << 8) | volume_LSB) / 10.0;
        }

        /// <summary>
        /// The byte is unsigned, so decoded delays lie between 0 and 25.5.
        /// </summary>
        float SetDelay(byte[] Buf, int counter)
        {
            return Buf[counter] / 10f;
        }

        int SetMode(byte[] Buf, int counter)
        {
            return Buf[counter];
        }

        int SetConfig(byte[] Buf, int counter)
        {
            return Buf[counter];
        }

        /// <summary>
        /// Casts the raw byte to FilterState with no range check, so any byte value is accepted.
        /// </summary>
        FilterState SetEQ_State(byte[] Buf, int counter)
        {
            return (FilterState)Buf[counter];
        }

        int SetEQ_Type(byte[] Buf, int counter)
        {
            return Buf[counter];
        }
        /// <summary>
        /// Rebuilds the frequency unsigned from a big-endian pair, so 0x13 0x88 gives 5000.
        /// </summary>
        int SetEQ_Freq(byte[] Buf, int counter)
        {
            byte frequency_MSB = Buf[counter];
            int frequency_LSB = Buf[counter + 1];
            return (frequency_MSB << 8) | frequency_LSB;
        }

        /// <summary>
        /// Sign-extended like volume: 0x00 0x3C gives 6.0 and 0xFF 0xDD gives -3.5.
        /// </summary>
        float SetEQ_Boost(byte[] Buf, int counter)
        {
            byte boost_MSB = Buf[counter];
            byte boost_LSB = Buf[counter + 1];
            return (short)((boost_MSB << 8) | boost_LSB) / 10f;
        }
        /// <summary>
        /// Q comes back in tenths from one unsigned byte, so it lies between 0 and 25.5.
        /// </summary>
        float SetEQ_Q(byte[] Buf, int counter)
        {
            return Buf[counter] / 10f;
        }
        #endregion /Set methods

        #region Event handlers

        //delay
        void _delay_sys_ValueChanged(object sender, System.Windows.RoutedPropertyChangedEventArgs<float> e)
        {
            // Only records that this delay changed. CheckParameters later builds the packet from
            // the delay's current DmtValue, and the event arguments go unused.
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

        //peq
        private void PEQ1_AudioFilterChanged(object sender, AudioFilterChangedEventArgs e)
        {
            // Flags this band alone, so CheckParameters resends only EQ1; the event arguments go
            // unused.
            _peq1Changed = true;
            isChanged = true;
        }

        private void PEQ2_AudioFilterChanged(object sender, AudioFilterChangedEventArgs e)
        {
            _peq2Changed = true;
            isChanged = true;
        }

        private void PEQ3_AudioFilterChanged(object sender, AudioFilterChangedEventArgs e)
        {
            _peq3Changed = true;
            isChanged = true;
        }

        private void PEQ4_AudioFilterChanged(object sender, AudioFilterChangedEventArgs e)
        {
            _peq4Changed = true;
            isChanged = true;
        }
        private void PEQ5_AudioFilterChanged(object sender, AudioFilterChangedEventArgs e)
        {
            _peq5Changed = true;
            isChanged = true;
        }
        #endregion /Event handlers

        #region Raising methods
        /// <summary>
        /// These methods only set flags. Because they are protected virtual, an override that skips
        /// the base call stops its parameter from ever being queued.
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
            // Handles only these two sources; any other value leaves the panels and the pink noise
            // level as they are.
            if (_input_source == (int)InputSourceType.ANALOG)
            {
                MasterGainPanel = Visibility.Visible;
                PinkNoisePanel = Visibility.Hidden;
                // PinkNoise is set through the property so the view updates. The flag is then set
                // explicitly because the setter returns early when the level already equals
                // PINKNOISE_MIN, and the packet must still be queued.
                PinkNoise = PINKNOISE_MIN;
                _pinknoiseChanged = true;
            }
            else if (_input_source == 1)
            {
                MasterGainPanel = Visibility.Hidden;
                PinkNoisePanel = Visibility.Visible;
                // One step above the minimum, giving -49, with the flag forced for the same reason
                // as in the analog branch.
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
        #endregion /Raising methods
    }
}
