/*
 * Parses feed text into FeedEntry records, choosing Atom when the root is an Atom feed element and
 * RSS 2.0 otherwise, and turns every date into UTC through ParseDate. A missing element or
 * attribute leaves its field null, since the explicit string conversions of LINQ to XML give null
 * for a null node.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Xml.Linq;
using NLog;

namespace VD.Core.Supporting
{
    /// <summary>
    /// One entry of an RSS 2.0 or Atom feed.
    /// </summary>
    public class FeedEntry
    {
        public string Title { get; set; }

        public string Description { get; set; }

        public string Link { get; set; }

        public string EmbedUrl { get; set; }

        public string Thumbnail { get; set; }

        /// <summary>
        /// The playlist that the entry stands for, or null for a video.
        /// </summary>
        public string PlaylistId { get; set; }

        public DateTime? Published { get; set; }
    }

    /// <summary>
    /// Reads RSS 2.0 and Atom feeds.
    /// </summary>
    public static class FeedReader
    {
        private static readonly XNamespace atom = "http://www.w3.org/2005/Atom";
        private static readonly XNamespace media = "http://search.yahoo.com/mrss/";
        private static readonly XNamespace yt = "http://gdata.youtube.com/schemas/2007";
        private static Logger logger = LogManager.GetCurrentClassLogger();

        public static IList<FeedEntry> Read(string text)
        {
            logger.Trace("Read");
            // Text that isn't XML throws XmlException here, before either branch.
            XElement root = XDocument.Parse(text).Root;
            if (root.Name == atom + "feed")
            {
                // Only a link whose rel is alternate counts as the Link, and the first
                // media:player and media:thumbnail anywhere inside the entry give EmbedUrl and
                // Thumbnail.
                return root.Elements(atom + "entry").Select(entry => new FeedEntry()
                {
                    Title = (string)entry.Element(atom + "title"),
                    Description = (string)entry.Element(atom + "content"),
                    Link = entry.Elements(atom + "link").Where(link => (string)link.Attribute("rel") == "alternate").Select(link => (string)link.Attribute("href")).FirstOrDefault(),
                    EmbedUrl = entry.Descendants(media + "player").Select(player => (string)player.Attribute("url")).FirstOrDefault(),
                    Thumbnail = entry.Descendants(media + "thumbnail").Select(thumbnail => (string)thumbnail.Attribute("url")).FirstOrDefault(),
                    PlaylistId = (string)entry.Element(yt + "playlistId"),
                    Published = ParseDate((string)entry.Element(atom + "published"))
                }).ToList();
            }
            // Any element named item without a namespace, at any depth, is an RSS entry; RSS
            // entries get no EmbedUrl or PlaylistId.
            return root.Descendants("item").Select(item => new FeedEntry()
            {
                Title = (string)item.Element("title"),
                Description = (string)item.Element("description"),
                Link = (string)item.Element("link"),
                Thumbnail = item.Descendants(media + "thumbnail").Select(thumbnail => (string)thumbnail.Attribute("url")).FirstOrDefault(),
                Published = ParseDate((string)item.Element("pubDate"))
            }).ToList();
        }

        private static DateTime? ParseDate(string text)
        {
            DateTimeOffset date;
            // AssumeUniversal reads a time without an offset as UTC, and one with an offset is
            // converted, so 12:00 at +02:00 becomes 10:00 UTC. Missing or unparsable text gives
            // null.
            if (text != null && DateTimeOffset.TryParse(text, CultureInfo.InvariantCulture, DateTimeStyles.AssumeUniversal, out date))
                return date.UtcDateTime;
            return null;
        }
    }
}
