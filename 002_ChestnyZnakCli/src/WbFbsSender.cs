/*
 * Sends a signed document only after its rows pass a fresh check, and stores one FIAS GUID per INN
 * and scope as JSON. SendAsync keeps calling the caller's current() so a waybill edited mid-flow
 * is never sent. It verifies the rows through the check callback and signs the bytes. It records
 * an attempt in the journal before calling send, and marks it complete once a document id comes
 * back. WbFbsPreferences serializes file access under one lock.
 */
using System.Diagnostics.CodeAnalysis;
using System.Net.Http;
using System.Net.Http.Json;
using System.Net.Http.Headers;
using System.Net.Security;
using System.IO;
using System.IO.Compression;
using System.Text.Json;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;

namespace ChestnyZnakCli;

public static class WbFbsSender
{
    public static async Task<string> SendAsync(WbFbsDocument document, string inn, string group, WbFbsJournal journal, Func<List<string>, CancellationToken, Task<List<CisInfoEntry>>> check, Func<byte[], string> sign, Func<byte[], string, CancellationToken, Task<string>> send, Func<bool> current, CancellationToken ct, Func<bool>? verificationIsFresh = null, Func<CancellationToken, Task>? beforeSend = null)
    {
        ct.ThrowIfCancellationRequested();
        if (!document.CanSend) throw new InvalidOperationException(Strings.DocumentAlreadySent);
        if (!current()) throw new InvalidOperationException(Strings.WaybillChanged);
        // Verify runs before signing so a blocked row stops the flow before any signature or
        // journal entry exists.
        await Verify();
        ct.ThrowIfCancellationRequested();
        if (!current()) throw new InvalidOperationException(Strings.WaybillChangedDuringCheck);
        var signature = sign(document.Bytes);
        if (beforeSend is not null) await beforeSend(ct);
        if (verificationIsFresh is not null)
        {
            // The signature is kept while stale checks are redone, since the bytes stay the same.
            // For example, if the check is stale four times in a row, Verify reruns at refresh 0,
            // 1 and 2, and the fourth stale result throws.
            for (var refresh = 0; !verificationIsFresh(); refresh++)
            {
                if (refresh >= 3) throw new InvalidOperationException(Strings.CheckStaleThreeTimes);
                await Verify();
                if (beforeSend is not null) await beforeSend(ct);
            }
        }
        ct.ThrowIfCancellationRequested();
        if (!current()) throw new InvalidOperationException(Strings.WaybillChangedBeforeSend);
        // The attempt is reserved before send, so a send that throws or returns no id still leaves
        // the document marked as attempted.
        var attempt = journal.Reserve(document, inn, group);
        document.Attempted = true; document.AttemptPath = attempt;
        var id = await send(document.Bytes, signature, ct);
        if (string.IsNullOrWhiteSpace(id)) throw new InvalidOperationException(Strings.NoDocumentIdReturned);
        document.DocumentId = id; document.Result = Strings.SentDocumentPrefix + id;
        journal.Complete(attempt, id);
        return id;

        async Task Verify()
        {
            var codes = document.Rows.Select(static r => r.Code).ToList();
            // Every row's code goes out in one check call. A row whose code is missing from the
            // index gets null passed to BlockReason.
            var entries = WbFbsRules.Index(await check(codes, ct));
            foreach (var row in document.Rows)
            {
                var reason = WbFbsRules.BlockReason(row, entries.GetValueOrDefault(row.Code), inn, group);
                // The blocking row is deselected and shows its reason, and the whole document is
                // rejected on the first such row.
                if (reason is not null) { row.Ready = row.Selected = false; row.Result = reason; throw new InvalidOperationException($"{Strings.RowPrefix}{row.SourceRow}{Strings.RowReasonSeparator}{reason}{Strings.DocumentNotSentSuffix}"); }
                if (journal.WasAttempted(row, inn)) throw new InvalidOperationException(Strings.RowAlreadySent);
            }
        }
    }
}

public static class WbFbsPreferences
{
    static readonly object Sync = new();

    static string StoragePath(string inn, string scope)
    {
        // The INN is replaced by its normalized form, so different spellings of one INN map to the
        // same file.
        if (!InputValidation.TryNormalizeInn(inn, out inn) || (scope != Strings.SandboxScope && scope != Strings.ProductionScope))
            throw new InvalidOperationException(Strings.InvalidInnOrScope);
        return AppDataPaths.Combine(Strings.PreferencesFolder, scope + Strings.ScopeInnSeparator + inn + Strings.JsonExtension);
    }

    public static bool IsValid(string value) => Guid.TryParseExact(value.Trim(), Strings.FiasGuidFormat, out var guid) && guid != Guid.Empty;

    public static string Load(string inn, string scope)
    {
        lock (Sync)
        {
            var path = StoragePath(inn, scope);
            // A missing file means no address is saved yet, so an empty string comes back.
            if (!File.Exists(path)) return "";
            var value = JsonSerializer.Deserialize<Address>(File.ReadAllText(path))?.Fias ?? "";
            if (value.Length > 0 && !IsValid(value)) throw new InvalidDataException(Strings.StoredFiasCorrupt);
            return value;
        }
    }

    public static void Save(string inn, string scope, string value)
    {
        value = value.Trim();
        // An empty value is allowed and stored as-is, which clears the saved address.
        if (value.Length > 0 && !IsValid(value)) throw new InvalidOperationException(Strings.FiasMustBeGuid);
        lock (Sync)
        {
            var path = StoragePath(inn, scope);
            Directory.CreateDirectory(Path.GetDirectoryName(path)!);
            var temp = path + Strings.TempNameSeparator + Guid.NewGuid().ToString(Strings.TempGuidFormat) + Strings.TempExtension;
            try
            {
                // The value is written to a uniquely named temp file and then moved over the
                // target, so readers never see a half-written file. The finally block removes the
                // temp file if the move did not happen.
                File.WriteAllText(temp, JsonSerializer.Serialize(new Address(value.ToLowerInvariant())));
                File.Move(temp, path, true);
            }
            finally { if (File.Exists(temp)) File.Delete(temp); }
        }
    }
    sealed record Address(string Fias);
}
