using System.Windows;
using IxdeLor.Services.Licensing;

namespace ECUPinoutManager.Views
{
    /// <summary>
    /// Tells the user that a pinout manager feature needs a licensed seat on this PC, and why the
    /// seat is not in use.
    /// </summary>
    public static class UpgradeDialog
    {
        public static void ShowUpgradePrompt(Window owner, ProFeature feature)
        {
            IxdeLor.Views.ThemedMessageBox.Show(
                $"{Describe(feature)} needs an active IxdeLor subscription on this PC.\n\n" +
                LicenseService.Instance.BlockedReason,
                "Subscription Required", MessageBoxButton.OK, owner);
        }

        private static string Describe(ProFeature feature) => feature switch
        {
            ProFeature.MultipleProjects => "Opening more than one project",
            ProFeature.UnlimitedConnectors => "Adding more connectors",
            ProFeature.DocumentsTab => "The Documents tab",
            ProFeature.ExportExcel => "Exporting to Excel",
            ProFeature.ExportPdf => "Exporting to PDF",
            _ => feature.ToString()
        };
    }
}
