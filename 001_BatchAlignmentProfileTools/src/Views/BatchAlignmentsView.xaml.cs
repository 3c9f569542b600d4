/*
 * A WPF window whose behaviour sits in BatchAlignmentsViewModel, which receives callbacks to hide
 * the window and to show and reactivate it. Closing only hides the window, so this instance and
 * its view model survive between openings.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Text.RegularExpressions;
using System.Linq;

namespace BatchAlignmentProfileTools.Views
{
    public partial class BatchAlignmentsView : Window
    {
        public BatchAlignmentsView()
        {
            InitializeComponent();
            this.DataContext = new ViewModels.BatchAlignmentsViewModel(() => this.Hide(), () => { this.Show(); this.Activate(); });
        }

        protected override void OnClosing(System.ComponentModel.CancelEventArgs e)
        {
            e.Cancel = true;
            this.Hide();
        }

        private void NumericOnly_PreviewTextInput(object sender, TextCompositionEventArgs e)
        {
            // Only typed text is checked; spaces and pasted text don't raise PreviewTextInput.
            e.Handled = !e.Text.All(char.IsDigit);
        }

        private void DoubleOnly_PreviewTextInput(object sender, TextCompositionEventArgs e)
        {
            var textBox = sender as TextBox;
            if (textBox == null) return;
            
            // The candidate text is built at the caret, with any selected text replaced.
            string newText = textBox.Text.Remove(textBox.SelectionStart, textBox.SelectionLength).Insert(textBox.SelectionStart, e.Text);
            // Accepts digits with at most one '.' or ',' mark, such as "12," or "3.5"; ".5" or a
            // sign is rejected.
            var regex = new Regex(@"^[0-9]+([.,][0-9]*)?$");
            e.Handled = !regex.IsMatch(newText);
        }

        private void Header_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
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
