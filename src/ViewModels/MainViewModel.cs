using System.Windows.Input;
using BRAVOVIO.Services;
using Xamarin.Forms;

namespace BRAVOVIO.ViewModels
{
    /// <summary>
    /// Bound by OrderDetail. SelectImagesCommand asks the picker for photos; the page uploads
    /// what the picker reports.
    /// </summary>
    public class MainViewModel
    {
        public ICommand SelectImagesCommand { get; set; }

        public MainViewModel(IMultiMediaPickerService multiMediaPickerService)
        {
            SelectImagesCommand = new Command(async () => await multiMediaPickerService.PickPhotosAsync());
        }
    }
}
