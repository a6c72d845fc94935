using System.Windows;
using System.Windows.Controls;

namespace IxdeLor.Views;

public partial class LabelsWindow : Window
{
    public LabelsWindow(string tab = "Styles")
    {
        InitializeComponent();
        // Any value other than exactly "Stock", including null, keeps the Styles tab. Switching
        // here raises SelectionChanged, which refreshes the Stock panel.
        if (tab == "Stock") Tabs.SelectedIndex = 1;

        // Opening a style from the Styles tab jumps to the Stock tab.
        StylesPanel.StockTabRequested += () => Tabs.SelectedIndex = 1;
    }

    // Panels are refreshed whenever their tab is shown, so switching tabs
    // picks up anything changed in the other one.
    private void Tabs_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        // Only react to the TabControl itself, not bubbled events from the
        // ListViews and TextBoxes inside the tab panels.
        if (e.Source is not TabControl || StylesPanel == null || StockPanel == null) return;
        // Index 0 is the Styles tab; every other index is treated as Stock.
        if (Tabs.SelectedIndex == 0) StylesPanel.RefreshCatalogParts();
        else StockPanel.RefreshParts();
    }
}
