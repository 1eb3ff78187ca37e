/*
 * Maps a file's extension, case-insensitively, to a MIME type from a fixed table; Program uses it
 * to set uploaded blobs' content types.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace Vellania.Dashboard.Deployment
{
    public static class ContentType
    {
        /// <summary>
        /// Keys are lowercase extensions without the dot.
        /// </summary>
        private static readonly Dictionary<string, string> ContentTypes;

        static ContentType()
        {
            ContentTypes = new Dictionary<string, string>
            {
                {"css", "text/css"},
                {"eot", "application/vnd.ms-fontobject"},
                {"html", "text/html"},
                {"js", "application/javascript"},
                {"json", "application/json"},
                {"png", "image/png"},
                {"svg", "image/svg+xml"},
                {"ttf", "application/font-sfnt"},
                {"woff", "application/font-woff"}
            };
        }

        public static bool TryGetContentType(string path, out string contentType)
        {
            // Takes the text after the last dot. "www/App.JS" gives "js" and so
            // "application/javascript". A path with no dot uses the whole path as the key:
            // "v1.2/readme" gives "2/readme", which misses.
            string key = path.Split('.').Last()?.ToLowerInvariant();

            if (key == null)
            {
                throw new ArgumentException("Path is not a valid file name");
            }

            // An unknown extension returns false with contentType null.
            return ContentTypes.TryGetValue(key, out contentType);
        }
    }
}
