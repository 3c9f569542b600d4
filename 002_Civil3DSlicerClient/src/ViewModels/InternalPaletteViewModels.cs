/*
 * View models for the IFC manager palette and its class-filter dialog. IfcManagerViewModel edits
 * the session's shared file list by adding picked paths without case-insensitive duplicates and
 * removing checked rows. For Filter, it asks the IPC service for one file's class-to-count map,
 * shows ClassFilterViewModel in a modal dialog, and writes the result back through
 * ApplyClassFilter to one file or to all of them. ClassFilterViewModel wraps each class in a
 * sorted ClassFilterItem and exposes a search-filtered view. IsBusy gates the commands while a
 * scan is awaited.
 */
using Autodesk.AutoCAD.ApplicationServices;
using BatchAlignmentProfileTools.Core;
using Civil3DSlicer.Client.Models;
using Civil3DSlicer.Client.Services;
using Civil3DSlicer.Client.State;
using Microsoft.Win32;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.IO;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Data;
using System.Windows.Input;

namespace Civil3DSlicer.Client.ViewModels
{
    public class IfcManagerViewModel : INotifyPropertyChanged
    {
        private readonly IpcClientService _ipcClient;

        /// <summary>
        /// The parameterless path creates its own IpcClientService.
        /// </summary>
        public IfcManagerViewModel() : this(new IpcClientService())
        {
        }

        public IfcManagerViewModel(IpcClientService ipcClient)
        {
            // A null client fails here instead of on the first Filter.
            _ipcClient = ipcClient ?? throw new ArgumentNullException(nameof(ipcClient));

            AddIfcFileCommand = new RelayCommand(_ => ExecuteAddIfcFile(), _ => !IsBusy);
            // Remove is enabled only while idle and while at least one file is checked.
            RemoveIfcFileCommand = new RelayCommand(_ => ExecuteRemoveIfcFile(), _ => !IsBusy && IfcFiles.Any(f => f.IsSelected));
            // The parameter is the row's IfcFileData when a row button raises the command.
            FilterClassesCommand = new RelayCommand(async p => await ExecuteFilterClassesAsync(p), _ => !IsBusy);
        }

        /// <summary>
        /// Reads through to the session singleton's collection on every access instead of holding
        /// its own field.
        /// </summary>
        public ObservableCollection<IfcFileData> IfcFiles => SlicerSession.Instance.IfcFiles;

        private string _statusMessage = "Ready.";
        public string StatusMessage
        {
            get => _statusMessage;
            private set { _statusMessage = value; OnPropertyChanged(); }
        }

        private bool _isBusy;
        public bool IsBusy
        {
            get => _isBusy;
            private set
            {
                // Equal values return early, so no redundant notification or requery is raised.
                if (_isBusy == value) return;
                _isBusy = value;
                OnPropertyChanged();
                // CanExecute reads IsBusy, which WPF does not observe, so each change forces a
                // requery to re-enable or disable the buttons.
                CommandManager.InvalidateRequerySuggested();
            }
        }

        public ICommand AddIfcFileCommand { get; }
        public ICommand RemoveIfcFileCommand { get; }
        public ICommand FilterClassesCommand { get; }

        private void ExecuteAddIfcFile()
        {
            var dialog = new OpenFileDialog
            {
                Title = "Select IFC files",
                Filter = "IFC files (*.ifc)|*.ifc|All files (*.*)|*.*",
                Multiselect = true
            };

            if (dialog.ShowDialog() != true)
                return;

            int added = 0;
            foreach (string path in dialog.FileNames)
            {
                // Paths are compared ignoring case, so C:\A.ifc is skipped when c:\a.ifc is
                // listed. Duplicates within one pick are caught too, because each add is visible
                // to the next iteration.
                if (IfcFiles.Any(f => string.Equals(f.FilePath, path, StringComparison.OrdinalIgnoreCase)))
                    continue;

                // New files start checked, so they count toward Remove and the Filter fallback at
                // once.
                IfcFiles.Add(new IfcFileData
                {
                    FileName = Path.GetFileName(path),
                    FilePath = path,
                    IsSelected = true
                });
                added++;
            }

            StatusMessage = added == 0
                ? "No new IFC files were added."
                : $"Added {added} IFC file(s). Total: {IfcFiles.Count}.";
        }

        private void ExecuteRemoveIfcFile()
        {
            // ToList snapshots the selection first, because removing items while enumerating the
            // live Where query over IfcFiles would throw.
            var selected = IfcFiles.Where(f => f.IsSelected).ToList();
            foreach (var item in selected)
                IfcFiles.Remove(item);

            StatusMessage = $"Removed {selected.Count} file(s).";
        }

        private async Task ExecuteFilterClassesAsync(object parameter)
        {
            // A row's Filter button passes its own IfcFileData as the
            // parameter. Without one, fall back to the first selected file,
            // then the first file.
            if (!(parameter is IfcFileData file))
                file = IfcFiles.FirstOrDefault(f => f.IsSelected) ?? IfcFiles.FirstOrDefault();
            // This is reached only when no file was passed and the list is empty.
            if (file == null)
            {
                StatusMessage = "Add an IFC file first, then Filter.";
                return;
            }

            Dictionary<string, int> classes;
            try
            {
                // IsBusy is set inside the try so the finally clears it whether the scan returns
                // or throws.
                IsBusy = true;
                StatusMessage = $"Scanning IFC classes in {file.FileName}…";
                classes = await _ipcClient.GetIfcClassesAsync(file.FilePath);
            }
            catch (Exception ex)
            {
                StatusMessage = $"Class scan failed: {ex.Message}";
                // This return still runs the finally first, so the commands re-enable.
                return;
            }
            finally
            {
                IsBusy = false;
            }

            // A null or empty map ends here, so the dialog never opens with no rows.
            if (classes == null || classes.Count == 0)
            {
                StatusMessage = $"No IFC classes found in {file.FileName}.";
                return;
            }

            // The file's current SelectedClasses seeds the checkboxes, and a null or empty set
            // shows every class checked.
            var dlgVm = new ClassFilterViewModel(file.FileName, classes, file.SelectedClasses);
            bool? ok = Views.ClassFilterDialog.ShowModal(dlgVm);
            if (ok != true)
            {
                StatusMessage = "Filter cancelled.";
                return;
            }

            // GetSelectedClassesOrEmptyIfAll returns an empty list when every
            // class (or no class) is checked.
            var selected = dlgVm.GetSelectedClassesOrEmptyIfAll();
            // The total is the scanned file's class count, e.g. 12 for a file with 12 classes.
            int total = classes.Count;

            if (dlgVm.ApplyToAll)
            {
                // Every listed file gets the same names and total, including unchecked files.
                foreach (var f in IfcFiles)
                    f.ApplyClassFilter(selected, total);
                // The summary is read from the first file, since every file just received the same
                // arguments.
                StatusMessage = $"Applied class filter to all {IfcFiles.Count} IFC file(s): " +
                                $"{IfcFiles.FirstOrDefault()?.ClassFilterSummary}.";
            }
            else
            {
                file.ApplyClassFilter(selected, total);
                StatusMessage = $"{file.FileName}: {file.ClassFilterSummary}.";
            }
        }

        public event PropertyChangedEventHandler PropertyChanged;
        private void OnPropertyChanged([CallerMemberName] string name = null)
            => PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(name));
    }

    /// <summary>
    /// One checkbox row: the name and count are fixed at construction, and only IsChecked changes
    /// and notifies.
    /// </summary>
    public sealed class ClassFilterItem : INotifyPropertyChanged
    {
        private bool _isChecked;

        public ClassFilterItem(string ifcClass, int count, bool isChecked)
        {
            IfcClass = ifcClass;
            Count = count;
            _isChecked = isChecked;
        }

        public string IfcClass { get; }
        public int Count { get; }

        /// <summary>
        /// E.g. IfcWall with 37 gives "IfcWall (37)".
        /// </summary>
        public string Display => $"{IfcClass} ({Count})";

        public bool IsChecked
        {
            get => _isChecked;
            set
            {
                if (_isChecked == value) return;
                _isChecked = value;
                OnPropertyChanged();
            }
        }

        public event PropertyChangedEventHandler PropertyChanged;
        private void OnPropertyChanged([CallerMemberName] string name = null)
            => PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(name));
    }

    public sealed class ClassFilterViewModel : INotifyPropertyChanged
    {
        private bool _applyToAll;
        private string _searchText = string.Empty;

        public ClassFilterViewModel(string fileName, IReadOnlyDictionary<string, int> classes, ISet<string> currentSelection)
        {
            FileName = fileName ?? string.Empty;

            // "currentSelection" empty = the file currently has no class filter
            // applied -- present every class as checked so a first-time dialog
            // open reads as "everything included" instead of every row
            // starting blank.
            bool allByDefault = currentSelection == null || currentSelection.Count == 0;

            // Rows are sorted by class name ignoring case. A row starts checked when there is no
            // prior selection or when the prior set contains its name.
            IEnumerable<ClassFilterItem> sorted = classes
                .OrderBy(kv => kv.Key, StringComparer.OrdinalIgnoreCase)
                .Select(kv => new ClassFilterItem(kv.Key, kv.Value, allByDefault || currentSelection.Contains(kv.Key)));

            Items = new ObservableCollection<ClassFilterItem>(sorted);
            ItemsView = CollectionViewSource.GetDefaultView(Items);
            // Filtering works through the default view of Items, so a search hides rows without
            // removing them, and checks on hidden rows are kept.
            ItemsView.Filter = FilterPredicate;

            // Select All and Select None touch only the rows visible under the current search.
            SelectAllCommand = new RelayCommand(_ => SetAllVisible(true));
            SelectNoneCommand = new RelayCommand(_ => SetAllVisible(false));
        }

        public string FileName { get; }
        public ObservableCollection<ClassFilterItem> Items { get; }
        public ICollectionView ItemsView { get; }

        public int TotalClassCount => Items.Count;

        public string SearchText
        {
            get => _searchText;
            set
            {
                if (_searchText == value) return;
                // Null is stored as empty, so the predicate never sees null.
                _searchText = value ?? string.Empty;
                OnPropertyChanged();
                // Refresh re-runs FilterPredicate over every row on each change of the text.
                ItemsView.Refresh();
            }
        }

        /// <summary>
        /// When true, the OK handler applies this filter to every IFC file
        /// already in the manager, not just the one the Filter button was
        /// pressed on.
        /// </summary>
        public bool ApplyToAll
        {
            get => _applyToAll;
            set { if (_applyToAll == value) return; _applyToAll = value; OnPropertyChanged(); }
        }

        public ICommand SelectAllCommand { get; }
        public ICommand SelectNoneCommand { get; }

        /// <summary>
        /// The checked classes, or an empty list if every class or no class
        /// is checked.
        /// </summary>
        public List<string> GetSelectedClassesOrEmptyIfAll()
        {
            var selected = Items.Where(i => i.IsChecked).Select(i => i.IfcClass).ToList();
            // E.g. with 10 rows, 0 or 10 checked return an empty list, while 4 checked return
            // those 4 names in sorted order.
            if (selected.Count == 0 || selected.Count == Items.Count)
                return new List<string>();
            return selected;
        }

        private bool FilterPredicate(object obj)
        {
            // A blank or whitespace-only search shows every row. Otherwise the match is a
            // case-insensitive substring, so "wal" keeps IfcWall.
            if (string.IsNullOrWhiteSpace(_searchText))
                return true;
            return obj is ClassFilterItem item
                && item.IfcClass.IndexOf(_searchText, StringComparison.OrdinalIgnoreCase) >= 0;
        }

        private void SetAllVisible(bool value)
        {
            // The visible rows are copied first, so the loop walks a fixed list.
            foreach (object o in ItemsView.Cast<object>().ToList())
            {
                if (o is ClassFilterItem item)
                    item.IsChecked = value;
            }
        }

        public event PropertyChangedEventHandler PropertyChanged;
        private void OnPropertyChanged([CallerMemberName] string name = null)
            => PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(name));
    }
}
