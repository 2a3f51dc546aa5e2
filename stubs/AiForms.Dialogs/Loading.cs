// Stand-in for the AiForms.Dialogs package, which no registry here serves.
// The loading overlay that the pages put up around their web requests: it is up, with the
// configured message, while the action runs or until Hide.
using System;
using System.Threading.Tasks;
using AiForms.Dialogs.Abstractions;
using Xamarin.Forms;

namespace AiForms.Dialogs.Abstractions
{
    public class LoadingConfig
    {
        public Color IndicatorColor { get; set; }
        public Color OverlayColor { get; set; }
        public double Opacity { get; set; }
        public string DefaultMessage { get; set; }
    }

    public static class Configurations
    {
        public static LoadingConfig LoadingConfig { get; set; } = new LoadingConfig();
    }
}

namespace AiForms.Dialogs
{
    public class Loading
    {
        public static Loading Instance { get; } = new Loading();

        public bool IsShowing { get; private set; }
        public string Message { get; private set; }

        /// <summary>
        /// Shows the overlay while the action runs. What the action throws reaches the caller.
        /// </summary>
        public async Task StartAsync(Func<IProgress<double>, Task> action)
        {
            Message = Configurations.LoadingConfig.DefaultMessage;
            IsShowing = true;
            try
            {
                await action(new Progress<double>());
            }
            finally
            {
                Hide();
            }
        }

        public void Hide()
        {
            IsShowing = false;
        }
    }
}
