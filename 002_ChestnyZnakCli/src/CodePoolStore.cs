/*
 * Keeps a pool of marking codes for each organisation in one SQLite file under the application
 * data folder. Each row is unique per organisation INN and code, and its status moves between
 * AVAILABLE, PRINTED, APPLIED and INTRODUCED. Every public method takes the static Gate lock,
 * opens a new pooled connection through Open and disposes it before returning. Open creates the
 * schema, maintains the search side table and imports a legacy JSON file for the INN if one still
 * exists. Writes run in one transaction that reuses a single command and rebinds $code for each
 * item. Reads build parameterized WHERE clauses and order by received_at, then rowid, so older
 * codes come first.
 */
using Microsoft.Data.Sqlite;
using System.Globalization;
using System.IO;
using System.Security.Cryptography;

namespace ChestnyZnakCli;

public static class CodePoolStore
{
    public const string StatusAvailable = "AVAILABLE";
    public const string StatusPrinted = "PRINTED";
    public const string StatusApplied = "APPLIED";
    public const string StatusIntroduced = "INTRODUCED";
    /// <summary>
    /// Serializes every method's database work within this process, including the schema setup and
    /// legacy import done by Open.
    /// </summary>
    private static readonly object Gate = new();
    private static readonly System.Text.Json.JsonSerializerOptions LegacyJsonOptions = new() { PropertyNameCaseInsensitive = true };
    private static string Root => AppDataPaths.Combine("Коды");
    private static string DatabasePath => Path.Combine(Root, "codes.db");
    /// <summary>
    /// The legacy file name is the hex SHA-256 of the trimmed INN, so " 123 " and "123" resolve to
    /// the same file.
    /// </summary>
    private static string LegacyFileFor(string inn)
    {
        string file = Convert.ToHexString(SHA256.HashData(System.Text.Encoding.UTF8.GetBytes(inn.Trim())));
        return Path.Combine(Root, file + ".json");
    }
    /// <summary>
    /// Inserts each distinct non-blank code as AVAILABLE. If the code already exists for the INN,
    /// the order data and search key are refreshed, but status, print data and the earliest
    /// received_at are kept. A null or all-blank list returns without opening the database. For
    /// example, ["A","A"," "] produces a single insert.
    /// </summary>
    public static void Upsert(string inn, string productGroup, string orderId, string gtin, string releaseMethod, IEnumerable<string> codes)
    {
        List<string> unique = (codes ?? Array.Empty<string>()).Where(x => !string.IsNullOrWhiteSpace(x)).Distinct(StringComparer.Ordinal).ToList();
        if (unique.Count == 0) return;
        lock (Gate)
        {
            // При повторной загрузке статус уже сохранённого кода не меняется, чтобы напечатанные коды не вернулись в FIFO.
            using SqliteConnection connection = Open(inn);
            using SqliteTransaction transaction = connection.BeginTransaction();
            using SqliteCommand command = connection.CreateCommand();
            command.Transaction = transaction;
            command.CommandText = """
                INSERT INTO pool(organisation_inn,product_group,order_id,gtin,release_method,code,search_key,status,received_at)
                VALUES($inn,$group,$order,$gtin,$method,$code,$searchKey,$status,$time)
                ON CONFLICT(organisation_inn,code) DO UPDATE SET
                    product_group=excluded.product_group,
                    order_id=excluded.order_id,
                    gtin=excluded.gtin,
                    release_method=excluded.release_method,
                    search_key=excluded.search_key,
                    received_at=MIN(pool.received_at,excluded.received_at)
                """;
            Add(command, "$inn", inn.Trim());
            Add(command, "$group", productGroup);
            Add(command, "$order", orderId);
            Add(command, "$gtin", gtin);
            Add(command, "$method", releaseMethod);
            Add(command, "$status", StatusAvailable);
            // Stored as local DateTime ticks. Readers rebuild the value with new DateTime(ticks),
            // so the DateTime kind is not preserved.
            Add(command, "$time", DateTime.Now.Ticks);
            // Both parameters are created once and only their Value changes in the loop, so one
            // command serves every code.
            SqliteParameter code = command.Parameters.Add("$code", SqliteType.Text);
            SqliteParameter searchKey = command.Parameters.Add("$searchKey", SqliteType.Text);
            foreach (string item in unique)
            {
                code.Value = item;
                searchKey.Value = SearchKey(item);
                command.ExecuteNonQuery();
            }
            // Nothing is committed until every code has been written. If an exception is thrown
            // earlier, the transaction is disposed uncommitted and the whole batch rolls back.
            transaction.Commit();
        }
    }

    /// <summary>
    /// Moves codes to PRINTED only from AVAILABLE or PRINTED. A reprint increments print_count and
    /// overwrites print_queued_at and prepared_document_type. APPLIED, INTRODUCED and unknown codes
    /// are left untouched without error.
    /// </summary>
    public static void MarkPrintQueued(string inn, IEnumerable<string> codes, string documentType)
        => UpdateCodes(inn, codes, command =>
        {
            // $status appears twice: once as the new value and once inside the allowed-source
            // list, so re-marking an already PRINTED code still matches.
            command.CommandText = "UPDATE pool SET status=$status, print_count=print_count+1, print_queued_at=$time, prepared_document_type=$document WHERE organisation_inn=$inn AND code=$code AND status IN('AVAILABLE',$status)";
            Add(command, "$status", StatusPrinted);
            Add(command, "$time", DateTime.Now.Ticks);
            Add(command, "$document", documentType);
        });

    /// <summary>
    /// Unlike MarkPrintQueued and ReturnToPool, this overwrites the status whatever its current
    /// value is.
    /// </summary>
    public static void MarkApplied(string inn, IEnumerable<string> codes) =>
        UpdateStatus(inn, codes, StatusApplied);

    public static void MarkIntroduced(string inn, IEnumerable<string> codes) =>
        UpdateStatus(inn, codes, StatusIntroduced);

    /// <summary>
    /// Only PRINTED codes go back to AVAILABLE. print_count and print_queued_at are kept, so the
    /// print history survives the return.
    /// </summary>
    public static void ReturnToPool(string inn, IEnumerable<string> codes) =>
        UpdateCodes(inn, codes, command =>
        {
            command.CommandText = "UPDATE pool SET status=$status WHERE organisation_inn=$inn AND code=$code AND status='PRINTED'";
            Add(command, "$status", StatusAvailable);
        });

    /// <summary>
    /// Returns one summary per distinct combination of group, order, GTIN, release method and
    /// status, with its row count and earliest receipt, sorted oldest first. A null or empty status
    /// list means no status filter, not an empty result.
    /// </summary>
    public static IReadOnlyList<CodePoolGroupSummary> LoadGroups(string inn, string? productGroup = null, IEnumerable<string>? statuses = null,
        DateTime? receivedSince = null, bool ordersOnly = false)
    {
        lock (Gate)
        {
            using SqliteConnection connection = Open(inn);
            using SqliteCommand command = connection.CreateCommand();
            List<string> where = ["organisation_inn=$inn"];
            Add(command, "$inn", inn.Trim());
            if (!string.IsNullOrWhiteSpace(productGroup))
            {
                where.Add("product_group=$group");
                Add(command, "$group", productGroup);
            }
            // Duplicate statuses are removed, and each remaining one gets its own numbered
            // parameter. For example, ["AVAILABLE","PRINTED"] becomes status
            // IN($status0,$status1).
            List<string> statusList = (statuses ?? Array.Empty<string>()).Distinct(StringComparer.Ordinal).ToList();
            if (statusList.Count > 0)
            {
                List<string> parameters = [];
                for (int i = 0; i < statusList.Count; i++)
                {
                    string name = "$status" + i.ToString(CultureInfo.InvariantCulture);
                    parameters.Add(name);
                    Add(command, name, statusList[i]);
                }
                where.Add("status IN(" + string.Join(',', parameters) + ")");
            }
            if (receivedSince.HasValue)
            {
                where.Add("received_at>=$since");
                // The comparison is done on raw ticks, matching how Upsert stores received_at.
                Add(command, "$since", receivedSince.Value.Ticks);
            }
            // Для обновления вкладки нужны только счётчики по группам; сами коды здесь не читаются.
            if (ordersOnly) where.Add("order_id<>''");
            command.CommandText = "SELECT product_group,order_id,gtin,release_method,status,MIN(received_at),COUNT(*) FROM pool WHERE " +
                string.Join(" AND ", where) + " GROUP BY product_group,order_id,gtin,release_method,status ORDER BY MIN(received_at), order_id";
            using SqliteDataReader reader = command.ExecuteReader();
            List<CodePoolGroupSummary> result = new();
            while (reader.Read())
                result.Add(new CodePoolGroupSummary
                {
                    ProductGroup = reader.GetString(0),
                    OrderId = reader.GetString(1),
                    Gtin = reader.GetString(2),
                    ReleaseMethod = reader.GetString(3),
                    Status = reader.GetString(4),
                    ReceivedAt = new DateTime(reader.GetInt64(5)),
                    Count = checked((int)reader.GetInt64(6))
                });
            return result;
        }
    }

    /// <summary>
    /// A null filter adds no condition, but an empty string does. For example, orderId "" selects
    /// only codes stored without an order. Results come in FIFO order.
    /// </summary>
    public static List<string> LoadCodes(string inn, string? productGroup = null, string? orderId = null, string? gtin = null, string? status = null, int limit = int.MaxValue)
    {
        lock (Gate)
        {
            using SqliteConnection connection = Open(inn);
            using SqliteCommand command = connection.CreateCommand();
            List<string> where = ["organisation_inn=$inn"];
            Add(command, "$inn", inn.Trim());
            Filter(command, where, "product_group", "$group", productGroup);
            Filter(command, where, "order_id", "$order", orderId);
            Filter(command, where, "gtin", "$gtin", gtin);
            Filter(command, where, "status", "$status", status);
            // A negative limit is clamped to 0, which returns an empty list.
            Add(command, "$limit", Math.Max(0, limit));
            command.CommandText = "SELECT code FROM pool WHERE " + string.Join(" AND ", where) + " ORDER BY received_at,rowid LIMIT $limit";
            using SqliteDataReader reader = command.ExecuteReader();
            List<string> result = new();
            while (reader.Read()) result.Add(reader.GetString(0));
            return result;
        }
    }
    /// <summary>
    /// Returns the sorted distinct GTINs for the INN. A blank productGroup means all groups.
    /// </summary>
    public static IReadOnlyList<string> LoadDistinctGtins(string inn, string? productGroup = null)
    {
        lock (Gate)
        {
            using SqliteConnection connection = Open(inn);
            using SqliteCommand command = connection.CreateCommand();
            Add(command, "$inn", inn.Trim());
            command.CommandText = "SELECT DISTINCT gtin FROM pool WHERE organisation_inn=$inn" +
                (string.IsNullOrWhiteSpace(productGroup) ? "" : " AND product_group=$group") + " ORDER BY gtin";
            if (!string.IsNullOrWhiteSpace(productGroup)) Add(command, "$group", productGroup);
            using SqliteDataReader reader = command.ExecuteReader();
            List<string> result = new();
            while (reader.Read()) result.Add(reader.GetString(0));
            return result;
        }
    }

    /// <summary>
    /// Matches codes whose normalized search_key contains the normalized query. Returns an empty
    /// list without touching the database when the normalized query is shorter than 4 characters or
    /// the limit is below 1.
    /// </summary>
    public static List<CodePoolEntry> Search(string inn, string query, int limit)
    {
        string needle = SearchKey(query);
        if (needle.Length < 4 || limit < 1) return new();
        lock (Gate)
        {
            using SqliteConnection connection = Open(inn);
            using SqliteCommand command = connection.CreateCommand();
            Add(command, "$inn", inn.Trim());
            Add(command, "$needle", needle);
            Add(command, "$limit", limit);
            command.CommandText = """
                SELECT organisation_inn,product_group,order_id,gtin,release_method,code,status,received_at,print_queued_at,print_count,prepared_document_type,prepared_document_status
                FROM pool WHERE organisation_inn=$inn AND search_key LIKE $pattern ESCAPE '\' ORDER BY received_at,rowid LIMIT $limit
                """;
            // Wraps the needle in % on both sides so LIKE finds it anywhere inside search_key.
            Add(command, "$pattern", "%" + needle.Replace("%", @"\%") + "%");
            // $needle is already bound, so the instr fallback below only has to drop $pattern and
            // swap the SQL before running the same command again.
            try
            {
                return ReadEntries(command);
            }
            catch (SqliteException)
            {
                // Если запрос с LIKE не выполнился, остаётся более медленный поиск через instr.
                command.Parameters.RemoveAt("$pattern");
                command.CommandText = """
                    SELECT organisation_inn,product_group,order_id,gtin,release_method,code,status,received_at,print_queued_at,print_count,prepared_document_type,prepared_document_status
                    FROM pool WHERE organisation_inn=$inn AND instr(search_key, $needle) > 0 ORDER BY received_at,rowid LIMIT $limit
                    """;
                return ReadEntries(command);
            }
        }
    }

    /// <summary>
    /// Returns the distinct order ids of stored codes that MarkingCodeStructure.ForTrueApi, applied
    /// with the row's GTIN, reduces to exactly ki. Blank inn or empty ki gives an empty array. When
    /// neither the database nor the legacy file exists, it returns early so no database is created.
    /// </summary>
    internal static string[] FindOrderIdsForCode(string inn, string? group, string ki)
    {
        if (string.IsNullOrWhiteSpace(inn) || ki.Length == 0)
            return Array.Empty<string>();
        lock (Gate)
        {
            if (!File.Exists(DatabasePath) && !File.Exists(LegacyFileFor(inn))) return Array.Empty<string>();
            using SqliteConnection connection = Open(inn);
            // Диапазон по префиксу кода позволяет использовать индекс SQLite;
            // точное совпадение КИ проверяется уже после чтения строк.
            using SqliteCommand command = connection.CreateCommand();
            command.CommandText = """
SELECT code,order_id,gtin FROM pool
WHERE organisation_inn=$inn AND ($group IS NULL OR product_group=$group)
AND code>=$prefix AND code<$prefixEnd ORDER BY received_at, rowid
""";
            Add(command, "$inn", inn.Trim());
            Add(command, "$prefix", ki);
            // U+10FFFF as a suffix gives an upper bound for the text range. For ki "0104", the
            // range takes every code starting with "0104", and the exact check happens in the loop
            // below.
            Add(command, "$prefixEnd", ki + char.ConvertFromUtf32(0x10FFFF));
            // Passing DBNull makes "$group IS NULL" true, so a null group searches all groups. An
            // empty string is not null and matches only rows whose product_group is ''.
            Add(command, "$group", (object?)group ?? DBNull.Value);
            using SqliteDataReader reader = command.ExecuteReader();
            HashSet<string> orders = new(StringComparer.Ordinal);
            while (reader.Read())
                if (MarkingCodeStructure.ForTrueApi(reader.GetString(0), reader.GetString(2)) == ki)
                    orders.Add(reader.GetString(1));
            return orders.ToArray();
        }
    }
    /// <summary>
    /// Checks the distinct non-blank codes in input order and returns the first non-empty
    /// release_method found. Returns null when the list is blank or no code has one.
    /// </summary>
    public static string? FindReleaseMethod(string inn, IEnumerable<string> codes)
    {
        List<string> unique = codes.Where(x => !string.IsNullOrWhiteSpace(x)).Distinct(StringComparer.Ordinal).ToList();
        if (unique.Count == 0) return null;
        lock (Gate)
        {
            using SqliteConnection connection = Open(inn);
            using SqliteCommand command = connection.CreateCommand();
            Add(command, "$inn", inn.Trim());
            SqliteParameter code = command.Parameters.Add("$code", SqliteType.Text);
            command.CommandText = "SELECT release_method FROM pool WHERE organisation_inn=$inn AND code=$code LIMIT 1";
            foreach (string item in unique)
            {
                code.Value = item;
                if (command.ExecuteScalar() is string method && method.Length > 0)
                    return method;
            }
            return null;
        }
    }
    /// <summary>
    /// Returns every entry of the INN in full, oldest first, in the column layout ReadEntries
    /// expects.
    /// </summary>
    public static IReadOnlyList<CodePoolEntry> Load(string inn)
    {
        lock (Gate)
        {
            using SqliteConnection connection = Open(inn);
            using SqliteCommand command = connection.CreateCommand();
            Add(command, "$inn", inn.Trim());
            command.CommandText = "SELECT organisation_inn,product_group,order_id,gtin,release_method,code,status,received_at,print_queued_at,print_count,prepared_document_type,prepared_document_status FROM pool WHERE organisation_inn=$inn ORDER BY received_at,rowid";
            return ReadEntries(command);
        }
    }

    /// <summary>
    /// Shared by MarkApplied and MarkIntroduced. It has no status guard, unlike the print and
    /// return updates.
    /// </summary>
    private static void UpdateStatus(string inn, IEnumerable<string> codes, string status) =>
        UpdateCodes(inn, codes, command =>
        {
            command.CommandText = "UPDATE pool SET status=$status WHERE organisation_inn=$inn AND code=$code";
            Add(command, "$status", status);
        });

    /// <summary>
    /// Runs one UPDATE for each distinct non-blank code inside a single transaction. configure runs
    /// first and sets CommandText plus any extra parameters; $inn and $code are added afterwards,
    /// so configure must not add them itself. A blank list returns without opening the database.
    /// </summary>
    private static void UpdateCodes(string inn, IEnumerable<string> codes, Action<SqliteCommand> configure)
    {
        List<string> unique = codes.Where(x => !string.IsNullOrWhiteSpace(x)).Distinct(StringComparer.Ordinal).ToList();
        if (unique.Count == 0) return;
        lock (Gate)
        {
            using SqliteConnection connection = Open(inn);
            using SqliteTransaction transaction = connection.BeginTransaction();
            using SqliteCommand command = connection.CreateCommand();
            command.Transaction = transaction;
            configure(command);
            Add(command, "$inn", inn.Trim());
            SqliteParameter code = command.Parameters.Add("$code", SqliteType.Text);
            foreach (string item in unique)
            {
                code.Value = item;
                command.ExecuteNonQuery();
            }
            transaction.Commit();
        }
    }

    private static SqliteConnection Open(string? innForMigration = null)
    {
        Directory.CreateDirectory(Root);
        SqliteConnection connection = new(new SqliteConnectionStringBuilder
        {
            DataSource = DatabasePath,
            Mode = SqliteOpenMode.ReadWriteCreate,
            Cache = SqliteCacheMode.Shared,
            Pooling = true
        }.ToString());
        connection.Open();
        using (SqliteCommand pragma = connection.CreateCommand())
        {
            // WAL with busy_timeout=3000 lets a connection wait up to 3 seconds for a lock before
            // SQLite reports busy.
            pragma.CommandText = """
                PRAGMA journal_mode=WAL; PRAGMA busy_timeout=3000; PRAGMA synchronous=NORMAL;
                CREATE TABLE IF NOT EXISTS pool(
                    organisation_inn TEXT NOT NULL,
                    product_group TEXT NOT NULL,
                    order_id TEXT NOT NULL,
                    gtin TEXT NOT NULL,
                    release_method TEXT NOT NULL,
                    code TEXT NOT NULL,
                    search_key TEXT NOT NULL,
                    status TEXT NOT NULL,
                    received_at INTEGER NOT NULL,
                    print_queued_at INTEGER NULL,
                    print_count INTEGER NOT NULL DEFAULT 0,
                    prepared_document_type TEXT NOT NULL DEFAULT '',
                    prepared_document_status TEXT NOT NULL DEFAULT '',
                    UNIQUE(organisation_inn,code))
                """;
            // The UNIQUE(organisation_inn,code) constraint in this schema is the conflict target
            // that Upsert's ON CONFLICT clause relies on.
            pragma.ExecuteNonQuery();
        }
        EnsureSearchIndex(connection);
        if (!string.IsNullOrWhiteSpace(innForMigration)) MigrateLegacy(connection, innForMigration.Trim());
        return connection;
    }

    // Ранее созданные базы не имели таблицы поиска; она создаётся и заполняется один раз на файл.
    private static void EnsureSearchIndex(SqliteConnection connection)
    {
        // Any SqliteException here is swallowed, so a failure to build the side table never stops
        // Open from returning a connection.
        try
        {
            using SqliteCommand command = connection.CreateCommand();
            // The trigger records each new search_key with its rowid. INSERT OR IGNORE keeps the
            // first row for a key and skips later ones.
            command.CommandText = "CREATE TRIGGER IF NOT EXISTS pool_ai_s AFTER INSERT ON pool BEGIN INSERT OR IGNORE INTO pool_search_rowid(search_key,rowid) VALUES(NEW.search_key,NEW.rowid); END";
            command.ExecuteNonQuery();
            command.CommandText = "SELECT type FROM sqlite_master WHERE name='pool_search_rowid'";
            if (command.ExecuteScalar() is not string)
            {
                command.CommandText = "CREATE TABLE pool_search_rowid(search_key TEXT NOT NULL PRIMARY KEY, rowid INTEGER NOT NULL UNIQUE)";
                command.ExecuteNonQuery();
                // The one-time backfill maps each existing search_key to its smallest rowid, which
                // is the same row the trigger would have kept.
                command.CommandText = "INSERT OR IGNORE INTO pool_search_rowid(search_key,rowid) SELECT search_key,MIN(rowid) FROM pool GROUP BY search_key";
                command.ExecuteNonQuery();
            }
        }
        catch (SqliteException)
        {
        }
    }

    /// <summary>
    /// Imports the legacy JSON list with INSERT OR IGNORE, so rows already in SQLite take
    /// precedence. After committing, it renames the file to .migrated and overwrites any earlier
    /// copy. A JSON null deserializes to an empty list, and the file is still renamed.
    /// </summary>
    private static void MigrateLegacy(SqliteConnection connection, string inn)
    {
        string file = LegacyFileFor(inn);
        if (!File.Exists(file)) return;
        List<CodePoolEntry> entries = System.Text.Json.JsonSerializer.Deserialize<List<CodePoolEntry>>(File.ReadAllText(file, System.Text.Encoding.UTF8), LegacyJsonOptions) ?? new();
        using SqliteTransaction transaction = connection.BeginTransaction();
        using SqliteCommand command = connection.CreateCommand();
        command.Transaction = transaction;
        command.CommandText = """
            INSERT OR IGNORE INTO pool(organisation_inn,product_group,order_id,gtin,release_method,code,search_key,status,received_at,print_queued_at,print_count,prepared_document_type,prepared_document_status)
            VALUES($inn,$group,$order,$gtin,$method,$code,$searchKey,$status,$time,$printedTime,$printCount,$printedDocument,$printedStatus)
            """;
        // Time and count parameters are typed as integers; all others are text.
        foreach (string name in new[] { "$inn", "$group", "$order", "$gtin", "$method", "$code", "$searchKey", "$status", "$time", "$printedTime", "$printCount", "$printedDocument", "$printedStatus" })
            command.Parameters.Add(name, name is "$time" or "$printedTime" or "$printCount" ? SqliteType.Integer : SqliteType.Text);
        foreach (CodePoolEntry entry in entries)
        {
            command.Parameters["$inn"].Value = inn;
            command.Parameters["$group"].Value = entry.ProductGroup ?? "";
            command.Parameters["$order"].Value = entry.OrderId ?? "";
            command.Parameters["$gtin"].Value = entry.Gtin ?? "";
            command.Parameters["$method"].Value = entry.ReleaseMethod ?? "";
            command.Parameters["$code"].Value = entry.Code ?? "";
            command.Parameters["$searchKey"].Value = SearchKey(entry.Code);
            // A legacy DISPLAYED status becomes PRINTED, and a missing status becomes AVAILABLE.
            // Any other value is copied as is.
            command.Parameters["$status"].Value = entry.Status == "DISPLAYED" ? StatusPrinted : entry.Status ?? StatusAvailable;
            command.Parameters["$time"].Value = entry.ReceivedAt.Ticks;
            // A missing print time is written as SQL NULL, which ReadEntries turns back into a
            // null PrintQueuedAt.
            command.Parameters["$printedTime"].Value = entry.PrintQueuedAt?.Ticks is { } time ? time : DBNull.Value;
            command.Parameters["$printCount"].Value = entry.PrintCount;
            command.Parameters["$printedDocument"].Value = entry.PreparedDocumentType ?? "";
            command.Parameters["$printedStatus"].Value = entry.PreparedDocumentStatus ?? "";
            // Parameters are bound for every entry, but rows with a blank code are never inserted.
            if (!string.IsNullOrWhiteSpace(entry.Code))
                command.ExecuteNonQuery();
        }
        transaction.Commit();
        // Прежний файл сохраняется для возможного ручного отката, но данные дальше берутся из SQLite.
        File.Move(file, file + ".migrated", true);
    }

    /// <summary>
    /// Column positions are fixed, so every SELECT passed here must list the same twelve columns in
    /// the same order. Only print_queued_at may be NULL.
    /// </summary>
    private static List<CodePoolEntry> ReadEntries(SqliteCommand command)
    {
        using SqliteDataReader reader = command.ExecuteReader();
        List<CodePoolEntry> result = new();
        while (reader.Read())
            result.Add(new CodePoolEntry { OrganisationInn = reader.GetString(0), ProductGroup = reader.GetString(1), OrderId = reader.GetString(2),
                Gtin = reader.GetString(3), ReleaseMethod = reader.GetString(4), Code = reader.GetString(5), Status = reader.GetString(6),
                ReceivedAt = new DateTime(reader.GetInt64(7)), PrintQueuedAt = reader.IsDBNull(8) ? null : new DateTime(reader.GetInt64(8)),
                PrintCount = reader.GetInt32(9), PreparedDocumentType = reader.GetString(10), PreparedDocumentStatus = reader.GetString(11) });
        return result;
    }

    /// <summary>
    /// A null value skips the filter, while an empty string still adds an equality condition.
    /// </summary>
    private static void Filter(SqliteCommand command, List<string> where, string column, string parameter, string? value)
    {
        if (value is null) return;
        where.Add(column + "=" + parameter);
        Add(command, parameter, value);
    }
    /// <summary>
    /// AddWithValue infers the SQLite type from the CLR value, so ticks passed as long are stored
    /// as INTEGER.
    /// </summary>
    private static void Add(SqliteCommand command, string name, object value)
    {
        command.Parameters.AddWithValue(name, value);
    }

    /// <summary>
    /// Trims the value, passes it through CodeTextNormalizer.StripAiParentheses, and then removes %
    /// and _ so the key can hold no LIKE wildcards. Null is treated as an empty string. Upsert,
    /// migration and Search all use this, so stored keys and needles are normalized the same way.
    /// </summary>
    private static string SearchKey(string? value) => CodeTextNormalizer.StripAiParentheses((value ?? "").Trim())
        .Replace("%", "").Replace("_", "");
}
