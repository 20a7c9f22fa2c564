/*
 * Returns attendance records whose timestamp falls inside a date range posted in the request body,
 * comparing against timestamps stored as Unix milliseconds.
 */
using Microsoft.AspNetCore.Mvc;
using Microsoft.EntityFrameworkCore;
using Brimezo.Server.Contexts;
using Brimezo.Shared.Models.Nomina;

namespace Brimezo.Server.Controllers
{
    [ApiController]
    [Route("api/[controller]")]
    public class AsistenciaController : ControllerBase
    {
        private readonly AsistenciaCarpinteriaDB context;

        public AsistenciaController(AsistenciaCarpinteriaDB context)
        {
            this.context = context;
        }

        [HttpPost]
        public async Task<ActionResult<List<AttendanceRecordInfo>>> Post(DateRangeFilter filter)
        {
            var recordsQueryable = context.AttendanceRecordInfo.AsQueryable();

            // Converting a DateTime to DateTimeOffset uses a zero offset when Kind is Utc and the
            // local time zone offset otherwise; for example 1970-01-01 00:00:01 UTC becomes 1000,
            // and both bounds are inclusive.
            long filterStartMilliseconds = ((DateTimeOffset)filter.Start).ToUnixTimeMilliseconds();
            long filterEndMilliseconds = ((DateTimeOffset)filter.End).ToUnixTimeMilliseconds();
            recordsQueryable = recordsQueryable.Where(x => x.AttendanceDateTime >= filterStartMilliseconds && x.AttendanceDateTime <= filterEndMilliseconds);

            return await recordsQueryable.ToListAsync();
        }
    }
}
