/*
 * Shows one labor order: loads it from the web service by id, then fills the detail labels, a
 * notes list, a photo carousel and three checklist grids split by item type, and switches among
 * five tabs by toggling visibility and button colours. Ticking or unticking a checklist box posts
 * that change to the server right away; when the reply lacks the expected word the box is set
 * back, and _reverting makes the handler skip the event that reset raises. Photos chosen through
 * the shared picker App.mmm are sent in one multipart post, and the order is loaded again
 * afterwards; the page listens for picks only while it has a parent. A non-empty stored client_id
 * hides or disables editing, and any reply containing "not logged in" clears the stored hash and
 * opens the login page.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using Xamarin.Forms;
using Newtonsoft.Json;
using System.Net;
using Plugin.Permissions.Abstractions;
using Xamarin.Forms.Xaml;
using BRAVOVIO.Services;
using BRAVOVIO.Models;
using Plugin.Permissions;
using Plugin.Media;
using System.Net.Http;
using Rg.Plugins.Popup.Services;
using AiForms.Dialogs;
using AiForms.Dialogs.Abstractions;


namespace BRAVOVIO
{
    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class OrderDetail : ContentPage
    {
        /// <summary>
        /// Keeps uploads from overlapping: a pick that arrives while one upload is running is
        /// ignored. Every outcome of the upload clears it again.
        /// </summary>
        bool _loading;
        /// <summary>
        /// Set just before a note page is opened. On the next GetOrderData it keeps the checklist
        /// and notes sections from being hidden, then switches to the notes tab and is cleared.
        /// </summary>
        private bool _showNotes;

        /// <summary>
        /// Comes from the constructor. It is sent in the GetOrderById request, copied into
        /// App.OrderId when the order loads, and passed to the note pages.
        /// </summary>
        int OrderID;
        /// <summary>
        /// Empty until the order has loaded, then the labor order code. A note button tapped before
        /// the load finishes passes the empty string.
        /// </summary>
        string OrderKey;
        /// <summary>
        /// Rebuilt on each load in the order the server sent. EditNoteButton_Clicked looks notes up
        /// here by id, not in the sorted list shown on screen.
        /// </summary>
        public List<OrderNotesWS> notes;
        /// <summary>
        /// The full checklist from the last load. The three Setup methods filter it by item_type,
        /// and Cb_CheckedChanged updates its completed flags in place so a redraw matches the
        /// server.
        /// </summary>
        public List<ChecklistItemForOrderWS> checklistItemsList { get; set; }
        // Set while a refused toggle is reverted, so that the handler skips the change it makes.
        bool _reverting;

        /// <summary>
        /// Only records the id. The data is fetched in OnAppearing, and the view model is built
        /// over the shared App.mmm.
        /// </summary>
        public OrderDetail(int order_id)
        {
            InitializeComponent();
            this.BindingContext = new ViewModels.MainViewModel(App.mmm);
            OrderID = order_id;
            OrderKey = "";
            notes = new List<OrderNotesWS>();

        }

        /// <summary>
        /// Subscribes while the page is attached and unsubscribes once it is removed. Because
        /// App.mmm is shared, a page taken off the stack would otherwise keep handling picks meant
        /// for later pages.
        /// </summary>
        protected override void OnParentSet()
        {
            base.OnParentSet();
            if (Parent != null)
                App.mmm.OnMediaPickedCompleted += Mmm_OnMediaPickedCompleted;
            else
                App.mmm.OnMediaPickedCompleted -= Mmm_OnMediaPickedCompleted;
        }

        /// <summary>
        /// Runs for each completed pick with the list of chosen files. The guard is set before the
        /// work is posted to the main thread, so a second event is dropped even before the overlay
        /// shows.
        /// </summary>
        void Mmm_OnMediaPickedCompleted(object sender, IList<MediaFile> e)
        {
            if (_loading)
                return;

            _loading = true;
            Device.BeginInvokeOnMainThread(async() => {

                // The loading settings are assigned before StartAsync so this overlay uses them;
                // GetOrder sets the same values.
                AiForms.Dialogs.Abstractions.Configurations.LoadingConfig = new LoadingConfig
                {
                    IndicatorColor = Color.White,
                    OverlayColor = Color.Black,
                    Opacity = 0.4,
                    DefaultMessage = "Loading..."
                };
                // The overlay stays up while the upload lambda runs, including the reload or the
                // error alert.
                await Loading.Instance.StartAsync(async progress =>
                {
                    try
                    {
                        // Disposed when the lambda ends, after the post has finished.
                        using var multiPartContent = new MultipartFormDataContent();
                        

                        // Each picked file is read whole from its path into its own part. An empty
                        // pick still posts a form with no parts.
                        foreach (var item in e)
                        {
                            var imagecontent = new ByteArrayContent(File.ReadAllBytes(item.Path));
                            // With order 12 and show 5 this gives "showImage_12_5_" followed by a
                            // month-day-year stamp with 12-hour time and AM/PM, then 32 hex digits
                            // and ".jpg". The GUID keeps names apart when several files share the
                            // same second. App.OrderId and App.ShowId are set by GetOrderData, so
                            // they follow the last order loaded.
                            var fileName = $"showImage_{App.OrderId.ToString() + "_" + App.ShowId.ToString() + "_" + DateTime.Now.ToString("MMddyyyyhhmmsstt") + "_" + Guid.NewGuid().ToString("N") + ".jpg"}";
                            imagecontent.Headers.ContentType = new System.Net.Http.Headers.MediaTypeHeaderValue("image/jpg");
                            // The part name packs the order id, an underscore, the show id, a
                            // pipe, then a hyphenated GUID, for example "12_5|" followed by the
                            // GUID.
                            imagecontent.Headers.ContentDisposition = new System.Net.Http.Headers.ContentDispositionHeaderValue("attachment")
                            {
                                Name = $"{App.OrderId.ToString()+"_"+App.ShowId.ToString()+"|"+Guid.NewGuid().ToString()}",
                                FileName = fileName,
                            };

                            multiPartContent.Add(imagecontent); // add image to multiPartContent

                        } //foreach

                        // Quotes are removed from the stored hash before it is sent as the lh
                        // query value. If the key is missing, the indexer throws and the catch
                        // below shows the upload alert.
                        var hash = Application.Current.Properties["hash"].ToString().Replace("\"", "");
                        var server_url = WebserviceClasses.URL_PREFIX + $"/api/XamarinWebservices/Post?lh={hash}";

                        using var httpClient = new HttpClient();
                        using var httpResponse = await httpClient.PostAsync(server_url, multiPartContent);

                        // Only the HTTP status is checked; the body is not read. On success the
                        // order is loaded again so the new photos and the count appear.
                        if (httpResponse.IsSuccessStatusCode)
                        {
                            _loading = false;
                            // If this reload throws, the catch below reports it with the same
                            // upload message.
                            await GetOrderData();
                        }
                        else
                        {
                            _loading = false;
                            await DisplayAlert("Upload Error", "Unable to upload all of your images - please try again.", "Ok");
                        }

                    } //try
                    catch (Exception _ex)
                    {
                        // Covers file reads, a missing hash, network errors and errors from the
                        // reload alike.
                        _loading = false;
                        await DisplayAlert("Upload Error", "Unable to upload all of your images - please try again.", "Ok");
                    }

                });


            });

        }

        /// <summary>
        /// Runs every time the page becomes visible, including on return from the note pages, so
        /// the order is reloaded then too. With no stored hash it opens the login page instead and
        /// skips base.OnAppearing.
        /// </summary>
        protected async override void OnAppearing()
        {
            if (Application.Current.Properties.ContainsKey("hash") && !string.IsNullOrEmpty(Application.Current.Properties["hash"].ToString()))
            {
                base.OnAppearing();
                await GetOrder();// DISPLAY ORDER INFORMATION
            }
            else
            { 
                await Navigation.PushModalAsync(new LoginPage());
            }

        }
       
        /// <summary>
        /// Wraps GetOrderData in the loading overlay. Any exception it throws, whether network,
        /// parsing or a missing key, opens the connection-error page modally instead.
        /// </summary>
        protected async Task GetOrder()
        {

            AiForms.Dialogs.Abstractions.Configurations.LoadingConfig = new LoadingConfig
            {
                IndicatorColor = Color.White,
                OverlayColor = Color.Black,
                Opacity = 0.4,
                DefaultMessage = "Loading..."
            };
            await Loading.Instance.StartAsync(async progress =>
            {
                try
                {
                    await GetOrderData();
                }
                catch (Exception _ex)
                {
                    await Navigation.PushModalAsync(new WebServiceConnectError());
                }
            });
         
        }

        /// <summary>
        /// Posts the order request, reads the whole body, and then either handles an expired
        /// session or deserializes the order and fills the page. Exceptions are not caught here;
        /// GetOrder and the upload handler catch them.
        /// </summary>
        public async Task GetOrderData()
        {

            // Kept as a string because it is copied into each note's isVisible field below.
            string isVisible = "true";

            // A stored, non-empty client_id marks a client login. The same test disables the
            // checkboxes and blocks adding or editing notes.
            if (Application.Current.Properties.ContainsKey("client_id") && !string.IsNullOrEmpty(Application.Current.Properties["client_id"].ToString()))
            {
                ImageButton.IsVisible = false;
                AddNoteButton.IsVisible = false;
                isVisible = "false";
            }
            else
            {
                ImageButton.IsVisible = true;
                AddNoteButton.IsVisible = true;
                isVisible = "true";
            }


            var hash = Application.Current.Properties["hash"].ToString().Replace("\"", "");
            // The hash and order id travel in the query string. The POST has no body, hence
            // ContentLength 0.
            HttpWebRequest getOrderById = (HttpWebRequest)WebRequest.Create(WebserviceClasses.URL_PREFIX + "/api/XamarinWebservices/GetOrderById?loginhash=" + hash + "&order_id=" + OrderID.ToString());

            getOrderById.Method = "POST";
            getOrderById.ContentLength = 0;

            getOrderById.Timeout = 9000;

            var response = await getOrderById.GetResponseAsync();

            OrderForWebservice order = new OrderForWebservice();

            using (var sr = new StreamReader(response.GetResponseStream()))
            {
                var orderpulled = sr.ReadToEnd();
                // Any body containing "not logged in", in any case, counts as an expired session.
                // The hash is removed and saved, the user is told, and the login page is pushed;
                // the page's fields are left as they were.
                if (orderpulled.ToLower().Contains("not logged in"))
                {
                    Application.Current.Properties.Remove("hash");
                    await Application.Current.SavePropertiesAsync();
                    await DisplayAlert("Session Timed Out", "Your session has expired and you will need to log in again.", "OK");
                    await Navigation.PushModalAsync(new LoginPage());
                }
                else
                {
                    // App.OrderId and App.ShowId set here feed the upload file names and part
                    // names.
                    order = JsonConvert.DeserializeObject<OrderForWebservice>(orderpulled);
                    MainLabel.Text = "Order Detail for " + order.LaborOrderCode;
                    App.OrderId = OrderID;
                    // ShowId is nullable; an order with no show stores 0.
                    if (order.ShowId != null)
                    {
                        App.ShowId = order.ShowId.Value;
                    }
                    else
                    {
                        App.ShowId = 0;
                    }

                    // The control updates are posted to the main thread to run there.
                    Device.BeginInvokeOnMainThread(() =>
                    {
                        // Each load resets the view to the details tab; a pending _showNotes
                        // switches to notes at the end.
                        ShowDetailsArea();

                        ExhibitorCode.Text = order.ExhibitorCode;
                        ExhibitorName.Text = order.ExhibitorName;
                        LaborOrderCode.Text = order.LaborOrderCode;
                        OrderKey = order.LaborOrderCode;
                        BoothNumber.Text = order.BoothNumber;
                        DisplayHouseName.Text = order.DisplayHouseName;
                        AccountExecutive.Text = order.AccountExecutive;
                        BoothSection.Text = order.BoothSection;
                        DisplayHouseCode.Text = order.DisplayHouseCode;
                        imageCount.Text = "Number of images: " + order.photos.Count();

                        // Cleared first so the carousel is bound again below, or left empty when
                        // there are no photos.
                        PhotoBoothImages.ItemsSource = null;

                        notes = new List<OrderNotesWS>();

                        // Internal notes get one colour and all others another. Every note gets
                        // the same visibility string.
                        foreach (OrderNotesWS note in order.notes)
                        {
                            if (note.internal_note)
                            {
                                note.display_color = "#000000";
                            }
                            else
                            {
                                note.display_color = "#00938b";
                            }

                            note.isVisible = isVisible;
                            notes.Add(note);
                        }

                        // Shown newest first by added_ts.
                        NotesForOrder.ItemsSource = notes.OrderByDescending(x => x.added_ts).ToList();

                        checklistItemsList = order.checklist.ToList();

                        // Without a pending return to notes, the checklist and notes sections stay
                        // hidden so only the details show.
                        if (!_showNotes)
                        {
                            InstallChecklistItems.IsVisible = false;
                            DuringChecklistItems.IsVisible = false;
                            DismantleChecklistItems.IsVisible = false;
                            NoteDisplayArea.IsVisible = false;
                        }
                        
                        // Each grid is rebuilt from checklistItemsList. Each Setup call clears its
                        // old children first, so repeated loads do not stack rows.
                        SetupCheckListItemsPerType_Install();
                        SetupCheckListItemsPerType_During();
                        SetupCheckListItemsPerType_Dismantle();

                        // Each photo entry's Key is appended to the image prefix to form its URL,
                        // and its Value becomes created_ts.
                        if (order.photos.Count() > 0)
                        {
                            List<ImageInfo> photos = new List<ImageInfo>();
                            foreach (var item in order.photos)
                            {
                                var bigURL = WebserviceClasses.IMAGES_URL_PREFIX + item.Key;
                                ImageInfo image = new ImageInfo();
                                image.ImageUrl = bigURL;
                                image.created_ts = item.Value;
                                photos.Add(image);
                            }

                            PhotoBoothImages.ItemsSource = photos;
                            PhotoBoothImages.IsVisible = true;
                            BoothImage.IsVisible = false;
                        }
                        else
                        {
                            // With no photos, a bundled logo stands in for the carousel.
                            BoothImage.Source = ImageSource.FromFile("EagleLogoSmall.jpg");
                            PhotoBoothImages.IsVisible = false;
                            BoothImage.IsVisible = true;
                        }

                        // Opens the notes tab after a return from adding or editing a note.
                        // Clearing the flag lets later reloads show the details tab.
                        if (_showNotes)
                        {
                            notesButton_Clicked(null, null);
                            _showNotes = false;
                        }


                    });


                }
            }


        }

        /// <summary>
        /// Builds the install tab. Items whose type is "install", in any case, get one auto-height
        /// row each, ordered by display_order, with a checkbox in column 0 and the item text in
        /// column 1. The two other Setup methods follow the same steps for their own type.
        /// </summary>
        private void SetupCheckListItemsPerType_Install()
        {
            InstallChecklistItems.Children.Clear();

            List<ChecklistItemForOrderWS> checklistItems = new List<ChecklistItemForOrderWS>();
            if (checklistItemsList != null && checklistItemsList.Count() > 0)
            {
                // Types other than install, during and dismantle appear in no grid.
                checklistItems = checklistItemsList.Where(x => x.item_type.ToLower() == "install").ToList();
            }

            // A fresh row collection replaces the old rows. Three install items give rows 0 to 2,
            // and the counter below fills them in order.
            InstallChecklistItems.RowDefinitions = new RowDefinitionCollection();
            for (int i=0; i < checklistItems.Count(); i++)
            {
                InstallChecklistItems.RowDefinitions.Add(new RowDefinition
                {
                    Height = GridLength.Auto
                });
            }

            int counter = 0;
            foreach (ChecklistItemForOrderWS item in checklistItems.OrderBy(x => x.display_order))
            {
                CheckBox cb = new CheckBox();
                // Carries the id for Cb_CheckedChanged, which strips "ID_" to get it back; item 42
                // becomes "ID_42".
                cb.ClassId = "ID_" + item.show_item_id.ToString();
                // The initial state is set before the handler is attached, so building the grid
                // sends no requests.
                if (item.completed)
                {
                    cb.IsChecked = true;
                }
                else
                {
                    cb.IsChecked = false;
                }
                cb.CheckedChanged += Cb_CheckedChanged;

                // Client logins can see each item's state but cannot change it.
                if (Application.Current.Properties.ContainsKey("client_id") && !string.IsNullOrEmpty(Application.Current.Properties["client_id"].ToString()))
                {
                    cb.IsEnabled = false;
                }

                InstallChecklistItems.Children.Add(cb, 0, counter);

                Label lbl = new Label();
                lbl.Text = item.item_text;

                InstallChecklistItems.Children.Add(lbl, 1, counter);
                counter++;
            }
        }

        /// <summary>
        /// Same layout as the install tab, for items whose type is "dismantle".
        /// </summary>
        private void SetupCheckListItemsPerType_Dismantle()
        {
            DismantleChecklistItems.Children.Clear();

            List<ChecklistItemForOrderWS> checklistItems = new List<ChecklistItemForOrderWS>();
            if (checklistItemsList != null && checklistItemsList.Count() > 0)
            {
                checklistItems = checklistItemsList.Where(x => x.item_type.ToLower() == "dismantle").ToList();
            }

            DismantleChecklistItems.RowDefinitions = new RowDefinitionCollection();
            for (int i = 0; i < checklistItems.Count(); i++)
            {
                DismantleChecklistItems.RowDefinitions.Add(new RowDefinition
                {
                    Height = GridLength.Auto
                });
            }

            int counter = 0;
            foreach (ChecklistItemForOrderWS item in checklistItems.OrderBy(x => x.display_order))
            {
                CheckBox cb = new CheckBox();
                cb.ClassId = "ID_" + item.show_item_id.ToString();
                if (item.completed)
                {
                    cb.IsChecked = true;
                }
                else
                {
                    cb.IsChecked = false;
                }
                cb.CheckedChanged += Cb_CheckedChanged;

                if (Application.Current.Properties.ContainsKey("client_id") && !string.IsNullOrEmpty(Application.Current.Properties["client_id"].ToString()))
                {
                    cb.IsEnabled = false;
                }

                DismantleChecklistItems.Children.Add(cb, 0, counter);

                Label lbl = new Label();
                lbl.Text = item.item_text;

                DismantleChecklistItems.Children.Add(lbl, 1, counter);
                counter++;
            }
        }
        
        /// <summary>
        /// Same layout as the install tab, for items whose type is "during".
        /// </summary>
        private void SetupCheckListItemsPerType_During()
        {
            DuringChecklistItems.Children.Clear();

            List<ChecklistItemForOrderWS> checklistItems = new List<ChecklistItemForOrderWS>();
            if (checklistItemsList != null && checklistItemsList.Count() > 0)
            {
                checklistItems = checklistItemsList.Where(x => x.item_type.ToLower() == "during").ToList();
            }

            DuringChecklistItems.RowDefinitions = new RowDefinitionCollection();
            for (int i = 0; i < checklistItems.Count(); i++)
            {
                DuringChecklistItems.RowDefinitions.Add(new RowDefinition
                {
                    Height = GridLength.Auto
                });
            }

            int counter = 0;
            foreach (ChecklistItemForOrderWS item in checklistItems.OrderBy(x => x.display_order))
            {
                CheckBox cb = new CheckBox();
                cb.ClassId = "ID_" + item.show_item_id.ToString();
                if (item.completed)
                {
                    cb.IsChecked = true;
                }
                else
                {
                    cb.IsChecked = false;
                }
                cb.CheckedChanged += Cb_CheckedChanged;

                if (Application.Current.Properties.ContainsKey("client_id") && !string.IsNullOrEmpty(Application.Current.Properties["client_id"].ToString()))
                {
                    cb.IsEnabled = false;
                }

                DuringChecklistItems.Children.Add(cb, 0, counter);

                Label lbl = new Label();
                lbl.Text = item.item_text;

                DuringChecklistItems.Children.Add(lbl, 1, counter);

                counter++;
            }
        }

        

        /// <summary>
        /// The box's new IsChecked value picks the check or the uncheck call. The request blocks in
        /// GetResponse until the server replies, and the reply text decides whether the change
        /// stands.
        /// </summary>
        private void Cb_CheckedChanged(object sender, CheckedChangedEventArgs e)
        {
            CheckBox sndr = sender as CheckBox;
            // The one event raised by a reset is consumed here and the flag is cleared, so the
            // next real toggle is handled.
            if (_reverting)
            {
                _reverting = false;
                return;
            }
            string ID = sndr.ClassId;
            string checklist_item_id = ID.Replace("ID_", "");
            // An id that does not parse, or is not positive, sends nothing; the box keeps its new
            // state.
            long show_item_id = 0;
            try
            {
                show_item_id = Convert.ToInt64(checklist_item_id);
            }
            catch
            {
            }

            if (show_item_id > 0)
            {
                var hash = Application.Current.Properties["hash"].ToString().Replace("\"", "");

                // The check call sends the id as show_item_id. The uncheck call sends the same
                // digits as checklist_item_id and names the hash parameter differently.
                if (sndr.IsChecked == true)
                {
                    // CHECKING THE LIST ITEM
                    HttpWebRequest checkchecklistitem = (HttpWebRequest)WebRequest.Create(WebserviceClasses.URL_PREFIX + "/api/XamarinWebservices/CheckCheckListItem?loginhash=" + hash + "&show_item_id=" + checklist_item_id);

                    checkchecklistitem.Method = "POST";
                    checkchecklistitem.ContentLength = 0;

                    checkchecklistitem.Timeout = 9000;
 
                    WebResponse checkresponse;
                    try
                    {
                        // If the request throws, the error page opens. The box keeps its new state
                        // and the cached list is left unchanged.
                        checkresponse = checkchecklistitem.GetResponse();
                    }
                    catch (Exception ex)
                    {
                        Navigation.PushModalAsync(new WebServiceConnectError());
                        return;
                    }
                    using (var sr = new StreamReader(checkresponse.GetResponseStream()))
                    {
                        var checkresult = sr.ReadToEnd();
                        // On an expired session the hash is removed and the save, the alert and
                        // the navigation are started without being awaited. The box keeps its new
                        // state.
                        if (checkresult.ToLower().Contains("not logged in"))
                        {
                            Application.Current.Properties.Remove("hash");
                            Application.Current.SavePropertiesAsync();
                            DisplayAlert("Session Timed Out", "Your session has expired and you will need to log in again.", "OK");
                            Navigation.PushModalAsync(new LoginPage());
                        }
                        else
                        {
                            // Any reply without "updated" counts as a failure and the box is
                            // unchecked again. That reversal raises CheckedChanged once more,
                            // which _reverting skips, so no uncheck request is sent.
                            bool updated = checkresult.Contains("updated");
                            if (!updated)
                            {
                                _reverting = true;
                                sndr.IsChecked = false;
                            }

                            // Any error while updating the cache is swallowed; the server call has
                            // already happened by then.
                            try
                            {
                                // The cached list follows the server's answer, so a refused tick
                                // stays unticked when the tab is drawn again.
                                int checklistToUpdateIndex = checklistItemsList.FindIndex(b => b.show_item_id == show_item_id);
                                if (checklistToUpdateIndex >= 0)
                                {
                                    checklistItemsList[checklistToUpdateIndex].completed = updated;
                                    checklistItemsList[checklistToUpdateIndex].completed_ts = DateTime.Now;
                                }
                            }
                            catch
                            {
                            }

                        }
                    }
                }
                else
                {
                    // UNCHECKING THE LIST ITEM
                    HttpWebRequest uncheckchecklistitem = (HttpWebRequest)WebRequest.Create(WebserviceClasses.URL_PREFIX + "/api/XamarinWebservices/UncheckCheckListItem?loginhash_foruncheck=" + hash + "&checklist_item_id=" + checklist_item_id);

                    // Uncheck request, built the same way as the check request: a POST with no
                    // body.
                    uncheckchecklistitem.Method = "POST";
                    uncheckchecklistitem.ContentLength = 0;

                    uncheckchecklistitem.Timeout = 9000;

                    WebResponse uncheckresponse;
                    try
                    {
                        // On an exception the error page opens and the box stays unticked.
                        uncheckresponse = uncheckchecklistitem.GetResponse();
                    }
                    catch (Exception ex)
                    {
                        Navigation.PushModalAsync(new WebServiceConnectError());
                        return;
                    }
                    using (var sr = new StreamReader(uncheckresponse.GetResponseStream()))
                    {
                        var uncheckresult = sr.ReadToEnd();
                        // Same expired-session handling as on the check path, again without
                        // awaiting.
                        if (uncheckresult.ToLower().Contains("not logged in"))
                        {
                            Application.Current.Properties.Remove("hash");
                            Application.Current.SavePropertiesAsync();
                            DisplayAlert("Session Timed Out", "Your session has expired and you will need to log in again.", "OK");
                            Navigation.PushModalAsync(new LoginPage());
                        }
                        else
                        {
                            // Any reply without "unchecked" counts as a failure and the box is
                            // re-checked; _reverting keeps that from sending a check request.
                            bool wasUnchecked = uncheckresult.Contains("unchecked");
                            if (!wasUnchecked)
                            {
                                _reverting = true;
                                sndr.IsChecked = true;
                            }

                            try
                            {
                                // completed takes the opposite of the result: a successful uncheck
                                // stores false and a refused one stores true. completed_ts is
                                // cleared either way.
                                int checklistToUpdateIndex = checklistItemsList.FindIndex(b => b.show_item_id == show_item_id);
                                if (checklistToUpdateIndex >= 0)
                                {
                                    checklistItemsList[checklistToUpdateIndex].completed = !wasUnchecked;
                                    checklistItemsList[checklistToUpdateIndex].completed_ts = null;
                                }
                            }
                            catch
                            {
                            }

                        }
                    }
                }
            }
        }

        /// <summary>
        /// Logs out on the server first. Only on success are hash and client_id removed and saved
        /// and the stack popped to the root without animation; on failure the stored session is
        /// kept.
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
        /// Builds an image source from the current item's URL and discards it; no control is
        /// changed. A malformed URL makes the Uri constructor throw.
        /// </summary>
        private void CurrentItemChanged(object obj, CurrentItemChangedEventArgs args)
        {
            if (args != null && args.CurrentItem != null)
            {
                ImageSource.FromUri(new Uri(((ImageInfo)args.CurrentItem).ImageUrl));
            }
        }

        /// <summary>
        /// The awaited result is discarded. Uploads start in Mmm_OnMediaPickedCompleted when
        /// App.mmm raises its completion event.
        /// </summary>
        async void Handle_Clicked(object sender, System.EventArgs e)
        {
            await DependencyService.Get<IMultiMediaPickerService>().PickPhotosAsync();
        }

        /// <summary>
        /// Checks storage and photo permissions and requests both if either is missing. It returns
        /// true only when both end up granted; a denial shows an alert, and any exception returns
        /// false.
        /// </summary>
        private async Task<bool> AskForPermissions()
        {
            try
            {
                await CrossMedia.Current.Initialize();

                var storageStatus = await CrossPermissions.Current.CheckPermissionStatusAsync(Permission.Storage);
                var photosStatus = await CrossPermissions.Current.CheckPermissionStatusAsync(Permission.Photos);

                if (storageStatus != PermissionStatus.Granted || photosStatus != PermissionStatus.Granted)
                {
                    var results = await CrossPermissions.Current.RequestPermissionsAsync(new[] { Permission.Storage, Permission.Photos });
                    storageStatus = results[Permission.Storage];
                    photosStatus = results[Permission.Photos];
                }


                if (storageStatus != PermissionStatus.Granted || photosStatus != PermissionStatus.Granted)
                {
                    await DisplayAlert("Permissions Denied!", "Please go to your app settings and enable permissions.", "Ok");
                    return false;
                }

                return true;

            }
            catch (Exception)
            {
                return false;
            }
        }

        /// <summary>
        /// Turns the tapped image's source text into the full-size address by removing every
        /// "scaled_" and the "Uri:" prefix, then trimming. For example, "Uri: " + prefix +
        /// "scaled_a.jpg" becomes prefix + "a.jpg". The result is shown in a popup.
        /// </summary>
        async void ClickImage(object sender, EventArgs eventArgs)
        {
            ViewFulllImage viewFulllImage = new ViewFulllImage(((Image)sender).Source.ToString().Replace("scaled_", "").Replace("Uri:", "").Trim());
            await PopupNavigation.Instance.PushAsync(viewFulllImage);

        }

        /// <summary>
        /// Each tab handler shows exactly one of the five sections, gives its own button the
        /// Primary resource colour with white text, and greys the other four.
        /// </summary>
        void installButton_Clicked(object sender, System.EventArgs e)
        {
            OrderDetailsGrid.IsVisible = false;
            DuringChecklistItems.IsVisible = false;
            DismantleChecklistItems.IsVisible = false;
            NoteDisplayArea.IsVisible = false;

            InstallChecklistItems.IsVisible = true;

            installButton.BackgroundColor = (Color)Application.Current.Resources["Primary"];
            installButton.TextColor = Color.White;

            detailsButton.BackgroundColor = Color.LightGray;
            detailsButton.TextColor = Color.Black;
            duringButton.BackgroundColor = Color.LightGray;
            duringButton.TextColor = Color.Black;
            dismantleButton.BackgroundColor = Color.LightGray;
            dismantleButton.TextColor = Color.Black;
            notesButton.BackgroundColor = Color.LightGray;
            notesButton.TextColor = Color.Black;
        }

        void duringButton_Clicked(object sender, System.EventArgs e)
        {
            OrderDetailsGrid.IsVisible = false;
            DismantleChecklistItems.IsVisible = false;
            InstallChecklistItems.IsVisible = false;
            NoteDisplayArea.IsVisible = false;
            DuringChecklistItems.IsVisible = true;

            duringButton.BackgroundColor = (Color)Application.Current.Resources["Primary"];
            duringButton.TextColor = Color.White;

            detailsButton.BackgroundColor = Color.LightGray;
            detailsButton.TextColor = Color.Black;
            installButton.BackgroundColor = Color.LightGray;
            installButton.TextColor = Color.Black;
            dismantleButton.BackgroundColor = Color.LightGray;
            dismantleButton.TextColor = Color.Black;
            notesButton.BackgroundColor = Color.LightGray;
            notesButton.TextColor = Color.Black;
        }

        void dismantleButton_Clicked(object sender, System.EventArgs e)
        {
            OrderDetailsGrid.IsVisible = false;
            DuringChecklistItems.IsVisible = false;
            InstallChecklistItems.IsVisible = false;
            NoteDisplayArea.IsVisible = false;
            DismantleChecklistItems.IsVisible = true;

            dismantleButton.BackgroundColor = (Color)Application.Current.Resources["Primary"];
            dismantleButton.TextColor = Color.White;

            detailsButton.BackgroundColor = Color.LightGray;
            detailsButton.TextColor = Color.Black;
            installButton.BackgroundColor = Color.LightGray;
            installButton.TextColor = Color.Black;
            duringButton.BackgroundColor = Color.LightGray;
            duringButton.TextColor = Color.Black;
            notesButton.BackgroundColor = Color.LightGray;
            notesButton.TextColor = Color.Black;
        }

        /// <summary>
        /// Shares ShowDetailsArea with GetOrderData, which calls it on every load.
        /// </summary>
        void detailsButton_Clicked(object sender, System.EventArgs e)
        {
            ShowDetailsArea();
        }

        private void ShowDetailsArea()
        {
            DuringChecklistItems.IsVisible = false;
            InstallChecklistItems.IsVisible = false;
            DismantleChecklistItems.IsVisible = false;
            NoteDisplayArea.IsVisible = false;
            OrderDetailsGrid.IsVisible = true;

            detailsButton.BackgroundColor = (Color)Application.Current.Resources["Primary"];
            detailsButton.TextColor = Color.White;

            dismantleButton.BackgroundColor = Color.LightGray;
            dismantleButton.TextColor = Color.Black;
            installButton.BackgroundColor = Color.LightGray;
            installButton.TextColor = Color.Black;
            duringButton.BackgroundColor = Color.LightGray;
            duringButton.TextColor = Color.Black;
            notesButton.BackgroundColor = Color.LightGray;
            notesButton.TextColor = Color.Black;
        }

        void notesButton_Clicked(object sender, System.EventArgs e)
        {
            DuringChecklistItems.IsVisible = false;
            InstallChecklistItems.IsVisible = false;
            DismantleChecklistItems.IsVisible = false;
            OrderDetailsGrid.IsVisible = false;

            NoteDisplayArea.IsVisible = true;

            notesButton.BackgroundColor = (Color)Application.Current.Resources["Primary"];
            notesButton.TextColor = Color.White;

            detailsButton.BackgroundColor = Color.LightGray;
            detailsButton.TextColor = Color.Black;
            dismantleButton.BackgroundColor = Color.LightGray;
            dismantleButton.TextColor = Color.Black;
            installButton.BackgroundColor = Color.LightGray;
            installButton.TextColor = Color.Black;
            duringButton.BackgroundColor = Color.LightGray;
            duringButton.TextColor = Color.Black;
        }

        /// <summary>
        /// Client logins are refused. Otherwise _showNotes is set so the reload on return opens the
        /// notes tab.
        /// </summary>
        async void AddNoteButton_Clicked(object sender, System.EventArgs e)
        {
            if (Application.Current.Properties.ContainsKey("client_id") && !string.IsNullOrEmpty(Application.Current.Properties["client_id"].ToString()))
            {
                await DisplayAlert("Permission Denied", "You do not have permission to add a note.", "OK");
            }
            else
            {
                _showNotes = true;
                await Navigation.PushAsync(new AddNoteForShow(OrderID, OrderKey));
            }
        }

        /// <summary>
        /// The tapped button's ClassId holds the note id. A valid id found exactly once in notes
        /// opens the edit page, and any other case opens the add page instead.
        /// </summary>
        async void EditNoteButton_Clicked(object sender, System.EventArgs e)
        {
            var ID = (sender as Button).ClassId;

            if (Application.Current.Properties.ContainsKey("client_id") && !string.IsNullOrEmpty(Application.Current.Properties["client_id"].ToString()))
            {
                await DisplayAlert("Permission Denied", "You do not have permission to edit a note.", "OK");
            }
            else
            {
                OrderNotesWS note = new OrderNotesWS();

                // A non-numeric id leaves 0, which leads to the add page below.
                long note_id = 0;
                try
                {
                    note_id = Convert.ToInt64(ID);
                }
                catch
                {
                }

                _showNotes = true;

                if (note_id > 0)
                {
                    try
                    {
                        // Single throws when no note or more than one note matches. The catch then
                        // leaves the freshly made note in place.
                        note = notes.Where(x => x.note_id == note_id).Single();
                    }
                    catch
                    {
                    }


                    // Both tests must pass, so the fresh placeholder note leads to the add page
                    // rather than the editor.
                    if (note.note_id > 0 && note.note_id == note_id)
                    {
                        await Navigation.PushAsync(new EditNote(note));
                    }
                    else
                    {
                        await Navigation.PushAsync(new AddNoteForShow(OrderID, OrderKey));
                    }
                }
                else
                {
                    await Navigation.PushAsync(new AddNoteForShow(OrderID, OrderKey));
                }
            }

        }
    }
}
