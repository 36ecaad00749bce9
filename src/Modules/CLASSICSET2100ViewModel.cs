/*
 * Keeps the editable settings of a CLASSICSET2100 sound unit: system, satellite and sub volumes
 * and delays, five parametric EQ bands, mode, config, input source and a pink-noise level. It
 * moves that state in and out of three forms. The first is a 48-byte data block, read by
 * SetAllParam and written by GetAllParam. The second is a flat list of PresetParam entries. The
 * third is single-parameter packets, one per changed setting. Property setters and the delay and
 * filter events set per-parameter change flags, and each CheckParameters call drains one flag into
 * one packet. The constructors load their state before attaching event handlers, so loading does
 * not mark anything as changed.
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
    /// PropertyChangedBase supplies NotifyOfPropertyChange, which the setters call after they
    /// update their backing field, so bound views read the new value.
    /// </summary>
    public class CLASSICSET2100ViewModel : PropertyChangedBase
    {
        /// <summary>
        /// Defaults that a buffer or preset load overwrites; a version of 1.0 goes out as the byte
        /// 10, because versions travel as tenths.
        /// </summary>
        private ModelType _dev_model = ModelType.CLASSICSET2100;
        private double _dev_version = 1.0;
        /// <summary>
        /// Size of the scratch array GetAllParam fills before trimming it to the bytes actually
        /// written (48 with the sizes below).
        /// </summary>
        private const int MAXPACKETSIZE = 60;
        /// <summary>
        /// Byte counts of each field in the USB_DATA layout; a USB_PARAM packet of the same field
        /// carries one extra leading byte for the parameter id.
        /// </summary>
        private const int VERSION_SIZE = 1;
        private const int MODEL_SIZE = 1;
        private const int MODE_SIZE = 1;
        private const int CONFIG_SIZE = 1;
        private const int DELAY_SIZE = 1;
        private const int VOLUME_SIZE = 2;
        private const int EQ_SIZE = 7;
        /// <summary>
        /// Pink noise starts at this floor, and OnInputSourceChanged resets it to this value or to
        /// one above it.
        /// </summary>
        private const int PINKNOISE_MIN = -50;
        private double _pinknoise = PINKNOISE_MIN;
        /// <summary>
        /// Stays hidden until OnInputSourceChanged takes its second branch.
        /// </summary>
        private Visibility _pinknoise_panel = Visibility.Hidden;

        /// <summary>
        /// Raised only by the delay and filter event handlers; the volume, mode, config and
        /// pink-noise hooks set their own flag but leave this one alone, and nothing in this class
        /// clears it.
        /// </summary>
        private bool _isChanged = false;
        /// <summary>
        /// One pending-send flag per parameter; CheckParameters reads them in a fixed priority and
        /// clears each one as it returns its packet.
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

        private int _config;
        private int _mode;
        private double _volume_sys;
        private double _volume_sat;
        private double _volume_sub;
        /// <summary>
        /// Delay values live inside these child view models; their ValueChanged events are what
        /// mark a delay as dirty.
        /// </summary>
        private DelayViewModel _delay_sys;
        private DelayViewModel _delay_sat;
        private DelayViewModel _delay_sub;
        private ChannelViewModel _channel;
        /// <summary>
        /// The same list object is handed to _channel.Filters, so both see the same bands; index i
        /// is band EQ(i+1), and every indexed access here needs at least five entries.
        /// </summary>
        private List<IFilter> _filters;
        /// <summary>
        /// Only drives the panels and the pink-noise level through OnInputSourceChanged; no packet,
        /// data block or preset carries it.
        /// </summary>
        private int _input_source;
        /// <summary>
        /// Left at the enum default, which is Visible for the WPF Visibility type, until an input
        /// source is chosen.
        /// </summary>
        private Visibility _master_gain_panel;
        public ModelType Model { get => _dev_model; set { _dev_model = value; NotifyOfPropertyChange(() => Model); } }
        public double Version { get => _dev_version; set { _dev_version = value; NotifyOfPropertyChange(() => Version); } }
        /// <summary>
        /// Public setter, so a caller can reset it after saving or sending.
        /// </summary>
        public bool isChanged { get => _isChanged; set { _isChanged = value; NotifyOfPropertyChange(() => isChanged); } }

        public ChannelViewModel Channel { get => _channel; set { _channel = value; NotifyOfPropertyChange(() => Channel); } }
        public double VolumeSYS
        {
            get => _volume_sys;
            // Unlike the other volume setters this one has no equality guard, so assigning the
            // current value still queues a VOLUME_SYS packet.
            set
            {
                _volume_sys = value;
                OnVolumeSYSChanged();
                NotifyOfPropertyChange(() => VolumeSYS);
            }
        }
        public double VolumeSUB
        {
            get => _volume_sub;
            set
            {
                // The guard keeps a rebind with an equal value from queueing a packet.
                if (_volume_sub == value) return;
                _volume_sub = value;
                OnVolumeSUBChanged();
                NotifyOfPropertyChange(() => VolumeSUB);
            }
        }
        public double VolumeSAT
        {
            get => _volume_sat;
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
            get => _pinknoise;
            set
            {
                // Because of this guard, re-setting the same level does not raise the flag, which
                // is why OnInputSourceChanged also sets _pinknoiseChanged itself.
                if (_pinknoise == value) return;
                _pinknoise = value;
                OnPinkNoiseChanged();
                NotifyOfPropertyChange(() => PinkNoise);
            }
        }


        /// <summary>
        /// Read-only: callers change the value on the returned DelayViewModel, and its ValueChanged
        /// event records the change.
        /// </summary>
        public DelayViewModel DelaySYS => _delay_sys;
        public DelayViewModel DelaySAT => _delay_sat;
        public DelayViewModel DelaySUB => _delay_sub;

        public int Mode
        {
            get => _mode;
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
            get => _config;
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
            get => _input_source;
            set
            {
                // Assigning the current source again returns early, so the panels and the
                // pink-noise reset run only on a real change.
                if (_input_source == value) return;
                _input_source = value;
                OnInputSourceChanged();
                NotifyOfPropertyChange(() => InputSource);

            }
        }

        public Visibility MasterGainPanel { get => _master_gain_panel; set { _master_gain_panel = value; NotifyOfPropertyChange(() => MasterGainPanel); } }
        /// <summary>
        /// Hidden, not Collapsed, so in WPF the panel keeps its layout space while invisible.
        /// </summary>
        public Visibility PinkNoisePanel { get => _pinknoise_panel; set { _pinknoise_panel = value; NotifyOfPropertyChange(() => PinkNoisePanel); } }

        /// <summary>
        /// Builds a unit with default settings: five enabled PEQ bands and delays at the values the
        /// DelayViewModel constructors set.
        /// </summary>
        public CLASSICSET2100ViewModel()
        {

            // The arguments are state, type, frequency, boost and Q, the same order SetAllParam
            // uses; the bands sit at 50, 100, 500, 2000 and 5000 Hz with 0 boost and Q 1.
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
            // Each band gets its own handler so CheckParameters can resend just that band; the
            // index here must match the EQ number used in GetEQ calls.
            _filters[0].AudioFilterChanged += PEQ1_AudioFilterChanged;
            _filters[1].AudioFilterChanged += PEQ2_AudioFilterChanged;
            _filters[2].AudioFilterChanged += PEQ3_AudioFilterChanged;
            _filters[3].AudioFilterChanged += PEQ4_AudioFilterChanged;
            _filters[4].AudioFilterChanged += PEQ5_AudioFilterChanged;
            _delay_sys = new DelayViewModel("SYS", 0, 7);
            _delay_sat = new DelayViewModel("SAT", 0, 2);
            _delay_sub = new DelayViewModel("SUB", 0, 2);
            _delay_sys.ValueChanged += _delay_sys_ValueChanged;
            _delay_sat.ValueChanged += _delay_sat_ValueChanged;
            _delay_sub.ValueChanged += _delay_sub_ValueChanged;
        }
        /// <summary>
        /// Builds the unit from a data block in the GetAllParam layout; the delay, filter and
        /// channel objects must exist before SetAllParam writes into them.
        /// </summary>
        public CLASSICSET2100ViewModel(byte[] buffer)
        {
            _delay_sys = new DelayViewModel("SYS", 0, 7);
            _delay_sat = new DelayViewModel("SAT", 0, 2);
            _delay_sub = new DelayViewModel("SUB", 0, 2);
            _filters = new List<IFilter>();
            _channel = new ChannelViewModel();
            // SetAllParam replaces the filter objects, so the handlers are attached only after it
            // returns; attaching earlier would leave them on discarded filters, and loading would
            // count as edits.
            SetAllParam(buffer);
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
        /// Builds the unit from a preset list; entries the list lacks keep the defaults below.
        /// </summary>
        public CLASSICSET2100ViewModel(PresetParam[] preset)
        {
            _delay_sys = new DelayViewModel("SYS", 0, 7);
            _delay_sat = new DelayViewModel("SAT", 0, 2);
            _delay_sub = new DelayViewModel("SUB", 0, 2);
            _channel = new ChannelViewModel();
            // The five default bands must exist first because SetPresetParams only assigns
            // properties on _filters[0] to _filters[4] and never adds bands.
            _filters = new List<IFilter>()
            {
                new FilterViewModel(FilterState.FilterON,(int)EqType.PEQ,50,0,1),
                new FilterViewModel(FilterState.FilterON,(int)EqType.PEQ,100,0,1),
                new FilterViewModel(FilterState.FilterON,(int)EqType.PEQ,500,0,1),
                new FilterViewModel(FilterState.FilterON,(int)EqType.PEQ,2000,0,1),
                new FilterViewModel(FilterState.FilterON,(int)EqType.PEQ,5000,0,1)
            };
            // Runs before any handler is attached, so whatever events these assignments might
            // raise set no change flags.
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
        /// Reads the fixed 48-byte layout that GetAllParam writes: model, version, mode, config,
        /// delays SYS, SUB, SAT, volumes SYS, SUB, SAT, then five 7-byte EQ bands. A shorter buffer
        /// makes the indexing throw. Fields are written directly, bypassing the setters, so no
        /// change flags are raised and no notifications fire. _filters is cleared first, so the
        /// bands land at indexes 0 to 4.
        /// </summary>
        public void SetAllParam(byte[] buffer)
        {
            int counter=0;
            _dev_model = SetModel(buffer,counter);
            counter += MODEL_SIZE;
            _dev_version = SetVersion(buffer, counter);
            counter += VERSION_SIZE;
            _mode = SetMode(buffer, counter);
            counter += MODE_SIZE;
            _config = SetConfig(buffer, counter);
            counter += CONFIG_SIZE;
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
            // Clearing the shared list keeps _channel.Filters pointing at the new bands, but only
            // the constructors attach AudioFilterChanged handlers to them.
            _filters.Clear();
            // Within each 7-byte band, state is at +0, type at +1, frequency at +2 and +3, boost
            // at +4 and +5, and Q at +6, matching GetEQ.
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
        /// Serialises the state into the data block SetAllParam reads; it uses the USB_DATA form of
        /// each encoder, which leaves out the parameter-id byte.
        /// </summary>
        public byte[] GetAllParam()
        {
            int counter = 0;
            byte[] buff = new byte[MAXPACKETSIZE];
            // Each Array.Copy takes exactly the field's size from the encoder output; a USB_DATA
            // packet is exactly that long, so nothing is cut off.
            Array.Copy(GetModel(PackageType.USB_DATA, ParamType.MODEL, _dev_model), 0, buff, counter, MODEL_SIZE);
            counter += MODEL_SIZE;
            Array.Copy(GetVersion(PackageType.USB_DATA, ParamType.VERSION, _dev_version), 0, buff, counter, VERSION_SIZE);
            counter += VERSION_SIZE;
            Array.Copy(GetMode(PackageType.USB_DATA, ParamType.MODE, _mode), 0, buff, counter, MODE_SIZE);
            counter += MODE_SIZE;
            Array.Copy(GetConfig(PackageType.USB_DATA, ParamType.CONFIG, _config), 0, buff, counter, CONFIG_SIZE);
            counter += CONFIG_SIZE;
            Array.Copy(GetDelay(PackageType.USB_DATA, ParamType.DELAY_SYS, _delay_sys.DmtValue), 0, buff, counter, DELAY_SIZE);
            counter += DELAY_SIZE;
            Array.Copy(GetDelay(PackageType.USB_DATA, ParamType.DELAY_SUB, _delay_sub.DmtValue), 0, buff, counter, DELAY_SIZE);
            counter += DELAY_SIZE;
            Array.Copy(GetDelay(PackageType.USB_DATA, ParamType.DELAY_SAT, _delay_sat.DmtValue), 0, buff, counter, DELAY_SIZE);
            counter += DELAY_SIZE;
            Array.Copy(GetVolume(PackageType.USB_DATA, ParamType.VOLUME_SYS, _volume_sys), 0, buff, counter, VOLUME_SIZE);
            counter += VOLUME_SIZE;
            Array.Copy(GetVolume(PackageType.USB_DATA, ParamType.VOLUME_SUB, _volume_sub), 0, buff, counter, VOLUME_SIZE);
            counter += VOLUME_SIZE;
            Array.Copy(GetVolume(PackageType.USB_DATA, ParamType.VOLUME_SAT, _volume_sat), 0, buff, counter, VOLUME_SIZE);
            counter += VOLUME_SIZE;
            Array.Copy(GetEQ(PackageType.USB_DATA, ParamType.EQ1, _filters[0]), 0, buff, counter, EQ_SIZE);
            counter += EQ_SIZE;
            Array.Copy(GetEQ(PackageType.USB_DATA, ParamType.EQ2, _filters[1]), 0, buff, counter, EQ_SIZE);
            counter += EQ_SIZE;
            Array.Copy(GetEQ(PackageType.USB_DATA, ParamType.EQ3, _filters[2]), 0, buff, counter, EQ_SIZE);
            counter += EQ_SIZE;
            Array.Copy(GetEQ(PackageType.USB_DATA, ParamType.EQ4, _filters[3]), 0, buff, counter, EQ_SIZE);
            counter += EQ_SIZE;
            Array.Copy(GetEQ(PackageType.USB_DATA, ParamType.EQ5, _filters[4]), 0, buff, counter, EQ_SIZE);
            counter += EQ_SIZE;
            // Trims the 60-byte scratch array to the 48 bytes written, so the result length
            // matches what SetAllParam expects.
            byte[] _buff = new byte[counter];
            Array.Copy(buff, 0, _buff, 0, counter);
            return _buff;
        }
        /// <summary>
        /// Returns 35 entries: ten single values, then five per band for EQ1 to EQ5; pink noise is
        /// not included.
        /// </summary>
        public PresetParam[] GetPresetParam()
        {
            PresetParam[] preset = {
                // Model
                new PresetParam(ParamType.MODEL, SubParamType.NO, (double)_dev_model),
                new PresetParam(ParamType.VERSION, SubParamType.NO, _dev_version),
                new PresetParam(ParamType.MODE,SubParamType.NO,_mode),
                new PresetParam(ParamType.CONFIG,SubParamType.NO,_config),
                new PresetParam(ParamType.DELAY_SYS,SubParamType.NO,_delay_sys.DmtValue),
                new PresetParam(ParamType.DELAY_SUB,SubParamType.NO,_delay_sub.DmtValue),
                new PresetParam(ParamType.DELAY_SAT,SubParamType.NO,_delay_sat.DmtValue),
                new PresetParam(ParamType.VOLUME_SYS,SubParamType.NO,_volume_sys),
                new PresetParam(ParamType.VOLUME_SUB,SubParamType.NO,_volume_sub),
                new PresetParam(ParamType.VOLUME_SAT,SubParamType.NO,_volume_sat),
                // EQ1
                new PresetParam(ParamType.EQ1,SubParamType.EQ_STATE,(int)_filters[0].State),
                new PresetParam(ParamType.EQ1,SubParamType.EQ_TYPE,_filters[0].Type),
                new PresetParam(ParamType.EQ1,SubParamType.EQ_BOOST,_filters[0].Boost),
                new PresetParam(ParamType.EQ1,SubParamType.EQ_FREQ,_filters[0].Freq),
                new PresetParam(ParamType.EQ1,SubParamType.EQ_Q,_filters[0].Q),
                // EQ 2
                new PresetParam(ParamType.EQ2,SubParamType.EQ_STATE,(int)_filters[1].State),
                new PresetParam(ParamType.EQ2,SubParamType.EQ_TYPE,_filters[1].Type),
                new PresetParam(ParamType.EQ2,SubParamType.EQ_BOOST,_filters[1].Boost),
                new PresetParam(ParamType.EQ2,SubParamType.EQ_FREQ,_filters[1].Freq),
                new PresetParam(ParamType.EQ2,SubParamType.EQ_Q,_filters[1].Q),
                //EQ 3
                new PresetParam(ParamType.EQ3,SubParamType.EQ_STATE,(int)_filters[2].State),
                new PresetParam(ParamType.EQ3,SubParamType.EQ_TYPE,_filters[2].Type),
                new PresetParam(ParamType.EQ3,SubParamType.EQ_BOOST,_filters[2].Boost),
                new PresetParam(ParamType.EQ3,SubParamType.EQ_FREQ,_filters[2].Freq),
                new PresetParam(ParamType.EQ3,SubParamType.EQ_Q,_filters[2].Q),
                //EQ 4
                new PresetParam(ParamType.EQ4,SubParamType.EQ_STATE,(int)_filters[3].State),
                new PresetParam(ParamType.EQ4,SubParamType.EQ_TYPE,_filters[3].Type),
                new PresetParam(ParamType.EQ4,SubParamType.EQ_BOOST,_filters[3].Boost),
                new PresetParam(ParamType.EQ4,SubParamType.EQ_FREQ,_filters[3].Freq),
                new PresetParam(ParamType.EQ4,SubParamType.EQ_Q,_filters[3].Q),
                //EQ 5
                new PresetParam(ParamType.EQ5,SubParamType.EQ_STATE,(int)_filters[4].State),
                new PresetParam(ParamType.EQ5,SubParamType.EQ_TYPE,_filters[4].Type),
                new PresetParam(ParamType.EQ5,SubParamType.EQ_BOOST,_filters[4].Boost),
                new PresetParam(ParamType.EQ5,SubParamType.EQ_FREQ,_filters[4].Freq),
                new PresetParam(ParamType.EQ5,SubParamType.EQ_Q,_filters[4].Q),
            };
            return preset;
        }

        /// <summary>
        /// Matches each entry by Param and then SubParam, so entry order is free; unmatched entries
        /// are skipped and, for a repeated entry, the last one wins.
        /// </summary>
        public void SetPresetParams(PresetParam[] preset)
        {
            foreach (var item in preset)
            {
                // Values travel as double: the int casts truncate toward zero (2.9 gives 2), and
                // delays, boost and Q are narrowed to float.
                if (item.Param == ParamType.MODEL) _dev_model = (ModelType)item.Value;
                else if (item.Param == ParamType.VERSION) _dev_version = item.Value;
                else if (item.Param == ParamType.MODE) _mode = (int)item.Value;
                else if (item.Param == ParamType.CONFIG) _config = (int)item.Value;
                else if (item.Param == ParamType.DELAY_SYS) _delay_sys.DmtValue = (float)item.Value;
                else if (item.Param == ParamType.DELAY_SUB) _delay_sub.DmtValue = (float)item.Value;
                else if (item.Param == ParamType.DELAY_SAT) _delay_sat.DmtValue = (float)item.Value;
                else if (item.Param == ParamType.VOLUME_SYS) _volume_sys = item.Value;
                else if (item.Param == ParamType.VOLUME_SUB) _volume_sub = item.Value;
                else if (item.Param == ParamType.VOLUME_SAT) _volume_sat = item.Value;
                else if (item.Param == ParamType.EQ1)
                {
                    if (item.SubParam == SubParamType.EQ_STATE) _filters[0].State = (FilterState)item.Value;
                    else if (item.SubParam == SubParamType.EQ_TYPE) _filters[0].Type = (int)item.Value;
                    else if (item.SubParam == SubParamType.EQ_BOOST) _filters[0].Boost = (float)item.Value;
                    else if (item.SubParam == SubParamType.EQ_FREQ) _filters[0].Freq = (int)item.Value;
                    else if (item.SubParam == SubParamType.EQ_Q) _filters[0].Q = (float)item.Value;
                }
                else if (item.Param == ParamType.EQ2)
                {
                    if (item.SubParam == SubParamType.EQ_STATE) _filters[1].State = (FilterState)item.Value;
                    else if (item.SubParam == SubParamType.EQ_TYPE) _filters[1].Type = (int)item.Value;
                    else if (item.SubParam == SubParamType.EQ_BOOST) _filters[1].Boost = (float)item.Value;
                    else if (item.SubParam == SubParamType.EQ_FREQ) _filters[1].Freq = (int)item.Value;
                    else if (item.SubParam == SubParamType.EQ_Q) _filters[1].Q = (float)item.Value;
                }
                else if (item.Param == ParamType.EQ3)
                {
                    if (item.SubParam == SubParamType.EQ_STATE) _filters[2].State = (FilterState)item.Value;
                    else if (item.SubParam == SubParamType.EQ_TYPE) _filters[2].Type = (int)item.Value;
                    else if (item.SubParam == SubParamType.EQ_BOOST) _filters[2].Boost = (float)item.Value;
                    else if (item.SubParam == SubParamType.EQ_FREQ) _filters[2].Freq = (int)item.Value;
                    else if (item.SubParam == SubParamType.EQ_Q) _filters[2].Q = (float)item.Value;
                }
                else if (item.Param == ParamType.EQ4)
                {
                    if (item.SubParam == SubParamType.EQ_STATE) _filters[3].State = (FilterState)item.Value;
                    else if (item.SubParam == SubParamType.EQ_TYPE) _filters[3].Type = (int)item.Value;
                    else if (item.SubParam == SubParamType.EQ_BOOST) _filters[3].Boost = (float)item.Value;
                    else if (item.SubParam == SubParamType.EQ_FREQ) _filters[3].Freq = (int)item.Value;
                    else if (item.SubParam == SubParamType.EQ_Q) _filters[3].Q = (float)item.Value;
                }
                else if (item.Param == ParamType.EQ5)
                {
                    if (item.SubParam == SubParamType.EQ_STATE) _filters[4].State = (FilterState)item.Value;
                    else if (item.SubParam == SubParamType.EQ_TYPE) _filters[4].Type = (int)item.Value;
                    else if (item.SubParam == SubParamType.EQ_BOOST) _filters[4].Boost = (float)item.Value;
                    else if (item.SubParam == SubParamType.EQ_FREQ) _filters[4].Freq = (int)item.Value;
                    else if (item.SubParam == SubParamType.EQ_Q) _filters[4].Q = (float)item.Value;
                }
            }

        }

        /// <summary>
        /// Returns at most one packet per call, in the order delays, EQ1 to EQ5, volumes, mode,
        /// config, pink noise, so callers poll until it returns null to drain every pending change.
        /// </summary>
        public byte[] CheckParameters()
        {
            if (_delay_sysChanged)
            {
                // The flag is cleared before encoding, and the packet carries the value current at
                // this call, so several edits made between polls go out as one packet.
                _delay_sysChanged = false;
                return GetDelay(PackageType.USB_PARAM, ParamType.DELAY_SYS, _delay_sys.DmtValue);
            }
            else if (_delay_satChanged)
            {
                _delay_satChanged = false;
                return GetDelay(PackageType.USB_PARAM, ParamType.DELAY_SAT, _delay_sat.DmtValue);
            }
            else if (_delay_subChanged)
            {
                _delay_subChanged = false;
                return GetDelay(PackageType.USB_PARAM, ParamType.DELAY_SUB, _delay_sub.DmtValue);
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
            // Null means no parameter is waiting to be sent.
            return null;
        }

        /// <summary>
        /// Every encoder follows one pattern: USB_PARAM puts the parameter id first, and any other
        /// package type yields only the value bytes.
        /// </summary>
        private byte[] GetModel(PackageType package, ParamType param, ModelType model)
        {
            byte[] packet;
            if (package == PackageType.USB_PARAM)
            {
                packet = new byte[] {
                    ((byte)param)
                    ,((byte)model)
                };
            }
            else
            {
                packet = new byte[]
                {
                    ((byte)model)
                };
            }
            return packet;
        }
        private byte[] GetVersion(PackageType package, ParamType param, double ver)
        {
            // The version travels in tenths and is truncated, not rounded: 1.0 gives 10 and 1.25
            // gives 12.
            byte _byte = (byte)(ver * 10);
            byte[] packet;
            if (package == PackageType.USB_PARAM)
            {
                packet = new byte[]
                {
                    (byte)param,
                    _byte
                };
            }
            else
            {
                packet = new byte[]
                {
                    _byte
                };
            }
            return packet;
        }
        private byte[] GetVolume(PackageType package, ParamType param, double volume)
        {
            // Rounds to one decimal and sends signed tenths big-endian: -12.5 becomes -125, which
            // is 0xFF 0x83 as its two low bytes; SetVolume turns that back into -12.5.
            int vol = (int)((Math.Round(volume, 1)) * 10);
            byte _highbyte = (byte)((vol & 0xFF00) >> 8);
            byte _lowbyte = (byte)(vol & 0x00FF);

            byte[] packet;
            if (package == PackageType.USB_PARAM)
            {
                packet = new byte[]
                {
                    (byte)param,
                    _highbyte,
                    _lowbyte
                };
            }
            else
            {
                packet = new byte[]
                {
                    _highbyte,
                    _lowbyte
                };
            }
            return packet;
        }
        private byte[] GetDelay(PackageType package, ParamType param, double delay)
        {
            // Delays travel as unsigned tenths in one byte: 2.5 becomes 25.
            byte _byte = (byte)(Math.Round(delay, 1) * 10);
            byte[] packet;
            if (package == PackageType.USB_PARAM)
            {
                packet = new byte[]
                {
                    (byte)param,
                    _byte
                };
            }
            else
            {
                packet = new byte[]
                {
                    _byte
                };
            }
            return packet;
        }

        private byte[] GetMode(PackageType package, ParamType param, int mode)
        {
            // Only the low 8 bits of mode and config are sent.
            byte _byte = (byte)mode;
            byte[] packet;
            if (package == PackageType.USB_PARAM)
            {
                packet = new byte[]
                {
                    (byte)param,
                    _byte
                };
            }
            else
            {
                packet = new byte[]
                {
                    _byte
                };
            }
            return packet;
        }
        private byte[] GetConfig(PackageType package, ParamType param, int config)
        {
            byte _byte = (byte)config;
            byte[] packet;
            if (package == PackageType.USB_PARAM)
            {
                packet = new byte[]
                {
                    (byte)param,
                    _byte
                };
            }
            else
            {
                packet = new byte[]
                {
                    _byte
                };
            }
            return packet;
        }

        private byte[] GetEQ(PackageType package, ParamType param, IFilter filter)
        {
            // Boost is signed tenths in two bytes (-3.5 gives -35, sent as 0xFF 0xDD); frequency
            // is an unsigned 16-bit value (5000 gives 0x13 0x88); Q is one byte of tenths (1.0
            // gives 10).
            int _intboost = (int)(Math.Round(filter.Boost, 1) * 10);
            byte _state = (byte)filter.State;
            byte _type = (byte)filter.Type;
            byte _highfreq = (byte)((filter.Freq & 0xFF00) >> 8);
            byte _lowfreq = (byte)(filter.Freq & 0x00FF);
            byte _highboost = (byte)((_intboost & 0xFF00) >> 8);
            byte _lowboost = (byte)(_intboost & 0x00FF);
            byte _q = (byte)(Math.Round(filter.Q, 1) * 10);
            byte[] packet;
            if (package == PackageType.USB_PARAM)
            {
                // These eight bytes are the parameter id followed by the 7-byte band that
                // SetAllParam decodes at offsets +0 to +6.
                packet = new byte[]
                {
                    (byte)param,
                    _state,
                    _type,
                    _highfreq,
                    _lowfreq,
                    _highboost,
                    _lowboost,
                    _q,
                };
            }
            else
            {
                packet = new byte[]
                {
                    _state,
                    _type,
                    _highfreq,
                    _lowfreq,
                    _highboost,
                    _lowboost,
                    _q,
                };
            }
            return packet;
        }

        private byte[] GetPinkNoise(PackageType package, ParamType param, double value)
        {
            // Unlike the other levels, pink noise goes out in whole units with no scaling; in the
            // default unchecked context a negative level keeps only its low byte, so -50 is sent
            // as 0xCE.
            byte _byte = (byte)(int)Math.Round(value, 1);
            byte[] packet;
            if (package == PackageType.USB_PARAM)
            {
                packet = new byte[]
                {
                    (byte)param,
                    _byte
                };
            }
            else
            {
                packet = new byte[]
                {
                    _byte
                };
            }
            return packet;
        }
        /// <summary>
        /// The decoders below read the wire formats the Get encoders write; each one indexes the
        /// buffer directly and throws if the offset runs past its end.
        /// </summary>
        private ModelType SetModel(byte[] Buf, int counter)
        {
            return (ModelType)Buf[counter];
        }
        private double SetVersion(byte[] Buf, int counter)
        {
            // Returns tenths, so the byte 10 gives 1.0.
            return (double)Buf[counter] / 10;
        }

        private double SetVolume(byte[] Buf, int counter)
        {
            byte _highbyte = Buf[counter];
            byte _lowbyte = Buf[counter + 1];
            // The short cast restores the sign: 0xFF83 gives -125, and dividing by 10 gives -12.5.
            return (double)(short)(_highbyte << 8 | _lowbyte) / 10;
        }
        private float SetDelay(byte[] Buf, int counter)
        {
            // Reads an unsigned byte, so delays decode to 0.0 through 25.5.
            return (float)Buf[counter] / 10;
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
            byte _highbyte_freq = Buf[counter];
            byte _lowbyte_freq = Buf[counter + 1];
            // Frequency is unsigned, with no short cast, so it covers 0 to 65535.
            return ((_highbyte_freq << 8 | _lowbyte_freq));
        }
        private float SetEQ_Boost(byte[] Buf, int counter)
        {
            byte _highbyte = Buf[counter];
            byte _lowbyte = Buf[counter + 1];
            // Same signed-tenths decoding as SetVolume, returned as float.
            return ((float)(short)(_highbyte << 8 | _lowbyte) / 10);
        }
        private float SetEQ_Q(byte[] Buf, int counter)
        {
            // Q decodes to 0.0 through 25.5 in steps of 0.1.
            return ((float)Buf[counter] / 10);
        }
        /// <summary>
        /// Each delay and band handler sets its own send flag and also raises isChanged.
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
        /// <summary>
        /// These hooks run from the setters only after the stored value has changed, and they leave
        /// isChanged unchanged.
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
        /// Switches the visible panels by source and resets the pink-noise level; a source that is
        /// neither ANALOG nor 1 leaves the panels and level as they were.
        /// </summary>
        protected virtual void OnInputSourceChanged()
        {
            if (_input_source == (int)InputSourceType.ANALOG)
            {
                MasterGainPanel = Visibility.Visible;
                PinkNoisePanel = Visibility.Hidden;
                PinkNoise = PINKNOISE_MIN;
                // Set explicitly because the PinkNoise setter skips an equal value, and a
                // pink-noise packet must be queued even when the level was already at this value.
                _pinknoiseChanged = true;
            }
            else if (_input_source == 1)
            {
                MasterGainPanel = Visibility.Hidden;
                PinkNoisePanel = Visibility.Visible;
                // This branch sets the level to PINKNOISE_MIN + 1, so -49.
                PinkNoise = PINKNOISE_MIN+1;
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


    }
}
