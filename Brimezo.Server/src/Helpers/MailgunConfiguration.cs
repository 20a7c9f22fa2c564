/*
 * Reads the Mailgun API key from configuration and throws InvalidOperationException when it is
 * missing, empty or only whitespace, instead of returning it.
 */
using Microsoft.Extensions.Configuration;

namespace Brimezo.Server.Helpers;

public static class MailgunConfiguration
{
    public static string ApiKey(IConfiguration configuration)
    {
        var apiKey = configuration["Mailgun:ApiKey"];
        return string.IsNullOrWhiteSpace(apiKey)
            ? throw new InvalidOperationException("Mailgun:ApiKey must be configured on the server before using email delivery or events.")
            : apiKey;
    }
}
