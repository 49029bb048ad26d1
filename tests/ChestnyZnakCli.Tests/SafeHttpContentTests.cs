/*
 * Checks SafeHttpContent.ReadAsStringAsync, which reads a response body as text under a character
 * limit. A body that never ends must give exactly the limit's worth of characters after only a
 * bounded number of bytes has been served. A short UTF-16 body must decode to its original string
 * through the charset its Content-Type names.
 */
using System.Net.Http.Headers;
using System.Text;
using ChestnyZnakCli;

namespace ChestnyZnakCli.Tests;

/// <summary>The bounded read that True API and SUZ replies go through.</summary>
public class SafeHttpContentTests
{
    /// <summary>A body that never ends: the read must stop at its limit by itself.</summary>
    private sealed class EndlessStream : Stream
    {
        /// <summary>
        /// Counts every byte handed out, so the test can tell how far the reader went past its
        /// limit.
        /// </summary>
        public long Served { get; private set; }
        public override int Read(byte[] buffer, int offset, int count)
        {
            // Fills the whole requested span with 'x' and reports all of it as read. Read never
            // returns 0, so the stream never signals an end and only the reader's own limit can
            // stop it.
            Array.Fill(buffer, (byte)'x', offset, count);
            Served += count;
            return count;
        }
        public override bool CanRead => true;
        public override bool CanSeek => false;
        public override bool CanWrite => false;
        /// <summary>
        /// Length and Position throw, so the reader cannot size the body in advance and has to
        /// count as it reads.
        /// </summary>
        public override long Length => throw new NotSupportedException();
        public override long Position { get => throw new NotSupportedException(); set => throw new NotSupportedException(); }
        public override void Flush() { }
        public override long Seek(long offset, SeekOrigin origin) => throw new NotSupportedException();
        public override void SetLength(long value) => throw new NotSupportedException();
        public override void Write(byte[] buffer, int offset, int count) => throw new NotSupportedException();
    }

    [Fact]
    public async Task Oversized_body_is_cut_at_the_limit_without_reading_the_rest()
    {
        var body = new EndlessStream();
        var text = await SafeHttpContent.ReadAsStringAsync(new StreamContent(body), 1_000_000, CancellationToken.None);

        // One million single-byte 'x' characters decode to 1,000,000 chars. A served count under
        // two million bytes leaves room for buffering but shows the reader stopped rather than
        // draining the stream.
        Assert.Equal(1_000_000, text.Length);
        Assert.True(body.Served < 2_000_000);
    }

    [Fact]
    public async Task Body_within_the_limit_is_read_whole_in_its_charset()
    {
        var json = "{\"error_message\":\"Документ не найден\"}";
        // UTF-16 uses two bytes per character, so a reader that ignored the charset and decoded as
        // UTF-8 would not get the original text back.
        var content = new ByteArrayContent(Encoding.GetEncoding("utf-16").GetBytes(json));
        content.Headers.ContentType = new MediaTypeHeaderValue("application/json") { CharSet = "utf-16" };

        Assert.Equal(json, await SafeHttpContent.ReadAsStringAsync(content, 1_000_000, CancellationToken.None));
    }
}
