// Stand-in for the Xamarin.CommunityToolkit package, which no registry here serves.
// TabView and TabViewItem with what MainPage.xaml sets: a strip of tabs at the top or the
// bottom, the selected item's content visible and the others hidden, a tap on a tab selects it.
// Built from Xamarin.Forms views, so named views inside the tabs stay reachable from the page.
using System.Collections.ObjectModel;
using Xamarin.Forms;

[assembly: XmlnsDefinition("http://xamarin.com/schemas/2020/toolkit", "Xamarin.CommunityToolkit.UI.Views")]

namespace Xamarin.CommunityToolkit.UI.Views
{
    public enum TabStripPlacement
    {
        Top,
        Bottom
    }

    [ContentProperty(nameof(TabItems))]
    public class TabView : ContentView
    {
        readonly StackLayout _layout = new StackLayout { Spacing = 0 };
        readonly Grid _contents = new Grid { VerticalOptions = LayoutOptions.FillAndExpand };
        readonly Grid _strip = new Grid { ColumnSpacing = 0 };
        TabStripPlacement _tabStripPlacement;
        int _selectedIndex = -1;

        public TabView()
        {
            TabItems.CollectionChanged += (sender, e) => BuildStrip();
            Arrange();
            Content = _layout;
        }

        public ObservableCollection<TabViewItem> TabItems { get; } = new ObservableCollection<TabViewItem>();

        public TabStripPlacement TabStripPlacement
        {
            get { return _tabStripPlacement; }
            set { _tabStripPlacement = value; Arrange(); }
        }

        /// <summary>
        /// This stub only stores the value and has no swipe gesture. In the toolkit's TabView,
        /// enabling it lets a swipe change the tab.
        /// </summary>
        public bool IsSwipeEnabled { get; set; }

        public Color TabStripBackgroundColor
        {
            get { return _strip.BackgroundColor; }
            set { _strip.BackgroundColor = value; }
        }

        public double TabStripHeight
        {
            get { return _strip.HeightRequest; }
            set { _strip.HeightRequest = value; }
        }

        public Color TabIndicatorColor { get; set; }

        public Color TabContentBackgroundColor
        {
            get { return _contents.BackgroundColor; }
            set { _contents.BackgroundColor = value; }
        }

        public int SelectedIndex
        {
            get { return _selectedIndex; }
            set
            {
                _selectedIndex = value;
                for (int i = 0; i < TabItems.Count; i++)
                {
                    bool selected = i == value;
                    TabItems[i].IsVisible = selected;
                    Button tab = (Button)_strip.Children[i];
                    tab.TextColor = selected ? TabItems[i].TextColorSelected : TabItems[i].TextColor;
                    // The toolkit's TabView uses TabIndicatorColor for an indicator under the
                    // selected tab. This stub uses it instead as the selected tab button's border
                    // colour.
                    tab.BorderColor = selected ? TabIndicatorColor : TabStripBackgroundColor;
                }
            }
        }

        void Arrange()
        {
            _layout.Children.Clear();
            if (_tabStripPlacement == TabStripPlacement.Top)
            {
                _layout.Children.Add(_strip);
            }
            _layout.Children.Add(_contents);
            if (_tabStripPlacement == TabStripPlacement.Bottom)
            {
                _layout.Children.Add(_strip);
            }
        }

        void BuildStrip()
        {
            _strip.Children.Clear();
            _contents.Children.Clear();
            for (int i = 0; i < TabItems.Count; i++)
            {
                TabViewItem item = TabItems[i];
                int index = i;
                Button tab = new Button
                {
                    Text = item.Text,
                    FontSize = item.FontSize,
                    ImageSource = item.Icon,
                    BackgroundColor = Color.Transparent,
                    BorderWidth = 2
                };
                tab.Clicked += (sender, e) => SelectedIndex = index;
                _strip.Children.Add(tab, i, 0);
                _contents.Children.Add(item);
            }
            SelectedIndex = _selectedIndex >= 0 && _selectedIndex < TabItems.Count ? _selectedIndex : 0;
        }
    }

    public class TabViewItem : ContentView
    {
        public string Text { get; set; }
        public Color TextColor { get; set; }
        public Color TextColorSelected { get; set; }
        public double FontSize { get; set; }
        public ImageSource Icon { get; set; }
    }
}
