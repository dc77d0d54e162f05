/*
 * Renders a string with embedded anchor tags as a mix of plain runs and command hyperlinks.
 * Changing any of the four string properties rebuilds Inlines from LinkedText. parseLinkTexts
 * splits the source into plain and link tokens, and parseAttributes reads each tag's attributes.
 * Each link's Command is bound to the property path written after the "command:" prefix. Styles
 * come from the resource keys named by the style-name properties, or from a style keyed by the
 * element type when a name is empty; malformed markup, unknown attributes or missing named styles
 * throw ArgumentException during the rebuild.
 */
using System;
using System.Collections.Generic;
using System.Text.RegularExpressions;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using System.Windows.Documents;
using Zalritia.Common.Util;

namespace Scene.Controls
{
    public class RxTextBlock : TextBlock
    {
        public RxTextBlock()
        {
        }
        #region LinkedText
        /// <summary>
        /// Source markup, e.g. "Open &lt;a href='command:OpenCmd'&gt;file&lt;/a&gt;." gives a run
        /// "Open ", a hyperlink "file" whose Command binds to OpenCmd, and a run "."; the empty
        /// default leaves no inlines.
        /// </summary>
        public static readonly DependencyProperty LinkedTextProperty =
            DependencyProperty.Register("LinkedText", typeof(string), typeof(RxTextBlock), new FrameworkPropertyMetadata(string.Empty
                    , FrameworkPropertyMetadataOptions.AffectsMeasure | FrameworkPropertyMetadataOptions.AffectsRender
                    , new PropertyChangedCallback(updateLinkedText)));

        public string LinkedText
        {
            get { return (string)GetValue(LinkedTextProperty); }
            set { this.SetValue(LinkedTextProperty, value); }
        }
        /// <summary>
        /// Resource key of the Run style for plain text; it also styles link text when the
        /// link-text style resolves to nothing.
        /// </summary>
        public static readonly DependencyProperty LinkedTextTextStyleNameProperty =
            DependencyProperty.Register("LinkedTextTextStyleName", typeof(string), typeof(RxTextBlock), new FrameworkPropertyMetadata(string.Empty
                    , FrameworkPropertyMetadataOptions.AffectsMeasure | FrameworkPropertyMetadataOptions.AffectsRender
                    , new PropertyChangedCallback(updateLinkedText)));

        public string LinkedTextTextStyleName
        {
            get { return (string)GetValue(LinkedTextTextStyleNameProperty); }
            set { this.SetValue(LinkedTextTextStyleNameProperty, value); }
        }

        public static readonly DependencyProperty LinkedTextLinkStyleNameProperty =
            DependencyProperty.Register("LinkedTextLinkStyleName", typeof(string), typeof(RxTextBlock), new FrameworkPropertyMetadata(string.Empty
                    , FrameworkPropertyMetadataOptions.AffectsMeasure | FrameworkPropertyMetadataOptions.AffectsRender
                    , new PropertyChangedCallback(updateLinkedText)));

        public string LinkedTextLinkStyleName
        {
            get { return (string)GetValue(LinkedTextLinkStyleNameProperty); }
            set { this.SetValue(LinkedTextLinkStyleNameProperty, value); }
        }

        public static readonly DependencyProperty LinkedTextLinkTextStyleNameProperty =
            DependencyProperty.Register("LinkedTextLinkTextStyleName", typeof(string), typeof(RxTextBlock), new FrameworkPropertyMetadata(string.Empty
                    , FrameworkPropertyMetadataOptions.AffectsMeasure | FrameworkPropertyMetadataOptions.AffectsRender
                    , new PropertyChangedCallback(updateLinkedText)));

        public string LinkedTextLinkTextStyleName
        {
            get { return (string)GetValue(LinkedTextLinkTextStyleNameProperty); }
            set { this.SetValue(LinkedTextLinkTextStyleNameProperty, value); }
        }
        /// <summary>
        /// One change callback is shared by all four properties, so changing a style name rebuilds
        /// the content just as changing the text does.
        /// </summary>
        private static void updateLinkedText(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            var self = d as RxTextBlock;
            if (self != null)
            {
                self.OnLinkedTextChanged();
            }
        }
        protected virtual void OnLinkedTextChanged()
        {
            var src = LinkedText;
            // Clearing before the empty check means setting LinkedText to null or empty removes
            // all earlier content.
            Inlines.Clear();
            if(string.IsNullOrEmpty(src))
            {
                return;
            }
            // Per-rebuild caches for getStyle, one per style role; they start null, so every
            // rebuild looks the resources up again, and at most once per role.
            object forText = null;
            object forLink = null;
            object forLinkText = null;
            foreach(var token in parseLinkTexts(src))
            {
                if(!token.IsLink)
                {
                    var r = new Run(token.Text);
                    var style = getStyle(LinkedTextTextStyleNameProperty, typeof(Run), ref forText);
                    if(style!=null)
                    {
                        r.Style = style;
                    }

                    Inlines.Add(r);
                    continue;
                }
                var attributes = parseAttributes(token.Attr);
                var text = new Run(token.Text);
                var linkText = getStyle(LinkedTextLinkTextStyleNameProperty, typeof(Run), ref forLinkText);
                if (linkText == null)
                {
                    // Link text falls back to the plain-text style and shares its cache, forText.
                    linkText = getStyle(LinkedTextTextStyleNameProperty, typeof(Run), ref forText);
                }
                if (linkText != null)
                {
                    text.Style = linkText;
                }
                var link = new Hyperlink(text);
                string href = null;
                // Keys compare without case because parseAttributes builds its dictionary with
                // OrdinalIgnoreCase; only href is accepted, and any other attribute aborts the
                // whole rebuild.
                foreach (var key in attributes.Keys)
                {
                    var lkey = key.ToLowerInvariant();
                    if(lkey=="href")
                    {
                        var href2 = attributes[key];
                        if(!href2.StartsWith(CommandPrefix, StringComparison.OrdinalIgnoreCase))
                        {
                            throw new ArgumentException("href value should be command:...");
                        }
                        // The part after the prefix becomes the binding path, e.g.
                        // "command:OpenCmd" gives "OpenCmd"; the prefix test ignores case, so
                        // "COMMAND:OpenCmd" passes too.
                        href = (href2.Substring(CommandPrefix.Length)).TrimToNull();
                    }
                    else
                    {
                        throw new ArgumentException("Unsupported attribute=" + key);
                    }
                }
                // A tag with no attributes, such as "<a>x</a>", reaches this point with an empty
                // dictionary and throws.
                if(href==null)
                {
                    throw new ArgumentException("no href attribute.");
                }
                // The binding has a path and no source, so it resolves against the hyperlink's
                // inherited DataContext.
                var binding = new Binding(href);
                BindingOperations.SetBinding(link,Hyperlink.CommandProperty,binding);
                var linkStyle = getStyle(LinkedTextLinkStyleNameProperty, typeof(Hyperlink), ref forLink);
                if (linkStyle != null)
                {
                    link.Style = linkStyle;
                }
                Inlines.Add(link);
            }
        }
        /// <summary>
        /// Resolves the style for one role and caches the outcome in cur. A non-empty name must
        /// resolve or ArgumentException is thrown; an empty name looks up an implicit style keyed
        /// by type, and a miss is cached as DBNull.Value so later calls skip the lookup and return
        /// null through the as cast, as does a found resource that is not a Style.
        /// </summary>
        private Style getStyle(DependencyProperty prop, Type type, ref object cur)
        {
            if (cur == null)
            {
                var name = (string)GetValue(prop);
                if (!string.IsNullOrEmpty(name))
                {
                    cur = TryFindResource(name);
                    if (cur == null)
                    {
                        throw new ArgumentException("Can not find style(" + name + ") of " + prop.Name);
                    }
                }
                else
                {
                    cur = TryFindResource(type);
                    if (cur == null) cur = DBNull.Value;
                }
            }
            return cur as Style;
        }
        /// <summary>
        /// One piece of LinkedText; Attr is null for plain text and holds the raw attribute text of
        /// the tag for a link, even when that text is empty.
        /// </summary>
        class Token
        {
            public string Text;
            public string Attr;
            public Token(string text, string attr)
            {
                Text = text;
                Attr = attr;
            }
            public bool IsLink 
            {
                get { return Attr != null; }
            }
            public override string ToString()
            {
                return Text;
            }
        }
        /// <summary>
        /// Scans from pos for the next anchor tag, emitting the text before it and then the tag as
        /// a link token. E.g. "a&lt;a href='command:X'&gt;b&lt;/a&gt;" yields "a", a link "b" with
        /// attr " href='command:X'", and a final empty plain token, since the tail after the last
        /// tag is always added.
        /// </summary>
        private static IList<Token> parseLinkTexts(string s)
        {
            var result = new List<Token>();
            int pos = 0;
            for (; ; )
            {
                var a = RegexA.Match(s, pos);
                if (!a.Success)
                {
                    result.Add(new Token(s.Substring(pos), null));
                    break;
                }
                if(a.Index>pos)
                {
                    result.Add(new Token(s.Substring(pos, a.Index - pos), null));
                }
                var grp = a.Groups["attr"];
                if(grp==null || !grp.Success)
                {
                    throw new ArgumentException("a tag without attributes." + s);
                }
                string attr = grp.Value;
                grp = a.Groups["text"];
                if (grp == null || !grp.Success)
                {
                    throw new ArgumentException("a tag without text." + s);
                }
                result.Add(new Token(grp.Value, attr));
                pos = a.Index + a.Length;
            }
            return result;
        }
        /// <summary>
        /// Link text may not contain &lt; or &gt;, so markup nested inside an anchor does not match
        /// and stays in the output as literal text; matching ignores case, so &lt;A&gt; works as
        /// well.
        /// </summary>
        public static readonly Regex RegexA = new Regex(@"<a(?<attr>[^>]*)>(?<text>[^><]*)</a>"
                    , RegexOptions.IgnoreCase | RegexOptions.Compiled | RegexOptions.CultureInvariant);
        /// <summary>
        /// Accepts name="value" or name='value' with optional spaces around =; the two forms fill
        /// separate groups, which tryAddAttribute reads in turn.
        /// </summary>
        public static readonly Regex RegexAttributes = new Regex(@"(((?<name1>\w+)\s*=\s*\""(?<value1>[^""]*)\"")|((?<name2>\w+)\s*=\s*\'(?<value2>[^']*)\'))"
                    , RegexOptions.IgnoreCase | RegexOptions.Compiled | RegexOptions.CultureInvariant);
        private const string CommandPrefix = "command:";

        /// <summary>
        /// parse attributes of a tag
        /// </summary>
        /// <param name="s"></param>
        /// <returns></returns>
        private static IDictionary<string, string> parseAttributes(string s)
        {
            // Matches are searched forward from pos, so text between attributes that fits neither
            // form, such as a bare word, is skipped without error.
            var result = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            int pos = 0;
            for (; ; )
            {
                var m = RegexAttributes.Match(s, pos);
                if (!m.Success)
                {
                    break;
                }
                if (!tryAddAttribute(result, m, "name1","value1") 
                    && !tryAddAttribute(result, m, "name2","value2"))
                {
                    throw new ArgumentException("Invalid attributes[" + m.ToString() + "]");
                }
                pos = m.Index + m.Length;
            }
            return result;
        }
        /// <summary>
        /// Returns false when this form's name group took no part in the match, so the caller tries
        /// the other quote form; a repeated name, compared without case, throws.
        /// </summary>
        private static bool tryAddAttribute(IDictionary<string, string> toAdd, Match m, string nameKey, string valueKey)
        {
            var grp = m.Groups[nameKey];
            string name;
            if (grp == null || !grp.Success)
            {
                return false;
            }
            name = grp.Value;
            if (toAdd.ContainsKey(name))
            {
                throw new ArgumentException("duplicated attributes " + name);
            }
            grp = m.Groups[valueKey];
            if (grp != null && grp.Success)
            {
                toAdd[name] = grp.Value;
            }
            return true;
        }

        #endregion
    }

}
