// Stand-in for the Plugin.AzurePushNotification package, which no registry here serves.
// A plain stand-in for the push service: nothing here registers a device, so there is
// nothing to drop when the app unregisters.
using System.Threading.Tasks;

namespace Plugin.AzurePushNotification
{
    public static class CrossAzurePushNotification
    {
        public static AzurePushNotification Current { get; } = new AzurePushNotification();
    }

    public class AzurePushNotification
    {
        public Task UnregisterAsync()
        {
            return Task.CompletedTask;
        }
    }
}
