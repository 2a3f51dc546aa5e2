/*
 * Shows the signed-in user a list of regions and a list of locally stored favorites, and sends
 * them to the login page when no session is stored. Being logged in means a non-empty "hash" in
 * the application properties. A non-empty "client_id" switches the page to a customer mode, which
 * shows a date-range picker and a customer search button instead of the region search bar.
 * GetRegionList and doRegionSearch post to the web service with the hash and the shared
 * App.StartDate and App.EndDate. Each turns the returned id/name pairs into RegionView rows, and
 * each clears the hash and reopens login when the reply says "not logged in". The login page's
 * close callback runs ReInit, which repeats the setup done in OnAppearing.
 */
using Xamarin.Forms;
using System;
using System.Collections.Generic;
using VelbeRen_Barcode_Mobile;
using Xamarin.CommunityToolkit.UI.Views;
using System.IO;
using AiForms.Dialogs;
using System.Net;
using AiForms.Dialogs.Abstractions;
using Newtonsoft.Json;
using System.Threading.Tasks;
using System.Linq;

namespace BRAVOVIO
{
    /// <summary>
    /// The main page of the app, contains a list of regions along with a search at the top to filter the regions
    /// </summary>
    public partial class MainPage : ContentPage
    {
        /// <summary>
        /// The date-range choices bound to DaysPicker, built again from scratch on every
        /// SetPickerValues call.
        /// </summary>
        public List<DateRangePickerItems> ItemsForPicker { get; set; }
        /// <summary>
        /// Set true each time the page appears and false only after GetRegionList has bound a list.
        /// While it is true, a picker change does not fetch regions, so the picker setup during
        /// loading does not cause a second request.
        /// </summary>
        public bool firstLoad { get; set; }
        /// <summary>
        /// Keeps OnAppearing from pushing a second login modal when the page reappears behind or
        /// after the first one. It is set whenever a login page is pushed and cleared in ReInit
        /// once a hash exists.
        /// </summary>
        private bool _loginOpened = false;
        /// <summary>
        /// Constructor for the MainPage
        /// </summary>
        public MainPage()
        {
            InitializeComponent();

            // Clears the shared order and show selection so no earlier choice carries over into
            // this page.
            App.OrderId = default(int);
            App.ShowId = default(int);
            regionSearchBar.Text = "";
            // Pull-to-refresh reloads the regions, and only after the fetch finishes is the
            // spinner turned off.
            RegionsListView.RefreshCommand = new Command(async () =>
            {
                await GetRegionList();
                RegionsListView.IsRefreshing = false;
            });
            // Both ends start at today until DaysPicker_SelectedIndexChanged replaces them with
            // the chosen range.
            App.StartDate = DateTime.Now;
            App.EndDate = DateTime.Now;
            // Resets the App-wide search settings to their starting values.
            App.SearchDir1 = 0;
            App.SearchField1 = -1;
            App.SearchSel1 = -1;
            App.SearchSel2 = 0;
            App.SearchSel3 = 0;
            
        }

        /// <summary>
        /// Runs every time the page appears, used to check to see if the user is logged in or not,
        /// and performs the get list of regions, shows the login page if not logged in
        /// </summary>
        protected async override void OnAppearing()
        {
            base.OnAppearing();
            // Set before SetPickerValues runs, because selecting the default picker item raises
            // SelectedIndexChanged and must not start its own fetch.
            firstLoad = true;
            if (Xamarin.Forms.Application.Current.Properties.ContainsKey("hash") && !string.IsNullOrEmpty(Xamarin.Forms.Application.Current.Properties["hash"].ToString()))
            {
                // Customer mode, with the date range and customer search visible and the region
                // search bar hidden.
                if (Xamarin.Forms.Application.Current.Properties.ContainsKey("client_id") && !string.IsNullOrEmpty(Xamarin.Forms.Application.Current.Properties["client_id"].ToString()))
                {
                    regionSearchBar.IsVisible = false;
                    DateRangeGrid.IsVisible = true;
                    MainLabel.Text = "Regions with Recent Photos";
                    CustomerSearchButton.IsVisible = true;
                    SetPickerValues();
                }
                else
                {
                    regionSearchBar.IsVisible = true;
                    DateRangeGrid.IsVisible = false;
                    CustomerSearchButton.IsVisible = false;
                    MainLabel.Text = "Regions";
                }

                Constants.PerformedFingerprint();
                await GetRegionList();

                // Clearing ItemsSource first makes the ListView rebind even if the new list looks
                // the same.
                FavoritesListView.ItemsSource = null;
                // FavoritesDatabase.Instance is itself awaited to get the database, and then the
                // item query is awaited.
                List<FavoriteItem> favorites = await (await FavoritesDatabase.Instance).GetItemsAsync();
                FavoritesListView.ItemsSource = favorites;
            }
            else
            {
                // When a login page was already pushed and the page appears again with no hash,
                // only the picker values are refreshed, so the user is not stacked a second login
                // modal.
                if (!_loginOpened)
                {
                    LoginPage loginPage = new LoginPage();
                    // After login closes, ReInit loads the page if a hash was stored.
                    loginPage.ClosedCallbackEvent += (sender, e) =>
                    {
                        ReInit();
                    };
                    _loginOpened = true;
                    await this.Navigation.PushModalAsync(loginPage);
                }
                else
                {
                    this.SetPickerValues();
                }
            }
        }

        /// <summary>
        /// Re-initializes the page after logging in
        /// </summary>
        protected void ReInit()
        {
            // Does nothing when no hash was saved, which leaves _loginOpened set.
            if (Xamarin.Forms.Application.Current.Properties.ContainsKey("hash") && !string.IsNullOrEmpty(Xamarin.Forms.Application.Current.Properties["hash"].ToString()))
            {
                _loginOpened = false;
                Constants.PerformedFingerprint();

                // Runs the view changes and the reload on the main thread because they update
                // controls.
                Device.BeginInvokeOnMainThread(async () =>
                {
                    if (Xamarin.Forms.Application.Current.Properties.ContainsKey("client_id") && !string.IsNullOrEmpty(Xamarin.Forms.Application.Current.Properties["client_id"].ToString()))
                    {
                        regionSearchBar.IsVisible = false;
                        DateRangeGrid.IsVisible = true;
                        MainLabel.Text = "Regions with Recent Photos";
                        CustomerSearchButton.IsVisible = true;
                        SetPickerValues();
                    }
                    else
                    {
                        regionSearchBar.IsVisible = true;
                        DateRangeGrid.IsVisible = false;
                        CustomerSearchButton.IsVisible = false;
                        MainLabel.Text = "Regions";
                    }

                    Constants.PerformedFingerprint();
                    await this.GetRegionList();

                    FavoritesListView.ItemsSource = null;
                    List<FavoriteItem> favorites = await (await FavoritesDatabase.Instance).GetItemsAsync();
                    FavoritesListView.ItemsSource = favorites;
                });
            }
        }

        /// <summary>
        /// Retrieves the list of regions from the webservice
        /// </summary>
        protected async Task GetRegionList()
        {
            // Repeats the mode switch so that refreshes and search-clears also leave the controls
            // in the right state.
            if (Xamarin.Forms.Application.Current.Properties.ContainsKey("client_id") && !string.IsNullOrEmpty(Xamarin.Forms.Application.Current.Properties["client_id"].ToString()))
            {
                regionSearchBar.IsVisible = false;
                DateRangeGrid.IsVisible = true;
                MainLabel.Text = "Regions with Recent Photos";
                CustomerSearchButton.IsVisible = true;
            }
            else
            {
                regionSearchBar.IsVisible = true;
                DateRangeGrid.IsVisible = false;
                CustomerSearchButton.IsVisible = false;
                MainLabel.Text = "Regions";
            }
            
            // The loading overlay settings are global, so they are set just before
            // Loading.Instance.StartAsync uses them.
            LoadingConfig config = new LoadingConfig()
            {
                IndicatorColor = Color.White,
                OverlayColor = Color.Black,
                Opacity = 0.4,
                DefaultMessage = "Loading..."
            };
            Configurations.LoadingConfig = config;

            
            regionSearchBar.Text = "";
            WebRequest request;
            // If a property is missing, the empty catch leaves these as empty strings, and the
            // request is still sent with empty values.
            var hash = "";
            try
            {
                // Quote characters are stripped from the stored hash before it goes into the query
                // string.
                hash = Xamarin.Forms.Application.Current.Properties["hash"].ToString().Replace("\"", "");
            }
            catch { }
            var app_client_id = "";
            try
            {
                app_client_id = Xamarin.Forms.Application.Current.Properties["client_id"].ToString();
            }
            catch { }

            // All inputs go in the query string. Only the client id is escaped, and both dates use
            // the month/day/four-digit-year pattern.
            request = WebRequest.Create(WebserviceClasses.URL_PREFIX + "/api/XamarinWebservices/GetRegions?loginhash=" + hash + "&client_email=" + Uri.EscapeDataString(app_client_id) + "&start=" + App.StartDate.ToString("MM/dd/yyyy") + "&end=" + App.EndDate.ToString("MM/dd/yyyy"));

            // A POST with an empty body, since every parameter is already in the URL.
            request.Method = "POST";
            request.ContentLength = 0;
            request.Timeout = 9000;
            // The overlay stays up while the lambda runs the request and binds the result.
            await Loading.Instance.StartAsync(async progress =>
           {
               // retrieve the response body as Stream
               try
               {
                   WebResponse response = await request.GetResponseAsync();
                   using (StreamReader streamReader = new StreamReader(response.GetResponseStream()))
                   {
                       string receivingData = streamReader.ReadToEnd();
                       // The check ignores case and looks for the phrase anywhere in the body, so
                       // it is handled before any attempt to parse JSON.
                       if (receivingData.ToLower().Contains("not logged in"))
                       {
                           // The overlay is hidden first so the alert and login page are not
                           // covered by it.
                           Loading.Instance.Hide();
                           // Only the hash is removed and saved, so the client_id and its customer
                           // mode survive the new login.
                           Xamarin.Forms.Application.Current.Properties.Remove("hash");
                           await Xamarin.Forms.Application.Current.SavePropertiesAsync();
                           await DisplayAlert("Session Timed Out", "Your session has expired and you will need to log in again.", "OK");
                           LoginPage loginPage = new LoginPage();
                           loginPage.ClosedCallbackEvent += (sender, e) =>
                           {
                               ReInit();
                           };
                           _loginOpened = true;
                           await this.Navigation.PushModalAsync(loginPage);
                       }
                       else
                       {
                           // Expects a JSON array of Newtonsoft's KeyValuePair shape, such as
                           // [{"Key":4,"Value":"North (12)"}].
                           List<KeyValuePair<int, string>> data = JsonConvert.DeserializeObject<List<KeyValuePair<int, string>>>(receivingData);

                           List<RegionView> rList = new List<RegionView>();
                           foreach (KeyValuePair<int, string> KVP in data)
                           {
                               RegionView rView = new RegionView();
                               rView.RegionId = KVP.Key;
                               rView.RegionNameWithCount = KVP.Value;
                               String[] separator = { "(" };
                               // Splits at the first "(" only. "North (12)" gives "North" after
                               // Trim, and a name with no "(" is kept whole.
                               var arrString = KVP.Value.Split(separator, 2, StringSplitOptions.None);
                               rView.RegionNameWithoutCount = arrString[0].Trim();
                               rList.Add(rView);
                           }
                           RegionsListView.ItemsSource = null;
                           RegionsListView.ItemsSource = rList;
                           // Only reached after a successful bind, which lets later picker changes
                           // trigger fetches.
                           firstLoad = false;
                       }
                   }
               }
               catch (Exception ex)
               {
                   // Any failure here, such as a network error, an HTTP error status or unparsable
                   // JSON, shows the connection-error modal.
                   await this.Navigation.PushModalAsync(new WebServiceConnectError());
               }
           });
        }

        /// <summary>
        /// Runs when an item from the list is selected.  Opens up a list of shows for the region.
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        protected async void OnItemSelected(object sender, SelectedItemChangedEventArgs e)
        {
            // Clearing the selection below raises this event again with null, which this check
            // ignores.
            if (e.SelectedItem != null)
            {
                RegionView region = (RegionView)e.SelectedItem;
                // Opens the region's shows. Resetting SelectedItem afterwards lets the same row be
                // tapped again.
                await this.Navigation.PushAsync(new ShowsForRegion(region));
                ((ListView)sender).SelectedItem = null;
            }
        }

        /// <summary>
        /// Runs when the logout button is pressed, removes the hash from the properties and displays the login page
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        public async void logoutBtnClicked(object sender, EventArgs e)
        {
            // The local credentials are removed only when the server logout reports success.
            // Otherwise the user stays signed in and sees an error.
            bool isLogoutSuccessful = await WebserviceClasses.LogoutOfApp();
            if (isLogoutSuccessful)
            {
                // Unlike a session timeout, logout removes both the hash and the client_id, so the
                // next login starts without customer mode.
                Xamarin.Forms.Application.Current.Properties.Remove("hash");
                Xamarin.Forms.Application.Current.Properties.Remove("client_id");

                await Xamarin.Forms.Application.Current.SavePropertiesAsync();

                LoginPage loginPage = new LoginPage();
                loginPage.ClosedCallbackEvent += (senderX, eX) =>
                {
                    ReInit();
                };
                _loginOpened = true;
                await this.Navigation.PushModalAsync(loginPage);
            }
            else
            {
                await DisplayAlert("Error", "An error occurred logging out.  Please try again.", "OK");
            }
        }

        /// <summary>
        /// Runs when the user searches for a region in the search bar at the top
        /// </summary>
        private async void doRegionSearch(object sender, EventArgs e)
        {
            LoadingConfig config = new LoadingConfig()
            {
                IndicatorColor = Color.White,
                OverlayColor = Color.Black,
                Opacity = 0.4,
                DefaultMessage = "Loading..."
            };
            Configurations.LoadingConfig = config;

            SearchBar searchBar = (SearchBar)sender;
            WebRequest request;

            var hash = Xamarin.Forms.Application.Current.Properties["hash"].ToString().Replace("\"", "");
            // Sends the typed region name escaped, with a null search text sent as empty, and uses
            // the same shared date range as GetRegionList.
            request = WebRequest.Create(WebserviceClasses.URL_PREFIX + "/api/XamarinWebservices/RegionSearch?loginhash=" + hash + "&region_name=" + Uri.EscapeDataString(searchBar.Text ?? "") + "&start=" + App.StartDate.ToString("MM/dd/yyyy") + "&end=" + App.EndDate.ToString("MM/dd/yyyy"));

            request.Method = "POST";
            request.ContentLength = 0;
            request.Timeout = 9000;
            await Loading.Instance.StartAsync(async progress =>
            {
                // retrieve the response body as Stream
                try
                {
                    WebResponse response = await request.GetResponseAsync();
                    using (StreamReader streamReader = new StreamReader(response.GetResponseStream()))
                    {
                        string receivingData = streamReader.ReadToEnd();

                        if (receivingData.ToLower().Contains("not logged in"))
                        {
                            Loading.Instance.Hide();
                            Xamarin.Forms.Application.Current.Properties.Remove("hash");
                            await Xamarin.Forms.Application.Current.SavePropertiesAsync();
                            await DisplayAlert("Session Timed Out", "Your session has expired and you will need to log in again.", "OK");
                            LoginPage loginPage = new LoginPage();
                            loginPage.ClosedCallbackEvent += (senderX, eX) =>
                            {
                                ReInit();
                            };
                            _loginOpened = true;
                            await this.Navigation.PushModalAsync(loginPage);
                            // Leaves the lambda so the "not logged in" text is never parsed as
                            // JSON.
                            return;
                        }

                        List<KeyValuePair<int, string>> data = JsonConvert.DeserializeObject<List<KeyValuePair<int, string>>>(receivingData);

                        List<RegionView> rList = new List<RegionView>();
                        foreach (KeyValuePair<int, string> KVP in data)
                        {
                            RegionView rView = new RegionView();
                            rView.RegionId = KVP.Key;
                            rView.RegionNameWithCount = KVP.Value;
                            // Search results split at "|" rather than "(". "North | 12" gives
                            // "North" after Trim.
                            String[] separator = { "|" };
                            var arrString = KVP.Value.Split(separator, 2, StringSplitOptions.None);
                            rView.RegionNameWithoutCount = arrString[0].Trim();
                            rList.Add(rView);
                        }
                        RegionsListView.ItemsSource = null;
                        RegionsListView.ItemsSource = rList;
                    }
                }
                catch (Exception ex)
                {
                    await this.Navigation.PushModalAsync(new WebServiceConnectError());
                }
            });
        }


        /// <summary>
        /// Runs when the text is changed in the region search bar.  If the text is removed, it
        /// re-displays the whole list of regions
        /// </summary>
        private async void doRegionSearchCheck(object sender, TextChangedEventArgs e)
        {
            // Only an emptied search bar acts here, restoring the full list. Typing text does not
            // search from this handler.
            if (string.IsNullOrEmpty(e.NewTextValue))
            {
                await GetRegionList();
            }
        }

        /// <summary>
        /// Sets the picker values
        /// </summary>
        private void SetPickerValues()
        {
            // Each item pairs a label with either a day count as text or a keyword that
            // DaysPicker_SelectedIndexChanged checks for.
            ItemsForPicker = new List<DateRangePickerItems>();
            ItemsForPicker.Add(new DateRangePickerItems("Last 7 Days", "7"));
            DateRangePickerItems fifteendays = new DateRangePickerItems("Last 15 Days", "15");
            ItemsForPicker.Add(fifteendays);
            ItemsForPicker.Add(new DateRangePickerItems("Last 30 Days", "30"));
            ItemsForPicker.Add(new DateRangePickerItems("Last 60 Days", "60"));
            ItemsForPicker.Add(new DateRangePickerItems("Last 180 Days", "180"));
            ItemsForPicker.Add(new DateRangePickerItems("This Year", "this year"));
            ItemsForPicker.Add(new DateRangePickerItems("Today", "today"));
            ItemsForPicker.Add(new DateRangePickerItems("Yesterday", "yesterday"));

            DaysPicker.ItemsSource = ItemsForPicker;

            // With no current selection and no saved App.Range, the picker defaults to the last 15
            // days.
            if (DaysPicker.SelectedItem == null && App.Range == null)
            {
                DaysPicker.SelectedItem = fifteendays;
            }
            else
            {
                // ItemsForPicker was just rebuilt, so App.Range is a different object from every
                // new item. The loop below matches by DisplayText and NumDays and selects by index
                // instead.
                DaysPicker.SelectedItem = App.Range;
                try
                {
                    Int32 itemCount = ItemsForPicker.Count();
                    Int32 iPos = -1;
                    // The loop has no break, so the last match wins. The labels are all distinct,
                    // so at most one item matches.
                    for (Int32 i = 0; i < itemCount; i++)
                    {
                        if (ItemsForPicker[i].DisplayText == App.Range.DisplayText && ItemsForPicker[i].NumDays == App.Range.NumDays)
                        {
                            iPos = i;
                        }
                    }
                    if (iPos != -1)
                    {
                        DaysPicker.SelectedIndex = iPos;
                    }
                }
                catch
                {

                }
            }
        }

        private async void DaysPicker_SelectedIndexChanged(object sender, EventArgs e)
        {
            Picker picker = (Picker)sender;
            try
            {
                // Null when the picker has no selection.
                DateRangePickerItems selectedDateRange = ((DateRangePickerItems)picker.SelectedItem);
                if (selectedDateRange != null)
                {
                    // Stored on App so SetPickerValues can restore the same choice the next time
                    // the page is set up.
                    App.Range = selectedDateRange;
                }

                Int32 numDays = -1;
                try
                {
                    // Numeric strings convert, and keywords such as "today" throw and fall back to
                    // -1.
                    numDays = Convert.ToInt32(selectedDateRange.NumDays);
                }
                catch
                {
                    numDays = -1;
                }
                if (numDays > 0)
                {
                    // For "30", the start is midnight 30 days before today and the end is midnight
                    // today.
                    numDays *= -1;
                    App.StartDate = DateTime.Now.Date.AddDays(numDays);
                    App.EndDate = DateTime.Now.Date;
                }
                else
                {
                    // Keyword ranges. A null selection fails on NumDays here and ends in the outer
                    // catch without changing the dates.
                    if (selectedDateRange.NumDays == "this year")
                    {
                        // "this year" covers the first of January through the thirty-first of
                        // December of the current year.
                        App.StartDate = new DateTime(DateTime.Now.Year, 1, 1).Date;
                        App.EndDate = new DateTime(DateTime.Now.Year, 12, 31).Date;
                    }

                    if (selectedDateRange.NumDays == "today")
                    {
                        App.StartDate = DateTime.Now.Date;
                        App.EndDate = DateTime.Now.Date;
                    }

                    if (selectedDateRange.NumDays == "yesterday")
                    {
                        App.StartDate = DateTime.Now.Date.AddDays(-1);
                        App.EndDate = DateTime.Now.Date.AddDays(-1);
                    }
                }

                // During the first load the picker's default selection only sets the dates, and
                // OnAppearing does the fetch.
                if (!firstLoad)
                {
                    await this.GetRegionList();
                }
            }
            catch
            {
                return;
            }
        }
        /// <summary>
        /// The action when the search button is pressed
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private async void CustomerSearchButton_Clicked(object sender, EventArgs e)
        {
            // Opens the search page on top of this one in the navigation stack.
            await Navigation.PushAsync(new SearchPage());
        }

        /// <summary>
        /// Used to open the show/order information when a favorite is selected
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        protected async void OnFavoriteSelected(object sender, SelectedItemChangedEventArgs e)
        {
            if (e.SelectedItem != null)
            {
                FavoriteItem favoriteSelected = (FavoriteItem)e.SelectedItem;

                // Favorites are either "Order" or "Show". Any other Type opens nothing, but the
                // selection is still cleared.
                if (favoriteSelected.Type == "Order")
                {
                    await Navigation.PushAsync(new OrderDetail(favoriteSelected.ItemID));
                }
                else if (favoriteSelected.Type == "Show")
                {
                    // Only the id and code are filled in, and the show code comes from the
                    // favorite's Name, which is all OrdersForShow receives.
                    ShowForWebservice selectedShow = new ShowForWebservice();
                    selectedShow.ShowId = favoriteSelected.ItemID;
                    selectedShow.ShowCode = favoriteSelected.Name;
                    await Navigation.PushAsync(new OrdersForShow(selectedShow));
                }

                ((ListView)sender).SelectedItem = null;
            }
        }
        /// <summary>
        /// Used to delete this favorite from this device
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private async void DeleteFavorite_Clicked(object sender, EventArgs e)
        {
            // The favorite to delete travels in the tapped button's CommandParameter.
            ImageButton imageButton = sender as ImageButton;
            FavoriteItem favorite = imageButton.CommandParameter as FavoriteItem;

            FavoritesDatabase database = await FavoritesDatabase.Instance;
            await database.DeleteItemAsync(favorite);

            // Reloads from the database so the list shows exactly what remains after the delete.
            List<FavoriteItem> items = await database.GetItemsAsync();
            FavoritesListView.ItemsSource = null;
            FavoritesListView.ItemsSource = items;
        }

        /// <summary>
        /// Used to delete all favorites for this device
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private async void removeAllFavorites(object sender, EventArgs e)
        {
            // The two-button DisplayAlert returns true only when "Yes" is chosen.
            bool willDelete = await DisplayAlert("Delete", "Are you sure you want to delete all favorites?", "Yes", "No");
            if (willDelete)
            {
                FavoritesDatabase database = await FavoritesDatabase.Instance;
                await database.DeleteAllItems();

                List<FavoriteItem> items = await database.GetItemsAsync();
                FavoritesListView.ItemsSource = null;
                FavoritesListView.ItemsSource = items;
            }
        }
    }
}
