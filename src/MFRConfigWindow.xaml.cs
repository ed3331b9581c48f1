/*
 * Shows a window whose bindings read and write the given view model.
 */
using System.Windows;

namespace MFRConfig
{
    public partial class MFRConfigWindow : Window
    {
        public MFRConfigWindow(vmMFRconfig cfg)
        {
            InitializeComponent();
            DataContext = cfg;
        }
    }
}
