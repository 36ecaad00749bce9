using System.Windows.Controls;

namespace SolveVio.Modules
{
    /// <summary>
    /// The page of every module view model.
    /// </summary>
    public partial class ModelView : UserControl
    {
        public ModelView()
        {
            InitializeComponent();
        }
    }
}
