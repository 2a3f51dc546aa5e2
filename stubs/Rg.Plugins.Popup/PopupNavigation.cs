// Stand-in for the Rg.Plugins.Popup package, which no registry here serves.
// A stack of popup pages over the app's pages: a push puts the page on top and runs its
// animation's appearing part; a pop runs the disappearing part and removes the page.
using System.Collections.Generic;
using System.Threading.Tasks;
using Rg.Plugins.Popup.Interfaces.Animations;
using Rg.Plugins.Popup.Pages;
using Xamarin.Forms;

namespace Rg.Plugins.Popup.Interfaces.Animations
{
    public interface IPopupAnimation
    {
        Task Appearing(View content, PopupPage page);
        Task Disappearing(View content, PopupPage page);
    }
}

namespace Rg.Plugins.Popup.Pages
{
    public class PopupPage : ContentPage
    {
        public IPopupAnimation Animation { get; set; }
    }
}

namespace Rg.Plugins.Popup.Services
{
    public class PopupNavigation
    {
        public static PopupNavigation Instance { get; } = new PopupNavigation();

        readonly List<PopupPage> _popupStack = new List<PopupPage>();

        public IReadOnlyList<PopupPage> PopupStack => _popupStack;

        public async Task PushAsync(PopupPage page, bool animate = true)
        {
            _popupStack.Add(page);
            page.SendAppearing();
            if (animate && page.Animation != null)
            {
                await page.Animation.Appearing(page.Content, page);
            }
        }

        public async Task PopAsync(bool animate = true)
        {
            if (_popupStack.Count == 0)
            {
                return;
            }
            PopupPage page = _popupStack[_popupStack.Count - 1];
            if (animate && page.Animation != null)
            {
                await page.Animation.Disappearing(page.Content, page);
            }
            _popupStack.Remove(page);
            page.SendDisappearing();
        }
    }
}
