/*
 * Runs the main window of a desktop tool that configures one USB HID device at a time through a
 * Caliburn.Micro conductor, with one child view model per device model. When a device with the
 * fixed vendor and product ids arrives, a handshake runs in order: an init command, ten
 * preset-name queries, then a request for the full parameter block. The device name in that reply
 * picks the child view model, which is built from the received bytes and activated. After that,
 * scan polls are answered with the changed parameters, presets are stored to and loaded from
 * device slots or files, and an update buffer is streamed in 60-byte chunks paced by device
 * acknowledgements. The _ModeUSB field is shared by all of these paths and decides how each reply
 * is handled; every outgoing report is assembled in the one shared usb_SendBufer.
 */
using Caliburn.Micro;
using System;
using System.Linq;
using System.Text;
using System.Threading;
using System.Windows;
using System.Windows.Interop;
using System.Windows.Threading;
using UsbLibrary;


namespace SolveVio
{
    public class ShellViewModel : Conductor<object>
    {

        #region Update Parameters
        /// <summary>
        /// Appended to the window title in OnViewLoaded, giving "SolveVio V1.4".
        /// </summary>
        private const string ProgramVersion = "1.4";
        /// <summary>
        /// Filled by the UpdatingWindow's UpdateData event. A non-null value after that dialog
        /// closes starts an update, and StopUpdate sets it back to null.
        /// </summary>
        private byte[] UpdateBuff;
        /// <summary>
        /// Largest payload per update report; it is also the length of the slice copied out of
        /// received data and preset packets. Three header bytes plus 60 payload bytes make the
        /// 63-byte report.
        /// </summary>
        private const int UpdatePacketSize = 60;
        /// <summary>
        /// Offset of the next update byte to send. It advances by each chunk size and is compared
        /// against UpdateBuff.Length to decide whether the transfer is finished.
        /// </summary>
        private int UpdateBuffCount;
        private int UpdateBuffSize;
        /// <summary>
        /// Whole packets only, rounded down. For example, 1000 bytes gives 16, while the 40-byte
        /// tail still goes out as a seventeenth chunk.
        /// </summary>
        private int USBPacketNum;
        /// <summary>
        /// Created anew in each StartUpdate. It is restarted after every chunk, so a device that
        /// stays silent for 5 seconds between acknowledgements ends the update with an error.
        /// </summary>
        private DispatcherTimer dispatcherTimer;

        #endregion

        #region Models Define
        /// <summary>
        /// At most one of these is the active item. Each ShowPage method puts a fresh instance in
        /// its field, and the save paths find the page by reference comparison against these
        /// fields.
        /// </summary>
        private SolveVio.Modules.SPIKE4818ViewModel SPIKE4818;
        private SolveVio.Modules.SPIKE4815ViewModel SPIKE4815;
        private SolveVio.Modules.SPIKE3812ViewModel SPIKE3812;
        private SolveVio.Modules.SPIKE3610ViewModel SPIKE3610;
        private SolveVio.Modules.T141ViewModel T141;
        private SolveVio.Modules.MAGICSET2100ViewModel MAGICSET2100;
        private SolveVio.Modules.T122ViewModel T122;
        private SolveVio.Modules.CLASSICSET2100ViewModel CLASSICSET2100;
        private SolveVio.Modules.PS182ViewModel PS182;
        private SolveVio.Modules.NX183ViewModel NX183;
        private SolveVio.Modules.D2ViewModel D2;
        #endregion

        #region Preset window
        private PresetStoreWindow StoreWindow;
        private PresetLoadWindow LoadWindow;
        /// <summary>
        /// Labels for the ten device preset slots shown in the store and load dialogs. Slot n lives
        /// at index n-1. They start as "01".."10" and are replaced by names read from the device or
        /// typed when storing.
        /// </summary>
        private string[] PresetName = new string[] { "01", "02", "03", "04", "05", "06", "07", "08", "09", "10" };
        /// <summary>
        /// 1-based slot currently being queried during the name phase; it counts from 1 to 10.
        /// </summary>
        private int PresetNameIndex = 1;
        /// <summary>
        /// Last loaded slot, offered as the initial selection by the load dialog. A preset reply
        /// from the device also overwrites it with the slot number that came in the packet.
        /// </summary>
        private int LoadPresetIndex = 1;
        /// <summary>
        /// Last stored slot, offered as the initial selection by the store dialog.
        /// </summary>
        private int StorePresetIndex = 1;
        #endregion

        #region Update Window

        private UpdatingWindow UpdateWindow;
        #endregion

        #region Shell Variables

        /// <summary>
        /// HID port wrapper. Its Open, Ready and GetInfoStrings calls and its arrival, removal and
        /// data events drive the whole protocol below.
        /// </summary>
        private UsbHidPort usb = new UsbHidPort();

        /// <summary>
        /// Writes and reads preset files. SerializeBinData takes the page's preset parameters plus
        /// the model name, and DeserializeBinData returns null when nothing is read.
        /// </summary>
        private FileManager fm = new FileManager();

        /// <summary>
        /// True while a save prompt is open. A device arriving during that time only sets
        /// SpecifiedDeviceArrived, and MessageBoxLoad runs the postponed title update and handshake
        /// once its prompt closes.
        /// </summary>
        private bool MessageBoxShow = false;
        private bool SpecifiedDeviceArrived = false;

        #endregion

        #region Paramaters USB

        /// <summary>
        /// Header of three bytes (type and two bytes whose use depends on the type) followed by up
        /// to 60 payload bytes.
        /// </summary>
        private const byte USB_ReportLength = 63;
        /// <summary>
        /// Shared by every send method: each one clears it, fills it and calls SendData. Payloads
        /// longer than 60 bytes make Array.Copy throw.
        /// </summary>
        byte[] usb_SendBufer = new byte[USB_ReportLength];
        byte[] usb_ReceiveBufer = new byte[USB_ReportLength];
        /// <summary>
        /// Last 60-byte parameter block received from the device. OnModelChanged builds the page
        /// from it when the device is ready; nothing in this class resets it to null.
        /// </summary>
        private byte[] InitParamBuf;

        #endregion

        #region Notifying Peoperties

        /// <summary>
        /// Shown while an update is in progress. StartUpdate makes it visible and StopUpdate hides
        /// it.
        /// </summary>
        public Visibility WaitPanelVisibility
        {
            set
            {
                if (_waitPanelVisibility == value)
                    return;

                _waitPanelVisibility = value;
                NotifyOfPropertyChange(() => WaitPanelVisibility);
            }
            get 
            { 
                return _waitPanelVisibility; 
            }
            
        }

        /// <summary>
        /// Set in OnModelChanged to visible only when a page is active and the port is ready, and
        /// hidden again when the device is removed.
        /// </summary>
        public Visibility DevisceControlsVisibility
        {
            get { return _deviceControlsVisibility; }
            set
            {
                if (_deviceControlsVisibility == value)
                    return;

                _deviceControlsVisibility = value;
                NotifyOfPropertyChange(() => DevisceControlsVisibility);
            }
        }

        /// <summary>
        /// Number of update bytes sent so far. usb_UpdateSend adds each chunk size and StopUpdate
        /// resets it to 0.
        /// </summary>
        public int ProgressValue
        {
            set
            {
                if (_progressValue == value)
                    return;

                _progressValue = value;
                NotifyOfPropertyChange(() => ProgressValue);
            }
            get 
            { 
                return _progressValue; 
            }

        }

        /// <summary>
        /// Total update size in bytes, set by StartUpdate so that the progress reaches its maximum
        /// on the last chunk.
        /// </summary>
        public int ProgressValueMax
        {
            set
            {
                if (_progressValueMax == value)
                    return;

                _progressValueMax = value;
                NotifyOfPropertyChange(() => ProgressValueMax);
            }
            get
            {
                return _progressValueMax;
            }

        }


        /// <summary>
        /// Stays at 100 until the first update sets it to the buffer length.
        /// </summary>
        private int _progressValueMax = 100;
        private Visibility _deviceControlsVisibility = Visibility.Hidden;
        private Visibility _waitPanelVisibility = Visibility.Hidden;

        /// <summary>
        /// Marks unsaved edits on the active page. The setter only acts on a real change, and it
        /// refreshes the title (adding "*") before raising its own notification.
        /// </summary>
        public bool IsChanged
        {
            set
            {
                if (_isChanged == value)
                    return;

                _isChanged = value;
                OnIsChanged();
                NotifyOfPropertyChange(() => IsChanged);
            }
            get
            {
                return _isChanged;
            }
        }

        /// <summary>
        /// Copied from Model after a device data packet and passed to the update dialog together
        /// with DevVersion.
        /// </summary>
        ModelType DevModel;
        /// <summary>
        /// Set from the version packet in tenths; for example, a byte of 14 gives 1.4.
        /// </summary>
        double DevVersion = 0;
        string Manufacturer = null;
        /// <summary>
        /// Overwritten by GetInfoStrings, and also by TitleUpdate, which sets it to "" or a "Demo
        /// ..." label when nothing is connected. usb_DataRecieve therefore reads it again before
        /// comparing.
        /// </summary>
        string DevName = null;
        string DevState = null;
        string DevIsChanged = null;

        /// <summary>
        /// Protocol state. It decides what an acknowledgement means, whether data and preset
        /// replies switch the device to scan mode, and whether the title shows "Updating".
        /// </summary>
        private ModeUSB _ModeUSB = ModeUSB.ModeUSB_OFF;

        private int _model;
        /// <summary>
        /// Setting this has no equality check, so every assignment, even of the same value, runs
        /// OnModelChanged and builds a new page.
        /// </summary>
        public int Model
        {
            set
            {
                _model = value;
                OnModelChanged();
                NotifyOfPropertyChange(() => Model);
            }
            get { return _model; }
        }

        private string _title;
        /// <summary>
        /// Window title text bound to the view, composed by TitleUpdate.
        /// </summary>
        public string Title
        {
            get { return _title; }
            set
            {
                _title = value;
                NotifyOfPropertyChange(() => Title);
            }
        }

        private int _progressValue;
        private bool _isChanged;


        #endregion

        #region Shell In USB

        /// <summary>
        /// Opens the port as soon as the device appears. If a save prompt is currently open, the
        /// handshake is postponed by setting SpecifiedDeviceArrived; otherwise it starts at once.
        /// </summary>
        private void usb_OnSpecifiedDeviceArrived(object sender, EventArgs e)
        {
            usb.GetInfoStrings(ref Manufacturer, ref DevName);
            usb.Open(true);
            if (MessageBoxShow == false)
            {
                TitleUpdate();
                usb_StartInit();
                SpecifiedDeviceArrived = false;
            }
            else
                SpecifiedDeviceArrived = true;
        }

        /// <summary>
        /// TitleUpdate runs before the mode is reset, so a device removed during an update still
        /// shows "Updating" until StopUpdate refreshes the title.
        /// </summary>
        private void usb_OnSpeciviedDeviceRemoved(object sender, EventArgs e)
        {
            usb.Close();
            TitleUpdate();
            _ModeUSB = ModeUSB.ModeUSB_OFF;
            DevisceControlsVisibility = Visibility.Hidden;
        }

        /// <summary>
        /// First step of the handshake. In Init mode, both an acknowledgement (status 1) and a
        /// version packet lead on to the name queries.
        /// </summary>
        private void usb_StartInit()
        {
            _ModeUSB = ModeUSB.ModeUSB_Init;
            usb_ComandSend(CommandType.CMD_INIT_MODE, 0);
        }

        /// <summary>
        /// Asks for slot 1. Each name reply then asks for the next slot until slot 10, after which
        /// the full parameter block is requested.
        /// </summary>
        private void usb_PresetNameInit()
        {
            PresetNameIndex = 1;
            _ModeUSB = ModeUSB.ModeUSB_PresetNameInit;
            usb_ComandSend(CommandType.CMD_GET_PRESETNAME, PresetNameIndex);
        }

        //Callbacks
        private void usb_OnDataRecieved(object sender, DataRecievedEventArgs args)
        {
            // Dispatches every incoming report. Byte 1 holds the packet type, byte 3 holds a slot
            // number or status, and the payload starts at byte 4, so a report must be at least 64
            // bytes long for the 60-byte copies. Sequence: init command, name replies 1 to 10,
            // data reply (which builds the page), scan mode; after that, each scan poll gets a
            // parameter reply.
            PackageType type = PackageType.USB_NULL;
            // Reports whose first byte is not 4 are ignored entirely.
            if (args.data[0] == 4)  //USB_CMD
            {
                type = (PackageType)args.data[1];

                // The device is polling; usb_ParamSend replies only when the page reports changed
                // parameters.
                if (type == PackageType.USB_SCAN)
                {
                    usb_ParamSend();
                }
                else if (type == PackageType.USB_DATA)
                {
                    // The payload is the parameter block. Storing it and setting Model in
                    // usb_DataRecieve rebuilds the page from these bytes.
                    byte[] tmp = new byte[UpdatePacketSize];
                    Array.Copy(args.data, 4, tmp, 0, tmp.Length);
                    usb_DataRecieve(tmp);
                    // Waits 100 ms before sending the next command to the device.
                    Thread.Sleep(100);
                    // Only the first data or preset reply after init, store or load switches the
                    // device to scan mode; once in scan mode, later replies send no further
                    // command.
                    if (_ModeUSB != ModeUSB.ModeUSB_Scan)
                    {
                        _ModeUSB = ModeUSB.ModeUSB_Scan;
                        usb_ComandSend(CommandType.CMD_SCAN_MODE, 0);
                    }
                }
                else if (type == PackageType.USB_PRESET)
                {
                    // Same handling as a data packet, except that byte 3 carries the slot number,
                    // which is remembered as the last loaded slot.
                    byte[] tmp = new byte[UpdatePacketSize];
                    Array.Copy(args.data, 4, tmp, 0, tmp.Length);
                    usb_PresetRecieve(args.data[3], tmp);
                    Thread.Sleep(100);
                    if (_ModeUSB != ModeUSB.ModeUSB_Scan)
                    {
                        _ModeUSB = ModeUSB.ModeUSB_Scan;
                        usb_ComandSend(CommandType.CMD_SCAN_MODE, 0);
                    }
                }
                else if (type == PackageType.USB_PRESETNAME)
                {
                    // Preset names are 10 bytes long.
                    byte[] tmp = new byte[10];
                    Array.Copy(args.data, 4, tmp, 0, tmp.Length);
                    usb_PresetNameRecieve(tmp);
                    Thread.Sleep(100);
                    // Slot 10 ends the name phase. Any name reply after that point re-requests the
                    // full data, because PresetNameIndex stays at 10.
                    if (PresetNameIndex != 10)
                    {
                        PresetNameIndex++;
                        usb_ComandSend(CommandType.CMD_GET_PRESETNAME, PresetNameIndex);
                    }
                    else
                    {
                        _ModeUSB = ModeUSB.ModeUSB_DataInit;
                        usb_ComandSend(CommandType.CMD_GET_DATA, 0);
                    }
                }
                else if (type == PackageType.USB_CMD)
                {
                    // Status 1 is an acknowledgement whose meaning depends on the mode: in Init it
                    // starts the name queries, in Update it sends the next chunk, and in other
                    // modes it is ignored.
                    if (args.data[3] == 1)
                    {
                        if (_ModeUSB == ModeUSB.ModeUSB_Init)
                            usb_PresetNameInit();
                        else if (_ModeUSB == ModeUSB.ModeUSB_Update)
                            usb_UpdateSend();

                    }
                }
                else if (type == PackageType.USB_VERSION)
                {
                    // The version byte is in tenths. In Init mode this reply also starts the name
                    // queries, so a device that sends both an acknowledgement and a version
                    // restarts them at slot 1.
                    DevVersion = args.data[4] / 10.0;
                    if (_ModeUSB == ModeUSB.ModeUSB_Init)
                        usb_PresetNameInit();
                }

            }
        }

        /// <summary>
        /// The buffer is stored before Model is set because the Model setter, through
        /// OnModelChanged, reads InitParamBuf to build the page. A device name matching none of
        /// these strings leaves Model unchanged, so no page is rebuilt.
        /// </summary>
        public void usb_DataRecieve(byte[] data)
        {
            InitParamBuf = data;
            if (usb.Ready())
            {
                usb.GetInfoStrings(ref Manufacturer, ref DevName);
                if (DevName == "SPIKE4818")
                    Model = (int)ModelType.SPIKE4818;
                else if (DevName == "SPIKE4815")
                    Model = (int)ModelType.SPIKE4815;
                else if (DevName == "SPIKE3812")
                    Model = (int)ModelType.SPIKE3812;
                else if (DevName == "SPIKE3610")
                    Model = (int)ModelType.SPIKE3610;
                else if (DevName == "T141")
                    Model = (int)ModelType.T141;
                else if (DevName == "MAGICSET2100")
                    Model = (int)ModelType.MAGICSET2100;
                else if (DevName == "T122")
                    Model = (int)ModelType.T122;
                else if (DevName == "CLASSICSET2100")
                    Model = (int)ModelType.CLASSICSET2100;
                else if (DevName == "PS182")
                    Model = (int)ModelType.PS182;
                else if (DevName == "NX183")
                    Model = (int)ModelType.NX183;
                else if (DevName == "D2")
                    Model = (int)ModelType.D2;

                // Takes the current Model, which is the previous model when the device name was
                // not recognised.
                DevModel = (ModelType)Model;
            }
        }

        /// <summary>
        /// The slot number is recorded first; the payload is then handled exactly like a data
        /// packet, rebuilding the page from it.
        /// </summary>
        public void usb_PresetRecieve(byte index, byte[] data)
        {
            LoadPresetIndex = index;
            usb_DataRecieve(data);
        }

        /// <summary>
        /// Accepts a name only if every character is an ASCII letter, digit, space or NUL. NUL is
        /// treated as a space for this check only, so an accepted name is stored with its NULs. Any
        /// other character leaves the slot with its previous label.
        /// </summary>
        public void usb_PresetNameRecieve(byte[] data)
        {
            string name = Encoding.Default.GetString(data);
            bool IsIncorrectText = false;
            foreach (char ch in name)
            {
                char tmp = ch;
                if (tmp == 0)    //NULL
                    tmp = ' ';
                if ((tmp >= '0' && tmp <= '9') ||
                    (tmp >= 'A' && tmp <= 'Z') ||
                    (tmp >= 'a' && tmp <= 'z') ||
                    (tmp == ' '))
                { }
                else
                    IsIncorrectText = true;
            }
            // The slot comes from the running PresetNameIndex, not from the packet, so names are
            // only placed correctly while replies arrive in request order.
            if (IsIncorrectText == false)
                PresetName[PresetNameIndex - 1] = name;
        }

        /// <summary>
        /// Answers a scan poll with the parameters the active page reports as changed. A null
        /// result means nothing changed and no reply is sent. The page field for the current Model
        /// must already exist.
        /// </summary>
        public void usb_ParamSend()
        {
            byte[] param = CheckParameters((ModelType)Model);
            if (param != null)
            {
                Array.Clear(usb_SendBufer, 0, USB_ReportLength);
                usb_SendBufer[0] = (byte)PackageType.USB_PARAM;
                usb_SendBufer[1] = 0;        //Reserve
                usb_SendBufer[2] = 0;        //Reserve
                Array.Copy(param, 0, usb_SendBufer, 3, param.Length);
                SendData();
            }
        }

        /// <summary>
        /// Each acknowledgement sends the next chunk of at most 60 bytes, with its length
        /// big-endian in bytes 1 and 2. For example, 130 bytes go out as 60, 60 and 10 bytes, and
        /// the fourth acknowledgement sends CMD_UPDATE_DONE. UpdateBuff must be non-null, which
        /// holds only while in Update mode.
        /// </summary>
        public void usb_UpdateSend()
        {
            if (UpdateBuffCount < UpdateBuff.Length)
            {
                // Stopping and restarting around the send resets the 5-second window. The timer is
                // first started here, so the timeout covers the waits after each chunk.
                dispatcherTimer.Stop();
                Array.Clear(usb_SendBufer, 0, USB_ReportLength);
                int size = UpdateBuff.Length - UpdateBuffCount;
                if (size > UpdatePacketSize)
                    size = UpdatePacketSize;
                usb_SendBufer[0] = (byte)PackageType.USB_UDATE;
                //Size
                usb_SendBufer[1] = (byte)((size & 0xFF00) >> 8);    //Size
                usb_SendBufer[2] = (byte)(size & 0x00FF);           //Size
                Array.Copy(UpdateBuff, UpdateBuffCount, usb_SendBufer, 3, size);
                SendData();
                dispatcherTimer.Start();
                UpdateBuffCount += size;
                ProgressValue += size;
            }
            else
            {
                // Reached on the acknowledgement that follows the last chunk.
                usb_ComandSend(CommandType.CMD_UPDATE_DONE, 0);
                dispatcherTimer.Stop();
                StopUpdate();
            }
        }

        /// <summary>
        /// Sends a complete parameter block. When the port is not ready, SendData drops it, so a
        /// preset opened while nothing is connected only updates the page.
        /// </summary>
        public void usb_DataSend(byte[] data)
        {
            Array.Clear(usb_SendBufer, 0, USB_ReportLength);
            usb_SendBufer[0] = (byte)PackageType.USB_DATA;
            usb_SendBufer[1] = 0;        //Reserve
            usb_SendBufer[2] = 0;        //Reserve
            Array.Copy(data, 0, usb_SendBufer, 3, data.Length);
            SendData();
        }

        /// <summary>
        /// Each character is cast to a byte, keeping only its low 8 bits; the slot number is
        /// written to both bytes 1 and 2. Names longer than 60 characters make the copy throw.
        /// </summary>
        public void usb_PresetSend(int index, string name)
        {
            Array.Clear(usb_SendBufer, 0, USB_ReportLength);
            byte[] tmp = new byte[name.Length];
            for (int i = 0; i < name.Length; i++)
                tmp[i] = (byte)name[i];
            usb_SendBufer[0] = (byte)PackageType.USB_PRESET;
            usb_SendBufer[1] = (byte)index;  //index
            usb_SendBufer[2] = (byte)index;  //index
            Array.Copy(tmp, 0, usb_SendBufer, 3, tmp.Length);
            SendData();
        }

        /// <summary>
        /// Same layout as usb_PresetSend, with the name packet type.
        /// </summary>
        public void usb_PresetNameSend(int index, string name)
        {
            Array.Clear(usb_SendBufer, 0, USB_ReportLength);
            byte[] tmp = new byte[name.Length];
            for (int i = 0; i < name.Length; i++)
                tmp[i] = (byte)name[i];
            usb_SendBufer[0] = (byte)PackageType.USB_PRESETNAME;
            usb_SendBufer[1] = (byte)index;  //index
            usb_SendBufer[2] = (byte)index;  //index
            Array.Copy(tmp, 0, usb_SendBufer, 3, tmp.Length);
            SendData();
        }

        /// <summary>
        /// Commands carry the command code in byte 2 and the slot number in both bytes 3 and 4;
        /// commands that take no slot pass 0.
        /// </summary>
        public void usb_ComandSend(CommandType cmd, int index)
        {
            Array.Clear(usb_SendBufer, 0, USB_ReportLength);
            usb_SendBufer[0] = (byte)PackageType.USB_CMD;
            usb_SendBufer[1] = 0;            //Reserve
            usb_SendBufer[2] = (byte)cmd;    //cmd
            usb_SendBufer[3] = (byte)index;  //index
            usb_SendBufer[4] = (byte)index;  //index
            SendData();
        }

        /// <summary>
        /// Writes the shared buffer as feature report 3. The output array is one byte longer than
        /// the buffer, its content is not read afterwards, and nothing is sent when the port is not
        /// ready.
        /// </summary>
        private void SendData()
        {
            byte[] outData = new byte[USB_ReportLength + 1];

            if (usb.Ready())
            {
                usb.WriteFeatureReport(3, usb_SendBufer, ref outData);
            }
        }

        #endregion


        public ShellViewModel()
        {
        }

        /// <summary>
        /// Passes every window message on to the HID library, wrapped as a Windows Forms Message.
        /// handled is never set and the return value is zero, so WPF still processes each message
        /// normally.
        /// </summary>
        private nint WndProc(nint hwnd, int msg, nint wParam, nint lParam, ref bool handled)
        {
            System.Windows.Forms.Message m = new System.Windows.Forms.Message();
            m.HWnd = hwnd;
            m.Msg = msg;
            m.WParam = wParam;
            m.LParam = lParam;

            usb.ParseMessages(ref m);

            return IntPtr.Zero;
        }

        /// <summary>
        /// Hooks the HID port into the window that hosts this view: the view itself if it is a
        /// Window, otherwise the parent of the view element. Any other case throws. The ids and
        /// event handlers are set before usb.Open, so they are in place when Open runs.
        /// </summary>
        protected override void OnViewLoaded(object view)
        {
            base.OnViewLoaded(view);
            Window window = view as Window;

            if (window == null)
            {

                FrameworkElement element = view as FrameworkElement;
                if (element == null)
                    throw new Exception("View was not present");

                window = element.Parent as Window;
                if (window == null)
                    throw new Exception("Window could not be found");

            }

            IntPtr handle = new WindowInteropHelper(window).Handle;
            usb.RegisterHandle(handle);

            // The hook routes window messages into WndProc and from there to usb.ParseMessages.
            HwndSource source = HwndSource.FromHwnd(handle);
            source.AddHook(new HwndSourceHook(WndProc));

            usb.ProductId = 0x5750;
            usb.VendorId = 0x0483;

            usb.OnSpecifiedDeviceArrived += new EventHandler(usb_OnSpecifiedDeviceArrived);
            usb.OnSpecifiedDeviceRemoved += new EventHandler(usb_OnSpeciviedDeviceRemoved);
            usb.OnDataRecieved += new DataRecievedEventHandler(usb_OnDataRecieved);

            window.Closing += new System.ComponentModel.CancelEventHandler(Window_Closing);

            usb.Open(true);

            window.Title = "SolveVio V" + ProgramVersion;

        }

        /// <summary>
        /// During an update, closing sends CMD_UPDATE_DONE and stops the update without asking
        /// anything. Otherwise, unsaved edits bring a Yes/No/Cancel prompt: Cancel keeps the window
        /// open, and No closes it with IsChanged still true.
        /// </summary>
        private void Window_Closing(object sender, System.ComponentModel.CancelEventArgs e)
        {
            if (_ModeUSB == ModeUSB.ModeUSB_Update)
            {
                usb_ComandSend(CommandType.CMD_UPDATE_DONE, 0);
                StopUpdate();
            }
            else if (this.ActiveItem != null && IsChanged == true)
            {
                MessageBoxShow = true;
                MessageBoxResult messageBoxResult = MessageBox.Show("Do you want to save this preset?", "Confirmation", System.Windows.MessageBoxButton.YesNoCancel, MessageBoxImage.Question);
                if (messageBoxResult == MessageBoxResult.Yes)
                {
                    // The page to save is chosen by _model here, whereas ButtonSave chooses it by
                    // the active item.
                    if (_model == (int)ModelType.SPIKE4818)
                        fm.SerializeBinData(SPIKE4818.GetPresetParam(), "SPIKE4818");
                    else if (_model == (int)ModelType.SPIKE4815)
                        fm.SerializeBinData(SPIKE4815.GetPresetParam(), "SPIKE4815");
                    else if (_model == (int)ModelType.SPIKE3812)
                        fm.SerializeBinData(SPIKE3812.GetPresetParam(), "SPIKE3812");
                    else if (_model == (int)ModelType.SPIKE3610)
                        fm.SerializeBinData(SPIKE3610.GetPresetParam(), "SPIKE3610");
                    else if (_model == (int)ModelType.T141)
                        fm.SerializeBinData(T141.GetPresetParam(), "T141");
                    else if (_model == (int)ModelType.MAGICSET2100)
                        fm.SerializeBinData(MAGICSET2100.GetPresetParam(), "MAGICSET2100");
                    else if (_model == (int)ModelType.T122)
                        fm.SerializeBinData(T122.GetPresetParam(), "T122");
                    else if (_model == (int)ModelType.CLASSICSET2100)
                        fm.SerializeBinData(CLASSICSET2100.GetPresetParam(), "CLASSICSET2100");
                    else if (_model == (int)ModelType.PS182)
                        fm.SerializeBinData(PS182.GetPresetParam(), "PS182");
                    else if (_model == (int)ModelType.NX183)
                        fm.SerializeBinData(NX183.GetPresetParam(), "NX183");
                    else if (_model == (int)ModelType.D2)
                        fm.SerializeBinData(D2.GetPresetParam(), "D2");
                    IsChanged = false;
                }
                else if (messageBoxResult == MessageBoxResult.Cancel)
                {
                    e.Cancel = true;
                }
                // A device arrival postponed during this prompt is not handled here; it stays
                // pending until MessageBoxLoad next runs.
                MessageBoxShow = false;
            }
        }

        /// <summary>
        /// Keeps the "*" marker in the title in step with IsChanged.
        /// </summary>
        protected virtual void OnIsChanged()
        {
            TitleUpdate();
        }

        /// <summary>
        /// Switches the page to the current model in four steps. If the connected device's name
        /// differs from the enum name, the port is closed. Pending edits of the old page may be
        /// saved. A new page is built, from InitParamBuf when the port is ready and with defaults
        /// otherwise. Finally, controls visibility and the title are refreshed.
        /// </summary>
        protected virtual void OnModelChanged()
        {
            if (usb.Ready())
            {
                usb.GetInfoStrings(ref Manufacturer, ref DevName);
                // Enum names match the device name strings used in usb_DataRecieve, for example
                // ModelType.T141 and "T141".
                string ModelName = ((ModelType)_model).ToString();
                if (DevName != ModelName)
                    usb.Close();
            }
            // The prompt runs before the new page replaces ActiveItem, so Yes saves the outgoing
            // page.
            if (this.ActiveItem != null && IsChanged == true)
                MessageBoxLoad(this.ActiveItem);

            // usb.Ready() is checked again because the port may have just been closed above, in
            // which case the page falls back to defaults.
            if (usb.Ready() && InitParamBuf != null)
            {
                if (_model == (int)ModelType.SPIKE4818)
                    ShowPageSPIKE4818(InitParamBuf, null);
                else if (_model == (int)ModelType.SPIKE4815)
                    ShowPageSPIKE4815(InitParamBuf, null);
                else if (_model == (int)ModelType.SPIKE3812)
                    ShowPageSPIKE3812(InitParamBuf, null);
                else if (_model == (int)ModelType.SPIKE3610)
                    ShowPageSPIKE3610(InitParamBuf, null);
                else if (_model == (int)ModelType.T141)
                    ShowPageT141(InitParamBuf, null);
                else if (_model == (int)ModelType.MAGICSET2100)
                    ShowPageMAGICSET2100(InitParamBuf, null);
                else if (_model == (int)ModelType.T122)
                    ShowPageT122(InitParamBuf, null);
                else if (_model == (int)ModelType.CLASSICSET2100)
                    ShowPageCLASSICSET2100(InitParamBuf, null);
                else if (_model == (int)ModelType.PS182)
                    ShowPagePS182(InitParamBuf, null);
                else if (_model == (int)ModelType.NX183)
                    ShowPageNX183(InitParamBuf, null);
                else if (_model == (int)ModelType.D2)
                    ShowPageD2(InitParamBuf, null);
                else
                    this.ActivateItemAsync(null);
            }
            else
            {
                if (_model == (int)ModelType.SPIKE4818)
                    ShowPageSPIKE4818(null, null);
                else if (_model == (int)ModelType.SPIKE4815)
                    ShowPageSPIKE4815(null, null);
                else if (_model == (int)ModelType.SPIKE3812)
                    ShowPageSPIKE3812(null, null);
                else if (_model == (int)ModelType.SPIKE3610)
                    ShowPageSPIKE3610(null, null);
                else if (_model == (int)ModelType.T141)
                    ShowPageT141(null, null);
                else if (_model == (int)ModelType.MAGICSET2100)
                    ShowPageMAGICSET2100(null, null);
                else if (_model == (int)ModelType.T122)
                    ShowPageT122(null, null);
                else if (_model == (int)ModelType.CLASSICSET2100)
                    ShowPageCLASSICSET2100(null, null);
                else if (_model == (int)ModelType.PS182)
                    ShowPagePS182(null, null);
                else if (_model == (int)ModelType.NX183)
                    ShowPageNX183(null, null);
                else if (_model == (int)ModelType.D2)
                    ShowPageD2(null, null);
                else
                    this.ActivateItemAsync(null);
            }
            // Device controls require both an active page and a ready port, so a page shown
            // without a connected device has them hidden.
            if (this.ActiveItem != null && usb.Ready() == true)
                DevisceControlsVisibility = Visibility.Visible;
            else
                DevisceControlsVisibility = Visibility.Hidden;
            TitleUpdate();
        }

        /// <summary>
        /// Changes to any property except these four mark the preset as edited; the four listed
        /// names never do.
        /// </summary>
        private void SPIKE4818_PropertyChanged(object sender, System.ComponentModel.PropertyChangedEventArgs e)
        {
            if (e.PropertyName != "MasterGainPanel" && e.PropertyName != "PinkNoisePanel" && e.PropertyName != "PinkNoise" && e.PropertyName != "InputSource")
                IsChanged = true;
        }

        private void SPIKE4815_PropertyChanged(object sender, System.ComponentModel.PropertyChangedEventArgs e)
        {
            if (e.PropertyName != "MasterGainPanel" && e.PropertyName != "PinkNoisePanel" && e.PropertyName != "PinkNoise" && e.PropertyName != "InputSource")
                IsChanged = true;
        }

        private void SPIKE3812_PropertyChanged(object sender, System.ComponentModel.PropertyChangedEventArgs e)
        {
            if (e.PropertyName != "MasterGainPanel" && e.PropertyName != "PinkNoisePanel" && e.PropertyName != "PinkNoise" && e.PropertyName != "InputSource")
                IsChanged = true;
        }

        private void SPIKE3610_PropertyChanged(object sender, System.ComponentModel.PropertyChangedEventArgs e)
        {
            if (e.PropertyName != "MasterGainPanel" && e.PropertyName != "PinkNoisePanel" && e.PropertyName != "PinkNoise" && e.PropertyName != "InputSource")
                IsChanged = true;
        }

        private void T141_PropertyChanged(object sender, System.ComponentModel.PropertyChangedEventArgs e)
        {
            if (e.PropertyName != "MasterGainPanel" && e.PropertyName != "PinkNoisePanel" && e.PropertyName != "PinkNoise" && e.PropertyName != "InputSource")
                IsChanged = true;
        }

        private void MAGICSET2100_PropertyChanged(object sender, System.ComponentModel.PropertyChangedEventArgs e)
        {
            if (e.PropertyName != "MasterGainPanel" && e.PropertyName != "PinkNoisePanel" && e.PropertyName != "PinkNoise" && e.PropertyName != "InputSource")
                IsChanged = true;
        }

        private void T122_PropertyChanged(object sender, System.ComponentModel.PropertyChangedEventArgs e)
        {
            if (e.PropertyName != "MasterGainPanel" && e.PropertyName != "PinkNoisePanel" && e.PropertyName != "PinkNoise" && e.PropertyName != "InputSource")
                IsChanged = true;
        }

        private void CLASSICSET2100_PropertyChanged(object sender, System.ComponentModel.PropertyChangedEventArgs e)
        {
            if (e.PropertyName != "MasterGainPanel" && e.PropertyName != "PinkNoisePanel" && e.PropertyName != "PinkNoise" && e.PropertyName != "InputSource")
                IsChanged = true;
        }

        private void PS182_PropertyChanged(object sender, System.ComponentModel.PropertyChangedEventArgs e)
        {
            // This model, like NX183 and D2, also leaves IsChanged untouched when Config changes.
            if (e.PropertyName != "MasterGainPanel" && e.PropertyName != "PinkNoisePanel" && e.PropertyName != "PinkNoise" && e.PropertyName != "InputSource" && e.PropertyName != "Config")
                IsChanged = true;
        }

        private void NX183_PropertyChanged(object sender, System.ComponentModel.PropertyChangedEventArgs e)
        {
            if (e.PropertyName != "MasterGainPanel" && e.PropertyName != "PinkNoisePanel" && e.PropertyName != "PinkNoise" && e.PropertyName != "InputSource" && e.PropertyName != "Config")
                IsChanged = true;
        }

        private void D2_PropertyChanged(object sender, System.ComponentModel.PropertyChangedEventArgs e)
        {
            if (e.PropertyName != "MasterGainPanel" && e.PropertyName != "PinkNoisePanel" && e.PropertyName != "PinkNoise" && e.PropertyName != "InputSource" && e.PropertyName != "Config")
                IsChanged = true;
        }


        #region Parameters

        /// <summary>
        /// Returns null for a model with no case, such as 0. The page field for the given model
        /// must already exist, or the call throws.
        /// </summary>
        private byte[] CheckParameters(ModelType model)
        {
            byte[] ByteArray = null;
            switch (model)
            {
                case ModelType.SPIKE4818:
                    ByteArray = SPIKE4818.CheckParameters();
                    break;
                case ModelType.SPIKE4815:
                    ByteArray = SPIKE4815.CheckParameters();
                    break;
                case ModelType.SPIKE3812:
                    ByteArray = SPIKE3812.CheckParameters();
                    break;
                case ModelType.SPIKE3610:
                    ByteArray = SPIKE3610.CheckParameters();
                    break;
                case ModelType.T141:
                    ByteArray = T141.CheckParameters();
                    break;
                case ModelType.MAGICSET2100:
                    ByteArray = MAGICSET2100.CheckParameters();
                    break;
                case ModelType.T122:
                    ByteArray = T122.CheckParameters();
                    break;
                case ModelType.CLASSICSET2100:
                    ByteArray = CLASSICSET2100.CheckParameters();
                    break;
                case ModelType.PS182:
                    ByteArray = PS182.CheckParameters();
                    break;
                case ModelType.NX183:
                    ByteArray = NX183.CheckParameters();
                    break;
                case ModelType.D2:
                    ByteArray = D2.CheckParameters();
                    break;
            }
            return ByteArray;
        }

        /// <summary>
        /// Same dispatch as CheckParameters, but it returns the complete parameter block sent when
        /// a preset file is opened.
        /// </summary>
        private byte[] GetAllParameters(ModelType model)
        {
            byte[] ByteArray = null;
            switch (model)
            {
                case ModelType.SPIKE4818:
                    ByteArray = SPIKE4818.GetAllParam();
                    break;
                case ModelType.SPIKE4815:
                    ByteArray = SPIKE4815.GetAllParam();
                    break;
                case ModelType.SPIKE3812:
                    ByteArray = SPIKE3812.GetAllParam();
                    break;
                case ModelType.SPIKE3610:
                    ByteArray = SPIKE3610.GetAllParam();
                    break;
                case ModelType.T141:
                    ByteArray = T141.GetAllParam();
                    break;
                case ModelType.MAGICSET2100:
                    ByteArray = MAGICSET2100.GetAllParam();
                    break;
                case ModelType.T122:
                    ByteArray = T122.GetAllParam();
                    break;
                case ModelType.CLASSICSET2100:
                    ByteArray = CLASSICSET2100.GetAllParam();
                    break;
                case ModelType.PS182:
                    ByteArray = PS182.GetAllParam();
                    break;
                case ModelType.NX183:
                    ByteArray = NX183.GetAllParam();
                    break;
                case ModelType.D2:
                    ByteArray = D2.GetAllParam();
                    break;
            }
            return ByteArray;
        }

        /// <summary>
        /// Builds the title as name, state in brackets and an optional "*". For example, a
        /// connected T141 with edits shows "T141-P [Connected]*", and model 0 while disconnected
        /// shows " [Not connected]". It also overwrites the DevName field.
        /// </summary>
        private void TitleUpdate()
        {

            if (_ModeUSB != ModeUSB.ModeUSB_Update)
            {
                DevName = "";
                DevState = "Not connected";
                DevIsChanged = "";
                // Model 0 means no page has been chosen, so only the state is shown.
                if (_model != 0)
                {
                    if (IsChanged == true)
                        DevIsChanged = "*";

                    if (usb.Ready())
                    {
                        usb.GetInfoStrings(ref Manufacturer, ref DevName);
                        DevState = "Connected";
                    }
                    else
                    {
                        // Without a port, the title names the demo page of the chosen model; these
                        // labels already carry their "-P" suffix.
                        if (_model == (int)ModelType.SPIKE4818)
                            DevName = "Demo SPIKE4818";
                        else if (_model == (int)ModelType.SPIKE4815)
                            DevName = "Demo SPIKE4815";
                        else if (_model == (int)ModelType.SPIKE3812)
                            DevName = "Demo SPIKE3812";
                        else if (_model == (int)ModelType.SPIKE3610)
                            DevName = "Demo SPIKE3610";
                        else if (_model == (int)ModelType.T141)
                            DevName = "Demo T141-P";
                        else if (_model == (int)ModelType.MAGICSET2100)
                            DevName = "Demo MAGICSET2100";
                        else if (_model == (int)ModelType.T122)
                            DevName = "Demo T122-P";
                        else if (_model == (int)ModelType.CLASSICSET2100)
                            DevName = "Demo CLASSICSET2100";
                        else if (_model == (int)ModelType.PS182)
                            DevName = "Demo PS182-P";
                        else if (_model == (int)ModelType.NX183)
                            DevName = "Demo NX183-P";
                        else if (_model == (int)ModelType.D2)
                            DevName = "Demo D2-P";
                    }
                }
                string ShowDevName = DevName;
                if (DevState == "Connected")
                {
                    // Only connected names in this list get the "-P" suffix appended.
                    if (DevName == "T141" || DevName == "T122" || DevName == "PS182" || DevName == "NX183" || DevName == "D2")
                        ShowDevName = DevName + "-P";  //Show info for whole suite   
                }
                Title = ShowDevName + " [" + DevState + "]" + DevIsChanged;
            }
            else
                Title = "Updating";
        }

        /// <summary>
        /// A data block takes precedence over preset values, and neither gives a default page. Each
        /// call puts a new instance in the field, and the change handler is attached after
        /// activation. The other ShowPage methods follow the same pattern.
        /// </summary>
        public void ShowPageSPIKE4818(byte[] data, PresetParam[] preset)
        {
            if (data != null)
                SPIKE4818 = new SolveVio.Modules.SPIKE4818ViewModel(data);
            else if (preset != null)
                SPIKE4818 = new SolveVio.Modules.SPIKE4818ViewModel(preset);
            else
                SPIKE4818 = new SolveVio.Modules.SPIKE4818ViewModel();
            this.ActivateItemAsync(SPIKE4818);
            SPIKE4818.PropertyChanged += SPIKE4818_PropertyChanged;
        }

        public void ShowPageSPIKE4815(byte[] data, PresetParam[] preset)
        {
            if (data != null)
                SPIKE4815 = new SolveVio.Modules.SPIKE4815ViewModel(data);
            else if (preset != null)
                SPIKE4815 = new SolveVio.Modules.SPIKE4815ViewModel(preset);
            else
                SPIKE4815 = new SolveVio.Modules.SPIKE4815ViewModel();
            this.ActivateItemAsync(SPIKE4815);
            SPIKE4815.PropertyChanged += SPIKE4815_PropertyChanged;
        }

        public void ShowPageSPIKE3812(byte[] data, PresetParam[] preset)
        {
            if (data != null)
                SPIKE3812 = new SolveVio.Modules.SPIKE3812ViewModel(data);
            else if (preset != null)
                SPIKE3812 = new SolveVio.Modules.SPIKE3812ViewModel(preset);
            else
                SPIKE3812 = new SolveVio.Modules.SPIKE3812ViewModel();
            this.ActivateItemAsync(SPIKE3812);
            SPIKE3812.PropertyChanged += SPIKE3812_PropertyChanged;
        }

        public void ShowPageSPIKE3610(byte[] data, PresetParam[] preset)
        {
            if (data != null)
                SPIKE3610 = new SolveVio.Modules.SPIKE3610ViewModel(data);
            else if (preset != null)
                SPIKE3610 = new SolveVio.Modules.SPIKE3610ViewModel(preset);
            else
                SPIKE3610 = new SolveVio.Modules.SPIKE3610ViewModel();
            this.ActivateItemAsync(SPIKE3610);
            SPIKE3610.PropertyChanged += SPIKE3610_PropertyChanged;
        }

        public void ShowPageT141(byte[] data, PresetParam[] preset)
        {
            if (data != null)
                T141 = new SolveVio.Modules.T141ViewModel(data);
            else if (preset != null)
                T141 = new SolveVio.Modules.T141ViewModel(preset);
            else
                T141 = new SolveVio.Modules.T141ViewModel();
            this.ActivateItemAsync(T141);
            T141.PropertyChanged += T141_PropertyChanged;
        }

        public void ShowPageMAGICSET2100(byte[] data, PresetParam[] preset)
        {
            if (data != null)
                MAGICSET2100 = new SolveVio.Modules.MAGICSET2100ViewModel(data);
            else if (preset != null)
                MAGICSET2100 = new SolveVio.Modules.MAGICSET2100ViewModel(preset);
            else
                MAGICSET2100 = new SolveVio.Modules.MAGICSET2100ViewModel();
            this.ActivateItemAsync(MAGICSET2100);
            MAGICSET2100.PropertyChanged += MAGICSET2100_PropertyChanged;
        }

        public void ShowPageT122(byte[] data, PresetParam[] preset)
        {
            if (data != null)
                T122 = new SolveVio.Modules.T122ViewModel(data);
            else if (preset != null)
                T122 = new SolveVio.Modules.T122ViewModel(preset);
            else
                T122 = new SolveVio.Modules.T122ViewModel();
            this.ActivateItemAsync(T122);
            T122.PropertyChanged += T122_PropertyChanged;
        }

        public void ShowPageCLASSICSET2100(byte[] data, PresetParam[] preset)
        {
            if (data != null)
                CLASSICSET2100 = new SolveVio.Modules.CLASSICSET2100ViewModel(data);
            else if (preset != null)
                CLASSICSET2100 = new SolveVio.Modules.CLASSICSET2100ViewModel(preset);
            else
                CLASSICSET2100 = new SolveVio.Modules.CLASSICSET2100ViewModel();
            this.ActivateItemAsync(CLASSICSET2100);
            CLASSICSET2100.PropertyChanged += CLASSICSET2100_PropertyChanged;
        }

        /// <summary>
        /// Its change handler additionally ignores Config.
        /// </summary>
        public void ShowPagePS182(byte[] data, PresetParam[] preset)
        {
            if (data != null)
                PS182 = new SolveVio.Modules.PS182ViewModel(data);
            else if (preset != null)
                PS182 = new SolveVio.Modules.PS182ViewModel(preset);
            else
                PS182 = new SolveVio.Modules.PS182ViewModel();
            this.ActivateItemAsync(PS182);
            PS182.PropertyChanged += PS182_PropertyChanged;
        }

        public void ShowPageNX183(byte[] data, PresetParam[] preset)
        {
            if (data != null)
                NX183 = new SolveVio.Modules.NX183ViewModel(data);
            else if (preset != null)
                NX183 = new SolveVio.Modules.NX183ViewModel(preset);
            else
                NX183 = new SolveVio.Modules.NX183ViewModel();
            this.ActivateItemAsync(NX183);
            NX183.PropertyChanged += NX183_PropertyChanged;
        }

        public void ShowPageD2(byte[] data, PresetParam[] preset)
        {
            if (data != null)
                D2 = new SolveVio.Modules.D2ViewModel(data);
            else if (preset != null)
                D2 = new SolveVio.Modules.D2ViewModel(preset);
            else
                D2 = new SolveVio.Modules.D2ViewModel();
            this.ActivateItemAsync(D2);
            D2.PropertyChanged += D2_PropertyChanged;
        }

        #endregion

        #region Update

        /// <summary>
        /// Prepares the transfer and puts the device in update mode. The first chunk is sent only
        /// once the device acknowledges CMD_UPDATE_MODE, and the timer is created here but first
        /// started with that chunk.
        /// </summary>
        private void StartUpdate()
        {

            UpdateBuffCount = 0;
            UpdateBuffSize = UpdateBuff.Length;
            USBPacketNum = UpdateBuffSize / UpdatePacketSize;
            ProgressValueMax = UpdateBuffSize;
            // A new timer is created for each update and the Tick handler is attached to it.
            dispatcherTimer = new System.Windows.Threading.DispatcherTimer();
            dispatcherTimer.Tick += new EventHandler(dispatcherTimer_Tick);
            dispatcherTimer.Interval = new TimeSpan(0, 0, 5);
            _ModeUSB = ModeUSB.ModeUSB_Update;
            usb_ComandSend(CommandType.CMD_UPDATE_MODE, 0);
            TitleUpdate();
            WaitPanelVisibility = Visibility.Visible;
        }

        /// <summary>
        /// Clearing UpdateBuff means a later update dialog that supplies no data does not restart
        /// with the old buffer.
        /// </summary>
        private void StopUpdate()
        {
            ProgressValue = 0;
            _ModeUSB = ModeUSB.ModeUSB_OFF;
            TitleUpdate();
            WaitPanelVisibility = Visibility.Hidden;
            UpdateBuff = null;
        }

        /// <summary>
        /// The update state is reset before the modal message, so the title and wait panel are
        /// already restored while the message is shown.
        /// </summary>
        private void ErrorUpdate()
        {
            StopUpdate();
            MessageBox.Show("Error while update?", "Error", MessageBoxButton.OK, MessageBoxImage.Error);
        }

        /// <summary>
        /// The timer is stopped before the modal error message, so one timeout gives one message.
        /// </summary>
        private void dispatcherTimer_Tick(object sender, EventArgs e)
        {
            dispatcherTimer.Stop();
            // StopUpdate sets the mode to OFF, so acknowledgements that arrive later no longer
            // send chunks.
            ErrorUpdate();
        }

        #endregion

        #region Interface

        /// <summary>
        /// Works only with an active page. The modal dialog may fill UpdateBuff through its
        /// UpdateData event; if it does, pending edits can be saved first, and then the update
        /// starts.
        /// </summary>
        public void ButtonUpdate()
        {
            if (this.ActiveItem != null)
            {
                UpdateWindow = new UpdatingWindow(DevModel, DevVersion);
                UpdateWindow.UpdateData += UpdateWindow_UpdateData;
                UpdateWindow.ShowDialog();
                if (UpdateBuff != null)
                {
                    if (this.ActiveItem != null && IsChanged == true)
                        MessageBoxLoad(this.ActiveItem);
                    StartUpdate();
                }
                
            }
        }

        /// <summary>
        /// The update dialog hands its data over here.
        /// </summary>
        private void UpdateWindow_UpdateData(byte[] data)
        {
            UpdateBuff = data;
        }

        /// <summary>
        /// Saves the active page, chosen by reference, to a file. IsChanged is cleared even when no
        /// page is active.
        /// </summary>
        public void ButtonSave()
        {
            if (this.ActiveItem != null)
            {
                if (this.ActiveItem == SPIKE4818)
                    fm.SerializeBinData(SPIKE4818.GetPresetParam(), "SPIKE4818");
                else if (this.ActiveItem == SPIKE4815)
                    fm.SerializeBinData(SPIKE4815.GetPresetParam(), "SPIKE4815");
                else if (this.ActiveItem == SPIKE3812)
                    fm.SerializeBinData(SPIKE3812.GetPresetParam(), "SPIKE3812");
                else if (this.ActiveItem == SPIKE3610)
                    fm.SerializeBinData(SPIKE3610.GetPresetParam(), "SPIKE3610");
                else if (this.ActiveItem == T141)
                    fm.SerializeBinData(T141.GetPresetParam(), "T141");
                else if (this.ActiveItem == MAGICSET2100)
                    fm.SerializeBinData(MAGICSET2100.GetPresetParam(), "MAGICSET2100");
                else if (this.ActiveItem == T122)
                    fm.SerializeBinData(T122.GetPresetParam(), "T122");
                else if (this.ActiveItem == CLASSICSET2100)
                    fm.SerializeBinData(CLASSICSET2100.GetPresetParam(), "CLASSICSET2100");
                else if (this.ActiveItem == PS182)
                    fm.SerializeBinData(PS182.GetPresetParam(), "PS182");
                else if (this.ActiveItem == NX183)
                    fm.SerializeBinData(NX183.GetPresetParam(), "NX183");
                else if (this.ActiveItem == D2)
                    fm.SerializeBinData(D2.GetPresetParam(), "D2");

            }
            IsChanged = false;
        }

        /// <summary>
        /// Opens a preset file and shows it as a page. param[0] holds the model and the array needs
        /// at least two entries. With a device connected, only files of the same model are
        /// accepted; without one, setting Model first builds a default page. That page is then
        /// replaced by the preset page, and the full block is sent to the device.
        /// </summary>
        public void ButtonOpen()
        {
            PresetParam[] param = fm.DeserializeBinData();
            if (param != null)
            {
                ModelType DeviceType = (ModelType)param[0].Value;      // model from file
                ModelType ShowDeviceType = (ModelType)(param[1].Value);         // model in open page
                if (usb.Ready())        //OPEN DEVICE
                {
                    if (Model != (int)DeviceType)
                    {
                        MessageBox.Show("When the device is connected, you can not open the preset of another device model!", "Wrong preset file", MessageBoxButton.OK, MessageBoxImage.Warning);
                        return;
                    }
                }
                else
                    Model = (int)DeviceType;

                if (Model == (int)ModelType.SPIKE4818)
                {
                    ShowPageSPIKE4818(null, param);
                    usb_DataSend(GetAllParameters(ModelType.SPIKE4818));
                }
                else if (Model == (int)ModelType.SPIKE4815)
                {
                    ShowPageSPIKE4815(null, param);
                    usb_DataSend(GetAllParameters(ModelType.SPIKE4815));
                }
                else if (Model == (int)ModelType.SPIKE3812)
                {
                    ShowPageSPIKE3812(null, param);
                    usb_DataSend(GetAllParameters(ModelType.SPIKE3812));
                }
                else if (Model == (int)ModelType.SPIKE3610)
                {
                    ShowPageSPIKE3610(null, param);
                    usb_DataSend(GetAllParameters(ModelType.SPIKE3610));
                }
                else if (Model == (int)ModelType.T141)
                {
                    ShowPageT141(null, param);
                    usb_DataSend(GetAllParameters(ModelType.T141));
                }
                else if (Model == (int)ModelType.MAGICSET2100)
                {
                    ShowPageMAGICSET2100(null, param);
                    usb_DataSend(GetAllParameters(ModelType.MAGICSET2100));
                }
                else if (Model == (int)ModelType.T122)
                {
                    ShowPageT122(null, param);
                    usb_DataSend(GetAllParameters(ModelType.T122));
                }
                else if (Model == (int)ModelType.CLASSICSET2100)
                {
                    ShowPageCLASSICSET2100(null, param);
                    usb_DataSend(GetAllParameters(ModelType.CLASSICSET2100));
                }
                else if (Model == (int)ModelType.PS182)
                {
                    ShowPagePS182(null, param);
                    usb_DataSend(GetAllParameters(ModelType.PS182));
                }
                else if (Model == (int)ModelType.NX183)
                {
                    ShowPageNX183(null, param);
                    usb_DataSend(GetAllParameters(ModelType.NX183));
                }
                else if (Model == (int)ModelType.D2)
                {
                    ShowPageD2(null, param);
                    usb_DataSend(GetAllParameters(ModelType.D2));
                }
                // The page now matches the file, so it counts as unsaved no longer.
                IsChanged = false;
            }
        }

        /// <summary>
        /// Opens the slot picker seeded with the last stored slot and the current slot names.
        /// </summary>
        public void ButtonStore()
        {
            if (this.ActiveItem != null)
            {
                StoreWindow = new PresetStoreWindow(StorePresetIndex);
                StoreWindow.PresetSelected += StoreWindow_PresetSelected;
                StoreWindow.SendPresetName(PresetName);
                StoreWindow.ShowDialog();
            }
        }

        /// <summary>
        /// Data mode makes the device's next data or preset reply switch it back to scan mode. The
        /// 1-based slot index updates its label, and the page counts as saved once it is sent.
        /// </summary>
        private void StoreWindow_PresetSelected(int index, string name)
        {
            _ModeUSB = ModeUSB.ModeUSB_Data;
            StorePresetIndex = index;
            PresetName[index - 1] = name;
            usb_PresetSend(index, name);
            IsChanged = false;
        }

        /// <summary>
        /// Opens the slot picker seeded with the last loaded slot; the preset itself arrives later
        /// as a USB_PRESET reply.
        /// </summary>
        public void ButtonLoad()
        {
            if (this.ActiveItem != null)
            {
                LoadWindow = new PresetLoadWindow(LoadPresetIndex);
                LoadWindow.PresetSelected += LoadWindow_PresetSelected;
                LoadWindow.SendPresetName(PresetName);
                LoadWindow.ShowDialog();
            }
        }

        /// <summary>
        /// The reply rebuilds the page through usb_PresetRecieve. Data mode makes that reply switch
        /// the device back to scan mode.
        /// </summary>
        private void LoadWindow_PresetSelected(int index)
        {
            LoadPresetIndex = index;
            usb_ComandSend(CommandType.CMD_GET_PRESET, index);
            _ModeUSB = ModeUSB.ModeUSB_Data;
        }

        #endregion


        #region MessageBoxes

        /// <summary>
        /// Yes saves the given page (chosen by reference) and No discards the unsaved flag; both
        /// clear IsChanged. Afterwards, a device arrival postponed while the prompt was open gets
        /// its title update and handshake.
        /// </summary>
        private void MessageBoxLoad(Object Item)
        {
            MessageBoxShow = true;
            MessageBoxResult messageBoxResult = MessageBox.Show("Do you want to save this preset?", "Confirmation", System.Windows.MessageBoxButton.YesNo, MessageBoxImage.Question);
            if (messageBoxResult == MessageBoxResult.Yes)
            {
                if (Item != null)
                {
                    if (Item == SPIKE4818)
                        fm.SerializeBinData(SPIKE4818.GetPresetParam(), "SPIKE4818");
                    else if (Item == SPIKE4815)
                        fm.SerializeBinData(SPIKE4815.GetPresetParam(), "SPIKE4815");
                    else if (Item == SPIKE3812)
                        fm.SerializeBinData(SPIKE3812.GetPresetParam(), "SPIKE3812");
                    else if (Item == SPIKE3610)
                        fm.SerializeBinData(SPIKE3610.GetPresetParam(), "SPIKE3610");
                    else if (Item == T141)
                        fm.SerializeBinData(T141.GetPresetParam(), "T141");
                    else if (Item == MAGICSET2100)
                        fm.SerializeBinData(MAGICSET2100.GetPresetParam(), "MAGICSET2100");
                    else if (Item == T122)
                        fm.SerializeBinData(T122.GetPresetParam(), "T122");
                    else if (Item == CLASSICSET2100)
                        fm.SerializeBinData(CLASSICSET2100.GetPresetParam(), "CLASSICSET2100");
                    else if (Item == PS182)
                        fm.SerializeBinData(PS182.GetPresetParam(), "PS182");
                    else if (Item == NX183)
                        fm.SerializeBinData(NX183.GetPresetParam(), "NX183");
                    else if (Item == D2)
                        fm.SerializeBinData(D2.GetPresetParam(), "D2");
                }
                IsChanged = false;
            }
            else if (messageBoxResult == MessageBoxResult.No)
            {
                IsChanged = false;
            }
            MessageBoxShow = false;
            if (SpecifiedDeviceArrived == true)
            {
                TitleUpdate();
                usb_StartInit();
                SpecifiedDeviceArrived = false;
            }
        }

        #endregion



    }
}
