using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;

namespace BatchAlignmentProfileTools.Views
{
    public partial class BatchExtractView : Window
    {
        public BatchExtractView()
        {
            InitializeComponent();
            // Instantiate ViewModel and pass actions to hide/show window
            this.DataContext = new ViewModels.BatchExtractViewModel(() => this.Hide(), () => { this.Show(); this.Activate(); });
        }

        protected override void OnClosing(System.ComponentModel.CancelEventArgs e)
        {
            // Intercept the X button click
            e.Cancel = true;
            // The window outlives its close so the view model and the entered values stay in place
            // for the next show.
            this.Hide();
        }

        private void DoubleOnly_PreviewTextInput(object sender, TextCompositionEventArgs e)
        {
            TextBox box = sender as TextBox;
            if (box == null) return;

            // Reconstruct the new text
            string newText = box.Text.Remove(box.SelectionStart, box.SelectionLength).Insert(box.SelectionStart, e.Text);

            // Allow empty string, integers, or one decimal point
            e.Handled = !System.Text.RegularExpressions.Regex.IsMatch(newText, @"^[0-9]*[.,]?[0-9]*$");
        }

        private void Header_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            // Allow dragging the window by the custom title bar
            if (e.ButtonState == MouseButtonState.Pressed)
            {
                this.DragMove();
            }
        }

        private void CloseButton_Click(object sender, RoutedEventArgs e)
        {
            this.Close();
        }
    }
}
