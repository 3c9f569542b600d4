using System.Windows;
using Civil3DSlicer.Client.ViewModels;
using Application = Autodesk.AutoCAD.ApplicationServices.Core.Application;

namespace Civil3DSlicer.Client.Views
{
    /// <summary>
    /// Modal dialog that lets the user pick which IFC classes to include.
    /// </summary>
    public partial class ClassFilterDialog : Window
    {
        public ClassFilterDialog(ClassFilterViewModel viewModel)
        {
            InitializeComponent();
            DataContext = viewModel;
        }

        /// <summary>
        /// Setting DialogResult closes the modal dialog and becomes the return value of ShowDialog.
        /// </summary>
        private void Ok_Click(object sender, RoutedEventArgs e) => DialogResult = true;

        private void Cancel_Click(object sender, RoutedEventArgs e) => DialogResult = false;

        /// <summary>
        /// Parents the dialog to the AutoCAD main window and shows it
        /// modally. Returns the dialog's DialogResult (true = Apply, false/null
        /// = cancelled).
        /// </summary>
        public static bool? ShowModal(ClassFilterViewModel viewModel)
        {
            ClassFilterDialog dialog = new ClassFilterDialog(viewModel);
            // Owning the dialog by the host main window keeps it above that window and lets
            // CenterOwner position it.
            try
            {
                var hwnd = Application.MainWindow?.Handle ?? System.IntPtr.Zero;
                // A zero handle means no usable main window, so no owner is set.
                if (hwnd != System.IntPtr.Zero)
                    new System.Windows.Interop.WindowInteropHelper(dialog).Owner = hwnd;
            }
            catch
            {
                // No owner window: the dialog still shows, just not parented.
            }
            // Returns null if the window is closed without OK or Cancel setting DialogResult.
            return dialog.ShowDialog();
        }
    }
}
