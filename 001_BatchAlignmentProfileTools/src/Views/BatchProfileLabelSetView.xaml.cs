/*
 * Lets the user pick a Civil 3D profile label set style, preview its items, and apply it to chosen
 * profiles by rebuilding label groups in every model-space profile view of each profile's
 * alignment. The constructor fills the combo box from the drawing's profile label set styles, and
 * the selection handler reads the chosen style's items into a preview grid. The apply button hides
 * the window and prompts for profile entities. Under one document lock and one transaction, it
 * then erases the existing label groups of each profile and creates new groups from the set's
 * items. Failures when reading or creating a single item are caught and ignored, so the remaining
 * items still go through.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using Autodesk.AutoCAD.ApplicationServices.Core;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.EditorInput;
using Autodesk.AutoCAD.Runtime;
using Autodesk.Civil.ApplicationServices;
using Autodesk.Civil.DatabaseServices;
using Autodesk.Civil.DatabaseServices.Styles;
using Application = Autodesk.AutoCAD.ApplicationServices.Core.Application;
using Exception = System.Exception;

namespace BatchAlignmentProfileTools.Views
{
    public partial class BatchProfileLabelSetView : Window
    {
        /// <summary>
        /// Combo box entry that pairs a label set style's name with its ObjectId; ToString returns
        /// Name, so the combo box displays the name.
        /// </summary>
        public class LabelSetWrapper
        {
            public string Name { get; set; } = string.Empty;
            public ObjectId Id { get; set; }
            public override string ToString() => Name;
        }

        /// <summary>
        /// One row of the preview grid; every value is text, so a value that cannot be read shows
        /// as "Unknown" or "-" instead.
        /// </summary>
        public class LabelSetItemPreview
        {
            public string Type { get; set; } = string.Empty;
            public string Style { get; set; } = string.Empty;
            public string Increment { get; set; } = string.Empty;
        }

        /// <summary>
        /// Loading runs at construction and reads MdiActiveDocument directly, so an active drawing
        /// must be open when the window is created.
        /// </summary>
        public BatchProfileLabelSetView()
        {
            InitializeComponent();
            LoadLabelSets();
        }

        /// <summary>
        /// Opens each profile label set style read-only and binds the resulting list. Setting
        /// SelectedIndex to 0 raises SelectionChanged, so the preview fills at once; with no styles
        /// the combo box and preview stay empty.
        /// </summary>
        private void LoadLabelSets()
        {
            var db = Application.DocumentManager.MdiActiveDocument.Database;
            var civilDoc = CivilApplication.ActiveDocument;

            List<LabelSetWrapper> sets = new List<LabelSetWrapper>();
            using (Transaction tr = db.TransactionManager.StartTransaction())
            {
                ProfileLabelSetStyleCollection styles = civilDoc.Styles.LabelSetStyles.ProfileLabelSetStyles;
                foreach (ObjectId id in styles)
                {
                    // The as-cast skips any id that does not open as a ProfileLabelSetStyle, so
                    // such ids never reach the list.
                    var style = tr.GetObject(id, OpenMode.ForRead) as ProfileLabelSetStyle;
                    if (style != null)
                    {
                        sets.Add(new LabelSetWrapper { Name = style.Name, Id = id });
                    }
                }
                tr.Commit();
            }

            CmbLabelSets.ItemsSource = sets;
            if (sets.Count > 0)
            {
                CmbLabelSets.SelectedIndex = 0;
            }
        }

        /// <summary>
        /// Rebuilds the preview from scratch on every change. If SelectedItem is not a
        /// LabelSetWrapper, the grid keeps its previous rows.
        /// </summary>
        private void CmbLabelSets_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            if (CmbLabelSets.SelectedItem is LabelSetWrapper selected)
            {
                var itemsPreview = new List<LabelSetItemPreview>();

                using (Transaction tr = Application.DocumentManager.MdiActiveDocument.Database.TransactionManager.StartTransaction())
                {
                    var setStyle = tr.GetObject(selected.Id, OpenMode.ForRead) as ProfileLabelSetStyle;
                    if (setStyle != null)
                    {
                        int count = setStyle.Count;
                        for (int i = 0; i < count; i++)
                        {
                            ProfileLabelSetItem item = setStyle[i];
                            
                            // Defaults that stay in place whenever the matching read below fails
                            // or finds nothing.
                            string type = "Unknown";
                            string styleName = "Unknown";
                            string increment = "-";

                            if (item != null)
                            {
                                // Each property read has its own try, so one failing read does not
                                // lose the others for the same row.
                                try 
                                {
                                    type = item.LabelStyleType.ToString();
                                } 
                                catch 
                                {
                                }

                                try
                                {
                                    ObjectId styleId = item.LabelStyleId;
                                    if (!styleId.IsNull)
                                    {
                                        var lStyle = tr.GetObject(styleId, OpenMode.ForRead) as LabelStyle;
                                        if (lStyle != null)
                                        {
                                            styleName = lStyle.Name;
                                        }
                                    }
                                }
                                catch { }

                                try
                                {
                                    // Increment is read by reflection, so item types without a
                                    // public Increment property keep "-"; a value of 25 is shown
                                    // as "25.00".
                                    var incProp = item.GetType().GetProperty("Increment");
                                    if (incProp != null)
                                    {
                                        var incVal = incProp.GetValue(item);
                                        if (incVal != null)
                                        {
                                            increment = Convert.ToDouble(incVal).ToString("F2");
                                        }
                                    }
                                }
                                catch { }
                            }

                            itemsPreview.Add(new LabelSetItemPreview
                            {
                                Type = type,
                                Style = styleName,
                                Increment = increment
                            });
                        }
                    }
                    tr.Commit();
                }
                DgPreview.ItemsSource = itemsPreview;
            }
        }

        /// <summary>
        /// Works only on the item selected in the combo box. The whole apply runs while the window
        /// is hidden, and the finally block brings it back.
        /// </summary>
        private void BtnSelectAndApply_Click(object sender, RoutedEventArgs e)
        {
            if (!(CmbLabelSets.SelectedItem is LabelSetWrapper selectedSet))
            {
                MessageBox.Show("Please select a Label Set first.", "Warning", MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }

            var doc = Application.DocumentManager.MdiActiveDocument;
            var ed = doc.Editor;
            var db = doc.Database;

            // The window is hidden so the user can pick in the drawing. The finally block shows
            // and activates it again, even if selection or apply throws.
            this.Hide();

            try
            {
                // Prompt selection
                var filter = new SelectionFilter(new[] { new TypedValue((int)DxfCode.Start, "AECC_PROFILE") });
                // AllowDuplicates is false, so picking the same profile twice does not add it
                // twice.
                var opts = new PromptSelectionOptions
                {
                    MessageForAdding = "\nSelect Profiles to apply '" + selectedSet.Name + "': ",
                    AllowDuplicates = false
                };

                var result = ed.GetSelection(opts, filter);
                // A cancelled prompt, a non-OK status or an empty selection all fall to the
                // "Selection canceled" message.
                if (result.Status == PromptStatus.OK && result.Value.Count > 0)
                {
                    int appliedCount = 0;
                    // Writing to the drawing from this window requires holding the document lock
                    // for the whole transaction.
                    using (doc.LockDocument())
                    {
                        using (var tr = db.TransactionManager.StartTransaction())
                        {
                            var setStyle = tr.GetObject(selectedSet.Id, OpenMode.ForRead) as ProfileLabelSetStyle;
                            // If the style no longer opens, the method returns without committing
                            // and without writing a message; the finally block still re-shows the
                            // window.
                            if (setStyle == null) return;

                            foreach (SelectedObject selObj in result.Value)
                            {
                                var profile = tr.GetObject(selObj.ObjectId, OpenMode.ForWrite) as Profile;
                                if (profile == null) continue;

                                // Existing groups are erased first, so running the apply again
                                // replaces labels instead of stacking new ones on old ones.
                                // Clearing and creation both cover every profile view of the
                                // alignment.
                                ClearAllLabelsForProfile(tr, db, profile);

                                // A profile whose alignment has no profile view in model space
                                // gets no groups, but it still counts toward appliedCount.
                                var pvIds = GetProfileViewsForAlignment(tr, db, profile.AlignmentId);
                                foreach (ObjectId pvId in pvIds)
                                {
                                    ApplyProfileSetItems(tr, pvId, selObj.ObjectId, setStyle);
                                }
                                profile.RecordGraphicsModified(true);
                                appliedCount++;
                            }
                            // One commit covers all profiles. An exception before this point
                            // disposes the transaction uncommitted, so none of the erasures or
                            // creations are kept.
                            tr.Commit();
                        }
                    }
                    ed.WriteMessage($"\n[BatchApplyLabelSets] Successfully applied to {appliedCount} profile(s).");
                }
                else
                {
                    ed.WriteMessage("\n[BatchApplyLabelSets] Selection canceled.");
                }
            }
            finally
            {
                this.Show();
                this.Activate();
            }
        }

        private void BtnCancel_Click(object sender, RoutedEventArgs e)
        {
            Close();
        }

        /// <summary>
        /// Walks the set's items from last to first and creates one label group per item in the
        /// given profile view. Items with no label style id are skipped, and any exception while
        /// creating or configuring a group skips only that item.
        /// </summary>
        private void ApplyProfileSetItems(Transaction tr, ObjectId pvId, ObjectId profileId, ProfileLabelSetStyle setStyle)
        {
            int count = setStyle.Count;
            for (int i = count - 1; i >= 0; i--)
            {
                ProfileLabelSetItem item = setStyle[i];
                if (item == null) continue;

                ObjectId labelStyleId = item.LabelStyleId;
                if (labelStyleId.IsNull) continue;

                // Read Increment safely via Reflection
                double increment = 0.0;
                // If Increment is missing or unreadable, increment stays 0.0, which selects the
                // default intervals below.
                try
                {
                    var incProp = item.GetType().GetProperty("Increment");
                    if (incProp != null)
                    {
                        var incVal = incProp.GetValue(item);
                        if (incVal != null)
                        {
                            increment = Convert.ToDouble(incVal);
                        }
                    }
                }
                catch (Exception) { }

                // Detect Type
                string typeStr = item.LabelStyleType.ToString();

                ObjectId targetGroupId = ObjectId.Null;

                // The branches are tested in order and the first substring match wins. A type
                // string that matches none leaves targetGroupId null, so the item adds nothing. As
                // a worked case, an increment of 0 gives a minor interval of 10.0 and a major
                // interval of 20.0, while an increment of 5 is used as-is.
                try
                {
                    // Create based on type
                    if (typeStr.Contains("Minor"))
                    {
                        targetGroupId = ProfileStationLabelGroup.Create(pvId, profileId, labelStyleId, increment > 0 ? increment : 10.0);
                    }
                    else if (typeStr.Contains("Major") || typeStr == "ProfileStationLabelGroup")
                    {
                        targetGroupId = ProfileStationLabelGroup.CreateMajor(pvId, profileId, labelStyleId, increment > 0 ? increment : 20.0);
                    }
                    else if (typeStr.Contains("HorizontalGeometry"))
                    {
                        targetGroupId = ProfileHorizontalGeometryPointLabelGroup.Create(pvId, profileId, labelStyleId);
                    }
                    else if (typeStr.Contains("Line"))
                    {
                        targetGroupId = ProfileLineLabelGroup.Create(pvId, profileId, labelStyleId);
                    }
                    else if (typeStr.Contains("SagCurve"))
                    {
                        targetGroupId = ProfileSagCurveLabelGroup.Create(pvId, profileId, labelStyleId);
                    }
                    else if (typeStr.Contains("CrestCurve"))
                    {
                        targetGroupId = ProfileCrestCurveLabelGroup.Create(pvId, profileId, labelStyleId);
                    }
                    else if (typeStr.Contains("GradeBreak"))
                    {
                        targetGroupId = ProfilePVILabelGroup.Create(pvId, profileId, labelStyleId);
                    }

                    // Only a newly created group is opened for write to receive the settings
                    // copied from the item.
                    if (!targetGroupId.IsNull)
                    {
                        var createdGroup = tr.GetObject(targetGroupId, OpenMode.ForWrite) as ProfileLabelGroup;
                        
                        if (createdGroup != null)
                        {
                            // Copy anchors
                            try
                            {
                                // The anchor copy has its own try, so a failure here still lets
                                // the geometry-point and property copies run.
                                createdGroup.DefaultDimensionAnchorOption = item.DimensionAnchorOption;
                                createdGroup.DefaultDimensionAnchorValue = item.DimensionAnchorValue;
                            }
                            catch (Exception) { }

                            // HGP specific setup
                            if (createdGroup is ProfileHorizontalGeometryPointLabelGroup hgLabelGrp)
                            {
                                try
                                {
                                    var hgPoints = hgLabelGrp.GetGeometryPointsOptions();
                                    var sourcePoints = item.GetLabeledAlignmentGeometryPoints();
                                    // Every point is cleared first, so afterwards only the points
                                    // the source item marks as selected remain selected. The
                                    // edited options are then written back with
                                    // SetGeometryPointsOptions.
                                    hgPoints.UnSelectAll();
                                    foreach (var kvp in sourcePoints)
                                    {
                                        hgPoints[kvp.Key].Selected = kvp.Value;
                                    }
                                    hgLabelGrp.SetGeometryPointsOptions(hgPoints);
                                }
                                catch (Exception) { }
                            }

                            // Set general properties
                            TransferLabelSetProperties(item, createdGroup);
                        }
                    }
                }
                catch (Exception) { }
            }
        }

        /// <summary>
        /// Copies four named properties by reflection. A property is copied only when the source
        /// has it and the target has a writable property of the same name. Each property has its
        /// own try, so a type mismatch or a setter error skips just that property.
        /// </summary>
        private void TransferLabelSetProperties(ProfileLabelSetItem sourceItem, ProfileLabelGroup targetGroup)
        {
            Type tSource = sourceItem.GetType();
            Type tTarget = targetGroup.GetType();

            string[] propsToCopy = new string[] { "Weeding", "StaggerLabel", "StaggerLine1Height", "StaggerLine2Height" };

            foreach (var propName in propsToCopy)
            {
                try
                {
                    var pSource = tSource.GetProperty(propName);
                    var pTarget = tTarget.GetProperty(propName);

                    if (pSource != null && pTarget != null && pTarget.CanWrite)
                    {
                        pTarget.SetValue(targetGroup, pSource.GetValue(sourceItem));
                    }
                }
                catch (Exception) { }
            }
        }

        /// <summary>
        /// Erases every label group of the listed classes that belongs to this profile in each
        /// profile view of its alignment. Each lookup and each erase has its own try, so one
        /// failure does not stop the rest.
        /// </summary>
        private void ClearAllLabelsForProfile(Transaction tr, Database db, Profile targetProfile)
        {
            var pvIds = GetProfileViewsForAlignment(tr, db, targetProfile.AlignmentId);
            // Label groups of any class not in this array survive the clearing step.
            Type[] groupTypes = new Type[]
            {
                typeof(ProfileStationLabelGroup),
                typeof(ProfileMinorStationLabelGroup),
                typeof(ProfileHorizontalGeometryPointLabelGroup),
                typeof(ProfileLineLabelGroup),
                typeof(ProfileSagCurveLabelGroup),
                typeof(ProfileCrestCurveLabelGroup),
                typeof(ProfilePVILabelGroup)
            };

            foreach (ObjectId pvId in pvIds)
            {
                foreach (Type type in groupTypes)
                {
                    try
                    {
                        var availableIds = ProfileLabelGroup.GetAvailableLabelGroupIds(RXObject.GetClass(type), targetProfile.ObjectId, pvId, true);
                        foreach (ObjectId id in availableIds)
                        {
                            try
                            {
                                var ent = tr.GetObject(id, OpenMode.ForWrite) as Autodesk.AutoCAD.DatabaseServices.Entity;
                                if (ent != null)
                                {
                                    ent.Erase();
                                }
                            }
                            catch { }
                        }
                    }
                    catch { }
                }
            }
        }

        /// <summary>
        /// Scans only the model-space block table record. Each entry's ObjectClass is checked
        /// before it is opened, so entities that are not profile views are never opened. The method
        /// returns an empty list if the block table or model space cannot be opened.
        /// </summary>
        private List<ObjectId> GetProfileViewsForAlignment(Transaction tr, Database db, ObjectId alignmentId)
        {
            List<ObjectId> pvIds = new List<ObjectId>();
            var bt = tr.GetObject(db.BlockTableId, OpenMode.ForRead) as BlockTable;
            if (bt == null) return pvIds;
            var ms = tr.GetObject(bt[BlockTableRecord.ModelSpace], OpenMode.ForRead) as BlockTableRecord;
            if (ms == null) return pvIds;
            RXClass pvClass = RXObject.GetClass(typeof(ProfileView));
            foreach (ObjectId id in ms)
            {
                if (id.ObjectClass.IsDerivedFrom(pvClass))
                {
                    var pv = tr.GetObject(id, OpenMode.ForRead) as ProfileView;
                    if (pv != null && pv.AlignmentId == alignmentId)
                    {
                        pvIds.Add(id);
                    }
                }
            }
            return pvIds;
        }

        /// <summary>
        /// Lets the window be dragged by its header while the left button is held.
        /// </summary>
        private void Header_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            if (e.ButtonState == MouseButtonState.Pressed)
                DragMove();
        }
    }
}
