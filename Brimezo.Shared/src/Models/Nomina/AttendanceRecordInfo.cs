/*
 * Carries one attendance punch keyed by PersonID, together with a simple date-range filter.
 * AttendanceDateTimeFormated reads AttendanceDateTime as Unix epoch milliseconds and moves it back
 * six hours, returning a DateTime of unspecified kind. DateRangeFilter only stores Start and End
 * and does not check their order.
 */
namespace Brimezo.Shared.Models.Nomina
{
    public class AttendanceRecordInfo
    {
        public string PersonID { get; set; }
        public long AttendanceUTCTime { get; set; }
        public long AttendanceDateTime { get; set; }
        public DateTime AttendanceDateTimeFormated => UnixSecondsToDateTime(AttendanceDateTime);
        private DateTime UnixSecondsToDateTime(long timestamp)
        {
            return DateTimeOffset
                .FromUnixTimeMilliseconds(timestamp)
                .DateTime.AddHours(-6);
        }
    }
    public class DateRangeFilter
    {
        public DateRangeFilter(DateTime start, DateTime end)
        {
            Start = start;
            End = end;
        }

        public DateTime Start { get; set; }
        public DateTime End { get; set; }
    }
}
