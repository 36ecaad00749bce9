/*
 * Holds the editable parameters of one device (model, version, mode, config, three delays, three
 * volumes, five parametric EQ filters, input source and pink noise) and moves them between three
 * forms: a flat byte block, an array of keyed preset entries, and bound view-model properties.
 * SetAllParam and GetAllParam read and write a 48-byte block in one fixed field order, while
 * SetPresetParams and GetPresetParam do the same through PresetParam entries matched by type.
 * Property setters and the delay and filter event handlers raise per-parameter change flags, and
 * CheckParameters turns one raised flag per call into a short packet led by the parameter id and
 * clears that flag. Each constructor builds the delays, filters and channel first, loads any given
 * values, and attaches the event handlers last.
 */
using System;
using System.Collections.Generic;
using System.Windows;
using Caliburn.Micro;
using ParkAudio.Audio.Components.ViewModels;
using ParkAudio.Audio.Components;
using SolveVio.Enums;

namespace SolveVio.Modules
{
  /// <summary>
  /// Derives from Caliburn.Micro's PropertyChangedBase, so each NotifyOfPropertyChange call below
  /// raises PropertyChanged for whatever view is bound to this model.
  /// </summary>
  public class SPIKE4815ViewModel : PropertyChangedBase
  {
    #region Members
    //USB Packet size
    private const Int32 MAXPACKETSIZE = 60;

    //Parameter sizes (Bytes)
    private const Int32 VERSION_SIZE = 1;
    /// <summary>
    /// These sizes are the byte widths of each field in the data block without a leading parameter
    /// id; the block totals 1+1+1+1 + 3×1 + 3×2 + 5×7 = 48 bytes, which fits inside the 60-byte
    /// scratch buffer used by GetAllParam.
    /// </summary>
    private const Int32 MODEL_SIZE = 1;
    private const Int32 MODE_SIZE = 1;
    private const Int32 CONFIG_SIZE = 1;
    private const Int32 DELAY_SIZE = 1;
    private const Int32 VOLUME_SIZE = 2;
    /// <summary>
    /// Seven bytes per filter, in GetEQ order: state, type, frequency high and low, boost high and
    /// low, and Q.
    /// </summary>
    private const Int32 EQ_SIZE = 7;
    /// <summary>
    /// Lowest pink noise level; it is also the starting level and the level set when the input
    /// switches to analog.
    /// </summary>
    private const Int32 PINKNOISE_MIN = -50;

    //Model parameters working variables
    private ModelType _dev_model = ModelType.SPIKE4815;
    /// <summary>
    /// Kept with one decimal digit; on the wire it is multiplied by 10, so version 1.0 travels as
    /// the byte 10.
    /// </summary>
    private double _dev_version = 1.0;
    
    //Flag to TX during changed params
    private Boolean _isChanged = false;

    //Change flags
    private Boolean _volume_sysChanged = false;
    /// <summary>
    /// Each flag marks one parameter as waiting to be sent; CheckParameters clears one flag per
    /// call, and nothing else here clears them.
    /// </summary>
    private Boolean _volume_satChanged = false;
    private Boolean _volume_subChanged = false;
    private Boolean _delay_sysChanged = false;
    private Boolean _delay_satChanged = false;
    private Boolean _delay_subChanged = false;
    private Boolean _configChanged = false;
    private Boolean _modeChanged = false;
    private Boolean _peq1Changed = false;
    private Boolean _peq2Changed = false;
    private Boolean _peq3Changed = false;
    private Boolean _peq4Changed = false;
    private Boolean _peq5Changed = false;
    private Boolean _pinknoiseChanged = false;

    //Model parameter variables
    private int _config = 0;
    private int _mode = 0;
    /// <summary>
    /// Volumes are carried as signed 16-bit counts of tenths, so the data block can hold -3276.8 to
    /// 3276.7.
    /// </summary>
    private double _volume_sys = 0;
    private double _volume_sat = 0;
    private double _volume_sub = 0;
    private DelayViewModel _delay_sys;
    private DelayViewModel _delay_sat;
    private DelayViewModel _delay_sub;
    private ChannelViewModel _channel;
    /// <summary>
    /// Holds five filters after any constructor finishes; indexes 0 to 4 map to EQ1 to EQ5 in every
    /// conversion and in CheckParameters.
    /// </summary>
    private List<IFilter> _filters;
    private int _input_source = 0;
    /// <summary>
    /// Starts at default(Visibility), which is Visible.
    /// </summary>
    private Visibility _master_gain_panel;
    private double _pinknoise = PINKNOISE_MIN;
    private Visibility _pinknoise_panel = Visibility.Hidden;
    #endregion

    #region Constructors
    /// <summary>
    /// Builds five PEQ filters, all on, at 50, 100, 500, 2000 and 5000, with the last two arguments
    /// 0 and 1 taking the boost and Q positions by the order SetAllParam passes its values.
    /// </summary>
    public SPIKE4815ViewModel()
    {
      // Create Default filters
      _filters = new List<IFilter>
        {
          new FilterViewModel(FilterState.FilterON, (int)EqType.PEQ, 50, 0, 1),
          new FilterViewModel(FilterState.FilterON, (int)EqType.PEQ, 100, 0, 1),
          new FilterViewModel(FilterState.FilterON, (int)EqType.PEQ, 500, 0, 1),
          new FilterViewModel(FilterState.FilterON, (int)EqType.PEQ, 2000, 0, 1),
          new FilterViewModel(FilterState.FilterON, (int)EqType.PEQ, 5000, 0, 1),
        };

      // Create Channel
      _channel = new ChannelViewModel();
      // The channel is given this same list object rather than a separate list.
      _channel.Filters = _filters;
      _channel.Name = "Channel";

      // Add Events
      _filters[0].AudioFilterChanged += PEQ1_AudioFilterChanged;
      // Filter index and handler must stay paired (0 with PEQ1 up to 4 with PEQ5), because each
      // handler raises the flag that CheckParameters turns into the EQ packet for that index.
      _filters[1].AudioFilterChanged += PEQ2_AudioFilterChanged;
      _filters[2].AudioFilterChanged += PEQ3_AudioFilterChanged;
      _filters[3].AudioFilterChanged += PEQ4_AudioFilterChanged;
      _filters[4].AudioFilterChanged += PEQ5_AudioFilterChanged;

      // Create Delays
      _delay_sys = new DelayViewModel("SYS", 0, 7);
      // Delay values travel as a single byte of tenths, so any delay above 25.5 cannot be
      // represented in a packet.
      _delay_sat = new DelayViewModel("SAT", 0, 2);
      _delay_sub = new DelayViewModel("SUB", 0, 2);

      // Add Events
      _delay_sys.ValueChanged += _delay_sys_ValueChanged;
      // Each delay has its own handler so a change marks only that delay for sending.
      _delay_sat.ValueChanged += _delay_sat_ValueChanged;
      _delay_sub.ValueChanged += _delay_sub_ValueChanged;
    }

    /// <summary>
    /// Builds the model from a received data block; the buffer must hold at least 48 bytes, or
    /// SetAllParam indexes past its end and throws.
    /// </summary>
    public SPIKE4815ViewModel(byte[] buffer)
    {
      // Create Delays
      _delay_sys = new DelayViewModel("SYS", 0, 7);
      _delay_sat = new DelayViewModel("SAT", 0, 2);
      _delay_sub = new DelayViewModel("SUB", 0, 2);
      
      // Create filters
      _filters = new List<IFilter>();

      // Create Channel
      _channel = new ChannelViewModel();

      // Runs before any handler is attached, so loading the values raises no change flags; it also
      // fills the still empty filter list with five new filters.
      SetAllParam(buffer);

      // Assigned only after SetAllParam has filled the list.
      _channel.Filters = _filters;

      // Add Events
      _filters[0].AudioFilterChanged += PEQ1_AudioFilterChanged;
      // Subscribing has to follow SetAllParam because the filters are created inside it.
      _filters[1].AudioFilterChanged += PEQ2_AudioFilterChanged;
      _filters[2].AudioFilterChanged += PEQ3_AudioFilterChanged;
      _filters[3].AudioFilterChanged += PEQ4_AudioFilterChanged;
      _filters[4].AudioFilterChanged += PEQ5_AudioFilterChanged;

      // Add Events
      _delay_sys.ValueChanged += _delay_sys_ValueChanged;
      _delay_sat.ValueChanged += _delay_sat_ValueChanged;
      _delay_sub.ValueChanged += _delay_sub_ValueChanged;
    }

    /// <summary>
    /// Starts from the same five default filters as the parameterless constructor and overwrites
    /// only what the preset lists; parameters missing from the preset keep their defaults.
    /// </summary>
    public SPIKE4815ViewModel(PresetParam[] preset)
    {
      // Create Delays
      _delay_sys = new DelayViewModel("SYS", 0, 7);
      _delay_sat = new DelayViewModel("SAT", 0, 2);
      _delay_sub = new DelayViewModel("SUB", 0, 2);

      // Create Channel
      _channel = new ChannelViewModel();

      // Create Default filters
      _filters = new List<IFilter>
        {
          new FilterViewModel(FilterState.FilterON, (int)EqType.PEQ, 50, 0, 1),
          new FilterViewModel(FilterState.FilterON, (int)EqType.PEQ, 100, 0, 1),
          new FilterViewModel(FilterState.FilterON, (int)EqType.PEQ, 500, 0, 1),
          new FilterViewModel(FilterState.FilterON, (int)EqType.PEQ, 2000, 0, 1),
          new FilterViewModel(FilterState.FilterON, (int)EqType.PEQ, 5000, 0, 1),
        };

      // The filters must exist before this call because EQ entries are written into _filters by
      // index; handlers are attached afterwards so loading sets no change flags.
      SetPresetParams(preset);
      _channel.Filters = _filters;

      // Add Events
      _filters[0].AudioFilterChanged += PEQ1_AudioFilterChanged;
      _filters[1].AudioFilterChanged += PEQ2_AudioFilterChanged;
      _filters[2].AudioFilterChanged += PEQ3_AudioFilterChanged;
      _filters[3].AudioFilterChanged += PEQ4_AudioFilterChanged;
      _filters[4].AudioFilterChanged += PEQ5_AudioFilterChanged;

      // Add Events
      _delay_sys.ValueChanged += _delay_sys_ValueChanged;
      _delay_sat.ValueChanged += _delay_sat_ValueChanged;
      _delay_sub.ValueChanged += _delay_sub_ValueChanged;
    }
    #endregion

    #region Parameters and Data
    /// <summary>
    /// Model and Version notify on every set, even with an equal value, and raise no change flag,
    /// so CheckParameters never sends them.
    /// </summary>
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
    /// Set to true only by the delay and filter handlers; no code here sets it back to false, and
    /// volume, mode, config and pink noise changes leave it alone.
    /// </summary>
    public Boolean isChanged {
      get {
        return _isChanged;
      }
      set {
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
    /// Unlike VolumeSUB and VolumeSAT there is no equality check, so assigning the current value
    /// still flags VOLUME_SYS for sending and notifies.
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

    /// <summary>
    /// Returns early on an equal value, so neither the change flag nor the notification fires;
    /// VolumeSAT, PinkNoise, Mode, Config and InputSource behave the same way.
    /// </summary>
    public double VolumeSUB
    {
      get
      {
        return _volume_sub;
      }
      set
      {
        if(_volume_sub == value)
          return;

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
        if(_volume_sat == value)
          return;

        _volume_sat = value;
        OnVolumeSATChanged();
        NotifyOfPropertyChange(() => VolumeSAT);
      }
    }

    /// <summary>
    /// Sent only through CheckParameters; pink noise is part of neither the data block nor the
    /// preset array.
    /// </summary>
    public double PinkNoise
    {
      get
      {
        return _pinknoise;
      }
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
    /// Read-only; changes are made on the DelayViewModel itself, whose ValueChanged event raises
    /// the flag for this delay.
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

    public int Mode {
      get
      {
        return _mode;
      }
      set
      {
        if(_mode == value)
          return;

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
        if(_config == value)
          return;
        _config = value;
        OnConfigChanged();
        NotifyOfPropertyChange(() => Config);
      }
    }
    
    /// <summary>
    /// A new value switches the visible panels and resets the pink noise level through
    /// OnInputSourceChanged.
    /// </summary>
    public int InputSource
    {
      get
      {
        return _input_source;
      }
      set
      {
        if(_input_source == value)
          return;
        _input_source = value;
        OnInputSourceChanged();
        NotifyOfPropertyChange(() => InputSource);
      }
    }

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

    /// <summary>
    /// Starts Hidden and is shown only when InputSource becomes 1.
    /// </summary>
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

    #region Public methods
    /// <summary>
    /// Reads the block in the order model, version, mode, config, delays SYS/SUB/SAT, volumes
    /// SYS/SUB/SAT, then EQ1 to EQ5, advancing buf_pos by each field's size. Scalar values go
    /// straight into the backing fields, bypassing the setters, so no property notifications fire
    /// and the volume, mode and config flags stay as they were.
    /// </summary>
    public void SetAllParam(Byte[] buffer)
    {
      Int32 buf_pos = 0;

      // Model is read before version, and GetAllParam writes them in the same order; the two
      // methods must keep identical field orders.
      _dev_model = SetModel(buffer, buf_pos);
      buf_pos += MODEL_SIZE;

      _dev_version = SetVersion(buffer, buf_pos);
      buf_pos += VERSION_SIZE;

      _mode = SetMode(buffer, buf_pos);
      buf_pos += MODE_SIZE;

      _config = SetConfig(buffer, buf_pos);
      buf_pos += CONFIG_SIZE;

      // Delays are stored SYS, SUB, SAT in the block, which differs from the SYS, SAT, SUB
      // priority used by CheckParameters; only this order and the one in GetAllParam have to
      // match.
      _delay_sys.DmtValue = SetDelay(buffer, buf_pos);
      buf_pos += DELAY_SIZE;

      _delay_sub.DmtValue = SetDelay(buffer, buf_pos);
      buf_pos += DELAY_SIZE;

      _delay_sat.DmtValue = SetDelay(buffer, buf_pos);
      buf_pos += DELAY_SIZE;

      // Two bytes each; for example 0xFF 0x83 decodes to -125 tenths, so the SYS volume becomes
      // -12.5. After the three volumes buf_pos is 13.
      _volume_sys = SetVolume(buffer, buf_pos);
      buf_pos += VOLUME_SIZE;

      _volume_sub = SetVolume(buffer, buf_pos);
      buf_pos += VOLUME_SIZE;

      _volume_sat = SetVolume(buffer, buf_pos);
      buf_pos += VOLUME_SIZE;

      // The list is cleared first, so these become indexes 0 to 4. Offsets +1, +2, +4 and +6
      // follow the GetEQ field order.
      _filters.Clear();
      // Example: bytes 0x07 0xD0 at +2 give frequency 2000, 0xFF 0xE2 at +4 give boost -3.0, and
      // 0x0A at +6 gives Q 1.0.
      _filters.Add(new FilterViewModel(SetEQ_State(buffer, buf_pos),
                                        SetEQ_Type(buffer, buf_pos + 1),
                                        SetEQ_Freq(buffer, buf_pos + 2),
                                        SetEQ_Boost(buffer, buf_pos + 4),
                                        SetEQ_Q(buffer, buf_pos + 6)
                                       ));
      buf_pos += EQ_SIZE;

      _filters.Add(new FilterViewModel(SetEQ_State(buffer, buf_pos),
                                        SetEQ_Type(buffer, buf_pos + 1),
                                        SetEQ_Freq(buffer, buf_pos + 2),
                                        SetEQ_Boost(buffer, buf_pos + 4),
                                        SetEQ_Q(buffer, buf_pos + 6)
                                       ));
      buf_pos += EQ_SIZE;

      _filters.Add(new FilterViewModel(SetEQ_State(buffer, buf_pos),
                                        SetEQ_Type(buffer, buf_pos + 1),
                                        SetEQ_Freq(buffer, buf_pos + 2),
                                        SetEQ_Boost(buffer, buf_pos + 4),
                                        SetEQ_Q(buffer, buf_pos + 6)
                                       ));
      buf_pos += EQ_SIZE;

      _filters.Add(new FilterViewModel(SetEQ_State(buffer, buf_pos),
                                        SetEQ_Type(buffer, buf_pos + 1),
                                        SetEQ_Freq(buffer, buf_pos + 2),
                                        SetEQ_Boost(buffer, buf_pos + 4),
                                        SetEQ_Q(buffer, buf_pos + 6)
                                       ));
      buf_pos += EQ_SIZE;

      _filters.Add(new FilterViewModel(SetEQ_State(buffer, buf_pos),
                                        SetEQ_Type(buffer, buf_pos + 1),
                                        SetEQ_Freq(buffer, buf_pos + 2),
                                        SetEQ_Boost(buffer, buf_pos + 4),
                                        SetEQ_Q(buffer, buf_pos + 6)
                                       ));
      // After the fifth filter buf_pos reaches 13 + 5×7 = 48, the full block length.
      buf_pos += EQ_SIZE;
    }

    /// <summary>
    /// Encodes each field without a parameter id (USB_DATA) into a 60-byte scratch buffer, in the
    /// same order SetAllParam reads them, then returns a copy trimmed to the 48 bytes actually
    /// written.
    /// </summary>
    public Byte[] GetAllParam()
    {
      Int32 buf_pos = 0;

      // The scratch buffer only has to be at least as large as the sum of all field sizes; the
      // trimmed copy below is what callers receive.
      Byte[] Buffer = new Byte[MAXPACKETSIZE];

      Array.Copy(GetModel(PackageType.USB_DATA, ParamType.MODEL, _dev_model), 0, Buffer, buf_pos, MODEL_SIZE);
      buf_pos += MODEL_SIZE;

      Array.Copy(GetVersion(PackageType.USB_DATA, ParamType.VERSION, _dev_version), 0, Buffer, buf_pos, VERSION_SIZE);
      buf_pos += VERSION_SIZE;

      Array.Copy(GetMode(PackageType.USB_DATA, ParamType.MODE, _mode), 0, Buffer, buf_pos, MODE_SIZE);
      buf_pos += MODE_SIZE;

      Array.Copy(GetConfig(PackageType.USB_DATA, ParamType.CONFIG, _config), 0, Buffer, buf_pos, CONFIG_SIZE);
      buf_pos += CONFIG_SIZE;

      Array.Copy(GetDelay(PackageType.USB_DATA, ParamType.DELAY_SYS, _delay_sys.DmtValue), 0, Buffer, buf_pos, DELAY_SIZE);
      buf_pos += DELAY_SIZE;

      Array.Copy(GetDelay(PackageType.USB_DATA, ParamType.DELAY_SUB, _delay_sub.DmtValue), 0, Buffer, buf_pos, DELAY_SIZE);
      buf_pos += DELAY_SIZE;

      Array.Copy(GetDelay(PackageType.USB_DATA, ParamType.DELAY_SAT, _delay_sat.DmtValue), 0, Buffer, buf_pos, DELAY_SIZE);
      buf_pos += DELAY_SIZE;

      Array.Copy(GetVolume(PackageType.USB_DATA, ParamType.VOLUME_SYS, _volume_sys), 0, Buffer, buf_pos, VOLUME_SIZE);
      buf_pos += VOLUME_SIZE;

      Array.Copy(GetVolume(PackageType.USB_DATA, ParamType.VOLUME_SUB, _volume_sub), 0, Buffer, buf_pos, VOLUME_SIZE);
      buf_pos += VOLUME_SIZE;

      Array.Copy(GetVolume(PackageType.USB_DATA, ParamType.VOLUME_SAT, _volume_sat), 0, Buffer, buf_pos, VOLUME_SIZE);
      buf_pos += VOLUME_SIZE;

      // Filters are read by index, so _filters must hold at least five entries or this throws.
      Array.Copy(GetEQ(PackageType.USB_DATA, ParamType.EQ1, _filters[0]), 0, Buffer, buf_pos, EQ_SIZE);
      buf_pos += EQ_SIZE;

      Array.Copy(GetEQ(PackageType.USB_DATA, ParamType.EQ2, _filters[1]), 0, Buffer, buf_pos, EQ_SIZE);
      buf_pos += EQ_SIZE;

      Array.Copy(GetEQ(PackageType.USB_DATA, ParamType.EQ3, _filters[2]), 0, Buffer, buf_pos, EQ_SIZE);
      buf_pos += EQ_SIZE;

      Array.Copy(GetEQ(PackageType.USB_DATA, ParamType.EQ4, _filters[3]), 0, Buffer, buf_pos, EQ_SIZE);
      buf_pos += EQ_SIZE;

      Array.Copy(GetEQ(PackageType.USB_DATA, ParamType.EQ5, _filters[4]), 0, Buffer, buf_pos, EQ_SIZE);
      buf_pos += EQ_SIZE;

      // buf_pos now equals the number of bytes written, so the result carries no unused trailing
      // zeros.
      Byte[] outBuf = new Byte[buf_pos];
      Array.Copy(Buffer, 0, outBuf, 0, buf_pos);
      return outBuf;
    }

    /// <summary>
    /// Returns 35 entries: ten single values with SubParamType.NO, then five per filter in the
    /// order state, type, boost, freq, Q. The order does not matter to SetPresetParams, which
    /// matches each entry by Param and SubParam; input source and pink noise are not included.
    /// </summary>
    public PresetParam[] GetPresetParam()
    {
      PresetParam[] p = new PresetParam[35];
      // Enum values are stored as doubles here and cast back through Int32 in SetPresetParams.
      p[0] = new PresetParam(ParamType.MODEL, SubParamType.NO, (double)_dev_model);
      p[1] = new PresetParam(ParamType.VERSION, SubParamType.NO, _dev_version);
      p[2] = new PresetParam(ParamType.MODE, SubParamType.NO, _mode);
      p[3] = new PresetParam(ParamType.CONFIG, SubParamType.NO, _config);
      p[4] = new PresetParam(ParamType.DELAY_SYS, SubParamType.NO, _delay_sys.DmtValue);
      p[5] = new PresetParam(ParamType.DELAY_SUB, SubParamType.NO, _delay_sub.DmtValue);
      p[6] = new PresetParam(ParamType.DELAY_SAT, SubParamType.NO, _delay_sat.DmtValue);
      p[7] = new PresetParam(ParamType.VOLUME_SYS, SubParamType.NO, _volume_sys);
      p[8] = new PresetParam(ParamType.VOLUME_SUB, SubParamType.NO, _volume_sub);
      p[9] = new PresetParam(ParamType.VOLUME_SAT, SubParamType.NO, _volume_sat);
      p[10] = new PresetParam(ParamType.EQ1, SubParamType.EQ_STATE, (double)_filters[0].State);
      p[11] = new PresetParam(ParamType.EQ1, SubParamType.EQ_TYPE, _filters[0].Type);
      p[12] = new PresetParam(ParamType.EQ1, SubParamType.EQ_BOOST, _filters[0].Boost);
      p[13] = new PresetParam(ParamType.EQ1, SubParamType.EQ_FREQ, _filters[0].Freq);
      p[14] = new PresetParam(ParamType.EQ1, SubParamType.EQ_Q, _filters[0].Q);
      p[15] = new PresetParam(ParamType.EQ2, SubParamType.EQ_STATE, (double)_filters[1].State);
      p[16] = new PresetParam(ParamType.EQ2, SubParamType.EQ_TYPE, _filters[1].Type);
      p[17] = new PresetParam(ParamType.EQ2, SubParamType.EQ_BOOST, _filters[1].Boost);
      p[18] = new PresetParam(ParamType.EQ2, SubParamType.EQ_FREQ, _filters[1].Freq);
      p[19] = new PresetParam(ParamType.EQ2, SubParamType.EQ_Q, _filters[1].Q);
      p[20] = new PresetParam(ParamType.EQ3, SubParamType.EQ_STATE, (double)_filters[2].State);
      p[21] = new PresetParam(ParamType.EQ3, SubParamType.EQ_TYPE, _filters[2].Type);
      p[22] = new PresetParam(ParamType.EQ3, SubParamType.EQ_BOOST, _filters[2].Boost);
      p[23] = new PresetParam(ParamType.EQ3, SubParamType.EQ_FREQ, _filters[2].Freq);
      p[24] = new PresetParam(ParamType.EQ3, SubParamType.EQ_Q, _filters[2].Q);
      p[25] = new PresetParam(ParamType.EQ4, SubParamType.EQ_STATE, (double)_filters[3].State);
      p[26] = new PresetParam(ParamType.EQ4, SubParamType.EQ_TYPE, _filters[3].Type);
      p[27] = new PresetParam(ParamType.EQ4, SubParamType.EQ_BOOST, _filters[3].Boost);
      p[28] = new PresetParam(ParamType.EQ4, SubParamType.EQ_FREQ, _filters[3].Freq);
      p[29] = new PresetParam(ParamType.EQ4, SubParamType.EQ_Q, _filters[3].Q);
      p[30] = new PresetParam(ParamType.EQ5, SubParamType.EQ_STATE, (double)_filters[4].State);
      p[31] = new PresetParam(ParamType.EQ5, SubParamType.EQ_TYPE, _filters[4].Type);
      p[32] = new PresetParam(ParamType.EQ5, SubParamType.EQ_BOOST, _filters[4].Boost);
      p[33] = new PresetParam(ParamType.EQ5, SubParamType.EQ_FREQ, _filters[4].Freq);
      p[34] = new PresetParam(ParamType.EQ5, SubParamType.EQ_Q, _filters[4].Q);
      
      return p;
    }

    /// <summary>
    /// Applies each entry by its Param and, for EQ entries, its SubParam; entries of any other type
    /// are skipped, and a later duplicate overwrites an earlier one. Integer targets are truncated
    /// by the (Int32) casts, so a frequency of 99.9 becomes 99, and delays, boosts and Q are
    /// narrowed to Single. Scalar values go to the backing fields, bypassing the setters and their
    /// change flags.
    /// </summary>
    public void SetPresetParams(PresetParam[] preset)
    {
      for (int i = 0; i < preset.Length; i++)
      {
        if (preset[i].Param == ParamType.MODEL)
          _dev_model = (ModelType)(Int32)preset[i].Value;
        else if (preset[i].Param == ParamType.VERSION)
          _dev_version = preset[i].Value;
        else if (preset[i].Param == ParamType.MODE)
          _mode = (Int32)preset[i].Value;
        else if (preset[i].Param == ParamType.CONFIG)
          _config = (Int32)preset[i].Value;
        else if (preset[i].Param == ParamType.DELAY_SYS)
          _delay_sys.DmtValue = (Single)preset[i].Value;
        else if (preset[i].Param == ParamType.DELAY_SUB)
          _delay_sub.DmtValue = (Single)preset[i].Value;
        else if (preset[i].Param == ParamType.DELAY_SAT)
          _delay_sat.DmtValue = (Single)preset[i].Value;
        else if (preset[i].Param == ParamType.VOLUME_SYS)
          _volume_sys = preset[i].Value;
        else if (preset[i].Param == ParamType.VOLUME_SUB)
          _volume_sub = preset[i].Value;
        else if (preset[i].Param == ParamType.VOLUME_SAT)
          _volume_sat = preset[i].Value;
        else if (preset[i].Param == ParamType.EQ1)
        {
          // Needs _filters to hold five filters; an EQ entry for an index beyond the list throws.
          if (preset[i].SubParam == SubParamType.EQ_STATE)
            _filters[0].State = (FilterState)(Int32)preset[i].Value;
          else if (preset[i].SubParam == SubParamType.EQ_TYPE)
            _filters[0].Type = (Int32)preset[i].Value;
          else if (preset[i].SubParam == SubParamType.EQ_BOOST)
            _filters[0].Boost = (Single)preset[i].Value;
          else if (preset[i].SubParam == SubParamType.EQ_FREQ)
            _filters[0].Freq = (Int32)preset[i].Value;
          else if (preset[i].SubParam == SubParamType.EQ_Q)
            _filters[0].Q = (Single)preset[i].Value;
        }
        else if (preset[i].Param == ParamType.EQ2)
        {
          if (preset[i].SubParam == SubParamType.EQ_STATE)
            _filters[1].State = (FilterState)(Int32)preset[i].Value;
          else if (preset[i].SubParam == SubParamType.EQ_TYPE)
            _filters[1].Type = (Int32)preset[i].Value;
          else if (preset[i].SubParam == SubParamType.EQ_BOOST)
            _filters[1].Boost = (Single)preset[i].Value;
          else if (preset[i].SubParam == SubParamType.EQ_FREQ)
            _filters[1].Freq = (Int32)preset[i].Value;
          else if (preset[i].SubParam == SubParamType.EQ_Q)
            _filters[1].Q = (Single)preset[i].Value;
        }
        else if (preset[i].Param == ParamType.EQ3)
        {
          if (preset[i].SubParam == SubParamType.EQ_STATE)
            _filters[2].State = (FilterState)(Int32)preset[i].Value;
          else if (preset[i].SubParam == SubParamType.EQ_TYPE)
            _filters[2].Type = (Int32)preset[i].Value;
          else if (preset[i].SubParam == SubParamType.EQ_BOOST)
            _filters[2].Boost = (Single)preset[i].Value;
          else if (preset[i].SubParam == SubParamType.EQ_FREQ)
            _filters[2].Freq = (Int32)preset[i].Value;
          else if (preset[i].SubParam == SubParamType.EQ_Q)
            _filters[2].Q = (Single)preset[i].Value;
        }
        else if (preset[i].Param == ParamType.EQ4)
        {
          if (preset[i].SubParam == SubParamType.EQ_STATE)
            _filters[3].State = (FilterState)(Int32)preset[i].Value;
          else if (preset[i].SubParam == SubParamType.EQ_TYPE)
            _filters[3].Type = (Int32)preset[i].Value;
          else if (preset[i].SubParam == SubParamType.EQ_BOOST)
            _filters[3].Boost = (Single)preset[i].Value;
          else if (preset[i].SubParam == SubParamType.EQ_FREQ)
            _filters[3].Freq = (Int32)preset[i].Value;
          else if (preset[i].SubParam == SubParamType.EQ_Q)
            _filters[3].Q = (Single)preset[i].Value;
        }
        else if (preset[i].Param == ParamType.EQ5)
        {
          if (preset[i].SubParam == SubParamType.EQ_STATE)
            _filters[4].State = (FilterState)(Int32)preset[i].Value;
          else if (preset[i].SubParam == SubParamType.EQ_TYPE)
            _filters[4].Type = (Int32)preset[i].Value;
          else if (preset[i].SubParam == SubParamType.EQ_BOOST)
            _filters[4].Boost = (Single)preset[i].Value;
          else if (preset[i].SubParam == SubParamType.EQ_FREQ)
            _filters[4].Freq = (Int32)preset[i].Value;
          else if (preset[i].SubParam == SubParamType.EQ_Q)
            _filters[4].Q = (Single)preset[i].Value;
        }
      }
    }

    /// <summary>
    /// Returns at most one pending change per call, as a USB_PARAM packet whose first byte is the
    /// parameter id, and clears that change's flag; returns null when no flag is set. Priority is
    /// delays SYS, SAT, SUB, then EQ1 to EQ5, volumes SYS, SAT, SUB, mode, config and pink noise,
    /// so a caller drains all changes by calling until null. With VOLUME_SYS and DELAY_SUB both
    /// pending, the first call gives the DELAY_SUB packet and the second the VOLUME_SYS one.
    /// </summary>
    public Byte[] CheckParameters()
    {
      Byte[] param_req = null;

      if (_delay_sysChanged)
      {
        // The packet reads the current value when it is built, so several changes to one parameter
        // between calls produce a single packet with the latest value.
        _delay_sysChanged = false;
        param_req = GetDelay(PackageType.USB_PARAM, ParamType.DELAY_SYS, _delay_sys.DmtValue);
      }
      else if (_delay_satChanged)
      {
        _delay_satChanged = false;
        param_req = GetDelay(PackageType.USB_PARAM, ParamType.DELAY_SAT, _delay_sat.DmtValue);
      }
      else if (_delay_subChanged)
      {
        _delay_subChanged = false;
        param_req = GetDelay(PackageType.USB_PARAM, ParamType.DELAY_SUB, _delay_sub.DmtValue);
      }
      else if (_peq1Changed)
      {
        _peq1Changed = false;
        param_req = GetEQ(PackageType.USB_PARAM, ParamType.EQ1, _filters[0]);
      }
      else if (_peq2Changed)
      {
        _peq2Changed = false;
        param_req = GetEQ(PackageType.USB_PARAM, ParamType.EQ2, _filters[1]);
      }
      else if (_peq3Changed)
      {
        _peq3Changed = false;
        param_req = GetEQ(PackageType.USB_PARAM, ParamType.EQ3, _filters[2]);
      }
      else if (_peq4Changed)
      {
        _peq4Changed = false;
        param_req = GetEQ(PackageType.USB_PARAM, ParamType.EQ4, _filters[3]);
      }
      else if (_peq5Changed)
      {
        _peq5Changed = false;
        param_req = GetEQ(PackageType.USB_PARAM, ParamType.EQ5, _filters[4]);
      }
      else if (_volume_sysChanged)
      {
        _volume_sysChanged = false;
        param_req = GetVolume(PackageType.USB_PARAM, ParamType.VOLUME_SYS, _volume_sys);
      }
      else if (_volume_satChanged)
      {
        _volume_satChanged = false;
        param_req = GetVolume(PackageType.USB_PARAM, ParamType.VOLUME_SAT, _volume_sat);
      }
      else if (_volume_subChanged)
      {
        _volume_subChanged = false;
        param_req = GetVolume(PackageType.USB_PARAM, ParamType.VOLUME_SUB, _volume_sub);
      }
      else if (_modeChanged)
      {
        _modeChanged = false;
        param_req = GetMode(PackageType.USB_PARAM, ParamType.MODE, _mode);
      }
      else if (_configChanged)
      {
        _configChanged = false;
        param_req = GetConfig(PackageType.USB_PARAM, ParamType.CONFIG, _config);
      }
      else if (_pinknoiseChanged)
      {
        _pinknoiseChanged = false;
        param_req = GetPinkNoise(PackageType.USB_PARAM, ParamType.PINKNOISE, _pinknoise);
      }

      return param_req;
    }
    #endregion

    #region Private methods
    /// <summary>
    /// Each Get helper has this shape: USB_PARAM puts the parameter id byte in front for a
    /// single-parameter packet, and any other package type returns only the value bytes used in the
    /// data block.
    /// </summary>
    private Byte[] GetModel(PackageType package, ParamType param, ModelType model)
    {
      byte[] ret;

      if (package == PackageType.USB_PARAM)
        ret = new byte[] {(byte)param, (byte)model};
      else
        ret = new byte[] {(byte)model};

      return ret;
    }

    private byte[] GetVersion(PackageType package, ParamType param, double ver)
    {
      // Version 1.0 becomes 10; the cast truncates, so 1.25 becomes 12 and any digit past the
      // first decimal is lost.
      byte version = (byte)(ver * 10);
      byte[] ret;

      if (package == PackageType.USB_PARAM)
        ret = new byte[] {(byte)param, version};
      else
        ret = new byte[] {version};

      return ret;
    }

    private Byte[] GetVolume(PackageType package, ParamType param, double volume)
    {
      // Rounds to tenths and scales to a signed integer, then keeps its low 16 bits as a high and
      // a low byte; -12.5 gives -125, which is 0xFF83, so H is 0xFF and L is 0x83. SetVolume
      // reverses this through Int16.
      Int32 rounded_volume = (Int32)(Math.Round(volume, 1)*10);
      Byte H = (Byte)((rounded_volume & 0xFF00) >> 8);
      Byte L = (Byte)(rounded_volume & 0xFF);
      Byte[] ret;

      if (package == PackageType.USB_PARAM)
        ret = new Byte[] {(Byte)param, H, L};
      else
        ret = new Byte[] {H, L};
      
      return ret;
    }

    private Byte[] GetDelay(PackageType package, ParamType param, Double delay)
    {
      // Scales by ten into a single byte, so a delay of 2.5 becomes 25, matching the division in
      // SetDelay.
      Byte rounded_delay = (Byte)(Math.Round(delay, 1)*10);
      Byte[] ret;

      if (package == PackageType.USB_PARAM)
        ret = new Byte[] {(Byte)param, rounded_delay};
      else
        ret = new Byte[] {rounded_delay};

      return ret;
    }

    private Byte[] GetMode(PackageType package, ParamType param, Int32 mode)
    {
      // Only the low byte of the mode is kept; GetConfig does the same for config.
      byte value = (byte)mode;
      byte[] ret;

      if (package == PackageType.USB_PARAM)
        ret = new byte[] {(byte)param, value};
      else
        ret = new byte[] {value};

      return ret;
    }

    private Byte[] GetConfig(PackageType package, ParamType param, Int32 config)
    {
      byte value = (byte)config;
      byte[] ret;

      if (package == PackageType.USB_PARAM)
        ret = new byte[] {(byte)param, value};
      else
        ret = new byte[] {value};

      return ret;
    }

    private Byte[] GetEQ(PackageType package, ParamType param, IFilter filter)
    {
      // Boost uses the same signed tenths as volume, and frequency is split into two unsigned
      // bytes, so 2000 gives Fh 0x07 and Fl 0xD0; Q is a single byte of tenths, 1.0 giving 10.
      Int32 rounded_boost = (Int32)(Math.Round(filter.Boost, 1) * 10);
      Byte state = (Byte)filter.State;
      Byte type = (Byte)filter.Type;
      Byte Fh = (Byte)((filter.Freq & 0xFF00) >> 8);
      Byte Fl = (Byte)(filter.Freq & 0xFF);
      Byte Bh = (Byte)((rounded_boost & 0xFF00) >> 8);
      Byte Bl = (Byte)(rounded_boost & 0xFF);
      Byte Q = (Byte)(Math.Round(filter.Q, 1) * 10);
      Byte[] ret;

      // This byte order defines the +1, +2, +4 and +6 offsets that SetAllParam reads back.
      if (package == PackageType.USB_PARAM)
        ret = new Byte[] {(Byte)param, state, type, Fh, Fl, Bh, Bl, Q};
      else
        ret = new Byte[] {state, type, Fh, Fl, Bh, Bl, Q};

      return ret;
    }

    private Byte[] GetPinkNoise(PackageType package, ParamType param, Double value)
    {
      // Unlike the other helpers this does not scale by ten: the value is rounded to tenths,
      // truncated to a whole number and cast to a byte, so in the default unchecked context -50
      // becomes 0xCE and -49.6 becomes -49, sent as 0xCF.
      Byte rounded_value = (Byte)(Int32)Math.Round(value, 1);
      Byte[] ret;

      if (package == PackageType.USB_PARAM)
        ret = new Byte[] { (Byte)param, rounded_value };
      else
        ret = new Byte[] { rounded_value };

      return ret;
    }

    /// <summary>
    /// Each Set helper only decodes: it reads Buf at the given offset and returns the value,
    /// leaving all fields for the caller to assign.
    /// </summary>
    private ModelType SetModel(Byte[] Buf, Int32 counter)
    {
      return (ModelType)Buf[counter];
    }

    private double SetVersion(byte[] Buf, Int32 counter)
    {
      // Reverses GetVersion, so the byte 10 becomes 1.0.
      return ((Double)Buf[counter]) / 10;
    }

    private Double SetVolume(byte[] Buf, Int32 counter)
    {
      Byte Hb = Buf[counter];
      Byte Lb = Buf[counter + 1];
      // The Int16 cast restores the sign: 0xFF and 0x83 combine to 0xFF83, read as -125, which
      // gives -12.5.
      return ((Double)((Int16)(Hb << 8 | Lb)))/10;
    }

    private Single SetDelay(byte[] Buf, Int32 counter)
    {
      // Reverses GetDelay, so the byte 25 becomes 2.5.
      return ((Single)Buf[counter])/10;
    }

    private Int32 SetMode(byte[] Buf, Int32 counter)
    {
      return Buf[counter];
    }

    private Int32 SetConfig(byte[] Buf, Int32 counter)
    {
      return Buf[counter];
    }

    private FilterState SetEQ_State(byte[] Buf, Int32 counter)
    {
      return (FilterState)Buf[counter];
    }

    private Int32 SetEQ_Type(byte[] Buf, Int32 counter)
    {
      return (Int32)Buf[counter];
    }

    private Int32 SetEQ_Freq(byte[] Buf, Int32 counter)
    {
      Byte Fh = Buf[counter];
      Int32 Fl = (Int32)Buf[counter + 1];
      // Unsigned: 0x07 and 0xD0 yield 2000, and every value up to 65535 comes back positive.
      return (Fh << 8) | Fl;
    }

    private Single SetEQ_Boost(byte[] Buf, Int32 counter)
    {
      Byte Bh = Buf[counter];
      Int32 Bl = (Int32)Buf[counter + 1];
      // Signed like volume: 0xFF and 0xE2 give -30 through the Int16 cast, so the boost is -3.0.
      return (Single)(Int16)((Bh << 8) | Bl) / 10;
    }

    private Single SetEQ_Q(byte[] Buf, Int32 counter)
    {
      // Reverses the Q encoding, so the byte 10 becomes 1.0.
      return (Single)Buf[counter] / 10;
    }
    #endregion

    #region Events
    /// <summary>
    /// Marks the SYS delay for sending and sets isChanged; the SAT and SUB handlers below do the
    /// same for their own delays.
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
    /// Marks EQ1, the filter at index 0, for sending; PEQ2 to PEQ5 follow the same pattern for
    /// indexes 1 to 4.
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

    /// <summary>
    /// These virtual hooks only raise a flag and run before the property notification in each
    /// setter; an override that does not call the base leaves that parameter unsent by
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
      // An analog input shows the master gain panel, hides the pink noise panel and resets the
      // level to the minimum.
      if (_input_source == (int)InputSourceType.ANALOG)
      {
        MasterGainPanel = Visibility.Visible;
        PinkNoisePanel = Visibility.Hidden;
        PinkNoise = PINKNOISE_MIN;
        // Set explicitly because the PinkNoise setter returns early, without raising the flag,
        // when the level already equals the minimum.
        _pinknoiseChanged = true;
      }
      else if (_input_source == 1)
      {
        // Input 1 shows the pink noise panel and sets the level one step above minimum, -49; any
        // input value other than these two changes nothing here.
        MasterGainPanel = Visibility.Hidden;
        PinkNoisePanel = Visibility.Visible;
        PinkNoise = PINKNOISE_MIN + 1;
        // Set explicitly for the same reason as in the analog branch, in case the level already
        // was -49.
        _pinknoiseChanged = true;
      }
    }

    protected virtual void OnConfigChanged()
    {
      // Flags CONFIG for CheckParameters; OnModeChanged does the same for MODE.
      _configChanged = true;
    }

    protected virtual void OnModeChanged()
    {
      _modeChanged = true;
    }
    #endregion
  }
}
