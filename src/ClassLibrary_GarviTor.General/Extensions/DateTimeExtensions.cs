using System;

namespace GarviTor.General.Extensions
{
    /// <summary>
    /// Extension methods for <see cref="DateTime"/>.
    /// </summary>
    public static class DateTimeExtensions
    {
        /// <summary>
        /// The label, a colon and the time elapsed since start, e.g. "Elapsed time: 00:00:00.042".
        /// </summary>
        public static string FormatProcessingTime(this DateTime start, string label)
        {
            // The start must be a local time, since it is compared with DateTime.Now. "hh" shows
            // hours within a day, so whole days are not shown.
            return label + ": " + (DateTime.Now - start).ToString(@"hh\:mm\:ss\.fff");
        }
    }
}
