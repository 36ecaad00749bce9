// A plain stand-in for the loudspeaker processor, not the device: UsbHidPort opens it in place of
// the HID device when the SOLVEVIO_DEVICE setting names a model. It keeps a 60-byte parameter
// block and ten preset slots, and answers the shell's reports as the device's protocol lays out.
using System;
using System.Diagnostics;
using System.Text;
using System.Threading;

namespace UsbLibrary
{
    /// <summary>
    /// Takes the 64-byte feature reports the shell sends ([0] = 3, [1] = kind) and hands each
    /// answer, a 64-byte input report ([0] = 4, [1] = package type, [3] = index or
    /// acknowledgement, payload from [4]), to the port to raise.
    /// </summary>
    internal class DeviceStandIn
    {
        // Models in ModelType's order, from 1.
        private static readonly string[] Models = { "SPIKE4818", "SPIKE4815", "SPIKE3812", "SPIKE3610", "T141",
            "MAGICSET2100", "T122", "CLASSICSET2100", "PS182", "NX183", "D2" };

        private const byte Version = 10;
        private const int BlockSize = 60;
        private const int NameSize = 10;
        private const int ReportLength = 64;

        // Report kinds sent by the shell.
        private const byte KIND_BLOCK = 1;
        private const byte KIND_UPDATE = 3;
        private const byte KIND_COMMAND = 4;
        private const byte KIND_STORE = 6;

        // PackageType values.
        private const byte USB_DATA = 1;
        private const byte USB_CMD = 4;
        private const byte USB_SCAN = 5;
        private const byte USB_PRESET = 6;
        private const byte USB_PRESETNAME = 7;
        private const byte USB_VERSION = 8;

        // CommandType values.
        private const byte CMD_GET_DATA = 2;
        private const byte CMD_GET_PRESET = 4;
        private const byte CMD_GET_PRESETNAME = 5;
        private const byte CMD_SCAN_MODE = 8;
        private const byte CMD_UPDATE_MODE = 9;
        private const byte CMD_INIT_MODE = 11;

        private readonly Action<byte[]> answer;
        private byte[] block = new byte[BlockSize];
        private readonly byte[][] slotNames = new byte[10][];
        private readonly byte[][] slotBlocks = new byte[10][];
        private Timer scan;

        public readonly string Name;

        public DeviceStandIn(string name, Action<byte[]> answer)
        {
            Name = name;
            this.answer = answer;
            block[0] = (byte)(Array.IndexOf(Models, name) + 1);
            block[1] = Version;
            for (int i = 0; i < slotNames.Length; i++)
            {
                slotNames[i] = new byte[NameSize];
                Encoding.ASCII.GetBytes("Preset " + (i + 1)).CopyTo(slotNames[i], 0);
                slotBlocks[i] = (byte[])block.Clone();
            }
        }

        public void Receive(byte[] report)
        {
            Debug.WriteLine(BitConverter.ToString(report));
            if (report[1] == KIND_BLOCK)
                Array.Copy(report, 4, block, 0, BlockSize);
            else if (report[1] == KIND_UPDATE)
                Answer(USB_CMD, 1, null);
            else if (report[1] == KIND_COMMAND)
                Command(report[3], report[4]);
            else if (report[1] == KIND_STORE)
            {
                Array.Copy(report, 4, slotNames[report[2] - 1], 0, NameSize);
                slotBlocks[report[2] - 1] = (byte[])block.Clone();
            }
        }

        private void Command(byte command, byte index)
        {
            if (command == CMD_INIT_MODE)
                Answer(USB_VERSION, 0, new byte[] { Version });
            else if (command == CMD_GET_PRESETNAME)
                Answer(USB_PRESETNAME, index, slotNames[index - 1]);
            else if (command == CMD_GET_DATA)
                Answer(USB_DATA, 0, block);
            else if (command == CMD_SCAN_MODE)
            {
                if (scan == null)
                    scan = new Timer(_ => Answer(USB_SCAN, 0, null), null, 200, 200);
            }
            else if (command == CMD_GET_PRESET)
            {
                block = (byte[])slotBlocks[index - 1].Clone();
                Answer(USB_PRESET, index, block);
            }
            else if (command == CMD_UPDATE_MODE)
            {
                Close();
                Answer(USB_CMD, 1, null);
            }
        }

        private void Answer(byte type, byte index, byte[] payload)
        {
            byte[] report = new byte[ReportLength];
            report[0] = 4;
            report[1] = type;
            report[3] = index;
            payload?.CopyTo(report, 4);
            answer(report);
        }

        /// <summary>
        /// Stops the USB_SCAN polls.
        /// </summary>
        public void Close()
        {
            scan?.Dispose();
            scan = null;
        }
    }
}
