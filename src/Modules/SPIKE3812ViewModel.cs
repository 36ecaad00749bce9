/*
 * Holds the editable settings of one device (model, version, mode, config, three delays, three
 * volumes, five parametric EQ bands and a pink-noise level) and converts them to and from two wire
 * forms and a preset list. SetAllParam and GetAllParam read and write a flat 48-byte block in a
 * fixed field order. SetPresetParams and GetPresetParam exchange keyed PresetParam entries
 * instead. Property setters and the delay and filter event handlers raise per-field dirty flags,
 * and CheckParameters clears them one at a time, each time returning a short packet that starts
 * with the parameter id. Every constructor builds the child view models first, loads any data, and
 * only then attaches the change handlers.
 */
using ParkAudio.Audio.Components;
using ParkAudio.Audio.Components.ViewModels;
using System.Collections.Generic;
using System.Windows;
using SolveVio.Enums;

namespace SolveVio.Modules
{
    /// <summary>
    /// Derives from Caliburn.Micro's PropertyChangedBase, so each public setter calls
    /// NotifyOfPropertyChange to let bound views refresh.
    /// </summary>
    public class SPIKE3812ViewModel : Caliburn.Micro.PropertyChangedBase
    {
        /// <summary>
        /// Size of the scratch buffer in GetAllParam. The fields written into it add up to only 48
        /// bytes, and only those are copied out, so the array GetAllParam returns is 48 bytes long.
        /// </summary>
        const int MAXPACKETSIZE = 60;

        /// <summary>
        /// Byte widths of the fields in the block. SetAllParam and GetAllParam both advance their
        /// running offset by these, so changing one shifts every later field on both the read and
        /// the write side together.
        /// </summary>
        const int VERSION_SIZE = 1;
        const int MODEL_SIZE = 1;
        const int MODE_SIZE = 1;
        const int CONFIG_SIZE = 1;
        const int DELAY_SIZE = 1;
        /// <summary>
        /// Volumes take two bytes because they are sent as signed tenths: -6.5 is stored as -65,
        /// which is 0xFF 0xBF.
        /// </summary>
        const int VOLUME_SIZE = 2;
        /// <summary>
        /// One EQ band holds state, type, frequency high and low, boost high and low, then Q. GetEQ
        /// writes them in that order, and SetAllParam reads them at offsets +0, +1, +2, +4 and +6.
        /// </summary>
        const int EQ_SIZE = 7;
        /// <summary>
        /// Lowest pink-noise level. The field starts here, and OnInputSourceChanged sets it for the
        /// analog source, while source 1 gets one above it.
        /// </summary>
        const int PINKNOISE_MIN = -50;

        /// <summary>
        /// Start values for a default-built instance. The byte and preset constructors overwrite
        /// them from their data.
        /// </summary>
        ModelType _dev_model = ModelType.SPIKE3812;
        double _dev_version = 1.0;


        // HARDWARE CONTROLLER SETTINGS //

        /// <summary>
        /// Master settings changed event
        /// </summary>
        bool _isChanged = false;
        /// <summary>
        /// Set to true by the delay and PEQ handlers. Nothing in this class sets it back to false,
        /// and changes to volume, mode, config or pink noise don't touch it.
        /// </summary>
        public bool isChanged { get { return _isChanged; } set { _isChanged = value; NotifyOfPropertyChange(() => isChanged); } }

        // Volume

        /// <summary>
        /// Volume 1 settings changed
        /// </summary>
        bool _volume_sysChanged = false;
        /// <summary>
        /// These setters notify bindings but raise no dirty flag, so CheckParameters never sends
        /// model or version on their own. They travel only in the full block and in the preset
        /// list.
        /// </summary>
        public ModelType Model { get { return _dev_model; } set { _dev_model = value; NotifyOfPropertyChange(() => Model); } }
        public double Version { get { return _dev_version; } set { _dev_version = value; NotifyOfPropertyChange(() => Version); } }

        /// <summary>
        /// Generated ChannelViewModel
        /// </summary>
        ChannelViewModel _channel;
        /// <summary>
        /// Each constructor assigns the _filters list to the channel's Filters after any loading is
        /// finished. GetEQ and GetPresetParam read that list by index 0 to 4.
        /// </summary>
        public ChannelViewModel Channel { get { return _channel; } set { _channel = value; NotifyOfPropertyChange(() => Channel); } }

        /// <summary>
        /// Volume
        /// </summary>
        double _volume_sys;
        public double VolumeSYS
        {
            get { return _volume_sys; }
            // Unlike the other setters here, this one has no equal-value check. Assigning the
            // current volume still marks it pending, so CheckParameters will send it again.
            set
            {
                _volume_sys = value;
                OnVolumeSYSChanged();
                NotifyOfPropertyChange(() => VolumeSYS);
            }
        }

        /// <summary>
        /// Volume 2 settings changed
        /// </summary>
        bool _volume_subChanged = false;

        /// <summary>
        /// Volume 2
        /// </summary>
        double _volume_sub;
        public double VolumeSUB
        {
            get { return _volume_sub; }
            set
            {
                // Returns early on an equal value, so a no-op assignment raises neither the dirty
                // flag nor the change notification. VolumeSAT, PinkNoise, Mode, Config and
                // InputSource follow the same pattern.
                if (_volume_sub == value) return;
                _volume_sub = value;
                OnVolumeSUBChanged();
                NotifyOfPropertyChange(() => VolumeSUB);
            }
        }

        /// <summary>
        /// Volume 3 settings changed
        /// </summary>
        bool _volume_satChanged = false;

        /// <summary>
        /// Volume 3
        /// </summary>
        double _volume_sat;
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
        /// Starts at the minimum, matching the hidden pink-noise panel.
        /// </summary>
        double _pinknoise = PINKNOISE_MIN;
        public double PinkNoise
        {
            get { return _pinknoise; }
            set
            {
                // An equal value is skipped here. For that reason OnInputSourceChanged also sets
                // _pinknoiseChanged itself, so the level is resent even when it already matched.
                if (_pinknoise == value) return;
                _pinknoise = value;
                OnPinkNoiseChanged();
                NotifyOfPropertyChange(() => PinkNoise);
            }
        }

        /// <summary>
        /// Delay 1 settings changed
        /// </summary>
        bool _delay_sysChanged = false;

        /// <summary>
        /// Delay 1
        /// </summary>
        DelayViewModel _delay_sys;
        /// <summary>
        /// Getter only. Each constructor creates the three delay objects once and this class never
        /// replaces them, so the ValueChanged subscriptions made in the constructors remain on the
        /// objects that are serialized.
        /// </summary>
        public DelayViewModel DelaySYS
        {
            get { return _delay_sys; }
        }

        /// <summary>
        /// Delay 2 settings changed
        /// </summary>
        bool _delay_satChanged = false;

        /// <summary>
        /// Delay 2
        /// </summary>
        DelayViewModel _delay_sat;
        public DelayViewModel DelaySAT
        {
            get { return _delay_sat; }
        }

        /// <summary>
        /// Delay 3 settings changed
        /// </summary>
        bool _delay_subChanged = false;

        /// <summary>
        /// Delay 3
        /// </summary>
        DelayViewModel _delay_sub;
        public DelayViewModel DelaySUB
        {
            get { return _delay_sub; }
        }

        /// <summary>
        /// Mode settings changed
        /// </summary>
        bool _modeChanged = false;

        /// <summary>
        /// Operation Mode
        /// </summary>
        int _mode;
        /// <summary>
        /// Goes to the device as one byte, so only values 0 to 255 come back unchanged through
        /// GetMode and SetMode.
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

        /// <summary>
        /// Config settings changed
        /// </summary>
        bool _configChanged = false;

        /// <summary>
        /// Config
        /// </summary>
        int _config;
        /// <summary>
        /// Like Mode, this travels as a single byte, so only 0 to 255 survive a round trip through
        /// the block.
        /// </summary>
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

        /// <summary>
        /// PEQ1 settings changed
        /// </summary>
        bool _peq1Changed;

        /// <summary>
        /// PEQ2 settings changed
        /// </summary>
        bool _peq2Changed;

        /// <summary>
        /// PEQ3 settings changed
        /// </summary>
        bool _peq3Changed;

        /// <summary>
        /// PEQ4 settings changed
        /// </summary>
        bool _peq4Changed;

        /// <summary>
        /// PEQ5 settings changed
        /// </summary>
        bool _peq5Changed;

        /// <summary>
        /// Set by the PinkNoise setter and by OnInputSourceChanged. CheckParameters checks and
        /// clears it last of all the flags.
        /// </summary>
        bool _pinknoiseChanged = false;

        /// <summary>
        /// PEQ1 - PEQ5
        /// </summary>
        List<IFilter> _filters;

        /// <summary>
        /// Input Source (0 = Audio; 1 = Pink Noise) 
        /// </summary>
        int _input_source;
        /// <summary>
        /// Only two values change anything: the one equal to InputSourceType.ANALOG, and 1. See
        /// OnInputSourceChanged.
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

        /// <summary>
        /// Left at the enum's default, Visibility.Visible, until the input source changes.
        /// </summary>
        Visibility _master_gain_panel;
        public Visibility MasterGainPanel
        {
            get { return _master_gain_panel; }
            set { _master_gain_panel = value; NotifyOfPropertyChange(() => MasterGainPanel); }
        }

        /// <summary>
        /// Starts hidden, which matches the analog-source layout where the pink-noise level sits at
        /// its minimum.
        /// </summary>
        Visibility _pinknoise_panel = Visibility.Hidden;
        public Visibility PinkNoisePanel
        {
            get { return _pinknoise_panel; }
            set { _pinknoise_panel = value; NotifyOfPropertyChange(() => PinkNoisePanel); }
        }

        /// <summary>
        /// Builds a default device with no loaded data. Model and version come from the field
        /// initializers, and all other numeric fields start at zero.
        /// </summary>
        public SPIKE3812ViewModel()
        {
            // The five bands start at 50, 100, 500, 2000 and 5000 with zero boost and Q 1.0. The
            // arguments run state, type, frequency, boost, Q, the same order SetAllParam passes
            // them.
            _filters = new List<IFilter>() {
                new FilterViewModel(FilterState.FilterON, (int)EqType.PEQ, 50, 0.0f, 1.0f),
                new FilterViewModel(FilterState.FilterON, (int)EqType.PEQ, 100, 0.0f, 1.0f),
                new FilterViewModel(FilterState.FilterON, (int)EqType.PEQ, 500, 0.0f, 1.0f),
                new FilterViewModel(FilterState.FilterON, (int)EqType.PEQ, 2000, 0.0f, 1.0f),
                new FilterViewModel(FilterState.FilterON, (int)EqType.PEQ, 5000, 0.0f, 1.0f)
            };

            _channel = new ChannelViewModel
            {
                Filters = _filters,
                Name = "Channel"
            };

            // Each band gets its own handler, so a change marks only that band's flag. Index 0 is
            // PEQ1, which is sent as EQ1.
            _filters[0].AudioFilterChanged += PEQ1_AudioFilterChanged;
            _filters[1].AudioFilterChanged += PEQ2_AudioFilterChanged;
            _filters[2].AudioFilterChanged += PEQ3_AudioFilterChanged;
            _filters[3].AudioFilterChanged += PEQ4_AudioFilterChanged;
            _filters[4].AudioFilterChanged += PEQ5_AudioFilterChanged;

            // The SYS delay object is built with 7 as its last argument and the SAT and SUB ones
            // with 2. The other two constructors repeat these exact arguments.
            _delay_sys = new DelayViewModel("SYS", 0, 7);
            _delay_sat = new DelayViewModel("SAT", 0, 2);
            _delay_sub = new DelayViewModel("SUB", 0, 2);

            // Attached last, after every field is in place.
            _delay_sys.ValueChanged += _delay_sys_ValueChanged;
            _delay_sat.ValueChanged += _delay_sat_ValueChanged;
            _delay_sub.ValueChanged += _delay_sub_ValueChanged;
        }

        /// <summary>
        /// Read from preset
        /// </summary>
        /// <param name="buffer"></param>
        public SPIKE3812ViewModel(byte[] buffer)
        {
            // The delay objects must exist before SetAllParam runs, because it writes straight
            // into their DmtValue.
            _delay_sys = new DelayViewModel("SYS", 0, 7);
            _delay_sat = new DelayViewModel("SAT", 0, 2);
            _delay_sub = new DelayViewModel("SUB", 0, 2);

            // Starts empty. SetAllParam clears it anyway and adds the five bands read from the
            // buffer, and the indexing below relies on there being exactly five.
            _filters = new List<IFilter>();
            _channel = new ChannelViewModel();

            // The buffer needs at least 48 bytes. A shorter one makes SetAllParam index past its
            // end and throw IndexOutOfRangeException before any handler is attached.
            SetAllParam(buffer);

            _channel.Filters = _filters;

            // Handlers are attached only after loading. Whatever events the loading raises find no
            // handler here, so no field starts out marked pending.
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
        /// PRESET VERSION //////////////////////////////////////
        /// </summary>

        public SPIKE3812ViewModel(PresetParam[] preset)
        {
            // Loads a device from preset entries. The order is delays, channel, default bands,
            // loading, then handlers.
            _delay_sys = new DelayViewModel("SYS", 0, 7);
            _delay_sat = new DelayViewModel("SAT", 0, 2);
            _delay_sub = new DelayViewModel("SUB", 0, 2);

            _channel = new ChannelViewModel();

            // Default bands are created before loading because SetPresetParams writes into
            // existing bands by index. Any band field absent from the preset keeps these defaults.
            _filters = new List<IFilter>() {
                new FilterViewModel(FilterState.FilterON, (int)EqType.PEQ, 50, 0.0f, 1.0f),
                new FilterViewModel(FilterState.FilterON, (int)EqType.PEQ, 100, 0.0f, 1.0f),
                new FilterViewModel(FilterState.FilterON, (int)EqType.PEQ, 500, 0.0f, 1.0f),
                new FilterViewModel(FilterState.FilterON, (int)EqType.PEQ, 2000, 0.0f, 1.0f),
                new FilterViewModel(FilterState.FilterON, (int)EqType.PEQ, 5000, 0.0f, 1.0f)
            };

            // Entries are applied by key, so their order doesn't matter. Missing ones leave the
            // field initializers and the band defaults in place.
            SetPresetParams(preset);

            _channel.Filters = _filters;

            // As in the byte constructor, handlers come after loading, so loading leaves every
            // dirty flag false.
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
        /// Set all param from 64 bytes USB_PACKET
        /// </summary>
        /// <param name="buffer">USB_PACKET</param>
        public void SetAllParam(byte[] buffer)
        {
            // Walks the buffer with one running offset, in exactly the field order GetAllParam
            // writes. Model is at 0, version 1, mode 2, config 3, delays 4 to 6, volumes 7 to 12,
            // and the EQ bands from 13 onward, seven bytes each, ending at 47.
            int counter = 0;

            _dev_model = SetModel(buffer, counter);
            counter += MODEL_SIZE;
            _dev_version = SetVersion(buffer, counter);
            counter += VERSION_SIZE;

            _mode = SetMode(buffer, counter);
            counter += MODE_SIZE;
            _config = SetConfig(buffer, counter);
            counter += CONFIG_SIZE;

            // Delays are read SYS, SUB, SAT, which is the same order GetAllParam writes them.
            // CheckParameters and the properties list them SYS, SAT, SUB instead.
            _delay_sys.DmtValue = SetDelay(buffer, counter);
            counter += DELAY_SIZE;
            _delay_sub.DmtValue = SetDelay(buffer, counter);
            counter += DELAY_SIZE;
            _delay_sat.DmtValue = SetDelay(buffer, counter);
            counter += DELAY_SIZE;

            // Written to the fields rather than the properties, so loading neither raises the
            // volume dirty flags nor notifies bindings.
            _volume_sys = SetVolume(buffer, counter);
            counter += VOLUME_SIZE;
            _volume_sub = SetVolume(buffer, counter);
            counter += VOLUME_SIZE;
            _volume_sat = SetVolume(buffer, counter);
            counter += VOLUME_SIZE;

            // The bands are rebuilt rather than updated, so the list holds new objects after this
            // call. The byte constructor attaches the PEQ handlers to these new objects
            // afterwards.
            _filters.Clear();
            // Frequency spans two bytes at +2 and +3 and boost two bytes at +4 and +5, which is
            // why Q sits at +6 and the band ends at EQ_SIZE.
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

            _filters.Add(new FilterViewModel(
                SetEQ_State(buffer, counter),
                SetEQ_Type(buffer, counter + 1),
                SetEQ_Freq(buffer, counter + 2),
                SetEQ_Boost(buffer, counter + 4),
                SetEQ_Q(buffer, counter + 6)));
            // Leaves the offset at 48, the end of the block. Any bytes past it are not read.
            counter += EQ_SIZE;
        }

        /// <summary>
        /// Get all param for a 64 bytes USB_PACKET
        /// </summary>
        /// <returns></returns>
        public byte[] GetAllParam()
        {
            // Every field is encoded in the USB_DATA form, which omits the leading parameter id.
            // The pieces therefore sit back to back in the layout SetAllParam reads.
            int counter = 0;
            byte[] USB_PACKET = new byte[MAXPACKETSIZE];

            // Each copy takes exactly the field's size from the piece, and the USB_DATA pieces are
            // already that long.
            System.Array.Copy(GetModel(PackageType.USB_DATA, ParamType.MODEL, _dev_model), 0, USB_PACKET, counter, MODEL_SIZE);
            counter += MODEL_SIZE;
            System.Array.Copy(GetVersion(PackageType.USB_DATA, ParamType.VERSION, _dev_version), 0, USB_PACKET, counter, VERSION_SIZE);
            counter += VERSION_SIZE;

            System.Array.Copy(GetMode(PackageType.USB_DATA, ParamType.MODE, _mode), 0, USB_PACKET, counter, MODE_SIZE);
            counter += MODE_SIZE;
            System.Array.Copy(GetConfig(PackageType.USB_DATA, ParamType.CONFIG, _config), 0, USB_PACKET, counter, CONFIG_SIZE);
            counter += CONFIG_SIZE;

            // Delays are written SYS, SUB, SAT, matching the read order in SetAllParam.
            System.Array.Copy(GetDelay(PackageType.USB_DATA, ParamType.DELAY_SYS, _delay_sys.DmtValue), 0, USB_PACKET, counter, DELAY_SIZE);
            counter += DELAY_SIZE;
            System.Array.Copy(GetDelay(PackageType.USB_DATA, ParamType.DELAY_SUB, _delay_sub.DmtValue), 0, USB_PACKET, counter, DELAY_SIZE);
            counter += DELAY_SIZE;
            System.Array.Copy(GetDelay(PackageType.USB_DATA, ParamType.DELAY_SAT, _delay_sat.DmtValue), 0, USB_PACKET, counter, DELAY_SIZE);
            counter += DELAY_SIZE;
            
            System.Array.Copy(GetVolume(PackageType.USB_DATA, ParamType.VOLUME_SYS, _volume_sys), 0, USB_PACKET, counter, VOLUME_SIZE);
            counter += VOLUME_SIZE;
            System.Array.Copy(GetVolume(PackageType.USB_DATA, ParamType.VOLUME_SUB, _volume_sub), 0, USB_PACKET, counter, VOLUME_SIZE);
            counter += VOLUME_SIZE;
            System.Array.Copy(GetVolume(PackageType.USB_DATA, ParamType.VOLUME_SAT, _volume_sat), 0, USB_PACKET, counter, VOLUME_SIZE);
            counter += VOLUME_SIZE;

            // Bands go in list order. Each GetEQ piece is 7 bytes, starting at offsets 13, 20, 27,
            // 34 and 41.
            System.Array.Copy(GetEQ(PackageType.USB_DATA, ParamType.EQ1, _filters[0]), 0, USB_PACKET, counter, EQ_SIZE);
            counter += EQ_SIZE;
            System.Array.Copy(GetEQ(PackageType.USB_DATA, ParamType.EQ2, _filters[1]), 0, USB_PACKET, counter, EQ_SIZE);
            counter += EQ_SIZE;
            System.Array.Copy(GetEQ(PackageType.USB_DATA, ParamType.EQ3, _filters[2]), 0, USB_PACKET, counter, EQ_SIZE);
            counter += EQ_SIZE;
            System.Array.Copy(GetEQ(PackageType.USB_DATA, ParamType.EQ4, _filters[3]), 0, USB_PACKET, counter, EQ_SIZE);
            counter += EQ_SIZE;
            System.Array.Copy(GetEQ(PackageType.USB_DATA, ParamType.EQ5, _filters[4]), 0, USB_PACKET, counter, EQ_SIZE);
            counter += EQ_SIZE;



            // Trims the 60-byte scratch buffer to the 48 bytes written, so the result is exactly
            // what SetAllParam consumes.
            byte[] packet = new byte[counter];
            System.Array.Copy(USB_PACKET, 0, packet, 0, counter);
            return packet;
        }

        /// <summary>
        /// Get preset param
        /// </summary>
        /// <returns></returns>
        public PresetParam[] GetPresetParam()
        {
            // Returns 35 entries keyed by parameter and sub-parameter, with each value widened to
            // double and enums such as the model and filter state given as their numeric values.
            // Pink noise and input source are not among them, so presets neither save nor restore
            // those two.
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
        /// Set param from preset
        /// </summary>
        /// <param name="preset">Params</param>
        public void SetPresetParams(PresetParam[] preset)
        {
            // Each entry is matched by its parameter, and EQ entries also by their sub-parameter.
            // An entry that matches nothing is skipped, and when the same key appears twice the
            // later entry wins.
            foreach (PresetParam param in preset)
            {
                if (param.Param == ParamType.MODEL)
                {
                    // Casts from the stored double truncate toward zero: a mode of 2.9 loads as 2.
                    // The model and filter state become the enum member with that number, whether
                    // or not one is defined.
                    _dev_model = (ModelType)param.Value;
                    continue;
                }
                if (param.Param == ParamType.VERSION)
                {
                    _dev_version = param.Value;
                    continue;
                }
                if (param.Param == ParamType.MODE)
                {
                    _mode = (int)param.Value;
                    continue;
                }
                if (param.Param == ParamType.CONFIG)
                {
                    _config = (int)param.Value;
                    continue;
                }
                if (param.Param == ParamType.DELAY_SYS)
                {
                    // Delay values narrow from double to float before reaching DmtValue.
                    _delay_sys.DmtValue = (float)param.Value;
                    continue;
                }
                if (param.Param == ParamType.DELAY_SUB)
                {
                    _delay_sub.DmtValue = (float)param.Value;
                    continue;
                }
                if (param.Param == ParamType.DELAY_SAT)
                {
                    _delay_sat.DmtValue = (float)param.Value;
                    continue;
                }
                if (param.Param == ParamType.VOLUME_SYS)
                {
                    // Volumes bypass their setters, as in SetAllParam, so no dirty flag is raised
                    // and bound views are not notified.
                    _volume_sys = param.Value;
                    continue;
                }
                if (param.Param == ParamType.VOLUME_SUB)
                {
                    _volume_sub = param.Value;
                    continue;
                }
                if (param.Param == ParamType.VOLUME_SAT)
                {
                    _volume_sat = param.Value;
                    continue;
                }
                if (param.Param == ParamType.EQ1)
                {
                    // Band properties are set on the filter objects. Any events these assignments
                    // raise reach the PEQ handlers only if those are already attached. That is the
                    // case when this runs after construction, but not inside the preset
                    // constructor.
                    if (param.SubParam == SubParamType.EQ_STATE) { _filters[0].State = (FilterState)param.Value; continue; }
                    if (param.SubParam == SubParamType.EQ_TYPE) { _filters[0].Type = (int)param.Value; continue; }
                    if (param.SubParam == SubParamType.EQ_BOOST) { _filters[0].Boost = (float)param.Value; continue; }
                    // The (int) cast truncates the frequency: 99.9 loads as 99.
                    if (param.SubParam == SubParamType.EQ_FREQ) { _filters[0].Freq = (int)param.Value; continue; }
                    if (param.SubParam == SubParamType.EQ_Q) { _filters[0].Q = (float)param.Value; continue; }
                }
                if (param.Param == ParamType.EQ2)
                {
                    if (param.SubParam == SubParamType.EQ_STATE) { _filters[1].State = (FilterState)param.Value; continue; }
                    if (param.SubParam == SubParamType.EQ_TYPE) { _filters[1].Type = (int)param.Value; continue; }
                    if (param.SubParam == SubParamType.EQ_BOOST) { _filters[1].Boost = (float)param.Value; continue; }
                    if (param.SubParam == SubParamType.EQ_FREQ) { _filters[1].Freq = (int)param.Value; continue; }
                    if (param.SubParam == SubParamType.EQ_Q) { _filters[1].Q = (float)param.Value; continue; }
                }
                if (param.Param == ParamType.EQ3)
                {
                    if (param.SubParam == SubParamType.EQ_STATE) { _filters[2].State = (FilterState)param.Value; continue; }
                    if (param.SubParam == SubParamType.EQ_TYPE) { _filters[2].Type = (int)param.Value; continue; }
                    if (param.SubParam == SubParamType.EQ_BOOST) { _filters[2].Boost = (float)param.Value; continue; }
                    if (param.SubParam == SubParamType.EQ_FREQ) { _filters[2].Freq = (int)param.Value; continue; }
                    if (param.SubParam == SubParamType.EQ_Q) { _filters[2].Q = (float)param.Value; continue; }
                }
                if (param.Param == ParamType.EQ4)
                {
                    if (param.SubParam == SubParamType.EQ_STATE) { _filters[3].State = (FilterState)param.Value; continue; }
                    if (param.SubParam == SubParamType.EQ_TYPE) { _filters[3].Type = (int)param.Value; continue; }
                    if (param.SubParam == SubParamType.EQ_BOOST) { _filters[3].Boost = (float)param.Value; continue; }
                    if (param.SubParam == SubParamType.EQ_FREQ) { _filters[3].Freq = (int)param.Value; continue; }
                    if (param.SubParam == SubParamType.EQ_Q) { _filters[3].Q = (float)param.Value; continue; }
                }
                if (param.Param == ParamType.EQ5)
                {
                    if (param.SubParam == SubParamType.EQ_STATE) { _filters[4].State = (FilterState)param.Value; continue; }
                    if (param.SubParam == SubParamType.EQ_TYPE) { _filters[4].Type = (int)param.Value; continue; }
                    if (param.SubParam == SubParamType.EQ_BOOST) { _filters[4].Boost = (float)param.Value; continue; }
                    if (param.SubParam == SubParamType.EQ_FREQ) { _filters[4].Freq = (int)param.Value; continue; }
                    if (param.SubParam == SubParamType.EQ_Q) { _filters[4].Q = (float)param.Value; continue; }
                }
            }
        }

        /// <summary>
        /// Check flags
        /// </summary>
        /// <returns></returns>
        public byte[] CheckParameters()
        {
            // Returns at most one change per call, in a fixed priority: delays SYS, SAT, SUB, then
            // PEQ1 to 5, volumes SYS, SAT, SUB, mode, config, and pink noise. A caller that wants
            // every pending change must keep calling until it gets null. Because each flag is
            // cleared and its current value encoded at call time, several edits to one field
            // between calls produce only one packet.
            if (_delay_sysChanged) { _delay_sysChanged = false; return GetDelay(PackageType.USB_PARAM, ParamType.DELAY_SYS, _delay_sys.DmtValue); }
            if (_delay_satChanged) { _delay_satChanged = false; return GetDelay(PackageType.USB_PARAM, ParamType.DELAY_SAT, _delay_sat.DmtValue); }
            if (_delay_subChanged) { _delay_subChanged = false; return GetDelay(PackageType.USB_PARAM, ParamType.DELAY_SUB, _delay_sub.DmtValue); }

            // A band packet is 8 bytes: the parameter id, then all seven band fields, whichever
            // one changed.
            if (_peq1Changed) { _peq1Changed = false; return GetEQ(PackageType.USB_PARAM, ParamType.EQ1, _filters[0]); }
            if (_peq2Changed) { _peq2Changed = false; return GetEQ(PackageType.USB_PARAM, ParamType.EQ2, _filters[1]); }
            if (_peq3Changed) { _peq3Changed = false; return GetEQ(PackageType.USB_PARAM, ParamType.EQ3, _filters[2]); }
            if (_peq4Changed) { _peq4Changed = false; return GetEQ(PackageType.USB_PARAM, ParamType.EQ4, _filters[3]); }
            if (_peq5Changed) { _peq5Changed = false; return GetEQ(PackageType.USB_PARAM, ParamType.EQ5, _filters[4]); }

            // Volume packets are 3 bytes: the id, then the signed tenths high byte first.
            if (_volume_sysChanged) { _volume_sysChanged = false; return GetVolume(PackageType.USB_PARAM, ParamType.VOLUME_SYS, _volume_sys); }
            if (_volume_satChanged) { _volume_satChanged = false; return GetVolume(PackageType.USB_PARAM, ParamType.VOLUME_SAT, _volume_sat); }
            if (_volume_subChanged) { _volume_subChanged = false; return GetVolume(PackageType.USB_PARAM, ParamType.VOLUME_SUB, _volume_sub); }

            if (_modeChanged) { _modeChanged = false; return GetMode(PackageType.USB_PARAM, ParamType.MODE, _mode); }
            if (_configChanged) { _configChanged = false; return GetConfig(PackageType.USB_PARAM, ParamType.CONFIG, _config); }

            // Pink noise has no place in the 48-byte block, so this packet is the only way its
            // level reaches the device.
            if (_pinknoiseChanged) { _pinknoiseChanged = false; return GetPinkNoise(PackageType.USB_PARAM, ParamType.PINKNOISE, _pinknoise); }

            // Null means nothing is pending. isChanged is left as it was.
            return null;
        }

        /// <summary>
        /// 1 byte from Model
        /// </summary>
        /// <param name="model">Model</param>
        /// <returns>1 byte [0]</returns>
        private byte[] GetModel(PackageType package, ParamType param, ModelType model)
        {
            byte[] buf;
            // USB_PARAM puts the parameter id first, making a standalone packet, while USB_DATA
            // gives the bare value for the block. Every Get helper here follows this two-form
            // pattern.
            if (package == PackageType.USB_PARAM)
                buf = new byte[2] { (byte)param, (byte)model };
            else
                buf = new byte[1] { (byte)model };
            return buf;
        }

        /// <summary>
        /// 1 byte from Model version
        /// </summary>
        /// <param name="param">Param</param>
        /// <param name="ver">Model version</param>
        /// <returns>1 byte [0]</returns>
        private byte[] GetVersion(PackageType package, ParamType param, double ver)
        {
            // Stored as tenths in one byte: 1.0 becomes 10. There is no rounding, so 1.25 gives
            // 12.5, and the byte cast drops the fraction to 12.
            byte version = (byte)(ver * 10);
            byte[] buf;
            if (package == PackageType.USB_PARAM)
                buf = new byte[2] { (byte)param, version };
            else
                buf = new byte[1] { version };
            return buf;
        }

        /// <summary>
        /// 2 bytes from double with 1 float number
        /// </summary>
        /// <param name="param">Param</param>
        /// <param name="volume">Volume double</param>
        /// <returns>2 bytes [0-1]</returns>
        private byte[] GetVolume(PackageType package, ParamType param, double volume)
        {
            // Rounds to one decimal, then scales to tenths: -6.5 becomes -65. The masks take the
            // low 16 bits of the two's-complement int, giving 0xFF 0xBF, which SetVolume reads
            // back as a signed short.
            int Value = (int)(System.Math.Round(volume, 1) * 10);
            // High byte first; GetEQ and the Set helpers use the same byte order.
            byte msb = (byte)((Value & 0xFF00) >> 8);
            byte lsb = (byte)(Value & 0x00FF);
            byte[] buf;
            if (package == PackageType.USB_PARAM)
                buf = new byte[3] { (byte)param, msb, lsb };
            else
                buf = new byte[2] { msb, lsb };

            return buf;
        }

        /// <summary>
        /// 1 byte from float number
        /// </summary>
        /// <param name="param">Param</param>
        /// <param name="delay">Delay float</param>
        /// <returns>1 byte [0]</returns>
        private byte[] GetDelay(PackageType package, ParamType param, double delay)
        {
            // Rounds to one decimal and stores tenths in one unsigned byte: 2.5 becomes 25, and
            // SetDelay divides by 10 to get 2.5 back. Only 0.0 to 25.5 fit.
            byte dly = (byte)(System.Math.Round(delay, 1) * 10);
            byte[] buf;
            if (package == PackageType.USB_PARAM)
                buf = new byte[2] { (byte)param, dly };
            else
                buf = new byte[1] { dly };
            return buf;
        }

        private byte[] GetMode(PackageType package, ParamType param, int mode)
        {
            // Bare integer byte with no scaling, unlike the tenths used for version, delay,
            // volume, boost and Q.
            byte modeByte = (byte)mode;
            byte[] buf;
            if (package == PackageType.USB_PARAM)
                buf = new byte[2] { (byte)param, modeByte };
            else
                buf = new byte[1] { modeByte };
            return buf;
        }

        private byte[] GetConfig(PackageType package, ParamType param, int config)
        {
            // Same single-byte encoding as the mode.
            byte configByte = (byte)config;
            byte[] buf;
            if (package == PackageType.USB_PARAM)
                buf = new byte[2] { (byte)param, configByte };
            else
                buf = new byte[1] { configByte };
            return buf;
        }

        /// <summary>
        /// 7 bytes from IFilter
        /// </summary>
        /// <param name="param">Param</param>
        /// <param name="filter">Filter</param>
        /// <returns>7 bytes [0-6]</returns>
        private byte[] GetEQ(PackageType package, ParamType param, IFilter filter)
        {

            // Boost is signed tenths in two bytes, like the volume: -3.0 becomes -30 and is sent
            // as 0xFF 0xE2.
            int bst = (int)(System.Math.Round(filter.Boost, 1) * 10);

            byte eqState = (byte)filter.State;
            byte eqType = (byte)filter.Type;
            // Frequency is sent high byte first as an unsigned 16-bit value: 5000 is 0x1388, sent
            // as 0x13 0x88.
            byte eqFreqMSB = (byte)((filter.Freq & 0xFF00) >> 8);
            byte eqFreqLSB = (byte)(filter.Freq & 0x00FF);
            byte eqBoostMSB = (byte)((bst & 0xFF00) >> 8);
            byte eqBoostLSB = (byte)(bst & 0x00FF);
            // Q is tenths in one unsigned byte: 1.0 becomes 10.
            byte eqQ = (byte)(System.Math.Round(filter.Q, 1) * 10);

            byte[] buf;
            // The USB_PARAM form is 8 bytes with the id first. The 7-byte USB_DATA form matches
            // EQ_SIZE, which GetAllParam relies on when copying.
            if (package == PackageType.USB_PARAM)
                buf = new byte[8] { (byte)param, eqState, eqType, eqFreqMSB, eqFreqLSB, eqBoostMSB, eqBoostLSB, eqQ };
            else
                buf = new byte[7] { eqState, eqType, eqFreqMSB, eqFreqLSB, eqBoostMSB, eqBoostLSB, eqQ };

            return buf;
        }

        private byte[] GetPinkNoise(PackageType package, ParamType param, double value)
        {
            // Rounds to one decimal, then the int cast drops the fraction, leaving a whole number.
            // In the default unchecked context the byte cast keeps the low eight bits, so the -50
            // minimum is sent as 0xCE.
            byte val = (byte)((int)System.Math.Round(value, 1));
            byte[] buf;
            if (package == PackageType.USB_PARAM)
                buf = new byte[2] { (byte)param, val };
            else
                buf = new byte[1] { val };
            return buf;
        }

        /// <summary>
        /// Model value from byte[]
        /// </summary>
        /// <param name="Buf">USB_PACKET</param>
        /// <param name="counter">Counter for current position</param>
        /// <returns></returns>
        private ModelType SetModel(byte[] Buf, int counter)
        {
            // The byte becomes the ModelType member with that number. Enum casts don't validate,
            // so an undefined value is kept as it is.
            return (ModelType)Buf[counter];
        }

        /// <summary>
        /// Model version from byte[]
        /// </summary>
        /// <param name="Buf">USB_PACKET</param>
        /// <param name="counter">Counter for current position</param>
        /// <returns></returns>
        private double SetVersion(byte[] Buf, int counter)
        {
            // Inverse of GetVersion: 10 reads as 1.0.
            return Buf[counter] / 10.0;
        }

        /// <summary>
        /// Volume from byte[]
        /// </summary>
        /// <param name="Buf">USB_PACKET</param>
        /// <param name="counter">Counter for current position</param>
        /// <returns></returns>
        private double SetVolume(byte[] Buf, int counter)
        {
            byte msb = Buf[counter];
            byte lsb = Buf[counter + 1];
            // The cast to short makes the 16-bit value signed, so 0xFF 0xBF reads as -65 and then
            // -6.5. Without the cast it would read as 65471, giving 6547.1.
            return (short)((msb << 8) | lsb) / 10.0;
        }

        /// <summary>
        /// Delay value from byte[]
        /// </summary>
        /// <param name="Buf">USB_PACKET</param>
        /// <param name="counter">Counter for current position</param>
        /// <returns></returns>
        private float SetDelay(byte[] Buf, int counter)
        {
            // Inverse of GetDelay: 25 reads as 2.5.
            return Buf[counter] / 10f;
        }

        /// <summary>
        /// Mode value from byte[]
        /// </summary>
        /// <param name="Buf">USB_PACKET</param>
        /// <param name="counter">Counter for current position</param>
        /// <returns></returns>
        private int SetMode(byte[] Buf, int counter)
        {
            // Returned as read, 0 to 255, with no scaling.
            return Buf[counter];
        }

        /// <summary>
        /// Config value from byte[]
        /// </summary>
        /// <param name="Buf">USB_PACKET</param>
        /// <param name="counter">Counter for current position</param>
        /// <returns></returns>
        private int SetConfig(byte[] Buf, int counter)
        {
            return Buf[counter];
        }

        /// <summary>
        /// Filter state from byte[]
        /// </summary>
        /// <param name="Buf">USB_PACKET</param>
        /// <param name="counter">Counter for current position</param>
        /// <returns></returns>
        private FilterState SetEQ_State(byte[] Buf, int counter)
        {
            // As with the model, an undefined byte value still becomes a FilterState.
            return (FilterState)Buf[counter];
        }

        /// <summary>
        /// Filter type from byte[]
        /// </summary>
        /// <param name="Buf">USB_PACKET</param>
        /// <param name="counter">Counter for current position</param>
        /// <returns></returns>
        private int SetEQ_Type(byte[] Buf, int counter)
        {
            // The raw byte, matching the (byte) cast of Type in GetEQ.
            return Buf[counter];
        }

        /// <summary>
        /// Filter frequency from byte[]
        /// </summary>
        /// <param name="Buf">USB_PACKET</param>
        /// <param name="counter">Counter for current position</param>
        /// <returns></returns>
        private int SetEQ_Freq(byte[] Buf, int counter)
        {
            byte msb = Buf[counter];
            int lsb = Buf[counter + 1];
            // Unsigned, unlike boost and volume: 0x13 0x88 gives 5000, and every value up to 65535
            // reads as positive.
            return (msb << 8) | lsb;
        }

        /// <summary>
        /// Filter boost from byte[]
        /// </summary>
        /// <param name="Buf">USB_PACKET</param>
        /// <param name="counter">Counter for current position</param>
        /// <returns></returns>
        private float SetEQ_Boost(byte[] Buf, int counter)
        {
            byte msb = Buf[counter];
            byte lsb = Buf[counter + 1];
            // Signed like the volume: 0xFF 0xE2 becomes -30 as a short, then -3.0.
            return (short)((msb << 8) | lsb) / 10f;
        }

        /// <summary>
        /// Filter Q from byte[]
        /// </summary>
        /// <param name="Buf">USB_PACKET</param>
        /// <param name="counter">Counter for current position</param>
        /// <returns></returns>
        private float SetEQ_Q(byte[] Buf, int counter)
        {
            // Inverse of the Q byte in GetEQ: 10 reads as 1.0.
            return Buf[counter] / 10f;
        }

        #region Events
        /// <summary>
        /// DelaySYS value changed event handler
        /// </summary>
        /// <param name="sender">Object</param>
        /// <param name="e">Event args</param>
        private void _delay_sys_ValueChanged(object sender, System.Windows.RoutedPropertyChangedEventArgs<float> e)
        {
            // Only marks the field. CheckParameters reads the new value from DmtValue when it
            // runs, so the event args are not needed.
            _delay_sysChanged = true;
            isChanged = true;
        }

        /// <summary>
        /// DelaySAT value changed event handler
        /// </summary>
        /// <param name="sender">Object</param>
        /// <param name="e">Event args</param>
        private void _delay_sat_ValueChanged(object sender, System.Windows.RoutedPropertyChangedEventArgs<float> e)
        {
            // Same marking as for the SYS delay, for the SAT one.
            _delay_satChanged = true;
            isChanged = true;
        }

        /// <summary>
        /// DelaySUB value changed event handler
        /// </summary>
        /// <param name="sender">Object</param>
        /// <param name="e">Event args</param>
        private void _delay_sub_ValueChanged(object sender, System.Windows.RoutedPropertyChangedEventArgs<float> e)
        {
            // Same marking as for the SYS delay, for the SUB one.
            _delay_subChanged = true;
            isChanged = true;
        }

        /// <summary>
        /// PEQ1 value changed event handler
        /// </summary>
        /// <param name="sender">Object</param>
        /// <param name="e">Event args</param>
        private void PEQ1_AudioFilterChanged(object sender, ParkAudio.Audio.Components.AudioFilterChangedEventArgs e)
        {
            // The event args are not used. CheckParameters later sends all seven fields of the
            // band, whichever one changed.
            _peq1Changed = true;
            isChanged = true;
        }

        /// <summary>
        /// PEQ2 value changed event handler
        /// </summary>
        /// <param name="sender">Object</param>
        /// <param name="e">Event args</param>
        private void PEQ2_AudioFilterChanged(object sender, ParkAudio.Audio.Components.AudioFilterChangedEventArgs e)
        {
            // Marks band 2, which is sent as EQ2.
            _peq2Changed = true;
            isChanged = true;
        }

        /// <summary>
        /// PEQ3 value changed event handler
        /// </summary>
        /// <param name="sender">Object</param>
        /// <param name="e">Event args</param>
        private void PEQ3_AudioFilterChanged(object sender, ParkAudio.Audio.Components.AudioFilterChangedEventArgs e)
        {
            // Marks band 3, which is sent as EQ3.
            _peq3Changed = true;
            isChanged = true;
        }

        /// <summary>
        /// PEQ4 value changed event handler
        /// </summary>
        /// <param name="sender">Object</param>
        /// <param name="e">Event args</param>
        private void PEQ4_AudioFilterChanged(object sender, ParkAudio.Audio.Components.AudioFilterChangedEventArgs e)
        {
            // Marks band 4, which is sent as EQ4.
            _peq4Changed = true;
            isChanged = true;
        }

        /// <summary>
        /// PEQ5 value changed event handler
        /// </summary>
        /// <param name="sender">Object</param>
        /// <param name="e">Event args</param>
        private void PEQ5_AudioFilterChanged(object sender, ParkAudio.Audio.Components.AudioFilterChangedEventArgs e)
        {
            // Marks band 5, which is sent as EQ5.
            _peq5Changed = true;
            isChanged = true;
        }

        /// <summary>
        /// Volume 1 value changed event handler
        /// </summary>
        protected virtual void OnVolumeSYSChanged()
        {
            // Only the flag is set; unlike the delay and PEQ handlers, isChanged is left alone.
            // Because this is protected virtual, an override that skips this line would keep the
            // volume from ever being sent.
            _volume_sysChanged = true;
        }

        /// <summary>
        /// Volume 2 value changed event handler
        /// </summary>
        protected virtual void OnVolumeSUBChanged()
        {
            // Called by the VolumeSUB setter only when the value actually differs.
            _volume_subChanged = true;
        }

        /// <summary>
        /// Volume 3 value changed event handler
        /// </summary>
        protected virtual void OnVolumeSATChanged()
        {
            // Called by the VolumeSAT setter only when the value actually differs.
            _volume_satChanged = true;
        }

        protected virtual void OnPinkNoiseChanged()
        {
            // Marks the level for CheckParameters and, like the volume handlers, leaves isChanged
            // alone.
            _pinknoiseChanged = true;
        }

        /// <summary>
        /// Input Source value changed event handler
        /// </summary>
        protected virtual void OnInputSourceChanged()
        {
            // Only ANALOG and 1 are handled. Any other value changes nothing here, although the
            // InputSource setter still stores it and notifies bindings.
            if (_input_source == (int)InputSourceType.ANALOG)
            {
                MasterGainPanel = Visibility.Visible;
                PinkNoisePanel = Visibility.Hidden;
                // Setting the level through PinkNoise keeps bindings updated. The flag below is
                // set directly as well, because the setter skips an unchanged value and would
                // otherwise send nothing.
                PinkNoise = PINKNOISE_MIN;
                _pinknoiseChanged = true;
            }
            else if (_input_source == 1)
            {
                MasterGainPanel = Visibility.Hidden;
                PinkNoisePanel = Visibility.Visible;
                // For source 1 the level starts at -49, one above the minimum, and the pink-noise
                // panel replaces the master gain panel.
                PinkNoise = PINKNOISE_MIN + 1;
                _pinknoiseChanged = true;
            }
        }

        /// <summary>
        /// Config value changed event handler
        /// </summary>
        protected virtual void OnConfigChanged()
        {
            // Only raised by the Config setter when the value differs.
            _configChanged = true;
        }

        /// <summary>
        /// Mode value changed event handler
        /// </summary>
        protected virtual void OnModeChanged()
        {
            // Only raised by the Mode setter when the value differs. CheckParameters sends the
            // mode ahead of config.
            _modeChanged = true;
        }
        #endregion
    }
}
