using System;
using System.IO;
using System.Net;
using Newtonsoft.Json;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;

namespace BRAVOVIO
{
    /// <summary>
    /// Opened modally by any page that finds no stored hash. A successful login stores the hash
    /// and the customer's address, closes the page and raises ClosedCallbackEvent.
    /// </summary>
    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class LoginPage : ContentPage
    {
        public event EventHandler ClosedCallbackEvent;

        public LoginPage()
        {
            InitializeComponent();
        }

        /// <summary>
        /// Shows a message on the page, as ForgotPassword does after sending its email.
        /// </summary>
        public void UpdateLabel(string text)
        {
            LoginResponseLabel.Text = text;
        }

        async void LoginClicked(object sender, EventArgs e)
        {
            LoginResponseLabel.Text = "";
            if (string.IsNullOrEmpty(LoginEmail.Text) || string.IsNullOrEmpty(LoginPassword.Text))
            {
                LoginResponseLabel.Text = "You must enter your email address and password.";
                return;
            }

            HttpWebRequest request = (HttpWebRequest)WebRequest.Create(WebserviceClasses.URL_PREFIX + "/api/XamarinWebservices/XamarinLogin?email=" + Uri.EscapeDataString(LoginEmail.Text) + "&password=" + Uri.EscapeDataString(LoginPassword.Text));
            request.Method = "POST";
            request.ContentLength = 0;
            request.Timeout = 9000;

            string result;
            try
            {
                WebResponse response = await request.GetResponseAsync();
                using (StreamReader sr = new StreamReader(response.GetResponseStream()))
                {
                    result = sr.ReadToEnd();
                }
            }
            catch (Exception)
            {
                await Navigation.PushModalAsync(new WebServiceConnectError());
                return;
            }

            // A refused login is answered with text, not with a LoginResponse.
            LoginResponse login = null;
            try
            {
                login = JsonConvert.DeserializeObject<LoginResponse>(result);
            }
            catch { }
            if (login == null || string.IsNullOrEmpty(login.hash))
            {
                LoginResponseLabel.Text = "The email address or password you entered is incorrect.";
                return;
            }

            // client_id holds the customer's address, and stays empty for staff.
            Application.Current.Properties["hash"] = login.hash;
            Application.Current.Properties["client_id"] = login.client_email_address ?? "";
            await Application.Current.SavePropertiesAsync();

            await Navigation.PopModalAsync();
            ClosedCallbackEvent?.Invoke(this, EventArgs.Empty);
        }

        async void ForgotPasswordClicked(object sender, EventArgs e)
        {
            await Navigation.PushModalAsync(new ForgotPassword());
        }
    }
}
