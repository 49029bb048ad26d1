using System.Net;

namespace ChestnyZnakCli;

/// <summary>Why True API refused a sign-in (TrueApiAuth classifies the server's answer).</summary>
public enum AuthenticationFailureReason
{
    ProfileUnavailable,
    ChallengeNotFound,
    SignatureRejected,
    CertificateMismatch,
    Unknown
}

/// <summary>A refused True API sign-in, with its reason and the server's short message.</summary>
public sealed class TrueApiAuthenticationException(AuthenticationFailureReason reason, HttpStatusCode statusCode, string? serverMessage)
    : Exception(Describe(reason, statusCode, serverMessage))
{
    /// <summary>
    /// Kept apart from the message so callers can branch on the category instead of parsing text.
    /// </summary>
    public AuthenticationFailureReason Reason { get; } = reason;

    private static string Describe(AuthenticationFailureReason reason, HttpStatusCode statusCode, string? serverMessage)
    {
        // Unknown and any value outside the enum get the generic text.
        var text = reason switch
        {
            AuthenticationFailureReason.ProfileUnavailable => "Профиль участника в Честном знаке ещё недоступен, попробуйте позже",
            AuthenticationFailureReason.ChallengeNotFound => "Срок запроса на вход истёк, войдите ещё раз",
            AuthenticationFailureReason.SignatureRejected => "Честный знак не принял подпись",
            AuthenticationFailureReason.CertificateMismatch => "Сертификат не подходит для входа в Честный знак",
            _ => "Честный знак отказал во входе"
        };
        // A blank server message ends the text with a full stop; e.g. SignatureRejected, 401 and
        // "bad key" give "…подпись (HTTP 401): bad key".
        return $"{text} (HTTP {(int)statusCode})" + (string.IsNullOrWhiteSpace(serverMessage) ? "." : ": " + serverMessage);
    }
}
