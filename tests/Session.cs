using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text.RegularExpressions;
using BRAVOVIO.Phone;
using BRAVOVIO.Service;
using Newtonsoft.Json;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace BRAVOVIO.Tests
{
    /// <summary>
    /// One run of the app: the service stand-in on a free loopback port, and the phone stand-in
    /// started against it with a fresh device (signed out, no favourites). The test acts on the
    /// screen by the text beside an element, as a user reads it.
    /// </summary>
    public sealed class Session : IDisposable
    {
        public const string Staff = "staff@bravovio.test";
        public const string Customer = "customer@exhibitor.test";
        static readonly string DataFolder = Path.Combine(Path.GetTempPath(), "bravovio-tests-" + Guid.NewGuid().ToString("N"));

        public BravovioService Service;
        public Phone.Phone Phone;

        static Session()
        {
            Directory.CreateDirectory(DataFolder);
            Environment.SetEnvironmentVariable("XDG_DATA_HOME", DataFolder);
        }

        public Session(string signIn = null, string serviceUrl = null)
        {
            File.Delete(PropertiesFile);
            (FavoritesDatabase.Instance.Result).DeleteAllItems().Wait();
            App.Range = null;
            if (serviceUrl == null)
            {
                Service = BravovioService.Start("--urls", "http://127.0.0.1:0");
                serviceUrl = Service.Url;
            }
            Environment.SetEnvironmentVariable("BRAVOVIO_SERVICE", serviceUrl);
            Phone = BRAVOVIO.Phone.Phone.Start();
            if (signIn != null)
            {
                SignIn(signIn);
            }
        }

        static string PropertiesFile => Path.Combine(DataFolder, "BRAVOVIO.properties.json");

        public static string FreeUrl()
        {
            TcpListener listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            int port = ((IPEndPoint)listener.LocalEndpoint).Port;
            listener.Stop();
            return "http://127.0.0.1:" + port + "/";
        }

        public string Screen => Phone.Screen;

        public Dictionary<string, string> Properties => File.Exists(PropertiesFile) ? JsonConvert.DeserializeObject<Dictionary<string, string>>(File.ReadAllText(PropertiesFile)) : new Dictionary<string, string>();

        public List<FavoriteItem> Favorites => FavoritesDatabase.Instance.Result.GetItemsAsync().Result;

        public string SignIn(string email)
        {
            Type("Email Address", email);
            Type("Password", email == Staff ? "staff-pass" : "customer-pass");
            return Tap("button: Login");
        }

        /// <summary>
        /// Opens order LO-5001: Las Vegas, then Desert Tech Expo, then Acme Displays.
        /// </summary>
        public string OpenOrder5001()
        {
            Tap("Las Vegas");
            Tap("Desert Tech Expo");
            return Tap("Acme Displays");
        }

        public string Tap(string text, string onLine = null) => Phone.Do("tap " + Number(text, onLine));
        public string Type(string text, string value, string below = null) => Phone.Do("type " + Number(text, below: below) + " " + value);
        public string Pick(string text, int index, string below = null) => Phone.Do("pick " + Number(text, below: below) + " " + index);
        public string Refresh(string text) => Phone.Do("refresh " + Number(text));
        public string Back() => Phone.Do("back");

        /// <summary>
        /// The number that the screen shows nearest before the text, on the first line that holds
        /// it (and onLine, when given), below the first line that holds below, when given.
        /// </summary>
        public int Number(string text, string onLine = null, string below = null)
        {
            string[] lines = Screen.Split('\n');
            string line = lines.Skip(below == null ? 0 : Array.FindIndex(lines, l => l.Contains(below)) + 1)
                .FirstOrDefault(l => (onLine == null || l.Contains(onLine)) && l.Contains(text) && Regex.IsMatch(l.Substring(0, l.IndexOf(text)), @"\[\d+\]"));
            Assert.True(line != null, "No element beside \"" + text + "\" on the screen:\n" + Screen);
            return int.Parse(Regex.Matches(line.Substring(0, line.IndexOf(text)), @"\[(\d+)\]").Last().Groups[1].Value);
        }

        /// <summary>
        /// The screen's line that holds the text, to check what stands on it.
        /// </summary>
        public string Line(string text)
        {
            string line = Screen.Split('\n').FirstOrDefault(l => l.Contains(text));
            Assert.True(line != null, "No \"" + text + "\" on the screen:\n" + Screen);
            return line;
        }

        public Order Order(int id) => Service.State.Orders.Single(o => o.LaborOrderId == id);

        public void Dispose()
        {
            Phone.Dispose();
            Service?.Dispose();
        }
    }
}
