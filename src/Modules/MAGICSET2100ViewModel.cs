/*
 * Holds one device's settings (model, version, mode, speaker config, three delays, three volumes,
 * five EQ bands, a pink-noise level and an input source) and turns them into bytes and back. The
 * three constructors start from built-in defaults, from a byte image read by SetAllParam, or from
 * a preset list read by SetPresetParams, and then attach the filter and delay change handlers.
 * GetAllParam packs a 48-byte USB_DATA image in the same layout SetAllParam reads. GetPresetParam
 * builds a 35-entry list that SetPresetParams can read back. Property setters and change handlers
 * raise one flag per parameter, and CheckParameters clears them one per call, each time returning
 * a USB_PARAM packet that leads with the ParamType byte.
 */
using System;
using System.Collections.Generic;

using Caliburn.Micro;

using ParkAudio.Audio.Components;
using ParkAudio.Audio.Components.ViewModels;
using System.Windows;
using SolveVio.Enums;

namespace SolveVio.Modules
{
    /// <summary>
    /// Every list index of _filters is tied to one band: index 0 is EQ1 and index 4 is EQ5, in the
    /// handlers, CheckParameters, GetAllParam and the preset methods alike.
    /// </summary>
    public class MAGICSET2100ViewModel : PropertyChangedBase
    {
        #region Const
        /// <summary>
        /// Size of the scratch array GetAllParam writes into before trimming it to the bytes
        /// actually used. The current layout uses 48 of the 60 bytes, and Array.Copy throws if a
        /// longer layout overruns it.
        /// </summary>
        private const int MAXPACKETSIZE = 60;

        //default
        private ModelType _dev_model        = ModelType.MAGICSET2100;
        /// <summary>
        /// Encoded by GetVersion as tenths in one byte, so 1.0 goes out as 10.
        /// </summary>
        private double _dev_version         = 1.0;
        private int _config                 = 1;
        /// <summary>
        /// Starts equal to PINKNOISE_MIN, so assigning -50 through PinkNoise before anything else
        /// has changed it raises no flag.
        /// </summary>
        private double _pinknoise           = -50;
        private Visibility _pinknoise_panel = Visibility.Hidden;

        #region Parameter Size (bytes)
        /// <summary>
        /// These widths advance the offset counter in both SetAllParam and GetAllParam. Each must
        /// match the length the matching Get* method returns in USB_DATA mode, because Array.Copy
        /// copies exactly this many bytes. Summed over the layout they give 4 + 3 + 6 + 35 = 48.
        /// </summary>
        private const int VERSION_SIZE = 1;
        private const int MODEL_SIZE = 1;
        private const int MODE_SIZE = 1;  //Auto/Manual
        private const int CONFIG_SIZE = 1; //Full, Sub+Sat, Sub+Sys, Internal SPK
        private const int DELAY_SIZE = 1;
        private const int VOLUME_SIZE = 2;
        private const int EQ_SIZE = 7;
        /// <summary>
        /// Floor that OnInputSourceChanged writes into PinkNoise: this value for the ANALOG source
        /// and one above it for source 1.
        /// </summary>
        private const int PINKNOISE_MIN = -50;

        #endregion
        #endregion

        #region Field
        /// <summary>
        /// Raised by the delay and EQ handlers only. The volume, mode, config and pink-noise
        /// setters do not touch it, and nothing in this class sets it back to false.
        /// </summary>
        private bool _isChanged;
        /// <summary>
        /// One pending-send flag per parameter. Each is set by a setter, a change handler or an
        /// On*Changed method, and cleared by CheckParameters when it returns that parameter's
        /// packet.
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

        #endregion

        #region Properties
        public ModelType Model
        {

            get
            {
                return _dev_model;
            }

            set
            {
                _dev_model = value;
                NotifyOfPropertyChange(() => Model);
            }
        }

        public double Version
        {

            get
            {
                return _dev_version;
            }

            set
            {
                _dev_version = value;
                NotifyOfPropertyChange(() => Version);
            }
        }

        /// <summary>
        /// Raises a change notification on every assignment, even when the value is unchanged.
        /// </summary>
        public bool isChanged
        {

            get
            {
                return _isChanged;
            }

            set
            {
                _isChanged = value;
                NotifyOfPropertyChange(() => isChanged);
            }
        }

        /// <summary>
        /// Replacing the channel does not move the EQ handlers, which stay attached to the filter
        /// objects in _filters.
        /// </summary>
        public ChannelViewModel Channel
        {

            get
            {
                return _channel;
            }

            set
            {
                _channel = value;
                NotifyOfPropertyChange(() => Channel);
            }
        }

        /// <summary>
        /// Unlike VolumeSUB and VolumeSAT there is no equality check here, so assigning the current
        /// value still queues a VOLUME_SYS packet and raises a notification.
        /// </summary>
        public double VolumeSYS
        {
            get
            {
                return _volume_sys;
            }
            set
            {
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
                // Assigning the current value returns early, so no flag is raised and
                // CheckParameters sends nothing for it.
                if (_volume_sub == value)
                {
                    return;
                }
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
                if (_volume_sat == value)
                {
                    return;
                }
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
                // Exact double comparison, so -50.0 and -50 count as equal and raise no flag.
                if (_pinknoise == value)
                {
                    return;
                }
                _pinknoise = value;
                OnPinkNoiseChanged();
                NotifyOfPropertyChange(() => PinkNoise);
            }
        }

        /// <summary>
        /// Read-only. The delay value changes inside the DelayViewModel itself, and the
        /// ValueChanged handlers attached in each constructor turn those changes into pending
        /// flags.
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
                // An unchanged mode skips OnModeChanged, so no MODE packet is queued.
                if (_mode == value)
                {
                    return;
                }
                _mode = value;
                OnModeChanged();
                NotifyOfPropertyChange(() => Mode);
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
                // An unchanged config skips OnConfigChanged, so no CONFIG packet is queued.
                if (_config == value)
                {
                    return;
                }
                _config = value;
                OnConfigChanged();
                NotifyOfPropertyChange(() => Config);
            }
        }

        public int InputSource
        {

            get
            {
                return _input_source;
            }

            // Only a real change runs OnInputSourceChanged, which switches panel visibility and
            // resets PinkNoise.
            set
            {
                if (_input_source == value)
                {
                    return;
                }
                _input_source = value;
                OnInputSourceChanged();
                NotifyOfPropertyChange(() => InputSource);
            }
        }


        /// <summary>
        /// No equality check, so every assignment raises a notification.
        /// </summary>
        public Visibility MasterGainPanel
        {
            get
            {
                return _master_gain_panel;
            }
            set
            {
                _master_gain_panel = value;
                NotifyOfPropertyChange(() => MasterGainPanel);
            }
        }

        public Visibility PinkNoisePanel
        {
            get
            {
                return _pinknoise_panel;
            }
            set
            {
                _pinknoise_panel = value;
                NotifyOfPropertyChange(() => PinkNoisePanel);
            }
        }

        #endregion

        #region Constructors

        /// <summary>
        /// Built-in defaults: five bands, each on, of PEQ type, with boost 0 and Q 1, at 50, 100,
        /// 500, 2000 and 5000 Hz, in the same argument order SetAllParam uses (state, type, freq,
        /// boost, Q).
        /// </summary>
        public MAGICSET2100ViewModel()
        {
            _filters = new List<IFilter>() { new FilterViewModel(FilterState.FilterON, (int)EqType.PEQ, 50, 0, 1), 
                                                             new FilterViewModel(FilterState.FilterON, (int)EqType.PEQ, 100, 0, 1),
                                                             new FilterViewModel(FilterState.FilterON, (int)EqType.PEQ, 500, 0, 1),
                                                             new FilterViewModel(FilterState.FilterON, (int)EqType.PEQ, 2000, 0, 1),
                                                             new FilterViewModel(FilterState.FilterON, (int)EqType.PEQ, 5000, 0, 1)
                                                         };

            _channel = new ChannelViewModel();
            _channel.Filters = _filters;
            _channel.Name = "Channel";

            // Attached only after the list is built. Each handler raises the flag for its own band
            // index.
            _filters[0].AudioFilterChanged += PEQ1_AudioFilterChanged;
            _filters[1].AudioFilterChanged += PEQ2_AudioFilterChanged;
            _filters[2].AudioFilterChanged += PEQ3_AudioFilterChanged;
            _filters[3].AudioFilterChanged += PEQ4_AudioFilterChanged;
            _filters[4].AudioFilterChanged += PEQ5_AudioFilterChanged;

            // Changing these delays after construction raises the matching flag and isChanged
            // through the handlers attached below.
            _delay_sys = new DelayViewModel("SYS", 0, 7);
            _delay_sat = new DelayViewModel("SAT", 0, 2);
            _delay_sub = new DelayViewModel("SUB", 0, 2);
            _delay_sys.ValueChanged += _delay_sys_ValueChanged;
            _delay_sat.ValueChanged += _delay_sat_ValueChanged;
            _delay_sub.ValueChanged += _delay_sub_ValueChanged;
        }

        /// <summary>
        /// The delays must exist before SetAllParam runs, because it writes their DmtValue. A
        /// buffer shorter than 48 bytes throws out of this constructor.
        /// </summary>
        public MAGICSET2100ViewModel(byte[] buffer)
        {
            _delay_sys = new DelayViewModel("SYS", 0, 7);
            _delay_sat = new DelayViewModel("SAT", 0, 2);
            _delay_sub = new DelayViewModel("SUB", 0, 2);

            _filters = new List<IFilter>();
            _channel = new ChannelViewModel();

            // Runs before any handler is attached, so loading the image leaves every pending flag
            // false and CheckParameters returns null until the user edits something.
            SetAllParam(buffer);

            // Assigned after SetAllParam because SetAllParam clears _filters and refills it with
            // five new objects.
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
        /// The filters and delays must exist before SetPresetParams, which indexes _filters[0] to
        /// _filters[4] and writes DmtValue. Entries missing from the preset keep these defaults.
        /// </summary>
        public MAGICSET2100ViewModel(PresetParam[] preset)
        {
            _delay_sys = new DelayViewModel("SYS", 0, 7);
            _delay_sat = new DelayViewModel("SAT", 0, 2);
            _delay_sub = new DelayViewModel("SUB", 0, 2);

            _channel = new ChannelViewModel();
            _filters = new List<IFilter>() { new FilterViewModel(FilterState.FilterON, (int)EqType.PEQ, 50, 0, 1), 
                                             new FilterViewModel(FilterState.FilterON, (int)EqType.PEQ, 100, 0, 1),
                                             new FilterViewModel(FilterState.FilterON, (int)EqType.PEQ, 500, 0, 1),
                                             new FilterViewModel(FilterState.FilterON, (int)EqType.PEQ, 2000, 0, 1),
                                             new FilterViewModel(FilterState.FilterON, (int)EqType.PEQ, 5000, 0, 1)
                                           };

            // Handlers are attached only afterwards, so applying the preset raises no pending
            // flags.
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
        #endregion

        /// <summary>
        /// Reads the layout GetAllParam writes. Model is at 0, version at 1, mode at 2 and config
        /// at 3. Delays SYS, SUB and SAT are at 4 to 6, volumes SYS, SUB and SAT are 2-byte pairs
        /// at 7 to 12, and five 7-byte EQ blocks fill 13 to 47. The buffer must hold at least 48
        /// bytes or indexing throws. _filters is cleared first, so the bands land
        /// at indexes 0 to 4.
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

            //Delay
            _delay_sys.DmtValue = SetDelay(buffer, counter);
            counter += DELAY_SIZE;

            _delay_sub.DmtValue = SetDelay(buffer, counter);
            counter += DELAY_SIZE;

            _delay_sat.DmtValue = SetDelay(buffer, counter);
            counter += DELAY_SIZE;

            //Volume            
            _volume_sys = SetVolume(buffer, counter);
            counter += VOLUME_SIZE;

            _volume_sub = SetVolume(buffer, counter);
            counter += VOLUME_SIZE;

            _volume_sat = SetVolume(buffer, counter);
            counter += VOLUME_SIZE;

            //EQ
            _filters.Clear();
            _filters.Add(new FilterViewModel(SetEQ_State(buffer, counter),
                                             SetEQ_Type(buffer, counter + 1),
                                             SetEQ_Freq(buffer, counter + 2),
                                             SetEQ_Boost(buffer, counter + 4),
                                             SetEQ_Q(buffer, counter + 6)));
            counter += EQ_SIZE;

            _filters.Add(new FilterViewModel(SetEQ_State(buffer, counter),
                                             SetEQ_Type(buffer, counter + 1),
                                             SetEQ_Freq(buffer, counter + 2),
                                             SetEQ_Boost(buffer, counter + 4),
                                             SetEQ_Q(buffer, counter + 6)));
            counter += EQ_SIZE;

            _filters.Add(new FilterViewModel(SetEQ_State(buffer, counter),
                                             SetEQ_Type(buffer, counter + 1),
                                             SetEQ_Freq(buffer, counter + 2),
                                             SetEQ_Boost(buffer, counter + 4),
                                             SetEQ_Q(buffer, counter + 6)));
            counter += EQ_SIZE;

            _filters.Add(new FilterViewModel(SetEQ_State(buffer, counter),
                                             SetEQ_Type(buffer, counter + 1),
                                             SetEQ_Freq(buffer, counter + 2),
                                             SetEQ_Boost(buffer, counter + 4),
                                             SetEQ_Q(buffer, counter + 6)));
            counter += EQ_SIZE;

            _filters.Add(new FilterViewModel(SetEQ_State(buffer, counter),
                                             SetEQ_Type(buffer, counter + 1),
                                             SetEQ_Freq(buffer, counter + 2),
                                             SetEQ_Boost(buffer, counter + 4),
                                             SetEQ_Q(buffer, counter + 6)));
            counter += EQ_SIZE;

        }

        /// <summary>
        /// Each Get* call in USB_DATA mode returns only value bytes with no ParamType prefix. These
        /// are copied at the running offset, so the result has exactly the layout SetAllParam
        /// reads. Example: model, version, mode and config fill 0 to 3, and the SYS volume is
        /// copied to offsets 7 and 8.
        /// </summary>
        public byte[] GetAllParam()
        {
            int counter = 0;
            byte[] temp = new byte[MAXPACKETSIZE];

            Array.Copy(GetModel(PackageType.USB_DATA, ParamType.MODEL, _dev_model), 0, temp, counter, MODEL_SIZE);
            counter += MODEL_SIZE;

            Array.Copy(GetVersion(PackageType.USB_DATA, ParamType.VERSION, _dev_version), 0, temp, counter, VERSION_SIZE);
            counter += VERSION_SIZE;

            Array.Copy(GetMode(PackageType.USB_DATA, ParamType.MODE, _mode), 0, temp, counter, MODE_SIZE);
            counter += MODE_SIZE;

            Array.Copy(GetConfig(PackageType.USB_DATA, ParamType.CONFIG, _config), 0, temp, counter, CONFIG_SIZE);
            counter += CONFIG_SIZE;

            // Delay order here is SYS, SUB, SAT, which differs from the SYS, SAT, SUB order in
            // CheckParameters and must stay equal to the order in SetAllParam.
            Array.Copy(GetDelay(PackageType.USB_DATA, ParamType.DELAY_SYS, DelaySYS.DmtValue), 0, temp, counter, DELAY_SIZE);
            counter += DELAY_SIZE;

            Array.Copy(GetDelay(PackageType.USB_DATA, ParamType.DELAY_SUB, DelaySUB.DmtValue), 0, temp, counter, DELAY_SIZE);
            counter += DELAY_SIZE;

            Array.Copy(GetDelay(PackageType.USB_DATA, ParamType.DELAY_SAT, DelaySAT.DmtValue), 0, temp, counter, DELAY_SIZE);
            counter += DELAY_SIZE;

            Array.Copy(GetVolume(PackageType.USB_DATA, ParamType.VOLUME_SYS, _volume_sys), 0, temp, counter, VOLUME_SIZE);
            counter += VOLUME_SIZE;

            Array.Copy(GetVolume(PackageType.USB_DATA, ParamType.VOLUME_SUB, _volume_sub), 0, temp, counter, VOLUME_SIZE);
            counter += VOLUME_SIZE;

            Array.Copy(GetVolume(PackageType.USB_DATA, ParamType.VOLUME_SAT, _volume_sat), 0, temp, counter, VOLUME_SIZE);
            counter += VOLUME_SIZE;

            Array.Copy(GetEQ(PackageType.USB_DATA, ParamType.EQ1, _filters[0]), 0, temp, counter, EQ_SIZE);
            counter += EQ_SIZE;

            Array.Copy(GetEQ(PackageType.USB_DATA, ParamType.EQ2, _filters[1]), 0, temp, counter, EQ_SIZE);
            counter += EQ_SIZE;

            Array.Copy(GetEQ(PackageType.USB_DATA, ParamType.EQ3, _filters[2]), 0, temp, counter, EQ_SIZE);
            counter += EQ_SIZE;

            Array.Copy(GetEQ(PackageType.USB_DATA, ParamType.EQ4, _filters[3]), 0, temp, counter, EQ_SIZE);
            counter += EQ_SIZE;

            Array.Copy(GetEQ(PackageType.USB_DATA, ParamType.EQ5, _filters[4]), 0, temp, counter, EQ_SIZE);
            counter += EQ_SIZE;

            // The counter ends at 48, so the 60-byte scratch array is trimmed to 48 bytes.
            byte[] retBytes = new byte[counter];

            Array.Copy(temp, 0, retBytes, 0, counter);

            return retBytes;
        }

        /// <summary>
        /// 35 entries: 4 single values, 3 delays, 3 volumes and 5 bands of 5 sub-values each. Pink
        /// noise and input source are not included. Each value is stored as a double, and
        /// SetPresetParams casts it back.
        /// </summary>
        public PresetParam[] GetPresetParam()
        {
            PresetParam[] retParams = new PresetParam[35] 
                                            {
                                                new PresetParam(ParamType.MODEL, SubParamType.NO, (double)_dev_model),
                                                new PresetParam(ParamType.VERSION, SubParamType.NO, _dev_version),
                                                new PresetParam(ParamType.MODE, SubParamType.NO, _mode),
                                                new PresetParam(ParamType.CONFIG, SubParamType.NO, _config),

                                                new PresetParam(ParamType.DELAY_SYS, SubParamType.NO, DelaySYS.DmtValue),
                                                new PresetParam(ParamType.DELAY_SUB, SubParamType.NO, DelaySUB.DmtValue),
                                                new PresetParam(ParamType.DELAY_SAT, SubParamType.NO, DelaySAT.DmtValue),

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
                                                new PresetParam(ParamType.EQ5, SubParamType.EQ_Q, _filters[4].Q),
                                            };

              return retParams;
        }
            
        /// <summary>
        /// Finds each entry's target by Param and, for EQ entries, by SubParam. Unknown types are
        /// skipped, and a later duplicate overwrites an earlier one. Model, version, mode, config
        /// and the volumes are written to backing fields, so they raise neither notifications nor
        /// pending flags. The casts truncate toward zero: a mode of 2.9 becomes 2, and a Freq of
        /// 1999.7 becomes 1999.
        /// </summary>
        public void SetPresetParams(PresetParam[] preset)
        {
            foreach (PresetParam param in preset)
            {
                if (param.Param == ParamType.MODEL)
                {
                    // The double is cast straight to the enum, so a value such as 3.0 becomes
                    // ModelType 3 whether or not that member exists.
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
                    // Goes through the delay's public setter rather than a backing field. When
                    // called from a constructor no ValueChanged handler is attached yet.
                    DelaySYS.DmtValue = (float)param.Value;
                }
                else if (param.Param == ParamType.DELAY_SUB)
                {
                    DelaySUB.DmtValue = (float)param.Value;
                }
                else if (param.Param == ParamType.DELAY_SAT)
                {
                    DelaySAT.DmtValue = (float)param.Value;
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
                    // An EQ entry with any other SubParam, including NO, is ignored for the band.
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
        /// Returns at most one packet per call, chosen in this fixed order: delays SYS, SAT, SUB,
        /// then EQ1 to EQ5, volumes SYS, SAT, SUB, mode, config and pink noise. Only the returned
        /// parameter's flag is cleared, so the caller must keep calling until it gets null.
        /// Example: after VolumeSUB and EQ2 change, the first call returns the 8-byte EQ2 packet,
        /// the second the 3-byte VOLUME_SUB packet, and the third null. Each packet holds the value
        /// current at call time, so several edits between calls go out once. isChanged is left as
        /// it is.
        /// </summary>
        public byte[] CheckParameters()
        {
            if (_delay_sysChanged)
            {
                _delay_sysChanged = false;
                return GetDelay(PackageType.USB_PARAM, ParamType.DELAY_SYS, DelaySYS.DmtValue);
            }
            else if (_delay_satChanged)
            {
                _delay_satChanged = false;
                return GetDelay(PackageType.USB_PARAM, ParamType.DELAY_SAT, DelaySAT.DmtValue);
            }
            else if (_delay_subChanged)
            {
                _delay_subChanged = false;
                return GetDelay(PackageType.USB_PARAM, ParamType.DELAY_SUB, DelaySUB.DmtValue);
            }
            else if (_peq1Changed)
            {
                _peq1Changed = false;
                return GetEQ(PackageType.USB_PARAM, ParamType.EQ1, _filters[0]);
            }
            else if (_peq2Changed)
            {
                _peq2Changed = false;
                return GetEQ(PackageType.USB_PARAM, ParamType.EQ2, _filters[1]);
            }
            else if (_peq3Changed)
            {
                _peq3Changed = false;
                return GetEQ(PackageType.USB_PARAM, ParamType.EQ3, _filters[2]);
            }
             else if (_peq4Changed)
            {
                _peq4Changed = false;
                return GetEQ(PackageType.USB_PARAM, ParamType.EQ4, _filters[3]);
            }
             else if (_peq5Changed)
            {
                _peq5Changed = false;
                return GetEQ(PackageType.USB_PARAM, ParamType.EQ5, _filters[4]);
            }

            else if (_volume_sysChanged)
            {
                _volume_sysChanged = false;
                return GetVolume(PackageType.USB_PARAM, ParamType.VOLUME_SYS, _volume_sys);
            }
            else if (_volume_satChanged)
            {
                _volume_satChanged = false;
                return GetVolume(PackageType.USB_PARAM, ParamType.VOLUME_SAT, _volume_sat);
            }
            else if (_volume_subChanged)
            {
                _volume_subChanged = false;
                return GetVolume(PackageType.USB_PARAM, ParamType.VOLUME_SUB, _volume_sub);
            }
            else if (_modeChanged)
            {
                _modeChanged = false;
                return GetMode(PackageType.USB_PARAM, ParamType.MODE, _mode);
            }
            else if (_configChanged)
            {
                _configChanged = false;
                return GetConfig(PackageType.USB_PARAM, ParamType.CONFIG, _config);
            }
            else if (_pinknoiseChanged)
            {
                _pinknoiseChanged = false;
                return GetPinkNoise(PackageType.USB_PARAM, ParamType.PINKNOISE, _pinknoise);
            }
            // Nothing is pending.
            return null;
        }


        #region USB Communication
        /// <summary>
        /// In USB_PARAM mode the ParamType byte comes first, for CheckParameters. In every other
        /// mode only the value bytes are returned, for GetAllParam. The Get* methods below all
        /// follow this rule.
        /// </summary>
        byte[] GetModel(PackageType package, ParamType param, ModelType model)
        {
            byte[] outresults;
            if (package == PackageType.USB_PARAM)
            {
                outresults = new byte[2] { (byte)param, (byte)model};
            }
            else
            {
                outresults = new byte[1] { (byte)model };
            }

            return outresults;
        }
        byte[] GetVersion(PackageType package, ParamType param, double ver)
        {
            // Multiplies by 10 and truncates without rounding, so 1.0 gives 10 and 1.25 gives 12.
            // SetVersion divides by 10 again.
            byte value = (byte)(ver * 10);
            byte[] outresults;
            if (package == PackageType.USB_PARAM)
            {
                outresults = new byte[2] { (byte)param, value };
            }
            else
            {
                outresults = new byte[1] { value };
            }

            return outresults;
        }

        byte[] GetVolume(PackageType package, ParamType param, double volume)
        {
            // Rounds to one decimal, scales to tenths and splits into two bytes, high byte first.
            // For example, -12.5 becomes -125, sent as 0xFF 0x83, which SetVolume reads back as a
            // signed short, -12.5. Only values whose tenths fit in a signed 16-bit number read
            // back the same.
            int vol = (int)(Math.Round(volume, 1) * 10);

            byte msb = (byte)((vol >> 8) & 0xff);
            byte lsb = (byte)((vol) & 0xff);
            byte[] outresults;
            if (package == PackageType.USB_PARAM)
            {
                outresults = new byte[3] { (byte)param, msb, lsb };
            }
            else
            {
                outresults = new byte[2] { msb, lsb };
            }

            return outresults;
        }

        byte[] GetDelay(PackageType package, ParamType param, double delay)
        {
            // One byte of tenths after rounding to one decimal, so 2.5 goes out as 25 and SetDelay
            // gives 2.5 back. The round trip holds for 0 to 25.5.
            byte value = (byte)(Math.Round(delay, 1) * 10);
            byte[] outresults;
            if (package == PackageType.USB_PARAM)
            {
                outresults = new byte[2] { (byte)param, value };
            }
            else
            {
                outresults = new byte[1] { value };
            }

            return outresults;
        }

        byte[] GetMode(PackageType package, ParamType param, int mode)
        {
            // The int is cast to a byte, so mode values above 255 do not keep their upper bits.
            byte value = (byte)mode;
            byte[] outresults;

            if (package == PackageType.USB_PARAM)
            {
                outresults = new byte[2] { (byte)param, value };
            }
            else
            {
                outresults = new byte[1] { value };
            }

            return outresults;
        }

        byte[] GetConfig(PackageType package, ParamType param, int config)
        {
            // The int is cast to a byte, like GetMode.
            byte value = (byte)config;
            byte[] outresults;

            if (package == PackageType.USB_PARAM)
            {
                outresults = new byte[2] { (byte)param, value };
            }
            else
            {
                outresults = new byte[1] { value };
            }

            return outresults;
        }

        /// <summary>
        /// Block order is state, type, Freq, Boost, Q. Freq is 16 bits, high byte first. Boost is
        /// held in iBoost as signed 16-bit tenths, high byte first. Q is one byte of tenths. Freq
        /// 2000 gives 0x07 0xD0, Boost -3.5 gives -35 (0xFF 0xDD), and Q 1.0 gives 10. USB_PARAM
        /// puts the ParamType byte in front, making 8 bytes.
        /// </summary>
        byte[] GetEQ(PackageType package, ParamType param, IFilter filter)
        {
            // Boost is rounded to one decimal before it is scaled to tenths. SetEQ_Boost reverses
            // this by reading the pair as a signed short.
            int iBoost = (int)(Math.Round(filter.Boost, 1) * 10);

            byte state = (byte)filter.State;
            byte type = (byte)filter.Type;
            // Freq is split unsigned, so SetEQ_Freq gives back 0 to 65535 exactly.
            byte freq1 = (byte)((filter.Freq >> 8) & 0xff);
            byte freq2 = (byte)((filter.Freq) & 0xff);
            byte boost1 = (byte)((iBoost >> 8) & 0xff);
            byte boost2 = (byte)((iBoost) & 0xff);
            // One byte of tenths: Q 2.5 goes out as 25, and SetEQ_Q reads it back as 2.5. The
            // round trip holds up to 25.5.
            byte Q = (byte)(Math.Round(filter.Q, 1) * 10);

            byte[] outresults;

            if (package == PackageType.USB_PARAM)
            {
                outresults = new byte[8] { (byte)param, state, type, freq1, freq2, boost1, boost2, Q };
            }
            else
            {
                outresults = new byte[7] { state, type, freq1, freq2, boost1, boost2, Q };
            }

            return outresults;
        }

        byte[] GetPinkNoise(PackageType package, ParamType param, double value)
        {
            // Not scaled to tenths like the other values. It is rounded, then truncated to a whole
            // number, then cast to a byte, so -12.7 goes out as -12. A negative whole number goes
            // out as its low 8 bits in two's complement: -50 is sent as 0xCE and -49 as 0xCF. Pink
            // noise is sent only through CheckParameters and is not part of GetAllParam.
            byte val = (byte)(int)(Math.Round(value, 1));
            byte[] outresults;

            if (package == PackageType.USB_PARAM)
            {
                outresults = new byte[2] { (byte)param, val };
            }
            else
            {
                outresults = new byte[1] { val };
            }

            return outresults;
        }

        #region Setter
        /// <summary>
        /// Each reader takes the value at the given offset of a GetAllParam-style image, without a
        /// ParamType prefix, and undoes the matching Get* encoding.
        /// </summary>
        private ModelType SetModel(byte[] Buf, int counter)
        {
            return (ModelType)Buf[counter];
        }

        private double SetVersion(byte[] Buf, int counter)
        {
            // A version byte of 10 reads as 1.0, and 12 reads as 1.2.
            return Buf[counter] / 10.0;
        }

        private double SetVolume(byte[] Buf, int counter)
        {
            byte hi = Buf[counter];
            byte lo = Buf[counter + 1];

            // The short cast sign-extends the pair: 0x00 0x3C gives 60, which is 6.0, and 0xFF
            // 0x83 gives -125, which is -12.5.
            return (short)(hi << 8 | lo) / 10.0;
        }

        private float SetDelay(byte[] Buf, int counter)
        {
            // A byte of 25 reads as 2.5. Delays decode only from 0 to 25.5.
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

        private int SetEQ_Freq(byte[] Buf, int counter)
        {
            byte msb = Buf[counter];
            byte lsb = Buf[counter + 1];

            // Unsigned, high byte first: 0x07 0xD0 gives 2000.
            return (msb << 8) | lsb;
        }

        private float SetEQ_Boost(byte[] Buf, int counter)
        {
            byte msb = Buf[counter];
            byte lsb = Buf[counter + 1];

            // Signed via the short cast: 0xFF 0xDD gives -35, which reads as -3.5.
            return ((short)((msb << 8) | lsb)) / 10.0f;
        }

        private float SetEQ_Q(byte[] Buf, int counter)
        {
            // A byte of 10 reads as Q 1.0.
            return Buf[counter] / 10.0f;
        }
        #endregion
        #endregion

        #region EventHandlers
        /// <summary>
        /// Delay handlers raise both the delay's send flag and isChanged, which notifies listeners.
        /// They are attached only at the end of each constructor, so initial loading does not reach
        /// them.
        /// </summary>
        private void _delay_sys_ValueChanged(object sender, System.Windows.RoutedPropertyChangedEventArgs<float> e)
        {
            _delay_sysChanged = true;
            isChanged = true;
        }

        private void _delay_sat_ValueChanged(object sender, System.Windows.RoutedPropertyChangedEventArgs<float> e)
        {
            _delay_satChanged = true;
            isChanged = true;
        }

        private void _delay_sub_ValueChanged(object sender, System.Windows.RoutedPropertyChangedEventArgs<float> e)
        {
            _delay_subChanged = true;
            isChanged = true;
        }

        /// <summary>
        /// Attached to _filters[0] only, so this band goes out as EQ1 from the first list entry.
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
        #endregion

        #region Protected Methods
        /// <summary>
        /// The setters call these hooks before notifying. An override that does not call the base
        /// method leaves the flag down, and CheckParameters never sends that parameter.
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
        /// The ANALOG source shows the master-gain panel, hides the pink-noise panel and sets
        /// PinkNoise to -50. The value 1 does the opposite and sets -49. Any other value changes
        /// nothing here.
        /// </summary>
        protected virtual void OnInputSourceChanged()
        {
            if (_input_source == (int)InputSourceType.ANALOG)
            {
                MasterGainPanel = Visibility.Visible;
                PinkNoisePanel = Visibility.Hidden;
                PinkNoise = PINKNOISE_MIN;
                // Set by hand because the PinkNoise setter skips equal values. If pink noise is
                // already -50, switching to ANALOG still queues a PINKNOISE packet.
                _pinknoiseChanged = true;
            }
            else if (_input_source == 1)
            {
                MasterGainPanel = Visibility.Hidden;
                PinkNoisePanel = Visibility.Visible;

                // PINKNOISE_MIN + 1 is -49. It differs from the default of -50, so the setter
                // always raises the flag here unless pink noise is already -49.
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
        #endregion

        #region Private Fields
        /// <summary>
        /// Defaults to 0 until a buffer, a preset or the Mode setter assigns it.
        /// </summary>
        private int _mode;
        private double _volume_sys;
        private double _volume_sat;
        private double _volume_sub;
        private DelayViewModel _delay_sys;
        private DelayViewModel _delay_sat;
        private DelayViewModel _delay_sub;
        private ChannelViewModel _channel;
        /// <summary>
        /// Replaced with a cleared, refilled list by SetAllParam. Every other member expects
        /// exactly five entries and indexes 0 to 4 directly.
        /// </summary>
        private List<IFilter> _filters;
        /// <summary>
        /// Starts at 0 and changes only through InputSource, so OnInputSourceChanged runs only
        /// after a real change.
        /// </summary>
        private int _input_source;
        /// <summary>
        /// Defaults to the first Visibility member, Visible, until OnInputSourceChanged or the
        /// setter changes it.
        /// </summary>
        private Visibility _master_gain_panel;
        #endregion

    }
}
