/*
 * Lists personal-store certificates and signs data with them through late-bound COM objects
 * resolved by ProgID. ListLocalCertificates and OpenBatch both open the store with
 * OpenPersonalStore and close it in a finally block with ClosePersonalStore. OpenBatch keeps the
 * matching certificate object after the store is closed and hands it, with a new signer, to a
 * BatchSession. The one-shot Sign, SignBytes and SignBytesAsync wrappers open a session per call
 * and dispose it afterwards. ReadSignerProfile and CertificateInfo turn subject strings into
 * names, an INN and display text.
 */
using System.Diagnostics.CodeAnalysis;
using System.Reflection;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using System.Text;
using System.Text.RegularExpressions;

namespace ChestnyZnakCli;

public static class Signing
{
    /// <summary>
    /// Each field comes from the first subject key that matches, so "SN" wins over "S" and "CN"
    /// over "G". The person value is split on spaces: the first word becomes firstName and the rest
    /// becomes middleName.
    /// </summary>
    public static SignerProfile ReadSignerProfile(CertificateInfo certificate)
    {
        var organization = ReadSubjectValue(certificate.Subject, "SN", "S");
        var person = ReadSubjectValue(certificate.Subject, "CN", "G");
        var inn = ReadSubjectValue(certificate.Subject, "INN", "ИНН");
        var firstName = Russian.Zero;
        var middleName = Russian.Zero;

        if (!string.IsNullOrWhiteSpace(person))
        {
            var parts = person.Split(' ', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);
            firstName = parts.ElementAtOrDefault(0) ?? Russian.Zero;
            middleName = parts.Length > 1 ? string.Join(Russian.Space, parts.Skip(1)) : Russian.Zero;
        }

        // Fallback when the organization or first name is still blank: the SN value is split
        // again. For "A B C D" a blank organization becomes "A", a blank first name becomes "B",
        // and a blank middle name becomes "C D". Only the blank fields are overwritten.
        if (string.IsNullOrWhiteSpace(organization) || string.IsNullOrWhiteSpace(firstName))
        {
            var parts = ReadSubjectValue(certificate.Subject, "SN").Split(' ', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);
            if (string.IsNullOrWhiteSpace(organization)) organization = parts.ElementAtOrDefault(0) ?? Russian.Zero;
            if (string.IsNullOrWhiteSpace(firstName)) firstName = parts.ElementAtOrDefault(1) ?? Russian.Zero;
            if (string.IsNullOrWhiteSpace(middleName) && parts.Length > 2) middleName = string.Join(Russian.Space, parts.Skip(2));
        }

        return new SignerProfile(organization, firstName, middleName, inn);
    }

    /// <summary>
    /// Tries keys in order and returns the trimmed value of the first match. The pattern is
    /// assembled around the escaped key, and the value comes from group 1 if it took part in the
    /// match, otherwise from group 2. If no key matches, it returns Russian.Zero.
    /// </summary>
    private static string ReadSubjectValue(string subject, params string[] keys)
    {
        foreach (var key in keys)
        {
            var match = Regex.Match(subject, Russian.Regex.SubjectValue + Regex.Escape(key) + Russian.Regex.SubjectValueContinue, RegexOptions.IgnoreCase);
            if (match.Success) return (match.Groups[1].Success ? match.Groups[1].Value : match.Groups[2].Value).Trim();
        }

        return Russian.Zero;
    }

    /// <summary>
    /// The store is bound only at run time, so a missing ProgID throws here because of the true
    /// argument. A store returned by this method must be passed to ClosePersonalStore.
    /// </summary>
    private static object OpenPersonalStore()
    {
        var storeType = Type.GetTypeFromProgID(Russian.CapicomStoreProgId, true)!;
        var store = Activator.CreateInstance(storeType)!;
        try
        {
            storeType.InvokeMember(Russian.OpenMethod, BindingFlags.InvokeMethod, null, store,
                new object[] { 2, Russian.PersonalStoreName, 2 });
            return store;
        }
        catch (Exception exception) when (exception is COMException or MissingMemberException or TargetInvocationException)
        {
            // The innermost exception's HResult is written as eight hex digits in the message and
            // kept as the inner exception.
            var inner = exception.GetBaseException();
            throw new InvalidOperationException($"{Russian.CannotOpenPersonalStore}{inner.HResult:X8}{Russian.HResultSuffix}" + Russian.PersonalStoreHint, inner);
        }
    }

    private static void ClosePersonalStore(object store)
    {
        // The finally block releases the COM reference even when Close throws.
        try { store.GetType().InvokeMember(Russian.CloseMethod, BindingFlags.InvokeMethod, null, store, Array.Empty<object?>()); }
        finally { Marshal.ReleaseComObject(store); }
    }

    public static List<CertificateInfo> ListLocalCertificates()
    {
        var certificates = new List<CertificateInfo>();
        var store = OpenPersonalStore();
        try
        {
        dynamic handle = store;
        // Certificates are read through dynamic binding, so every property access below is
        // resolved at run time.
        foreach (object? item in ((System.Collections.IEnumerable)handle.Certificates))
        {
            dynamic cert = item!;
            var subject = (string)cert.SubjectName;
            var thumbprint = InputValidation.NormalizeThumbprint((string)cert.Thumbprint);
            var request = Regex.Match(subject, Russian.Regex.DisplayName);
            // The display name is group 1 of the DisplayName pattern, or the whole subject when
            // the pattern does not match.
            var displayName = request.Success ? request.Groups[1].Value.Trim() : subject;
            var validTo = Russian.Zero;

            try
            {
                // A failure reading the end date is ignored and leaves Russian.Zero, which the
                // date filter below does not reject.
                validTo = cert.ValidToDate?.ToString() ?? Russian.Zero;
            }
            catch
            {
            }

            string? inn = null;
            var ruInn = Regex.Match(subject, Russian.Regex.SubjectInn);
            var englishInn = Regex.Match(subject, Russian.Regex.SubjectInn2);
            var ru10Inn = Regex.Match(subject, Russian.Regex.SubjectInn3);
            var caseRu = Regex.Match(subject, Russian.Regex.SubjectInn4, RegexOptions.IgnoreCase);
            var caseEn = Regex.Match(subject, Russian.Regex.SubjectInn5, RegexOptions.IgnoreCase);
            // INN patterns are tried in this order, not in the order they were matched:
            // SubjectInn, SubjectInn4, SubjectInn2, SubjectInn3, SubjectInn5. A found value that
            // fails normalization becomes null.
            if (ruInn.Success) inn = ruInn.Groups[1].Value;
            else if (caseRu.Success) inn = caseRu.Groups[1].Value;
            else if (englishInn.Success) inn = englishInn.Groups[1].Value;
            else if (ru10Inn.Success) inn = ru10Inn.Groups[1].Value;
            else if (caseEn.Success) inn = caseEn.Groups[1].Value;
            if (inn is not null) inn = InputValidation.TryNormalizeInn(inn, out var normalizedSubjectInn) ? normalizedSubjectInn : null;

            var validFrom = Russian.Zero;
            try { validFrom = cert.ValidFromDate?.ToString() ?? Russian.Zero; } catch { }
            // Certificates without a usable INN are dropped. An unparseable start or end date
            // counts as passing, so only a date that parses and lies outside the current range
            // excludes a certificate.
            if (inn is not null)
            {
                var now = DateTime.Now;
                if (!DateTime.TryParse(validFrom, out var from) || from <= now)
                    if (!DateTime.TryParse(validTo, out var to) || to >= now)
                        certificates.Add(new CertificateInfo(thumbprint, subject, displayName, validTo, inn) { ValidFrom = validFrom });
            }
        }
        }
        finally
        {
            ClosePersonalStore(store);
        }
        // Sorted by latest end date first, with unparseable dates treated as DateTime.MinValue so
        // they sort last. Ties are broken by display name ignoring case, then by thumbprint.
        return certificates
            .OrderByDescending(x => DateTime.TryParse(x.ValidTo, out var date) ? date : DateTime.MinValue)
            .ThenBy(x => x.DisplayName, StringComparer.CurrentCultureIgnoreCase)
            .ThenBy(x => x.Thumbprint, StringComparer.OrdinalIgnoreCase)
            .ToList();
    }

    /// <summary>
    /// Decoding and re-encoding checks that the input is Base64 and returns it in canonical form.
    /// Null and undecodable input are both rethrown as InvalidOperationException, and so is input
    /// that decodes to zero bytes.
    /// </summary>
    public static string SignatureForHttpHeader(string signature)
    {
        try
        {
            var bytes = Convert.FromBase64String(signature);
            if (bytes.Length == 0) throw new FormatException();
            return Convert.ToBase64String(bytes);
        }
        catch (Exception exception) when (exception is FormatException or ArgumentNullException)
        {
            throw new InvalidOperationException(Russian.InvalidSignatureBase64, exception);
        }
    }

    public static string Sign(string certificateThumbprint, string data, bool detached)
    {
        // A limit of 1,000,000 chars gives at most 3,000,000 UTF-8 bytes, well under the
        // 20,000,000-byte limit SignBytes applies.
        if (string.IsNullOrWhiteSpace(data) || data.Length > 1000000) throw new ArgumentException(Russian.InvalidSigningText);
        return SignBytes(certificateThumbprint, Encoding.UTF8.GetBytes(data), detached);
    }
    public static string SignBytes(string certificateThumbprint, byte[] data, bool detached)
    {
        if (data.Length == 0 || data.Length > 20000000) throw new ArgumentException(Russian.InvalidSigningData);
        // Each call opens and disposes its own session, so the thread check in BatchSession always
        // passes here.
        using var batch = OpenBatch(certificateThumbprint);
        return batch.Sign(data, detached);
    }

    /// <summary>
    /// Signing runs on a new STA background thread. RunContinuationsAsynchronously keeps awaiting
    /// code from continuing on that thread, and exceptions come back through the returned task.
    /// </summary>
    public static Task<string> SignBytesAsync(string certificateThumbprint, byte[] data, bool detached)
    {
        var completion = new TaskCompletionSource<string>(TaskCreationOptions.RunContinuationsAsynchronously);
        var thread = new Thread(() =>
        {
            try { completion.SetResult(SignBytes(certificateThumbprint, data, detached)); }
            catch (Exception exception) { completion.SetException(exception); }
        }) { IsBackground = true, Name = Russian.SigningThreadName };
        thread.SetApartmentState(ApartmentState.STA);
        thread.Start();
        return completion.Task;
    }

    public static BatchSession OpenBatch(string certificateThumbprint)
    {
        certificateThumbprint = InputValidation.NormalizeThumbprint(certificateThumbprint);
        // Normalized thumbprints shorter than 40 characters are rejected before the store is
        // opened.
        if (certificateThumbprint.Length < 40) throw new ArgumentException(Russian.InvalidThumbprint);
        var personalStore = OpenPersonalStore();
        object? certificate = null;
        try
        {
        var normalizedThumbprint = InputValidation.NormalizeThumbprint(certificateThumbprint);
        dynamic store = personalStore;
        foreach (var candidate in (System.Collections.IEnumerable)store.Certificates)
        {
            dynamic item = candidate!;
            if (string.Equals(InputValidation.NormalizeThumbprint((string)item.Thumbprint), normalizedThumbprint, StringComparison.OrdinalIgnoreCase))
            {
                certificate = candidate;
                break;
            }
        }
        }
        finally
        {
            // The store is closed before any checks run, but the matched certificate object is
            // kept for the session.
            ClosePersonalStore(personalStore);
        }
        if (certificate is null) throw new InvalidOperationException(Russian.CertificateNotFound + certificateThumbprint + Russian.CertificateNotFoundSuffix);
        var now = DateTime.Now;
        dynamic validCertificate = certificate;
        DateTime validFrom = Convert.ToDateTime(validCertificate.ValidFromDate);
        DateTime validTo = Convert.ToDateTime(validCertificate.ValidToDate);
        if (now < validFrom || now > validTo) throw new InvalidOperationException(Russian.CertificateNotCurrentlyValid);
        // A false IsValid result throws. A RuntimeBinderException, raised when the object lacks
        // those members, is swallowed, and the chain check is then skipped.
        try { if (!(bool)validCertificate.IsValid().Result) throw new InvalidOperationException(Russian.CertificateChainInvalid); }
        catch (Microsoft.CSharp.RuntimeBinder.RuntimeBinderException) { }
        var signer = Activator.CreateInstance(Type.GetTypeFromProgID(Russian.CadesSignerProgId)!)!;
        ((dynamic)signer).Certificate = certificate;
        return new BatchSession(certificate, signer);
    }

    /// <summary>
    /// Holds a certificate and signer so that many payloads can be signed without another store
    /// lookup. A session may only be used on the thread that created it.
    /// </summary>
    public sealed class BatchSession : IDisposable
    {
        private object? _certificate;
        private object? _signer;
        /// <summary>
        /// Builds a new signed-data object for each Sign call. It can be replaced through the
        /// internal constructor, and by default it is created from a ProgID.
        /// </summary>
        private readonly Func<object> _createSignedData;
        private readonly int _threadId = Environment.CurrentManagedThreadId;

        internal BatchSession(object certificate, object signer, Func<object>? createSignedData = null)
        {
            _certificate = certificate;
            _signer = signer;
            _createSignedData = createSignedData ?? (() => Activator.CreateInstance(Type.GetTypeFromProgID(Russian.CadesSignedDataProgId)!)!);
        }

        public string Sign(byte[] data, bool detached = true)
        {
            // Dispose sets both fields to null, so a null field means the session has been
            // disposed.
            if (_signer is null || _certificate is null) throw new ObjectDisposedException(Russian.BatchSessionName);
            if (Environment.CurrentManagedThreadId != _threadId) throw new InvalidOperationException(Russian.BatchSessionThreadBound);
            if (data.Length == 0 || data.Length > 20000000) throw new ArgumentException(Russian.InvalidSigningData);
            dynamic certificate = _certificate;
            var chainNow = DateTime.Now;
            // Validity dates are checked again on each call, because a session can outlive its
            // certificate's validity window.
            if (chainNow < Convert.ToDateTime(certificate.ValidFromDate) || chainNow > Convert.ToDateTime(certificate.ValidToDate)) throw new InvalidOperationException(Russian.BatchCertificateNotCurrentlyValid);
            var cms = _createSignedData();
            try
            {
                ((dynamic)cms).ContentEncoding = 1;
                ((dynamic)cms).Content = Convert.ToBase64String(data);
                // Data goes in as Base64 content, and the value returned by SignCades is passed
                // back as the method's result. The signed-data object is released in the finally
                // block whether signing succeeds or throws.
                return ((dynamic)cms).SignCades(_signer, 1, detached, 0);
            }
            finally
            {
                Release(cms);
            }
        }

        private static void Release(object? value)
        {
            if (value is not null && Marshal.IsComObject(value)) Marshal.ReleaseComObject(value);
        }

        /// <summary>
        /// Calling Dispose again does nothing, because Release skips null and both fields are
        /// cleared.
        /// </summary>
        public void Dispose()
        {
            Release(_signer);
            _signer = null;
            Release(_certificate);
            _certificate = null;
        }
    }

    /// <summary>
    /// Dates are kept as the strings read from COM. GuessedInn holds the normalized INN found by
    /// ListLocalCertificates.
    /// </summary>
    public record CertificateInfo(string Thumbprint, string Subject, string DisplayName, string ValidTo, string GuessedInn)
    {
        public string ValidFrom { get; init; } = Russian.Zero;
        public string DisplayWithDates => $"{DisplayName}   {DateOnly(ValidFrom)} – {DateOnly(ValidTo)}";
        /// <summary>
        /// A date that cannot be parsed is shown as Russian.UnknownDate instead of throwing.
        /// </summary>
        private static string DateOnly(string value) => DateTime.TryParse(value, out var date) ? date.ToString(Russian.DateFormat.DayMonthYear) : Russian.UnknownDate;
    }
}
