/*
 * Code-behind for a window whose logic lives in BatchProfileViewsViewModel. It passes hide and
 * show callbacks to the view model and turns closing into hiding. It also filters numeric text
 * input and copies a checkbox click to every selected row in the alignment and surface grids.
 */
using System;
using System.ComponentModel;
using System.Linq;
using System.Text.RegularExpressions;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using BatchAlignmentProfileTools.Models;
using BatchAlignmentProfileTools.ViewModels;

namespace BatchAlignmentProfileTools.Views
{
    public partial class BatchProfileViewsView : Window
    {
        public BatchProfileViewsView()
        {
            InitializeComponent();
            // The show callback also activates the window, so it regains focus when the view model
            // brings it back.
            this.DataContext = new BatchProfileViewsViewModel(
                hideWindow: () => this.Hide(),
                showWindow: () => { this.Show(); this.Activate(); }
            );
        }

        /// <summary>
        /// Closing is always cancelled in favour of hiding, so the same window and view model state
        /// survive; CloseButton_Click goes through this path as well.
        /// </summary>
        protected override void OnClosing(CancelEventArgs e)
        {
            e.Cancel = true;
            this.Hide();
        }

        private void NumericOnly_PreviewTextInput(object sender, TextCompositionEventArgs e)
        {
            e.Handled = !e.Text.All(char.IsDigit);
        }

        private void DoubleOnly_PreviewTextInput(object sender, TextCompositionEventArgs e)
        {
            var tb = sender as TextBox;
            if (tb == null) return;

            // Tests the text the box would hold after the keystroke, with any selected text
            // replaced. For example, "12" plus "." gives "12.", which passes; "." in an empty box
            // fails because a digit must come first; "1.2" plus "," gives "1.2,", which fails.
            var newText = tb.Text.Remove(tb.SelectionStart, tb.SelectionLength).Insert(tb.SelectionStart, e.Text);
            var regex = new Regex(@"^[0-9]+([.,][0-9]*)?$");
            e.Handled = !regex.IsMatch(newText);
        }

        /// <summary>
        /// When the clicked row is part of a multi-row selection, every selected row takes the
        /// clicked box's new state. A click outside the selection changes only that row. Counts are
        /// refreshed in both cases.
        /// </summary>
        private void AlignmentCheckBox_Click(object sender, RoutedEventArgs e)
        {
            if (!(sender is CheckBox cb) || !(cb.DataContext is AlignmentItem clicked)) return;

            if (AlignmentsDataGrid.SelectedItems.Count > 1 && AlignmentsDataGrid.SelectedItems.Contains(clicked))
            {
                bool targetVal = cb.IsChecked ?? false;
                foreach (AlignmentItem item in AlignmentsDataGrid.SelectedItems)
                {
                    item.IsSelected = targetVal;
                }
            }

            if (this.DataContext is BatchProfileViewsViewModel vm)
            {
                vm.UpdateSelectedCounts();
            }
        }

        /// <summary>
        /// Same multi-row behaviour for surfaces, setting IsSampled; it returns early if the grid
        /// is not yet created.
        /// </summary>
        private void SurfaceCheckBox_Click(object sender, RoutedEventArgs e)
        {
            if (!(sender is CheckBox cb) || !(cb.DataContext is SurfaceItem clicked) || SurfacesDataGrid == null) return;

            if (SurfacesDataGrid.SelectedItems.Count > 1 && SurfacesDataGrid.SelectedItems.Contains(clicked))
            {
                bool targetVal = cb.IsChecked ?? false;
                foreach (SurfaceItem item in SurfacesDataGrid.SelectedItems.OfType<SurfaceItem>())
                {
                    item.IsSampled = targetVal;
                }
            }

            if (this.DataContext is BatchProfileViewsViewModel vm)
            {
                vm.UpdateSelectedCounts();
            }
        }

        private void Header_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            if (e.ButtonState == MouseButtonState.Pressed)
                DragMove();
        }

        private void CloseButton_Click(object sender, RoutedEventArgs e)
        {
            this.Close();
        }
    }
}
