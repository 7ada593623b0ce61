/*
 * Turns a set of features into the HTML body of a contribution summary email for one version.
 * Features whose file name ends in "vscontent.md" are dropped, and the rest are grouped by trimmed
 * author name, ignoring case, with blank authors under "Unattributed". Groups are sorted by
 * feature count, highest first, then by name. That single ordered list feeds both the bar chart
 * from AppendChart and the per-author sections below it, so bars and headings appear in the same
 * order. Version name, author names, titles and descriptions are HTML-encoded before insertion.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Text;

namespace VsGoToMarket
{
    internal static class AuthorFeatureEmailBuilder
    {
        public static string BuildBody(IEnumerable<Feature> features, string versionName)
        {
            // Example: authors "Ann", "ann " and "Bob" give a group keyed "Ann" with 2 features
            // ahead of "Bob" with 1, because the trimmed keys match case-insensitively and the
            // first key seen names the group. ToList fixes the order and gives AppendChart a
            // collection with a Count.
            var authorGroups = features
                .Where(feature => !feature.FileName.EndsWith("vscontent.md", StringComparison.OrdinalIgnoreCase))
                .GroupBy(
                    feature => string.IsNullOrWhiteSpace(feature.Author) ? "Unattributed" : feature.Author.Trim(),
                    StringComparer.OrdinalIgnoreCase)
                .OrderByDescending(group => group.Count())
                .ThenBy(group => group.Key, StringComparer.OrdinalIgnoreCase)
                .ToList();

            var body = new StringBuilder();
            body.AppendLine("Hi team,<br /><br />");
            body.AppendLine($"Here is the feature contribution summary for {WebUtility.HtmlEncode(versionName)}:<br /><br />");
            AppendChart(body, authorGroups);

            foreach (var authorGroup in authorGroups)
            {
                // Chooses singular wording for exactly one feature and plural wording otherwise.
                var featureCount = authorGroup.Count() == 1 ? "1 feature" : $"{authorGroup.Count()} features";
                body.AppendLine($"<h2 style=\"margin:24px 0 12px;padding:10px 12px;background-color:#0078d4;color:#ffffff;font-size:20px;line-height:24px\">{WebUtility.HtmlEncode(authorGroup.Key)} <span style=\"font-size:14px;font-weight:normal\">({featureCount})</span></h2>");

                // Within one author, features are listed alphabetically by title, ignoring case.
                foreach (var feature in authorGroup.OrderBy(item => item.Title, StringComparer.OrdinalIgnoreCase))
                {
                    body.AppendLine($"<strong>{WebUtility.HtmlEncode(feature.Title)}</strong><br />");
                    body.AppendLine($"{WebUtility.HtmlEncode(feature.Description)}<br /><br />");
                }
            }

            body.AppendLine("Thanks,<br />");
            body.AppendLine("The VS GTM Team");

            return body.ToString();
        }

        /// <summary>
        /// Draws a vertical bar chart from nested tables. The first row holds a y-axis cell
        /// labelled with the largest count at the top and 0 at the bottom, then one 80px column per
        /// author with the count above a blue bar. A second row puts each author name under its
        /// bar.
        /// </summary>
        private static void AppendChart(StringBuilder body, IReadOnlyCollection<IGrouping<string, Feature>> authorGroups)
        {
            // With no groups, a short message replaces the chart, which also keeps Max below from
            // running on an empty sequence.
            if (authorGroups.Count == 0)
            {
                body.AppendLine("<p>No features were found.</p>");
                return;
            }

            var maxCount = authorGroups.Max(group => group.Count());

            body.AppendLine("<table role=\"presentation\" cellspacing=\"0\" cellpadding=\"0\" style=\"border-collapse:collapse;text-align:center\">");
            // A colspan of 99 lets the caption cell span every column, whatever the number of
            // authors.
            body.AppendLine("<tr><td colspan=\"99\" style=\"text-align:left;font-size:12px;color:#666;padding-bottom:4px\">Features</td></tr>");
            body.Append("<tr><td width=\"32\" height=\"160\" valign=\"bottom\" style=\"height:160px;text-align:right;color:#666;border-right:1px solid #999;border-bottom:1px solid #999;padding-right:5px\">");
            body.Append($"<table role=\"presentation\" width=\"100%\" height=\"160\" cellspacing=\"0\" cellpadding=\"0\"><tr><td valign=\"top\" style=\"color:#666\">{maxCount}</td></tr><tr><td valign=\"bottom\" style=\"color:#666\">0</td></tr></table></td>");

            foreach (var authorGroup in authorGroups)
            {
                var featureCount = authorGroup.Count();
                // Bars scale so the largest count is 136px out of the 160px cell, with a 16px
                // minimum. Example: with maxCount 10, a count of 3 gives 3*136/10 = 40px (integer
                // division). With maxCount 50, a count of 1 gives 2px, which is raised to 16.
                var barHeight = Math.Max(16, featureCount * 136 / maxCount);
                body.Append($"<td width=\"80\" height=\"160\" valign=\"bottom\" style=\"width:80px;height:160px;border-bottom:1px solid #999;padding:0 8px\">");
                body.Append($"<table role=\"presentation\" align=\"center\" cellspacing=\"0\" cellpadding=\"0\"><tr><td style=\"padding-bottom:3px;font-weight:bold\">{featureCount}</td></tr>");
                body.Append($"<tr><td width=\"42\" height=\"{barHeight}\" bgcolor=\"#0078d4\" style=\"width:42px;height:{barHeight}px;background-color:#0078d4\">&nbsp;</td></tr></table></td>");
            }

            // Closes the bar row and opens the label row with an empty cell under the y-axis, so
            // each name lines up with its bar.
            body.Append("</tr><tr><td></td>");
            foreach (var authorGroup in authorGroups)
            {
                body.Append($"<td width=\"80\" style=\"width:80px;padding:6px 8px 0;font-size:11px;vertical-align:top\">{WebUtility.HtmlEncode(authorGroup.Key)}</td>");
            }

            body.AppendLine("</tr></table><br />");
        }
    }
}
