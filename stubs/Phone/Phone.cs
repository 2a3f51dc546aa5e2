// Stand-in for the phone and for Xamarin.Forms' platform: it starts the app, gives its pages
// their life cycle, shows alerts, prints what is on top of the screen as text, and takes the
// user's typed taps.
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text;
using System.Threading;
using AiForms.Dialogs;
using Rg.Plugins.Popup.Services;
using Xamarin.Forms;
using Xamarin.Forms.Internals;

namespace BRAVOVIO.Phone
{
    /// <summary>
    /// Drives the app as a platform head and a user would. Start sets up Xamarin.Forms' platform
    /// services once and points WebserviceClasses at the service; it also installs the gallery and
    /// launches App on the UI thread, wiring navigation events so pages get Appearing and
    /// Disappearing. Do parses one typed command and runs it on the UI thread against the numbered
    /// actions that the last Render registered, then waits for idle and renders again. Render
    /// prints the top alert, or else the top popup, modal or navigation page, as text lines,
    /// numbering each control it can act on. Alerts are collected from MessagingCenter and answered
    /// through Answer, and Dispose answers any still open.
    /// </summary>
    public sealed class Phone : IDisposable
    {
        static UiThread _ui;
        static readonly Dictionary<Color, string> ColorNames = typeof(Color).GetFields(BindingFlags.Public | BindingFlags.Static)
            .Where(f => f.FieldType == typeof(Color))
            .GroupBy(f => (Color)f.GetValue(null))
            .ToDictionary(g => g.Key, g => g.First().Name);

        readonly List<AlertArguments> _alerts = new List<AlertArguments>();
        readonly Dictionary<int, Action<string>> _actions = new Dictionary<int, Action<string>>();
        App _app;

        public string Screen { get; private set; }

        /// <summary>
        /// Does what a platform head does: sets up the platform, points the app at the service
        /// that BRAVOVIO_SERVICE names, hands in the gallery, creates App and shows its main page.
        /// </summary>
        public static Phone Start()
        {
            if (_ui == null)
            {
                _ui = new UiThread();
                Device.PlatformServices = new PlatformServices(_ui);
                DependencyService.RegisterSingleton<ISystemResourcesProvider>(new SystemResources());
                DependencyService.RegisterSingleton<IDeserializer>(new PropertiesStore());
            }
            Directory.CreateDirectory(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData, Environment.SpecialFolderOption.Create));

            string service = Environment.GetEnvironmentVariable("BRAVOVIO_SERVICE");
            if (string.IsNullOrEmpty(service))
            {
                // With BRAVOVIO_SERVICE unset, requests go to a service on this machine at port
                // 5080.
                service = "http://127.0.0.1:5080/";
            }
            WebserviceClasses.URL_PREFIX = service;
            WebserviceClasses.IMAGES_URL_PREFIX = service + "boothimagestorage/";
            App.mmm = new Gallery();

            Phone phone = new Phone();
            _ui.Invoke(phone.Launch);
            phone.Screen = phone.Render();
            return phone;
        }

        void Launch()
        {
            _app = new App();
            _app.PageAppearing += (sender, page) => page.IsPlatformEnabled = true;
            _app.ModalPushed += (sender, e) => Later(Below(e.Modal), e.Modal);
            _app.ModalPopped += (sender, e) => Later(e.Modal, Top());
            NavigationPage navigation = (NavigationPage)_app.MainPage;
            navigation.Pushed += (sender, e) => Later(navigation.Navigation.NavigationStack.Reverse().Skip(1).FirstOrDefault(), e.Page);
            navigation.Popped += (sender, e) => Later(e.Page, navigation.CurrentPage);
            navigation.PoppedToRoot += (sender, e) => Later(((PoppedToRootEventArgs)e).PoppedPages.LastOrDefault(), navigation.CurrentPage);
            MessagingCenter.Subscribe<Page, AlertArguments>(this, Page.AlertSignalName, (page, alert) => _alerts.Add(alert));
            _app.MainPage.SendAppearing();
        }

        /// <summary>
        /// As on a phone, the page that leaves disappears and the page that shows appears once the
        /// navigation call has returned.
        /// </summary>
        static void Later(Page leaving, Page showing)
        {
            _ui.Post(_ =>
            {
                leaving?.SendDisappearing();
                showing?.SendAppearing();
            }, null);
        }

        Page Top()
        {
            IReadOnlyList<Page> modals = _app.MainPage.Navigation.ModalStack;
            return modals.Count > 0 ? modals[modals.Count - 1] : _app.MainPage;
        }

        Page Below(Page modal)
        {
            IReadOnlyList<Page> modals = _app.MainPage.Navigation.ModalStack;
            int index = modals.ToList().IndexOf(modal);
            return index > 0 ? modals[index - 1] : _app.MainPage;
        }

        /// <summary>
        /// Carries out one line of input and returns the screen once the app is idle.
        /// </summary>
        public string Do(string line)
        {
            string[] words = line.Trim().Split(' ', 3);
            string error = null;
            int number = 0;
            if (words[0] != "back" && (words.Length < 2 || !int.TryParse(words[1], out number) || !_actions.ContainsKey(number)))
            {
                error = "nothing to act on: " + line;
            }
            else
            {
                _ui.Invoke(() =>
                {
                    switch (words[0])
                    {
                        case "back": Back(); break;
                        case "tap": _actions[number]("tap"); break;
                        case "refresh": _actions[number]("refresh"); break;
                        case "type": _actions[number]("type " + (words.Length > 2 ? words[2] : "")); break;
                        case "pick": _actions[number]("pick " + (words.Length > 2 ? words[2] : "")); break;
                        default: error = "unknown command: " + line; break;
                    }
                });
            }
            Screen = (error != null ? error + "\n" : "") + Render();
            return Screen;
        }

        void Back()
        {
            if (_alerts.Count > 0)
            {
                Answer(_alerts[_alerts.Count - 1], null);
            }
            else if (PopupNavigation.Instance.PopupStack.Count > 0)
            {
                PopupNavigation.Instance.PopAsync();
            }
            else if (_app.MainPage.Navigation.ModalStack.Count > 0)
            {
                if (!Top().SendBackButtonPressed())
                {
                    _app.MainPage.Navigation.PopModalAsync();
                }
            }
            else
            {
                _app.MainPage.SendBackButtonPressed();
            }
        }

        void Answer(AlertArguments alert, string button)
        {
            _alerts.Remove(alert);
            alert.SetResult(button != null && button == alert.Accept);
        }

        /// <summary>
        /// Waits until the app is idle: nothing queued on the UI thread, no animation running, and
        /// no async handler still going, unless it waits for the user to answer an alert.
        /// </summary>
        void WaitForIdle()
        {
            Stopwatch watch = Stopwatch.StartNew();
            int quiet = 0;
            // Idle needs three 10 ms checks in a row that find no work; after 30 seconds the
            // screen is rendered anyway, whatever is still running.
            while (quiet < 3 && watch.Elapsed < TimeSpan.FromSeconds(30))
            {
                Thread.Sleep(10);
                bool idle = !_ui.HasWork && !_ui.TickerRunning && _ui.Operations <= _ui.Invoke(() => _alerts.Count);
                quiet = idle ? quiet + 1 : 0;
            }
        }

        string Render()
        {
            WaitForIdle();
            return _ui.Invoke(() =>
            {
                _actions.Clear();
                StringBuilder screen = new StringBuilder();
                foreach (string error in _ui.Errors)
                {
                    screen.AppendLine("! app error: " + error);
                }
                _ui.Errors.Clear();
                if (Loading.Instance.IsShowing)
                {
                    screen.AppendLine("(" + Loading.Instance.Message + ")");
                }
                if (_alerts.Count > 0)
                {
                    RenderAlert(screen, _alerts[_alerts.Count - 1]);
                    return screen.ToString();
                }
                Page page = PopupNavigation.Instance.PopupStack.LastOrDefault();
                if (page == null)
                {
                    page = Top();
                }
                if (page is NavigationPage navigation)
                {
                    page = navigation.CurrentPage;
                }
                page.IsPlatformEnabled = true;
                screen.AppendLine("== " + (string.IsNullOrEmpty(page.Title) ? page.GetType().Name : page.Title) + " ==");
                foreach (ToolbarItem item in page.ToolbarItems)
                {
                    screen.AppendLine(Act(() => ((IMenuItemController)item).Activate()) + " toolbar: " + item.Text);
                }
                List<string> parts = new List<string>();
                Walk(page, parts);
                foreach (string part in parts)
                {
                    screen.AppendLine(part);
                }
                return screen.ToString();
            });
        }

        void RenderAlert(StringBuilder screen, AlertArguments alert)
        {
            screen.AppendLine("== alert: " + alert.Title + " ==");
            screen.AppendLine(alert.Message);
            foreach (string button in new[] { alert.Accept, alert.Cancel }.Where(b => b != null))
            {
                screen.AppendLine(Act(() => Answer(alert, button)) + " " + button);
            }
        }

        string Act(Action tap)
        {
            return Act(command => { if (command == "tap") tap(); });
        }

        string Act(Action<string> action)
        {
            int number = _actions.Count + 1;
            _actions[number] = action;
            return "[" + number + "]";
        }

        /// <summary>
        /// Adds a line for each visible view, in order, and numbers what the user can act on.
        /// </summary>
        void Walk(Element element, List<string> parts)
        {
            if (element is VisualElement visual && !visual.IsVisible)
            {
                return;
            }
            switch (element)
            {
                case ContentPage page:
                    Walk(page.Content, parts);
                    break;
                case Label label:
                    string text = label.FormattedText != null ? string.Concat(label.FormattedText.Spans.Select(s => s.Text)) : label.Text;
                    if (!string.IsNullOrEmpty(text))
                    {
                        parts.Add(text);
                    }
                    break;
                case Button button:
                    // Clicks reach the button directly through SendClicked, with no touch, layout
                    // or hit test as on a device; a disabled button gets no number.
                    parts.Add((button.IsEnabled ? Act(() => button.SendClicked()) + " " : "") + "button: " + button.Text);
                    break;
                case ImageButton imageButton:
                    parts.Add(Act(() => imageButton.SendClicked()) + " image button: " + Describe(imageButton.Source));
                    break;
                case SearchBar searchBar:
                    parts.Add(Act(command => Input(command, searchBar, () => ((ISearchBarController)searchBar).OnSearchButtonPressed())) + " search bar: " + Shown(searchBar.Text, searchBar.Placeholder, false));
                    break;
                case Entry entry:
                    parts.Add(Act(command => Input(command, entry, null)) + " entry: " + Shown(entry.Text, entry.Placeholder, entry.IsPassword));
                    break;
                case Editor editor:
                    parts.Add(Act(command => Input(command, editor, null)) + " editor: " + Shown(editor.Text, editor.Placeholder, false));
                    break;
                case Picker picker:
                    string selected = picker.SelectedIndex >= 0 && picker.SelectedIndex < picker.Items.Count ? picker.Items[picker.SelectedIndex] : "(" + picker.Title + ")";
                    string choices = string.Join(", ", picker.Items.Select((item, i) => i + "=" + item));
                    parts.Add(Act(command =>
                    {
                        if (command.StartsWith("pick ") && int.TryParse(command.Substring(5), out int index))
                        {
                            picker.SelectedIndex = index;
                        }
                    }) + " picker: " + selected + " {" + choices + "}");
                    break;
                case CheckBox checkBox:
                    string box = checkBox.IsChecked ? "[x]" : "[ ]";
                    parts.Add(checkBox.IsEnabled ? Act(() => checkBox.IsChecked = !checkBox.IsChecked) + " check box " + box : "check box " + box + " (read-only)");
                    break;
                case Image image:
                    TapGestureRecognizer tapGesture = image.GestureRecognizers.OfType<TapGestureRecognizer>().FirstOrDefault();
                    parts.Add((tapGesture != null ? Act(() => tapGesture.SendTapped(image)) + " " : "") + "image: " + Describe(image.Source));
                    break;
                case ListView list:
                    // Refresh sets IsRefreshing and sends the refresh event directly, with no pull
                    // gesture; only lists with pull-to-refresh enabled get a number.
                    parts.Add((list.IsPullToRefreshEnabled ? Act(command => { if (command == "refresh") { list.IsRefreshing = true; ((IListViewController)list).SendRefreshing(); } }) + " " : "") + "list:");
                    ITemplatedItemsList<Cell> cells = ((ITemplatedItemsView<Cell>)list).TemplatedItems;
                    for (int i = 0; i < cells.Count; i++)
                    {
                        int row = i;
                        Cell cell = cells[i];
                        string tap = Act(() => ((IListViewController)list).NotifyRowTapped(row, cell));
                        List<string> cellParts = new List<string>();
                        if (cell is ViewCell viewCell)
                        {
                            Walk(viewCell.View, cellParts);
                        }
                        else if (cell is TextCell textCell)
                        {
                            cellParts.Add(textCell.Text);
                        }
                        parts.Add("  " + tap + " row: " + string.Join(" | ", cellParts));
                    }
                    break;
                case CarouselView carousel:
                    parts.Add("carousel:");
                    foreach (object item in carousel.ItemsSource ?? new object[0])
                    {
                        // Each item gets a fresh view from the template and all items are listed
                        // at once, with no swiping between them as on a device.
                        View view = (View)carousel.ItemTemplate.CreateContent();
                        view.BindingContext = item;
                        List<string> itemParts = new List<string>();
                        Walk(view, itemParts);
                        parts.Add("  " + string.Join(" | ", itemParts));
                    }
                    break;
                case ScrollView scroll:
                    Walk(scroll.Content, parts);
                    break;
                case ContentView content:
                    Walk(content.Content, parts);
                    break;
                case Grid grid:
                    foreach (IGrouping<int, View> row in grid.Children.GroupBy(Grid.GetRow).OrderBy(r => r.Key))
                    {
                        // Views side by side in one row share a line.
                        List<List<string>> columns = row.OrderBy(Grid.GetColumn).Select(child =>
                        {
                            List<string> cellParts = new List<string>();
                            Walk(child, cellParts);
                            return cellParts;
                        }).Where(c => c.Count > 0).ToList();
                        if (columns.Count > 1)
                        {
                            parts.Add(string.Join(" | ", columns.SelectMany(c => c)));
                        }
                        else
                        {
                            parts.AddRange(columns.SelectMany(c => c));
                        }
                    }
                    break;
                case Layout<View> layout:
                    foreach (View child in layout.Children)
                    {
                        Walk(child, parts);
                    }
                    break;
            }
        }

        static void Input(string command, InputView input, Action search)
        {
            if (command.StartsWith("type"))
            {
                // The typed text replaces the field's text in one assignment, so TextChanged fires
                // once, not per keystroke as when typing on a device.
                input.Text = command.Length > 5 ? command.Substring(5) : "";
            }
            else if (command == "tap")
            {
                search?.Invoke();
            }
        }

        static string Shown(string text, string placeholder, bool password)
        {
            if (string.IsNullOrEmpty(text))
            {
                return "(" + placeholder + ")";
            }
            return password ? new string('*', text.Length) : "\"" + text + "\"";
        }

        static string Describe(ImageSource source)
        {
            switch (source)
            {
                case FontImageSource font:
                    return "icon " + string.Join("", font.Glyph.Select(c => ((int)c).ToString("x"))) + " " + (ColorNames.TryGetValue(font.Color, out string name) ? name : font.Color.ToHex());
                case UriImageSource uri:
                    return uri.Uri.ToString();
                case FileImageSource file:
                    return file.File;
                default:
                    return "(none)";
            }
        }

        /// <summary>
        /// Lets the app finish what it is doing, answering any alert left open, and stops
        /// listening for its alerts.
        /// </summary>
        public void Dispose()
        {
            WaitForIdle();
            while (_ui.Invoke(() => _alerts.Count) > 0)
            {
                _ui.Invoke(() => Answer(_alerts[_alerts.Count - 1], null));
                WaitForIdle();
            }
            _ui.Invoke(() =>
            {
                MessagingCenter.Unsubscribe<Page, AlertArguments>(this, Page.AlertSignalName);
            });
        }
    }
}
