/*
 * Forwards each button click of the main window to the same-named method of the ShellViewModel set
 * as its DataContext, so all button logic lives in the view model.
 */
using System.Windows;

namespace SolveVio
{
    /// <summary>
    /// The main window; its buttons call the shell's methods.
    /// </summary>
    public partial class ShellView : Window
    {
        public ShellView()
        {
            InitializeComponent();
        }

        /// <summary>
        /// This casts on every access, so it depends on App setting DataContext to a ShellViewModel
        /// before the window is shown; otherwise a click throws.
        /// </summary>
        private ShellViewModel Shell
        {
            get { return (ShellViewModel)DataContext; }
        }

        private void ButtonOpen_Click(object sender, RoutedEventArgs e)
        {
            Shell.ButtonOpen();
        }

        private void ButtonSave_Click(object sender, RoutedEventArgs e)
        {
            Shell.ButtonSave();
        }

        private void ButtonStore_Click(object sender, RoutedEventArgs e)
        {
            Shell.ButtonStore();
        }

        private void ButtonLoad_Click(object sender, RoutedEventArgs e)
        {
            Shell.ButtonLoad();
        }

        private void ButtonUpdate_Click(object sender, RoutedEventArgs e)
        {
            Shell.ButtonUpdate();
        }
    }
}
