// Stand-in for GALREVAN.Framework (the maker's framework, not served by any registry):
// converts the application's local times to UTC.
namespace GALREVAN.Framework.Common
{
    public class DateTimeConverter
    {
        private readonly TimeZoneInfo _timeZone;

        public DateTimeConverter(TimeZoneInfo timeZone)
        {
            _timeZone = timeZone;
        }

        public DateTime ConvertNowToUtc()
        {
            return DateTime.UtcNow;
        }

        /// <summary>
        /// Reads a time that is not already UTC as a time of the converter's zone.
        /// </summary>
        public DateTime ConvertToUtc(DateTime dateTime)
        {
            if (dateTime.Kind == DateTimeKind.Utc)
            {
                return dateTime;
            }
            return TimeZoneInfo.ConvertTimeToUtc(DateTime.SpecifyKind(dateTime, DateTimeKind.Unspecified), _timeZone);
        }
    }
}
