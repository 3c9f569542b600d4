/*
 * Code-behind for the surface profile window. The constructor builds its view model with delegates
 * that hide and re-show this window. Closing is turned into hiding, so the instance and its view
 * model survive for the command that reopens it. Checking one surface's box while it is part of a
 * multi-row selection applies the same state to every selected surface.
 */
using BatchAlignmentProfileTools.ViewModels;
using Autodesk.AutoCAD.ApplicationServices;
using System;
using System.ComponentModel;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;

namespace BatchAlignmentProfileTools.Views
{
    public partial class BatchAddSurfaceProfilesView : Window
    {
        public BatchAddSurfaceProfilesView()
        {
            InitializeComponent();


            // The view model receives delegates rather than the window itself, and the show
            // delegate also activates the window.
            var viewModel = new BatchAddSurfaceProfilesViewModel(
                hideWindow: () => Hide(),
                showWindow: () => { Show(); Activate(); }
            );
            this.DataContext = viewModel;
        }

        protected override void OnClosing(CancelEventArgs e)
        {
            // Cancelling the close and hiding keeps the window alive, so the command's stored
            // reference stays usable.
            e.Cancel = true;
            Hide();
        }

        private void SurfaceCheckBox_Click(object sender, RoutedEventArgs e)
        {
            var checkbox = sender as CheckBox;
            var item = checkbox?.DataContext as Models.SurfaceItem;
            if (checkbox == null || item == null || SurfacesDataGrid == null) return;

            // If multiple surfaces are selected, apply the toggle to all selected surfaces
            if (SurfacesDataGrid.SelectedItems.Count > 1 && SurfacesDataGrid.SelectedItems.Contains(item))
            {
                // A null IsChecked counts as unchecked. For example, with three rows selected,
                // unchecking one of them sets IsSampled to false on all three.
                bool isChecked = checkbox.IsChecked ?? false;
                foreach (var selected in SurfacesDataGrid.SelectedItems.OfType<Models.SurfaceItem>())
                {
                    selected.IsSampled = isChecked;
                }
            }
        }

        private void Header_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            if (e.ButtonState == MouseButtonState.Pressed)
            {
                DragMove();
            }
        }

        private void CloseButton_Click(object sender, RoutedEventArgs e)
        {
            // Close goes through OnClosing, which hides the window instead.
            Close();
        }
    }
}
