/*
 * Turns a count of seconds since the Unix epoch into a DateTime.
 */
using System;

namespace ValbeLia
{
    public class Conversion
    {
        public DateTime Time_tToDateTime(long time_TDate)
        {
            // The result's Kind is Unspecified; for example, 60 gives one minute past the epoch.
            return new DateTime(1970, 1, 1, 0, 0, 0, 0).AddSeconds(time_TDate);
        }
    }
}
