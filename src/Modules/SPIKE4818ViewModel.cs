/*
 * Holds the editable settings of one SPIKE4818 device (model, version, mode, config, three delays,
 * three volumes, five parametric EQ filters and a pink noise level) and converts them to and from
 * a packed byte layout and a PresetParam array. Property setters and the delay and filter change
 * events only raise per-parameter dirty flags. CheckParameters is then polled and turns one raised
 * flag per call into a small packet whose first byte is the ParamType. GetAllParam and SetAllParam
 * share one fixed field order, so any offset change must be made in both. Every constructor puts
 * five entries in _filters before wiring handlers, because the rest of the class addresses filters
 * by index 0 to 4.
 */
using System;
using System.Windows;
using Caliburn.Micro;
using ParkAudio.Audio.Components;
using ParkAudio.Audio.Components.ViewModels;
using System.Collections.Generic;
using SolveVio.Enums;

namespace SolveVio.Modules
{
    /// <summary>
    /// Derives from Caliburn.Micro PropertyChangedBase so NotifyOfPropertyChange reaches bound
    /// views. Internal writes that go straight to fields, as in SetAllParam and SetPresetParams,
    /// raise neither a notification nor a dirty flag.
    /// </summary>
    public class SPIKE4818ViewModel : PropertyChangedBase
    {
        #region PARAMETERS
        
        /// <summary>
        /// Size of the scratch buffer GetAllParam writes into. The fields defined below use 48 of
        /// these 60 bytes (four 1-byte fields, three 1-byte delays, three 2-byte volumes and five
        /// 7-byte EQ records), and only those 48 are returned.
        /// </summary>
        private const int MAXPACKETSIZE = 60;
        
        /// <summary>
        /// Byte widths of each field in the data layout. A USB_PARAM packet built by the Get
        /// helpers is one byte longer, because the ParamType byte is placed in front. Model is read
        /// and written before version, so the declaration order here is not the layout order.
        /// </summary>
        private const int VERSION_SIZE = 1;
        private const int MODEL_SIZE = 1;
        private const int MODE_SIZE = 1;
        private const int CONFIG_SIZE = 1;
        private const int DELAY_SIZE = 1;
        private const int VOLUME_SIZE = 2;
        private const int EQ_SIZE = 7;

        /// <summary>
        /// Lowest pink noise level used. It is the starting value of _pinknoise and the value
        /// restored when the input switches to analog.
        /// </summary>
        private const int PINKNOISE_MIN = -50;

        #endregion PARAMETERS

        /// <summary>
        /// Defaults used by the parameterless constructor. The other constructors overwrite these
        /// from the buffer or the preset.
        /// </summary>
        private ModelType _dev_model = ModelType.SPIKE4818;
        private double _dev_version = 1.0;
        /// <summary>
        /// Set to true by the delay and filter handlers and exposed through isChanged. Nothing in
        /// this class sets it back to false.
        /// </summary>
        private bool _isChanged = false;
        /// <summary>
        /// One dirty flag per parameter that CheckParameters can send. Each flag is raised by a
        /// setter hook or a child event, and CheckParameters clears it at the moment it returns
        /// that flag's packet.
        /// </summary>
        private bool _volume_sysChanged = false;
        private bool _volume_satChanged = false;
        private bool _volume_subChanged = false;
        private bool _delay_sysChanged = false;
        private bool _delay_satChanged = false;
        private bool _delay_subChanged = false;
        private bool _configChanged = false;
        private bool _modeChanged = false;                
        private bool _peq1Changed = false;
        private bool _peq2Changed = false;
        private bool _peq3Changed = false;
        private bool _peq4Changed = false;
        private bool _peq5Changed = false;
        private bool _pinknoiseChanged = false;

        private int _mode;
        /// <summary>
        /// Starts at 1 while _mode starts at 0. GetAllParam sends these values as they are if
        /// nothing replaces them.
        /// </summary>
        private int _config = 1;
        private double _volume_sys;
        private double _volume_sat;
        private double _volume_sub;
        /// <summary>
        /// Starts at PINKNOISE_MIN so the level matches the analog-input panel state set below.
        /// </summary>
        private double _pinknoise = PINKNOISE_MIN;
        private DelayViewModel _delay_sys;
        private DelayViewModel _delay_sat;
        private DelayViewModel _delay_sub;
        private ChannelViewModel _channel;
        /// <summary>
        /// Shared with _channel.Filters. SetAllParam clears and refills this same list object
        /// rather than replacing it.
        /// </summary>
        private List<IFilter> _filters;
        /// <summary>
        /// Only compared against the ANALOG and PINKNOISE input types in OnInputSourceChanged. It
        /// is never written into any packet or preset.
        /// </summary>
        private int _input_source;
        /// <summary>
        /// The master gain panel starts visible and the pink noise panel hidden, which is the same
        /// pair OnInputSourceChanged sets for analog input.
        /// </summary>
        private Visibility _master_gain_panel = Visibility.Visible;
        private Visibility _pinknoise_panel = Visibility.Hidden;

        #region PROPERTIES

        public ModelType Model
        {
            get { return _dev_model; }
            set
            {
                _dev_model = value;
                this.NotifyOfPropertyChange(() => Model);
            }
        }

        public double Version
        {
            get { return _dev_version; }
            set
            {
                _dev_version = value;
                this.NotifyOfPropertyChange(() => Version);
            }
        }

        /// <summary>
        /// Set to true by every delay and filter handler. This setter has no equality check, so it
        /// notifies even when the value is unchanged.
        /// </summary>
        public bool isChanged
        {
            get { return _isChanged; }
            set
            {
                _isChanged = value;
                this.NotifyOfPropertyChange(() => isChanged);
            }
        }

        /// <summary>
        /// Replacing Channel leaves _filters and their handlers as they are, and GetAllParam and
        /// CheckParameters keep reading _filters.
        /// </summary>
        public ChannelViewModel Channel
        {
            get { return _channel; }
            set
            {
                _channel = value;
                this.NotifyOfPropertyChange(() => Channel);
            }
        }

        /// <summary>
        /// Unlike the other volume setters there is no equality check here. Assigning the current
        /// value still raises _volume_sysChanged and leads to another VOLUME_SYS packet.
        /// </summary>
        public double VolumeSYS
        {
            get { return _volume_sys; }
            set
            {
                _volume_sys = value; 
                OnVolumeSYSChanged();
                this.NotifyOfPropertyChange(() => VolumeSYS);
            }
        }

        /// <summary>
        /// Equal values return early, so reassigning the current level raises no flag and sends
        /// nothing. A new value raises the flag through the hook before views are notified.
        /// </summary>
        public double VolumeSUB
        {
            get { return _volume_sub; }
            set 
            {
                if (_volume_sub == value) return;
                _volume_sub = value;
                OnVolumeSUBChanged();
                this.NotifyOfPropertyChange(() => VolumeSUB);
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
                this.NotifyOfPropertyChange(() => VolumeSAT);
            }
        }
        
        /// <summary>
        /// A new level raises _pinknoiseChanged through OnPinkNoiseChanged. GetPinkNoise later
        /// sends it as a single whole-dB byte.
        /// </summary>
        public Double PinkNoise
        {
            get 
            {
                return _pinknoise;
            }
            set 
            {
                if (_pinknoise == value) return;
                _pinknoise = value;
                OnPinkNoiseChanged();
                this.NotifyOfPropertyChange(() => PinkNoise);
            }
        }

        /// <summary>
        /// Read-only. The three DelayViewModel instances are created in the constructor and kept
        /// for the object's life, and their edits reach this class only through ValueChanged.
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
        /// Mode, Config and InputSource ignore equal values. A new value runs its On...Changed hook
        /// before the property notification.
        /// </summary>
        public int Mode
        {
            get { return _mode; }
            set
            {
                if (_mode == value) return;
                _mode = value;
                OnModeChanged();
                this.NotifyOfPropertyChange(() => Mode);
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
                this.NotifyOfPropertyChange(() => Config);
            }
        }

        /// <summary>
        /// A change here also switches which panel is shown and resets the pink noise level (see
        /// OnInputSourceChanged).
        /// </summary>
        public int InputSource
        {
            get { return _input_source; }
            set
            {
                if (_input_source == value) return;
                _input_source = value;
                OnInputSourceChanged();
                this.NotifyOfPropertyChange(() => InputSource);
            }
        }

        public Visibility MasterGainPanel
        {
            get { return _master_gain_panel; }
            set
            {
                _master_gain_panel = value;
                this.NotifyOfPropertyChange(() => MasterGainPanel);
            }
        }

        public Visibility PinkNoisePanel
        {
            get { return _pinknoise_panel; }
            set
            {
                _pinknoise_panel = value;
                this.NotifyOfPropertyChange(() => PinkNoisePanel);
            }
        }
        #endregion PROPERTIES

        #region CONSTRUCTORS

        /// <summary>
        /// Default state is five filters, all switched on, built with the same arguments except the
        /// third. Their position in the list is what maps them to EQ1 through EQ5 in GetAllParam,
        /// GetPresetParam and CheckParameters.
        /// </summary>
        public SPIKE4818ViewModel()
        {   
            _filters = new List<IFilter>
            {
                new FilterViewModel(FilterState.FilterON, (int)EqType.PEQ, 50, 0.0f, 1.0f),
                new FilterViewModel(FilterState.FilterON, (int)EqType.PEQ, 100, 0.0f, 1.0f),
                new FilterViewModel(FilterState.FilterON, (int)EqType.PEQ, 500, 0.0f, 1.0f),
                new FilterViewModel(FilterState.FilterON, (int)EqType.PEQ, 2000, 0.0f, 1.0f),
                new FilterViewModel(FilterState.FilterON, (int)EqType.PEQ, 5000, 0.0f, 1.0f)
            };

            _channel = new ChannelViewModel();
            // The channel receives this same list instance, so filters edited through the channel
            // are the ones this class serializes.
            _channel.Filters = _filters;
            _channel.Name = "Channel";
            
            // Each filter gets its own handler, so an edit raises only that index's dirty flag.
            // This relies on the list holding exactly five items.
            _filters[0].AudioFilterChanged += PEQ1_AudioFilterChanged;
            _filters[1].AudioFilterChanged += PEQ2_AudioFilterChanged;
            _filters[2].AudioFilterChanged += PEQ3_AudioFilterChanged;
            _filters[3].AudioFilterChanged += PEQ4_AudioFilterChanged;
            _filters[4].AudioFilterChanged += PEQ5_AudioFilterChanged;
            
            // Each delay object gets its own ValueChanged handler below, which raises only the
            // matching flag.
            _delay_sys = new DelayViewModel("SYS", 0, 7);
            _delay_sat = new DelayViewModel("SAT", 0, 2);
            _delay_sub = new DelayViewModel("SUB", 0, 2);

            _delay_sys.ValueChanged += _delay_sys_ValueChanged;
            _delay_sat.ValueChanged += _delay_sat_ValueChanged;
            _delay_sub.ValueChanged += _delay_sub_ValueChanged;
        }

        /// <summary>
        /// Builds the state from a byte buffer in the GetAllParam layout. _filters starts empty and
        /// SetAllParam adds the five filters, so the buffer must hold at least 48 bytes or indexing
        /// past its end throws.
        /// </summary>
        public SPIKE4818ViewModel(byte[] buffer)
        {
            _delay_sys = new DelayViewModel("SYS", 0, 7);
            _delay_sat = new DelayViewModel("SAT", 0, 2);
            _delay_sub = new DelayViewModel("SUB", 0, 2);
            _filters = new List<IFilter>();
            _channel = new ChannelViewModel();

            // Runs before any handler is attached and writes fields directly, so loading raises no
            // dirty flag. Any ValueChanged fired by a delay here reaches no handler.
            SetAllParam(buffer);
            // Assigned after loading so the channel receives the list already holding the five
            // decoded filters.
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
        /// Builds the state from preset entries. The default filters are created first because
        /// SetPresetParams only writes into the existing _filters[0..4] and cannot add filters. EQ
        /// values missing from the preset keep these defaults.
        /// </summary>
        public SPIKE4818ViewModel(PresetParam[] preset)
        {
            _delay_sys = new DelayViewModel("SYS", 0, 7);
            _delay_sat = new DelayViewModel("SAT", 0, 2);
            _delay_sub = new DelayViewModel("SUB", 0, 2);
            _channel = new ChannelViewModel();

            // The same five defaults as the parameterless constructor.
            _filters = new List<IFilter>
            {
                new FilterViewModel(FilterState.FilterON, (int)EqType.PEQ, 50, 0.0f, 1.0f),
                new FilterViewModel(FilterState.FilterON, (int)EqType.PEQ, 100, 0.0f, 1.0f),
                new FilterViewModel(FilterState.FilterON, (int)EqType.PEQ, 500, 0.0f, 1.0f),
                new FilterViewModel(FilterState.FilterON, (int)EqType.PEQ, 2000, 0.0f, 1.0f),
                new FilterViewModel(FilterState.FilterON, (int)EqType.PEQ, 5000, 0.0f, 1.0f)
            };

            // Called before handlers are attached, so applying the preset raises no dirty flags.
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

        #endregion CONSTRUCTORS

        #region PUBLIC METHODS

        /// <summary>
        /// Decodes the fixed layout from offset 0 in this order: model, version, mode and config.
        /// Then come delays SYS, SUB and SAT (one byte each, offsets 4 to 6), volumes SYS, SUB and
        /// SAT (two bytes each, offsets 7 to 12), and five 7-byte EQ records at offsets 13, 20, 27,
        /// 34 and 41. Fields are written directly, so no property notification and no volume, mode
        /// or config flag is raised.
        /// </summary>
        public void SetAllParam(byte[] buffer)
        {
            int counter = 0;
            _dev_model = SetModel(buffer, counter);
            counter += MODEL_SIZE;
            _dev_version = SetVersion(buffer, counter);
            counter += VERSION_SIZE;
            _mode = SetMode(buffer, counter);
            counter += MODE_SIZE;
            _config = SetConfig(buffer, counter);
            counter += CONFIG_SIZE;
            // Delays are written through DmtValue rather than a field, unlike the volumes. The
            // constructors attach the ValueChanged handlers only after this method returns.
            _delay_sys.DmtValue = SetDelay(buffer, counter);
            counter += DELAY_SIZE;
            _delay_sub.DmtValue = SetDelay(buffer, counter);
            counter += DELAY_SIZE; 
            _delay_sat.DmtValue = SetDelay(buffer, counter);
            counter += DELAY_SIZE;
            _volume_sys = SetVolume(buffer, counter);
            counter += VOLUME_SIZE;
            _volume_sub = SetVolume(buffer, counter);
            counter += VOLUME_SIZE;
            _volume_sat = SetVolume(buffer, counter);
            counter += VOLUME_SIZE;
            // Clears _filters and adds five filters at indices 0 to 4. Each EQ record is 7 bytes:
            // state, type, frequency high and low, boost high and low, Q.
            _filters.Clear();
            // The filters added here are new objects and this method attaches no
            // AudioFilterChanged handler to them. The buffer constructor attaches the handlers
            // after this call.
            _filters.Add(new FilterViewModel(
                SetEQ_State(buffer, counter), 
                SetEQ_Type(buffer, counter + 1), 
                SetEQ_Freq(buffer, counter + 2), 
                SetEQ_Boost(buffer, counter + 4), 
                SetEQ_Q(buffer, counter + 6)));
            // counter goes from 13 to 20 here. After the fifth record it reaches 48, the layout's
            // total length.
            counter += EQ_SIZE;
            _filters.Add(new FilterViewModel(
                SetEQ_State(buffer, counter), 
                SetEQ_Type(buffer, counter + 1), 
                SetEQ_Freq(buffer, counter + 2), 
                SetEQ_Boost(buffer, counter + 4), 
                SetEQ_Q(buffer, counter + 6)));
            counter += EQ_SIZE;
            _filters.Add(new FilterViewModel(
                SetEQ_State(buffer, counter), 
                SetEQ_Type(buffer, counter + 1), 
                SetEQ_Freq(buffer, counter + 2), 
                SetEQ_Boost(buffer, counter + 4),
                SetEQ_Q(buffer, counter + 6)));
            counter += EQ_SIZE;
            _filters.Add(new FilterViewModel(
                SetEQ_State(buffer, counter), 
                SetEQ_Type(buffer, counter + 1), 
                SetEQ_Freq(buffer, counter + 2), 
                SetEQ_Boost(buffer, counter + 4), 
                SetEQ_Q(buffer, counter + 6)));
            counter += EQ_SIZE;
            _filters.Add(new FilterViewModel(
                SetEQ_State(buffer, counter), 
                SetEQ_Type(buffer, counter + 1), 
                SetEQ_Freq(buffer, counter + 2), 
                SetEQ_Boost(buffer, counter + 4), 
                SetEQ_Q(buffer, counter + 6)));
            counter += EQ_SIZE;
        }

        /// <summary>
        /// Encodes the same layout SetAllParam reads, in the same order. It uses the USB_DATA form
        /// of each helper, so no ParamType bytes are inserted. Pink noise and input source are not
        /// part of this layout.
        /// </summary>
        public byte[] GetAllParam()
        {
            int counter = 0;
            byte[] buffer = new byte[MAXPACKETSIZE];
            // Array.Copy takes exactly the field width, which matches the length of the USB_DATA
            // array each helper returns.
            Array.Copy(GetModel(PackageType.USB_DATA, ParamType.MODEL, _dev_model), 0, buffer, counter, MODEL_SIZE);
            counter += MODEL_SIZE;
            Array.Copy(GetVersion(PackageType.USB_DATA, ParamType.VERSION, _dev_version), 0, buffer, counter, VERSION_SIZE);
            counter += VERSION_SIZE;
            Array.Copy(GetMode(PackageType.USB_DATA, ParamType.MODE, _mode), 0, buffer, counter, MODE_SIZE);
            counter += MODE_SIZE;
            Array.Copy(GetConfig(PackageType.USB_DATA, ParamType.CONFIG, _config), 0, buffer, counter, CONFIG_SIZE);
            counter += CONFIG_SIZE;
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
            // Trims the scratch buffer to the bytes actually written. With the sizes above,
            // counter is 48 here.
            byte[] data = new byte[counter];
            Array.Copy(buffer, 0, data, 0, counter);

            return data;
        }

        /// <summary>
        /// Returns 35 entries: ten scalar ones marked SubParamType.NO, then five per filter in the
        /// order state, type, boost, freq, Q. Values are passed as the fields hold them, and no
        /// rounding to tenths is applied here, unlike the byte forms.
        /// </summary>
        public PresetParam[] GetPresetParam()
        {
            PresetParam[] preset = 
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

            return preset;
        }

        /// <summary>
        /// Applies entries in array order. For duplicates the last one wins, entries with unmatched
        /// Param or SubParam values are skipped, and parameters missing from the array keep their
        /// current values. Casts to int drop any fraction. Fields are written directly, so the
        /// volume, mode and config flags stay as they are. Any EQ entry requires _filters to
        /// already hold five items.
        /// </summary>
        public void SetPresetParams(PresetParam[] preset)
        {
            foreach(PresetParam d in preset)
            {
                if (d.Param == ParamType.MODEL)
                {
                    _dev_model = (ModelType)d.Value;
                }
                else if (d.Param == ParamType.VERSION)
                {
                    _dev_version = d.Value;
                }
                else if (d.Param == ParamType.MODE)
                {
                    _mode = (int)d.Value;
                }
                else if (d.Param == ParamType.CONFIG)
                {
                    _config = (int)d.Value;
                }
                else if (d.Param == ParamType.DELAY_SYS)
                {
                    _delay_sys.DmtValue = (float)d.Value;
                }
                else if (d.Param == ParamType.DELAY_SUB)
                {
                    _delay_sub.DmtValue = (float)d.Value;
                }
                else if (d.Param == ParamType.DELAY_SAT)
                {
                    _delay_sat.DmtValue = (float)d.Value;
                }
                else if (d.Param == ParamType.VOLUME_SYS)
                {
                    _volume_sys = d.Value;
                }
                else if (d.Param == ParamType.VOLUME_SUB)
                {
                    _volume_sub = d.Value;
                }
                else if (d.Param == ParamType.VOLUME_SAT)
                {
                    _volume_sat = d.Value;
                }
                else if (d.Param == ParamType.EQ1)
                {
                    // Within an EQ entry the SubParam selects the filter property. EQ1 maps to
                    // index 0 and EQ5 to index 4, the same mapping GetAllParam and CheckParameters
                    // use.
                    if (d.SubParam == SubParamType.EQ_STATE)
                    {
                        _filters[0].State = (FilterState)d.Value;
                    }
                    else if (d.SubParam == SubParamType.EQ_TYPE)
                    {
                        _filters[0].Type = (int)d.Value;
                    }
                    else if (d.SubParam == SubParamType.EQ_BOOST)
                    {
                        _filters[0].Boost = (float)d.Value;
                    }
                    else if (d.SubParam == SubParamType.EQ_FREQ)
                    {
                        _filters[0].Freq = (int)d.Value;
                    }
                    else if (d.SubParam == SubParamType.EQ_Q)
                    {
                        _filters[0].Q = (float)d.Value;
                    }
                }
                else if (d.Param == ParamType.EQ2)
                {
                    if (d.SubParam == SubParamType.EQ_STATE)
                    {
                        _filters[1].State = (FilterState)d.Value;
                    }
                    else if (d.SubParam == SubParamType.EQ_TYPE)
                    {
                        _filters[1].Type = (int)d.Value;
                    }
                    else if (d.SubParam == SubParamType.EQ_BOOST)
                    {
                        _filters[1].Boost = (float)d.Value;
                    }
                    else if (d.SubParam == SubParamType.EQ_FREQ)
                    {
                        _filters[1].Freq = (int)d.Value;
                    }
                    else if (d.SubParam == SubParamType.EQ_Q)
                    {
                        _filters[1].Q = (float)d.Value;
                    }
                }
                else if (d.Param == ParamType.EQ3)
                {
                    if (d.SubParam == SubParamType.EQ_STATE)
                    {
                        _filters[2].State = (FilterState)d.Value;
                    }
                    else if (d.SubParam == SubParamType.EQ_TYPE)
                    {
                        _filters[2].Type = (int)d.Value;
                    }
                    else if (d.SubParam == SubParamType.EQ_BOOST)
                    {
                        _filters[2].Boost = (float)d.Value;
                    }
                    else if (d.SubParam == SubParamType.EQ_FREQ)
                    {
                        _filters[2].Freq = (int)d.Value;
                    }
                    else if (d.SubParam == SubParamType.EQ_Q)
                    {
                        _filters[2].Q = (float)d.Value;
                    }
                }
                else if (d.Param == ParamType.EQ4)
                {
                    if (d.SubParam == SubParamType.EQ_STATE)
                    {
                        _filters[3].State = (FilterState)d.Value;
                    }
                    else if (d.SubParam == SubParamType.EQ_TYPE)
                    {
                        _filters[3].Type = (int)d.Value;
                    }
                    else if (d.SubParam == SubParamType.EQ_BOOST)
                    {
                        _filters[3].Boost = (float)d.Value;
                    }
                    else if (d.SubParam == SubParamType.EQ_FREQ)
                    {
                        _filters[3].Freq = (int)d.Value;
                    }
                    else if (d.SubParam == SubParamType.EQ_Q)
                    {
                        _filters[3].Q = (float)d.Value;
                    }
                }
                else if (d.Param == ParamType.EQ5)
                {
                    if (d.SubParam == SubParamType.EQ_STATE)
                    {
                        _filters[4].State = (FilterState)d.Value;
                    }
                    else if (d.SubParam == SubParamType.EQ_TYPE)
                    {
                        _filters[4].Type = (int)d.Value;
                    }
                    else if (d.SubParam == SubParamType.EQ_BOOST)
                    {
                        _filters[4].Boost = (float)d.Value;
                    }
                    else if (d.SubParam == SubParamType.EQ_FREQ)
                    {
                        _filters[4].Freq = (int)d.Value;
                    }
                    else if (d.SubParam == SubParamType.EQ_Q)
                    {
                        _filters[4].Q = (float)d.Value;
                    }
                }            
            }
        }

        /// <summary>
        /// Returns at most one packet per call, in a fixed priority: delays SYS, SAT and SUB, then
        /// EQ1 to EQ5, volumes SYS, SAT and SUB, then mode, config and pink noise. Each flag is
        /// cleared just before its packet is returned, so each change is reported once. When
        /// several flags are raised, a caller has to keep calling until null to send them all.
        /// isChanged is left as it is.
        /// </summary>
        public byte[] CheckParameters()
        {
            #region DELAY

            if (_delay_sysChanged)
            {
                _delay_sysChanged = false;
                // Packets use the USB_PARAM form: the ParamType byte, then the field bytes. For
                // example, a SYS delay of 2.5 gives two bytes, the DELAY_SYS code and 25.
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
            #endregion DELAY

            #region PARAMETRIC EQUALIZER

            if (_peq1Changed)
            {
                _peq1Changed = false;
                // An EQ packet is 8 bytes: ParamType followed by the seven-byte record from GetEQ.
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
            #endregion PARAMETRIC EQUALIZER

            #region VOLUME

            if (_volume_sysChanged)
            {
                _volume_sysChanged = false;
                return GetVolume(PackageType.USB_PARAM, ParamType.VOLUME_SYS, _volume_sys);
            }

            // SAT is checked before SUB here, while the data layout stores SUB first. Here the
            // order only decides which pending packet goes out first.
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
            #endregion VOLUME

            #region MODE

            if (_modeChanged)
            {
                _modeChanged = false;
                return GetMode(PackageType.USB_PARAM, ParamType.MODE, _mode);
            }
            #endregion MODE

            #region CONFIG

            if (_configChanged)
            {
                _configChanged = false;
                return GetConfig(PackageType.USB_PARAM, ParamType.CONFIG, _config);
            }
            #endregion CONFIG

            #region PINKNOISE

            // Pink noise is checked last and exists only as a USB_PARAM packet. It has no place in
            // GetAllParam or the presets.
            if (_pinknoiseChanged)
            {
                _pinknoiseChanged = false;
                return GetPinkNoise(PackageType.USB_PARAM, ParamType.PINKNOISE, _pinknoise);
            }

            #endregion PINKNOISE

            // Null means no flag is raised, and callers must check for it before sending.
            return null;
        }

        #endregion PUBLIC METHODS

        #region PRIVATE METHODS

        /// <summary>
        /// Every Get helper follows the same shape. USB_PARAM puts the ParamType byte in front, and
        /// any other package type returns only the value bytes.
        /// </summary>
        private byte[] GetModel(PackageType package, ParamType param, ModelType model)
        {
            byte[] result;
            if (package == PackageType.USB_PARAM)
            {
                result = new byte[MODEL_SIZE + 1] { 
                        (byte)param,
                        (byte)model };
            }
            else
            {
                result = new byte[MODEL_SIZE] { 
                        (byte)model };
            }
            return result;
        }

        /// <summary>
        /// Stores the version in tenths in one byte, so 1.0 becomes 10, and SetVersion divides it
        /// back by 10. The cast drops any part below a tenth.
        /// </summary>
        private byte[] GetVersion(PackageType package, ParamType param, double ver)
        {
            byte version = (byte)(ver * 10);
            byte[] result;
            if (package == PackageType.USB_PARAM)
            {
                result = new byte[VERSION_SIZE + 1] { 
                    (byte)param,
                    version };
            }
            else
            {
                result = new byte[VERSION_SIZE] { 
                    version };
            }
            return result;
        }

        /// <summary>
        /// Sends the volume as a signed 16-bit count of tenths, high byte first. For example, -6.5
        /// times 10 is -65, whose two low bytes are 0xFF and 0xBF. SetVolume reads 0xFFBF back as
        /// the short -65 and gives -6.5. The masks keep only those two low bytes of the int.
        /// </summary>
        private byte[] GetVolume(PackageType package, ParamType param, double volume)
        {
            int volume_int = (int)(Math.Round(volume, 1) * 10);
            byte volumeL = (byte)((volume_int & 0xFF00) >> 8);
            byte volumeR = (byte)(volume_int & 0xFF);
            byte[] result;
            if (package == PackageType.USB_PARAM)
            {
                result = new byte[VOLUME_SIZE + 1] {
                    (byte)param,
                    volumeL,
                    volumeR };
            }
            else
            {
                result = new byte[VOLUME_SIZE] { 
                    volumeL,
                    volumeR };
            }
            return result;
        } 

        /// <summary>
        /// One unsigned byte of tenths, rounded to one decimal first. A delay of 2.46 rounds to 2.5
        /// and is sent as 25, and SetDelay reverses this by dividing by 10.
        /// </summary>
        private byte[] GetDelay(PackageType package, ParamType param, double delay)
        {
            byte dly = (byte)(Math.Round(delay, 1) * 10);
            byte[] result;
            if (package == PackageType.USB_PARAM)
            {
                result = new byte[DELAY_SIZE + 1] { 
                    (byte)param,
                    dly };
            }
            else
            {
                result = new byte[DELAY_SIZE] { 
                    dly };
            }
            return result;
        }       
 
        /// <summary>
        /// Mode and config are sent as the low byte of the int, with no scaling.
        /// </summary>
        private byte[] GetMode(PackageType package, ParamType param, int mode)
        {
            byte m = (byte)mode;
            byte[] result;
            if (package == PackageType.USB_PARAM)
            {
                result = new byte[MODE_SIZE + 1] { 
                    (byte)param,
                    m };
            }
            else
            {
                result = new byte[MODE_SIZE] { 
                    m };
            }
            return result;
        }

        private byte[] GetConfig(PackageType package, ParamType param, int config)
        {
            byte c = (byte)config;
            byte[] result;
            if (package == PackageType.USB_PARAM)
            {
                result = new byte[CONFIG_SIZE + 1] { 
                    (byte)param,
                    c };
            }
            else
            {
                result = new byte[CONFIG_SIZE] { 
                    c };
            }
            return result;
        }

        /// <summary>
        /// Builds the seven-byte record in this order: state, type, freq high, freq low, boost
        /// high, boost low, Q. Freq is a plain 16-bit value, so 2000 (0x07D0) is sent as 0x07 and
        /// 0xD0. Boost is signed tenths like the volumes, so -3.0 becomes -30, sent as 0xFF and
        /// 0xE2. Q is one byte of tenths, so 1.0 becomes 10.
        /// </summary>
        private byte[] GetEQ(PackageType package, ParamType param, IFilter filter)
        {
            int boost = (int)(Math.Round(filter.Boost, 1) * 10);
            byte state = (byte)filter.State;
            byte type = (byte)filter.Type;
            byte freqL = (byte)((filter.Freq & 0xFF00) >> 8);
            byte freqR = (byte)(filter.Freq & 0xFF);
            byte boostL = (byte)((boost & 0xFF00) >> 8);
            byte boostR = (byte)(boost & 0xFF);
            byte q = (byte)(Math.Round(filter.Q, 1) * 10);
            byte[] result;
            if (package == PackageType.USB_PARAM)
            {
                result = new byte[EQ_SIZE + 1] { 
                    (byte)param,
                    state,
                    type,
                    freqL,
                    freqR, 
                    boostL,
                    boostR,
                    q };
            }
            else
            {
                result = new byte[EQ_SIZE] { 
                    state,
                    type,
                    freqL,
                    freqR, 
                    boostL,
                    boostR,
                    q };
            }
            return result;
        }
        
        /// <summary>
        /// Sends whole decibels only: the value is rounded to one decimal and the int cast drops
        /// the fraction. A negative level keeps only its two's-complement low byte in an unchecked
        /// context, so PINKNOISE_MIN (-50) goes out as 0xCE. The sizes 2 and 1 are written as
        /// literals because there is no size constant for pink noise.
        /// </summary>
        private byte[] GetPinkNoise(PackageType package, ParamType param, double value)
        {
            byte dB = (byte)(int)Math.Round(value, 1);
            byte[] result;
            if (package == PackageType.USB_PARAM)
            {
                result = new byte[2] { 
                    (byte)param,
                    dB };
            }
            else
            {
                result = new byte[1] { 
                    dB };
            }
            return result;
        }

        /// <summary>
        /// The Set helpers only read the buffer at the given offset and return the decoded value.
        /// None of them checks the buffer length.
        /// </summary>
        private ModelType SetModel(byte[] Buf, int counter)
        {
            return (ModelType)Buf[counter];
        }

        private double SetVersion(byte[] Buf, int counter)
        {
            return Buf[counter] / 10.0;
        }

        /// <summary>
        /// Combines two bytes high-first and casts to short, so values at or above 0x8000 come out
        /// negative. For example, 0xFF 0x38 is -200, which gives -20.0.
        /// </summary>
        private double SetVolume(byte[] Buf, int counter)
        {
            byte volumeL = Buf[counter];
            byte volumeR = Buf[counter + 1];
            return (short)((volumeL << 8) | volumeR) / 10.0;
        }

        /// <summary>
        /// Reverses GetDelay: one unsigned byte of tenths, so 25 becomes 2.5f.
        /// </summary>
        private float SetDelay(byte[] Buf, int counter)
        {
            return Buf[counter] / 10.0f;
        }

        private int SetMode(byte[] Buf, int counter)
        {
            return Buf[counter];
        }

        private int SetConfig(byte[] Buf, int counter)
        {
            return Buf[counter];
        }

        private FilterState SetEQ_State(byte[] Buf, int counter)
        {
            return (FilterState)Buf[counter];
        }

        private int SetEQ_Type(byte[] Buf, int counter)
        {
            return Buf[counter];
        }

        /// <summary>
        /// There is no short cast here, so frequencies read as 0 to 65535. For example, 0x07 0xD0
        /// gives 2000.
        /// </summary>
        private int SetEQ_Freq(byte[] Buf, int counter)
        {
            int freqL = Buf[counter];
            int freqR = Buf[counter + 1];
            return ((freqL << 8) | freqR);
        }

        /// <summary>
        /// Signed like SetVolume: 0xFF 0xE2 reads as -30 and gives -3.0f.
        /// </summary>
        private float SetEQ_Boost(byte[] Buf, int counter)
        {
            byte boostL = Buf[counter];
            byte boostR = Buf[counter + 1];
            return (short)((boostL << 8) | boostR) / 10.0f;
        }

        /// <summary>
        /// Q is one unsigned byte of tenths, so 10 becomes 1.0f and the largest value is 25.5f.
        /// </summary>
        private float SetEQ_Q(byte[] Buf, int counter)
        {
            return Buf[counter] / 10.0f;
        }

        #endregion PRIVATE METHODS
        
        #region Property changes event handlers
        
        /// <summary>
        /// The delay and filter handlers ignore sender and arguments. Each one only raises its own
        /// flag and sets isChanged, which notifies listeners.
        /// </summary>
        private void _delay_sys_ValueChanged(object sender, RoutedPropertyChangedEventArgs<float> e)
        {
            _delay_sysChanged = true;
            isChanged = true;
        }

        private void _delay_sat_ValueChanged(object sender, RoutedPropertyChangedEventArgs<float> e)
        {
            _delay_satChanged = true;
            isChanged = true;
        }

        private void _delay_sub_ValueChanged(object sender, RoutedPropertyChangedEventArgs<float> e)
        {
            _delay_subChanged = true;
            isChanged = true;
        }

        /// <summary>
        /// Each filter index has its own handler: PEQ1 maps to _filters[0] and EQ1, through to
        /// PEQ5, _filters[4] and EQ5.
        /// </summary>
        private void PEQ1_AudioFilterChanged(object sender, AudioFilterChangedEventArgs e)
        {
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
        #endregion Property changes event handlers

        #region SPECIFIC EVENT HANDLERS
        /// <summary>
        /// The volume, pink noise, mode and config hooks raise only their own flag and leave
        /// isChanged untouched. They are protected virtual, so a derived override that does not
        /// raise the flag stops CheckParameters from ever sending that parameter.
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
        /// Only the ANALOG and PINKNOISE values act, and any other input source leaves the panels
        /// and level as they are. Analog hides the pink noise panel and drops the level to
        /// PINKNOISE_MIN. Pink noise shows that panel and starts the level at -49.
        /// </summary>
        protected virtual void OnInputSourceChanged()
        {
            if (_input_source == (int)InputSourceType.ANALOG)
            {
                MasterGainPanel = Visibility.Visible;
                PinkNoisePanel = Visibility.Hidden;
                PinkNoise = PINKNOISE_MIN;
                // Raised here because the PinkNoise setter returns early when the level already
                // equals this value. This makes the level get sent again on every switch.
                _pinknoiseChanged = true;
            }
            else if (_input_source == (int)InputSourceType.PINKNOISE)
            {
                MasterGainPanel = Visibility.Hidden;
                PinkNoisePanel = Visibility.Visible;
                PinkNoise = -49;
                // Same pattern as above: the flag is forced in case the level was already -49 and
                // the setter skipped its hook.
                _pinknoiseChanged = true;
            }
        }

        /// <summary>
        /// Config and mode changes only raise their flag. Their packet is built later, from the
        /// current field value, when CheckParameters reaches it.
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
