using Microsoft.AspNetCore.DataProtection;

namespace WelraLin.Services;

/// <summary>
/// Turns passwords into the text kept in the database and settings files, and back. On Windows
/// the key ring is protected with DPAPI for the current user, so another user cannot read it.
/// </summary>
public static class CredentialProtector
{
    private static readonly IDataProtector Protector =
        DataProtectionProvider.Create("WelraLin").CreateProtector("WelraLin.Credentials");

    public static string Protect(string plainText) => Protector.Protect(plainText);

    /// <summary>
    /// Throws when the text was not made by Protect with this user's keys.
    /// </summary>
    public static string Unprotect(string protectedText) => Protector.Unprotect(protectedText);
}
