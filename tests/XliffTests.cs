/*
 * Tests loading and saving XLIFF 1.2 files with Xliff.Xliff through a temporary file. Load runs
 * inside Windows.Answer, so each window it opens is recorded and can be answered, by default by
 * closing it.
 */
using System;
using System.IO;
using System.Linq;
using System.Windows.Forms;
using Xunit;
using XliffFile = Xliff.Xliff;

namespace Tests
{
    public class XliffTests : IDisposable
    {
        readonly string file = Path.GetTempFileName();

        public void Dispose() => File.Delete(file);

        /// <summary>
        /// A minimal XLIFF 1.2 document; the test supplies the attributes of the file element and
        /// the content inside it.
        /// </summary>
        static string Document(string fileAttributes, string content) =>
            "<?xml version=\"1.0\" encoding=\"UTF-8\"?><xliff version=\"1.2\" xmlns=\"urn:oasis:names:tc:xliff:document:1.2\">" +
            "<file original=\"demo.brasatec\" datatype=\"html\" " + fileAttributes + ">" + content + "</file></xliff>";

        /// <summary>
        /// Returns Load's result and the texts of the windows it opened; answer lets a test act in
        /// a window, for example by clicking a button.
        /// </summary>
        bool Load(XliffFile xliff, out string[] windows, Action<Form> answer = null)
        {
            bool loaded = false;
            windows = Windows.Answer(() => loaded = xliff.Load(file), answer).ToArray();
            return loaded;
        }

        [Fact]
        public void SavedFileLoadsBack()
        {
            var saved = new XliffFile();
            saved.SetStudyName("demo");
            saved.SetSourceLanguage("en");
            saved.SetTargetLanguage("de");
            saved.AddTransUnit("q1", "Hello");
            saved.AddTransUnit("q2", "Good bye");
            // Saving opens no window.
            Assert.Empty(Windows.Answer(() => saved.Save(file)));

            var loaded = new XliffFile();
            Assert.True(Load(loaded, out string[] windows));

            Assert.Empty(windows);
            Assert.Equal("demo", loaded.GetStudyName());
            Assert.Equal("en", loaded.GetSourceLanguage());
            Assert.Equal("de", loaded.GetTargetLanguage());
            Assert.Equal(new[] { "q1", "q2" }, loaded.GetTransUnitIds());
            // GetTransUnit returns the source and then the target, which is an empty string when
            // no target was set.
            Assert.Equal(new[] { "Good bye", "" }, loaded.GetTransUnit("q2"));
        }

        [Fact]
        public void SecondTargetLanguageAsksWhichToKeep()
        {
            // Targets in fr, in de and with no xml:lang make Load ask which language to keep,
            // offering "de" and "fr" in that order.
            File.WriteAllText(file, Document("source-language=\"en\" target-language=\"fr\"", "<body>" +
                "<trans-unit id=\"a\"><source>One</source><target xml:lang=\"fr\">Un</target></trans-unit>" +
                "<trans-unit id=\"b\"><source>Two</source><target xml:lang=\"de\">Zwei</target></trans-unit>" +
                "<trans-unit id=\"c\"><source>Three</source><target>Trois</target></trans-unit></body>"));
            var xliff = new XliffFile();
            object[] choices = null;
            Action<Form> pick(string button) => form =>
            {
                ComboBox languages = form.Controls.OfType<ComboBox>().Single();
                choices = languages.Items.Cast<object>().ToArray();
                languages.SelectedItem = "de";
                form.Controls.OfType<Button>().Single(b => b.Text == button).PerformClick();
            };

            // Cancel makes Load return false. With OK and "de", the target language becomes de and
            // only unit b is kept; unit c, which has no xml:lang, is dropped as well.
            Assert.False(Load(xliff, out string[] windows, pick("Cancel")));
            Assert.Single(windows);
            Assert.Equal(new[] { "de", "fr" }, choices);

            Assert.True(Load(xliff, out windows, pick("OK")));
            Assert.Single(windows);
            Assert.Equal("de", xliff.GetTargetLanguage());
            Assert.Equal(new[] { "b" }, xliff.GetTransUnitIds());
        }

        [Theory]
        [InlineData(null, "does not exist.")]
        [InlineData("<xliff version=\"1.2\"><file", "Unexpected end of file")]
        [InlineData("target-language=\"de\"|<body><trans-unit id=\"a\"><source>One</source></trans-unit></body>", "'source-language'")]
        [InlineData("source-language=\"en\"|<body><trans-unit><source>One</source></trans-unit></body>", "'id'")]
        [InlineData("source-language=\"en\"|<body><trans-unit id=\"a\"><target>Un</target></trans-unit></body>", "'target'")]
        public void UnreadableFileShowsMessageAndFails(string document, string reason)
        {
            // A null document means a missing file; "|" splits the file attributes from the
            // content for Document; anything else is written as is, such as truncated XML.
            if (document == null)
                File.Delete(file);
            else
                File.WriteAllText(file, document.Contains("|") ? Document(document.Split('|')[0], document.Split('|')[1]) : document);
            var xliff = new XliffFile();
            // After a failed load this old unit is gone too, so GetTransUnitIds is empty.
            xliff.AddTransUnit("old", "unit");

            Assert.False(Load(xliff, out string[] windows));

            Assert.Contains(reason, Assert.Single(windows));
            Assert.Empty(xliff.GetTransUnitIds());
        }

        [Fact]
        public void TextsAreTrimmedWithWindowsLineBreaksAndTargetMayBeMissing()
        {
            // Notes in the header and in units are ignored. Source text is trimmed and its inner
            // LF becomes CRLF, and a missing target reads as "".
            File.WriteAllText(file, Document("source-language=\"en\"", "<header><note>by hand</note></header><body>" +
                "<trans-unit id=\"a\"><source>\n  Line one\nLine two  </source></trans-unit>" +
                "<trans-unit id=\"b\"><source>Two</source><target> Zwei </target><note>checked</note></trans-unit></body>"));
            var xliff = new XliffFile();

            Assert.True(Load(xliff, out string[] windows));

            Assert.Empty(windows);
            Assert.Equal(new[] { "Line one\r\nLine two", "" }, xliff.GetTransUnit("a"));
            Assert.Equal(new[] { "Two", "Zwei" }, xliff.GetTransUnit("b"));
        }
    }
}
