// Stand-in for the phone's photo gallery: it picks every image file in the folder that
// BRAVOVIO_PHOTOS names and reports them as the device's picker does.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using BRAVOVIO.Models;
using BRAVOVIO.Services;

namespace BRAVOVIO.Phone
{
    /// <summary>
    /// Returns every image in the BRAVOVIO_PHOTOS folder, sorted by path; no user chooses, unlike a
    /// device picker, and an empty result raises no event.
    /// </summary>
    public class Gallery : IMultiMediaPickerService
    {
        static readonly string[] ImageExtensions = { ".jpg", ".jpeg", ".png", ".gif", ".bmp" };

        public event EventHandler<IList<MediaFile>> OnMediaPickedCompleted;

        public Task<IList<MediaFile>> PickPhotosAsync()
        {
            string folder = Environment.GetEnvironmentVariable("BRAVOVIO_PHOTOS");
            IList<MediaFile> picked = new List<MediaFile>();
            if (!string.IsNullOrEmpty(folder) && Directory.Exists(folder))
            {
                picked = Directory.GetFiles(folder)
                    .Where(f => ImageExtensions.Contains(Path.GetExtension(f).ToLowerInvariant()))
                    .OrderBy(f => f)
                    .Select(f => new MediaFile { Path = f, PreviewPath = f, Type = MediaFileType.Image })
                    .ToList();
            }
            if (picked.Count > 0)
            {
                OnMediaPickedCompleted?.Invoke(this, picked);
            }
            return Task.FromResult(picked);
        }
    }
}
