/*
 * Reserves the next decimal sequence number for a scope and stores it, one above the largest valid
 * number in either the stored value or the supplied history. A named mutex built from the scope's
 * SHA-256 hash makes callers in any process wait for each other. The new value goes to a temporary
 * file, which is then moved over the store file.
 */
using System.Globalization;
using System.IO;
using System.Numerics;
using System.Security.Cryptography;
using System.Text;
using System.Threading;

namespace ChestnyZnakCli;
public static class UpdNumberSequence
{
    public static string Reserve(string scope, IEnumerable<string> history, string? directory = null)
    {
        // The key is the uppercase hex SHA-256 of the UTF-8 scope, so every scope gives a
        // fixed-length name that is used in both the mutex name and the store file name.
        string key = Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(scope)));
        directory ??= Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
            j.daltedor.qfh(), j.daltedor.zcp());
        using var mutex = new Mutex(false, j.daltedor.zcq() + key);
        bool entered;
        try
        {
            // Waits at most ten seconds for any other process that is reserving in the same scope.
            entered = mutex.WaitOne(TimeSpan.FromSeconds(10));
        }
        catch (AbandonedMutexException)
        {
            // An abandoned mutex still gives ownership to this thread, so the reservation goes
            // ahead.
            entered = true;
        }
        if (!entered)
            throw new IOException(j.daltedor.zcr());
        try
        {
            Directory.CreateDirectory(directory);
            string storePath = Path.Combine(directory, key + j.daltedor.vvq());
            BigInteger maximum = BigInteger.Zero;
            // If the store file exists but does not hold a plain number, the reservation stops
            // rather than starting again from zero.
            if (File.Exists(storePath) && !TryNumber(File.ReadAllText(storePath), out maximum))
                throw new IOException(j.daltedor.zcs());
            // Example: stored 41 and history " 45", "x", "39" give a maximum of 45 and a next
            // value of "46". Entries that fail TryNumber are ignored.
            foreach (string value in history)
                if (TryNumber(value, out BigInteger number) && number > maximum)
                    maximum = number;
            string next = (maximum + 1).ToString(NumberFormatInfo.InvariantInfo);
            if (next.Length > 255)
                throw new InvalidOperationException(j.daltedor.zct());
            string temporaryPath = storePath + j.daltedor.pmj() + Guid.NewGuid().ToString(j.daltedor.qge()) + j.daltedor.pqi();
            try
            {
                // The number is written with write-through and flushed to disk before the move
                // replaces the store, so the store holds either the old number or the new one in
                // full. The finally deletes the temporary file if the move did not happen.
                using (var stream = new FileStream(temporaryPath, FileMode.CreateNew, FileAccess.Write,
                    FileShare.None, 4096, FileOptions.WriteThrough))
                {
                    byte[] bytes = Encoding.UTF8.GetBytes(next);
                    stream.Write(bytes);
                    stream.Flush(true);
                }
                File.Move(temporaryPath, storePath, true);
            }
            finally
            {
                if (File.Exists(temporaryPath))
                    File.Delete(temporaryPath);
            }
            return next;
        }
        finally
        {
            mutex.ReleaseMutex();
        }
    }
    /// <summary>
    /// Accepts only ASCII digits with optional whitespace around them. " 007 " gives 7, while null,
    /// "", "-5" or "1e3" return false and leave number at zero.
    /// </summary>
    private static bool TryNumber(string? text, out BigInteger number)
    {
        text = text?.Trim();
        number = BigInteger.Zero;
        return !string.IsNullOrEmpty(text) && text.All(c => c is >= '0' and <= '9') &&
            BigInteger.TryParse(text, NumberStyles.None, NumberFormatInfo.InvariantInfo, out number);
    }
}
