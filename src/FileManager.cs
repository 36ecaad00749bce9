/*
 * Writes preset entries to a file the user picks and reads them back, both through the standard
 * Windows file dialogs; a cancelled dialog writes nothing or returns null. The layout is
 * little-endian binary: a 32-bit count, then for each entry two 32-bit enum values and an 8-byte
 * double. Three entries therefore take 4 + 3 × 16 = 52 bytes.
 */
using Microsoft.Win32;
using System.IO;

namespace SolveVio
{
    /// <summary>
    /// Saves and opens preset files: the entry count, then each entry's parameter, sub-parameter
    /// and value.
    /// </summary>
    public class FileManager
    {
        private const string Filter = "Preset files (*.bin)|*.bin";

        public void SerializeBinData(PresetParam[] data, string name)
        {
            SaveFileDialog dialog = new SaveFileDialog { FileName = name, Filter = Filter };
            if (dialog.ShowDialog() != true)
                return;
            using (BinaryWriter writer = new BinaryWriter(File.Create(dialog.FileName)))
            {
                writer.Write(data.Length);
                foreach (PresetParam param in data)
                {
                    writer.Write((int)param.Param);
                    writer.Write((int)param.SubParam);
                    writer.Write(param.Value);
                }
            }
        }

        /// <summary>
        /// Returns null when the user cancels.
        /// </summary>
        public PresetParam[] DeserializeBinData()
        {
            OpenFileDialog dialog = new OpenFileDialog { Filter = Filter };
            if (dialog.ShowDialog() != true)
                return null;
            using (BinaryReader reader = new BinaryReader(File.OpenRead(dialog.FileName)))
            {
                // The stored count sizes the array. Reading must follow the writer's order
                // exactly: parameter, sub-parameter, then value.
                PresetParam[] data = new PresetParam[reader.ReadInt32()];
                for (int i = 0; i < data.Length; i++)
                    data[i] = new PresetParam((ParamType)reader.ReadInt32(), (SubParamType)reader.ReadInt32(), reader.ReadDouble());
                return data;
            }
        }
    }
}
