using Microsoft.Win32;
using System;
using System.IO;
using System.Windows;

namespace SolveVio
{
    /// <summary>
    /// Shows the device's model and firmware version and hands on the firmware file the user picks.
    /// </summary>
    public partial class UpdatingWindow : Window
    {
        public event Action<byte[]> UpdateData;

        public UpdatingWindow(ModelType model, double version)
        {
            InitializeComponent();
            ModelText.Text = "Model: " + model;
            VersionText.Text = "Firmware version: " + version;
        }

        private void ButtonOpen_Click(object sender, RoutedEventArgs e)
        {
            OpenFileDialog dialog = new OpenFileDialog();
            if (dialog.ShowDialog() != true)
                return;
            UpdateData?.Invoke(File.ReadAllBytes(dialog.FileName));
            Close();
        }
    }
}
