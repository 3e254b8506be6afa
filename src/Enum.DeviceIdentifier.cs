 namespace DRAVETIA
{
    /// <summary>
    /// Possible identifier that can be found on a device
    /// </summary>
    internal enum DeviceIdentifier
    {
        /// <summary>
        /// Auto generated guid stored inside PlayerPrefs
        /// </summary>
        FR_GUID = 1,

        /// <summary>
        /// Advertise identifier from iOS device
        /// </summary>
        IOS_IDFA = 2,

        /// <summary>
        /// Vendor identifier from iOS device
        /// </summary>
        IOS_IDFV = 3,
        
        /// <summary>
        /// Advertise identifier from Android device
        /// </summary>
        GOOGLE_AID = 4,

        /// <summary>
        /// Android id from Android device
        /// </summary>
        ANDROID_ID = 5,

        /// <summary>
        /// Device id from Amazon fire OS powered device
        /// </summary>
        AMAZON_GUID = 6,

        /// <summary>
        /// Advertise ID from Windows Phone 8+.
        /// </summary>
        WINDOWS_AID = 7,

        /// <summary>
        /// This is an completely arbitrary ID set by us that is saved in a cookie on a client machine.
        /// </summary>
        COOKIE_ID = 8
    }
}
