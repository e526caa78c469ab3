/*
 * Checks W1101NetworkText.TryTranslate in three cases. An English code turns a known German status
 * line into English. An unknown language code still returns true with the German text. Unknown
 * text returns false and hands the input back unchanged.
 */
using Xunit;

namespace ZenneRia.Tests
{
    public class W1101NetworkTextTests
    {
        [Fact]
        public void TranslatesByLanguageAndKeepsGermanForUnknownLanguage()
        {
            Assert.True(W1101NetworkText.TryTranslate("BW1-SERVER AKTIV · 3 von 5 BW2-Arbeitsplätzen angemeldet", "EN", out string english));
            Assert.Equal("BW1 SERVER ACTIVE · 3 of 5 BW2 workstations connected", english);
            Assert.True(W1101NetworkText.TryTranslate("Die BW1-Freigabe fehlt.", "xx", out string fallback));
            Assert.Equal("Die BW1-Freigabe fehlt.", fallback);
            Assert.False(W1101NetworkText.TryTranslate("Unbekannter Text", "en", out string unknown));
            Assert.Equal("Unbekannter Text", unknown);
        }
    }
}
