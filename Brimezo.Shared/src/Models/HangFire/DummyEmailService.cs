/*
 * Implements IEmailService by writing an information-level log entry with the job type, the given
 * start time and the completion time; no mail is sent.
 */
using System;
using Microsoft.Extensions.Logging;

namespace Brimezo.Shared.Models.HangFire
{
    public class DummyEmailService : IEmailService
    {
        private readonly ILogger<DummyEmailService> _logger;
        public DummyEmailService(ILogger<DummyEmailService> logger)
        {
            _logger = logger;
        }

        public void SendEmail(string backGroundJobType, string startTime)
        {
            // The completion time is the local DateTime.Now in long time format, while startTime
            // is logged exactly as it was passed.
            _logger.LogInformation("Trabajo Hangfire de demostracion completado. Tipo: {JobType}; iniciado: {StartTime}; completado: {CompletedTime}", backGroundJobType, startTime, DateTime.Now.ToLongTimeString());
        }
    }
}
