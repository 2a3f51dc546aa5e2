/*
 * Takes an email address, checks its form locally, then posts it to a password-reset web service
 * and shows the outcome on a label. On a success reply it passes a message to the first page on
 * the modal stack and closes itself. In every other case the page stays open with an error
 * message.
 */
using System;
using System.Net;
using System.Net.Http;
using System.Net.Mail;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;
using System.IO;

namespace BRAVOVIO
{
    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class ForgotPassword : ContentPage
    {
        public ForgotPassword()
        {
            InitializeComponent();

            App.OrderId = 0;
            App.ShowId = 0;

		}

        async void EmailClicked(object sender, EventArgs args)
        {
            // Clears any earlier message so each tap shows only the current result.
            EmailResponseLabel.Text = "";
            if (!string.IsNullOrEmpty(fpEmail.Text))
            {
                bool emailAddr = false;

                try
                {
                    MailAddress m = new MailAddress(fpEmail.Text);

                    // MailAddress throws on malformed text, which leaves emailAddr false;
                    // comparing Address also rejects input that parses but differs from what was
                    // typed, such as a display-name form.
                    emailAddr = m.Address == fpEmail.Text;
                }
                catch
                {
                }
                if (emailAddr)
                {
                    // Escaping keeps characters such as + or & intact in the query string, and
                    // ContentLength 0 sends the POST with no body.
                    HttpWebRequest httpWebRequest = (HttpWebRequest)WebRequest.Create(WebserviceClasses.URL_PREFIX + "/api/XamarinWebservices/ForgotPassword?email=" + Uri.EscapeDataString(fpEmail.Text));
                    httpWebRequest.Method = "POST";
                    httpWebRequest.ContentLength = 0;

                    try
                    {
                        // Network failures and HTTP error statuses throw here and end in the
                        // generic error message below.
                        var httpResponse = httpWebRequest.GetResponse();

                        using (var streamReader = new StreamReader(httpResponse.GetResponseStream()))
                        {
                            string result = streamReader.ReadToEnd();
                            if (!string.IsNullOrEmpty(result))
                            {
                                // Any non-empty reply without "not found" in any case counts as
                                // success, while an empty reply leaves the page unchanged with no
                                // message.
                                if (result.ToLower().Contains("not found"))
                                {
                                    EmailResponseLabel.Text = "The email address you entered could not be found in our system.";
                                    return;
                                }
                                else
                                {
                                    // The cast throws if the first modal page is not a LoginPage,
                                    // and the catch ignores that so the page still closes.
                                    try
                                    {
                                        ((LoginPage)Navigation.ModalStack[0]).UpdateLabel("Your email has been sent successfully.  If you do not receive it, please check your spam folders.");
                                    }
                                    catch { }

                                    await Navigation.PopModalAsync();
                                }
                            }
                        }
                    }
                    catch (Exception)
                    {
                        EmailResponseLabel.Text = "An error occurred sending your email.  Please try again.";
                        return;
                    }
                }
                else
                {
                    EmailResponseLabel.Text = "You must enter a valid email address to continue.";
                }
            }
            else
            {
                EmailResponseLabel.Text = "You must enter a valid email address to continue.";
            }

        }
    }
}
