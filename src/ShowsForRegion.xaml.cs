/*
 * Shows the list of shows for one region. It fetches them from the web service using the stored
 * login hash and the app's date range, then checks each against the local favorites database.
 * OnAppearing and pull-to-refresh both run GetList. The search bar, shown only when no client_id
 * is stored, replaces the list with search results, and clearing its text reloads the full list.
 * Both requests are body-less POSTs: a reply containing "not logged in" drops the stored hash and
 * opens the login page, and any exception opens the connection error page.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.IO;
using System.Linq;
using System.Net;
using System.Threading.Tasks;
using AiForms.Dialogs;
using AiForms.Dialogs.Abstractions;
using Newtonsoft.Json;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;

namespace BRAVOVIO
{
    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class ShowsForRegion : ContentPage
    {
        #region Fields 

        /// <summary>
        /// Region passed to the constructor; its RegionId goes into both request URLs and its name
        /// into the heading.
        /// </summary>
        private RegionView _region;

        #endregion 

        #region Constructors 

        /// <summary>
        /// Resets App.OrderId and App.ShowId to 0 whenever this page is built. The refresh command
        /// awaits GetList before clearing IsRefreshing, so the pull spinner stays until loading or
        /// the error page is done.
        /// </summary>
        public ShowsForRegion(RegionView region)
        {
            _region = region; 
            InitializeComponent();
            App.OrderId = 0;
            App.ShowId = 0;
            ShowsListView.RefreshCommand = new Command(async () =>
            {
                await GetList();
                ShowsListView.IsRefreshing = false;
            });
        }

        #endregion 

        #region Overriden Methods 

        /// <summary>
        /// Runs on every appearance, including a return from a pushed page, so the list is fetched
        /// again each time. Without a non-empty "hash" property it opens the login page and loads
        /// nothing.
        /// </summary>
        protected override async void OnAppearing()
        {
            if (Application.Current.Properties.ContainsKey("hash") && !string.IsNullOrEmpty(Application.Current.Properties["hash"].ToString()))
            {
                if (Application.Current.Properties.ContainsKey("client_id") && !string.IsNullOrEmpty(Application.Current.Properties["client_id"].ToString()))
                {
                    showSearchBar.IsVisible = false;
                }
                else
                {
                    showSearchBar.IsVisible = true;
                }
                await GetList(); 
            }
            else
            {
                await Navigation.PushModalAsync(new LoginPage());
            }
        }

        #endregion 

        #region Methods 

        /// <summary>
        /// The heading adds App.Range.DisplayText only when a client_id is stored. The loading
        /// overlay is configured before StartAsync uses it, and the search text is cleared so it
        /// matches the full list being loaded.
        /// </summary>
        protected async Task GetList()
        {
            if (Application.Current.Properties.ContainsKey("client_id") && !string.IsNullOrEmpty(Application.Current.Properties["client_id"].ToString()))
            {
                showSearchBar.IsVisible = false;
                RegionLabel.Text = "Shows For " + _region.RegionNameWithoutCount + " - " + App.Range.DisplayText;
            }
            else
            {
                showSearchBar.IsVisible = true;
                RegionLabel.Text = "Shows For " + _region.RegionNameWithoutCount;
            }
            Configurations.LoadingConfig = new LoadingConfig
            {
                IndicatorColor = Color.White,
                OverlayColor = Color.Black,
                Opacity = 0.4,
                DefaultMessage = "Loading..."
            }; 
            showSearchBar.Text = "";
            // Starts empty so that a missing client_id, whose lookup throws and is swallowed,
            // sends an empty customer_email_addr instead of failing the load.
            string email = "";
            try
            {
                email = Application.Current.Properties["client_id"].ToString();
            }
            catch { }
            // The stored hash may carry surrounding quotes, so they are stripped before it goes
            // into the query string; the customer's email is escaped and the other parameters
            // are sent unencoded.
            string hash = Application.Current.Properties["hash"].ToString().Replace("\"", "");
            // Dates use the custom format MM/dd/yyyy: two-digit month, two-digit day and
            // four-digit year, separated by slashes.
            var request = WebRequest.Create(WebserviceClasses.URL_PREFIX + "/api/XamarinWebservices/GetShowsForRegion?loginhash=" + hash + "&region_id=" + _region.RegionId+"&customer_email_addr=" +Uri.EscapeDataString(email) +"&startRange="+App.StartDate.ToString("MM/dd/yyyy")+"&endRange=" +App.EndDate.ToString("MM/dd/yyyy"));
            request.Method = "POST";
            request.ContentLength = 0;
            // Timeout is in milliseconds, so this allows nine seconds.
            request.Timeout = 9000;
            // StartAsync shows the overlay configured above while the lambda runs; the awaits
            // inside keep it up until the list is set or an error page is pushed.
            await Loading.Instance.StartAsync(async (progress) =>
            {
                try
                {
                    var response = await request.GetResponseAsync();
                    using (var reader = new StreamReader(response.GetResponseStream()))
                    {
                        var output = reader.ReadToEnd();
                        // Case-insensitive substring check on the raw body, done before JSON
                        // parsing, so an expired-session reply never reaches the deserializer.
                        if (output.ToLower().Contains("not logged in"))
                        {
                            Application.Current.Properties.Remove("hash");
                            await Application.Current.SavePropertiesAsync();
                            await DisplayAlert("Session Timed Out", "Your session has expired and you will need to log in again.", "OK");
                            await Navigation.PushModalAsync(new LoginPage());
                        }
                        else
                        {
                            var shows = JsonConvert.DeserializeObject<List<ShowForWebservice>>(output);
                            // Cleared first so the view rebinds to the new collection; an empty
                            // result still ends with an empty list assigned at the end.
                            ShowsListView.ItemsSource = null;
                            if(shows.Count > 0)
                            {
                                // Newest first. For each show, the first favorite of type "Show"
                                // with the same ItemID sets isFavorite and FavoriteID, and break
                                // stops there, so if two rows match, the earlier one's ID is used.
                                // Shows with no match keep the values they were deserialized with.
                                shows = shows.OrderByDescending(s => s.StartDateTime).ToList(); 
                                var favs = await (await FavoritesDatabase.Instance).GetItemsAsync();
                                foreach(ShowForWebservice show in shows)
                                {
                                    foreach (FavoriteItem fav in favs)
                                    {
                                        if(fav.Type == "Show" && fav.ItemID == show.ShowId)
                                        {
                                            show.isFavorite = true;
                                            show.FavoriteID = fav.ID; 
                                            break; 
                                        }
                                    }
                                }
                            }
                            
                            ShowsListView.ItemsSource = new ObservableCollection<ShowForWebservice>(shows);
                        }
                    }
                }
                catch (Exception ex)
                {
                    // Any failure in the block, whether network, timeout, JSON or database, leads
                    // here and opens the error page modally.
                    await Navigation.PushModalAsync(new WebServiceConnectError());
                }
            });
        }
        /// <summary>
        /// The selection is reset after the push so that tapping the same show again raises the
        /// event; the reset itself raises it with null, which the check skips.
        /// </summary>
        private async void OnItemSelected(object sender, SelectedItemChangedEventArgs e)
        {
            if (e.SelectedItem != null)
            {
                ShowForWebservice show = (ShowForWebservice)e.SelectedItem;
                await Navigation.PushAsync(new OrdersForShow(show));
                ((ListView)sender).SelectedItem = null;
            }
        }
        private async void OnPreviousPageButtonClicked(object sender, EventArgs e)
        {
            await Navigation.PopAsync();
        }
        /// <summary>
        /// Local login data is removed only when the server logout reports success; otherwise the
        /// user stays logged in and sees the alert. The pop to the root page is not animated.
        /// </summary>
        public async void LogoutBtnEvent(object sender, EventArgs e)
        {
            if (await WebserviceClasses.LogoutOfApp())
            {
                Application.Current.Properties.Remove("hash");
                Application.Current.Properties.Remove("client_id");
                await Application.Current.SavePropertiesAsync();
                await Navigation.PopToRootAsync(false);
            }
            else
            {
                await DisplayAlert("Error", "An error occurred logging out.  Please try again.", "OK");
            }
        }
        /// <summary>
        /// Sends only the hash, region and name, with no date range or email. The name goes through
        /// WebUtility.UrlEncode, so a space becomes "+". For example, "Blue Moon" is sent as
        /// "Blue+Moon".
        /// </summary>
        private async void doShowSearch(object sender, EventArgs e)
        {
            Configurations.LoadingConfig = new LoadingConfig
            {
                IndicatorColor = Color.White,
                OverlayColor = Color.Black,
                Opacity = 0.4,
                DefaultMessage = "Loading..."
            };
            SearchBar bar = (SearchBar)sender;
            string hash = Application.Current.Properties["hash"].ToString().Replace("\"", "");
            var request = WebRequest.Create(WebserviceClasses.URL_PREFIX + "/api/XamarinWebservices/SearchShowsForRegion?loginhash=" + hash + "&region_id=" + _region.RegionId + "&show_name=" + WebUtility.UrlEncode(bar.Text));
            request.Method = "POST";
            request.ContentLength = 0;
            request.Timeout = 9000;
            await Loading.Instance.StartAsync(async (progress) =>
            {
                try
                {
                    var response = await request.GetResponseAsync();
                    using (var reader = new StreamReader(response.GetResponseStream()))
                    {
                        var output = reader.ReadToEnd();
                        if (output.ToLower().Contains("not logged in"))
                        {
                            Application.Current.Properties.Remove("hash");
                            await Application.Current.SavePropertiesAsync();
                            await DisplayAlert("Session Timed Out", "Your session has expired and you will need to log in again.", "OK");
                            await Navigation.PushModalAsync(new LoginPage());
                        }
                        else
                        {
                            // Search results are not sorted, but are marked with favourites as
                            // in GetList, so a starred show is not saved twice.
                            var shows = JsonConvert.DeserializeObject<List<ShowForWebservice>>(output);
                            var favs = await (await FavoritesDatabase.Instance).GetItemsAsync();
                            foreach (ShowForWebservice show in shows)
                            {
                                // Unlike GetList, every result gets both fields set: no match
                                // gives false and 0.
                                FavoriteItem fav = favs.FirstOrDefault(f => f.Type == "Show" && f.ItemID == show.ShowId);
                                show.isFavorite = fav != null;
                                show.FavoriteID = fav?.ID ?? 0;
                            }
                            ShowsListView.ItemsSource = null;
                            ShowsListView.ItemsSource = shows;
                        }
                    }
                }
                catch (Exception ex)
                {
                    await Navigation.PushModalAsync(new WebServiceConnectError());
                }
            });
        }
        /// <summary>
        /// Only a change to empty text reloads the full list; typing alone sends no request, and
        /// the search runs from doShowSearch.
        /// </summary>
        private async void doShowSearchCheck(object sender, TextChangedEventArgs e)
        {
            if (string.IsNullOrEmpty(e.NewTextValue))
            {
                await GetList();
            }
        }
        /// <summary>
        /// The button's CommandParameter is expected to be the row's show. Removing a favorite
        /// loads the stored row by FavoriteID and deletes it, so FavoriteID must match the database
        /// ID.
        /// </summary>
        private async void ImageButton_Clicked(object sender, EventArgs e)
        {
            var image = sender as ImageButton;
            ShowForWebservice show = image.CommandParameter as ShowForWebservice;
            var database = await FavoritesDatabase.Instance;
            if (show.isFavorite)
            {
                show.isFavorite = false;
                FavoriteItem fav = await database.GetItemAsync(show.FavoriteID);
                await database.DeleteItemAsync(fav);
            }
            else
            {
                // The name joins show and region, for example "Hamlet at North". FavoriteID is
                // copied from fav.ID after the save, so a later removal uses whatever ID the save
                // left on the item.
                FavoriteItem fav = new FavoriteItem();
                fav.Name = show.ShowName + " at " + show.RegionName;
                fav.ItemID = show.ShowId;
                fav.Type = "Show";
                await database.SaveItemAsync(fav);
                show.isFavorite = true;
                show.FavoriteID = fav.ID;
            }
        }
        #endregion 
    }
}
