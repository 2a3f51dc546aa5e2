/*
 * Error page that resets the app's current order and show ids to zero when it is created, and pops
 * the top modal page when its button is clicked.
 */
using System;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;

namespace BRAVOVIO
{
    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class WebServiceConnectError : ContentPage
    {
        public WebServiceConnectError()
        {
            InitializeComponent();
            //clear variables
            App.OrderId = 0;
            App.ShowId = 0;
        }

        private void btnClickedEvent(object sender, EventArgs e)
        {
            this.Navigation.PopModalAsync();
        }

    }
}
