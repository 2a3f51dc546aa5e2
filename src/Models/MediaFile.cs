/*
 * Describes a media item by a preview path, a full path and whether it is an image or a video.
 */
using System;

namespace BRAVOVIO.Models
{
    public class MediaFile
    {
        public string PreviewPath { get; set; }
        public string Path { get; set; }
        public MediaFileType Type { get; set; }
    }
}

namespace BRAVOVIO.Models
{
    public enum MediaFileType
    {
        Image,
        Video
    }
}
