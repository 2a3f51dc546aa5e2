using System;
using BRAVOVIO.Services;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;

namespace BRAVOVIO
{
    /// <summary>
    /// The application. Its static fields are the state that the pages share: the order and
    /// show being viewed, the customer's date range and the last search's choices.
    /// </summary>
    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class App : Application
    {
        public static int OrderId;
        public static int ShowId;
        public static DateTime StartDate;
        public static DateTime EndDate;
        public static int SearchDir1;
        public static int SearchField1;
        public static int SearchSel1;
        public static int SearchSel2;
        public static int SearchSel3;
        public static DateRangePickerItems Range;

        /// <summary>
        /// The device's photo picker, handed in by the platform before it creates App.
        /// </summary>
        public static IMultiMediaPickerService mmm;

        public App()
        {
            InitializeComponent();

            // The pages push with Navigation.PushAsync, so the main page sits in a NavigationPage.
            MainPage = new NavigationPage(new MainPage());
        }
    }
}
