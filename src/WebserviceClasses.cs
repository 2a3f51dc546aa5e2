/*
 * Holds the web service base addresses, a logout call, and data classes that are filled from
 * service responses and bound to views. LogoutOfApp reads the stored session hash from the
 * application properties and posts it to the logout endpoint. If the response does not report a
 * logout error, it unregisters the device from Azure push notifications. The show and order
 * classes raise change notifications for their favorite flag, so a bound view can recolor the
 * favorite marker. The remaining classes are plain property holders.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Threading.Tasks;
using System.Net;
using System.IO;

using Plugin.AzurePushNotification;

namespace BRAVOVIO
{
    public class WebserviceClasses
    {
        /// <summary>
        /// Public static and not readonly, so any code can change the base address at runtime.
        /// </summary>
        public static string URL_PREFIX = "https://photos.example/";
        public static string IMAGES_URL_PREFIX = "https://photos.example/boothimagestorage/";

        /// <summary>
        /// Returns true only when the service answers, its body lacks the logout error text and
        /// unregistering finishes. Any exception inside the try, including a timeout or a failed
        /// unregister, gives false.
        /// </summary>
        public async static Task<bool> LogoutOfApp()
        {
            // This lookup sits outside the try, so a missing "hash" property throws to the caller
            // instead of returning false. Double quote characters are removed before the value
            // goes into the query string, so "\"abc\"" becomes abc.
            var hash = Xamarin.Forms.Application.Current.Properties["hash"].ToString().Replace("\"", "");
            var url = WebserviceClasses.URL_PREFIX + "/api/XamarinWebservices/XamarinLogout?hash=" + hash;
            var httpWebRequest = (HttpWebRequest)WebRequest.Create(url);

            httpWebRequest.Method = "POST";
            // A zero length means the POST has no body, because the session hash travels in the
            // query string.
            httpWebRequest.ContentLength = 0;
            // The timeout is given in milliseconds, so 9000 is nine seconds.
            httpWebRequest.Timeout = 9000;
            try
            {
                var httpResponse = await httpWebRequest.GetResponseAsync();
                using (var streamReader = new StreamReader(httpResponse.GetResponseStream()))
                {
                    var strResult = streamReader.ReadToEnd();
                    // Success is judged by matching text. The lowercased body is searched for the
                    // error message, so any other body, even an empty one, counts as a successful
                    // logout.
                    if (strResult.ToLower().Contains("error occurred logging out.") == false)
                    {
                        //remove device from push notifications list
                        await CrossAzurePushNotification.Current.UnregisterAsync();
                        // This is reached only after unregistering completes. If unregistering
                        // throws, the catch below makes the method return false even though the
                        // server already answered.
                        return true;
                    }
                }
            }
            catch
            {

            }
            // Reached when the body contained the error text or when any step inside the try
            // threw.
            return false;
        }

    }

    /// <summary>
    /// Holds the session hash and client e-mail address from a login response.
    /// </summary>
    public class LoginResponse
    {
        public string hash { get; set; }
        public string client_email_address { get; set; }
    }

    /// <summary>
    /// Show row for lists. Only isFavorite raises change notifications, so changing any other
    /// property after binding does not update the view.
    /// </summary>
    public class ShowForWebservice : System.ComponentModel.INotifyPropertyChanged
    {
        public event PropertyChangedEventHandler PropertyChanged;
        /// <summary>
        /// The event is copied to a local before the null check, so a handler removed between the
        /// check and the call cannot lead to a null invocation.
        /// </summary>
        protected void OnPropertyChanged(string propertyName)
        {
            PropertyChangedEventHandler handler = PropertyChanged;
            if (handler != null)
            {
                handler(this, new PropertyChangedEventArgs(propertyName));
            }
        }

        public int ShowId { get; set; }
        public string ShowName { get; set; }
        public string CityState { get; set; }
        public string Place { get; set; }
        public string ShowCode { get; set; }
        public Nullable<System.DateTime> StartDateTime { get; set; }
        public string DateTimeDisplay { get; set; }
        public string RegionName { get; set; }

        public int OrderCount { get; set; }
        public string OrderCountDisplay { get; set; }

        private bool _isFavorite;
        /// <summary>
        /// The setter raises notifications for both names because FavoriteColor is computed from
        /// this flag and has no setter of its own. It notifies even when the value does not change.
        /// </summary>
        public bool isFavorite
        {
            get { return _isFavorite; }
            set
            {
                _isFavorite = value;
                OnPropertyChanged("isFavorite");
                OnPropertyChanged("FavoriteColor");
            }
        }

        public int FavoriteID { get; set; }
        /// <summary>
        /// Color name for the favorite marker: true gives Yellow and false gives Gray.
        /// </summary>
        public string FavoriteColor
        {
            get
            {
                if (this.isFavorite == true)
                {
                    return "Yellow";
                }
                else
                {
                    return "Gray";
                }
            }
        }
    }

    /// <summary>
    /// Region entry that keeps its name both with and without a count, as two separate strings.
    /// </summary>
    public class RegionView
    {
        public int RegionId { get; set; }
        public string RegionNameWithCount { get; set; }
        public string RegionNameWithoutCount { get; set; }
    }

    /// <summary>
    /// Checklist item on an order. completed_ts is nullable, so an item can have no completion
    /// time.
    /// </summary>
    public class ChecklistItemForOrderWS
    {
        public bool completed { get; set; }
        public Nullable<DateTime> completed_ts { get; set; }
        public string item_text { get; set; }
        public Int64 item_id { get; set; }
        public Int64 show_item_id { get; set; }
        public int display_order { get; set; }
        public string item_type { get; set; }
    }

    /// <summary>
    /// Order row with booth, exhibitor and show details plus lists of photos, checklist items and
    /// notes. Favorite handling works the same way as in ShowForWebservice.
    /// </summary>
    public class OrderForWebservice : System.ComponentModel.INotifyPropertyChanged
    {
        public event PropertyChangedEventHandler PropertyChanged;
        protected void OnPropertyChanged(string propertyName)
        {
            PropertyChangedEventHandler handler = PropertyChanged;
            if (handler != null)
            {
                handler(this, new PropertyChangedEventArgs(propertyName));
            }
        }

        public int LaborOrderId { get; set; }
        public string LaborOrderCode { get; set; }
        public string BoothNumber { get; set; }
        public string BoothSection { get; set; }
        public int ClientId { get; set; }
        public string BoothSize { get; set; }
        public string ExhibitorName { get; set; }
        public string ExhibitorCode { get; set; }
        public string DisplayHouseName { get; set; }
        public string DisplayHouseCode { get; set; }
        public string AccountExecutive { get; set; }
        public string ShowName { get; set; }
        public string ShowCode { get; set; }
        public Nullable<int> ShowId { get; set; }
        /// <summary>
        /// Each photo is a string paired with a DateTime. NumPhotos is a separate field and is not
        /// computed from this list.
        /// </summary>
        public List<KeyValuePair<string, DateTime>> photos {get;set;}
        public List<ChecklistItemForOrderWS> checklist { get; set; }
        public List<OrderNotesWS> notes { get; set; }
        public int NumPhotos { get; set; }
        public bool isCustomer { get; set; }
        public int RowHeight { get; set; }

        private bool _isFavorite;
        public bool isFavorite
        {
            get { return _isFavorite; }
            // Raises both notifications so that a bound favorite color refreshes along with the
            // flag.
            set
            {
                _isFavorite = value;
                OnPropertyChanged("isFavorite");
                OnPropertyChanged("FavoriteColor");
            }
        }

        public int FavoriteID { get; set; }
        public string FavoriteColor
        {
            get
            {
                if (this.isFavorite == true)
                {
                    return "Yellow";
                }
                else
                {
                    return "Gray";
                }
            }
        }

    }

    /// <summary>
    /// Note on an order. added_ts_display is a separate string beside added_ts, and nothing here
    /// keeps the two in step.
    /// </summary>
    public class OrderNotesWS
    {
        public Int64 note_id { get; set; }
        public string note_text { get; set; }
        public string added_by { get; set; }
        public DateTime added_ts { get; set; }
        public string added_ts_display { get; set; }
        public bool internal_note { get; set; }
        public string display_color { get; set; }
        public string isVisible { get; set; }

    }

    //used to display thumbnail of photos
    public class ImageInfo
    {
        public string ImageUrl { get; set; }
        /// <summary>
        /// Nullable, so a thumbnail can have no creation time.
        /// </summary>
        public Nullable<DateTime> created_ts { get; set; }
    }

    /// <summary>
    /// Pairs a display text with a day count that is held as a string.
    /// </summary>
    public class DateRangePickerItems
    {
        public string DisplayText { get; set; }
        public string NumDays { get; set; }

        /// <summary>
        /// Assigns the two arguments to DisplayText and NumDays, in that order.
        /// </summary>
        public DateRangePickerItems(string dsp, string num)
        {
            this.DisplayText = dsp;
            this.NumDays = num;
        }
    }

    /// <summary>
    /// Flat search result row. NumPhotos is nullable here, while ShowStart is not.
    /// </summary>
    public class BravovioCustomerSearchOrders_Result
    {
        public int RegionId { get; set; }
        public string Region { get; set; }
        public int ShowId { get; set; }
        public string ShowCode { get; set; }
        public string ShowName { get; set; }
        public string ShowCity { get; set; }
        public string Venue { get; set; }
        public System.DateTime ShowStart { get; set; }
        public string Exhibitor { get; set; }
        public string DisplayHouse { get; set; }
        public int LaborOrderId { get; set; }
        public string LaborOrderCode { get; set; }
        public string BoothNum { get; set; }
        public string BoothSect { get; set; }
        public Nullable<int> NumPhotos { get; set; }

    }
}
