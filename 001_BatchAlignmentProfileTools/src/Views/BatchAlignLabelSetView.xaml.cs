/*
 * A WPF dialog that lists the drawing's alignment label set styles in a combo box, previews the
 * items of the chosen set in a grid, and applies that set to alignments the user picks in the
 * drawing. The constructor fills the combo box and selects the first entry, and that selection
 * fills the preview grid. Applying hides the dialog during the prompt, then, under a document
 * lock, erases each picked alignment's existing label groups before importing the set. The dialog
 * is shown again whether or not the work succeeds. Each step reads or writes the database through
 * its own short transaction, which it commits.
 */
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.EditorInput;
using Autodesk.Civil.ApplicationServices;
using Autodesk.Civil.DatabaseServices;
using Autodesk.Civil.DatabaseServices.Styles;
using System;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using Application = Autodesk.AutoCAD.ApplicationServices.Core.Application;

namespace BatchAlignmentProfileTools.Views
{
    public partial class BatchAlignLabelSetView : Window
    {
        public BatchAlignLabelSetView()
        {
            InitializeComponent();
            LoadLabelSets();
        }
        
        private void LoadLabelSets()
        {
            Database db = Application.DocumentManager.MdiActiveDocument.Database;
            CivilDocument doc = CivilApplication.ActiveDocument;
            List<LabelSetWrapper> wrappers = new List<LabelSetWrapper>();
            
            using (Transaction tr = db.TransactionManager.StartTransaction())
            {
                
                // Only objects that cast to AlignmentLabelSetStyle are listed; any other id in the
                // collection is skipped silently.
                foreach (ObjectId id in doc.Styles.LabelSetStyles.AlignmentLabelSetStyles)
                {
                    var obj = tr.GetObject(id, OpenMode.ForRead) as AlignmentLabelSetStyle;
                    if (obj != null)
                    {
                        wrappers.Add(new LabelSetWrapper { Name = obj.Name, Id = id });
                    }
                }
                tr.Commit();
            }
            
            CmbLabelSets.ItemsSource = wrappers;
            // Setting SelectedIndex raises SelectionChanged, so the preview for the first set is
            // filled without a separate call; with no sets the grid stays empty.
            if (wrappers.Count > 0) CmbLabelSets.SelectedIndex = 0;
        }
        
        private void CmbLabelSets_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            // The pattern match fails on a null selection, so clearing the combo box leaves the
            // previous preview in place.
            if (CmbLabelSets.SelectedItem is LabelSetWrapper selected)
            {
                var preview = new List<LabelSetItemPreview>();
                using (Transaction tr = Application.DocumentManager.MdiActiveDocument.Database.TransactionManager.StartTransaction())
                {
                    var style = tr.GetObject(selected.Id, OpenMode.ForRead) as AlignmentLabelSetStyle;
                    if (style != null)
                    {
                        int count = style.Count;
                        for (int i = 0; i < count; i++)
                        {
                            var item = style[i];
                            // These placeholders stay when an item is null or a read throws; each
                            // property is read in its own try block so that one failure doesn't
                            // blank the others.
                            string type = "Unknown";
                            string styleName = "Unknown";
                            string increment = "-";
                            
                            if (item != null)
                            {
                                try 
                                { 
                                    type = item.LabelStyleType.ToString(); 
                                } 
                                catch {}
                                
                                try 
                                { 
                                    var lsId = item.LabelStyleId;
                                    if (!lsId.IsNull)
                                    {
                                        // The label style id is resolved in the same transaction
                                        // so the grid shows the style's name rather than its id.
                                        var labelStyle = tr.GetObject(lsId, OpenMode.ForRead) as Autodesk.Civil.DatabaseServices.Styles.LabelStyle;
                                        if (labelStyle != null) styleName = labelStyle.Name; 
                                    }
                                } 
                                catch {}
                                
                                try
                                {
                                    // Increment is found by reflection on the item's runtime type,
                                    // so items without such a property keep the dash; a value of
                                    // 25 displays as "25.00".
                                    var incProp = item.GetType().GetProperty("Increment");
                                    if (incProp != null)
                                    {
                                        object val = incProp.GetValue(item);
                                        if (val != null) increment = Convert.ToDouble(val).ToString("F2");
                                    }
                                }
                                catch {}
                            }
                            
                            // A row is added even for a null item, so the grid has one row per
                            // item in the set.
                            preview.Add(new LabelSetItemPreview { Type = type, Style = styleName, Increment = increment });
                        }
                    }
                    tr.Commit();
                }
                DgPreview.ItemsSource = preview;
            }
        }
        
        private void BtnSelectAndApply_Click(object sender, RoutedEventArgs e)
        {
            if (!(CmbLabelSets.SelectedItem is LabelSetWrapper selected))
            {
                MessageBox.Show("Please select a Label Set first.", "Warning", MessageBoxButton.OK, MessageBoxImage.Exclamation);
                return;
            }
            
            Document doc = Application.DocumentManager.MdiActiveDocument;
            Editor ed = doc.Editor;
            
            // Hiding lets the user pick objects in the drawing; the finally block brings the
            // dialog back even if selection or apply throws.
            this.Hide();
            try
            {
                // Select existing alignments (without the lock, to allow navigation)
                SelectionFilter filter = new SelectionFilter(new[] { new TypedValue((int)DxfCode.Start, "AECC_ALIGNMENT") });
                // The DXF start-name filter limits the pick to alignment entities, and
                // AllowDuplicates false keeps one alignment from entering the set twice.
                var opts = new PromptSelectionOptions
                {
                    MessageForAdding = "\nSelect Alignments to apply '" + selected.Name + "': ",
                    AllowDuplicates = false
                };
                
                var res = ed.GetSelection(opts, filter);
                // A cancelled or empty selection falls through to the cancel message.
                if (res.Status == PromptStatus.OK && res.Value.Count > 0)
                {
                    int count = 0;
                    // The lock is taken only after the prompt returns and covers just the write
                    // transaction.
                    using (doc.LockDocument())
                    {
                        using (Transaction tr = doc.Database.TransactionManager.StartTransaction())
                        {
                            foreach (ObjectId id in res.Value.GetObjectIds())
                            {
                                try
                                {
                                    // An exception for one alignment is swallowed by the catch
                                    // below, so the rest are still processed and that alignment is
                                    // not counted.
                                    var al = tr.GetObject(id, OpenMode.ForWrite) as Autodesk.Civil.DatabaseServices.Alignment;
                                    if (al != null)
                                    {
                                        // Fully clear existing Alignment Labels (station, curve, spiral, etc)
                                        var existingLabels = al.GetAlignmentLabelGroupIds();
                                        // Old labels are erased before ImportLabelSet so the set
                                        // replaces them rather than adding to them; a label that
                                        // fails to erase is skipped and stays.
                                        foreach (ObjectId labelId in existingLabels)
                                        {
                                            try 
                                            { 
                                                var entity = tr.GetObject(labelId, OpenMode.ForWrite) as Autodesk.AutoCAD.DatabaseServices.Entity;
                                                entity?.Erase(); 
                                            } 
                                            catch {}
                                        }

                                        al.ImportLabelSet(selected.Id);
                                        // Marks the alignment's graphics as changed so the new
                                        // labels are redrawn.
                                        al.RecordGraphicsModified(true);
                                        count++;
                                    }
                                }
                                catch { }
                            }
                            // One commit covers every alignment; if it throws, the message below
                            // is never written, though the dialog still reappears.
                            tr.Commit();
                        }
                    }
                    ed.WriteMessage($"\n[BatchApplyLabelSets] Successfully applied to {count} alignment(s).");
                }
                else
                {
                    ed.WriteMessage("\n[BatchApplyLabelSets] Selection canceled.");
                }
            }
            finally
            {
                this.Show();
                // Activate brings the restored dialog back to the front after the drawing had
                // focus.
                this.Activate();
            }
        }
        
        private void BtnCancel_Click(object sender, RoutedEventArgs e)
        {
            this.Close();
        }
        
        private void Header_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            if (e.ButtonState == MouseButtonState.Pressed)
            {
                // DragMove throws unless the left button is down, hence the state check.
                this.DragMove();
            }
        }

        /// <summary>
        /// A combo box item that pairs a label set's name with its id; ToString supplies the text
        /// that is displayed.
        /// </summary>
        public class LabelSetWrapper
        {
            public string Name { get; set; } = string.Empty;
            public ObjectId Id { get; set; }
            public override string ToString() => Name;
        }
        
        /// <summary>
        /// One preview grid row per label set item, with every field held as text.
        /// </summary>
        public class LabelSetItemPreview
        {
            public string Type { get; set; } = string.Empty;
            public string Style { get; set; } = string.Empty;
            public string Increment { get; set; } = string.Empty;
        }
    }
}
