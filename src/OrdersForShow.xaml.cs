/*
 * Loads and shows the orders for one show, and lets the user open an order, mark it as a favourite
 * or log out. On appearing, the page checks for a stored login hash and either loads the list or
 * opens the login page. GetList posts the hash, show id, client id and the app's date range to the
 * web service. A "not logged in" reply clears the hash; otherwise the JSON is parsed into orders,
 * and each order is flagged against the local favourites database. The favourite button then keeps
 * that database and each order's isFavorite/FavoriteID flags in step.
 */
using AiForms.Dialogs;
using AiForms.Dialogs.Abstractions;
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Net;
using System.Threading.Tasks;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;

namespace BRAVOVIO
{
    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class OrdersForShow : ContentPage
    {
        /// <summary>
        /// The show given to the constructor; its ShowId goes into the query and its ShowCode into
        /// the heading.
        /// </summary>
        ShowForWebservice _show;
        public OrdersForShow(ShowForWebservice show)
        {
            _show = show;
            InitializeComponent();
            NoOrders.IsVisible = false;
            App.OrderId = 0;
            App.ShowId = 0;
            // Pull-to-refresh reloads the list, and only clears the spinner after the load has
            // finished.
            OrdersListView.RefreshCommand = new Command(async () =>
            {
                await GetList();
                OrdersListView.IsRefreshing = false;
            });
        }

        protected async override void OnAppearing()
        {
            // A login counts only if the "hash" key exists and its string form is non-empty;
            // otherwise the login page is pushed modally.
            if (Application.Current.Properties.ContainsKey("hash") && !String.IsNullOrEmpty(Application.Current.Properties["hash"].ToString()))
            {
                await GetList();
            }
            else
            {
                await this.Navigation.PushModalAsync(new LoginPage());
            }
        }

        protected async Task GetList()
        {
            Configurations.LoadingConfig = new LoadingConfig()
            {
                IndicatorColor = Color.White,
                OverlayColor = Color.Black,
                Opacity = 0.4,
                DefaultMessage = "Loading..."
            };
            // Without a client id the value stays empty, so the query sends an empty
            // customer_email_address2.
            string client_id = "";
            try
            {
                // The indexer throws when the key is missing; the empty catch keeps the empty
                // default.
                client_id = Application.Current.Properties["client_id"].ToString();
            }
            catch { }

            // Unlike client_id, this assumes the "hash" key exists, which OnAppearing checks
            // first; any double quotes are stripped before the hash goes into the URL.
            string hash = Application.Current.Properties["hash"].ToString().Replace("\"", "");
            // Only the client id is URL-escaped; the dates are sent as month/day/four-digit year.
            var request = (HttpWebRequest)WebRequest.Create(WebserviceClasses.URL_PREFIX + "/api/XamarinWebservices/GetOrdersForShow?loginhash=" + hash + "&show_id=" + _show.ShowId.ToString() + "&customer_email_address2=" + Uri.EscapeDataString(client_id) + "&startDateRange=" + App.StartDate.ToString("MM/dd/yyyy") + "&endDateRange=" + App.EndDate.ToString("MM/dd/yyyy"));
            request.Method = "POST";
            request.ContentLength = 0;
            // Timeout is in milliseconds, so 9000 is nine seconds.
            request.Timeout = 9000;


            // The overlay set up in Configurations.LoadingConfig covers the page while the request
            // and the UI updates run.
            await Loading.Instance.StartAsync(async progress =>
            {
                try
                {
                    var response = await request.GetResponseAsync();
                    using (System.IO.StreamReader sr = new System.IO.StreamReader(response.GetResponseStream()))
                    {
                        string rawResponse = sr.ReadToEnd();
                        // The text is checked before JSON parsing because this reply is not an
                        // order list; ToLower makes the match case-insensitive.
                        if (rawResponse.ToLower().Contains("not logged in"))
                        {
                            // The hash is removed and saved, so the next OnAppearing also sends
                            // the user to login.
                            Application.Current.Properties.Remove("hash");
                            await Application.Current.SavePropertiesAsync();
                            await DisplayAlert("Session Timed Out", "Your session has expired and you will need to log in again.", "OK");
                            await this.Navigation.PushModalAsync(new LoginPage());
                        }
                        else
                        {
                            // The date-range text appears in the heading only when a client id is
                            // stored.
                            if (Application.Current.Properties.ContainsKey("client_id") && !string.IsNullOrEmpty(Application.Current.Properties["client_id"].ToString()))
                            {
                                ShowLabel.Text = "Orders for " + _show.ShowCode + " - " + App.Range.DisplayText;

                            }
                            else
                            {
                                ShowLabel.Text = "Orders for " + _show.ShowCode;

                            }
                            List<OrderForWebservice> orders = JsonConvert.DeserializeObject<List<OrderForWebservice>>(rawResponse);
                            if (orders.Count() > 0)
                            {

                                // Favourites are read only when there is at least one order to
                                // match.
                                List<FavoriteItem> faves = await (await FavoritesDatabase.Instance).GetItemsAsync();

                                // Each order takes the first favourite of type "Order" whose
                                // ItemID equals its LaborOrderId, so duplicate favourites don't
                                // change the result.
                                foreach(var order in orders)
                                {
                                    foreach (var fav in faves)
                                    {
                                        if(fav.Type == "Order" && fav.ItemID == order.LaborOrderId)
                                        {
                                            order.isFavorite = true;
                                            order.FavoriteID = fav.ID;
                                            break;
                                        }
                                    }
                                }
                                OrdersListView.ItemsSource = new ObservableCollection<OrderForWebservice>(orders);
                                OrdersListView.IsVisible = true;
                                NoOrders.IsVisible = false;
                                // Row height depends on the first order alone: 150 if it is a
                                // customer order, else 130.
                                if (orders[0].isCustomer)
                                {
                                    OrdersListView.RowHeight = 150;
                                }
                                else
                                {
                                    OrdersListView.RowHeight = 130;
                                }
                            }
                            else
                            {
                                OrdersListView.IsVisible = false;
                                NoOrders.IsVisible = true;
                            }
                        }
                    }
                }
                catch (Exception ex)
                {
                    // Any failure, whether network, parsing or UI, ends in the connection-error
                    // page.
                    await Navigation.PushModalAsync(new WebServiceConnectError());
                }
            });

        }

        async void OnItemSelected(object sender, SelectedItemChangedEventArgs e)
        {
            // Setting SelectedItem to null below raises this event again with null, and this check
            // ignores that call.
            if (e.SelectedItem != null)
            {
                var order = (OrderForWebservice)e.SelectedItem;
                // The selection is cleared after navigating, so the same row can be tapped again
                // later.
                await this.Navigation.PushAsync(new OrderDetail(order.LaborOrderId));
                ((ListView)sender).SelectedItem = null;
            }
        }
        async void OnPreviousPageButtonClicked(object sender, EventArgs e)
        {
            await this.Navigation.PopAsync();
        }
        public async void LogoutBtnEvent(object sender, EventArgs e)
        {
            // Stored credentials are cleared only when the server logout succeeds, so a failed
            // logout leaves the user signed in.
            bool loggedOut = await WebserviceClasses.LogoutOfApp();
            if (loggedOut == true)
            {
                Application.Current.Properties.Remove("hash");
                Application.Current.Properties.Remove("client_id");
                await Application.Current.SavePropertiesAsync();
                await this.Navigation.PopToRootAsync(false);
            }
            else
            {
                await DisplayAlert("Error", "An error occurred logging out.  Please try again.", "OK");
            }
        }

        async void ImageButton_Clicked(object sender, EventArgs e)
        {
            ImageButton btn = sender as ImageButton;
            // The button's CommandParameter carries the row's order object.
            OrderForWebservice order = btn.CommandParameter as OrderForWebservice;

            FavoritesDatabase database = await FavoritesDatabase.Instance;
            if (order.isFavorite)
            {

                order.isFavorite = false;
                // The favourite is found by the FavoriteID recorded when it was matched or saved.
                FavoriteItem fav = await database.GetItemAsync(order.FavoriteID);
                await database.DeleteItemAsync(fav);
            }
            else
            {

                FavoriteItem favorite = new FavoriteItem
                {
                    Name = order.ExhibitorName + " at " + order.ShowName,
                    ItemID = order.LaborOrderId,
                    Type = "Order"
                };
                await database.SaveItemAsync(favorite);
                order.isFavorite = true;
                // The id is read from the object after SaveItemAsync, so a later un-favourite can
                // find this record.
                order.FavoriteID = favorite.ID;
            }
        }
    }
}
