using System;
using System.Linq;
using Xunit;

namespace BRAVOVIO.Tests
{
    /// <summary>
    /// The rules, branches and error paths that the jobs rest on.
    /// </summary>
    public class RuleTests
    {
        [Fact]
        public void SearchPage_RefusesEachIncompleteInput()
        {
            using (Session s = new Session(Session.Customer))
            {
                s.Tap("button: Search");
                // Each check taps Search and expects an alert holding the message, then taps OK,
                // so the form keeps its entries for the next step.
                void Refused(string message)
                {
                    s.Tap("button: Search");
                    Assert.Contains(message, s.Screen);
                    s.Tap("OK");
                }

                // Each step below mends just one fault, so every later tap reaches the next rule
                // in order; the first Search field must be complete before the second and third
                // are checked.
                Refused("You must select and enter data for the first search field.");
                s.Pick("picker:", 2, below: "Search 1:");
                Refused("You must select and enter data for the first search field.");
                // "ac" has two characters, one short of the three needed.
                s.Type("entry:", "ac", below: "Search 1:");
                Refused("You must enter at least three characters for the first search field.");
                s.Type("entry:", "acme", below: "Search 1:");

                s.Pick("picker:", 3, below: "Search 2:");
                Refused("You must enter data for the second search field if you are going to select a field to search by.");
                s.Type("entry:", "me", below: "Search 2:");
                Refused("You must enter at least three characters for the second search field if you are going to select a field to search by.");
                s.Pick("picker:", 0, below: "Search 2:");
                Refused("You must select a field to search by in the second search if you are going to enter data for it.");
                // Picker index 0 with an empty entry leaves the second search unused, so it stops
                // blocking the third.
                s.Type("entry:", "", below: "Search 2:");

                s.Type("entry:", "sun", below: "Search 3:");
                Refused("You must select a field to search by in the third search if you are going to enter data for it.");
                s.Pick("picker:", 1, below: "Search 3:");

                Refused("You must select a field to sort by.");
                // The sort picker has no label line to search below, so it is found by its own
                // text.
                s.Pick("picker: (Select) {0=ShowStart", 1);
                s.Tap("button: Search");
                Assert.Contains("== SearchResults ==", s.Screen);
                // Exactly one result row is expected, and the next line checks that it is LO-5004.
                Assert.Single(s.Screen.Split('\n'), l => l.Contains("row:"));
                Assert.Contains("LO-5004", s.Screen);
            }
        }

        [Fact]
        public void DateRange_SetsTheStartAndEndOfEachChoice()
        {
            using (Session s = new Session(Session.Customer))
            {
                // Expected ranges are counted from midnight of the current day, the same base that
                // App.StartDate and App.EndDate are compared with.
                DateTime today = DateTime.Now.Date;
                (int Index, DateTime Start, DateTime End)[] choices =
                {
                    (0, today.AddDays(-7), today),
                    (5, new DateTime(today.Year, 1, 1), new DateTime(today.Year, 12, 31)),
                    (6, today, today),
                    (7, today.AddDays(-1), today.AddDays(-1)),
                    (1, today.AddDays(-15), today)
                };
                // For example, index 5 must span 1 January to 31 December of this year, and index
                // 7 must give yesterday as both start and end.
                foreach ((int index, DateTime start, DateTime end) in choices)
                {
                    s.Pick("picker:", index);
                    Assert.Equal((start, end), (App.StartDate, App.EndDate));
                }
            }
        }

        [Fact]
        public void NotLoggedIn_OnATickedItem_ClearsTheHash_AndTheOrderReloadsAfterLogin()
        {
            using (Session s = new Session(Session.Staff))
            {
                s.OpenOrder5001();
                s.Tap("button: Install");
                // With the service's sessions gone, the stored hash is refused on the next call,
                // as if the sign-in had timed out.
                s.Service.State.Sessions.Clear();

                s.Tap("check box [ ] | Lighting tested");
                Assert.Contains("== alert: Session Timed Out ==", s.Screen);
                // The refused call also removes the hash from the phone's properties file.
                Assert.False(s.Properties.ContainsKey("hash"));
                s.Tap("OK");
                s.SignIn(Session.Staff);
                Assert.Contains("Order Detail for LO-5001", s.Screen);
                s.Tap("button: Install");
                Assert.Contains("check box [ ] | Lighting tested", s.Screen);
                // The refused tick never reached the service, so checklist item 900102 on the
                // stored order is still not completed.
                Assert.False(s.Order(5001).checklist.Single(i => i.show_item_id == 900102).completed);
            }
        }

        [Fact]
        public void ConnectError_OnAPage_ReloadShowsThePageAgain()
        {
            using (Session s = new Session(Session.Staff))
            {
                s.Tap("Las Vegas");
                // FreeUrl frees its port again before returning, so nothing listens there and the
                // refresh cannot connect.
                WebserviceClasses.URL_PREFIX = Session.FreeUrl();
                s.Refresh("list:");
                Assert.Contains("== WebServiceConnectError ==", s.Screen);

                // The real service address is restored before Reload, so the retry reaches the
                // service.
                WebserviceClasses.URL_PREFIX = s.Service.Url;
                s.Tap("Reload");
                Assert.Contains("Shows For Las Vegas", s.Screen);
                Assert.Contains("Desert Tech Expo", s.Screen);
            }
        }

        [Fact]
        public void Customer_SeesTheOrderReadOnly_WithoutInternalNotes()
        {
            using (Session s = new Session(Session.Customer))
            {
                s.OpenOrder5001();
                Assert.DoesNotContain("Select images to upload", s.Screen);
                s.Tap("button: Install");
                Assert.Contains("check box [x] (read-only) | Carpet laid", s.Screen);
                Assert.Contains("check box [ ] (read-only) | Lighting tested", s.Screen);
                s.Tap("button: Notes");
                Assert.Contains("Client asked for extra outlets", s.Screen);
                // The staff note on this order must stay hidden from a customer.
                Assert.DoesNotContain("Forklift booked for teardown", s.Screen);
                Assert.DoesNotContain("Add Note", s.Screen);
                Assert.DoesNotContain("button: Edit", s.Screen);
            }
        }

        [Fact]
        public void Logout_RefusedByTheService_KeepsTheUserSignedIn()
        {
            using (Session s = new Session(Session.Staff))
            {
                string hash = s.Properties["hash"];
                // Logout sends the hash the service no longer knows, so it is refused.
                s.Service.State.Sessions.Clear();
                s.Tap("toolbar: Logout");
                Assert.Contains("== alert: Error ==", s.Screen);
                Assert.Contains("An error occurred logging out.  Please try again.", s.Screen);
                s.Tap("OK");
                Assert.Contains("row: Las Vegas (3)", s.Screen);
                // After the refused logout the phone keeps the same hash and stays on the list.
                Assert.Equal(hash, s.Properties["hash"]);
            }
        }
    }
}
