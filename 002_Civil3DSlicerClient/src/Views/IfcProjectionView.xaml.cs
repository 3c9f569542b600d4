using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using Civil3DSlicer.Client.Models;
using Civil3DSlicer.Client.ViewModels;

namespace Civil3DSlicer.Client.Views
{
    public partial class IfcProjectionView : UserControl
    {
        /// <summary>
        /// Captured in <see cref="RowSelectCheckBox_PreviewMouseLeftButtonDown"/>
        /// — the DataGrid's <c>SelectedItems</c> snapshot at the moment a
        /// row checkbox is clicked, i.e. the selection that existed *before*
        /// the click. By the time <see cref="RowSelectCheckBox_Click"/> runs,
        /// the grid may have reduced <c>SelectedItems</c> to the clicked row
        /// alone. Used by <see cref="RowSelectCheckBox_Click"/> to fan the
        /// state out across that pre-click selection.
        /// </summary>
        private List<SectionViewRow> _rowSelectionSnapshot = new List<SectionViewRow>();

        public IfcProjectionView(IfcProjectionViewModel viewModel)
        {
            InitializeComponent();
            DataContext = viewModel;
        }

        // Forces the section grid to re-measure once it is loaded or becomes
        // visible again.
        private void UserControl_Loaded(object sender, RoutedEventArgs e) => ForceGridRelayout();

        private void UserControl_IsVisibleChanged(object sender, DependencyPropertyChangedEventArgs e)
        {
            if (e.NewValue is bool b && b)
                ForceGridRelayout();
        }

        public void ForceGridRelayout()
        {
            // Deferred to Background priority so the grid re-measures after the current layout
            // pass finishes.
            Dispatcher.BeginInvoke(System.Windows.Threading.DispatcherPriority.Background, new Action(() =>
            {
                SectionRowsGrid?.InvalidateMeasure();
                SectionRowsGrid?.UpdateLayout();
            }));
        }

        /// <summary>
        /// Runs before the click can change the grid selection, so the snapshot holds the rows
        /// selected before the click.
        /// </summary>
        private void RowSelectCheckBox_PreviewMouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            _rowSelectionSnapshot = SectionRowsGrid?.SelectedItems?.OfType<SectionViewRow>().ToList()
                                    ?? new List<SectionViewRow>();
        }

        private void RowSelectCheckBox_Click(object sender, RoutedEventArgs e)
        {
            // Fans out only when more than one row was selected and the clicked row was one of
            // them; a click outside the selection affects that row alone.
            if (sender is CheckBox cb
                && cb.DataContext is SectionViewRow row
                && DataContext is IfcProjectionViewModel vm
                && _rowSelectionSnapshot.Count > 1
                && _rowSelectionSnapshot.Contains(row))
            {
                // By Click time the binding has already toggled row.IsChecked, so its new value is
                // what gets copied to the other snapshot rows.
                vm.ApplyCheckToSelection(row.IsChecked, _rowSelectionSnapshot);
            }
            // Cleared after every click so a stale snapshot is never reused by a later click that
            // skipped the preview handler.
            _rowSelectionSnapshot = new List<SectionViewRow>();
        }

        private void GroupHeaderCheckBox_Click(object sender, RoutedEventArgs e)
        {
            // In a grouped view the header's DataContext is the CollectionViewGroup, and its Name
            // is the group key object.
            if (sender is CheckBox cb
                && cb.DataContext is System.Windows.Data.CollectionViewGroup group
                && group.Name is SectionGroupHeader header)
            {
                // The header binding is OneWay, so the checkbox state is driven back through the
                // header object, not written by the click.
                header.ToggleAll();
            }
        }

        // Validation for the tessellation step textbox: characters that would
        // make the value invalid as the user types are rejected outright (the
        // keystroke/paste simply doesn't take) instead of typed freely and
        // only inspected later. Never surfaces a MessageBox or exception dialog.
        private void NumericTextBox_PreviewTextInput(object sender, TextCompositionEventArgs e)
        {
            if (!(sender is TextBox tb))
                return;
            string candidate = BuildCandidateText(tb, e.Text);
            // Setting Handled drops the keystroke, leaving the text unchanged.
            e.Handled = !IsValidPartialDouble(candidate);
        }

        private void NumericTextBox_Pasting(object sender, DataObjectPastingEventArgs e)
        {
            if (!(sender is TextBox tb))
            {
                e.CancelCommand();
                return;
            }

            // Pastes without Unicode text, such as images or files, are cancelled outright.
            if (!e.SourceDataObject.GetDataPresent(DataFormats.UnicodeText, true))
            {
                e.CancelCommand();
                return;
            }

            string pasted = (string)e.SourceDataObject.GetData(DataFormats.UnicodeText);
            string candidate = BuildCandidateText(tb, pasted);
            if (!IsValidPartialDouble(candidate))
                e.CancelCommand();
        }

        /// <summary>
        /// Builds the text as it would be after the edit: the selection is replaced by the
        /// insertion. For example "1.5" with "5" selected and "25" typed gives "1.25".
        /// </summary>
        private static string BuildCandidateText(TextBox tb, string insertion)
        {
            int selectionStart = tb.SelectionStart;
            int selectionLength = tb.SelectionLength;
            string currentText = tb.Text ?? string.Empty;
            return currentText.Substring(0, selectionStart)
                   + insertion
                   + currentText.Substring(selectionStart + selectionLength);
        }

        // Accepts empty/partial inputs like "-", ".", "-." so the user
        // can type a negative or fractional number without each keystroke
        // being rejected, while still rejecting anything that cannot parse
        // as a double (letters, symbols, a second decimal separator).
        private static bool IsValidPartialDouble(string text)
        {
            // An empty box is allowed so the user can clear the field.
            if (string.IsNullOrEmpty(text))
                return true;
            if (text == "-" || text == "." || text == "-.")
                return true;
            // Trying the current culture and then the invariant culture accepts either a comma or
            // a period as the decimal separator.
            return double.TryParse(text, System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.CurrentCulture, out double _)
                   || double.TryParse(text, System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out double _);
        }
    }
}
