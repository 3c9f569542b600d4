/*
 * Builds and maintains a custom AutoCAD ribbon tab whose buttons either send a command name to the
 * active drawing or open a local help page or a web profile. Attach wires a ribbon-ready event, a
 * workspace-change event and a one-shot Idle handler. All of them end in EnsureRibbon, which adds
 * the tab only when no tab with the same id exists, so repeated triggers are harmless. Command
 * tooltips come from a catalog keyed by command name, with optional F1 help pointing into a help
 * file found relative to the assembly. Failures are caught and appended with a timestamp to a log
 * file in the temp folder instead of reaching AutoCAD.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Reflection;
using System.Runtime.CompilerServices;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.Windows;
using AcApp = Autodesk.AutoCAD.ApplicationServices.Core.Application;

namespace BatchAlignmentProfileTools.UI
{
    public static class SuiteRibbon
    {
        /// <summary>
        /// EnsureRibbon compares existing tab ids against this value, which is how it avoids adding
        /// a second copy of the tab.
        /// </summary>
        private const string TabId = "GR_CIVILTOOLS_TAB";
        private const string TabTitle = "GR Civil Tools";
        private const string LinkedInUrl = "https://profile.example/in/developer";
        /// <summary>
        /// A relative component path to a XAML resource dictionary in this assembly, loaded once by
        /// GetIcon.
        /// </summary>
        private const string IconDictionaryUri = "/BatchAlignmentProfileTools;component/Icons/Vector/RibbonIcons.xaml";

        /// <summary>
        /// Lazily filled by GetIcon on its first successful load and reused for every later icon
        /// lookup.
        /// </summary>
        private static ResourceDictionary? _iconDictionary;
        /// <summary>
        /// Latches after the first failed dictionary load, so later buttons return no icon
        /// immediately without retrying the load.
        /// </summary>
        private static bool _iconDictionaryLoadFailed;
        /// <summary>
        /// Set before Attach's try block runs, so a failed Attach still blocks any repeat until
        /// Detach clears it.
        /// </summary>
        private static bool _attached;
        /// <summary>
        /// True while an Idle handler is subscribed. It prevents a second subscription, and
        /// OnIdleRebuild and Detach clear it.
        /// </summary>
        private static bool _idleRebuildPending;
        /// <summary>
        /// Marks that the help file lookup has already run. A failed lookup is remembered too and
        /// leaves _helpFile null.
        /// </summary>
        private static bool _helpFileResolved;
        private static string? _helpFile;
        /// <summary>
        /// Holds the log label of the request that scheduled the pending Idle rebuild. Requests
        /// made while one is pending are dropped, so the first label wins.
        /// </summary>
        private static string _pendingIdleSource = "idle";
        /// <summary>
        /// Serializes appends, so two callers logging at once don't interleave or collide on the
        /// same file.
        /// </summary>
        private static readonly object _logLock = new object();

        /// <summary>
        /// Keys are command names, matched case-insensitively. AttachCommandToolTip reads Title and
        /// Summary for the tooltip and Details for its expanded part. A command with no entry here
        /// gets no tooltip.
        /// </summary>
        private static readonly Dictionary<string, ToolInfo> ToolCatalog = new Dictionary<string, ToolInfo>(StringComparer.OrdinalIgnoreCase)
        {
            ["BatchAlignments"] = new ToolInfo(
                "Batch Alignments",
                "Convert selected Lines, Polylines and Feature Lines into Civil 3D Alignments in one run.",
                "Select any mix of Lines, Polylines or Feature Lines in model space and convert them all into Civil 3D Alignments at once. Each alignment is named from your base name plus an auto-incrementing counter and assigned the chosen Site, Alignment Style and Label Set. Optionally insert curves at PI points with a given radius, and erase the source entities after conversion."),
            ["BatchAddAlignLabelSet"] = new ToolInfo(
                "Add Alignment Labels",
                "Apply one Alignment Label Set to many alignments at once.",
                "Pick an Alignment Label Set (with a live preview of its label types), then select any number of alignments in model space. Existing alignment label groups are removed and the chosen set is imported onto every selected alignment — one click instead of editing each alignment's label properties individually."),
            ["BatchProfileViews"] = new ToolInfo(
                "Create Profile Views",
                "Create Profile Views for many alignments — interactively or on an automatic grid.",
                "Check the alignments to process, choose a Profile View Style and Band Set, and place the views either one-by-one (interactive) or as a clean grid from a single start point with X/Y spacing and a column limit. Checked surfaces are sampled into every view, and the surface profiles are mapped onto the data band Profile1/Profile2 slots automatically."),
            ["BatchAddSurfaceProfiles"] = new ToolInfo(
                "Add Surface Profiles",
                "Sample surface profiles (centerline + offsets) into existing Profile Views.",
                "Select existing Profile Views, check the surfaces to sample, and optionally enter comma-separated offsets (e.g. -5, 0, 5) to cut left / centerline / right profiles in one pass. Per-surface profile styles and label sets are applied, with separate styles available for left and right offsets. Existing EG surface profiles can be overwritten safely — design profiles are never touched."),
            ["BatchAddProfileLabelSet"] = new ToolInfo(
                "Add Profile Labels",
                "Apply one Profile Label Set to many profiles at once.",
                "Pick a Profile Label Set (with a preview of its label types), then select the profiles to standardize. Existing profile labels are removed and new label groups (major/minor stations, grade breaks, …) are created from the chosen set on every selected profile."),
            ["AdjustSectionViewDatum"] = new ToolInfo(
                "Adjust Section View Datum",
                "Batch-adjust the elevation range (datum) of selected Section Views.",
                "Shift or stretch the elevation range of many Section Views in one operation. Choose Relative or Absolute adjustment and one of three modes — Maintain Height (shift min and max together), Stretch Pin Top or Stretch Pin Bottom. The views' elevation ranges are switched to manual and updated safely in bulk."),
            ["MoveSampleLinesForward"] = new ToolInfo(
                "Move Sample Lines",
                "Shift selected Sample Lines along their alignment by an exact distance.",
                "A fast command-line utility: enter the shift distance — or use the Measure option to pick it from alignment stations with a live tracking jig — then select the Sample Lines and choose Forward or Backward. Every line's station is recalculated and validated against the alignment limits."),
            ["BatchExtractPolyline"] = new ToolInfo(
                "Extract Polylines",
                "Extract Alignments, Profiles and Sections into plain AutoCAD polylines.",
                "Pick Civil 3D Alignments, Profiles or Sections in a continuous loop and extract each one to clean polylines in Model Space. Comma-separated offsets generate parallel copies, each with its own layer and color; a tessellation interval (0.1–1.0) controls curve fidelity for alignments and profiles. Ideal for GIS export, structural detailing and BIM coordination."),
            ["BatchIfcManager"] = new ToolInfo(
                "IFC Manager",
                "Open the IFC Manager palette — the list of IFC models used for slicing.",
                "Dockable palette where you add or remove the IFC files that take part in slicing. Model geometry is cached after the first run, so repeated slicing of the same model is fast. The geometry engine ships with the product — no Python installation or extra setup is required."),
            ["BatchIfcProjection"] = new ToolInfo(
                "IFC Projection",
                "Open the IFC Projection palette — slice IFC models into Section/Profile Views.",
                "Choose Section View or Profile View drafting, pick the target views and drafting options, then Generate. The referenced IFC models are sliced against each view's plane and the intersection contours are drawn as polylines inside the view. Re-running updates the previous results in place instead of duplicating them."),
            ["BatchIfcSlicer"] = new ToolInfo(
                "IFC Slicer",
                "Open the complete IFC workspace (Manager + Projection palettes).",
                "Convenience launcher that opens both IFC palettes together: the Manager for the model list and the Projection palette for drafting options and generation — everything needed for an IFC slicing session in one step. Typed on the command line; it has no ribbon button."),
            ["ShowBatchAbout"] = new ToolInfo(
                "About",
                "Version, licence status and contact information for the CivilBatch Suite.",
                "Shows the toolkit version and the developer contact options — copy the support email to the clipboard or open the developer's LinkedIn profile — plus the License tab with your current licence status. Available without a license."),
            ["GR_CBSL_CheckUpdates"] = new ToolInfo(
                "Check for Updates",
                "Check whether a newer version of the CivilBatch Suite is available.",
                "Asks the ObvaRia version feed whether a newer release exists and reports the answer, with what is new in it. The same check also runs quietly in the background at most once a day; this button forces it now. It never installs anything by itself, and it always answers — including when the feed cannot be reached.")
        };

        /// <summary>
        /// If GetTempPath throws, only the bare file name is returned, and it then resolves against
        /// the process's current directory.
        /// </summary>
        public static string LogPath
        {
            get
            {
                try
                {
                    return Path.Combine(Path.GetTempPath(), "SelvaTor.log");
                }
                catch (Exception)
                {
                    return "SelvaTor.log";
                }
            }
        }

        /// <summary>
        /// Each line looks like "2024-01-05 09:30:12.345  message". Every exception is swallowed,
        /// so logging can be called from inside catch blocks without throwing again.
        /// </summary>
        public static void WriteLog(string message)
        {
            try
            {
                lock (_logLock)
                {
                    File.AppendAllText(LogPath, DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss.fff") + "  " + message + Environment.NewLine);
                }
            }
            catch (Exception)
            {
            }
        }

        /// <summary>
        /// Produces the outer type and message, then one indented "Inner -&gt;" line per nested
        /// exception down the chain, then the stack trace. If building that text fails, it falls
        /// back to the bare message.
        /// </summary>
        private static string Describe(Exception ex)
        {
            try
            {
                string text = ex.GetType().FullName + ": " + ex.Message;
                for (Exception? inner = ex.InnerException; inner != null; inner = inner.InnerException)
                {
                    text += Environment.NewLine + "    Inner -> " + inner.GetType().FullName + ": " + inner.Message;
                }
                text += Environment.NewLine + (ex.StackTrace ?? "(no stack trace)");
                return text;
            }
            catch (Exception)
            {
                return ex.Message;
            }
        }

        /// <summary>
        /// Each probe has its own try, so a failing one leaves just its own field as "?". With
        /// nothing available the result is "[acad=? adwindows=? ribbonNull=?]". ribbonNull shows
        /// whether the ribbon existed when the failure was logged.
        /// </summary>
        private static string VersionStamp()
        {
            try
            {
                string acadVersion = "?";
                try
                {
                    acadVersion = AcApp.Version.ToString();
                }
                catch (Exception)
                {
                }

                string adWindowsVersion = "?";
                try
                {
                    adWindowsVersion = typeof(ComponentManager).Assembly.GetName().Version?.ToString() ?? "?";
                }
                catch (Exception)
                {
                }

                string ribbonNull = "?";
                try
                {
                    ribbonNull = (ComponentManager.Ribbon == null).ToString();
                }
                catch (Exception)
                {
                }

                return "[acad=" + acadVersion + " adwindows=" + adWindowsVersion + " ribbonNull=" + ribbonNull + "]";
            }
            catch (Exception)
            {
                return "[version-unavailable]";
            }
        }

        /// <summary>
        /// Setup runs once until Detach. An Idle rebuild is always queued as a fallback. The tab is
        /// built right away if the ribbon exists; otherwise the code waits for ItemInitialized.
        /// Both paths may end up calling EnsureRibbon, which is safe because of its tab-id check.
        /// </summary>
        public static void Attach()
        {
            if (_attached)
                return;
            _attached = true;

            try
            {
                ScheduleIdleRebuild("startup-idle");
                if (ComponentManager.Ribbon != null)
                    EnsureRibbon("immediate");
                else
                    ComponentManager.ItemInitialized += OnItemInitialized;

                AcApp.SystemVariableChanged += OnSystemVariableChanged;
            }
            catch (Exception ex)
            {
                WriteLog("Attach() FAILED " + VersionStamp() + ": " + Describe(ex));
            }
        }

        /// <summary>
        /// Removes all three subscriptions and resets both flags, so a later Attach starts clean.
        /// The tab already added stays on the ribbon.
        /// </summary>
        public static void Detach()
        {
            try
            {
                ComponentManager.ItemInitialized -= OnItemInitialized;
                AcApp.SystemVariableChanged -= OnSystemVariableChanged;
                // Clearing the pending flag together with this unsubscribe keeps the two in step.
                // Otherwise ScheduleIdleRebuild would keep seeing a pending rebuild that can never
                // run.
                AcApp.Idle -= OnIdleRebuild;
                _idleRebuildPending = false;
                _attached = false;
            }
            catch (Exception ex)
            {
                WriteLog("Detach() FAILED " + VersionStamp() + ": " + Describe(ex));
            }
        }

        /// <summary>
        /// Coalesces requests into a single Idle subscription. For example, "startup-idle" followed
        /// by "workspace-switch" before AutoCAD goes idle produces one rebuild, logged as
        /// "startup-idle".
        /// </summary>
        private static void ScheduleIdleRebuild(string source)
        {
            try
            {
                if (_idleRebuildPending)
                    return;
                _idleRebuildPending = true;
                _pendingIdleSource = source;
                AcApp.Idle += OnIdleRebuild;
            }
            catch (Exception ex)
            {
                WriteLog("ScheduleIdleRebuild('" + source + "') FAILED " + VersionStamp() + ": " + Describe(ex));
            }
        }

        /// <summary>
        /// This can fire for many items before the ribbon exists. It only acts once Ribbon is
        /// non-null, then unsubscribes itself so the build runs a single time from this path.
        /// </summary>
        private static void OnItemInitialized(object? sender, RibbonItemEventArgs e)
        {
            try
            {
                if (ComponentManager.Ribbon == null)
                    return;
                ComponentManager.ItemInitialized -= OnItemInitialized;
                EnsureRibbon("item-initialized");
            }
            catch (Exception ex)
            {
                WriteLog("OnItemInitialized() FAILED " + VersionStamp() + ": " + Describe(ex));
            }
        }

        /// <summary>
        /// Only a change of WSCURRENT, in any letter case, triggers anything. It schedules a
        /// rebuild so the tab is added again if it is missing after the switch; if it is still
        /// present, EnsureRibbon returns early.
        /// </summary>
        private static void OnSystemVariableChanged(object? sender, SystemVariableChangedEventArgs e)
        {
            try
            {
                if (!string.Equals(e.Name, "WSCURRENT", StringComparison.OrdinalIgnoreCase))
                    return;
                ScheduleIdleRebuild("workspace-switch");
            }
            catch (Exception ex)
            {
                WriteLog("OnSystemVariableChanged() FAILED " + VersionStamp() + ": " + Describe(ex));
            }
        }

        /// <summary>
        /// The handler unsubscribes itself and clears the pending flag before building. That makes
        /// each scheduling one-shot, and it lets a later workspace switch schedule again even if
        /// this build fails.
        /// </summary>
        private static void OnIdleRebuild(object? sender, EventArgs e)
        {
            try
            {
                AcApp.Idle -= OnIdleRebuild;
                _idleRebuildPending = false;
                EnsureRibbon(_pendingIdleSource);
            }
            catch (Exception ex)
            {
                WriteLog("OnIdleRebuild() FAILED " + VersionStamp() + ": " + Describe(ex));
            }
        }

        /// <summary>
        /// Public entry point; its failures are logged with the path label "direct".
        /// </summary>
        public static void EnsureRibbon()
        {
            EnsureRibbon("direct");
        }

        /// <summary>
        /// Returns quietly when no ribbon exists or the tab id is already present. All panels are
        /// built before the tab is added, so an exception partway through is only logged and no
        /// partly built tab appears.
        /// </summary>
        private static void EnsureRibbon(string buildPath)
        {
            try
            {
                RibbonControl ribbon = ComponentManager.Ribbon;
                if (ribbon == null)
                    return;

                // This scan is what keeps repeated calls from the immediate, item-initialized and
                // Idle paths from adding duplicate tabs.
                foreach (RibbonTab existing in ribbon.Tabs)
                {
                    if (existing.Id == TabId)
                        return;
                }

                var tab = new RibbonTab { Title = TabTitle, Id = TabId };

                tab.Panels.Add(BuildPanel("Alignments", "ALIGNMENTS",
                    CreateCommandButton("Batch\nAlignments", "BatchAlignments", "Img.Ribbon.BatchAlignments"),
                    CreateCommandButton("Add Alignment\nLabels", "BatchAddAlignLabelSet", "Img.Ribbon.BatchAddAlignLabelSet")));

                tab.Panels.Add(BuildPanel("Profiles", "PROFILES",
                    CreateCommandButton("Create Profile\nViews", "BatchProfileViews", "Img.Ribbon.BatchProfileViews"),
                    CreateCommandButton("Add Surface\nProfiles", "BatchAddSurfaceProfiles", "Img.Ribbon.BatchAddSurfaceProfiles"),
                    CreateCommandButton("Add Profile\nLabels", "BatchAddProfileLabelSet", "Img.Ribbon.BatchAddProfileLabelSet")));

                tab.Panels.Add(BuildPanel("Sections", "SECTIONS",
                    CreateCommandButton("Adjust Section\nView Datum", "AdjustSectionViewDatum", "Img.Ribbon.AdjustSectionViewDatum"),
                    CreateCommandButton("Move Sample\nLines", "MoveSampleLinesForward", "Img.Ribbon.MoveSampleLinesForward")));

                tab.Panels.Add(BuildPanel("Utilities", "UTILITIES",
                    CreateCommandButton("Extract\nPolylines", "BatchExtractPolyline", "Img.Ribbon.BatchExtractPolyline")));

                tab.Panels.Add(BuildPanel("IFC", "IFC",
                    CreateCommandButton("IFC\nManager", "BatchIfcManager", "Img.Ribbon.BatchIfcSlicer"),
                    CreateCommandButton("IFC\nProjection", "BatchIfcProjection", "Img.Ribbon.BatchIfcProjection")));

                // The Help and LinkedIn buttons run local actions, and the other two send commands
                // like every other panel.
                tab.Panels.Add(BuildPanel("About & Contact", "ABOUT",
                    CreateHelpButton(),
                    CreateCommandButton("About", "ShowBatchAbout", "Img.Ribbon.ShowBatchAbout"),
                    CreateCommandButton("Check for\nUpdates", "GR_CBSL_CheckUpdates", "Img.Ribbon.CheckForUpdates"),
                    CreateLinkedInButton()));

                ribbon.Tabs.Add(tab);
            }
            catch (Exception ex)
            {
                WriteLog("EnsureRibbon(path=" + buildPath + ") FAILED " + VersionStamp() + ": " + Describe(ex));
            }
        }

        /// <summary>
        /// Panel ids are "GR_PANEL_" plus the suffix, for example "GR_PANEL_ALIGNMENTS". Buttons
        /// appear in the order they are passed.
        /// </summary>
        private static RibbonPanel BuildPanel(string title, string idSuffix, params RibbonButton[] buttons)
        {
            var source = new RibbonPanelSource { Title = title, Id = "GR_PANEL_" + idSuffix };
            foreach (RibbonButton button in buttons)
                source.Items.Add(button);
            return new RibbonPanel { Source = source };
        }

        /// <summary>
        /// The button id is the command in upper case, for example "GR_BTN_BATCHALIGNMENTS". The
        /// click lambda captures this call's own command string, so each button sends its own
        /// command.
        /// </summary>
        private static RibbonButton CreateCommandButton(string text, string command, string iconKey)
        {
            RibbonButton button = CreateActionButton(text, "GR_BTN_" + command.ToUpperInvariant(), iconKey, () => ExecuteCommand(command));
            AttachCommandToolTip(button, command);
            return button;
        }

        /// <summary>
        /// Runs OpenLinkedIn directly instead of sending a command, and gets a plain tooltip with
        /// no F1 help.
        /// </summary>
        private static RibbonButton CreateLinkedInButton()
        {
            return CreateActionOnlyButton("LinkedIn", "GR_BTN_LINKEDIN", "Img.Btn.LinkedIn", "LinkedIn",
                "Open Alex Sample's LinkedIn profile in your browser.", OpenLinkedIn);
        }

        private static RibbonButton CreateHelpButton()
        {
            return CreateActionOnlyButton("Help", "GR_BTN_HELP", "Img.Ribbon.ShowBatchHelp", "Help",
                "Open the CivilBatch Suite help page (works offline) in your browser.", OpenHelpFile);
        }

        /// <summary>
        /// If the rich tooltip fails, the summary string is assigned as the tooltip instead. If
        /// that also fails, the button is still returned with no tooltip.
        /// </summary>
        private static RibbonButton CreateActionOnlyButton(string text, string id, string iconKey, string tooltipTitle, string summary, Action onClick)
        {
            RibbonButton button = CreateActionButton(text, id, iconKey, onClick);
            try
            {
                button.ToolTip = BuildSimpleToolTip(tooltipTitle, summary);
            }
            catch (Exception ex)
            {
                WriteLog("CreateActionOnlyButton('" + id + "'): tooltip FAILED " + VersionStamp() + ": " + Describe(ex));
                try
                {
                    button.ToolTip = summary;
                }
                catch (Exception)
                {
                }
            }
            return button;
        }

        /// <summary>
        /// NoInlining keeps this method compiled separately. A failure resolving the ribbon tooltip
        /// members therefore surfaces when it is called, inside the caller's try block, rather than
        /// when the caller is compiled.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        private static RibbonToolTip BuildSimpleToolTip(string title, string summary)
        {
            var tip = new RibbonToolTip();
            tip.Title = title;
            tip.Content = summary;
            tip.IsHelpEnabled = false;
            return tip;
        }

        /// <summary>
        /// Tooltips degrade in stages. The full tooltip gets F1 help if it can. If F1 setup fails,
        /// the tooltip is kept without help. If the tooltip itself can't be built, the catalog
        /// summary is assigned as plain text.
        /// </summary>
        private static void AttachCommandToolTip(RibbonButton button, string command)
        {
            if (!ToolCatalog.TryGetValue(command, out ToolInfo? info) || info == null)
            {
                WriteLog("AttachCommandToolTip('" + command + "'): no catalog entry — tooltip skipped");
                return;
            }

            RibbonToolTip? tip = null;
            try
            {
                tip = BuildCommandToolTip(info, command);
            }
            catch (Exception ex)
            {
                WriteLog("BuildCommandToolTip('" + command + "') FAILED " + VersionStamp() + ": " + Describe(ex));
            }

            if (tip != null)
            {
                try
                {
                    AttachF1Help(tip, command);
                }
                catch (Exception ex)
                {
                    WriteLog("AttachF1Help('" + command + "') FAILED " + VersionStamp() + ": " + Describe(ex));
                }
            }

            try
            {
                if (tip != null)
                    button.ToolTip = tip;
                else
                    button.ToolTip = info.Summary;
            }
            catch (Exception ex)
            {
                WriteLog("ToolTip assignment('" + command + "') FAILED " + VersionStamp() + ": " + Describe(ex));
            }
        }

        /// <summary>
        /// For BatchAlignments the content ends with "\n\nCommand: BATCHALIGNMENTS". The Details
        /// text goes into ExpandedContent, and Command carries the upper-case name.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        private static RibbonToolTip BuildCommandToolTip(ToolInfo info, string command)
        {
            var tip = new RibbonToolTip();
            tip.Title = info.Title;
            tip.Content = info.Summary + "\n\nCommand: " + command.ToUpperInvariant();
            tip.ExpandedContent = info.Details;
            tip.Command = command.ToUpperInvariant();
            return tip;
        }

        /// <summary>
        /// Help is switched on only when a help URI exists. Otherwise it is set off explicitly, so
        /// F1 has no target.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        private static void AttachF1Help(RibbonToolTip tip, string command)
        {
            Uri? helpUri = GetHelpUri(command);
            if (helpUri != null)
            {
                tip.IsHelpEnabled = true;
                tip.HelpSource = helpUri;
                return;
            }
            tip.IsHelpEnabled = false;
        }

        /// <summary>
        /// Looks one folder above the assembly's folder: an assembly in X\bin gives
        /// X\Resources\help.html. The flag is set before the lookup, so a missing file, an empty
        /// directory or an exception still leaves the result null for the rest of the session.
        /// </summary>
        private static string? ResolveHelpFile()
        {
            try
            {
                if (!_helpFileResolved)
                {
                    _helpFileResolved = true;
                    string? assemblyDir = Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location);
                    if (!string.IsNullOrEmpty(assemblyDir))
                    {
                        string candidate = Path.GetFullPath(Path.Combine(assemblyDir, "..", "Resources", "help.html"));
                        if (File.Exists(candidate))
                            _helpFile = candidate;
                        else
                            WriteLog("Help file not found at '" + candidate + "' — F1 help and the Help button are disabled (expected when NETLOADing from bin\\ instead of the bundle)");
                    }
                }
                return _helpFile;
            }
            catch (Exception ex)
            {
                WriteLog("ResolveHelpFile() FAILED " + VersionStamp() + ": " + Describe(ex));
                return null;
            }
        }

        private static Uri? GetHelpUri(string commandId)
        {
            try
            {
                string? helpFile = ResolveHelpFile();
                if (helpFile == null)
                    return null;
                return new Uri("file:///" + helpFile.Replace('\\', '/') + "#" + commandId);
            }
            catch (Exception ex)
            {
                WriteLog("GetHelpUri('" + commandId + "') FAILED " + VersionStamp() + ": " + Describe(ex));
                return null;
            }
        }

        /// <summary>
        /// Text keeps its "\n" so large buttons show two lines, while Name flattens it, for example
        /// "Batch Alignments". A null icon leaves the button text-only.
        /// </summary>
        private static RibbonButton CreateActionButton(string text, string id, string iconKey, Action onClick)
        {
            ImageSource? icon = GetIcon(iconKey);
            return new RibbonButton
            {
                Id = id,
                Name = text.Replace("\n", " "),
                Text = text,
                ShowText = true,
                ShowImage = true,
                Size = RibbonItemSize.Large,
                Orientation = Orientation.Vertical,
                Image = icon,
                LargeImage = icon,
                CommandHandler = new RibbonActionCommand(onClick)
            };
        }

        /// <summary>
        /// Does nothing when no drawing is active. The trailing space ends the command name so it
        /// runs. The flags activate the document, don't wrap up an inactive one, and echo the
        /// command.
        /// </summary>
        private static void ExecuteCommand(string command)
        {
            try
            {
                Document doc = AcApp.DocumentManager.MdiActiveDocument;
                if (doc == null)
                    return;
                // This queues the command for AutoCAD to run later, so this method returns before
                // the command finishes.
                doc.SendStringToExecute(command + " ", true, false, true);
            }
            catch (Exception ex)
            {
                WriteLog("ExecuteCommand('" + command + "') FAILED " + VersionStamp() + ": " + Describe(ex));
            }
        }

        private static void OpenLinkedIn()
        {
            try
            {
                // UseShellExecute hands the URL to the shell, which opens it in the default
                // browser instead of trying to start it as an executable.
                Process.Start(new ProcessStartInfo(LinkedInUrl) { UseShellExecute = true });
            }
            catch (Exception ex)
            {
                WriteLog("OpenLinkedIn() FAILED " + VersionStamp() + ": " + Describe(ex));
            }
        }

        /// <summary>
        /// Uses the same cached lookup as F1 help, so when the file is missing both stay inactive
        /// and each click only logs.
        /// </summary>
        private static void OpenHelpFile()
        {
            try
            {
                string? helpFile = ResolveHelpFile();
                if (helpFile == null)
                {
                    WriteLog("OpenHelpFile(): help.html could not be resolved " + VersionStamp() + " — Help button did nothing");
                    return;
                }
                Process.Start(new ProcessStartInfo(helpFile) { UseShellExecute = true });
            }
            catch (Exception ex)
            {
                WriteLog("OpenHelpFile() FAILED " + VersionStamp() + ": " + Describe(ex));
            }
        }

        /// <summary>
        /// The dictionary loads once, on first use. Success is cached, and failure is latched by
        /// _iconDictionaryLoadFailed. A missing or wrong-typed key affects only that one button and
        /// is logged each time it is looked up.
        /// </summary>
        private static ImageSource? GetIcon(string key)
        {
            if (_iconDictionary == null)
            {
                if (_iconDictionaryLoadFailed)
                    return null;
                try
                {
                    _iconDictionary = (ResourceDictionary)System.Windows.Application.LoadComponent(new Uri(IconDictionaryUri, UriKind.Relative));
                }
                catch (Exception ex)
                {
                    _iconDictionaryLoadFailed = true;
                    WriteLog("GetIcon(): icon dictionary load FAILED " + VersionStamp() + " — all buttons text-only: " + Describe(ex));
                    return null;
                }
            }

            try
            {
                var image = _iconDictionary[key] as ImageSource;
                if (image == null)
                    WriteLog("GetIcon('" + key + "'): key not found or not an ImageSource — button will be text-only");
                return image;
            }
            catch (Exception ex)
            {
                WriteLog("GetIcon('" + key + "') FAILED " + VersionStamp() + ": " + Describe(ex));
                return null;
            }
        }

        /// <summary>
        /// Immutable catalog entry: short title, one-line summary and the long text shown in the
        /// expanded tooltip.
        /// </summary>
        private sealed class ToolInfo
        {
            public readonly string Title;
            public readonly string Summary;
            public readonly string Details;

            public ToolInfo(string title, string summary, string details)
            {
                Title = title;
                Summary = summary;
                Details = details;
            }
        }

        /// <summary>
        /// Wraps a button action as an ICommand. CanExecute is always true, so the change event is
        /// never needed and its accessors ignore subscribers.
        /// </summary>
        private sealed class RibbonActionCommand : ICommand
        {
            private readonly Action _action;

            public RibbonActionCommand(Action action)
            {
                _action = action;
            }

            public event EventHandler? CanExecuteChanged
            {
                add { }
                remove { }
            }

            public bool CanExecute(object? parameter) => true;

            /// <summary>
            /// Exceptions from the action are logged rather than thrown, so a failing click doesn't
            /// reach AutoCAD's ribbon code.
            /// </summary>
            public void Execute(object? parameter)
            {
                try
                {
                    _action();
                }
                catch (Exception ex)
                {
                    WriteLog("RibbonActionCommand.Execute FAILED " + VersionStamp() + ": " + Describe(ex));
                }
            }
        }
    }
}
