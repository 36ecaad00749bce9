// Replaces the UsbLibrary HID component: a small port written from ShellViewModel's calls,
// handing the HID work on to HidSharp. The SOLVEVIO_DEVICE setting opens DeviceStandIn instead.
using HidSharp;
using System;
using System.IO;
using System.Threading;
using System.Windows.Forms;

namespace UsbLibrary
{
    public delegate void DataRecievedEventHandler(object sender, DataRecievedEventArgs args);

    /// <summary>
    /// One whole input report, report ID at [0].
    /// </summary>
    public class DataRecievedEventArgs : EventArgs
    {
        public readonly byte[] data;

        public DataRecievedEventArgs(byte[] data)
        {
            this.data = data;
        }
    }

    /// <summary>
    /// The HID device with VendorId and ProductId. Reports are read on a background thread and
    /// raised on the thread that called RegisterHandle.
    /// </summary>
    public class UsbHidPort
    {
        private const int WM_DEVICECHANGE = 0x0219;

        private HidDevice device;
        private HidStream stream;
        private DeviceStandIn standIn;
        private SynchronizationContext context;

        public int VendorId { get; set; }
        public int ProductId { get; set; }

        public event EventHandler OnSpecifiedDeviceArrived;
        public event EventHandler OnSpecifiedDeviceRemoved;
        public event DataRecievedEventHandler OnDataRecieved;

        public void RegisterHandle(IntPtr handle)
        {
            context = SynchronizationContext.Current;
        }

        public bool Ready()
        {
            return stream != null || standIn != null;
        }

        /// <summary>
        /// Does nothing when the port is already open or no such device is present. When the
        /// SOLVEVIO_DEVICE setting names a model, the stand-in for that model opens instead.
        /// </summary>
        public void Open(bool raiseArrived)
        {
            if (Ready())
                return;
            string standInName = Environment.GetEnvironmentVariable("SOLVEVIO_DEVICE");
            if (standInName != null)
                standIn = new DeviceStandIn(standInName, Raise);
            else
            {
                HidDevice found = DeviceList.Local.GetHidDeviceOrNull(VendorId, ProductId);
                HidStream opened;
                if (found == null || !found.TryOpen(out opened))
                    return;
                device = found;
                stream = opened;
                stream.ReadTimeout = Timeout.Infinite;
                int length = device.GetMaxInputReportLength();
                new Thread(() => ReadReports(opened, length)) { IsBackground = true }.Start();
            }
            if (raiseArrived)
                OnSpecifiedDeviceArrived?.Invoke(this, EventArgs.Empty);
        }

        /// <summary>
        /// Ends when the device is gone or the stream is closed.
        /// </summary>
        private void ReadReports(HidStream source, int length)
        {
            try
            {
                while (true)
                {
                    byte[] data = new byte[length];
                    source.Read(data);
                    Raise(data);
                }
            }
            catch (IOException)
            {
            }
        }

        private void Raise(byte[] data)
        {
            context.Post(_ => OnDataRecieved?.Invoke(this, new DataRecievedEventArgs(data)), null);
        }

        public void Close()
        {
            stream?.Close();
            stream = null;
            standIn?.Close();
            standIn = null;
        }

        public void GetInfoStrings(ref string manufacturer, ref string product)
        {
            manufacturer = standIn != null ? "Stand-in" : device.GetManufacturer();
            product = standIn != null ? standIn.Name : device.GetProductName();
        }

        public void WriteFeatureReport(int reportId, byte[] data, ref byte[] outData)
        {
            outData[0] = (byte)reportId;
            Array.Copy(data, 0, outData, 1, Math.Min(data.Length, outData.Length - 1));
            if (standIn != null)
                standIn.Receive(outData);
            else
                stream.SetFeature(outData);
        }

        /// <summary>
        /// On WM_DEVICECHANGE, an open port whose device is gone closes and raises removal; a
        /// closed port tries to open, which raises arrival when the device is there. The stand-in
        /// leaves stream null, so it is never closed here.
        /// </summary>
        public void ParseMessages(ref Message m)
        {
            if (m.Msg != WM_DEVICECHANGE)
                return;
            if (stream == null)
                Open(true);
            else if (DeviceList.Local.GetHidDeviceOrNull(VendorId, ProductId) == null)
            {
                Close();
                OnSpecifiedDeviceRemoved?.Invoke(this, EventArgs.Empty);
            }
        }
    }
}
