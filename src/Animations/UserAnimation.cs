using System.Threading.Tasks;
using Rg.Plugins.Popup.Interfaces.Animations;
using Rg.Plugins.Popup.Pages;
using Xamarin.Forms;

namespace BRAVOVIO.Animations
{
    /// <summary>
    /// Fades the popup's content in as it appears and out as it goes.
    /// </summary>
    public class UserAnimation : IPopupAnimation
    {
        public async Task Appearing(View content, PopupPage page)
        {
            content.Opacity = 0;
            await content.FadeTo(1);
        }

        public async Task Disappearing(View content, PopupPage page)
        {
            await content.FadeTo(0);
        }
    }
}
