/*
 * Shows the results of an order search fetched from a web service, with a summary of the criteria
 * used. The constructor stores the search inputs and wires pull-to-refresh to GetSearchResults.
 * OnAppearing loads results only when a login hash is stored, and otherwise opens the login page.
 * GetSearchResults rebuilds the criteria labels, posts the query under a loading overlay, then
 * either fills the list, shows the empty-results view, or sends the user to log in again.
 * Selecting a row opens that order's detail, and logout clears the stored session keys.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;

using System.Net;
using System.IO;
using Newtonsoft.Json;
using BRAVOVIO.Models;
using AiForms.Dialogs;
using AiForms.Dialogs.Abstractions;
using System.Web;

namespace BRAVOVIO
{
    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class SearchResults : ContentPage
    {
        public string SearchVals { get; set; }
        public List<KeyValuePair<string, string>> searchCriteria { get; set; }

        public string SortColumn { get; set; }

        public string SortDirection { get; set; }

        public SearchResults(string search_vals, List<KeyValuePair<string, string>> search_criteria, string sort_column, string sort_order)
        {
            InitializeComponent();

            SearchVals = search_vals;
            searchCriteria = search_criteria;
            SortColumn = sort_column;
            SortDirection = sort_order;

            // Pull-to-refresh reruns the same query and clears the spinner afterwards; without
            // resetting IsRefreshing the list would stay in its refreshing state.
            ResultsListView.RefreshCommand = new Command(async () =>
            {
                await GetSearchResults();
                ResultsListView.IsRefreshing = false;
            });

            // Both App-wide ids are reset to 0 every time this page is constructed.
            App.OrderId = 0;
            App.ShowId = 0;
        }

        protected override async void OnAppearing()
        {
            // OnAppearing fires each time the page becomes visible again, so coming back from an
            // order detail or from login reloads the results.
            if (Application.Current.Properties.ContainsKey("hash") && !String.IsNullOrEmpty(Application.Current.Properties["hash"].ToString()))
            {
                await GetSearchResults();
            }
            else
            {
                await Navigation.PushModalAsync(new LoginPage());
            }
        }

        protected async Task GetSearchResults()
        {
            // This replaces the global loading-dialog configuration on every load, not just for
            // this page.
            AiForms.Dialogs.Abstractions.Configurations.LoadingConfig = new LoadingConfig()
                                                            {
                IndicatorColor = Color.White,
                OverlayColor = Color.Black,
                Opacity = 0.4,
                DefaultMessage = "Loading...",
            };

            // The labels are cleared first so that repeated loads and refreshes don't stack
            // duplicate criteria lines.
            SearchCriteriaDisplay.Children.Clear();

            foreach (KeyValuePair<string, string> kvp in searchCriteria)
            {
                Label criterionLabel = new Label();
                criterionLabel.Text = "Searching on " + kvp.Key + ": " + kvp.Value;
                criterionLabel.FontSize = 16;
                SearchCriteriaDisplay.Children.Add(criterionLabel);
            }

            Label sortLabel = new Label();
            // SortColumn and SortDirection only appear in this label; the request below does not
            // include them.
            sortLabel.Text = "Sorted by: " + SortColumn + " " + SortDirection;
            sortLabel.FontSize = 16;
            SearchCriteriaDisplay.Children.Add(sortLabel);

            // Any double quotes stored around the hash are stripped before it goes into the query
            // string.
            string hash = Application.Current.Properties["hash"].ToString().Replace("\"", "");

            HttpWebRequest request = (HttpWebRequest)WebRequest.Create(WebserviceClasses.URL_PREFIX + "/api/XamarinWebServices/GetSearchResults?search_login_hash=" + hash + "&searchVals=" + SearchVals);
            request.Method = "POST";
            // The POST has an empty body, and every parameter travels in the URL.
            request.ContentLength = 0;
            // 9000 ms; a timeout throws from GetResponseAsync and ends in the outer catch, which
            // opens the connection error page.
            request.Timeout = 9000;
            await Loading.Instance.StartAsync(async progress =>
            {
                try
                {
                    var response = await request.GetResponseAsync();

                    using (StreamReader sr = new StreamReader(response.GetResponseStream()))
                    {
                        var result = sr.ReadToEnd();

                        // The session check is case-insensitive and runs before any JSON parsing,
                        // because this reply is not a result list.
                        if(result.ToLower().Contains("not logged in"))
                        {
                            // The removal is saved so that the next OnAppearing check also sees no
                            // hash and goes to login.
                            Application.Current.Properties.Remove("hash");
                            await Application.Current.SavePropertiesAsync();
                            await DisplayAlert("Session Timed Out", "Your session has expired and you will need to log in again.", "OK");
                            await Navigation.PushModalAsync(new LoginPage());
                            return;
                        }

                        // Parse failures are shown as "no results", not as a connection error. For
                        // example, if the body deserializes to null, Count() throws and this inner
                        // catch shows the empty view.
                        try
                        {
                            List<BravovioCustomerSearchOrders_Result> results = JsonConvert.DeserializeObject<List<BravovioCustomerSearchOrders_Result>>(result);

                            if (results.Count() > 0)
                            {
                                NoSearchResults.IsVisible = false;
                                ResultsListView.IsVisible = true;
                                ResultsListView.ItemsSource = results;
                            }
                            else
                            {
                                NoSearchResults.IsVisible = true;
                                ResultsListView.IsVisible = false;
                                ResultsListView.ItemsSource = null;
                            }
                        }
                        catch
                        {
                            NoSearchResults.IsVisible = true;
                            ResultsListView.IsVisible = false;
                            ResultsListView.ItemsSource = null;
                        }
                        return;
                    }
                }
                catch (Exception)
                {
                    await Navigation.PushModalAsync(new WebServiceConnectError());
                }
            });                  
        }

        public async void LogoutBtnEvent(object sender, EventArgs e)
        {
            // Local session keys are cleared only when the service reports a successful logout;
            // otherwise the user stays signed in and sees an alert.
            bool result = await WebserviceClasses.LogoutOfApp();

            if (result)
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

        async void ResultsListView_ItemSelected(object sender, SelectedItemChangedEventArgs e)
        {
            // Setting SelectedItem to null below raises ItemSelected again, and this null check
            // ignores that second event.
            if (e.SelectedItem != null)
            {
                BravovioCustomerSearchOrders_Result order = (BravovioCustomerSearchOrders_Result)e.SelectedItem;

                await Navigation.PushAsync(new OrderDetail(order.LaborOrderId));
      
                //Deselect Item
                ((ListView)sender).SelectedItem = null;
            }
        }

        private void ShowHideButton_Clicked(object sender, EventArgs e)
        {
            // The criteria list and its frame are toggled together, and the button text always
            // names the action that the next click will take.
            if (SearchCriteriaDisplay.IsVisible)
            {
                SearchCriteriaDisplay.IsVisible = false;
                SearchFrame.IsVisible = false;
                ShowHideButton.Text = "SHOW SEARCH CRITERIA";
            }
            else
            {
                SearchCriteriaDisplay.IsVisible = true;
                SearchFrame.IsVisible = true;
                ShowHideButton.Text = "HIDE SEARCH CRITERIA";
            }
        }
    }
}
