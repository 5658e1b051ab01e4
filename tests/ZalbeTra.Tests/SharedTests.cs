/*
 * Unit tests for shared pieces used by both client and server: offline submission packing, the
 * seekable asset cipher, score rounding and score texts, HTML helpers, discovery messages and the
 * subject clock. Every test builds its inputs in memory and needs no server or database.
 */
using System.Security.Cryptography;
using ZalbeTra.Shared.Discovery;
using ZalbeTra.Shared.Exam;
using ZalbeTra.Shared.Offline;
using ZalbeTra.Shared.Prefetch;
using ZalbeTra.Shared.Time;
using Xunit;

namespace ZalbeTra.Tests;

public class SharedTests
{
    [Fact]
    public void OfflineSubmission_packs_and_unpacks_with_session_key()
    {
        // The session key comes from a random 32-byte secret and the same three ids that the
        // manifest carries.
        var key = OfflineSubmissionCodec.DeriveSessionKey(RandomNumberGenerator.GetBytes(32), 7, 3, 1);
        var manifest = new OfflineManifest(OfflineSubmissionCodec.CurrentVersion, 7, 3, 1);
        var package = OfflineSubmissionCodec.Pack(manifest, new OfflinePayload(new[] { new OfflineAnswer(5, "12", 9), new OfflineAnswer(6, null, 10) }), key);

        // The manifest can be read without the key, while the payload needs the key to unpack.
        Assert.Equal(manifest, OfflineSubmissionCodec.ReadManifest(package));
        var payload = OfflineSubmissionCodec.Unpack(package, key, out var read);
        Assert.Equal(manifest, read);
        Assert.Equal(new[] { new OfflineAnswer(5, "12", 9), new OfflineAnswer(6, null, 10) }, payload.Answers);
        // A key derived from a different secret and a different last id must fail with a
        // CryptographicException.
        Assert.ThrowsAny<CryptographicException>(() => OfflineSubmissionCodec.Unpack(package, OfflineSubmissionCodec.DeriveSessionKey(new byte[32], 7, 3, 2), out _));
    }

    [Fact]
    public void AssetCipher_round_trips_and_seeks_to_any_offset()
    {
        var key = RandomNumberGenerator.GetBytes(32);
        // NonceFor ignores letter case, so "ABCDEF" and "abcdef" give the same nonce.
        var nonce = AssetCipher.NonceFor("ABCDEF");
        Assert.Equal(nonce, AssetCipher.NonceFor("abcdef"));
        var plain = RandomNumberGenerator.GetBytes(1000);
        var whole = (byte[])plain.Clone();
        // Transforming 7 bytes and then the rest must match one continuous pass; the output has to
        // differ from the plaintext.
        using (var c = new AssetCipher(key, nonce, 0)) { c.Transform(whole.AsSpan(0, 7)); c.Transform(whole.AsSpan(7)); }
        Assert.NotEqual(plain, whole);

        // A cipher started at offset 37 decrypts the tail on its own, as a client serving a Range
        // request needs.
        var tail = whole[37..];                          // a Range request from byte 37
        using (var c = new AssetCipher(key, nonce, 37)) c.Transform(tail);
        Assert.Equal(plain[37..], tail);
    }

    /// <summary>
    /// Round25 goes to the nearest quarter (2.3 → 2.25, 2.9 → 3), Round50 to the nearest half (2.74
    /// → 2.5), and Digits with one digit takes 2.45 up to 2.5.
    /// </summary>
    [Theory]
    [InlineData(2.3, ScoreRoundingRule.Round25, 2.25)]
    [InlineData(2.9, ScoreRoundingRule.Round25, 3)]
    [InlineData(2.74, ScoreRoundingRule.Round50, 2.5)]
    [InlineData(2.45, ScoreRoundingRule.Digits, 2.5)]
    public void ScoreRounding_applies_rule(double score, ScoreRoundingRule rule, double expected) =>
        Assert.Equal(expected, ScoreRounding.Apply(score, rule, 1), 9);

    [Fact]
    public void Score_texts_in_vietnamese()
    {
        Assert.Equal("2.25", ScoreRounding.Format(2.25, ScoreRoundingRule.Round25, 0));
        // Points text uses a decimal comma, while the Round25 format keeps a dot and two decimals.
        Assert.Equal("7,5 điểm", PointsText.Points(7.5));
        Assert.Equal("Tám phẩy năm", ScoreWords.Read("8.50"));
    }

    [Fact]
    public void Html_helpers_replace_tokens_find_slots_and_strip_backgrounds()
    {
        // Both the bold-wrapped code and the bracketed token become the number 3.
        Assert.Equal("<p>Câu (3) và 3</p>", HtmlTokens.ReplaceCodeWithNumber("<p>Câu (<b>q1</b>) và [q1]</p>", "q1", 3));
        Assert.Equal("a < b", HtmlTokens.DecodeText("<i>a</i> &lt; b"));
        // Positions are counted in the text with tags removed: in "(A) x (B)" the markers start at
        // 0 and 6. Fewer markers than asked gives null.
        Assert.Equal(new[] { 0, 6 }, ArrangeSlots.Positions("<p>(A) x (B)</p>", 2));
        Assert.Null(ArrangeSlots.Positions("(A)", 2));
        // The background declaration and the mark tag are removed; the colour stays.
        Assert.Equal("<p style=\"color:red;\">x</p>", AnswerHtml.RemoveBackgrounds("<p style=\"color:red;background:yellow\"><mark>x</mark></p>"));
    }

    [Fact]
    public void Discovery_offer_round_trips()
    {
        var offer = new ServerOffer("PC", "10.0.0.2", 5000, "Kỳ thi", "1", false);
        Assert.Equal(offer, DiscoveryProtocol.TryDecodeOffer(DiscoveryProtocol.EncodeOffer(offer)));
        // A discover probe is not decoded as an offer, yet IsDiscover recognizes it.
        Assert.Null(DiscoveryProtocol.TryDecodeOffer(DiscoveryProtocol.EncodeDiscover()));
        Assert.True(DiscoveryProtocol.IsDiscover(DiscoveryProtocol.EncodeDiscover()));
    }

    [Fact]
    public void SubjectClock_deadline_follows_mode()
    {
        var start = new DateTime(2026, 1, 1, 8, 0, 0, DateTimeKind.Utc);
        // In flexible mode the deadline is start + 3600 + 60 seconds, and with no start there is
        // no deadline.
        var flexible = new SubjectTimeInfo(TimeMode.Flexible, 3600, null, null, 60);
        Assert.Equal(start.AddSeconds(3660), SubjectClock.DeadlineUtc(flexible, start));
        Assert.Null(SubjectClock.DeadlineUtc(flexible, null));
        var fixedEnd = new SubjectTimeInfo(TimeMode.Fixed, 3600, start, start.AddHours(2), 0);
        // In fixed mode the subject is expired once the checked time reaches the window's end at
        // two hours, and not at one and a half.
        Assert.True(SubjectClock.IsExpired(fixedEnd, start.AddHours(1), start.AddHours(2)));
        Assert.False(SubjectClock.IsExpired(fixedEnd, start.AddHours(1), start.AddHours(1.5)));
    }
}
