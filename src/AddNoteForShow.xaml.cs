/*
 * Collects note text for one order and posts it to a web service, then acts on the reply. The
 * constructor keeps the order id and shows the order key in the title. The save handler checks the
 * text, builds a query string with the stored login hash, and sends a POST with an empty body. A
 * reply containing "not logged in" clears the hash and opens login; a reply without "success"
 * shows an error; otherwise the page closes.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Web;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;

namespace BRAVOVIO
{
    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class AddNoteForShow : ContentPage
    {
        public int _OrderId { get; set; }
        public AddNoteForShow(int OrderId, string OrderKey)
        {
            InitializeComponent();
            TitleLabel.Text = "Add A Note For " + OrderKey;
            _OrderId = OrderId;
        }

        private async void SaveNote_Clicked(object sender, EventArgs e)
        {
            // Null or whitespace-only text counts as empty, since the null-conditional trim yields
            // null or "".
            if (string.IsNullOrEmpty(NoteText.Text?.Trim()))
            {
                await DisplayAlert("Information Needed", "You must enter text for your note.", "OK");
            }
            else
            {
                // Notes are internal unless the customer checkbox is ticked; the flag is sent as
                // "True" or "False".
                bool InternalNote = true;
                if (CustomerCanView.IsChecked)
                {
                    InternalNote = false;
                }
                // Requires a "hash" entry in the application properties; the indexer throws if it
                // is absent.
                string mloginHash = Application.Current.Properties["hash"].ToString().Replace("\"", ""); //remove quotes from json string

                // All data goes in the query string, so the note text is URL-encoded.
                var request = (HttpWebRequest)WebRequest.Create(WebserviceClasses.URL_PREFIX + "/api/XamarinWebservices/AddNoteToOrder?loginhash=" + mloginHash + "&order_id_for_note=" + _OrderId.ToString() + "&note_text=" + HttpUtility.UrlEncode(NoteText.Text.Trim()) + "&internal_note=" + InternalNote.ToString());

                request.Method = "POST";
                request.ContentLength = 0;
                // Milliseconds, so nine seconds.
                request.Timeout = 9000;
                WebResponse response;
                try
                {
                    response = request.GetResponse();
                }
                catch (Exception ex)
                {
                    // Any request failure, including timeouts and error status codes, shows the
                    // connection error page and ends the handler.
                    await Navigation.PushModalAsync(new WebServiceConnectError());
                    return;
                }
                using (StreamReader sr = new StreamReader(response.GetResponseStream()))
                {
                     string strResult = sr.ReadToEnd();
                    // The session check runs first and ignores case, while the "success" check
                    // below is case-sensitive.
                    if (strResult.ToLower().Contains("not logged in"))
                    {
                        Application.Current.Properties.Remove("hash");
                        Application.Current.SavePropertiesAsync();
                        await DisplayAlert("Session Timed Out", "Your session has expired and you will need to log in again.", "OK");
                        await Navigation.PushModalAsync(new LoginPage());
                    }
                    else
                    {
                        if (!strResult.Contains("success"))
                        {
                            await DisplayAlert("Error Occurred", "An error occurred adding the note to this order.  Please try again and if the issue persist, please contact technical support.", "OK");
                        }
                        else
                        {
                            await Navigation.PopAsync();
                        }
                    }
                }
            }
        }
    }
}
