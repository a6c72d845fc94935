/*
 * Edits a Connector object handed in by the caller, writing the changes straight back onto that
 * same instance when Save is clicked. The constructor fills the text boxes and gender combo from
 * the connector, then draws a pin preview: one tile per entry in Pins or, when there are none, up
 * to 24 numbered placeholder tiles counted from the Positions text. Cancel leaves the connector
 * untouched.
 */
using System;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using IxdeLor.Models;

namespace IxdeLor.Views
{
    public partial class ExtractedConnectorEditorDialog : System.Windows.Window
    {
        /// <summary>
        /// The caller's instance; Save_Click is the only method here that modifies it, so the
        /// caller sees edits only after a true DialogResult.
        /// </summary>
        private readonly Connector _connector;

        public ExtractedConnectorEditorDialog(Connector connector)
        {
            InitializeComponent();
            _connector = connector;
            LoadConnectorData();
        }

        private void LoadConnectorData()
        {
            PartNumberBox.Text = _connector.PartNumber;
            ManufacturerBox.Text = _connector.Manufacturer;
            DescriptionBox.Text = _connector.Description;
            PositionsBox.Text = _connector.Positions;
            RowsBox.Text = _connector.Rows.ToString();

            // Set gender combo
            var genderValue = string.IsNullOrEmpty(_connector.Gender) ? "Male" : _connector.Gender;
            // Matches each item's Tag against the connector's gender, ignoring case; every item
            // must be a ComboBoxItem or this cast throws.
            foreach (ComboBoxItem item in GenderCombo.Items)
            {
                var tag = item.Tag as string;
                if (tag != null && tag.Equals(genderValue, StringComparison.OrdinalIgnoreCase))
                {
                    GenderCombo.SelectedItem = item;
                    break;
                }
            }
            // Reached when no Tag matched, for example an unrecognised stored gender string.
            if (GenderCombo.SelectedIndex < 0)
            {
                GenderCombo.SelectedIndex = 0; // default Male
            }

            // Build pin preview grid
            BuildPinGrid();
        }

        private void BuildPinGrid()
        {
            PinGrid.Children.Clear();
            // A null Pins list is treated as empty, which leads to the positions-based fallback
            // below.
            var pins = _connector.Pins ?? new System.Collections.Generic.List<ConnectorPin>();
            PinCountText.Text = $"Detected {pins.Count} pins";

            for (int i = 0; i < pins.Count; i++)
            {
                var pin = pins[i];
                var circle = new Border
                {
                    Width = 36,
                    Height = 36,
                    CornerRadius = new CornerRadius(4),
                    Background = new SolidColorBrush(Color.FromArgb(77, 0, 122, 255)), // semi-transparent blue
                    Margin = new Thickness(2)
                };

                var textStack = new StackPanel
                {
                    VerticalAlignment = VerticalAlignment.Center,
                    HorizontalAlignment = HorizontalAlignment.Center
                };

                var numberText = new TextBlock
                {
                    Text = !string.IsNullOrEmpty(pin.Name) ? pin.Name : pin.Number.ToString(),
                    FontSize = 10,
                    FontWeight = FontWeights.SemiBold,
                    HorizontalAlignment = HorizontalAlignment.Center
                };

                textStack.Children.Add(numberText);
                circle.Child = textStack;
                PinGrid.Children.Add(circle);
            }

            // The placeholder preview is drawn only when the connector has no pins at all.
            if (pins.Count == 0)
            {
                // Show positions-based preview
                if (int.TryParse(PositionsBox.Text, out int posCount) && posCount > 0)
                {
                    // Reads the Positions text as loaded into the box, since BuildPinGrid runs
                    // from LoadConnectorData when the dialog opens.
                    PinCountText.Text = $"{posCount} positions (pins auto-generated on import)";
                    // At most 24 tiles are drawn; for a Positions value of 30, tiles 1 to 24
                    // appear and the text below reads "...+6 more".
                    for (int i = 1; i <= Math.Min(posCount, 24); i++)
                    {
                        var circle = new Border
                        {
                            Width = 36,
                            Height = 36,
                            CornerRadius = new CornerRadius(4),
                            Background = new SolidColorBrush(Color.FromRgb(220, 220, 225)),
                            Margin = new Thickness(2)
                        };
                        circle.Child = new TextBlock
                        {
                            Text = i.ToString(),
                            FontSize = 10,
                            FontWeight = FontWeights.SemiBold,
                            HorizontalAlignment = HorizontalAlignment.Center,
                            VerticalAlignment = VerticalAlignment.Center
                        };
                        PinGrid.Children.Add(circle);
                    }
                    // Adds a trailing note for the tiles not drawn, with posCount minus 24 as the
                    // remainder.
                    if (posCount > 24)
                    {
                        PinGrid.Children.Add(new TextBlock
                        {
                            Text = $"...+{posCount - 24} more",
                            FontSize = 10,
                            Foreground = new SolidColorBrush(Color.FromRgb(134, 134, 139)),
                            VerticalAlignment = VerticalAlignment.Center,
                            Margin = new Thickness(4, 0, 0, 0)
                        });
                    }
                }
                else
                {
                    // Reached when Positions is not an integer or is zero or negative.
                    PinCountText.Text = "No pin configuration";
                }
            }
        }

        private void Save_Click(object sender, RoutedEventArgs e)
        {
            _connector.PartNumber = PartNumberBox.Text.Trim();
            _connector.Manufacturer = ManufacturerBox.Text.Trim();
            _connector.Description = DescriptionBox.Text.Trim();
            // Positions is stored as trimmed text with no numeric check, unlike Rows.
            _connector.Positions = PositionsBox.Text.Trim();
            // Rows changes only when the text parses as an int, so invalid input keeps the
            // previous value silently.
            if (int.TryParse(RowsBox.Text, out int rows))
            {
                _connector.Rows = rows;
            }

            // Read gender from the combo selection
            if (GenderCombo.SelectedItem is ComboBoxItem selectedItem && selectedItem.Tag is string genderTag)
            {
                _connector.Gender = genderTag;
            }

            // Setting DialogResult to true closes the dialog and tells the caller to keep the
            // edits already written above.
            DialogResult = true;
        }

        private void Cancel_Click(object sender, RoutedEventArgs e)
        {
            DialogResult = false;
        }
    }
}
