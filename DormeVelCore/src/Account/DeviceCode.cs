namespace DormeVel.Core.Account;

/// <summary>Device-authorization session a native app shows and polls.</summary>
public sealed record DeviceCode(
    string Code, string UserCode, Uri VerificationUri, TimeSpan ExpiresIn, TimeSpan Interval)
{
    /// <summary>8 digits split so the phone pad reads 1234-5678; codes that don't fit 8 show as sent.</summary>
    public string DisplayCode => UserCode.Length == 8 ? $"{UserCode[..4]}-{UserCode[4..]}" : UserCode;
}
