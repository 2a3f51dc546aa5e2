using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using BRAVOVIO.Models;

namespace BRAVOVIO.Services
{
    /// <summary>
    /// The device's photo picker. Picked files arrive through OnMediaPickedCompleted.
    /// </summary>
    public interface IMultiMediaPickerService
    {
        event EventHandler<IList<MediaFile>> OnMediaPickedCompleted;
        Task<IList<MediaFile>> PickPhotosAsync();
    }
}
