using System;
using System.Collections.Generic;
using System.Net.Mail;
using System.Text;
using System.Text.RegularExpressions;

namespace galmezo.HTML.Mail
{
    public class HTMLmessageFactory
    {
        /// <summary>
        /// Builds a message with a plain-text view and an HTML view. Local image paths in the HTML
        /// become cid: references to linked resources.
        /// </summary>
        public static MailMessage PrepareMessage(string html, bool IncludeImages = true)
        {
            //no root tag? add one !
            if (!html.Contains("<html>"))
            {
                // The check is case-sensitive and exact, so a root tag such as "<HTML>" or "<html
                // lang=...>" gets wrapped a second time.
                html = "<html>" + html + "</html>";
            }

            // dictionary to convert images in mail body to to-be-linked resources
            Dictionary<string, string> contentIdImageMap = new Dictionary<string, string>();

            // prepare mail message
            MailMessage msg = new MailMessage();
            msg.BodyEncoding = Encoding.GetEncoding("utf-8");
            string messageId = "<" + Guid.NewGuid().ToString() + ">";
            msg.Headers.Add("Message-ID", messageId);

            // get all images
            if (IncludeImages)
            {
                List<string> imageSources = GetImages(html);
                // Content IDs are 1-based positions: the first image becomes "cid:1". A duplicate
                // src value makes Dictionary.Add throw.
                for (int i = 1; i <= imageSources.Count; i++)
                {
                    var imgSrc = imageSources[i - 1];
                    contentIdImageMap.Add(i.ToString(), imgSrc);
                    // Only whole src values are replaced, so a path that is part of a later path
                    // leaves that later one alone.
                    html = Regex.Replace(html, "((?i:src)=[\"'])" + Regex.Escape(imgSrc) + "(?![^\"'])", "${1}" + string.Format("cid:{0}", i));
                }
            }

            // The plain view is the HTML with every tag stripped out. Entities and whitespace are
            // left as they are.
            AlternateView plainView = AlternateView.CreateAlternateViewFromString(Regex.Replace(html, @"<(.|\n)*?>", string.Empty), null, "text/plain");
            AlternateView htmlView = AlternateView.CreateAlternateViewFromString(html, null, "text/html");

            // attach images
            foreach (KeyValuePair<string, string> imageEntry in contentIdImageMap)
            {
                string mediaType = GetMediaType(imageEntry.Value);
                // Images whose extension is not recognised keep their cid: reference but get no
                // linked resource attached.
                if (!String.IsNullOrEmpty(mediaType))
                {
                    LinkedResource image = new LinkedResource(imageEntry.Value, mediaType);
                    image.ContentId = imageEntry.Key;
                    htmlView.LinkedResources.Add(image);
                }
            }

            msg.AlternateViews.Add(plainView);
            msg.AlternateViews.Add(htmlView);
            return msg;
        }

        /// <summary>
        /// Matches on the extension only, ignoring case. Unknown extensions return an empty string.
        /// </summary>
        private static string GetMediaType(string img)
        {
            if (img.ToUpper().EndsWith(".JPG"))
            {
                return ("image/jpeg");
            }
            else if (img.ToUpper().EndsWith(".GIF"))
            {
                return ("image/gif");
            }
            else if (img.ToUpper().EndsWith(".PNG"))
            {
                return ("image/png");
            }

            return "";
        }

        private static List<string> GetImages(string html)
        {
            List<string> imageSources = new List<string>();
            string pattern = "src=[\"\']([^\"\']+)";

            foreach (Match match in Regex.Matches(html, pattern, RegexOptions.IgnoreCase))
            {
                // Group 0 holds the whole "src=..." match, and the Contains test drops it, so only
                // the captured path in group 1 is kept. Web addresses are no local images and stay
                // as they are.
                foreach (Group group in match.Groups)
                {
                    string url = group.Captures[0].Value;
                    if (!url.Contains("src=", StringComparison.OrdinalIgnoreCase) && (!Uri.TryCreate(url, UriKind.Absolute, out Uri address) || address.IsFile))
                    {
                        imageSources.Add(url);
                    }
                }
            }

            return imageSources;
        }
    }
}
