/*
 * A page that holds the show passed to it, clears the app-wide order and show ids when built, and
 * handles list taps, back navigation and logout. Logout clears stored credentials only after the
 * web service reports success, then returns to the root page.
 */
using System;
using System.Collections.Generic;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;

namespace BRAVOVIO
{
    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class InstallOrDismantle : ContentPage
    {
        public ShowForWebservice currentShow { get; set; }
        public InstallOrDismantle(ShowForWebservice show)
        {
            InitializeComponent();

            // These shared ids are zeroed each time the page is constructed.
            App.OrderId = 0;
            App.ShowId = 0;

            this.currentShow = show;
        }

        async void OnItemSelected(object sender, SelectedItemChangedEventArgs e)
        {
            // Setting SelectedItem to null raises this event again with null, which this check
            // skips.
            if (e.SelectedItem != null)
            {
                ((ListView)sender).SelectedItem = null;
            }
        }
        async void OnPreviousPageButtonClicked(object sender, EventArgs e)
        {
            await Navigation.PopAsync();
        }
        public async void LogoutBtnEvent(object sender, EventArgs e)
        {
            bool exited = await WebserviceClasses.LogoutOfApp();

            if (exited)
            {
                Xamarin.Forms.Application.Current.Properties.Remove("hash");
                Xamarin.Forms.Application.Current.Properties.Remove("client_id");
                // Saving persists the removed keys before navigation.
                await Xamarin.Forms.Application.Current.SavePropertiesAsync();
                await Navigation.PopToRootAsync(false);
            }
            else
            {
                // On failure the stored keys stay in place.
                await DisplayAlert("Error", "An error occurred logging out.  Please try again.", "OK");
            }
        }
    }
}
