/*
 * Saves changes to an existing order note. The constructor fills the text box and the
 * customer-visible check box from the note. Saving checks the text, then POSTs the new text and
 * visibility with the stored login hash. A failed request opens WebServiceConnectError, and a "not
 * logged in" reply clears the hash and opens LoginPage. Any other reply without "success" shows an
 * error, and success pops back.
 */
using System;
using System.IO;
using System.Net;
using System.Web;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;

namespace BRAVOVIO
{
    /// <summary>
    /// The AddNoteForShow form, filled from an existing note, saving its changes to that note.
    /// </summary>
    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class EditNote : ContentPage
    {
        OrderNotesWS _note;

        public EditNote(OrderNotesWS note)
        {
            InitializeComponent();
            _note = note;
            NoteText.Text = note.note_text;
            CustomerCanView.IsChecked = !note.internal_note;
        }

        private async void SaveNote_Clicked(object sender, EventArgs e)
        {
            // A null Text and text of only spaces both count as empty.
            if (string.IsNullOrEmpty(NoteText.Text?.Trim()))
            {
                await DisplayAlert("Information Needed", "You must enter text for your note.", "OK");
                return;
            }

            bool InternalNote = !CustomerCanView.IsChecked;
            // A login hash must already be stored under "hash"; its quote characters are stripped
            // before it goes into the query.
            string mloginHash = Application.Current.Properties["hash"].ToString().Replace("\"", "");

            // Every value travels in the query string, so the POST body is empty; only the trimmed
            // note text is URL-encoded.
            var request = (HttpWebRequest)WebRequest.Create(WebserviceClasses.URL_PREFIX + "/api/XamarinWebservices/EditNote?loginhash=" + mloginHash + "&note_id=" + _note.note_id.ToString() + "&note_text=" + HttpUtility.UrlEncode(NoteText.Text.Trim()) + "&internal_note=" + InternalNote.ToString());
            request.Method = "POST";
            request.ContentLength = 0;
            request.Timeout = 9000;

            string strResult;
            try
            {
                WebResponse response = await request.GetResponseAsync();
                using (StreamReader sr = new StreamReader(response.GetResponseStream()))
                {
                    strResult = sr.ReadToEnd();
                }
            }
            catch (Exception)
            {
                await Navigation.PushModalAsync(new WebServiceConnectError());
                return;
            }

            // The expired-session check ignores case and runs first; the success check is
            // case-sensitive.
            if (strResult.ToLower().Contains("not logged in"))
            {
                Application.Current.Properties.Remove("hash");
                await Application.Current.SavePropertiesAsync();
                await DisplayAlert("Session Timed Out", "Your session has expired and you will need to log in again.", "OK");
                await Navigation.PushModalAsync(new LoginPage());
            }
            else if (!strResult.Contains("success"))
            {
                await DisplayAlert("Error Occurred", "An error occurred editing this note.  Please try again and if the issue persist, please contact technical support.", "OK");
            }
            else
            {
                await Navigation.PopAsync();
            }
        }
    }
}
