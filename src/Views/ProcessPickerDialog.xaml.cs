/*
 * A modal dialog that lists candidate processes, filters them with a search box and hands back the
 * checked ones. The dialog itself clears the check flags, filters through the collection's default
 * view, and fills SelectedProcesses when Add is pressed.
 */
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using SysSignInspectorPro.Models;

namespace SysSignInspectorPro.Views
{
    /// <summary>
    /// The add dialog: a searchable list of processes with Select all and an add
    /// button. Returns the rows the user checked; the caller decides what to do
    /// with them.
    /// </summary>
    public partial class ProcessPickerDialog : Window
    {
        /// <summary>
        /// A copy of the candidates; the dialog never changes the caller's sequence, but it does
        /// write PickSelected on the shared records.
        /// </summary>
        private readonly ObservableCollection<ProcessRecord> _items;
        private readonly ICollectionView _view;

        public List<ProcessRecord> SelectedProcesses { get; } = new();

        // Takes the candidates directly instead of a view model, so the dialog
        // has no dependency on the window that opened it.
        public ProcessPickerDialog(string title, string subtitle, string addButtonText,
            IEnumerable<ProcessRecord> candidates)
        {
            InitializeComponent();
            TitleText.Text = title;
            Title = title;
            SubtitleText.Text = subtitle;
            AddButton.Content = addButtonText;

            // The tick state lives on each ProcessRecord, so it is cleared here; otherwise ticks
            // left over from earlier use of the same records would show as checked.
            _items = new ObservableCollection<ProcessRecord>(candidates);
            foreach (var item in _items)
            {
                item.PickSelected = false;
            }
            // FilterBySearch runs again on every Refresh, which each change to the search text
            // triggers.
            _view = CollectionViewSource.GetDefaultView(_items);
            _view.Filter = FilterBySearch;
            Grid.ItemsSource = _view;
            UpdateCount();
        }

        private bool FilterBySearch(object obj)
        {
            if (obj is not ProcessRecord item) return false;
            // The query is trimmed, and an empty query lets every row through.
            string q = SearchInput.Text?.Trim() ?? string.Empty;
            if (q.Length == 0) return true;
            // The PID is matched as a plain substring of its decimal text, so "12" matches both 12
            // and 4120. Text fields ignore case, and null or empty fields never match.
            return Has(item.Name, q)
                || item.Pid.ToString().Contains(q)
                || Has(item.Path, q)
                || Has(item.Publisher, q)
                || Has(item.Sha256, q);
        }

        private static bool Has(string? v, string q) => !string.IsNullOrEmpty(v) && v.Contains(q, StringComparison.OrdinalIgnoreCase);

        private void OnSearchChanged(object sender, TextChangedEventArgs e) => _view.Refresh();

        private void OnSelectAll(object sender, RoutedEventArgs e)
        {
            // A null or indeterminate check box counts as unchecked.
            bool value = SelectAllBox.IsChecked == true;
            // Only rows that pass the current filter are changed; rows hidden by the search keep
            // their own ticks.
            foreach (var item in _view.Cast<ProcessRecord>())
            {
                item.PickSelected = value;
            }
        }

        /// <summary>
        /// Counts every candidate, not only those the filter shows.
        /// </summary>
        private void UpdateCount() => CountText.Text = $"{_items.Count} process(es) available to add";

        private void OnAddClick(object sender, RoutedEventArgs e)
        {
            // Reads from _items rather than the view, so ticked rows that the search hides are
            // still added.
            SelectedProcesses.AddRange(_items.Where(i => i.PickSelected));
            if (SelectedProcesses.Count == 0)
            {
                MessageBox.Show(
                    "No process is checked. Tick at least one process to add, or press Cancel.",
                    Title, MessageBoxButton.OK, MessageBoxImage.Information);
                return;
            }

            // Setting DialogResult to true is what tells ShowDialog's caller to read
            // SelectedProcesses.
            DialogResult = true;
            Close();
        }

        private void OnCancelClick(object sender, RoutedEventArgs e)
        {
            DialogResult = false;
            Close();
        }
    }
}
