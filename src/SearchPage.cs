/*
 * Builds a search form with up to three field-and-text criteria plus a sort field and direction,
 * then opens a results page with them. Each time the page appears it checks for a stored login
 * hash and either opens the login page or fetches the searchable and sortable field names from the
 * web service into the pickers. Selections are kept in static App values (SearchSel1 to
 * SearchSel3, SearchField1, SearchDir1), which the search handler writes and the picker fill reads
 * back, so the form reopens with the last search's choices. Logging out clears the stored hash and
 * client id.
 */
using System;
using System.Collections.Generic;
using System.Net;
using System.IO;
using System.Threading.Tasks;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;
using Newtonsoft.Json;
using AiForms.Dialogs;
using AiForms.Dialogs.Abstractions;

namespace BRAVOVIO
{
    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class SearchPage : ContentPage
    {
        public SearchPage()
        {
            InitializeComponent();

            // Each new search page resets these shared App values to zero before any search is
            // made.
            App.OrderId = 0;
            App.ShowId = 0;
        }

        /// <summary>
        /// Runs on every appearance, not just the first, so the pickers are cleared and fetched
        /// again each time the user returns here; a missing or empty hash sends the user to the
        /// login page instead.
        /// </summary>
        protected override async void OnAppearing()        //MARK: OnAppearing
        {
            if (Xamarin.Forms.Application.Current.Properties.ContainsKey("hash") && !String.IsNullOrEmpty(Xamarin.Forms.Application.Current.Properties["hash"].ToString()))
            {
                await FillInPickers();
            }
            else
            {
                await Navigation.PushModalAsync(new LoginPage());
            }
        }

        /// <summary>
        /// Fetches the two field lists in sequence under a loading overlay and fills the three
        /// search pickers, the sort field picker and the sort direction picker, then restores the
        /// saved selections from App.
        /// </summary>
        protected async Task FillInPickers()        //MARK: FillInPickers
        {
            // Sets the global look of the AiForms loading overlay used by StartAsync below.
            Configurations.LoadingConfig = new LoadingConfig
            {
                IndicatorColor = Color.White,
                OverlayColor = Color.Black,
                Opacity = 0.4,
                DefaultMessage = "Loading...",
            };

            // Strips any double quotes from the stored hash before it is appended to both request
            // URLs.
            string lh = Xamarin.Forms.Application.Current.Properties["hash"].ToString().Replace("\"", "");
            var request = (HttpWebRequest)WebRequest.Create(WebserviceClasses.URL_PREFIX + "/api/XamarinWebServices/GetSearchFieldsList?s_loginhash=" + lh);
            request.Method = "GET";
            request.ContentLength = 0;
            // Timeout is in milliseconds, so each request waits up to nine seconds.
            request.Timeout = 9000;


            // Both requests run inside one overlay. A failure in the first request is caught, so
            // the second request and the sort-order fill still run; an expired session stops after it.
            await Loading.Instance.StartAsync(async progress =>
            {
                try
                {
                    // Items are cleared first because this runs on every appearance; without it
                    // the lists would grow by one copy per visit.
                    SearchFieldPicker1.Items.Clear();
                    SearchFieldPicker2.Items.Clear();
                    SearchFieldPicker3.Items.Clear();
                    SortField1.Items.Clear();
                    SortOrder1.Items.Clear();

                    var response = await request.GetResponseAsync();
                    var responseStream = response.GetResponseStream();
                    using (var sr = new StreamReader(responseStream))
                    {
                        var result = sr.ReadToEnd();
                        // A reply containing "not logged in" in any letter case is treated as an
                        // expired session, not as data: the hash is removed and saved, so the
                        // check after this block stops the second request.
                        if (result.ToLower().Contains("not logged in"))
                        {
                            Xamarin.Forms.Application.Current.Properties.Remove("hash");
                            await Xamarin.Forms.Application.Current.SavePropertiesAsync();
                            await DisplayAlert("Session Timed Out", "Your session has expired and you will need to log in again.", "OK");
                            await Navigation.PushModalAsync(new LoginPage());
                        }
                        else
                        {
                            // The reply is expected to be a JSON array of field names; anything
                            // else throws and lands in the catch below.
                            var data = JsonConvert.DeserializeObject<List<string>>(result);
                            foreach (string s in data)
                            {
                                SearchFieldPicker1.Items.Add(s);
                                SearchFieldPicker2.Items.Add(s);
                                SearchFieldPicker3.Items.Add(s);
                            }

                            // Only the first picker drops the first entry, so for the same name
                            // its index is one lower than in pickers 2 and 3. With a list [A, B,
                            // C], picker 1 holds [B, C] and B is index 0 there but index 1 in the
                            // others.
                            SearchFieldPicker1.Items.RemoveAt(0);

                            // Pickers 2 and 3 start on the first entry, which the search handler
                            // treats as no field chosen (it checks SelectedIndex > 0).
                            SearchFieldPicker2.SelectedIndex = 0;
                            SearchFieldPicker3.SelectedIndex = 0;

                            // The saved indices from the last search then replace these defaults.
                            SearchFieldPicker1.SelectedIndex = App.SearchSel1;
                            SearchFieldPicker2.SelectedIndex = App.SearchSel2;
                            SearchFieldPicker3.SelectedIndex = App.SearchSel3;
                        }
                    }
                }
                catch (Exception e)
                {
                    // The error page is pushed but execution continues, so the second request
                    // still runs.
                    await Navigation.PushModalAsync(new WebServiceConnectError());
                }

                // An expired session found by the first request has already opened the login
                // page, so the second request is not sent with the same hash.
                if (!Xamarin.Forms.Application.Current.Properties.ContainsKey("hash"))
                {
                    return;
                }

                var request2 = (HttpWebRequest)WebRequest.Create(WebserviceClasses.URL_PREFIX + "/api/XamarinWebServices/GetOrderFieldsList?s_loginhash2=" + lh);
                request2.Method = "GET";
                request2.ContentLength = 0;
                request2.Timeout = 9000;

                try
                {
                    var response2 = await request2.GetResponseAsync();
                    var responseStream2 = response2.GetResponseStream();
                    using (var sr = new StreamReader(responseStream2))
                    {
                        var result = sr.ReadToEnd();
                        if (result.ToLower().Contains("not logged in"))
                        {
                            Xamarin.Forms.Application.Current.Properties.Remove("hash");
                            await Xamarin.Forms.Application.Current.SavePropertiesAsync();
                            await DisplayAlert("Session Timed Out", "Your session has expired and you will need to log in again.", "OK");
                            await Navigation.PushModalAsync(new LoginPage());
                        }
                        else
                        {
                            var data = JsonConvert.DeserializeObject<List<string>>(result);
                            foreach (string s in data)
                            {
                                SortField1.Items.Add(s);
                            }

                            // Restores the sort field index saved by the last search.
                            SortField1.SelectedIndex = App.SearchField1;
                        }
                    }
                }
                catch (Exception e)
                {
                    await Navigation.PushModalAsync(new WebServiceConnectError());
                }



                // The direction list is built locally; index 0 is [A-Z], which the search handler
                // maps to ASC and any other item to DESC.
                SortOrder1.Items.Add("[A-Z]");
                SortOrder1.Items.Add("[Z-A]");
                SortOrder1.SelectedIndex = App.SearchDir1;
            });
        }

        /// <summary>
        /// Returns to the page beneath this one on the navigation stack.
        /// </summary>
        private async void OnPreviousPageButtonClicked(object sender, System.EventArgs e)       //MARK: OnPreviousPageButtonClicked
        {
            await Navigation.PopAsync();
        }

        /// <summary>
        /// The stored hash and client id are cleared only when LogoutOfApp reports success;
        /// otherwise they are kept and the user is told to try again.
        /// </summary>
        public async void LogoutBtnEvent(object sender, EventArgs e)        //MARK: LogoutBtnEvent
        {
            if (await WebserviceClasses.LogoutOfApp())
            {
                Xamarin.Forms.Application.Current.Properties.Remove("hash");
                Xamarin.Forms.Application.Current.Properties.Remove("client_id");
                await Xamarin.Forms.Application.Current.SavePropertiesAsync();

                // Pops without animation back to the root page.
                await Navigation.PopToRootAsync(false);
            }
            else
            {
                await DisplayAlert("Error", "An error occurred logging out.  Please try again.", "OK");
            }
        }

        /// <summary>
        /// Validates the form in order (field 1, field 2, field 3, sort field, sort direction),
        /// stopping at the first problem with an alert, and builds a query string of
        /// "&amp;Name=value" pairs for the results page.
        /// </summary>
        private async void SearchButtonResults_Clicked(object sender, System.EventArgs e)       //MARK: SearchButtonResults_Clicked
        {
            // Holds only the criteria actually used, as field name and trimmed text, for the
            // results page.
            List<KeyValuePair<string, string>> SearchFields = new List<KeyValuePair<string, string>>();
            string searchVals = "";
            if (SearchFieldPicker1.SelectedIndex < 0)
            {
                await DisplayAlert("Alert", "You must select and enter data for the first search field.", "OK");
                return;
            }
            if (String.IsNullOrEmpty(SearchFieldData1.Text))
            {
                await DisplayAlert("Alert", "You must select and enter data for the first search field.", "OK");
                return;
            }
            // Length is counted before Trim, so "ab" is rejected but "ab " passes and sends "ab".
            if (!String.IsNullOrEmpty(SearchFieldData1.Text) && SearchFieldData1.Text.Length < 3)
            {
                await DisplayAlert("Alert", "You must enter at least three characters for the first search field.", "OK");
                return;
            }
            if (SearchFieldPicker1.SelectedIndex >= 0 && !String.IsNullOrEmpty(SearchFieldData1.Text))
            {
                // The field name goes in as the picker shows it, trimmed; only the text is
                // URL-encoded.
                searchVals = searchVals + "&SearchField1=" + SearchFieldPicker1.SelectedItem.ToString().Trim() + "&SearchText1=" + System.Web.HttpUtility.UrlEncode(SearchFieldData1.Text.Trim());
                SearchFields.Add(new KeyValuePair<string, string>(SearchFieldPicker1.SelectedItem.ToString().Trim(), SearchFieldData1.Text.Trim()));
                // App values are saved as each section passes, so a later alert still leaves
                // earlier choices saved for the next visit.
                App.SearchSel1 = SearchFieldPicker1.SelectedIndex;
            }

            bool SetSearch2 = false;
            // Two checks make field 2 all-or-nothing: a chosen field needs at least three
            // characters of text, and text needs a chosen field, since index 0 counts as none.
            if (SearchFieldPicker2.SelectedIndex > 0)
            {
                if (String.IsNullOrEmpty(SearchFieldData2.Text))
                {
                    await DisplayAlert("Alert", "You must enter data for the second search field if you are going to select a field to search by.", "OK");
                    return;
                }
                if (!String.IsNullOrEmpty(SearchFieldData2.Text) && SearchFieldData2.Text.Length < 3)
                {
                    await DisplayAlert("Alert", "You must enter at least three characters for the second search field if you are going to select a field to search by.", "OK");
                    return;
                }
                else
                {
                    SetSearch2 = true;
                }
            }
            if (!String.IsNullOrEmpty(SearchFieldData2.Text))
            {
                if (SearchFieldPicker2.SelectedIndex <= 0)
                {
                    await DisplayAlert("Alert", "You must select a field to search by in the second search if you are going to enter data for it.", "OK");
                    return;
                }
                if (SearchFieldData2.Text.Length < 3)
                {
                    await DisplayAlert("Alert", "You must enter at least three characters for the second search field.", "OK");
                    return;
                }
                else
                {
                    SetSearch2 = true;
                }
            }
            if (SetSearch2)
            {
                searchVals = searchVals + "&SearchField2=" + SearchFieldPicker2.SelectedItem.ToString().Trim() + "&SearchText2=" + System.Web.HttpUtility.UrlEncode(SearchFieldData2.Text.Trim());
                App.SearchSel2 = SearchFieldPicker2.SelectedIndex;
                SearchFields.Add(new KeyValuePair<string, string>(SearchFieldPicker2.SelectedItem.ToString().Trim(), SearchFieldData2.Text.Trim()));
            }
            else
            {
                // An unused second criterion still sends its field name with an empty SearchText2,
                // and its saved selection resets to index 0.
                searchVals = searchVals + "&SearchField2=" + SearchFieldPicker2.SelectedItem.ToString().Trim() + "&SearchText2=";
                App.SearchSel2 = 0;
            }


            bool SetSearch3 = false;
            // Same all-or-nothing rule as field 2, applied to the third picker and text box.
            if (SearchFieldPicker3.SelectedIndex > 0)
            {
                if (String.IsNullOrEmpty(SearchFieldData3.Text))
                {
                    await DisplayAlert("Alert", "You must enter data for the third search field if you are going to select a field to search by.", "OK");
                    return;
                }
                else if (!String.IsNullOrEmpty(SearchFieldData3.Text) && SearchFieldData3.Text.Length < 3)
                {
                    await DisplayAlert("Alert", "You must enter at least three characters for the third search field if you are going to select a field to search by.", "OK");
                    return;
                }
                else
                {
                    SetSearch3 = true;
                }
            }
            if (!String.IsNullOrEmpty(SearchFieldData3.Text))
            {
                if (SearchFieldPicker3.SelectedIndex <= 0)
                {
                    await DisplayAlert("Alert", "You must select a field to search by in the third search if you are going to enter data for it.", "OK");
                    return;
                }
                if (SearchFieldData3.Text.Length < 3)
                {
                    await DisplayAlert("Alert", "You must enter at least three characters for the third search field.", "OK");
                    return;
                }
                else
                {
                    SetSearch3 = true;
                }
            }
            if (SetSearch3)
            {
                searchVals = searchVals + "&SearchField3=" + SearchFieldPicker3.SelectedItem.ToString().Trim() + "&SearchText3=" + System.Web.HttpUtility.UrlEncode(SearchFieldData3.Text.Trim());
                App.SearchSel3 = SearchFieldPicker3.SelectedIndex;
                SearchFields.Add(new KeyValuePair<string, string>(SearchFieldPicker3.SelectedItem.ToString().Trim(), SearchFieldData3.Text.Trim()));
            }
            else
            {
                // As with field 2, an unused third criterion sends its field name with empty text
                // and resets the saved index to 0.
                searchVals = searchVals + "&SearchField3=" + SearchFieldPicker3.SelectedItem.ToString().Trim() + "&SearchText3=";
                App.SearchSel3 = 0;
            }

            if (SortField1.SelectedIndex < 0)
            {
                await DisplayAlert("Alert", "You must select a field to sort by.", "OK");
                return;
            }
            searchVals = searchVals + "&SortOrder1=" + SortField1.SelectedItem.ToString().Trim();
            // The sort field index is saved before the direction is checked.
            App.SearchField1 = SortField1.SelectedIndex;
            if (SortOrder1.SelectedIndex < 0)
            {
                await DisplayAlert("Alert", "You must select a direction to sort in.", "OK");
                return;
            }
            string sortDirection = "";
            // Maps the display text to SQL-style keywords: "[A-Z]" gives ASC and any other item
            // gives DESC.
            if (SortOrder1.SelectedItem.ToString() == "[A-Z]")
            {
                sortDirection = "ASC";
            }
            else
            {
                sortDirection = "DESC";
            }
            searchVals = searchVals + "&SortDirection1=" + sortDirection;
            App.SearchDir1 = SortOrder1.SelectedIndex;

            // The results page gets the query string, the used criteria and the display texts of
            // the sort field and direction. For example, field 1 "Name" with "smith" and sort
            // "Date" [Z-A] gives "&SearchField1=Name&SearchText1=smith", then the SearchField2/3
            // pairs, "&SortOrder1=Date&SortDirection1=DESC".
            await Navigation.PushAsync(new SearchResults(searchVals, SearchFields, SortField1.SelectedItem.ToString(), SortOrder1.SelectedItem.ToString()));
        }
    }
}
