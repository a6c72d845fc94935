/*
 * Lets the user edit a node's table symbol while previewing the text that will be shown, with the
 * node's designator as the fallback; the node itself is changed only when Apply is clicked.
 */
using System.Windows;
using IxdeLor.Models;

namespace IxdeLor.Views;

public partial class TableSymbolDialog : Window
{
    private readonly FormboardNode _node;

    public TableSymbolDialog(FormboardNode node)
    {
        InitializeComponent();
        _node = node;

        SymbolBox.Text = string.IsNullOrEmpty(node.TableSymbol)
            ? node.Designator
            : node.TableSymbol;

        PreviewPartNumber.Text = node.EffectivePartNumber;
        UpdatePreview();
    }

    private void SymbolBox_TextChanged(object sender,
        System.Windows.Controls.TextChangedEventArgs e)
    {
        UpdatePreview();
    }

    private void UpdatePreview()
    {
        var symbol = string.IsNullOrWhiteSpace(SymbolBox.Text)
            ? _node.Designator
            : SymbolBox.Text;

        PreviewSymbol.Text = symbol;
    }

    private void Apply_Click(object sender, RoutedEventArgs e)
    {
        // Trimming means whitespace-only input stores an empty string, so the next time the dialog
        // opens it shows the designator again.
        _node.TableSymbol = SymbolBox.Text.Trim();
        DialogResult = true;
    }

    private void Cancel_Click(object sender, RoutedEventArgs e)
    {
        DialogResult = false;
    }
}
