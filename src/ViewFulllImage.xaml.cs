/*
 * Popup page that shows one image loaded from a URL and closes the topmost popup when the close
 * handler fires.
 */
using Rg.Plugins.Popup.Pages;
using Rg.Plugins.Popup.Services;
using Xamarin.Forms;
using System;
using System.Net.NetworkInformation;
using System.Net.Http;

namespace BRAVOVIO
{
	public partial class ViewFulllImage : Rg.Plugins.Popup.Pages.PopupPage
    {
        public ViewFulllImage(string urlPath)
        {
            InitializeComponent();
            // The Uri constructor throws when urlPath is null or not an absolute URI, so the page
            // fails to build.
            this.FullBoothImage.Source = ImageSource.FromUri(new Uri(urlPath));
        }

        private void OnClose(object sender, EventArgs e)
        {
             PopupNavigation.Instance.PopAsync(true);
        }
    }
}
