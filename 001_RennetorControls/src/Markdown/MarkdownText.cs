/*
 * Renders a markdown string into a WPF TextBlock through the attached Text property. When the
 * property changes, the text is parsed with Markdig and the block tree is walked recursively into
 * a flat list of WPF inlines. Block-level structure is flattened into Runs, Spans and LineBreaks,
 * mostly with a blank line after each block. Simple paired HTML tags (b, strong, i, em, u) are
 * turned into styled spans, and br into a line break. Finally the trailing breaks are trimmed and
 * the inlines are appended in order.
 */
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Documents;
using System.Windows.Media;
using Markdig;
using Markdig.Syntax;
using Markdig.Syntax.Inlines;
using Block = Markdig.Syntax.Block;
using Inline = System.Windows.Documents.Inline;

namespace Rennetor.Controls.Markdown;

/// <summary>
/// Text content that supports markdown syntax.
/// </summary>
public static class MarkdownText
{
    /// <summary>
    /// Built once and shared by every TextBlock. Besides standard CommonMark, only the auto-link
    /// extension is enabled.
    /// </summary>
    private static readonly MarkdownPipeline Pipeline = new MarkdownPipelineBuilder()
        .UseAutoLinks()
        .Build();

    /// <summary>
    /// Assigned together with bold weight, for both the markdown ** syntax and the b/strong tags.
    /// </summary>
    private static readonly FontFamily BoldFontFamily = new("Segoe UI");

    /// <summary>
    /// Defaults to null, and OnTextChanged rebuilds the content on every change.
    /// </summary>
    public static readonly DependencyProperty TextProperty =
        DependencyProperty.RegisterAttached(
            "Text",
            typeof(string),
            typeof(MarkdownText),
            new FrameworkPropertyMetadata(null, OnTextChanged));

    public static string GetText(DependencyObject obj)
    {
        return (string)obj.GetValue(TextProperty);
    }

    public static void SetText(DependencyObject obj, string value)
    {
        obj.SetValue(TextProperty, value);
    }

    /// <summary>
    /// Only TextBlock targets are handled, and setting the property on anything else has no effect.
    /// Clearing happens before the null check, so setting null or whitespace leaves the TextBlock
    /// empty.
    /// </summary>
    private static void OnTextChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
    {
        if (d is not System.Windows.Controls.TextBlock textBlock)
        {
            return;
        }

        textBlock.Inlines.Clear();

        var markdown = e.NewValue as string;
        if (string.IsNullOrWhiteSpace(markdown))
        {
            return;
        }

        // Renders the whole document into a temporary list first, so the trailing breaks can be
        // trimmed before anything is added to the TextBlock.
        var document = global::Markdig.Markdown.Parse(markdown, Pipeline);
        var inlines = new List<Inline>();
        RenderBlocks(document, inlines, 0);
        TrimTrailingLineBreaks(inlines);

        foreach (var inline in inlines)
        {
            textBlock.Inlines.Add(inline);
        }
    }

    /// <summary>
    /// Each block appends two LineBreaks, so without this the last block would leave blank lines at
    /// the bottom.
    /// </summary>
    private static void TrimTrailingLineBreaks(List<Inline> inlines)
    {
        while (inlines.Count > 0 && inlines[^1] is LineBreak)
        {
            inlines.RemoveAt(inlines.Count - 1);
        }
    }

    private static void RenderBlocks(IEnumerable<Block> blocks, List<Inline> target, int listDepth)
    {
        foreach (var block in blocks)
        {
            // Case order matters. Heading, code and thematic-break blocks are all LeafBlocks, and
            // list and quote blocks are ContainerBlocks, so they must be matched before the
            // generic LeafBlock and ContainerBlock cases.
            switch (block)
            {
                case HeadingBlock heading:
                    // Size shrinks by 2 per level and bottoms out at 13. For example, level 1
                    // gives 13+3*2=19, level 3 gives 15, and level 4 and deeper give 13.
                    var headingSpan = new Span
                    {
                        FontWeight = FontWeights.Bold,
                        FontSize = 13 + (System.Math.Max(0, 4 - heading.Level) * 2)
                    };
                    foreach (var inline in RenderInlines(heading.Inline))
                    {
                        headingSpan.Inlines.Add(inline);
                    }

                    target.Add(headingSpan);
                    target.Add(new LineBreak());
                    target.Add(new LineBreak());
                    break;

                case ListBlock list:
                    // OrderedStart holds the number the list began with, so "3." starts counting
                    // at 3. An unordered list or an unparseable value falls back to 1.
                    var itemIndex = list.OrderedStart != null && int.TryParse(list.OrderedStart, out var startValue)
                        ? startValue
                        : 1;

                    foreach (var child in list)
                    {
                        if (child is ListItemBlock listItem)
                        {
                            // The prefix is indented by two spaces per nesting level. A
                            // second-level bullet becomes "  •  ".
                            var prefix = list.IsOrdered ? $"{itemIndex}. " : "•  ";
                            target.Add(new Run(new string(' ', listDepth * 2) + prefix));
                            // Item content is rendered with depth+1, so nested lists inside the
                            // item indent further. The item's paragraph adds its own trailing
                            // breaks.
                            RenderBlocks(listItem, target, listDepth + 1);
                            itemIndex++;
                        }
                    }
                    break;

                case QuoteBlock quote:
                    var quoteSpan = new Span
                    {
                        FontStyle = FontStyles.Italic,
                        Foreground = Brushes.LightGray
                    };
                    // Children go into a separate list so the quote's trailing breaks can be
                    // trimmed before wrapping. This keeps the italic gray span from ending in
                    // blank lines.
                    var quoteChildren = new List<Inline>();
                    RenderBlocks(quote, quoteChildren, listDepth);
                    TrimTrailingLineBreaks(quoteChildren);
                    foreach (var child in quoteChildren)
                    {
                        quoteSpan.Inlines.Add(child);
                    }

                    target.Add(quoteSpan);
                    target.Add(new LineBreak());
                    target.Add(new LineBreak());
                    break;

                case FencedCodeBlock or CodeBlock:
                    var code = (LeafBlock)block;
                    // Lines are joined with "\n" into a single monospace Run, skipping line
                    // entries whose slice has no text.
                    var text = string.Join("\n", code.Lines.Lines
                        .Where(l => l.Slice.Text != null)
                        .Select(l => l.ToString()));
                    target.Add(new Run(text) { FontFamily = new FontFamily("Consolas") });
                    target.Add(new LineBreak());
                    target.Add(new LineBreak());
                    break;

                case ThematicBreakBlock:
                    target.Add(new Run("───────────────"));
                    target.Add(new LineBreak());
                    target.Add(new LineBreak());
                    break;

                // Covers paragraphs and any other leaf not matched above. A leaf with no inline
                // content adds nothing, not even breaks.
                case LeafBlock leaf:
                    if (leaf.Inline != null)
                    {
                        RenderInlines(leaf.Inline, target);
                        target.Add(new LineBreak());
                        target.Add(new LineBreak());
                    }
                    break;

                // Unrecognized containers, including the document root's nested containers, are
                // flattened with the current list depth unchanged.
                case ContainerBlock container:
                    RenderBlocks(container, target, listDepth);
                    break;
            }
        }
    }

    /// <summary>
    /// Returns without output for a null container, since a leaf's Inline can be null. The HTML
    /// stack lets paired tags wrap the inlines between them: while a tag is open, output goes into
    /// that tag's child list instead of target.
    /// </summary>
    private static void RenderInlines(ContainerInline container, List<Inline> target)
    {
        if (container == null)
        {
            return;
        }

        var htmlStack = new List<(string tag, List<Inline> children)>();
        var currentTarget = target;

        foreach (var inline in container)
        {
            // Check for HTML tags first
            if (inline is HtmlInline htmlInline)
            {
                var tag = htmlInline.Tag.Trim();
                var isClosing = tag.StartsWith("</");
                // Reduces "<b>", "</B>", "<br/>" or "<em class=x>" to a bare lowercase name such
                // as "b", "br" or "em".
                var tagName = tag.TrimStart('<').TrimEnd('>', '/').TrimStart('/').Split(' ', '\t')[0].ToLowerInvariant();

                // Only these five tags open a scope. Any other opening tag is dropped while its
                // inner text still renders normally.
                if (!isClosing && tagName is "b" or "strong" or "i" or "em" or "u")
                {
                    // Opening HTML tag
                    htmlStack.Add((tagName, new List<Inline>()));
                    currentTarget = htmlStack[^1].children;
                }
                else if (isClosing && htmlStack.Count > 0 && htmlStack[^1].tag == tagName)
                {
                    // Closing HTML tag
                    var (_, children) = htmlStack[^1];
                    // A closing tag only counts when it matches the innermost open tag. A
                    // mismatched or stray closing tag is ignored, and its scope stays open.
                    htmlStack.RemoveAt(htmlStack.Count - 1);
                    currentTarget = htmlStack.Count > 0 ? htmlStack[^1].children : target;

                    var htmlSpan = new Span();
                    switch (tagName)
                    {
                        case "b" or "strong":
                            htmlSpan.FontWeight = FontWeights.Bold;
                            htmlSpan.FontFamily = BoldFontFamily;
                            break;
                        case "i" or "em":
                            htmlSpan.FontStyle = FontStyles.Italic;
                            break;
                        case "u":
                            htmlSpan.TextDecorations = TextDecorations.Underline;
                            break;
                    }
                    foreach (var child in children)
                    {
                        htmlSpan.Inlines.Add(child);
                    }
                    // The finished span goes to the enclosing scope, so nested tags such as
                    // <b><i>x</i></b> produce a bold span containing an italic span.
                    currentTarget.Add(htmlSpan);
                }
                else if (tagName == "br")
                {
                    // Matches both <br> and </br>, since this test ignores isClosing.
                    currentTarget.Add(new LineBreak());
                }
                continue;
            }

            // Default rendering for non-HTML inlines
            RenderInline(inline, currentTarget);
        }

        // Flush any unclosed tags
        foreach (var (_, children) in htmlStack)
        {
            // Content of a tag left open is added to target as plain, unstyled inlines. For
            // example, "<b>x" yields a plain Run "x". A span closed inside an unclosed outer tag
            // is flushed along with the outer tag's children.
            foreach (var child in children)
            {
                target.Add(child);
            }
        }
    }

    /// <summary>
    /// Convenience overload that returns a fresh list for callers that wrap the result in a Span or
    /// Hyperlink.
    /// </summary>
    private static List<Inline> RenderInlines(ContainerInline container)
    {
        var inlines = new List<Inline>();
        RenderInlines(container, inlines);
        return inlines;
    }

    private static void RenderInline(Markdig.Syntax.Inlines.Inline inline, List<Inline> target)
    {
        switch (inline)
        {
            case LiteralInline literal:
                target.Add(new Run(literal.Content.ToString()));
                break;

            case EmphasisInline emphasis:
                var emphasisSpan = new Span();
                // DelimiterCount is the number of marker characters, so **x** (2) becomes bold and
                // *x* (1) becomes italic.
                if (emphasis.DelimiterCount >= 2)
                {
                    emphasisSpan.FontWeight = FontWeights.Bold;
                    emphasisSpan.FontFamily = BoldFontFamily;
                }
                else
                {
                    emphasisSpan.FontStyle = FontStyles.Italic;
                }
                foreach (var child in RenderInlines(emphasis))
                {
                    emphasisSpan.Inlines.Add(child);
                }
                target.Add(emphasisSpan);
                break;

            case CodeInline code:
                // Inline code gets a monospace font on a translucent white background, with alpha
                // 0x40 of 0xFF.
                target.Add(new Run(code.Content)
                {
                    FontFamily = new FontFamily("Consolas"),
                    Background = new SolidColorBrush(System.Windows.Media.Color.FromArgb(0x40, 0xFF, 0xFF, 0xFF))
                });
                break;

            case LineBreakInline:
                target.Add(new LineBreak());
                break;

            case LinkInline link:
                // Image links only show their alt text
                if (link.IsImage)
                {
                    // For images, just include the children (alt text)
                    RenderInlines(link, target);
                    break;
                }

                // EmphasisInline and LinkInline are themselves ContainerInlines, so their cases
                // have to come before the generic ContainerInline case below.
                var hyperlink = new Hyperlink
                {
                    Foreground = new SolidColorBrush(System.Windows.Media.Color.FromRgb(0x7C, 0x5C, 0xFF))
                };
                foreach (var child in RenderInlines(link))
                {
                    hyperlink.Inlines.Add(child);
                }

                if (!string.IsNullOrWhiteSpace(link.Url))
                {
                    try
                    {
                        // A URL that System.Uri rejects leaves NavigateUri unset, but the link
                        // text still renders.
                        hyperlink.NavigateUri = new System.Uri(link.Url, System.UriKind.RelativeOrAbsolute);
                    }
                    catch
                    {
                    }

                    hyperlink.RequestNavigate += (_, args) =>
                    {
                        // Only http and https URIs are opened through the shell. Any other scheme
                        // is ignored.
                        if (args.Uri.Scheme == System.Uri.UriSchemeHttp || args.Uri.Scheme == System.Uri.UriSchemeHttps)
                        {
                            try
                            {
                                System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo(args.Uri.AbsoluteUri) { UseShellExecute = true });
                            }
                            catch
                            {
                            }
                        }
                        // Marked handled in every case, including when the launch fails or the
                        // scheme is skipped.
                        args.Handled = true;
                    };
                }

                target.Add(hyperlink);
                break;

            case ContainerInline containerInline:
                RenderInlines(containerInline, target);
                break;

            // Any other inline type is shown as the text of its ToString(), or an empty Run if
            // that returns null.
            default:
                // Fall back to plain text for unsupported inline types
                target.Add(new Run(inline.ToString() ?? ""));
                break;
        }
    }
}
