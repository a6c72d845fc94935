using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using IxdeLor.Models;
using IxdeLor.Services;

namespace IxdeLor.Views
{
    /// <summary>
    /// Picks one symbol template from the library for the schematic toolbar. Templates already
    /// on the toolbar are left out. Selected is set only when OK (or a double-click) confirms.
    /// </summary>
    public class SymbolTemplatePickerDialog : Window
    {
        private readonly ListBox _list;
        private readonly TextBox _search;
        private readonly List<SymbolTemplate> _templates;

        public SymbolTemplate? Selected { get; private set; }

        public SymbolTemplatePickerDialog(IEnumerable<Guid> alreadyShown)
        {
            var shown = new HashSet<Guid>(alreadyShown ?? Enumerable.Empty<Guid>());
            _templates = ConnectorLibraryService.Instance.SymbolTemplates
                .Where(t => !shown.Contains(t.Id))
                .OrderBy(t => t.Name, StringComparer.OrdinalIgnoreCase)
                .ToList();

            Title = "Add Symbol Template";
            Width = 420;
            Height = 480;
            WindowStartupLocation = WindowStartupLocation.CenterOwner;

            var root = new DockPanel { Margin = new Thickness(12) };

            _search = new TextBox { Margin = new Thickness(0, 0, 0, 8) };
            _search.TextChanged += (s, e) => Fill();
            DockPanel.SetDock(_search, Dock.Top);
            root.Children.Add(_search);

            var buttons = new StackPanel
            {
                Orientation = Orientation.Horizontal,
                HorizontalAlignment = HorizontalAlignment.Right,
                Margin = new Thickness(0, 8, 0, 0)
            };
            var ok = new Button { Content = "Add", Width = 80, IsDefault = true, Margin = new Thickness(0, 0, 8, 0) };
            ok.Click += (s, e) => Accept();
            var cancel = new Button { Content = "Cancel", Width = 80, IsCancel = true };
            buttons.Children.Add(ok);
            buttons.Children.Add(cancel);
            DockPanel.SetDock(buttons, Dock.Bottom);
            root.Children.Add(buttons);

            _list = new ListBox();
            _list.MouseDoubleClick += (s, e) => Accept();
            root.Children.Add(_list);

            Content = root;
            Fill();
            if (_templates.Count == 0)
                _list.Items.Add(new ListBoxItem { Content = "No more templates in the library.", IsEnabled = false });
        }

        private void Fill()
        {
            _list.Items.Clear();
            var filter = _search.Text.Trim();
            foreach (var tpl in _templates)
            {
                if (filter.Length > 0
                    && !tpl.Name.Contains(filter, StringComparison.OrdinalIgnoreCase)
                    && !tpl.PartNumber.Contains(filter, StringComparison.OrdinalIgnoreCase))
                    continue;

                var row = new StackPanel { Orientation = Orientation.Horizontal };
                var image = SchematicCanvas.GetTemplateImage(tpl.Id, tpl.ImageData);
                row.Children.Add(image != null
                    ? new Image { Source = image, Width = 28, Height = 28, Margin = new Thickness(0, 0, 8, 0) }
                    : new Border { Width = 28, Height = 28, Margin = new Thickness(0, 0, 8, 0) });
                var text = string.IsNullOrWhiteSpace(tpl.PartNumber) ? tpl.Name : $"{tpl.Name}  ({tpl.PartNumber})";
                row.Children.Add(new TextBlock { Text = text, VerticalAlignment = VerticalAlignment.Center });
                _list.Items.Add(new ListBoxItem { Content = row, Tag = tpl });
            }
        }

        private void Accept()
        {
            if ((_list.SelectedItem as ListBoxItem)?.Tag is not SymbolTemplate tpl) return;
            Selected = tpl;
            DialogResult = true;
        }
    }
}
