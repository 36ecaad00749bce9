using System;
using System.Windows;

namespace SolveVio
{
    /// <summary>
    /// Chooses one of the device's ten preset slots, 1-based, to load.
    /// </summary>
    public partial class PresetLoadWindow : Window
    {
        private readonly int index;

        public event Action<int> PresetSelected;

        public PresetLoadWindow(int index)
        {
            InitializeComponent();
            this.index = index;
        }

        /// <summary>
        /// Slot n is at names[n - 1].
        /// </summary>
        public void SendPresetName(string[] names)
        {
            for (int i = 0; i < names.Length; i++)
                SlotBox.Items.Add((i + 1) + ": " + names[i]);
            SlotBox.SelectedIndex = index - 1;
        }

        private void ButtonLoad_Click(object sender, RoutedEventArgs e)
        {
            PresetSelected?.Invoke(SlotBox.SelectedIndex + 1);
            Close();
        }
    }
}
