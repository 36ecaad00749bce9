/*
 * Holds the settings of one device: model, version, mode, config, option, three delays, three
 * volumes, five parametric EQ bands and a pink-noise level. It moves them between three forms: a
 * fixed byte block (SetAllParam reads it, GetAllParam writes it), a list of PresetParam records
 * (SetPresetParams and GetPresetParam), and single change packets. Edits made through the
 * properties and the delay and filter view models raise per-parameter flags. CheckParameters
 * drains those flags one per call, returning the packet for each. Every constructor attaches the
 * filter and delay event handlers only after the initial values are loaded, so loading itself is
 * not queued as a pending change.
 */
namespace SolveVio.Modules
{
    #region Using Directives

    using System;
    using System.Windows;

    #endregion Using Directives


    /// <summary>
    /// Class D2ViewModel.
    /// </summary>
    public class D2ViewModel : Caliburn.Micro.PropertyChangedBase
    {
        #region Private Fields

        // Private Const int Size

        private const int MAXPACKETSIZE = 60;
        /// <summary>
        /// Each *_SIZE is the number of bytes one value takes in the block that GetAllParam writes
        /// and SetAllParam reads. Both methods advance their offset by these sizes, so a size
        /// changed here moves every later field.
        /// </summary>
        private const int VERSION_SIZE = 1;
        private const int MODEL_SIZE = 1;
        private const int MODE_SIZE = 1;
        private const int OPTION_SIZE = 1;
        private const int CONFIG_SIZE = 1;
        private const int DELAY_SIZE = 1;
        private const int VOLUME_SIZE = 2;
        /// <summary>
        /// One EQ band takes seven bytes: state, type, two frequency bytes, two boost bytes and one
        /// Q byte, high byte first.
        /// </summary>
        private const int EQ_SIZE = 7;
        /// <summary>
        /// Pink-noise level used as the starting value and as the floor that OnInputSourceChanged
        /// writes back.
        /// </summary>
        private const int PINKNOISE_MIN = -50;

        // Private ModelType _dev_model

        private ModelType _dev_model = ModelType.D2;

        // Private Double _dev_version

        private double _dev_version = 1.0;

        // Private Bool _isChanged

        private bool _isChanged = false;

        // Private Bool _peq, _volume, _delay parameter

        private bool _volume_sysChanged = false;
        /// <summary>
        /// Each *Changed flag, like _volume_sysChanged above it, marks one parameter as edited but
        /// not yet sent. The setters, On* methods and event handlers set these flags, and
        /// CheckParameters clears each one as it returns that parameter's packet.
        /// </summary>
        private bool _volume_satChanged = false;
        private bool _volume_subChanged = false;
        private bool _delay_sysChanged = false;
        private bool _delay_satChanged = false;
        private bool _delay_subChanged = false;
        private bool _configChanged = false;
        private bool _modeChanged = false;
        private bool _optionChanged = false;
        /// <summary>
        /// The five _peqNChanged flags match _filters[0] to _filters[4]. Only the PEQ handlers
        /// attached in the constructors set them.
        /// </summary>
        private bool _peq1Changed = false;
        private bool _peq2Changed = false;
        private bool _peq3Changed = false;
        private bool _peq4Changed = false;
        private bool _peq5Changed = false;
        /// <summary>
        /// Unlike the other flags, OnInputSourceChanged sets this one directly, besides the
        /// PinkNoise setter.
        /// </summary>
        private bool _pinknoiseChanged = false;

        // Private int Setting value

        private int _config;
        /// <summary>
        /// Mode, config and option travel as one byte each, so only 0 to 255 survive the trip. For
        /// example, 256 is sent as 0.
        /// </summary>
        private int _mode;
        private int _option;

        // Private Double amount of Volume value

        private double _volume_sys;
        /// <summary>
        /// Volumes are kept in tenths. GetVolume sends them as a signed 16-bit count of tenths, so
        /// -12.5 goes out as -125.
        /// </summary>
        private double _volume_sat;
        private double _volume_sub;

        // Private Double Value

        private double _pinknoise = PINKNOISE_MIN;

        // Private Delay Value

        private ParkAudio.Audio.Components.ViewModels.DelayViewModel _delay_sys;
        /// <summary>
        /// The three delay objects are built in every constructor and never replaced. DelaySYS,
        /// DelaySAT and DelaySUB hand out these same instances.
        /// </summary>
        private ParkAudio.Audio.Components.ViewModels.DelayViewModel _delay_sat;
        private ParkAudio.Audio.Components.ViewModels.DelayViewModel _delay_sub;

        // Private Channel Value

        private ParkAudio.Audio.Components.ViewModels.ChannelViewModel _channel;
        /// <summary>
        /// Always five entries once a constructor has run, indexed 0 to 4 for EQ1 to EQ5.
        /// GetAllParam, GetPresetParam, SetPresetParams and CheckParameters all index it directly.
        /// </summary>
        private System.Collections.Generic.List<ParkAudio.Audio.Components.IFilter> _filters;

        // Private Visibility _pinknoise_panel

        private int _input_source;
        /// <summary>
        /// Left at default(Visibility), which in WPF is Visible, until OnInputSourceChanged sets
        /// it.
        /// </summary>
        private System.Windows.Visibility _master_gain_panel;
        /// <summary>
        /// Starts Hidden. OnInputSourceChanged switches it opposite to MasterGainPanel.
        /// </summary>
        private System.Windows.Visibility _pinknoise_panel = System.Windows.Visibility.Hidden;

        #endregion Private Fields

        #region Public Constructors

        /// <summary>
        /// Initializes a new instance of the <see cref="D2ViewModel" /> class.
        /// </summary>
        public D2ViewModel()
        {
            // Default bands: five PEQ filters switched on at 50, 100, 500, 2000 and 5000. By the
            // argument order SetAllParam uses, 0.0 is the boost and 1.0 is the Q.
            this._filters = new System.Collections.Generic.List<ParkAudio.Audio.Components.IFilter>
            {
                new ParkAudio.Audio.Components.ViewModels.FilterViewModel(ParkAudio.Audio.Components.FilterState.FilterON, (int)SolveVio.Enums.EqType.PEQ, 50, 0.0f, 1.0f), 
                new ParkAudio.Audio.Components.ViewModels.FilterViewModel(ParkAudio.Audio.Components.FilterState.FilterON, (int)SolveVio.Enums.EqType.PEQ, 100, 0.0f, 1.0f),
                new ParkAudio.Audio.Components.ViewModels.FilterViewModel(ParkAudio.Audio.Components.FilterState.FilterON, (int)SolveVio.Enums.EqType.PEQ, 500, 0.0f, 1.0f), 
                new ParkAudio.Audio.Components.ViewModels.FilterViewModel(ParkAudio.Audio.Components.FilterState.FilterON, (int)SolveVio.Enums.EqType.PEQ, 2000, 0.0f, 1.0f),
                new ParkAudio.Audio.Components.ViewModels.FilterViewModel(ParkAudio.Audio.Components.FilterState.FilterON, (int)SolveVio.Enums.EqType.PEQ, 5000, 0.0f, 1.0f)
            };

            // The channel receives the same list object that this class indexes, not a separate
            // list.
            this._channel = new ParkAudio.Audio.Components.ViewModels.ChannelViewModel();
            this._channel.Filters = this._filters;
            this._channel.Name = "Channel";

            // Each band gets its own handler so CheckParameters can send just the band that
            // changed rather than all five.
            this._filters[0].AudioFilterChanged += this.PEQ1_AudioFilterChanged;
            this._filters[1].AudioFilterChanged += this.PEQ2_AudioFilterChanged;
            this._filters[2].AudioFilterChanged += this.PEQ3_AudioFilterChanged;
            this._filters[3].AudioFilterChanged += this.PEQ4_AudioFilterChanged;
            this._filters[4].AudioFilterChanged += this.PEQ5_AudioFilterChanged;

            // The delay objects are built with a label and two numbers whose meaning lies in
            // DelayViewModel. The same three calls recur in every constructor.
            this._delay_sys = new ParkAudio.Audio.Components.ViewModels.DelayViewModel("SYS", 0f, 7f);
            this._delay_sat = new ParkAudio.Audio.Components.ViewModels.DelayViewModel("SAT", 0f, 2f);
            this._delay_sub = new ParkAudio.Audio.Components.ViewModels.DelayViewModel("SUB", 0f, 2f);
            // Subscribed last, so that nothing done while building the delays sets a pending flag.
            this._delay_sys.ValueChanged += this._delay_sys_ValueChanged;
            this._delay_sat.ValueChanged += this._delay_sat_ValueChanged;
            this._delay_sub.ValueChanged += this._delay_sub_ValueChanged;
        }

        /// <summary>
        /// Initializes a new instance of the <see cref="D2ViewModel" /> class.
        /// </summary>
        /// <param name="buffer">The buffer.</param>
        public D2ViewModel(byte[] buffer)
        {
            // The delays must exist before SetAllParam, because it writes their DmtValue.
            this._delay_sys = new ParkAudio.Audio.Components.ViewModels.DelayViewModel("SYS", 0f, 7f);
            this._delay_sat = new ParkAudio.Audio.Components.ViewModels.DelayViewModel("SAT", 0f, 2f);
            this._delay_sub = new ParkAudio.Audio.Components.ViewModels.DelayViewModel("SUB", 0f, 2f);

            // Starts empty. SetAllParam clears and refills it with five bands decoded from the
            // buffer.
            this._filters = new System.Collections.Generic.List<ParkAudio.Audio.Components.IFilter>();
            this._channel = new ParkAudio.Audio.Components.ViewModels.ChannelViewModel();

            // The buffer must hold at least the 49 bytes SetAllParam reads, or indexing throws.
            this.SetAllParam(buffer);
            // Assigned after decoding, so the channel is given the list once it already has its
            // five bands.
            this._channel.Filters = this._filters;

            // Handlers attach only after SetAllParam has filled the list. Filters added by any
            // later SetAllParam call are new objects with no handlers.
            this._filters[0].AudioFilterChanged += this.PEQ1_AudioFilterChanged;
            this._filters[1].AudioFilterChanged += this.PEQ2_AudioFilterChanged;
            this._filters[2].AudioFilterChanged += this.PEQ3_AudioFilterChanged;
            this._filters[3].AudioFilterChanged += this.PEQ4_AudioFilterChanged;
            this._filters[4].AudioFilterChanged += this.PEQ5_AudioFilterChanged;
            // Attached after the DmtValue writes in SetAllParam, so those writes cannot set the
            // delay flags during construction.
            this._delay_sys.ValueChanged += this._delay_sys_ValueChanged;
            this._delay_sat.ValueChanged += this._delay_sat_ValueChanged;
            this._delay_sub.ValueChanged += this._delay_sub_ValueChanged;
        }

        /// <summary>
        /// Initializes a new instance of the <see cref="D2ViewModel" /> class.
        /// </summary>
        /// <param name="preset">The preset.</param>
        public D2ViewModel(PresetParam[] preset)
        {
            // As in the other constructors, the delays are built before anything writes to them.
            this._delay_sys = new ParkAudio.Audio.Components.ViewModels.DelayViewModel("SYS", 0f, 7f);
            this._delay_sat = new ParkAudio.Audio.Components.ViewModels.DelayViewModel("SAT", 0f, 2f);
            this._delay_sub = new ParkAudio.Audio.Components.ViewModels.DelayViewModel("SUB", 0f, 2f);

            // The default bands are built first because SetPresetParams only changes existing
            // filters by index. A preset that omits a band leaves these defaults in place.
            this._channel = new ParkAudio.Audio.Components.ViewModels.ChannelViewModel();
            this._filters = new System.Collections.Generic.List<ParkAudio.Audio.Components.IFilter>
            {
                new ParkAudio.Audio.Components.ViewModels.FilterViewModel(ParkAudio.Audio.Components.FilterState.FilterON, (int)SolveVio.Enums.EqType.PEQ, 50, 0.0f, 1.0f), 
                new ParkAudio.Audio.Components.ViewModels.FilterViewModel(ParkAudio.Audio.Components.FilterState.FilterON, (int)SolveVio.Enums.EqType.PEQ, 100, 0.0f, 1.0f),
                new ParkAudio.Audio.Components.ViewModels.FilterViewModel(ParkAudio.Audio.Components.FilterState.FilterON, (int)SolveVio.Enums.EqType.PEQ, 500, 0.0f, 1.0f), 
                new ParkAudio.Audio.Components.ViewModels.FilterViewModel(ParkAudio.Audio.Components.FilterState.FilterON, (int)SolveVio.Enums.EqType.PEQ, 2000, 0.0f, 1.0f),
                new ParkAudio.Audio.Components.ViewModels.FilterViewModel(ParkAudio.Audio.Components.FilterState.FilterON, (int)SolveVio.Enums.EqType.PEQ, 5000, 0.0f, 1.0f)
            };

            // Runs before any handler is attached, so whatever change events the assignments raise
            // do not mark parameters as pending.
            this.SetPresetParams(preset);
            // The channel gets the list after SetPresetParams has set its values.
            this._channel.Filters = this._filters;

            // From here on, edits to any band raise its own pending flag.
            this._filters[0].AudioFilterChanged += this.PEQ1_AudioFilterChanged;
            this._filters[1].AudioFilterChanged += this.PEQ2_AudioFilterChanged;
            this._filters[2].AudioFilterChanged += this.PEQ3_AudioFilterChanged;
            this._filters[3].AudioFilterChanged += this.PEQ4_AudioFilterChanged;
            this._filters[4].AudioFilterChanged += this.PEQ5_AudioFilterChanged;
            this._delay_sys.ValueChanged += this._delay_sys_ValueChanged;
            this._delay_sat.ValueChanged += this._delay_sat_ValueChanged;
            this._delay_sub.ValueChanged += this._delay_sub_ValueChanged;
        }

        #endregion Public Constructors

        #region Public Properties

        /// <summary>
        /// Gets or sets the model.
        /// </summary>
        /// <value>The model.</value>
        public ModelType Model
        {
            get
            {
                return this._dev_model;
            }

            // Notifies on every assignment with no equality check. No pending flag is set here, so
            // a new model is never queued by CheckParameters.
            set
            {
                this._dev_model = value;
                this.NotifyOfPropertyChange(() => this.Model);
            }
        }

        /// <summary>
        /// Gets or sets the version.
        /// </summary>
        /// <value>The version.</value>
        public double Version
        {
            get
            {
                return this._dev_version;
            }

            // Only notifies. The version reaches the device only through GetAllParam, where it is
            // scaled to tenths.
            set
            {
                this._dev_version = value;
                this.NotifyOfPropertyChange(() => this.Version);
            }
        }

        /// <summary>
        /// Gets or sets a value indicating whether this <see cref="D2ViewModel" /> is changed.
        /// </summary>
        /// <value><c>true</c> if changed; otherwise, <c>false</c>.</value>
        public bool isChanged
        {
            get
            {
                return this._isChanged;
            }

            // Set true by the delay and PEQ handlers. Nothing in this class sets it back to false,
            // and CheckParameters does not touch it.
            set
            {
                this._isChanged = value;
                this.NotifyOfPropertyChange(() => this.isChanged);
            }
        }

        /// <summary>
        /// Gets or sets the channel.
        /// </summary>
        /// <value>The channel.</value>
        public ParkAudio.Audio.Components.ViewModels.ChannelViewModel Channel
        {
            get
            {
                return this._channel;
            }

            // Replaces only the channel reference. The handlers stay on the filters in _filters,
            // which the new channel may not share.
            set
            {
                this._channel = value;
                this.NotifyOfPropertyChange(() => this.Channel);
            }
        }

        /// <summary>
        /// Gets or sets the volume_sys.
        /// </summary>
        /// <value>The volume_sys.</value>
        public double VolumeSYS
        {
            get
            {
                return this._volume_sys;
            }

            // Unlike the other setters, this one has no equality check. Assigning the current
            // value still queues a VOLUME_SYS packet.
            set
            {
                this._volume_sys = value;
                this.OnVolumeSYSChanged();
                this.NotifyOfPropertyChange(() => this.VolumeSYS);
            }
        }

        /// <summary>
        /// Gets or sets the volume_sub.
        /// </summary>
        /// <value>The volume_sub.</value>
        public double VolumeSUB
        {
            get
            {
                return this._volume_sub;
            }

            set
            {
                // Returns early on an equal value, so neither the flag nor the notification fires.
                // The same guard appears in VolumeSAT, PinkNoise, Mode, Option, Config and
                // InputSource.
                if (this._volume_sub == value)
                {
                    return;
                }

                this._volume_sub = value;
                this.OnVolumeSUBChanged();
                this.NotifyOfPropertyChange(() => this.VolumeSUB);
            }
        }

        /// <summary>
        /// Gets or sets the volume_sat.
        /// </summary>
        /// <value>The volume_sat.</value>
        public double VolumeSAT
        {
            get
            {
                return this._volume_sat;
            }

            set
            {
                // Exact double comparison: 2.0 and 2.0000001 count as different and queue a
                // packet.
                if (this._volume_sat == value)
                {
                    return;
                }

                this._volume_sat = value;
                this.OnVolumeSATChanged();
                this.NotifyOfPropertyChange(() => this.VolumeSAT);
            }
        }

        /// <summary>
        /// Gets or sets the pink noise.
        /// </summary>
        /// <value>The pink noise.</value>
        public double PinkNoise
        {
            get
            {
                return this._pinknoise;
            }

            set
            {
                // Because of this guard, assigning the level PinkNoise already holds would not
                // queue it. OnInputSourceChanged therefore sets the flag itself afterwards.
                if (this._pinknoise == value)
                {
                    return;
                }

                this._pinknoise = value;
                this.OnPinkNoiseChanged();
                this.NotifyOfPropertyChange(() => this.PinkNoise);
            }
        }

        /// <summary>
        /// Gets the delay_sys.
        /// </summary>
        /// <value>The delay_sys.</value>
        public ParkAudio.Audio.Components.ViewModels.DelayViewModel DelaySYS
        {
            // Getter only. Callers edit delays through this fixed instance, and its ValueChanged
            // event then sets _delay_sysChanged.
            get
            {
                return this._delay_sys;
            }
        }

        /// <summary>
        /// Gets the delay_sat.
        /// </summary>
        /// <value>The delay_sat.</value>
        public ParkAudio.Audio.Components.ViewModels.DelayViewModel DelaySAT
        {
            get
            {
                return this._delay_sat;
            }
        }

        /// <summary>
        /// Gets the delay_sub.
        /// </summary>
        /// <value>The delay_sub.</value>
        public ParkAudio.Audio.Components.ViewModels.DelayViewModel DelaySUB
        {
            get
            {
                return this._delay_sub;
            }
        }

        /// <summary>
        /// Gets or sets the mode.
        /// </summary>
        /// <value>The mode.</value>
        public int Mode
        {
            get
            {
                return this._mode;
            }

            // A real change sets _modeChanged before notifying, so a listener that reacts to the
            // notification can already find the packet pending.
            set
            {
                if (this._mode == value)
                {
                    return;
                }

                this._mode = value;
                this.OnModeChanged();
                this.NotifyOfPropertyChange(() => this.Mode);
            }
        }

        /// <summary>
        /// Gets or sets the option.
        /// </summary>
        /// <value>The option.</value>
        public int Option
        {
            get
            {
                return this._option;
            }

            set
            {
                if (this._option == value)
                {
                    return;
                }

                this._option = value;
                this.OnOptionChanged();
                this.NotifyOfPropertyChange(() => this.Option);
            }
        }

        /// <summary>
        /// Gets or sets the config.
        /// </summary>
        /// <value>The config.</value>
        public int Config
        {
            get
            {
                return this._config;
            }

            set
            {
                if (this._config == value)
                {
                    return;
                }

                this._config = value;
                this.OnConfigChanged();
                this.NotifyOfPropertyChange(() => this.Config);
            }
        }

        /// <summary>
        /// Gets or sets the input source.
        /// </summary>
        /// <value>The input source.</value>
        public int InputSource
        {
            get
            {
                return this._input_source;
            }

            // Input source has no flag or packet of its own. Its effect is OnInputSourceChanged,
            // which changes the panels and the pink-noise level.
            set
            {
                if (this._input_source == value)
                {
                    return;
                }

                // The field is stored before OnInputSourceChanged runs, because that method reads
                // _input_source rather than a parameter.
                this._input_source = value;
                this.OnInputSourceChanged();
                this.NotifyOfPropertyChange(() => this.InputSource);
            }
        }

        /// <summary>
        /// Gets or sets the master_gain_panel.
        /// </summary>
        /// <value>The master_gain_panel.</value>
        public Visibility MasterGainPanel
        {
            get
            {
                return this._master_gain_panel;
            }

            // Plain view state with no pending flag. It is not part of any packet or preset.
            set
            {
                this._master_gain_panel = value;
                this.NotifyOfPropertyChange(() => this.MasterGainPanel);
            }
        }

        /// <summary>
        /// Gets or sets the pink noise panel.
        /// </summary>
        /// <value>The pink noise panel.</value>
        public Visibility PinkNoisePanel
        {
            get
            {
                return this._pinknoise_panel;
            }

            // View state only. OnInputSourceChanged drives it together with MasterGainPanel.
            set
            {
                this._pinknoise_panel = value;
                this.NotifyOfPropertyChange(() => this.PinkNoisePanel);
            }
        }

        #endregion Public Properties

        #region Public Methods

        /// <summary>
        /// Sets all parameters.
        /// </summary>
        /// <param name="buffer">The buffer.</param>
        public void SetAllParam(byte[] buffer)
        {
            // Reads the fields in the same order GetAllParam writes them. With the sizes above,
            // the offsets are: model 0, version 1, mode 2, config 3, delays 4 to 6 (SYS, SUB,
            // SAT), volumes 7 to 12 (SYS, SUB, SAT), EQ bands 13 to 47 and option 48, 49 bytes in
            // all.
            int index = 0;

            // Model, version, mode, config and the volumes are written to fields directly,
            // bypassing the property setters. No notification or pending flag results for them.
            this._dev_model = this.SetModel(buffer, index);
            index += MODEL_SIZE;

            // The version byte holds tenths: 15 decodes to 1.5.
            this._dev_version = this.SetVersion(buffer, index);
            index += VERSION_SIZE;

            this._mode = this.SetMode(buffer, index);
            index += MODE_SIZE;

            this._config = this.SetConfig(buffer, index);
            index += CONFIG_SIZE;

            // On the wire the delay order is SYS, SUB, SAT, unlike the SYS, SAT, SUB order
            // CheckParameters uses. The offsets here must keep this order.
            this._delay_sys.DmtValue = this.SetDelay(buffer, index);
            index += DELAY_SIZE;

            this._delay_sub.DmtValue = this.SetDelay(buffer, index);
            index += DELAY_SIZE;

            this._delay_sat.DmtValue = this.SetDelay(buffer, index);
            index += DELAY_SIZE;

            // Each volume is two bytes, high first, read as a signed 16-bit count of tenths.
            this._volume_sys = this.SetVolume(buffer, index);
            index += VOLUME_SIZE;

            this._volume_sub = this.SetVolume(buffer, index);
            index += VOLUME_SIZE;

            this._volume_sat = this.SetVolume(buffer, index);
            index += VOLUME_SIZE;

            // _filters is cleared first, so the bands land at indexes 0 to 4. Within a band, state
            // is at +0, type at +1, frequency at +2 and +3, boost at +4 and +5, and Q at +6.
            this._filters.Clear();
            // Each call builds a new FilterViewModel, so after the constructor's subscriptions any
            // call here drops the handlers for the replaced bands.
            this._filters.Add(new ParkAudio.Audio.Components.ViewModels.FilterViewModel(this.SetEQ_State(buffer, index), this.SetEQ_Type(buffer, index + 1), this.SetEQ_Freq(buffer, index + 2), this.SetEQ_Boost(buffer, index + 4), this.SetEQ_Q(buffer, index + 6)));
            index += EQ_SIZE;

            this._filters.Add(new ParkAudio.Audio.Components.ViewModels.FilterViewModel(this.SetEQ_State(buffer, index), this.SetEQ_Type(buffer, index + 1), this.SetEQ_Freq(buffer, index + 2), this.SetEQ_Boost(buffer, index + 4), this.SetEQ_Q(buffer, index + 6)));
            index += EQ_SIZE;

            this._filters.Add(new ParkAudio.Audio.Components.ViewModels.FilterViewModel(this.SetEQ_State(buffer, index), this.SetEQ_Type(buffer, index + 1), this.SetEQ_Freq(buffer, index + 2), this.SetEQ_Boost(buffer, index + 4), this.SetEQ_Q(buffer, index + 6)));
            index += EQ_SIZE;

            this._filters.Add(new ParkAudio.Audio.Components.ViewModels.FilterViewModel(this.SetEQ_State(buffer, index), this.SetEQ_Type(buffer, index + 1), this.SetEQ_Freq(buffer, index + 2), this.SetEQ_Boost(buffer, index + 4), this.SetEQ_Q(buffer, index + 6)));
            index += EQ_SIZE;

            this._filters.Add(new ParkAudio.Audio.Components.ViewModels.FilterViewModel(this.SetEQ_State(buffer, index), this.SetEQ_Type(buffer, index + 1), this.SetEQ_Freq(buffer, index + 2), this.SetEQ_Boost(buffer, index + 4), this.SetEQ_Q(buffer, index + 6)));
            index += EQ_SIZE;

            // Option comes last, after all five EQ bands, at offset 48.
            this._option = this.SetOption(buffer, index);
            index += OPTION_SIZE;
        }

        /// <summary>
        /// Gets all parameters.
        /// </summary>
        /// <returns>System.Byte[].</returns>
        public byte[] GetAllParam()
        {
            // Builds the same 49-byte layout that SetAllParam reads, in the same field order,
            // using the USB_DATA form of each encoder, which has no leading parameter byte.
            int index = 0;
            // MAXPACKETSIZE is only scratch space. The real length builds up in index and is
            // copied out at the end.
            byte[] buffer = new byte[MAXPACKETSIZE];

            // Each encoder returns exactly its *_SIZE bytes for USB_DATA, so copying *_SIZE bytes
            // takes the whole encoding.
            Array.Copy(this.GetModel(PackageType.USB_DATA, ParamType.MODEL, this._dev_model), 0, buffer, index, MODEL_SIZE);
            index += MODEL_SIZE;

            Array.Copy(this.GetVersion(PackageType.USB_DATA, ParamType.VERSION, this._dev_version), 0, buffer, index, VERSION_SIZE);
            index += VERSION_SIZE;

            Array.Copy(this.GetMode(PackageType.USB_DATA, ParamType.MODE, this._mode), 0, buffer, index, MODE_SIZE);
            index += MODE_SIZE;

            Array.Copy(this.GetConfig(PackageType.USB_DATA, ParamType.CONFIG, this._config), 0, buffer, index, CONFIG_SIZE);
            index += CONFIG_SIZE;

            // Delays go out as SYS, SUB, SAT, matching the offsets SetAllParam reads.
            Array.Copy(this.GetDelay(PackageType.USB_DATA, ParamType.DELAY_SYS, this._delay_sys.DmtValue), 0, buffer, index, DELAY_SIZE);
            index += DELAY_SIZE;

            Array.Copy(this.GetDelay(PackageType.USB_DATA, ParamType.DELAY_SUB, this._delay_sub.DmtValue), 0, buffer, index, DELAY_SIZE);
            index += DELAY_SIZE;

            Array.Copy(this.GetDelay(PackageType.USB_DATA, ParamType.DELAY_SAT, this._delay_sat.DmtValue), 0, buffer, index, DELAY_SIZE);
            index += DELAY_SIZE;

            // Each volume adds two bytes: -12.5 becomes 0xFF 0x83.
            Array.Copy(this.GetVolume(PackageType.USB_DATA, ParamType.VOLUME_SYS, this._volume_sys), 0, buffer, index, VOLUME_SIZE);
            index += VOLUME_SIZE;

            Array.Copy(this.GetVolume(PackageType.USB_DATA, ParamType.VOLUME_SUB, this._volume_sub), 0, buffer, index, VOLUME_SIZE);
            index += VOLUME_SIZE;

            Array.Copy(this.GetVolume(PackageType.USB_DATA, ParamType.VOLUME_SAT, this._volume_sat), 0, buffer, index, VOLUME_SIZE);
            index += VOLUME_SIZE;

            // GetEQ returns seven bytes for USB_DATA, matching EQ_SIZE. The USB_PARAM form would
            // be eight and would not fit this copy.
            Array.Copy(this.GetEQ(PackageType.USB_DATA, ParamType.EQ1, this._filters[0]), 0, buffer, index, EQ_SIZE);
            index += EQ_SIZE;

            Array.Copy(this.GetEQ(PackageType.USB_DATA, ParamType.EQ2, this._filters[1]), 0, buffer, index, EQ_SIZE);
            index += EQ_SIZE;

            Array.Copy(this.GetEQ(PackageType.USB_DATA, ParamType.EQ3, this._filters[2]), 0, buffer, index, EQ_SIZE);
            index += EQ_SIZE;

            Array.Copy(this.GetEQ(PackageType.USB_DATA, ParamType.EQ4, this._filters[3]), 0, buffer, index, EQ_SIZE);
            index += EQ_SIZE;

            Array.Copy(this.GetEQ(PackageType.USB_DATA, ParamType.EQ5, this._filters[4]), 0, buffer, index, EQ_SIZE);
            index += EQ_SIZE;

            // Option closes the block at offset 48, leaving index at 49.
            Array.Copy(this.GetOption(PackageType.USB_DATA, ParamType.OPTION, this._option), 0, buffer, index, OPTION_SIZE);
            index += OPTION_SIZE;

            // Trims to the bytes actually written (49 with the present sizes) so the caller never
            // sees the unused scratch tail.
            byte[] realbuffer = new byte[index];
            Array.Copy(buffer, 0, realbuffer, 0, index);

            return realbuffer;
        }

        /// <summary>
        /// Gets the preset parameter.
        /// </summary>
        /// <returns>PresetParam[].</returns>
        public PresetParam[] GetPresetParam()
        {
            // Lists every stored setting as a (parameter, sub-parameter, value) record with all
            // values as doubles. Pink noise and input source are not included. The order differs
            // from the byte block (option follows mode), which is harmless because SetPresetParams
            // matches records by their keys, not their position.
            return new PresetParam[]
                       {
                            new PresetParam(ParamType.MODEL, SubParamType.NO, (double) this._dev_model),
                            new PresetParam(ParamType.VERSION, SubParamType.NO, this._dev_version),
                            new PresetParam(ParamType.MODE, SubParamType.NO, this._mode),
                            new PresetParam(ParamType.OPTION, SubParamType.NO, this._option),
                            new PresetParam(ParamType.CONFIG, SubParamType.NO, this._config),
                            new PresetParam(ParamType.DELAY_SYS, SubParamType.NO, this._delay_sys.DmtValue),
                            new PresetParam(ParamType.DELAY_SUB, SubParamType.NO, this._delay_sub.DmtValue),
                            new PresetParam(ParamType.DELAY_SAT, SubParamType.NO, this._delay_sat.DmtValue),
                            new PresetParam(ParamType.VOLUME_SYS, SubParamType.NO, this._volume_sys),
                            new PresetParam(ParamType.VOLUME_SUB, SubParamType.NO, this._volume_sub),
                            new PresetParam(ParamType.VOLUME_SAT, SubParamType.NO, this._volume_sat),
                            new PresetParam(ParamType.EQ1, SubParamType.EQ_STATE, (double) this._filters[0].State),
                            new PresetParam(ParamType.EQ1, SubParamType.EQ_TYPE, this._filters[0].Type),
                            new PresetParam(ParamType.EQ1, SubParamType.EQ_BOOST, this._filters[0].Boost),
                            new PresetParam(ParamType.EQ1, SubParamType.EQ_FREQ, this._filters[0].Freq),
                            new PresetParam(ParamType.EQ1, SubParamType.EQ_Q, this._filters[0].Q),
                            new PresetParam(ParamType.EQ2, SubParamType.EQ_STATE, (double) this._filters[1].State),
                            new PresetParam(ParamType.EQ2, SubParamType.EQ_TYPE, this._filters[1].Type),
                            new PresetParam(ParamType.EQ2, SubParamType.EQ_BOOST, this._filters[1].Boost),
                            new PresetParam(ParamType.EQ2, SubParamType.EQ_FREQ, this._filters[1].Freq),
                            new PresetParam(ParamType.EQ2, SubParamType.EQ_Q, this._filters[1].Q),
                            new PresetParam(ParamType.EQ3, SubParamType.EQ_STATE, (double) this._filters[2].State),
                            new PresetParam(ParamType.EQ3, SubParamType.EQ_TYPE, this._filters[2].Type),
                            new PresetParam(ParamType.EQ3, SubParamType.EQ_BOOST, this._filters[2].Boost),
                            new PresetParam(ParamType.EQ3, SubParamType.EQ_FREQ, this._filters[2].Freq),
                            new PresetParam(ParamType.EQ3, SubParamType.EQ_Q, this._filters[2].Q),
                            new PresetParam(ParamType.EQ4, SubParamType.EQ_STATE, (double) this._filters[3].State),
                            new PresetParam(ParamType.EQ4, SubParamType.EQ_TYPE, this._filters[3].Type),
                            new PresetParam(ParamType.EQ4, SubParamType.EQ_BOOST, this._filters[3].Boost),
                            new PresetParam(ParamType.EQ4, SubParamType.EQ_FREQ, this._filters[3].Freq),
                            new PresetParam(ParamType.EQ4, SubParamType.EQ_Q, this._filters[3].Q),
                            new PresetParam(ParamType.EQ5, SubParamType.EQ_STATE, (double) this._filters[4].State),
                            new PresetParam(ParamType.EQ5, SubParamType.EQ_TYPE, this._filters[4].Type),
                            new PresetParam(ParamType.EQ5, SubParamType.EQ_BOOST, this._filters[4].Boost),
                            new PresetParam(ParamType.EQ5, SubParamType.EQ_FREQ, this._filters[4].Freq),
                            new PresetParam(ParamType.EQ5, SubParamType.EQ_Q, this._filters[4].Q)
                       };
        }

        /// <summary>
        /// Sets the preset parameter.
        /// </summary>
        /// <param name="preset">The preset.</param>
        public void SetPresetParams(PresetParam[] preset)
        {
            // Matches each record by Param, and for EQ bands by SubParam. Records with other keys
            // are skipped, for example PINKNOISE. If a key appears twice, the later record wins.
            // _filters must already hold five entries.
            foreach (PresetParam data in preset)
            {
                if (data.Param == ParamType.MODEL)
                {
                    // Goes through int, so a fractional value is truncated toward zero before it
                    // becomes the enum: 2.9 gives 2.
                    this._dev_model = (ModelType) ((int) data.Value);
                }
                else if (data.Param == ParamType.VERSION)
                {
                    // Like the volumes below, stored as given, with no rounding to tenths here.
                    // Rounding happens only when a packet is encoded.
                    this._dev_version = data.Value;
                }
                else if (data.Param == ParamType.MODE)
                {
                    // Scalar settings are written to fields directly, so no pending flag or
                    // property notification follows.
                    this._mode = (int) data.Value;
                }
                else if (data.Param == ParamType.OPTION)
                {
                    this._option = (int) data.Value;
                }
                else if (data.Param == ParamType.CONFIG)
                {
                    this._config = (int) data.Value;
                }
                else if (data.Param == ParamType.DELAY_SYS)
                {
                    // Narrowed to float for DelayViewModel. Whether this raises ValueChanged
                    // depends on that class, and after construction such an event would mark the
                    // delay as pending.
                    this._delay_sys.DmtValue = (float) data.Value;
                }
                else if (data.Param == ParamType.DELAY_SUB)
                {
                    this._delay_sub.DmtValue = (float) data.Value;
                }
                else if (data.Param == ParamType.DELAY_SAT)
                {
                    this._delay_sat.DmtValue = (float) data.Value;
                }
                else if (data.Param == ParamType.VOLUME_SYS)
                {
                    // Volumes skip the property setters, so a preset load does not queue volume
                    // packets.
                    this._volume_sys = data.Value;
                }
                else if (data.Param == ParamType.VOLUME_SUB)
                {
                    this._volume_sub = data.Value;
                }
                else if (data.Param == ParamType.VOLUME_SAT)
                {
                    this._volume_sat = data.Value;
                }
                else if (data.Param == ParamType.EQ1)
                {
                    // Within a band, a SubParam not listed here is ignored.
                    if (data.SubParam == SubParamType.EQ_STATE)
                    {
                        // The value is truncated to an int and then cast to FilterState with no
                        // range check.
                        this._filters[0].State = (ParkAudio.Audio.Components.FilterState) ((int) data.Value);
                    }
                    else if (data.SubParam == SubParamType.EQ_TYPE)
                    {
                        this._filters[0].Type = (int) data.Value;
                    }
                    else if (data.SubParam == SubParamType.EQ_BOOST)
                    {
                        this._filters[0].Boost = (float) data.Value;
                    }
                    else if (data.SubParam == SubParamType.EQ_FREQ)
                    {
                        // Frequency is truncated to a whole number, so 99.9 becomes 99.
                        this._filters[0].Freq = (int) data.Value;
                    }
                    else if (data.SubParam == SubParamType.EQ_Q)
                    {
                        this._filters[0].Q = (float) data.Value;
                    }
                }
                else if (data.Param == ParamType.EQ2)
                {
                    if (data.SubParam == SubParamType.EQ_STATE)
                    {
                        this._filters[1].State = (ParkAudio.Audio.Components.FilterState) ((int) data.Value);
                    }
                    else if (data.SubParam == SubParamType.EQ_TYPE)
                    {
                        this._filters[1].Type = (int) data.Value;
                    }
                    else if (data.SubParam == SubParamType.EQ_BOOST)
                    {
                        this._filters[1].Boost = (float) data.Value;
                    }
                    else if (data.SubParam == SubParamType.EQ_FREQ)
                    {
                        this._filters[1].Freq = (int) data.Value;
                    }
                    else if (data.SubParam == SubParamType.EQ_Q)
                    {
                        this._filters[1].Q = (float) data.Value;
                    }
                }
                else if (data.Param == ParamType.EQ3)
                {
                    if (data.SubParam == SubParamType.EQ_STATE)
                    {
                        this._filters[2].State = (ParkAudio.Audio.Components.FilterState) ((int) data.Value);
                    }
                    else if (data.SubParam == SubParamType.EQ_TYPE)
                    {
                        this._filters[2].Type = (int) data.Value;
                    }
                    else if (data.SubParam == SubParamType.EQ_BOOST)
                    {
                        this._filters[2].Boost = (float) data.Value;
                    }
                    else if (data.SubParam == SubParamType.EQ_FREQ)
                    {
                        this._filters[2].Freq = (int) data.Value;
                    }
                    else if (data.SubParam == SubParamType.EQ_Q)
                    {
                        this._filters[2].Q = (float) data.Value;
                    }
                }
                else if (data.Param == ParamType.EQ4)
                {
                    if (data.SubParam == SubParamType.EQ_STATE)
                    {
                        this._filters[3].State = (ParkAudio.Audio.Components.FilterState) ((int) data.Value);
                    }
                    else if (data.SubParam == SubParamType.EQ_TYPE)
                    {
                        this._filters[3].Type = (int) data.Value;
                    }
                    else if (data.SubParam == SubParamType.EQ_BOOST)
                    {
                        this._filters[3].Boost = (float) data.Value;
                    }
                    else if (data.SubParam == SubParamType.EQ_FREQ)
                    {
                        this._filters[3].Freq = (int) data.Value;
                    }
                    else if (data.SubParam == SubParamType.EQ_Q)
                    {
                        this._filters[3].Q = (float) data.Value;
                    }
                }
                else if (data.Param == ParamType.EQ5)
                {
                    if (data.SubParam == SubParamType.EQ_STATE)
                    {
                        this._filters[4].State = (ParkAudio.Audio.Components.FilterState) ((int) data.Value);
                    }
                    else if (data.SubParam == SubParamType.EQ_TYPE)
                    {
                        this._filters[4].Type = (int) data.Value;
                    }
                    else if (data.SubParam == SubParamType.EQ_BOOST)
                    {
                        this._filters[4].Boost = (float) data.Value;
                    }
                    else if (data.SubParam == SubParamType.EQ_FREQ)
                    {
                        this._filters[4].Freq = (int) data.Value;
                    }
                    else if (data.SubParam == SubParamType.EQ_Q)
                    {
                        this._filters[4].Q = (float) data.Value;
                    }
                }
            }
        }

        /// <summary>Checks the parameters.</summary>
        /// <returns>System.Byte[].</returns>
        public byte[] CheckParameters()
        {
            // Returns at most one packet per call: the first pending flag in the fixed order
            // delays, PEQ1 to PEQ5, volumes, mode, option, config, then pink noise. A caller
            // drains all pending edits by calling until null comes back.
            if (this._delay_sysChanged)
            {
                // The flag is cleared before encoding, so the packet is handed out once. If the
                // caller fails to send it, the edit stays unsent until it is made again.
                this._delay_sysChanged = false;
                return this.GetDelay(PackageType.USB_PARAM, ParamType.DELAY_SYS, this._delay_sys.DmtValue);
            }
            if (this._delay_satChanged)
            {
                this._delay_satChanged = false;
                return this.GetDelay(PackageType.USB_PARAM, ParamType.DELAY_SAT, this._delay_sat.DmtValue);
            }
            if (this._delay_subChanged)
            {
                this._delay_subChanged = false;
                return this.GetDelay(PackageType.USB_PARAM, ParamType.DELAY_SUB, this._delay_sub.DmtValue);
            }
            // A band edit sends the whole band, eight bytes: the EQ parameter byte followed by the
            // seven band bytes.
            if (this._peq1Changed)
            {
                this._peq1Changed = false;
                return this.GetEQ(PackageType.USB_PARAM, ParamType.EQ1, this._filters[0]);
            }
            if (this._peq2Changed)
            {
                this._peq2Changed = false;
                return this.GetEQ(PackageType.USB_PARAM, ParamType.EQ2, this._filters[1]);
            }
            if (this._peq3Changed)
            {
                this._peq3Changed = false;
                return this.GetEQ(PackageType.USB_PARAM, ParamType.EQ3, this._filters[2]);
            }
            if (this._peq4Changed)
            {
                this._peq4Changed = false;
                return this.GetEQ(PackageType.USB_PARAM, ParamType.EQ4, this._filters[3]);
            }
            if (this._peq5Changed)
            {
                this._peq5Changed = false;
                return this.GetEQ(PackageType.USB_PARAM, ParamType.EQ5, this._filters[4]);
            }
            // Volume packets are three bytes: the parameter byte, then the high and low bytes of
            // the tenths count.
            if (this._volume_sysChanged)
            {
                this._volume_sysChanged = false;
                return this.GetVolume(PackageType.USB_PARAM, ParamType.VOLUME_SYS, this._volume_sys);
            }
            if (this._volume_satChanged)
            {
                this._volume_satChanged = false;
                return this.GetVolume(PackageType.USB_PARAM, ParamType.VOLUME_SAT, this._volume_sat);
            }
            if (this._volume_subChanged)
            {
                this._volume_subChanged = false;
                return this.GetVolume(PackageType.USB_PARAM, ParamType.VOLUME_SUB, this._volume_sub);
            }
            if (this._modeChanged)
            {
                this._modeChanged = false;
                return this.GetMode(PackageType.USB_PARAM, ParamType.MODE, this._mode);
            }
            if (this._optionChanged)
            {
                this._optionChanged = false;
                return this.GetOption(PackageType.USB_PARAM, ParamType.OPTION, this._option);
            }
            if (this._configChanged)
            {
                this._configChanged = false;
                return this.GetConfig(PackageType.USB_PARAM, ParamType.CONFIG, this._config);
            }
            // Checked last, so an input-source switch that also changes other parameters sends
            // those packets first.
            if (this._pinknoiseChanged)
            {
                this._pinknoiseChanged = false;
                return this.GetPinkNoise(PackageType.USB_PARAM, ParamType.PINKNOISE, this._pinknoise);
            }
            // Null means nothing is pending. Callers must test for it before sending.
            return null;
        }

        #endregion Public Methods

        #region Private Methods

        /// <summary>Gets the model.</summary>
        /// <param name="package">The package.</param>
        /// <param name="param">The param.</param>
        /// <param name="model">The model.</param>
        /// <returns>System.Byte[].</returns>
        private byte[] GetModel(PackageType package, ParamType param, ModelType model)
        {
            byte[] buffer;

            // USB_PARAM packets put the ParamType byte in front of the value. USB_DATA gives the
            // bare value for the block GetAllParam builds. Every Get* encoder below follows this
            // pattern.
            if (package == PackageType.USB_PARAM)
            {
                buffer = new byte[] { (byte) param, (byte) model };
            }
            else
            {
                buffer = new byte[] { (byte) model };
            }

            return buffer;
        }

        /// <summary>Gets the version.</summary>
        /// <param name="package">The package.</param>
        /// <param name="param">The param.</param>
        /// <param name="ver">The ver.</param>
        /// <returns>System.Byte[].</returns>
        private byte[] GetVersion(PackageType package, ParamType param, double ver)
        {
            // Version travels as tenths in one byte: 1.0 becomes 10 and 1.5 becomes 15. There is
            // no rounding before the cast.
            byte version = (byte) (ver * 10);
            byte[] buffer;

            if (package == PackageType.USB_PARAM)
            {
                buffer = new byte[] { (byte) param, version };
            }
            else
            {
                buffer = new byte[] { version };
            }

            return buffer;
        }

        /// <summary>Gets the volume.</summary>
        /// <param name="package">The package.</param>
        /// <param name="param">The param.</param>
        /// <param name="volume">The volume.</param>
        /// <returns>System.Byte[].</returns>
        private byte[] GetVolume(PackageType package, ParamType param, double volume)
        {
            // Rounded to one decimal and scaled to a tenths count: -12.46 becomes -12.5, then
            // -125.
            int value = (int) (Math.Round(volume, 1) * 10);
            // Masking takes the low 16 bits of the two's-complement int. -125 is 0xFF83, giving
            // high 0xFF and low 0x83, which SetVolume turns back into -125 through its short cast.
            // Only -3276.8 to 3276.7 survive the trip.
            byte iVolumeH = (byte) ((value & 0xFF00) >> 8);
            byte iVolumeL = (byte) (value & 0x00FF);
            byte[] buffer;

            // The USB_PARAM form is three bytes and the USB_DATA form is two, which matches
            // VOLUME_SIZE.
            if (package == PackageType.USB_PARAM)
            {
                buffer = new byte[] { (byte) param, iVolumeH, iVolumeL };
            }
            else
            {
                buffer = new byte[] { iVolumeH, iVolumeL };
            }

            return buffer;
        }

        /// <summary>Gets the delay.</summary>
        /// <param name="package">The package.</param>
        /// <param name="param">The param.</param>
        /// <param name="delay">The delay.</param>
        /// <returns>System.Byte[].</returns>
        private byte[] GetDelay(PackageType package, ParamType param, double delay)
        {
            // One byte of tenths: 2.5 becomes 25. Only 0 to 25.5 fit, and for a double outside the
            // byte range an unchecked cast gives an unspecified value.
            byte value = (byte) (Math.Round(delay, 1) * 10);
            byte[] buffer;

            if (package == PackageType.USB_PARAM)
            {
                buffer = new byte[] { (byte) param, value };
            }
            else
            {
                buffer = new byte[] { value };
            }

            return buffer;
        }

        /// <summary>Gets the mode.</summary>
        /// <param name="package">The package.</param>
        /// <param name="param">The param.</param>
        /// <param name="mode">The mode.</param>
        /// <returns>System.Byte[].</returns>
        private byte[] GetMode(PackageType package, ParamType param, int mode)
        {
            // Int to byte keeps the low eight bits in an unchecked context: 300 becomes 44.
            byte value = (byte) mode;
            byte[] buffer;

            if (package == PackageType.USB_PARAM)
            {
                buffer = new byte[] { (byte) param, value };
            }
            else
            {
                buffer = new byte[] { value };
            }

            return buffer;
        }

        /// <summary>Gets the option.</summary>
        /// <param name="package">The package.</param>
        /// <param name="param">The param.</param>
        /// <param name="option">The option.</param>
        /// <returns>System.Byte[].</returns>
        private byte[] GetOption(PackageType package, ParamType param, int option)
        {
            // Same one-byte encoding as GetMode, applied to the option value.
            byte value = (byte) option;
            byte[] buffer;

            if (package == PackageType.USB_PARAM)
            {
                buffer = new byte[] { (byte) param, value };
            }
            else
            {
                buffer = new byte[] { value };
            }

            return buffer;
        }

        /// <summary>Gets the configuration.</summary>
        /// <param name="package">The package.</param>
        /// <param name="param">The param.</param>
        /// <param name="config">The config.</param>
        /// <returns>System.Byte[].</returns>
        private byte[] GetConfig(PackageType package, ParamType param, int config)
        {
            // Same one-byte encoding as GetMode, applied to the config value.
            byte value = (byte) config;
            byte[] buffer;

            if (package == PackageType.USB_PARAM)
            {
                buffer = new byte[] { (byte) param, value };
            }
            else
            {
                buffer = new byte[] { value };
            }

            return buffer;
        }

        /// <summary>Gets the eq.</summary>
        /// <param name="package">The package.</param>
        /// <param name="param">The param.</param>
        /// <param name="filter">The filter.</param>
        /// <returns>System.Byte[].</returns>
        private byte[] GetEQ(PackageType package, ParamType param, ParkAudio.Audio.Components.IFilter filter)
        {
            // Boost uses the same signed tenths encoding as volume: -3.5 becomes -35, which goes
            // out as 0xFF 0xDD.
            int value = (int) (Math.Round(filter.Boost, 1) * 10);
            byte iState = (byte) filter.State;
            byte iType = (byte) filter.Type;
            // Frequency is sent as an unsigned 16-bit value: 5000 is 0x1388, giving 0x13 then
            // 0x88. Bits above 16 are dropped.
            byte iFreqH = (byte) ((filter.Freq & 0xFF00) >> 8);
            byte iFreqL = (byte) (filter.Freq & 0x00FF);
            byte iBoostH = (byte) ((value & 0xFF00) >> 8);
            byte iBoostL = (byte) (value & 0x00FF);
            // Q is one byte of tenths, so 1.0 becomes 10. Only 0 to 25.5 fit the byte.
            byte iQ = (byte) (Math.Round(filter.Q, 1) * 10);
            byte[] buffer;

            // Byte order must match SetAllParam's reader: state, type, freq high, freq low, boost
            // high, boost low, Q.
            if (package == PackageType.USB_PARAM)
            {
                buffer = new byte[] { (byte) param, iState, iType, iFreqH, iFreqL, iBoostH, iBoostL, iQ };
            }
            else
            {
                buffer = new byte[] { iState, iType, iFreqH, iFreqL, iBoostH, iBoostL, iQ };
            }

            return buffer;
        }

        /// <summary>Gets the pink noise level.</summary>
        /// <param name="package">The package.</param>
        /// <param name="param">The param.</param>
        /// <param name="value">The value.</param>
        /// <returns>System.Byte[].</returns>
        private byte[] GetPinkNoise(PackageType package, ParamType param, double value)
        {
            // Unlike the other encoders, the level is not scaled by ten. It is rounded, truncated
            // to an int and then cut to its low byte, so -50 goes out as 206 and -49 as 207 in an
            // unchecked context.
            byte d_value = (byte) (int) Math.Round(value, 1);
            byte[] buffer;

            if (package == PackageType.USB_PARAM)
            {
                buffer = new byte[] { (byte) param, d_value };
            }
            else
            {
                buffer = new byte[] { d_value };
            }

            return buffer;
        }

        /// <summary>Sets the model.</summary>
        /// <param name="Buf">The buf.</param>
        /// <param name="counter">The counter.</param>
        /// <returns>ModelType.</returns>
        private ModelType SetModel(byte[] Buf, int counter)
        {
            // The byte is cast straight to ModelType with no check that the value is defined.
            return (ModelType) Buf[counter];
        }

        /// <summary>Sets the version.</summary>
        /// <param name="Buf">The buf.</param>
        /// <param name="counter">The counter.</param>
        /// <returns>System.Double.</returns>
        private double SetVersion(byte[] Buf, int counter)
        {
            var value = Buf[counter];
            // Inverse of GetVersion: 10 gives 1.0.
            return (double) value / 10;
        }

        /// <summary>Sets the volume.</summary>
        /// <param name="Buf">The buf.</param>
        /// <param name="counter">The counter.</param>
        /// <returns>System.Double.</returns>
        private double SetVolume(byte[] Buf, int counter)
        {
            byte volH = Buf[counter];
            byte volL = Buf[counter + 1];

            // Joins high and low bytes, and the short cast restores the sign: 0xFF 0x83 gives
            // -125, which is -12.5.
            return (short) ((volH << 8) | volL) / 10d;
        }

        /// <summary>Sets the delay.</summary>
        /// <param name="Buf">The buf.</param>
        /// <param name="counter">The counter.</param>
        /// <returns>System.Single.</returns>
        private float SetDelay(byte[] Buf, int counter)
        {
            byte value = Buf[counter];
            // Inverse of GetDelay: a delay byte of 25 gives 2.5. The range is 0 to 25.5 because
            // the byte is unsigned.
            return (float) value / 10;
        }

        /// <summary>Sets the mode.</summary>
        /// <param name="Buf">The buf.</param>
        /// <param name="counter">The counter.</param>
        /// <returns>System.Int32.</returns>
        private int SetMode(byte[] Buf, int counter)
        {
            // Returns the raw byte, 0 to 255, as an int. SetOption and SetConfig behave the same
            // way.
            return Buf[counter];
        }

        /// <summary>Sets the option.</summary>
        /// <param name="Buf">The buf.</param>
        /// <param name="counter">The counter.</param>
        /// <returns>System.Int32.</returns>
        private int SetOption(byte[] Buf, int counter)
        {
            return Buf[counter];
        }

        /// <summary>Sets the configuration.</summary>
        /// <param name="Buf">The buf.</param>
        /// <param name="counter">The counter.</param>
        /// <returns>System.Int32.</returns>
        private int SetConfig(byte[] Buf, int counter)
        {
            return Buf[counter];
        }

        /// <summary>Sets the eq_ state.</summary>
        /// <param name="Buf">The buf.</param>
        /// <param name="counter">The counter.</param>
        /// <returns>ParkAudio.Audio.Components.FilterState.</returns>
        private ParkAudio.Audio.Components.FilterState SetEQ_State(byte[] Buf, int counter)
        {
            // The byte is cast to FilterState with no check that the value is defined.
            return (ParkAudio.Audio.Components.FilterState) Buf[counter];
        }

        /// <summary>Sets the eq_ type.</summary>
        /// <param name="Buf">The buf.</param>
        /// <param name="counter">The counter.</param>
        /// <returns>System.Int32.</returns>
        private int SetEQ_Type(byte[] Buf, int counter)
        {
            return Buf[counter];
        }

        /// <summary>Sets the eq_ freq.</summary>
        /// <param name="Buf">The buf.</param>
        /// <param name="counter">The counter.</param>
        /// <returns>System.Int32.</returns>
        private int SetEQ_Freq(byte[] Buf, int counter)
        {
            byte freqH = Buf[counter];
            byte freqL = Buf[counter + 1];

            // Unsigned, so 0x13 0x88 gives 5000 and the result is always 0 to 65535.
            return (freqH << 8) | freqL;
        }

        /// <summary>Sets the eq_ boost.</summary>
        /// <param name="Buf">The buf.</param>
        /// <param name="counter">The counter.</param>
        /// <returns>System.Single.</returns>
        private float SetEQ_Boost(byte[] Buf, int counter)
        {
            byte boostH = Buf[counter];
            byte boostL = Buf[counter + 1];

            // The short cast makes the value signed, unlike frequency: 0xFF 0xDD gives -35, which
            // is -3.5.
            return (short) ((boostH << 8) | boostL) / 10f;
        }

        /// <summary>Sets the eq_ Q.</summary>
        /// <param name="Buf">The buf.</param>
        /// <param name="counter">The counter.</param>
        /// <returns>System.Single.</returns>
        private float SetEQ_Q(byte[] Buf, int counter)
        {
            // Inverse of the Q encoding in GetEQ: a byte of 10 gives 1.0.
            return (float) Buf[counter] / 10;
        }

        /// <summary>Handles the ValueChanged event of the _delay_sys control.</summary>
        /// <param name="sender">The source of the event.</param>
        /// <param name="e">The <see cref="RoutedPropertyChangedEventArgs{System.Single}" /> instance containing the event data.</param>
        private void _delay_sys_ValueChanged(object sender, RoutedPropertyChangedEventArgs<float> e)
        {
            // Delay edits set both the per-delay flag, read by CheckParameters, and isChanged,
            // which the UI can observe. The PEQ handlers below do the same.
            this._delay_sysChanged = true;
            this.isChanged = true;
        }

        /// <summary>Handles the ValueChanged event of the _delay_sat control.</summary>
        /// <param name="sender">The source of the event.</param>
        /// <param name="e">The <see cref="RoutedPropertyChangedEventArgs{System.Single}" /> instance containing the event data.</param>
        private void _delay_sat_ValueChanged(object sender, RoutedPropertyChangedEventArgs<float> e)
        {
            this._delay_satChanged = true;
            this.isChanged = true;
        }

        /// <summary>Handles the ValueChanged event of the _delay_sub control.</summary>
        /// <param name="sender">The source of the event.</param>
        /// <param name="e">The <see cref="RoutedPropertyChangedEventArgs{System.Single}" /> instance containing the event data.</param>
        private void _delay_sub_ValueChanged(object sender, RoutedPropertyChangedEventArgs<float> e)
        {
            this._delay_subChanged = true;
            this.isChanged = true;
        }

        /// <summary>Handles the AudioFilterChanged event of the PEQ1 control.</summary>
        /// <param name="sender">The source of the event.</param>
        /// <param name="e">The <see cref="ParkAudio.Audio.Components.AudioFilterChangedEventArgs" /> instance containing the event data.</param>
        private void PEQ1_AudioFilterChanged(object sender, ParkAudio.Audio.Components.AudioFilterChangedEventArgs e)
        {
            // Any change event from band one queues the whole band, whichever field changed.
            this._peq1Changed = true;
            this.isChanged = true;
        }

        /// <summary>Handles the AudioFilterChanged event of the PEQ2 control.</summary>
        /// <param name="sender">The source of the event.</param>
        /// <param name="e">The <see cref="ParkAudio.Audio.Components.AudioFilterChangedEventArgs" /> instance containing the event data.</param>
        private void PEQ2_AudioFilterChanged(object sender, ParkAudio.Audio.Components.AudioFilterChangedEventArgs e)
        {
            this._peq2Changed = true;
            this.isChanged = true;
        }

        /// <summary>Handles the AudioFilterChanged event of the PEQ3 control.</summary>
        /// <param name="sender">The source of the event.</param>
        /// <param name="e">The <see cref="ParkAudio.Audio.Components.AudioFilterChangedEventArgs" /> instance containing the event data.</param>
        private void PEQ3_AudioFilterChanged(object sender, ParkAudio.Audio.Components.AudioFilterChangedEventArgs e)
        {
            this._peq3Changed = true;
            this.isChanged = true;
        }

        /// <summary>Handles the AudioFilterChanged event of the PEQ4 control.</summary>
        /// <param name="sender">The source of the event.</param>
        /// <param name="e">The <see cref="ParkAudio.Audio.Components.AudioFilterChangedEventArgs" /> instance containing the event data.</param>
        private void PEQ4_AudioFilterChanged(object sender, ParkAudio.Audio.Components.AudioFilterChangedEventArgs e)
        {
            this._peq4Changed = true;
            this.isChanged = true;
        }

        /// <summary>Handles the AudioFilterChanged event of the PEQ5 control.</summary>
        /// <param name="sender">The source of the event.</param>
        /// <param name="e">The <see cref="ParkAudio.Audio.Components.AudioFilterChangedEventArgs" /> instance containing the event data.</param>
        private void PEQ5_AudioFilterChanged(object sender, ParkAudio.Audio.Components.AudioFilterChangedEventArgs e)
        {
            this._peq5Changed = true;
            this.isChanged = true;
        }

        #endregion Private Methods

        #region Protected Methods

        /// <summary>Called when [volume system changed].</summary>
        protected virtual void OnVolumeSYSChanged()
        {
            // These On* hooks only set the pending flag. They leave isChanged alone, unlike the
            // delay and PEQ handlers, and subclasses may override them.
            this._volume_sysChanged = true;
        }

        /// <summary>Called when [volume sub changed].</summary>
        protected virtual void OnVolumeSUBChanged()
        {
            this._volume_subChanged = true;
        }

        /// <summary>Called when [volume sat changed].</summary>
        protected virtual void OnVolumeSATChanged()
        {
            this._volume_satChanged = true;
        }

        /// <summary>Called when [pink noise changed].</summary>
        protected virtual void OnPinkNoiseChanged()
        {
            // Called from the PinkNoise setter only after a real change in value.
            this._pinknoiseChanged = true;
        }

        /// <summary>Called when [input source changed].</summary>
        protected virtual void OnInputSourceChanged()
        {
            // Only two source values do anything. Any other value leaves both panels and the
            // pink-noise level as they were.
            if (this._input_source == (int)InputSourceType.ANALOG)
            {
                this.MasterGainPanel = Visibility.Visible;
                this.PinkNoisePanel = Visibility.Hidden;

                // Goes through the PinkNoise property so bindings are notified. When the level
                // already equals -50, the setter returns early.
                this.PinkNoise = PINKNOISE_MIN;
                // Set explicitly because the setter skips equal values. This makes sure the level
                // packet is queued on every switch to this source.
                this._pinknoiseChanged = true;
            }
            else if (this._input_source == 1)
            {
                // The reverse of the analog case: master gain is hidden and pink noise is shown.
                this.MasterGainPanel = Visibility.Hidden;
                this.PinkNoisePanel = Visibility.Visible;
                // PINKNOISE_MIN + 1 is -49, which GetPinkNoise sends as byte 207.
                this.PinkNoise = PINKNOISE_MIN + 1;
                this._pinknoiseChanged = true;
            }
        }

        /// <summary>Called when [configuration changed].</summary>
        protected virtual void OnConfigChanged()
        {
            // Called only after Config actually changed value. OnModeChanged and OnOptionChanged
            // below follow the same pattern.
            this._configChanged = true;
        }

        /// <summary>Called when [mode changed].</summary>
        protected virtual void OnModeChanged()
        {
            this._modeChanged = true;
        }

        /// <summary>Called when [option changed].</summary>
        protected virtual void OnOptionChanged()
        {
            this._optionChanged = true;
        }

        #endregion Protected Methods
    }
}
