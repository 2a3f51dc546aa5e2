// Stand-in for the BRAVOVIO web service, which can't be had here. It answers the app's calls
// from its state in memory, seeded from seed.json beside it, and keeps uploaded photos in its
// boothimagestorage folder. Every answer is computed from that state and the request.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Security.Cryptography;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Hosting;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.WebUtilities;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;
using Microsoft.Net.Http.Headers;
using Newtonsoft.Json;

namespace BRAVOVIO.Service
{
    public class User
    {
        public string Email { get; set; }
        public string Password { get; set; }
        public string Name { get; set; }
        public bool Customer { get; set; }
    }

    public class Region
    {
        public int RegionId { get; set; }
        public string Name { get; set; }
    }

    public class Show
    {
        public int ShowId { get; set; }
        public int RegionId { get; set; }
        public string ShowName { get; set; }
        public string ShowCode { get; set; }
        public string CityState { get; set; }
        public string Place { get; set; }
        public int StartDaysFromToday { get; set; }
        public DateTime Start => DateTime.Today.AddDays(StartDaysFromToday);
    }

    public class Photo
    {
        public string File { get; set; }
        public int DaysAgo { get; set; }
        public DateTime Taken { get; set; }
    }

    /// <summary>
    /// An order as the app sees it, plus the customer who owns it and its photo files.
    /// </summary>
    public class Order : OrderForWebservice
    {
        public string Customer { get; set; }
        public List<Photo> PhotoFiles { get; set; }
    }

    public class ServiceState
    {
        public List<User> Users { get; set; }
        public List<Region> Regions { get; set; }
        public List<Show> Shows { get; set; }
        public List<Order> Orders { get; set; }
        public List<string> SearchFields { get; set; }
        public List<string> SortFields { get; set; }
        public Dictionary<string, User> Sessions { get; } = new Dictionary<string, User>();
    }

    public sealed class BravovioService : IDisposable
    {
        static readonly string[] HashNames = { "loginhash", "loginhash_foruncheck", "s_loginhash", "s_loginhash2", "search_login_hash" };
        readonly WebApplication _app;
        readonly string _storage = Path.Combine(AppContext.BaseDirectory, "boothimagestorage");

        public ServiceState State { get; }
        public string Url { get; }

        /// <summary>
        /// Starts listening on 127.0.0.1:5080, or where --urls says.
        /// </summary>
        public static BravovioService Start(params string[] args)
        {
            return new BravovioService(args);
        }

        BravovioService(string[] args)
        {
            WebApplicationBuilder builder = WebApplication.CreateBuilder(new WebApplicationOptions { Args = args, ContentRootPath = AppContext.BaseDirectory });
            if (string.IsNullOrEmpty(builder.Configuration["urls"]))
            {
                builder.WebHost.UseUrls("http://127.0.0.1:5080");
            }
            builder.Logging.AddFilter("Microsoft", LogLevel.Warning);
            _app = builder.Build();

            State = JsonConvert.DeserializeObject<ServiceState>(File.ReadAllText(Path.Combine(AppContext.BaseDirectory, "seed.json")));
            foreach (Photo photo in State.Orders.SelectMany(o => o.PhotoFiles))
            {
                photo.Taken = DateTime.Now.AddDays(-photo.DaysAgo);
            }

            _app.Run(HandleAsync);
            _app.Start();
            Url = _app.Urls.First().TrimEnd('/') + "/";
        }

        public void WaitForShutdown()
        {
            _app.WaitForShutdown();
        }

        public void Dispose()
        {
            _app.DisposeAsync().AsTask().Wait();
        }

        async Task HandleAsync(HttpContext context)
        {
            // Requests arrive as //api/XamarinWebservices/NAME, with NAME in any case.
            string[] path = context.Request.Path.Value.Split('/', StringSplitOptions.RemoveEmptyEntries);
            if (path.Length == 2 && path[0] == "boothimagestorage")
            {
                string file = Path.Combine(_storage, Path.GetFileName(path[1]));
                if (File.Exists(file))
                {
                    context.Response.ContentType = "image/" + Path.GetExtension(file).TrimStart('.');
                    await context.Response.SendFileAsync(file);
                    return;
                }
            }
            else if (path.Length == 3 && path[0] == "api" && path[1].Equals("XamarinWebservices", StringComparison.OrdinalIgnoreCase))
            {
                string name = path[2].ToLowerInvariant();
                if (name == "post")
                {
                    await PostAsync(context);
                    return;
                }
                object answer;
                lock (State)
                {
                    answer = Answer(name, context.Request.Query);
                }
                if (answer != null)
                {
                    context.Response.ContentType = answer is string ? "text/plain" : "application/json";
                    await context.Response.WriteAsync(answer as string ?? JsonConvert.SerializeObject(answer));
                    return;
                }
            }
            context.Response.StatusCode = 404;
        }

        /// <summary>
        /// The answer to one call: text, an object written as JSON, or null for 404.
        /// </summary>
        object Answer(string name, IQueryCollection query)
        {
            switch (name)
            {
                case "xamarinlogin":
                    return Login(query["email"], query["password"]);
                case "xamarinlogout":
                    return State.Sessions.Remove(query["hash"].ToString()) ? "logged out" : "An error occurred logging out.";
                case "forgotpassword":
                    User forgetful = State.Users.FirstOrDefault(u => u.Email.Equals(query["email"], StringComparison.OrdinalIgnoreCase));
                    if (forgetful == null)
                    {
                        return "not found";
                    }
                    _app.Logger.LogInformation("Password reset for {Name} <{Email}>: written here, as there is no mail server.", forgetful.Name, forgetful.Email);
                    return "sent";
            }

            User user = null;
            if (!HashNames.Any(key => State.Sessions.TryGetValue(query[key].ToString(), out user)))
            {
                return "not logged in";
            }

            switch (name)
            {
                case "getregions":
                    List<Order> regionOrders = Visible(user, query, "start", "end").ToList();
                    return State.Regions
                        .Select(r => new { Region = r, Shows = State.Shows.Count(s => s.RegionId == r.RegionId && (!user.Customer || regionOrders.Any(o => o.ShowId == s.ShowId))) })
                        .Where(r => !user.Customer || r.Shows > 0)
                        .Select(r => new KeyValuePair<int, string>(r.Region.RegionId, r.Region.Name + " (" + r.Shows + ")"))
                        .ToList();
                case "regionsearch":
                    return State.Regions
                        .Where(r => r.Name.Contains(query["region_name"].ToString(), StringComparison.OrdinalIgnoreCase))
                        .Select(r => new KeyValuePair<int, string>(r.RegionId, r.Name + " | " + State.Shows.Count(s => s.RegionId == r.RegionId) + " shows"))
                        .ToList();
                case "getshowsforregion":
                    List<Order> showOrders = Visible(user, query, "startRange", "endRange").ToList();
                    return State.Shows
                        .Where(s => s.RegionId == int.Parse(query["region_id"]))
                        .Select(s => ShowAnswer(s, showOrders.Count(o => o.ShowId == s.ShowId)))
                        .Where(s => !user.Customer || s.OrderCount > 0)
                        .ToList();
                case "searchshowsforregion":
                    return State.Shows
                        .Where(s => s.RegionId == int.Parse(query["region_id"]) && s.ShowName.Contains(query["show_name"].ToString(), StringComparison.OrdinalIgnoreCase))
                        .Select(s => ShowAnswer(s, State.Orders.Count(o => o.ShowId == s.ShowId)))
                        .ToList();
                case "getordersforshow":
                    return Visible(user, query, "startDateRange", "endDateRange")
                        .Where(o => o.ShowId == int.Parse(query["show_id"]))
                        .Select(o => OrderAnswer(o, user))
                        .ToList();
                case "getorderbyid":
                    Order order = FindOrder(query["order_id"]);
                    return order == null ? null : OrderAnswer(order, user);
                case "checkchecklistitem":
                    return SetCompleted(query["show_item_id"], true) ? "updated" : "no such item";
                case "uncheckchecklistitem":
                    return SetCompleted(query["checklist_item_id"], false) ? "unchecked" : "no such item";
                case "addnotetoorder":
                    Order noted = FindOrder(query["order_id_for_note"]);
                    if (noted == null)
                    {
                        return "no such order";
                    }
                    noted.notes.Add(new OrderNotesWS
                    {
                        note_id = State.Orders.SelectMany(o => o.notes).Select(n => n.note_id).DefaultIfEmpty().Max() + 1,
                        note_text = query["note_text"],
                        added_by = user.Name,
                        added_ts = DateTime.Now,
                        added_ts_display = Display(DateTime.Now),
                        internal_note = bool.Parse(query["internal_note"])
                    });
                    return "success";
                case "editnote":
                    OrderNotesWS note = State.Orders.SelectMany(o => o.notes).FirstOrDefault(n => n.note_id.ToString() == query["note_id"]);
                    if (note == null)
                    {
                        return "no such note";
                    }
                    note.note_text = query["note_text"];
                    note.internal_note = bool.Parse(query["internal_note"]);
                    return "success";
                case "getsearchfieldslist":
                    return State.SearchFields;
                case "getorderfieldslist":
                    return State.SortFields;
                case "getsearchresults":
                    return SearchResults(user, query);
            }
            return null;
        }

        object Login(string email, string password)
        {
            User user = State.Users.FirstOrDefault(u => u.Email.Equals(email, StringComparison.OrdinalIgnoreCase) && u.Password == password);
            if (user == null)
            {
                return "Invalid email address or password.";
            }
            string hash = Convert.ToHexString(RandomNumberGenerator.GetBytes(16));
            State.Sessions[hash] = user;
            return new LoginResponse { hash = hash, client_email_address = user.Customer ? user.Email : "" };
        }

        /// <summary>
        /// Staff see every order. A customer sees their own orders with photos taken in the range.
        /// </summary>
        IEnumerable<Order> Visible(User user, IQueryCollection query, string startName, string endName)
        {
            if (!user.Customer)
            {
                return State.Orders;
            }
            DateTime start = DateTime.ParseExact(query[startName], "MM/dd/yyyy", CultureInfo.InvariantCulture);
            DateTime end = DateTime.ParseExact(query[endName], "MM/dd/yyyy", CultureInfo.InvariantCulture);
            return State.Orders.Where(o => o.Customer == user.Email && o.PhotoFiles.Any(p => p.Taken.Date >= start && p.Taken.Date <= end));
        }

        Order FindOrder(string id)
        {
            return State.Orders.FirstOrDefault(o => o.LaborOrderId.ToString() == id);
        }

        bool SetCompleted(string showItemId, bool completed)
        {
            ChecklistItemForOrderWS item = State.Orders.SelectMany(o => o.checklist).FirstOrDefault(i => i.show_item_id.ToString() == showItemId);
            if (item == null)
            {
                return false;
            }
            item.completed = completed;
            item.completed_ts = completed ? DateTime.Now : (DateTime?)null;
            return true;
        }

        static string Display(DateTime time)
        {
            return time.ToString("MM/dd/yyyy hh:mm tt", CultureInfo.InvariantCulture);
        }

        ShowForWebservice ShowAnswer(Show show, int orderCount)
        {
            return new ShowForWebservice
            {
                ShowId = show.ShowId,
                ShowName = show.ShowName,
                CityState = show.CityState,
                Place = show.Place,
                ShowCode = show.ShowCode,
                StartDateTime = show.Start,
                DateTimeDisplay = show.Start.ToString("MM/dd/yyyy", CultureInfo.InvariantCulture),
                RegionName = State.Regions.First(r => r.RegionId == show.RegionId).Name,
                OrderCount = orderCount,
                OrderCountDisplay = orderCount + " Order(s)"
            };
        }

        OrderForWebservice OrderAnswer(Order order, User user)
        {
            Show show = State.Shows.First(s => s.ShowId == order.ShowId);
            // A copy of the order's fields in the app's own type, without the stand-in's own.
            OrderForWebservice answer = JsonConvert.DeserializeObject<OrderForWebservice>(JsonConvert.SerializeObject(order));
            answer.ShowName = show.ShowName;
            answer.ShowCode = show.ShowCode;
            answer.photos = order.PhotoFiles.Select(p => new KeyValuePair<string, DateTime>(p.File, p.Taken)).ToList();
            answer.NumPhotos = order.PhotoFiles.Count;
            answer.notes = answer.notes.Where(n => !user.Customer || !n.internal_note).ToList();
            answer.notes.ForEach(n => n.added_ts_display = Display(n.added_ts));
            answer.isCustomer = user.Customer;
            answer.RowHeight = 20;
            return answer;
        }

        /// <summary>
        /// The orders whose fields hold every search text given, in any case, sorted as asked.
        /// </summary>
        List<BravovioCustomerSearchOrders_Result> SearchResults(User user, IQueryCollection query)
        {
            IEnumerable<BravovioCustomerSearchOrders_Result> rows = State.Orders
                .Where(o => !user.Customer || o.Customer == user.Email)
                .Select(o =>
                {
                    Show show = State.Shows.First(s => s.ShowId == o.ShowId);
                    return new BravovioCustomerSearchOrders_Result
                    {
                        RegionId = show.RegionId,
                        Region = State.Regions.First(r => r.RegionId == show.RegionId).Name,
                        ShowId = show.ShowId,
                        ShowCode = show.ShowCode,
                        ShowName = show.ShowName,
                        ShowCity = show.CityState,
                        Venue = show.Place,
                        ShowStart = show.Start,
                        Exhibitor = o.ExhibitorName,
                        DisplayHouse = o.DisplayHouseName,
                        LaborOrderId = o.LaborOrderId,
                        LaborOrderCode = o.LaborOrderCode,
                        BoothNum = o.BoothNumber,
                        BoothSect = o.BoothSection,
                        NumPhotos = o.PhotoFiles.Count
                    };
                });
            for (int i = 1; i <= 3; i++)
            {
                string text = query["SearchText" + i];
                PropertyInfo field = typeof(BravovioCustomerSearchOrders_Result).GetProperty(query["SearchField" + i].ToString());
                if (!string.IsNullOrEmpty(text))
                {
                    rows = rows.Where(r => field != null && (field.GetValue(r)?.ToString() ?? "").Contains(text, StringComparison.OrdinalIgnoreCase));
                }
            }
            PropertyInfo sort = typeof(BravovioCustomerSearchOrders_Result).GetProperty(query["SortOrder1"].ToString());
            if (sort != null)
            {
                rows = query["SortDirection1"] == "DESC" ? rows.OrderByDescending(r => sort.GetValue(r)) : rows.OrderBy(r => sort.GetValue(r));
            }
            return rows.ToList();
        }

        /// <summary>
        /// Stores each uploaded file under its name, showImage_ORDER_SHOW_..., and adds it to
        /// that order's photos.
        /// </summary>
        async Task PostAsync(HttpContext context)
        {
            bool signedIn;
            lock (State)
            {
                signedIn = State.Sessions.ContainsKey(context.Request.Query["lh"].ToString());
            }
            if (!signedIn)
            {
                context.Response.StatusCode = 401;
                return;
            }

            List<KeyValuePair<string, byte[]>> files = new List<KeyValuePair<string, byte[]>>();
            string boundary = HeaderUtilities.RemoveQuotes(MediaTypeHeaderValue.Parse(context.Request.ContentType).Boundary).Value;
            MultipartReader reader = new MultipartReader(boundary, context.Request.Body);
            for (MultipartSection section = await reader.ReadNextSectionAsync(); section != null; section = await reader.ReadNextSectionAsync())
            {
                ContentDispositionHeaderValue disposition = ContentDispositionHeaderValue.Parse(section.ContentDisposition);
                using (MemoryStream data = new MemoryStream())
                {
                    await section.Body.CopyToAsync(data);
                    files.Add(new KeyValuePair<string, byte[]>(Path.GetFileName(HeaderUtilities.RemoveQuotes(disposition.FileName).Value), data.ToArray()));
                }
            }

            lock (State)
            {
                List<Order> orders = files.Select(f => f.Key.Split('_')).Select(name => name.Length > 2 && name[0] == "showImage" ? FindOrder(name[1]) : null).ToList();
                if (orders.Contains(null))
                {
                    context.Response.StatusCode = 400;
                    return;
                }
                Directory.CreateDirectory(_storage);
                for (int i = 0; i < files.Count; i++)
                {
                    File.WriteAllBytes(Path.Combine(_storage, files[i].Key), files[i].Value);
                    orders[i].PhotoFiles.Add(new Photo { File = files[i].Key, Taken = DateTime.Now });
                }
            }
        }
    }
}
