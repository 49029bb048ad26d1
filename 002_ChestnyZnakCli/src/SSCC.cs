/*
 * Builds and checks 18-digit SSCC values and their 20-character Kitu form, and hands out serial
 * numbers for them from a counter file. Sscc assembles an extension digit, a company prefix, a
 * zero-padded serial and a mod-10 check digit; the prefix length decides how many serial digits
 * remain. Format splits a Kitu back into those parts for display. SsccStore.Reserve hands out a
 * block of consecutive serials for each company prefix. It holds a named mutex and a process-wide
 * lock while it reads, advances and rewrites the JSON counter file, and its caller then builds
 * SSCCs from the returned first serial and the next count-1 values.
 */
using System.IO;
using System.Security.Cryptography;
using System.Text.Json;
using System.Windows;
using System.Windows.Controls;

namespace ChestnyZnakCli
{
    /// <summary>SSCC-18 для собственных грузовых мест.</summary>
    public static class Sscc
    {
        /// <summary>Тестовый префикс компании. Он не заменяет
        /// реальный GS1-префикс компании при боевом использовании.</summary>
        public const string TestCompanyPrefix = "2900001";
        public const char BoxExtensionDigit = '0';

        /// <summary>
        /// A prefix is 7 to 10 ASCII digits; null, blank or any other character fails.
        /// </summary>
        public static bool IsValidCompanyPrefix(string? prefix)
            => !string.IsNullOrWhiteSpace(prefix)
                && prefix.Length is >= 7 and <= 10
                && prefix.All(char.IsAsciiDigit);

        /// <summary>
        /// The extension digit, prefix and serial together fill 17 digits before the check digit,
        /// so a 7-digit prefix leaves 9 serial digits and a 10-digit prefix leaves 6.
        /// </summary>
        public static int SerialLength(string companyPrefix) => 16 - companyPrefix.Length;

        /// <summary>
        /// The largest serial that fits in SerialLength digits, computed as 10^n - 1 by repeated
        /// multiplication: 999999999 for a 7-digit prefix, 999999 for a 10-digit one.
        /// </summary>
        public static long MaxSerial(string companyPrefix)
        {
            long result = 1;
            for (int i = 0; i < SerialLength(companyPrefix); i++) result *= 10;
            return result - 1;
        }

        /// <summary>
        /// Weights 3 and 1 alternate, starting from the rightmost digit. For "12": 2×3 + 1×1 = 7,
        /// and (10 - 7) % 10 = 3; a sum divisible by 10 gives "0". Empty input or any non-digit
        /// throws.
        /// </summary>
        public static string CheckDigit(string digits)
        {
            if (string.IsNullOrEmpty(digits) || !digits.All(char.IsAsciiDigit))
                throw new ArgumentException(UiText.SsccDigitsOnly, nameof(digits));
            int sum = 0;
            for (int i = 0; i < digits.Length; i++)
                sum += (digits[digits.Length - 1 - i] - '0') * (i % 2 == 0 ? 3 : 1);
            return ((10 - sum % 10) % 10).ToString();
        }

        public static string Build(char extension, string companyPrefix, long serial)
        {
            if (!char.IsAsciiDigit(extension)) throw new ArgumentException(UiText.SsccExtensionDigit, nameof(extension));
            if (!IsValidCompanyPrefix(companyPrefix)) throw new ArgumentException(UiText.SsccCompanyPrefixLength, nameof(companyPrefix));
            if (serial < 0 || serial > MaxSerial(companyPrefix)) throw new ArgumentOutOfRangeException(nameof(serial), $"{UiText.SsccSerialOutOfRange}{companyPrefix}-{MaxSerial(companyPrefix)}.");
            // The serial is left-padded with zeros to SerialLength, so extension + prefix + serial
            // is always 17 digits and the check digit brings the total to 18.
            string digits = $"{extension}{companyPrefix}{serial.ToString().PadLeft(SerialLength(companyPrefix), '0')}";
            return digits + CheckDigit(digits);
        }

        /// <summary>Kitu для документов CIS: 00 + SSCC-18.</summary>
        public static string ToKitu(string sscc18)
        {
            // The Kitu is KituPrefix followed by the SSCC; IsValidKitu expects 20 characters with
            // the SSCC starting at index 2.
            if (!IsValidSscc(sscc18)) throw new ArgumentException(UiText.KituInvalidSscc, nameof(sscc18));
            return UiText.KituPrefix + sscc18;
        }

        /// <summary>
        /// True only for exactly 18 ASCII digits whose last digit equals CheckDigit of the first
        /// 17.
        /// </summary>
        public static bool IsValidSscc(string? value)
            => value is { Length: 18 } && value.All(char.IsAsciiDigit) && CheckDigit(value[..17]) == value[17].ToString();

        public static bool IsValidKitu(string? value)
            => value is { Length: 20 } && value.StartsWith(UiText.KituPrefix, StringComparison.Ordinal) && IsValidSscc(value[2..]);

        /// <summary>SSCC делится на сегменты: расширение, префикс компании (если он не
        /// распознан — 7 цифр), серийный номер и контрольная цифра.</summary>
        public static string Format(string kitu, string? companyPrefix = null)
        {
            // Anything that is not a valid Kitu comes back unchanged, so callers can pass
            // arbitrary text.
            if (!IsValidKitu(kitu)) return kitu;
            string r = kitu[2..];
            // The given prefix sets the split only when it is valid and the SSCC really has it
            // right after the extension digit; otherwise the split falls back to 7 digits, giving
            // extension-7 digits-9 digits-check.
            int offset = IsValidCompanyPrefix(companyPrefix) && r[1..].StartsWith(companyPrefix!, StringComparison.Ordinal)
                ? companyPrefix!.Length : 7;
            return $"{r[0]}-{r[1..(1 + offset)]}-{r[(1 + offset)..^1]}-{r[^1]}";
        }
    }

    /// <summary>Устойчивое хранилище последовательности. Блокировка существует не только
    /// между потоками, но и между несколькими запущенными программами Windows. Запись файла
    /// идет через временный файл: при сбое диска старый счетчик остается целым.</summary>
    public sealed class SsccStore
    {
        /// <summary>
        /// Static, so every SsccStore in the process shares one lock whatever its file path.
        /// </summary>
        private static readonly object Sync = new();
        private readonly string _path;
        private readonly Func<long, long> _randomStart;

        public SsccStore(string path, Func<long, long>? randomStart = null)
        {
            _path = path;
            // The default start is a random value in 1..max/2, capped to the int range: for a
            // 10-digit prefix max is 999999, so the first serial lies between 1 and 499999. It is
            // used only when the file has no counter for the prefix.
            _randomStart = randomStart ?? (max => 1 + RandomNumberGenerator.GetInt32(int.MaxValue) % Math.Max(1, (int)Math.Min(max / 2, int.MaxValue - 1)));
        }
        public static SsccStore Default => new(AppDataPaths.Combine("sscc.json"));

        public long Reserve(string companyPrefix, int count)
        {
            if (!Sscc.IsValidCompanyPrefix(companyPrefix)) throw new ArgumentException(UiText.SsccCompanyPrefixLength, nameof(companyPrefix));
            if (count < 1) throw new ArgumentOutOfRangeException(nameof(count));
            // The mutex name is in the Local namespace, so it serialises reservations between
            // processes of the same session. The wait is capped at 10 seconds, and a mutex
            // abandoned by a process that ended while holding it counts as acquired.
            using var mutex = new Mutex(false, "Local\\ChestnyZnakCli.SSCC");
            bool acquired;
            try { acquired = mutex.WaitOne(TimeSpan.FromSeconds(10)); }
            catch (AbandonedMutexException) { acquired = true; }
            if (!acquired) throw new InvalidOperationException(UiText.SsccReservedElsewhere);
            try
            {
                lock (Sync)
                {
                    var counters = Load(); var max = Sscc.MaxSerial(companyPrefix);
                    // The stored value is the next free serial, not the last one used.
                    var next = counters.TryGetValue(companyPrefix, out var previous) ? previous : _randomStart(max);
                    // The whole block next..next+count-1 must fit within MaxSerial, and a negative
                    // stored value is rejected too.
                    if (next < 0 || next + count - 1 > max)
                        throw new InvalidOperationException(UiText.SsccNumbersExhausted + companyPrefix + ".");
                    // Example: stored 100 and count 5 return 100 and save 105, so serials 100–104
                    // belong to this caller.
                    counters[companyPrefix] = next + count;
                    Save(counters);
                    return next;
                }
            }
            finally { mutex.ReleaseMutex(); }
        }

        private Dictionary<string, long> Load()
        {
            try
            {
                // A missing file or a JSON null gives an empty map, so each prefix starts from a
                // random serial. Malformed JSON becomes an InvalidOperationException that names
                // the file, so the counters are not silently reset.
                return File.Exists(_path) ? JsonSerializer.Deserialize<Dictionary<string, long>>(File.ReadAllText(_path)) ?? [] : [];
            }
            catch (JsonException) { throw new InvalidOperationException(UiText.SsccCounterCorrupt + _path); }
        }
        private void Save(Dictionary<string, long> counters)
        {
            // The directory is created first so that the temporary file can be written on a first
            // run.
            Directory.CreateDirectory(Path.GetDirectoryName(_path)!);
            var tmp = _path + ".tmp";
            File.WriteAllText(tmp, JsonSerializer.Serialize(counters));
            File.Move(tmp, _path, true);
        }
    }
}
