// Stand-in for the Plugin.Media package, which no registry here serves.
// A plain stand-in for the device's media service: there is no camera or media store here to
// set up, so initialising it always succeeds.
using System.Threading.Tasks;

namespace Plugin.Media
{
    public static class CrossMedia
    {
        public static MediaImplementation Current { get; } = new MediaImplementation();
    }

    public class MediaImplementation
    {
        public Task<bool> Initialize()
        {
            return Task.FromResult(true);
        }
    }
}
