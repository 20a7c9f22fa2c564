/*
 * Finds the user for a login identifier by user name or by email, returning null when the
 * identifier is empty, longer than 256 characters, or matches two different users.
 */
using Microsoft.AspNetCore.Identity;
using Brimezo.Server.Contexts;
using Brimezo.Shared.Helpers;
using System.ComponentModel.DataAnnotations;

namespace Brimezo.Server.Helpers;

public static class LoginIdentity
{
    public static async Task<ApplicationUser?> ResolveAsync(UserManager<ApplicationUser> users, string identifier)
    {
        var value = UserLoginName.Normalize(identifier);
        if (string.IsNullOrEmpty(value) || value.Length > 256)
            return null;

        var byName = await users.FindByNameAsync(value);
        var byEmail = new EmailAddressAttribute().IsValid(value) ? await users.FindByEmailAsync(value) : null;
        if (byName != null && byEmail != null && byName.Id != byEmail.Id)
            return null;

        // An email match wins over a name match.
        return byEmail ?? byName;
    }
}
