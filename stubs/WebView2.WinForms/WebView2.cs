/*
 * Stand-in for Microsoft.Web.WebView2.WinForms: a control that shows the loaded page as plain
 * text with its links, which the user can click. It draws no HTML and runs no scripts (see the
 * stand-in Core.cs).
 */
using System;
using System.Collections.Generic;
using System.Net;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using System.Windows.Forms;
using Microsoft.Web.WebView2.Core;

namespace Microsoft.Web.WebView2.WinForms
{
    public class WebView2 : Control
    {
        private LinkLabel page = new LinkLabel();

        public WebView2() => Controls.Add(page);

        public CoreWebView2 CoreWebView2 { get; private set; }

        public Uri Source => CoreWebView2?.Source;

        public Task EnsureCoreWebView2Async(CoreWebView2Environment environment)
        {
            if (CoreWebView2 == null) { CoreWebView2 = new CoreWebView2(environment); CoreWebView2.DocumentLoaded += Show; }
            return Task.CompletedTask;
        }

        /// <summary>
        /// Keeps the text of the body, a line for each block, and makes each a href a link.
        /// </summary>
        private void Show(Uri uri, string html)
        {
            var text = new StringBuilder();
            var links = new List<LinkLabel.Link>();
            html = Regex.Replace(html, @"<(head|script|style)\b.*?</\1>", "", RegexOptions.Singleline | RegexOptions.IgnoreCase);
            foreach (Match m in Regex.Matches(html, @"<a\b([^>]*)>(.*?)</a>|<(/?\w+)[^>]*>|[^<]+", RegexOptions.Singleline | RegexOptions.IgnoreCase))
            {
                if (m.Groups[1].Success)
                {
                    var label = WebUtility.HtmlDecode(Regex.Replace(m.Groups[2].Value, "<[^>]*>", "")).Trim();
                    var href = Regex.Match(m.Groups[1].Value, @"href\s*=\s*[""']([^""']*)").Groups[1].Value;
                    links.Add(new LinkLabel.Link(text.Length, label.Length, (href, Regex.IsMatch(m.Groups[1].Value, @"target\s*=\s*[""']_blank"))));
                    text.Append(label);
                }
                else if (m.Groups[3].Success) { if (Regex.IsMatch(m.Groups[3].Value, @"^(br|/p|/div|/h\d|/li|/form|/title|/tr)$", RegexOptions.IgnoreCase)) text.Append('\n'); }
                else text.Append(WebUtility.HtmlDecode(Regex.Replace(m.Value, @"\s+", " ")));
            }
            // A new label for each page: Mono's LinkLabel keeps the index of the focused link when
            // its links change, and throws on the next click.
            var next = new LinkLabel { Dock = DockStyle.Fill, BackColor = System.Drawing.Color.White, Text = text.ToString() };
            next.Links.Clear();
            links.ForEach(link => next.Links.Add(link));
            // A link with target="_blank" asks for a new window; any other is a user's navigation.
            next.LinkClicked += (s, e) =>
            {
                var (href, blank) = ((string, bool))e.Link.LinkData;
                var target = new Uri(CoreWebView2.Source, WebUtility.HtmlDecode(href));
                if (blank) CoreWebView2.OpenWindow(target); else CoreWebView2.Go(target, true);
            };
            Controls.Add(next);
            Controls.Remove(page);
            page.Dispose();
            page = next;
        }
    }
}
