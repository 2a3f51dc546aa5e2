using System;

namespace VelbeRen_Barcode_Mobile
{
    public static class Constants
    {
        /// <summary>
        /// When a signed-in user was last confirmed.
        /// </summary>
        public static DateTime LastFingerprint { get; private set; }

        public static void PerformedFingerprint()
        {
            LastFingerprint = DateTime.Now;
        }
    }
}
