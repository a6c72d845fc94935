using IxdeLor.ViewModels;

namespace IxdeLor.Services
{
    public partial class DXFExportService
    {
        /// <summary>Writes the board open in the formboard editor.</summary>
        public void Export(FormboardViewModel viewModel, string filePath) => Export(viewModel.Data, filePath);
    }
}
