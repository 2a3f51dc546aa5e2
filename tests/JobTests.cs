using System;
using System.IO;
using System.Linq;
using BRAVOVIO.Service;
using Rg.Plugins.Popup.Services;
using Xunit;

namespace BRAVOVIO.Tests
{
    /// <summary>
    /// One short test for each job of the app, driven on the phone stand-in against the service
    /// stand-in, as a user does it.
    /// </summary>
    public class JobTests
    {
        [Fact]
        public void SignIn_RefusesEmptyFieldsAndWrongPassword_ThenStoresTheSession()
        {
            using (Session s = new Session())
            {
                // With both fields still empty the refusal is its own message, distinct from the
                // wrong-password message checked below, and the LoginPage stays up.
                Assert.Contains("== LoginPage ==", s.Tap("button: Login"));
                Assert.Contains("You must enter your email address and password.", s.Screen);

                s.Type("Email Address", Session.Staff);
                s.Type("Password", "wrong");
                Assert.Contains("The email address or password you entered is incorrect.", s.Tap("button: Login"));

                // The password field is named by what it now shows: five masks for the five
                // letters of "wrong".
                s.Type("entry: *****", "staff-pass");
                Assert.Contains("== MainPage ==", s.Tap("button: Login"));
                // The stored hash has to be a live key in the service's Sessions that maps to the
                // staff user. client_id is empty because the service's login answers with an empty
                // client_email_address for a user who is not a customer.
                string hash = s.Properties["hash"];
                Assert.Equal(Session.Staff, s.Service.State.Sessions[hash].Email);
                Assert.Equal("", s.Properties["client_id"]);
            }
        }

        [Fact]
        public void ForgotPassword_TellsMalformedAndUnknownAddresses_AndSendsForAKnownOne()
        {
            using (Session s = new Session())
            {
                s.Tap("Forgot Password");
                // Each Type names the field by the text it shows at that moment: first its
                // placeholder, then the address typed before.
                s.Type("Email Address", "not-an-address");
                Assert.Contains("You must enter a valid email address to continue.", s.Tap("Send Password Email"));
                // This address is well formed but belongs to no user, so the service's
                // forgotpassword answers "not found".
                s.Type("not-an-address", "nobody@nowhere.test");
                Assert.Contains("could not be found in our system", s.Tap("Send Password Email"));
                // The customer's address is known, so the service answers "sent" and the app goes
                // back to the LoginPage with a confirmation.
                s.Type("nobody@nowhere.test", Session.Customer);
                s.Tap("Send Password Email");
                Assert.Contains("== LoginPage ==", s.Screen);
                Assert.Contains("Your email has been sent successfully.", s.Screen);
            }
        }

        [Fact]
        public void Regions_StaffSeeEveryRegionWithItsShowCount()
        {
            using (Session s = new Session(Session.Staff))
            {
                // For staff, Visible returns every order and getregions skips the customer filter,
                // so each region counts all of its shows from the seed.
                Assert.Contains("row: Las Vegas (3)", s.Screen);
                Assert.Contains("row: Orlando (2)", s.Screen);
                Assert.Contains("row: Chicago (1)", s.Screen);
                Assert.Contains("search bar: (Search for a region)", s.Screen);
                // The date-range picker is shown only to customers.
                Assert.DoesNotContain("Date Range:", s.Screen);
            }
        }

        [Fact]
        public void RegionSearch_ShowsMatches_AndClearingReloadsTheWholeList()
        {
            using (Session s = new Session(Session.Staff))
            {
                // Tapping the search bar runs regionsearch, which matches "orl" anywhere in a name
                // in any case and writes rows as "Name | N shows".
                s.Type("search bar", "orl");
                s.Tap("search bar");
                Assert.Contains("row: Orlando | 2 shows", s.Screen);
                Assert.DoesNotContain("Las Vegas", s.Screen);

                // Clearing the text brings back the getregions form "Name (N)", so the row format
                // tells which call filled the list.
                s.Type("search bar", "");
                Assert.Contains("row: Las Vegas (3)", s.Screen);
                Assert.Contains("row: Orlando (2)", s.Screen);
            }
        }

        [Fact]
        public void DateRange_EachChoiceReloadsTheCustomersRegions()
        {
            using (Session s = new Session(Session.Customer))
            {
                // For a customer each count is the number of shows that have one of their orders
                // with a photo taken in the chosen range.
                Assert.Contains("Regions with Recent Photos", s.Screen);
                Assert.Contains("picker: Last 15 Days", s.Screen);
                Assert.Contains("row: Las Vegas (1)", s.Screen);
                Assert.Contains("row: Orlando (1)", s.Screen);

                // Choice 6 gives the range shown as Today. Orlando drops out, so none of the
                // customer's Orlando photos were taken today.
                s.Pick("picker: Last 15 Days", 6);
                Assert.Contains("picker: Today", s.Screen);
                Assert.Contains("row: Las Vegas (1)", s.Screen);
                Assert.DoesNotContain("Orlando", s.Screen);

                // Choice 4 gives a wider range, and each region now counts 2 shows.
                s.Pick("picker: Today", 4);
                Assert.Contains("row: Las Vegas (2)", s.Screen);
                Assert.Contains("row: Orlando (2)", s.Screen);
            }
        }

        [Fact]
        public void ShowsOfARegion_NewestFirst_FavouritesStarred_AndSearched()
        {
            using (Session s = new Session(Session.Staff))
            {
                s.Tap("Las Vegas");
                // The star is set and the page is left, so the reopened list checks that the star
                // outlasts the page.
                s.Tap("icon f005 Gray", "Desert Tech Expo");
                s.Back();
                s.Tap("Las Vegas");
                Assert.Contains("Shows For Las Vegas", s.Screen);
                string[] rows = s.Screen.Split('\n').Where(l => l.Contains("row:")).ToArray();
                Assert.Equal(3, rows.Length);
                Assert.Contains("Neon Auto Show", rows[0]);
                Assert.Contains("Desert Tech Expo", rows[1]);
                Assert.Contains("Silver State Home Show", rows[2]);
                // The order count of a show comes from the service's getshowsforregion, which
                // counts the orders visible to this staff user.
                Assert.Contains("2 Order(s)", rows[1]);
                // Only Desert Tech Expo was starred, so only its row carries the yellow star.
                Assert.EndsWith("icon f005 Yellow", rows[1].TrimEnd());
                Assert.EndsWith("icon f005 Gray", rows[0].TrimEnd());

                s.Type("search bar", "silver");
                // searchshowsforregion filters on show names in this region only, so "silver"
                // leaves exactly one row.
                s.Tap("search bar");
                Assert.Single(s.Screen.Split('\n'), l => l.Contains("row:"));
                Assert.Contains("Silver State Home Show", s.Screen);
            }
        }

        [Fact]
        public void StarAndUnstarAShowAndAnOrder_KeptOnTheDevice()
        {
            using (Session s = new Session(Session.Staff))
            {
                s.Tap("Las Vegas");
                s.Tap("icon f005 Gray", "Desert Tech Expo");
                Assert.EndsWith("icon f005 Yellow", s.Line("Desert Tech Expo").TrimEnd());
                // A starred show is stored as a favourite of type "Show" with the show's id, 101,
                // as ItemID.
                FavoriteItem show = Assert.Single(s.Favorites);
                Assert.Equal(("Show", 101), (show.Type, show.ItemID));

                s.Tap("Desert Tech Expo");
                s.Tap("icon f005 Gray", "Acme Displays");
                // A starred order is stored under its LaborOrderId, 5001.
                Assert.Contains(s.Favorites, f => f.Type == "Order" && f.ItemID == 5001);
                s.Tap("icon f005 Yellow", "Acme Displays");
                Assert.EndsWith("icon f005 Gray", s.Line("Acme Displays").TrimEnd());

                s.Back();
                s.Tap("icon f005 Yellow", "Desert Tech Expo");
                // Unstarring the show as well leaves no favourites, so each unstar removes its own
                // entry.
                Assert.Empty(s.Favorites);
            }
        }

        [Fact]
        public void OrdersOfAShow_Listed_AndAnEmptyShowSaysSo()
        {
            using (Session s = new Session(Session.Staff))
            {
                s.Tap("Las Vegas");
                s.Tap("Desert Tech Expo");
                Assert.Contains("Orders for DTE26", s.Screen);
                Assert.Contains("2 Photo(s)", s.Line("Acme Displays"));
                Assert.Contains("1 Photo(s)", s.Line("Brightline Audio"));

                s.Back();
                s.Tap("Neon Auto Show");
                Assert.Contains("This show does not have any recent orders.", s.Screen);
                Assert.DoesNotContain("row:", s.Screen);
            }
        }

        [Fact]
        public void FavouritesTab_OpensDeletesAndRemovesAll()
        {
            using (Session s = new Session(Session.Staff))
            {
                s.Tap("Las Vegas");
                s.Tap("icon f005 Gray", "Desert Tech Expo");
                // Three favourites are set up: two shows and one order. The two Back taps return
                // to the main page, where the Favorites tab is.
                s.Tap("icon f005 Gray", "Silver State Home Show");
                s.Tap("Desert Tech Expo");
                s.Tap("icon f005 Gray", "Acme Displays");
                s.Back();
                s.Back();

                s.Tap("button: Favorites");
                // An order favourite is listed as "exhibitor at show" and opens the order detail.
                // A show favourite is listed as "Show | name at region" and opens that show's
                // orders.
                s.Tap("Acme Displays at Desert Tech Expo");
                Assert.Contains("Order Detail for LO-5001", s.Screen);
                s.Back();
                s.Tap("button: Favorites");
                s.Tap("Show | Desert Tech Expo at Las Vegas");
                Assert.Contains("== OrdersForShow ==", s.Screen);
                s.Back();
                s.Tap("button: Favorites");

                // The trash icon on one row deletes only that favourite, which leaves the other
                // two.
                s.Tap("icon f1f8", "Silver State Home Show");
                Assert.DoesNotContain("Silver State Home Show", s.Screen);
                Assert.Equal(2, s.Favorites.Count);

                // Remove All asks for confirmation first, and only Yes clears the list and the
                // stored favourites.
                s.Tap("Remove All");
                Assert.Contains("Are you sure you want to delete all favorites?", s.Screen);
                s.Tap("Yes");
                Assert.DoesNotContain("row:", s.Screen);
                Assert.Empty(s.Favorites);
            }
        }

        [Fact]
        public void OrderDetail_ShowsDetailsPhotosAndEachTab()
        {
            using (Session s = new Session(Session.Staff))
            {
                s.OpenOrder5001();
                Assert.Contains("Order Detail for LO-5001", s.Screen);
                Assert.Contains("Number of images: 2", s.Screen);
                // Image addresses are the service Url plus boothimagestorage/ and the file name,
                // and the service's HandleAsync serves them from its storage folder.
                Assert.Contains(s.Service.Url + "boothimagestorage/booth-5001-a.png", s.Screen);
                Assert.Contains("Acme Displays | ACME", s.Screen);
                Assert.Contains("LO-5001 | Dana Lee", s.Screen);

                s.Tap("button: Notes");
                Assert.Contains("Client asked for extra outlets", s.Screen);
                // Each tab shows only its own part of the order, so the details are hidden while
                // Notes is open.
                Assert.DoesNotContain("Acme Displays | ACME", s.Screen);
                s.Tap("button: Install");
                Assert.Contains("check box [x] | Carpet laid", s.Screen);
                s.Tap("button: During");
                Assert.Contains("check box [ ] | Daily booth check", s.Screen);
                s.Tap("button: Dismantle");
                Assert.Contains("Freight labels applied", s.Screen);
                // The Install, During and Dismantle tabs each list their own checklist items, and
                // During's item is absent on Dismantle.
                Assert.DoesNotContain("Daily booth check", s.Screen);
                s.Tap("button: Details");
                Assert.Contains("Acme Displays | ACME", s.Screen);
            }
        }

        [Fact]
        public void TickAndUntickAChecklistItem()
        {
            using (Session s = new Session(Session.Staff))
            {
                s.OpenOrder5001();
                s.Tap("button: Install");
                // The tick goes to the service's checkchecklistitem, which finds item 900102 by
                // show_item_id and marks it completed.
                s.Tap("check box [ ] | Lighting tested");
                Assert.Contains("check box [x] | Lighting tested", s.Screen);
                Assert.True(s.Order(5001).checklist.Single(i => i.show_item_id == 900102).completed);

                s.Tap("check box [x] | Lighting tested");
                Assert.Contains("check box [ ] | Lighting tested", s.Screen);
                Assert.False(s.Order(5001).checklist.Single(i => i.show_item_id == 900102).completed);

                // A tick the service refuses is taken back once, and stays taken back.
                s.Order(5001).checklist.RemoveAll(i => i.show_item_id == 900102);
                // The item has been removed from the service's copy, so SetCompleted finds nothing
                // and answers "no such item".
                s.Tap("check box [ ] | Lighting tested");
                Assert.Contains("check box [ ] | Lighting tested", s.Screen);
                s.Tap("button: Details");
                s.Tap("button: Install");
                Assert.Contains("check box [ ] | Lighting tested", s.Screen);

                // With the service out of reach a tick shows the connect error, and Reload shows
                // the order as the service keeps it.
                WebserviceClasses.URL_PREFIX = Session.FreeUrl();
                s.Tap("check box [x] | Carpet laid");
                // The service is restored before Reload, and Carpet laid is still ticked
                // afterwards, because the failed untick never reached the service.
                Assert.Contains("== WebServiceConnectError ==", s.Screen);
                WebserviceClasses.URL_PREFIX = s.Service.Url;
                s.Tap("Reload");
                s.Tap("button: Install");
                Assert.Contains("check box [x] | Carpet laid", s.Screen);
            }
        }

        [Fact]
        public void AddANote_EmptyTextRefused()
        {
            using (Session s = new Session(Session.Staff))
            {
                s.OpenOrder5001();
                s.Tap("button: Notes");
                s.Tap("Add Note");
                Assert.Contains("Add A Note For LO-5001", s.Screen);
                s.Tap("Save Note");
                // An empty note is refused by the app, and OK dismisses the alert before the text
                // is typed.
                Assert.Contains("You must enter text for your note.", s.Screen);
                s.Tap("OK");

                s.Type("Enter Note Here", "Carpet stain & glue by booth 12");
                WebserviceClasses.URL_PREFIX = Session.FreeUrl();
                s.Tap("Save Note");
                // After the connect error and Reload, the typed text is still in the editor, so
                // the second Save Note sends it.
                Assert.Contains("== WebServiceConnectError ==", s.Screen);
                WebserviceClasses.URL_PREFIX = s.Service.Url;
                s.Tap("Reload");
                s.Tap("Save Note");
                Assert.Contains("Order Detail for LO-5001", s.Screen);
                Assert.Contains("Carpet stain & glue by booth 12", s.Screen);
                // addnotetoorder appends, so the new note is last. It carries the staff user's
                // Name as added_by and is saved as internal.
                OrderNotesWS note = s.Order(5001).notes.Last();
                Assert.Equal(("Carpet stain & glue by booth 12", "Sam Staff", true), (note.note_text, note.added_by, note.internal_note));
            }
        }

        [Fact]
        public void EditANote()
        {
            using (Session s = new Session(Session.Staff))
            {
                s.OpenOrder5001();
                s.Tap("button: Notes");
                // The Edit button is picked on the row of the note with this text, which is note 2
                // in the seed.
                s.Tap("button: Edit", "Forklift booked for teardown");
                Assert.Contains("editor: \"Forklift booked for teardown\"", s.Screen);
                Assert.Contains("Customers Can View Note | [2] check box [ ]", s.Screen);

                s.Type("Forklift booked", "Forklift booked for Friday 8am");
                s.Tap("check box [ ]");
                // Ticking "Customers Can View Note" saves internal_note as false, so the box shows
                // the inverse of internal_note.
                s.Tap("Save Note");
                Assert.Contains("Forklift booked for Friday 8am", s.Screen);
                OrderNotesWS note = s.Order(5001).notes.Single(n => n.note_id == 2);
                Assert.Equal(("Forklift booked for Friday 8am", false), (note.note_text, note.internal_note));
            }
        }

        [Fact]
        public void UploadPhotos_FromTheGallery()
        {
            string gallery = Path.Combine(Path.GetTempPath(), "bravovio-gallery-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(gallery);
            // Two small files with fixed bytes make the gallery. The first file's bytes are
            // compared again after the upload.
            File.WriteAllBytes(Path.Combine(gallery, "booth-front.jpg"), new byte[] { 0xFF, 0xD8, 0xFF, 0xD9 });
            File.WriteAllBytes(Path.Combine(gallery, "booth-side.png"), new byte[] { 0x89, 0x50, 0x4E, 0x47 });
            // The variable is set for the whole process and is not cleared afterwards.
            Environment.SetEnvironmentVariable("BRAVOVIO_PHOTOS", gallery);
            using (Session s = new Session(Session.Staff))
            {
                s.OpenOrder5001();
                s.Tap("Select images to upload");
                // Order 5001 had 2 photos and 2 are uploaded, so the count becomes 4. Skip(2)
                // keeps only the new ones.
                Assert.Contains("Number of images: 4", s.Screen);
                Photo[] uploaded = s.Order(5001).PhotoFiles.Skip(2).ToArray();
                Assert.Equal(2, uploaded.Length);
                // PostAsync accepts only names of the form showImage_ORDER_SHOW_..., so every name
                // starts with order 5001 and its show 101.
                Assert.All(uploaded, p => Assert.StartsWith("showImage_5001_101_", p.File));
                Assert.All(uploaded, p => Assert.Contains("boothimagestorage/" + p.File, s.Screen));
                // The first new photo must hold the bytes of the first gallery file, as written
                // into the service's storage folder.
                Assert.Equal(new byte[] { 0xFF, 0xD8, 0xFF, 0xD9 }, File.ReadAllBytes(Path.Combine(AppContext.BaseDirectory, "boothimagestorage", uploaded[0].File)));
            }
        }

        [Fact]
        public void ViewAPhotoFullSize_AndCloseIt()
        {
            using (Session s = new Session(Session.Staff))
            {
                s.OpenOrder5001();
                s.Tap("booth-5001-b.png");
                Assert.Contains("== ViewFulllImage ==", s.Screen);
                Assert.Contains("image: " + s.Service.Url + "boothimagestorage/booth-5001-b.png", s.Screen);

                s.Tap("Close");
                Assert.Contains("Order Detail for LO-5001", s.Screen);
                // The popup stack is a single shared instance, so Close must leave it empty or a
                // stale popup would stay on top.
                Assert.Empty(PopupNavigation.Instance.PopupStack);
            }
        }

        [Fact]
        public void CustomerSearch_ResultsSortedOpenedAndCriteriaShown()
        {
            using (Session s = new Session(Session.Customer))
            {
                s.Tap("button: Search");
                // These are the service's SearchFields and SortFields as picker choices. Choice 2
                // of the search field picker is Exhibitor.
                Assert.Contains("picker: (Select) {0=ShowName, 1=ShowCode, 2=Exhibitor", s.Screen);
                Assert.Contains("picker: None {0=None, 1=ShowName", s.Screen);
                s.Pick("picker: (Select) {0=ShowName", 2);
                s.Type("Enter search word", "acme");
                s.Pick("picker: (Select) {0=ShowStart", 0);
                // Sort choice 0 is ShowStart and direction choice 1 is the one the criteria line
                // below shows as [Z-A].
                s.Pick("picker: [A-Z]", 1);
                s.Tap("button: Search");

                Assert.Contains("== SearchResults ==", s.Screen);
                string[] rows = s.Screen.Split('\n').Where(l => l.Contains("row:")).ToArray();
                // Only this customer's orders whose Exhibitor holds "acme" in any case remain,
                // newest show first. Field 8 of each row is the order code.
                Assert.Equal(new[] { "LO-5004", "LO-5001", "LO-5003", "LO-5005" }, rows.Select(r => r.Split(" | ")[8]));
                Assert.DoesNotContain("Searching on", s.Screen);
                s.Tap("SHOW SEARCH CRITERIA");
                Assert.Contains("Searching on Exhibitor: acme", s.Screen);
                Assert.Contains("Sorted by: ShowStart [Z-A]", s.Screen);
                s.Tap("HIDE SEARCH CRITERIA");
                Assert.DoesNotContain("Searching on", s.Screen);

                s.Tap("LO-5004");
                Assert.Contains("Order Detail for LO-5004", s.Screen);

                // An expired session on the search page asks for one login, then fills it again.
                s.Back();
                s.Service.State.Sessions.Clear();
                // Going back to the search page reloads its lists. With the sessions cleared, that
                // reload gets "not logged in".
                s.Back();
                Assert.Contains("== alert: Session Timed Out ==", s.Screen);
                s.Tap("OK");
                s.SignIn(Session.Customer);
                // After the new login the sort picker is filled again, with ShowStart still
                // chosen.
                Assert.Contains("picker: ShowStart {0=ShowStart, 1=ShowName, 2=Exhibitor, 3=LaborOrderCode, 4=NumPhotos}", s.Screen);
            }
        }

        [Fact]
        public void LogOut_EndsTheSessionAndShowsTheLoginPage()
        {
            using (Session s = new Session(Session.Staff))
            {
                s.Tap("Las Vegas");
                s.Tap("toolbar: Logout");
                Assert.Contains("== LoginPage ==", s.Screen);
                // xamarinlogout removed the only session there was, and the app cleared both
                // stored keys.
                Assert.Empty(s.Service.State.Sessions);
                Assert.False(s.Properties.ContainsKey("hash"));
                Assert.False(s.Properties.ContainsKey("client_id"));
            }
        }

        [Fact]
        public void ExpiredSession_ClearsTheHashAndAsksForALogin()
        {
            using (Session s = new Session(Session.Staff))
            {
                s.Service.State.Sessions.Clear();
                // Refreshing the list calls the service with a hash it no longer knows, so the
                // answer is "not logged in".
                s.Refresh("list:");
                Assert.Contains("== alert: Session Timed Out ==", s.Screen);
                // The hash is already gone before OK is tapped.
                Assert.False(s.Properties.ContainsKey("hash"));
                s.Tap("OK");
                Assert.Contains("== LoginPage ==", s.Screen);

                s.SignIn(Session.Staff);
                Assert.Contains("row: Las Vegas (3)", s.Screen);
            }
        }

        [Fact]
        public void ServiceUnreachable_ShowsTheConnectError_AndReloadClosesIt()
        {
            string url = Session.FreeUrl();
            using (Session s = new Session(serviceUrl: url))
            {
                s.SignIn(Session.Staff);
                // Nothing listens at this address yet, so the first call ends on the connect error
                // page.
                Assert.Contains("== WebServiceConnectError ==", s.Screen);

                // The service is started late, at the same address, and Start passes --urls on so
                // it listens there.
                s.Service = BravovioService.Start("--urls", url);
                s.Tap("Reload");
                Assert.Contains("== LoginPage ==", s.Screen);
                // The credentials typed before are kept, so one more tap on Login signs in.
                s.Tap("button: Login");
                Assert.Contains("row: Las Vegas (3)", s.Screen);
            }
        }
    }
}
