using System;

namespace DRAVETIA
{
    public static class DateTimeExtensions
    {
        /// <summary>
        /// Convert DateTime to Unix 32bit integer value
        /// </summary>
        /// <param name="dt"></param>
        /// <returns></returns>
        internal static int ToUnixFormatInt32(this DateTime dt)
        {
            // Kind is ignored and fractions are cut. Example: 1970-01-02 00:00:30 gives 86430.
            return (int) (dt - DateTime.UnixEpoch).TotalSeconds;
        }
    }
}
