/*
 * Lets the user shift or resize the elevation range of many Civil 3D section views at once, using
 * one value and, for two absolute modes, a height. The radio buttons choose relative or absolute
 * and one of three modes (maintain span, stretch, or stretch with the bottom pinned), and they
 * decide whether the height box is shown. Keystroke filters and ValidateInputs keep the Apply
 * button disabled until the visible inputs parse. Apply hides the window so the user can pick
 * objects in the drawing. It then edits every selected section view in one transaction and shows
 * the window again whatever the outcome.
 */
using System;
using System.Globalization;
using System.Windows;
using System.Windows.Input;
using System.Text.RegularExpressions;
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.ApplicationServices.Core;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.EditorInput;
using Autodesk.AutoCAD.Runtime;
using Autodesk.Civil.DatabaseServices;
using WinForms = System.Windows.Forms;

namespace BatchAlignmentProfileTools.Views
{
    public partial class BatchSectionViewDatumView : Window
    {
        public BatchSectionViewDatumView()
        {
            InitializeComponent();
        }

        /// <summary>
        /// The height panel is shown only for absolute stretch modes, since only those need a span
        /// supplied by the user. The IsLoaded and null guard covers checked events raised while the
        /// XAML is still loading, before the named controls exist.
        /// </summary>
        private void RadioGroup_StateChanged(object sender, RoutedEventArgs e)
        {
            if (!IsLoaded || PanelHeight == null) return;
            bool isAbs = RbAbsolute.IsChecked == true;
            bool isStretch = (RbStretch.IsChecked == true || RbStretchPinBottom.IsChecked == true);
            PanelHeight.Visibility = (isAbs && isStretch) ? Visibility.Visible : Visibility.Collapsed;
            ValidateInputs();
        }

        private void TxtValue_PreviewTextInput(object sender, System.Windows.Input.TextCompositionEventArgs e)
        {
            System.Windows.Controls.TextBox txt = sender as System.Windows.Controls.TextBox;
            if (txt == null) return;
            // Builds the text the box would hold after this keystroke by replacing the current
            // selection with the typed characters. For example, typing "5" over the selected "2"
            // in "12.3" gives "15.3".
            string proposedText = txt.Text.Remove(txt.SelectionStart, txt.SelectionLength).Insert(txt.SelectionStart, e.Text);
            // Allows an optional leading minus, digits, at most one dot, then digits. Partial
            // entries such as "-" or "." pass here so the user can keep typing, and ValidateInputs
            // rejects them.
            Regex regex = new Regex(@"^-?\d*\.?\d*$");
            e.Handled = !regex.IsMatch(proposedText);
        }

        private void TxtHeight_PreviewTextInput(object sender, System.Windows.Input.TextCompositionEventArgs e)
        {
            System.Windows.Controls.TextBox txt = sender as System.Windows.Controls.TextBox;
            if (txt == null) return;
            string proposedText = txt.Text.Remove(txt.SelectionStart, txt.SelectionLength).Insert(txt.SelectionStart, e.Text);
            // Same as the value filter but without a minus sign, because a height cannot be
            // negative.
            Regex regex = new Regex(@"^\d*\.?\d*$");
            e.Handled = !regex.IsMatch(proposedText);
        }

        private void Input_TextChanged(object sender, System.Windows.Controls.TextChangedEventArgs e)
        {
            ValidateInputs();
        }

        private void ValidateInputs()
        {
            // Can run from TextChanged or a radio change before the window has loaded, when some
            // named controls may still be null.
            if (!IsLoaded || BtnApply == null || TxtValue == null || TxtHeight == null) return;
            var converter = new System.Windows.Media.BrushConverter();
            var errorBrush = (System.Windows.Media.Brush)converter.ConvertFromString("#EF5350");

            // Validate primary input
            bool isValidVal = double.TryParse(TxtValue.Text, NumberStyles.Float, CultureInfo.InvariantCulture, out _) && TxtValue.Text != "-" && TxtValue.Text != ".";
            if (!isValidVal || string.IsNullOrWhiteSpace(TxtValue.Text))
                TxtValue.BorderBrush = errorBrush;
            else
                TxtValue.ClearValue(System.Windows.Controls.Control.BorderBrushProperty);

            // Validate secondary input height if visible
            bool isValidHeight = true;
            if (PanelHeight.Visibility == Visibility.Visible)
            {
                // The height must also be strictly positive, so "0" is rejected even though it
                // parses. When the panel is hidden, the height stays valid and does not block
                // Apply.
                isValidHeight = double.TryParse(TxtHeight.Text, NumberStyles.Float, CultureInfo.InvariantCulture, out double valH) && valH > 0 && TxtHeight.Text != ".";
                if (!isValidHeight || string.IsNullOrWhiteSpace(TxtHeight.Text))
                    TxtHeight.BorderBrush = errorBrush;
                else
                    TxtHeight.ClearValue(System.Windows.Controls.Control.BorderBrushProperty);
            }

            BtnApply.IsEnabled = isValidVal && isValidHeight;
        }

        private void BtnApply_Click(object sender, RoutedEventArgs e)
        {
            if (!double.TryParse(TxtValue.Text, NumberStyles.Float, CultureInfo.InvariantCulture, out double val))
                return;

            // Stays 0 when the panel is hidden. That is harmless because the height is read only
            // in the absolute stretch modes, which are exactly when the panel is visible.
            double height = 0;
            if (PanelHeight.Visibility == Visibility.Visible)
            {
                if (!double.TryParse(TxtHeight.Text, NumberStyles.Float, CultureInfo.InvariantCulture, out height))
                    return;
            }

            bool isAbsolute = RbAbsolute.IsChecked == true;
            bool isMaintain = RbMaintain.IsChecked == true;
            bool isStretch = RbStretch.IsChecked == true;
            bool isStretchPinBottom = RbStretchPinBottom.IsChecked == true;
            Document doc = Autodesk.AutoCAD.ApplicationServices.Core.Application.DocumentManager.MdiActiveDocument;
            Editor ed = doc.Editor;
            Database db = doc.Database;

            // The window is hidden so the drawing can take the selection prompt. The finally block
            // shows and activates it again on every path, including a cancelled selection or an
            // empty result.
            Hide();
            try
            {
                PromptSelectionOptions pso = new PromptSelectionOptions();
                pso.MessageForAdding = "\nSelect Section Views to adjust: ";
                PromptSelectionResult psr = ed.GetSelection(pso);
                if (psr.Status != PromptStatus.OK) return;
            int updated = 0;
            using (doc.LockDocument())
            {
                using (Transaction tr = db.TransactionManager.StartTransaction())
                {
                    // A set, so an id picked twice is processed once. The class check works on the
                    // id without opening the object.
                    System.Collections.Generic.HashSet<ObjectId> svIds = new System.Collections.Generic.HashSet<ObjectId>();
                    RXClass svClass = RXObject.GetClass(typeof(SectionView));

                    foreach (ObjectId id in psr.Value.GetObjectIds())
                    {
                        if (id.ObjectClass.IsDerivedFrom(svClass))
                        {
                            svIds.Add(id);
                        }
                    }

                    if (svIds.Count == 0)
                    {
                        ed.WriteMessage("\n[Warning] No Section Views found in the selection.");
                        // Nothing has been modified yet, so leaving without Commit changes no
                        // section view.
                        return;
                    }

                    int total = svIds.Count;
                    ed.WriteMessage(string.Format("\n[BatchSectionView] Starting update for {0} Section Views. Please wait...", total));

                    foreach (ObjectId id in svIds)
                    {
                        // Opened for read first and upgraded to write only just before editing.
                        SectionView sv = tr.GetObject(id, OpenMode.ForRead) as SectionView;
                        if (sv != null)
                        {
                            try
                            {
                                // Disable automatic elevation to explicitly accept our calculated boundaries
                                sv.UpgradeOpen();
                                sv.IsElevationRangeAutomatic = false;

                                // The span is taken before any change, so absolute "maintain"
                                // keeps the view's original height.
                                double span = sv.ElevationMax - sv.ElevationMin;
                                double newMin = sv.ElevationMin;
                                double newMax = sv.ElevationMax;

                                // Relative modes add the value to the current limits. For example,
                                // with a range of 100–120 and a value of 2, maintain gives
                                // 102–122, stretch gives 102–120 (only the bottom moves), and
                                // stretch-pin-bottom gives 100–122 (only the top moves).
                                if (!isAbsolute)
                                {
                                    if (isMaintain)
                                    {
                                        newMin = sv.ElevationMin + val;
                                        newMax = sv.ElevationMax + val;
                                    }
                                    else if (isStretch)
                                    {
                                        newMin = sv.ElevationMin + val;
                                    }
                                    else if (isStretchPinBottom)
                                    {
                                        newMax = sv.ElevationMax + val;
                                    }
                                }
                                else
                                {
                                    // In absolute modes the value is an elevation. With a range of
                                    // 100–120, maintain at 130 gives 130–150, stretch at 150 with
                                    // height 30 gives 120–150 (the value is the top), and
                                    // stretch-pin-bottom at 90 with height 30 gives 90–120 (the
                                    // value is the bottom).
                                    if (isMaintain)
                                    {
                                        newMin = val;
                                        newMax = val + span;
                                    }
                                    else if (isStretch)
                                    {
                                        newMax = val;
                                        newMin = val - height;
                                    }
                                    else if (isStretchPinBottom)
                                    {
                                        newMin = val;
                                        newMax = val + height;
                                    }
                                }

                                // When the new bottom lies at or above the current top, the top is
                                // raised first so the range never has min at or above max in between.
                                // Otherwise the bottom is set first, which covers moves downward.
                                if (newMin >= sv.ElevationMax)
                                {
                                    // Example: from 100–120 to 130–150, the new bottom 130 is at
                                    // or above the current top 120, so the top goes to 150 before
                                    // the bottom goes to 130.
                                    sv.ElevationMax = newMax;
                                    sv.ElevationMin = newMin;
                                }
                                else
                                {
                                    sv.ElevationMin = newMin;
                                    sv.ElevationMax = newMax;
                                }
                                // Counts only views whose limits were set without an exception. A
                                // failure is reported below, and the loop moves on to the next
                                // view.
                                updated++;

                                // Progress is written every 50 views and after the last one.
                                // DoEvents processes pending window messages so these lines can
                                // appear during a long run.
                                if (updated % 50 == 0 || updated == total)
                                {
                                    ed.WriteMessage(string.Format("\n[Progress] Processed {0} of {1} Section Views...", updated, total));
                                    WinForms.Application.DoEvents();
                                }
                            }
                            catch (System.Exception ex)
                            {
                                ed.WriteMessage("\n[Error] Failed to update section view '" + sv.Name + "': " + ex.Message);
                            }
                        }
                    }
                    // One commit covers every view that was updated successfully.
                    tr.Commit();
                }
            }
            ed.WriteMessage(string.Format("\n[Success] Updated {0} Section View(s).", updated));
            }
            finally
            {
                Show();
                Activate();
            }
        }

        private void BtnCancel_Click(object sender, RoutedEventArgs e)
        {
            Close();
        }

        private void Header_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            // DragMove is called only while the left button is still down, which is the state it
            // requires.
            if (e.ButtonState == MouseButtonState.Pressed)
                DragMove();
        }
    }
}
