/*
 * Contract for reporting a background job by its type and start time.
 */
namespace Brimezo.Shared.Models.HangFire
{
    public interface IEmailService
    {
        void SendEmail(string backGroundJobType, string startTime);
    }
}
