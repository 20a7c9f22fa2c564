/*
 * Builds a fixed list of four identical chart points in memory and returns it as a 200 OK response
 * from a GET endpoint; nothing comes from storage or input.
 */
using Microsoft.AspNetCore.Mvc;
using Brimezo.Shared.Models;

namespace Brimezo.Server.Controllers;

[Route("api/[controller]")]
[ApiController]
public class ChartsController : ControllerBase
{
    // GET: api/Charts
    [HttpGet]
    public IActionResult Get()
    {
        var data = GetChartsData();

        return Ok(data);
    }

    private List<ChartsData> GetChartsData()
    {
        DateTime d1 = new DateTime(2021, 11, 2, 8, 15, 00, 000);
        DateTime d2 = new DateTime(2021, 11, 4, 8, 30, 00, 000);
        var chartDataList = new List<ChartsData>();
        for (var index = 0; index < 4; index++)
        {
            // These DateTime values have unspecified kind, so DateTimeOffset treats them as
            // server-local time, and the Unix milliseconds change with the host's time zone.
            var milliseconds = new[] { new DateTimeOffset(d1).ToUnixTimeMilliseconds() , new DateTimeOffset(d2).ToUnixTimeMilliseconds()};
            var charDate = new ChartsData { X = "hola", Y = milliseconds};
            chartDataList.Add(charDate);
        }

        return chartDataList;
    }
}
