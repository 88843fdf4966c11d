/*
 * Checks that HTMLmessageFactory.PrepareMessage turns an HTML string into a message with a
 * plain-text view and an HTML view. It uses two temporary local image files and one remote link to
 * show how image sources are rewritten and linked, and then that passing false leaves the sources
 * untouched.
 */
using galmezo.HTML.Mail;
using System.IO;
using System.Net.Mail;
using Xunit;

namespace SendPdfViaMail.Tests
{
    public class HTMLmessageFactoryTests
    {
        [Fact]
        public void PrepareMessageLinksLocalImagesOfKnownType()
        {
            string folder = Directory.CreateTempSubdirectory().FullName;
            string png = Path.Combine(folder, "logo.png"), bmp = png + ".bmp";
            File.WriteAllText(png, "png");
            File.WriteAllText(bmp, "bmp");
            string html = "<p>Beste</p><img src=\"" + png + "\"><IMG SRC='" + bmp + "'><img src=\"https://example.com/logo.png\">";

            MailMessage message = HTMLmessageFactory.PrepareMessage(html);

            Assert.Equal("Beste", Read(message.AlternateViews[0]));
            AlternateView htmlView = message.AlternateViews[1];
            // The expected HTML view is wrapped in html tags. Local sources become cid references
            // numbered in order of appearance, keeping their quotes and tag case. The https source
            // stays as it was.
            Assert.Equal("<html><p>Beste</p><img src=\"cid:1\"><IMG SRC='cid:2'><img src=\"https://example.com/logo.png\"></html>", Read(htmlView));
            // Only the png file gets a linked resource, even though the .bmp source was also
            // rewritten to cid:2.
            LinkedResource image = Assert.Single(htmlView.LinkedResources);
            Assert.Equal("1", image.ContentId);
            Assert.Equal("image/png", image.ContentType.MediaType);

            // With false, the HTML keeps its original local paths and no resources are linked.
            AlternateView withoutImages = HTMLmessageFactory.PrepareMessage(html, false).AlternateViews[1];
            Assert.Contains("src=\"" + png + "\"", Read(withoutImages));
            Assert.Empty(withoutImages.LinkedResources);
            Directory.Delete(folder, true);
        }

        private static string Read(AttachmentBase view) => new StreamReader(view.ContentStream).ReadToEnd();
    }
}
