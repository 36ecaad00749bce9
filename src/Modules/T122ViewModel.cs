/*
 * Holds one device's settings as a Caliburn.Micro view model and converts them to and from byte
 * layouts and preset lists. The settings are model, version, mode, config, three volumes and three
 * delays (SYS, SUB, SAT), five parametric EQ bands and a pink noise level. State comes in through
 * one of three constructors: fixed defaults, a raw byte block decoded by SetAllParam, or a
 * PresetParam array applied by SetPresetParams. Change handlers are attached only after that
 * loading. After that, setters and child-model events raise per-parameter pending flags, and
 * CheckParameters drains them one packet per call. GetAllParam and GetPresetParam export the whole
 * state in forms the two loaders read back.
 */
using System;
using System.Collections.Generic;

using System.Windows.Controls;
using System.Windows;
using Caliburn.Micro;
using ParkAudio.Audio.Components;
using ParkAudio.Audio.Components.ViewModels;
using SolveVio.Enums;

namespace SolveVio.Modules
{
	/// <summary>
	/// Derives from PropertyChangedBase, so the NotifyOfPropertyChange calls in the setters are
	/// what update bound views; the view model itself keeps no reference to any view.
	/// </summary>
	public class T122ViewModel : PropertyChangedBase
	{
		#region 상수 정의
		/// <summary>
		/// Size of the scratch buffer in GetAllParam. The fields written there take 48 bytes: four
		/// one-byte header fields, three one-byte delays, three two-byte volumes and five
		/// seven-byte EQ bands. The result is trimmed to that length.
		/// </summary>
		const int MAXPACKETSIZE = 60;
		/// <summary>
		/// Byte widths of each field in the block that SetAllParam reads and GetAllParam writes.
		/// Packets from CheckParameters add one leading parameter-ID byte to these widths. Pink
		/// noise has no constant because it is never part of the block.
		/// </summary>
		const int VERSION_SIZE	= 1;
		const int MODEL_SIZE	= 1;
		const int MODE_SIZE		= 1;
		const int CONFIG_SIZE	= 1;
		const int DELAY_SIZE	= 1;
		/// <summary>
		/// Volumes are signed 16-bit, high byte first, in tenths; for example -12.3 is stored as
		/// -123, which is 0xFF 0x85.
		/// </summary>
		const int VOLUME_SIZE	= 2;
		/// <summary>
		/// One band holds state, type, frequency high and low, gain high and low, and Q, in that
		/// order.
		/// </summary>
		const int EQ_SIZE		= 7;
		/// <summary>
		/// Lowest pink noise level. It is the initial level and the level forced when the input
		/// source switches to analog.
		/// </summary>
		const int PINKNOISE_MIN = -50;
		#endregion
		
		#region 변수 선언
		/// <summary>
		/// Set true by the delay and filter event handlers so the view can tell that something was
		/// edited; nothing in this class sets it back to false.
		/// </summary>
		bool _isChanged			= false;
		/// <summary>
		/// Pending-send flags, one per parameter. Setters and event handlers set them, and
		/// CheckParameters clears each one as it returns that parameter's packet. SetAllParam and
		/// SetPresetParams write the backing fields directly and so set none of them.
		/// </summary>
		bool _volume_sysChanged	= false;
		bool _volume_satChanged	= false;
		bool _volume_subChanged = false;
		bool _delay_sysChanged	= false;
		bool _delay_satChanged	= false;
		bool _delay_subChanged	= false;
		bool _configChanged		= false;
		bool _modeChanged		= false;
		bool _peq1Changed		= false;
		bool _peq2Changed		= false;
		bool _peq3Changed		= false;
		bool _peq4Changed		= false;
		bool _peq5Changed		= false;
		bool _pinknoiseChanged	= false;

		private int _config;
		private int _mode;
		private double _volume_sys = 0;
		private double _volume_sat = 0;
		private double _volume_sub = 0;
		/// <summary>
		/// The delay models are created in every constructor before any loading, because
		/// SetAllParam and SetPresetParams write their DmtValue.
		/// </summary>
		private DelayViewModel _delay_sys = null;
		private DelayViewModel _delay_sat = null;
		private DelayViewModel _delay_sub = null;
		private ChannelViewModel		_channel		= null;
		/// <summary>
		/// Once a constructor finishes this always holds five bands. Index 0 to 4 maps to EQ1 to
		/// EQ5 in every encoder, decoder and handler.
		/// </summary>
		private List<IFilter>	_filters		= null;
		private ModelType _dev_model = ModelType.T122;
		private double _dev_version = 1.0;
		private int _input_source;  //0:master, 1:pinknoise
		/// <summary>
		/// Starts as Visibility.Visible, the enum's zero value, until OnInputSourceChanged assigns
		/// it.
		/// </summary>
		private Visibility _master_gain_panel;
		private double _pinknoise = PINKNOISE_MIN;
		private Visibility _pinknoise_panel = Visibility.Hidden;
		#endregion
		#region 프로퍼티 정의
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

		public double VolumeSYS
		{
			get
			{
				return _volume_sys;
			}
			set
			{
				// There is no equality guard here, unlike the other value setters, so reassigning
				// the same volume still queues a VOLUME_SYS packet.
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
				// Returning on an equal value keeps an unchanged volume from queueing a redundant
				// packet and from raising a notification.
				if (_volume_sub == value)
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
				if (_volume_sat == value)
					return;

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
				// Because of this guard, assigning the current level sets no pending flag. That is
				// why OnInputSourceChanged sets _pinknoiseChanged itself after assigning a level.
				if (_pinknoise == value)
					return;

				_pinknoise = value;
				OnPinkNoiseChanged();

				NotifyOfPropertyChange(() => PinkNoise);
			}
		}
	
		/// <summary>
		/// The delay models are read-only properties and stay the same objects for the whole
		/// lifetime of this object. Edits reach this class through their ValueChanged events rather
		/// than through a setter.
		/// </summary>
		public DelayViewModel DelaySYS
		{ 
			get{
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
				// Equal values are ignored, so only a real mode change queues a MODE packet.
				if (_mode == value)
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
				if (_config == value)
					return;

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
			set
			{
				if (_input_source == value)
					return;

				// OnInputSourceChanged updates both panels and the pink noise level before the
				// InputSource change itself is announced.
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
		#region 기본 생성자
		/// <summary>
		/// 기본 생성자
		/// </summary>
		public T122ViewModel()
		{
	
			// Default bands at 50, 100, 500, 2000 and 5000, all on, with 0 gain and Q 1. The
			// arguments are state, type, freq, boost and Q, the same order SetAllParam passes
			// them.
			_filters = new List<IFilter>
					   {
							new FilterViewModel(FilterState.FilterON, (int)EqType.PEQ, 50, 0, 1),
							new FilterViewModel(FilterState.FilterON, (int)EqType.PEQ, 100, 0, 1),
							new FilterViewModel(FilterState.FilterON, (int)EqType.PEQ, 500, 0, 1),
							new FilterViewModel(FilterState.FilterON, (int)EqType.PEQ, 2000, 0, 1),
							new FilterViewModel(FilterState.FilterON, (int)EqType.PEQ, 5000, 0, 1),
					   };
			_channel = new ChannelViewModel();
			_channel.Filters = _filters;
			_channel.Name = "Channel";

			// Each band gets its own handler, so an edit marks only that band for sending.
			_filters[0].AudioFilterChanged += PEQ1_AudioFilterChanged;
			_filters[1].AudioFilterChanged += PEQ2_AudioFilterChanged;
			_filters[2].AudioFilterChanged += PEQ3_AudioFilterChanged;
			_filters[3].AudioFilterChanged += PEQ4_AudioFilterChanged;
			_filters[4].AudioFilterChanged += PEQ5_AudioFilterChanged;

			// The delays are built with the same arguments in all three constructors.
			_delay_sys = new DelayViewModel("SYS", 0, 7);
			_delay_sat = new DelayViewModel("SAT", 0, 2);
			_delay_sub = new DelayViewModel("SUB", 0, 2);

			// Subscribed last, after every value is in place.
			_delay_sys.ValueChanged += _delay_sys_ValueChanged;
			_delay_sat.ValueChanged += _delay_sat_ValueChanged;
			_delay_sub.ValueChanged += _delay_sub_ValueChanged;
			
		}
		#endregion
		#region Parameter 전송 시 설정
		public T122ViewModel(byte[] buffer)
		{
			// These must exist before SetAllParam runs, because it writes their DmtValue.
			_delay_sys = new DelayViewModel("SYS", 0, 7);
			_delay_sat = new DelayViewModel("SAT", 0, 2);
			_delay_sub = new DelayViewModel("SUB", 0, 2);

			// SetAllParam fills it with the five bands.
			_filters = new List<IFilter>();

			_channel = new ChannelViewModel();

			// Handlers are attached only after this call, so decoding the buffer queues no
			// packets. The buffer must hold at least 48 bytes, or the indexing in SetAllParam
			// throws.
			SetAllParam(buffer);

			// Assigned after decoding, once SetAllParam has filled the list with its five bands.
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

		#region Preset 전송 시 설정
		public T122ViewModel(PresetParam[] preset)
		{
			_delay_sys = new DelayViewModel("SYS", 0, 7);
			_delay_sat = new DelayViewModel("SAT", 0, 2);
			_delay_sub = new DelayViewModel("SUB", 0, 2);
			_channel = new ChannelViewModel();

			// The bands are built before SetPresetParams because it indexes _filters[0] through
			// _filters[4] directly. Any band field the preset does not mention keeps these
			// defaults.
			_filters = new List<IFilter>
					   {
							new FilterViewModel(FilterState.FilterON, (int)EqType.PEQ, 50, 0, 1),
							new FilterViewModel(FilterState.FilterON, (int)EqType.PEQ, 100, 0, 1),
							new FilterViewModel(FilterState.FilterON, (int)EqType.PEQ, 500, 0, 1),
							new FilterViewModel(FilterState.FilterON, (int)EqType.PEQ, 2000, 0, 1),
							new FilterViewModel(FilterState.FilterON, (int)EqType.PEQ, 5000, 0, 1),
					   };

			// Runs before any handler is attached, so applying the preset queues no packets.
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

		#region setAllParam
		/// <summary>
		/// Byte Param Data를 해당 구조체 변수값들에 설정
		/// </summary>
		public void SetAllParam(byte[] buffer)
		{
			// Fields are read back to back: model, version, mode, config, delays SYS/SUB/SAT,
			// volumes SYS/SUB/SAT, then EQ1 to EQ5. This is the same order GetAllParam writes.
			// Values go straight into the backing fields, so no property notifications or pending
			// flags are raised.
			int counter = 0;
			_dev_model = (ModelType)SetModel(buffer, counter);
			counter += MODEL_SIZE;

			_dev_version = SetVersion(buffer, counter);
			counter += VERSION_SIZE;

			_mode = (int)SetMode(buffer, counter);
			counter += MODE_SIZE;

			_config = (int)SetConfig(buffer, counter);
			counter += CONFIG_SIZE;

			// A delay byte is in tenths, so 25 decodes to 2.5.
			_delay_sys.DmtValue = SetDelay(buffer, counter);
			counter += DELAY_SIZE;

			// SUB comes before SAT in this layout, for both delays and volumes.
			_delay_sub.DmtValue = SetDelay(buffer, counter);
			counter += DELAY_SIZE;
			_delay_sat.DmtValue = SetDelay(buffer, counter);
			counter += DELAY_SIZE;

			// A volume is two bytes read as a signed value in tenths; bytes 0xFF 0x85 give -12.3.
			_volume_sys = SetVolume(buffer, counter);
			counter += VOLUME_SIZE;

			_volume_sub = SetVolume(buffer, counter);
			counter += VOLUME_SIZE;
			_volume_sat = SetVolume(buffer, counter);
			counter += VOLUME_SIZE;

			// The list object is kept, but its contents are replaced with five new filter objects,
			// so filters held before this call are no longer in it.
			_filters.Clear();
			// Within a band, offset 0 is state, 1 is type, 2-3 frequency, 4-5 gain and 6 Q. For
			// example, frequency bytes 07 D0 give 2000, gain bytes FF E2 give -30/10 = -3.0, and Q
			// byte 0A gives 1.0.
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
		#endregion
		#region getAllParam
		public byte[] GetAllParam()
		{
			int counter = 0;
			// The scratch buffer is larger than needed; only the first counter bytes are returned.
			byte[] buf = new byte[MAXPACKETSIZE];

			// USB_DATA makes each encoder return the payload alone, without a parameter-ID byte,
			// so each copy length equals the matching size constant.
			Array.Copy(GetModel(PackageType.USB_DATA, ParamType.MODEL, _dev_model), 0, buf, counter, MODEL_SIZE);
			counter += MODEL_SIZE;
			Array.Copy(GetVersion(PackageType.USB_DATA, ParamType.VERSION, _dev_version), 0, buf, counter, VERSION_SIZE);
			counter += VERSION_SIZE;
			Array.Copy(GetMode(PackageType.USB_DATA, ParamType.MODE, _mode), 0, buf, counter, MODE_SIZE);
			counter += MODE_SIZE;
			Array.Copy(GetConfig(PackageType.USB_DATA, ParamType.CONFIG, _config), 0, buf, counter, CONFIG_SIZE);
			counter += CONFIG_SIZE;

			// Delays are written SYS, SUB, SAT, matching the order SetAllParam reads them.
			Array.Copy(GetDelay(PackageType.USB_DATA, ParamType.DELAY_SYS, _delay_sys.DmtValue), 0, buf, counter, DELAY_SIZE);
			counter += DELAY_SIZE;
			Array.Copy(GetDelay(PackageType.USB_DATA, ParamType.DELAY_SUB, _delay_sub.DmtValue), 0, buf, counter, DELAY_SIZE);
			counter += DELAY_SIZE;
			Array.Copy(GetDelay(PackageType.USB_DATA, ParamType.DELAY_SAT, _delay_sat.DmtValue), 0, buf, counter, DELAY_SIZE);
			counter += DELAY_SIZE;

			Array.Copy(GetVolume(PackageType.USB_DATA, ParamType.VOLUME_SYS, _volume_sys), 0, buf, counter, VOLUME_SIZE);
			counter += VOLUME_SIZE;
			Array.Copy(GetVolume(PackageType.USB_DATA, ParamType.VOLUME_SUB, _volume_sub), 0, buf, counter, VOLUME_SIZE);
			counter += VOLUME_SIZE;
			Array.Copy(GetVolume(PackageType.USB_DATA, ParamType.VOLUME_SAT, _volume_sat), 0, buf, counter, VOLUME_SIZE);
			counter += VOLUME_SIZE;

			// Each band contributes its seven payload bytes from GetEQ.
			Array.Copy(GetEQ(PackageType.USB_DATA, ParamType.EQ1, _filters[0]), 0, buf, counter, EQ_SIZE);
			counter += EQ_SIZE;
			Array.Copy(GetEQ(PackageType.USB_DATA, ParamType.EQ2, _filters[1]), 0, buf, counter, EQ_SIZE);
			counter += EQ_SIZE;
			Array.Copy(GetEQ(PackageType.USB_DATA, ParamType.EQ3, _filters[2]), 0, buf, counter, EQ_SIZE);
			counter += EQ_SIZE;
			Array.Copy(GetEQ(PackageType.USB_DATA, ParamType.EQ4, _filters[3]), 0, buf, counter, EQ_SIZE);
			counter += EQ_SIZE;
			Array.Copy(GetEQ(PackageType.USB_DATA, ParamType.EQ5, _filters[4]), 0, buf, counter, EQ_SIZE);
			counter += EQ_SIZE;

			// counter ends at 48 here, so the returned array is exactly the block that SetAllParam
			// expects.
			byte[] retBuf = new byte[counter];
			Array.Copy(buf, 0, retBuf, 0, counter);

			return retBuf;
		}
		#endregion
		#region getPresetParam
		public PresetParam[] GetPresetParam()
		{
			// 35 entries: 10 scalar settings plus 5 fields for each of the 5 EQ bands. Pink noise
			// and input source are not stored in a preset.
			PresetParam[] preset = new PresetParam[35];

			preset[0] = new PresetParam(ParamType.MODEL, SubParamType.NO, (int)_dev_model);
			preset[1] = new PresetParam(ParamType.VERSION, SubParamType.NO, _dev_version);

			preset[2] = new PresetParam(ParamType.MODE, SubParamType.NO, _mode);
			preset[3] = new PresetParam(ParamType.CONFIG, SubParamType.NO, _config);

			preset[4] = new PresetParam(ParamType.DELAY_SYS, SubParamType.NO, _delay_sys.DmtValue);
			preset[5] = new PresetParam(ParamType.DELAY_SUB, SubParamType.NO, _delay_sub.DmtValue);
			preset[6] = new PresetParam(ParamType.DELAY_SAT, SubParamType.NO, _delay_sat.DmtValue);

			preset[7] = new PresetParam(ParamType.VOLUME_SYS, SubParamType.NO, _volume_sys);
			preset[8] = new PresetParam(ParamType.VOLUME_SUB, SubParamType.NO, _volume_sub);
			preset[9] = new PresetParam(ParamType.VOLUME_SAT, SubParamType.NO, _volume_sat);

			// Band entries go state, type, boost, freq, Q. SetPresetParams matches entries by
			// type, not by position, so reloading does not depend on this order.
			preset[10] = new PresetParam(ParamType.EQ1, SubParamType.EQ_STATE, (int)_filters[0].State);
			preset[11] = new PresetParam(ParamType.EQ1, SubParamType.EQ_TYPE, _filters[0].Type);
			preset[12] = new PresetParam(ParamType.EQ1, SubParamType.EQ_BOOST, _filters[0].Boost);
			preset[13] = new PresetParam(ParamType.EQ1, SubParamType.EQ_FREQ, _filters[0].Freq);
			preset[14] = new PresetParam(ParamType.EQ1, SubParamType.EQ_Q, _filters[0].Q);

			preset[15] = new PresetParam(ParamType.EQ2, SubParamType.EQ_STATE, (int)_filters[1].State);
			preset[16] = new PresetParam(ParamType.EQ2, SubParamType.EQ_TYPE, _filters[1].Type);
			preset[17] = new PresetParam(ParamType.EQ2, SubParamType.EQ_BOOST, _filters[1].Boost);
			preset[18] = new PresetParam(ParamType.EQ2, SubParamType.EQ_FREQ, _filters[1].Freq);
			preset[19] = new PresetParam(ParamType.EQ2, SubParamType.EQ_Q, _filters[1].Q);

			preset[20] = new PresetParam(ParamType.EQ3, SubParamType.EQ_STATE, (int)_filters[2].State);
			preset[21] = new PresetParam(ParamType.EQ3, SubParamType.EQ_TYPE, _filters[2].Type);
			preset[22] = new PresetParam(ParamType.EQ3, SubParamType.EQ_BOOST, _filters[2].Boost);
			preset[23] = new PresetParam(ParamType.EQ3, SubParamType.EQ_FREQ, _filters[2].Freq);
			preset[24] = new PresetParam(ParamType.EQ3, SubParamType.EQ_Q, _filters[2].Q);

			preset[25] = new PresetParam(ParamType.EQ4, SubParamType.EQ_STATE, (int)_filters[3].State);
			preset[26] = new PresetParam(ParamType.EQ4, SubParamType.EQ_TYPE, _filters[3].Type);
			preset[27] = new PresetParam(ParamType.EQ4, SubParamType.EQ_BOOST, _filters[3].Boost);
			preset[28] = new PresetParam(ParamType.EQ4, SubParamType.EQ_FREQ, _filters[3].Freq);
			preset[29] = new PresetParam(ParamType.EQ4, SubParamType.EQ_Q, _filters[3].Q);

			preset[30] = new PresetParam(ParamType.EQ5, SubParamType.EQ_STATE, (int)_filters[4].State);
			preset[31] = new PresetParam(ParamType.EQ5, SubParamType.EQ_TYPE, _filters[4].Type);
			preset[32] = new PresetParam(ParamType.EQ5, SubParamType.EQ_BOOST, _filters[4].Boost);
			preset[33] = new PresetParam(ParamType.EQ5, SubParamType.EQ_FREQ, _filters[4].Freq);
			preset[34] = new PresetParam(ParamType.EQ5, SubParamType.EQ_Q, _filters[4].Q);

			return preset;
		}
		#endregion
		#region setPresetParam
		public void SetPresetParams(PresetParam[] preset)
		{
			// Each entry is dispatched by Param and, for EQ bands, also by SubParam. Unknown types
			// are ignored, and when a type appears twice the later entry wins. Fields are written
			// directly, so no pending flags or notifications result.
			foreach (PresetParam param in preset)
			{
				if (param.Param == ParamType.MODEL)
				{
					// The value is cast to int first, so any fraction is truncated toward zero
					// before it becomes a ModelType.
					_dev_model = (ModelType)((int)param.Value);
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
					// Delay values are narrowed to float for DmtValue.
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
					if (param.SubParam == SubParamType.EQ_STATE)
					{
						// The state goes through int before the FilterState cast, truncating any
						// fraction.
						_filters[0].State = (FilterState)((int)param.Value);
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
						// Frequency is truncated to a whole number.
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
						_filters[1].State = (FilterState)((int)param.Value);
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
						_filters[2].State = (FilterState)((int)param.Value);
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
						_filters[3].State = (FilterState)((int)param.Value);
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
						_filters[4].State = (FilterState)((int)param.Value);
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
		#endregion

		#region CheckParameter
		/// <summary>
		/// 전송대기 Param을 하나씩 리턴
		/// </summary>
		public byte[] CheckParameters()
		{
			// At most one packet is returned per call, in a fixed priority: SYS/SAT/SUB delays,
			// EQ1 to EQ5, SYS/SAT/SUB volumes, mode, config, pink noise. A caller drains all
			// pending changes by calling until null comes back. A flag raised again between calls
			// is picked up on a later call.
			if (_delay_sysChanged)
			{
				// The flag is cleared and the value current at this moment is encoded, so several
				// edits to one parameter before a call produce a single packet.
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

				// A band packet is 8 bytes: the ID followed by the 7-byte band payload.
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

			// Nothing is pending. isChanged is left as it is.
			return null;
		}
		#endregion
		#region GetParam 함수
		/// <summary>
		/// USB_PARAM prepends the ParamType byte. Any other package type returns the bare value,
		/// and that is the form GetAllParam copies.
		/// </summary>
		private byte[] GetModel(PackageType package, ParamType param, ModelType model)
		{
			byte[] data;
			if (package == PackageType.USB_PARAM)
			{
				data = new byte[2] { (byte)param, (byte)model };
			}
			else
			{
				data = new byte[1] { (byte)model };
			}
			return data;
		}

		private byte[] GetVersion(PackageType package, ParamType param, double ver)
		{
			// Version is sent in tenths in one byte, so 1.0 becomes 10, which SetVersion divides
			// back to 1.0.
			byte data = (byte)(ver * 10);

			byte[] byte_data;
			if (package == PackageType.USB_PARAM)
			{
				byte_data = new byte[2] { (byte)param, data };
			}
			else
			{
				byte_data = new byte[1] { data };
			}
			return byte_data;
		}

		private byte[] GetVolume(PackageType package, ParamType param, double volume)
		{
			// Rounded to tenths and scaled, so -12.3 becomes -123. The next line splits it into
			// 0xFF and 0x85, and SetVolume reverses this by reading the pair as an Int16.
			int data = (int)(Math.Round(volume, 1) * 10);

			byte[] bdata = new byte[2] { (byte)((data & 0xFF00) >> 8), (byte)((data & 0x00FF)) };

			byte[] RtnData;

			if (package == PackageType.USB_PARAM)
			{
				RtnData = new byte[3] { (byte)param, bdata[0], bdata[1] };
			}
			else
			{
				RtnData = new byte[2] { bdata[0], bdata[1] };
			}
			return RtnData;
		}

		private byte[] GetDelay(PackageType package, ParamType param, double delay)
		{
			// Delay in tenths in one unsigned byte, so 2.5 becomes 25.
			byte data = (byte)(Math.Round(delay, 1) * 10);

			byte[] bdata;

			if (package == PackageType.USB_PARAM)
			{
				bdata = new byte[2] { (byte)param, data };
			}
			else
			{
				bdata = new byte[1] { data };
			}
			return bdata;

		}

		private byte[] GetMode(PackageType package, ParamType param, int mode)
		{
			// Mode is sent as its low byte only.
			byte data = (byte)mode;

			byte[] bdata;
			if (package == PackageType.USB_PARAM)
			{
				bdata = new byte[2] { (byte)param, data };
			}
			else
			{
				bdata = new byte[1] { data };
			}
			return bdata;

		}

		private byte[] GetConfig(PackageType package, ParamType param, int config)
		{
			byte data = (byte)config;

			byte[] bdata;
			if (package == PackageType.USB_PARAM)
			{
				bdata = new byte[2] { (byte)param, data };
			}
			else
			{
				bdata = new byte[1] { data };
			}
			return bdata;
		}

		private byte[] GetEQ(PackageType package, ParamType param, IFilter filter)
		{
			// Gain in signed tenths, so -3.5 gives -35, which is sent as 0xFF 0xDD.
			int d_gain = (int)(Math.Round(filter.Boost, 1) * 10);


			byte state = (byte)filter.State;
			byte type = (byte)filter.Type;
			// Frequency goes out as unsigned 16-bit, high byte first, so 2000 becomes 0x07 0xD0.
			byte freqH = (byte)((filter.Freq & 0xFF00) >> 8);
			byte freqL = (byte)(filter.Freq & 0x00FF);
			byte gainH = (byte)((d_gain & 0xFF00) >> 8);
			byte gainL = (byte)(d_gain & 0x00FF);
			// Q in tenths in one byte, so 1.0 becomes 10.
			byte qcoef = (byte)(Math.Round(filter.Q, 1) * 10);

			byte[] bdata;
			if (package == PackageType.USB_PARAM)
			{
				// 8 bytes with the ID byte; the form without it below is 7 bytes, matching
				// EQ_SIZE.
				bdata = new byte[8] { (byte)param, state, type, freqH, freqL, gainH, gainL, qcoef };
			}
			else
			{
				bdata = new byte[7] { state, type, freqH, freqL, gainH, gainL, qcoef };
			}
			return bdata;
		}

		private byte[] GetPinkNoise(PackageType package, ParamType param, double value)
		{
			// Pink noise is sent as whole units, taking the low byte of the int, so -50 becomes
			// 0xCE and -49 becomes 0xCF.
			byte data = (byte)(int)Math.Round(value, 1);

			byte[] bdata;
			if (package == PackageType.USB_PARAM)
			{
				bdata = new byte[2] { (byte)param, data };
			}
			else
			{
				bdata = new byte[1] { data };
			}
			return bdata;
		}
		#endregion
		#region setParam 함수
		private ModelType SetModel(byte[] Buf, int counter)
		{
			return (ModelType)Buf[counter];
		}

		private double SetVersion(byte[] Buf, int counter)
		{
			// One byte in tenths, so 10 reads as 1.0.
			return Buf[counter] / 10.0;
		}

		private double SetVolume(byte[] Buf, int counter)
		{
			byte volumeH = Buf[counter];
			byte volumeL = Buf[counter + 1];

			// The Int16 cast restores the sign: bytes 0xFF 0x85 combine to -123, and dividing by
			// 10 gives -12.3.
			return (Int16)(volumeH << 8 | volumeL) / (double)10;
		}

		private float SetDelay(byte[] Buf, int counter)
		{

			// One unsigned byte in tenths, giving 0.0 to 25.5.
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
			return (FilterState)(Buf[counter]);
		}

		private int SetEQ_Type(byte[] Buf, int counter)
		{
			return Buf[counter];
		}

		private int SetEQ_Freq(byte[] Buf, int counter)
		{
			byte high = Buf[counter];
			int low = Buf[counter + 1];
			// Read as unsigned, so the result ranges from 0 to 65535.
			return (high << 8 | low);
		}

		private float SetEQ_Boost(byte[] Buf, int counter)
		{
			byte high = Buf[counter];
			byte low = Buf[counter + 1];
			// The Int16 cast makes the gain signed before the division by 10; bytes 0xFF 0xDD give
			// -3.5.
			return (float)(Int16)(high << 8 | low) / 10;
		}

		private float SetEQ_Q(byte[] Buf, int counter)
		{
			// Q is one unsigned byte in tenths, so 10 reads as 1.0.
			return (float)(Buf[counter]) / 10;
		}

		#endregion

		#region Event Handler
		private void _delay_sys_ValueChanged(object sender, RoutedPropertyChangedEventArgs<float> e)
		{
			// Marks the SYS delay for CheckParameters and raises isChanged for the view.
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
			// Marks band 1 for CheckParameters, which then sends the band's full payload, and
			// raises isChanged.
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

		#region 프로퍼티 변경 핸들러

		protected virtual void OnVolumeSYSChanged()
		{
			// This and the other volume, pink noise, mode and config hooks set only their pending
			// flag. Unlike the delay and filter handlers, they leave isChanged alone.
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
		/// Only the ANALOG and PINKNOISE sources change anything. Any other value leaves the panels
		/// and pink noise level untouched.
		/// </summary>
		protected virtual void OnInputSourceChanged()
		{
			if (_input_source == (int)InputSourceType.ANALOG)
			{
				MasterGainPanel = Visibility.Visible;
				PinkNoisePanel = Visibility.Hidden;

				// Analog input parks pink noise at its minimum, -50.
				PinkNoise = PINKNOISE_MIN;
				// Set explicitly because the PinkNoise setter skips equal values; this makes sure
				// a pink noise packet is queued even if the level already was -50.
				_pinknoiseChanged = true;
			}
			else if (_input_source == (int)InputSourceType.PINKNOISE)
			{
				MasterGainPanel = Visibility.Hidden;
				PinkNoisePanel = Visibility.Visible;

				// Switching to pink noise starts one step above the minimum, at -49.
				PinkNoise = PINKNOISE_MIN + 1;
				// Set explicitly for the same reason as in the analog branch, in case the level
				// already equals -49.
				_pinknoiseChanged = true;
			}
		}


		protected virtual void OnConfigChanged()
		{
			// Picked up by CheckParameters as a CONFIG packet after any pending mode packet.
			_configChanged = true;
		}

		protected virtual void OnModeChanged()
		{
			_modeChanged = true;
		}
		#endregion
	}
}
