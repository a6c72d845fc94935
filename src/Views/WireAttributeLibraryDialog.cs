using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using IxdeLor.Models;
using IxdeLor.Services;

namespace IxdeLor.Views
{
    /// <summary>
    /// Manages the shared wire attribute templates (the labels the attribute painter writes on
    /// wires): add, duplicate, delete, edit and choose the default for new projects. Every change
    /// is saved to the library at once. The paint editor (WireAttributeEditorDialog) is this
    /// dialog with a Start Painting step.
    /// </summary>
    public class WireAttributeLibraryDialog : Window
    {
        private readonly ConnectorLibraryService _library = ConnectorLibraryService.Instance;
        private readonly ListBox _list = new() { Margin = new Thickness(0, 0, 0, 6) };
        private readonly TextBox _nameBox = new();
        private readonly ComboBox _modeCombo = new();
        private readonly ComboBox _propertyCombo = new();
        private readonly TextBox _combinedBox = new();
        private readonly TextBox _separatorBox = new();
        private readonly TextBox _customTextBox = new();
        private readonly CheckBox _abbreviateCheck = new() { Content = "Abbreviate colors" };
        private readonly CheckBox _enabledCheck = new() { Content = "Enabled" };
        private readonly ComboBox _fontFamilyCombo = new() { IsEditable = true };
        private readonly TextBox _fontSizeBox = new();
        private readonly ComboBox _fontWeightCombo = new();
        private readonly TextBlock _statusText = new() { VerticalAlignment = VerticalAlignment.Center, TextWrapping = TextWrapping.Wrap };
        private readonly Panel _editor;
        private WireAttributeTemplate? _editing;

        /// <summary>The footer beside Save, where the paint editor adds its Start Painting step.</summary>
        protected DockPanel Footer { get; } = new() { Margin = new Thickness(0, 8, 0, 0) };

        /// <summary>Opens on the library's copy of select, else on the first template.</summary>
        public WireAttributeLibraryDialog(WireAttributeTemplate? select = null)
        {
            Title = "Wire Attribute Library";
            Width = 640;
            Height = 520;
            WindowStartupLocation = WindowStartupLocation.CenterOwner;

            _modeCombo.ItemsSource = new[] { "Single property", "Combined properties", "Custom text" };
            _propertyCombo.ItemsSource = Enum.GetValues<WirePropertyField>();
            _fontFamilyCombo.ItemsSource = new[] { "Ubuntu Mono", "Segoe UI", "Arial", "Consolas", "Courier New" };
            _fontWeightCombo.ItemsSource = Enum.GetValues<FontWeightOption>();
            _list.DisplayMemberPath = nameof(WireAttributeTemplate.Name);
            _list.SelectionChanged += (_, _) => LoadSelected();

            var root = new Grid { Margin = new Thickness(12) };
            root.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(220) });
            root.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });

            var left = new DockPanel { Margin = new Thickness(0, 0, 12, 0) };
            var listButtons = new WrapPanel();
            DockPanel.SetDock(listButtons, Dock.Bottom);
            listButtons.Children.Add(MakeButton("New", (_, _) => AddTemplate(new WireAttributeTemplate { Name = "New Attribute", WireProperty = WirePropertyField.WireId })));
            listButtons.Children.Add(MakeButton("Duplicate", (_, _) => Duplicate()));
            listButtons.Children.Add(MakeButton("Delete", (_, _) => Delete()));
            listButtons.Children.Add(MakeButton("Set Default", (_, _) => SetDefault()));
            left.Children.Add(listButtons);
            left.Children.Add(_list);
            root.Children.Add(left);

            var editor = new StackPanel();
            AddRow(editor, "Name", _nameBox);
            AddRow(editor, "Shows", _modeCombo);
            AddRow(editor, "Property", _propertyCombo);
            AddRow(editor, "Combined properties (in order, comma separated)", _combinedBox);
            AddRow(editor, "Separator", _separatorBox);
            AddRow(editor, "Custom text", _customTextBox);
            editor.Children.Add(_abbreviateCheck);
            _enabledCheck.Margin = new Thickness(0, 4, 0, 8);
            editor.Children.Add(_enabledCheck);
            AddRow(editor, "Font family", _fontFamilyCombo);
            AddRow(editor, "Font size", _fontSizeBox);
            AddRow(editor, "Font weight", _fontWeightCombo);

            var saveBtn = MakeButton("Save", (_, _) => SaveEditing());
            DockPanel.SetDock(saveBtn, Dock.Right);
            Footer.Children.Add(saveBtn);
            Footer.Children.Add(_statusText);
            editor.Children.Add(Footer);

            _editor = editor;
            var scroll = new ScrollViewer { Content = editor, VerticalScrollBarVisibility = ScrollBarVisibility.Auto };
            Grid.SetColumn(scroll, 1);
            root.Children.Add(scroll);
            Content = root;

            RefreshList(_library.WireAttributeTemplates.FirstOrDefault(t => t.Id == select?.Id)
                ?? _library.WireAttributeTemplates.FirstOrDefault());
        }

        protected static Button MakeButton(string text, RoutedEventHandler click)
        {
            var button = new Button { Content = text, Padding = new Thickness(10, 4, 10, 4), Margin = new Thickness(0, 0, 6, 6) };
            button.Click += click;
            return button;
        }

        private static void AddRow(Panel panel, string label, Control control)
        {
            panel.Children.Add(new TextBlock { Text = label, FontSize = 11, Margin = new Thickness(0, 0, 0, 3) });
            control.Margin = new Thickness(0, 0, 0, 8);
            panel.Children.Add(control);
        }

        private void RefreshList(WireAttributeTemplate? select)
        {
            _list.ItemsSource = null;
            _list.ItemsSource = _library.WireAttributeTemplates.OrderBy(t => t.DisplayOrder).ToList();
            _list.SelectedItem = select;
            if (_list.SelectedItem == null) LoadSelected();
        }

        private void LoadSelected()
        {
            _editing = _list.SelectedItem as WireAttributeTemplate;
            _editor.IsEnabled = _editing != null;
            if (_editing == null) return;
            var t = _editing;
            _nameBox.Text = t.Name;
            _modeCombo.SelectedIndex = t.ValueSource switch
            {
                AttributeValueSource.Combined => 1,
                AttributeValueSource.CustomText => 2,
                _ => 0
            };
            _propertyCombo.SelectedItem = t.WireProperty;
            _combinedBox.Text = string.Join(", ", t.CombinedProperties);
            _separatorBox.Text = t.Separator;
            _customTextBox.Text = t.CustomText;
            _abbreviateCheck.IsChecked = t.UseColorAbbreviations;
            _enabledCheck.IsChecked = t.IsEnabled;
            _fontFamilyCombo.Text = t.FontFamily;
            _fontSizeBox.Text = t.FontSize.ToString("0.##");
            _fontWeightCombo.SelectedItem = t.FontWeight;
            _statusText.Text = t.Id == _library.DefaultWireAttributeTemplateId ? "Default for new projects" : "";
        }

        /// <summary>Saves the form into the selected template; null when nothing is selected or the form is refused.</summary>
        protected WireAttributeTemplate? SaveEditing()
        {
            if (_editing == null) return null;
            var combined = new List<WirePropertyField>();
            foreach (var part in _combinedBox.Text.Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries))
            {
                if (!Enum.TryParse<WirePropertyField>(part, true, out var field))
                {
                    _statusText.Text = $"Unknown property '{part}'. Use: {string.Join(", ", Enum.GetNames<WirePropertyField>())}";
                    return null;
                }
                combined.Add(field);
            }
            if (!double.TryParse(_fontSizeBox.Text, out var fontSize) || fontSize <= 0)
            {
                _statusText.Text = "Font size must be a positive number.";
                return null;
            }

            var t = _editing;
            t.Name = string.IsNullOrWhiteSpace(_nameBox.Text) ? t.Name : _nameBox.Text.Trim();
            t.ValueSource = _modeCombo.SelectedIndex switch
            {
                1 => AttributeValueSource.Combined,
                2 => AttributeValueSource.CustomText,
                _ => AttributeValueSource.WireId
            };
            if (_propertyCombo.SelectedItem is WirePropertyField property) t.WireProperty = property;
            t.CombinedProperties = combined;
            t.Separator = _separatorBox.Text;
            t.CustomText = _customTextBox.Text;
            t.UseColorAbbreviations = _abbreviateCheck.IsChecked == true;
            t.IsEnabled = _enabledCheck.IsChecked == true;
            t.FontFamily = string.IsNullOrWhiteSpace(_fontFamilyCombo.Text) ? t.FontFamily : _fontFamilyCombo.Text.Trim();
            t.FontSize = fontSize;
            if (_fontWeightCombo.SelectedItem is FontWeightOption weight) t.FontWeight = weight;
            _library.Save();
            RefreshList(t);
            _statusText.Text = $"Saved '{t.Name}'";
            return t;
        }

        private void AddTemplate(WireAttributeTemplate template)
        {
            template.DisplayOrder = _library.WireAttributeTemplates.Select(t => t.DisplayOrder).DefaultIfEmpty(-1).Max() + 1;
            _library.WireAttributeTemplates.Add(template);
            _library.Save();
            RefreshList(template);
        }

        private void Duplicate()
        {
            if (_editing == null) return;
            var s = _editing;
            AddTemplate(new WireAttributeTemplate
            {
                Name = s.Name + " (Copy)",
                WireProperty = s.WireProperty,
                CustomText = s.CustomText,
                CombinedProperties = s.CombinedProperties.ToList(),
                Separator = s.Separator,
                ColorAbbreviations = new Dictionary<string, string>(s.ColorAbbreviations),
                UseColorAbbreviations = s.UseColorAbbreviations,
                IsEnabled = s.IsEnabled,
                FontSize = s.FontSize,
                FontFamily = s.FontFamily,
                FontWeight = s.FontWeight,
                ValueSource = s.ValueSource,
            });
        }

        private void Delete()
        {
            if (_editing == null) return;
            if (ThemedMessageBox.Show($"Delete wire attribute '{_editing.Name}'?", "Delete Attribute",
                    MessageBoxButton.YesNo, this) != MessageBoxResult.Yes) return;
            _library.WireAttributeTemplates.Remove(_editing);
            if (_library.DefaultWireAttributeTemplateId == _editing.Id)
                _library.DefaultWireAttributeTemplateId = _library.WireAttributeTemplates.FirstOrDefault()?.Id;
            _library.Save();
            RefreshList(_library.WireAttributeTemplates.FirstOrDefault());
        }

        private void SetDefault()
        {
            if (_editing == null) return;
            _library.DefaultWireAttributeTemplateId = _editing.Id;
            _library.Save();
            _statusText.Text = "Default for new projects";
        }
    }
}
