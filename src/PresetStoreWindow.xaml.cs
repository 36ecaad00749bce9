using System;
using System.Windows;
using System.Windows.Controls;

namespace SolveVio
{
    /// <summary>
    /// Chooses one of the device's ten preset slots, 1-based, and the name to store it under.
    /// </summary>
    public partial class PresetStoreWindow : Window
    {
        private readonly int index;
        private string[] names;

        public event Action<int, string> PresetSelected;

        public PresetStoreWindow(int index)
        {
            InitializeComponent();
            this.index = index;
        }

        /// <summary>
        /// Slot n is at names[n - 1].
        /// </summary>
        public void SendPresetName(string[] names)
        {
            this.names = names;
            for (int i = 0; i < names.Length; i++)
                SlotBox.Items.Add((i + 1) + ": " + names[i]);
            SlotBox.SelectedIndex = index - 1;
        }

        private void SlotBox_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            NameBox.Text = names[SlotBox.SelectedIndex];
        }

        private void ButtonStore_Click(object sender, RoutedEventArgs e)
        {
            PresetSelected?.Invoke(SlotBox.SelectedIndex + 1, NameBox.Text);
            Close();
        }
    }
}
