/*
 * Code-behind for the IFC file list panel binds the given view model as its DataContext. On load,
 * and each time the control becomes visible, it queues a re-measure of the files grid.
 */
using System.Windows.Controls;
using Civil3DSlicer.Client.ViewModels;

namespace Civil3DSlicer.Client.Views
{
    public partial class IfcManagerView : UserControl
    {
        public IfcManagerView(IfcManagerViewModel viewModel)
        {
            InitializeComponent();
            DataContext = viewModel;
        }

        private void UserControl_Loaded(object sender, System.Windows.RoutedEventArgs e) => ForceGridRelayout();

        private void UserControl_IsVisibleChanged(object sender, System.Windows.DependencyPropertyChangedEventArgs e)
        {
            if (e.NewValue is bool b && b)
                ForceGridRelayout();
        }

        private void ForceGridRelayout()
        {
            // Background priority defers the relayout until pending layout and render work has
            // run.
            Dispatcher.BeginInvoke(System.Windows.Threading.DispatcherPriority.Background, new System.Action(() =>
            {
                IfcFilesGrid?.InvalidateMeasure();
                IfcFilesGrid?.UpdateLayout();
            }));
        }
    }
}
