/*
 * Email-sending contract taking a background job type and a start time, both strings.
 */
namespace Brimezo.Shared.Models.HangFire;
    public interface IEmailService
    {
        void SendEmail(string backGroundJobType, string startTime);
    }
