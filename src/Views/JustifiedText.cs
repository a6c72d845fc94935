using System.Globalization;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Media;

namespace IxdeLor.Views;

/// <summary>
/// Gives a <see cref="TextBlock"/> full justification. Every line of its Text
/// except the last is widened to the width of the widest line, using equal gaps
/// between its words. WPF only supports Left/Center/Right, so lines are
/// stretched here by measurement.
///
/// Newlines in the block's Text are line breaks, and empty lines are kept. Call
/// Apply once the block has its final Text, FontSize, FontWeight, and FontFamily.
/// </summary>
internal static class JustifiedText
{
    /// <summary>
    /// Whether <paramref name="line"/> should be stretched: every line except
    /// the last, and only when it has two or more words.
    /// </summary>
    internal static bool Spreads(string line, int index, int count) =>
        index < count - 1 && Words(line).Length > 1;

    /// <summary>
    /// The words of a line, split on spaces with empty entries dropped.
    /// </summary>
    internal static string[] Words(string line) =>
        line.Split(' ', System.StringSplitOptions.RemoveEmptyEntries);

    /// <summary>
    /// The spread-space width: <paramref name="width"/> minus the words' natural
    /// widths, split over the gaps. Zero if the words already fill the line.
    /// </summary>
    internal static double Gap(double[] wordWidths, double width) =>
        wordWidths.Length < 2
            ? 0
            : System.Math.Max(0, (width - wordWidths.Sum()) / (wordWidths.Length - 1));

    /// <summary>The text's lines, handling \r\n, \n, and \r line endings.</summary>
    internal static string[] Lines(string text) =>
        (text ?? "").Replace("\r\n", "\n").Replace('\r', '\n').Split('\n');

    /// <summary>
    /// Rebuilds the block's Inlines so each line but the last is spread wider,
    /// by equal gaps between its words, to the width of the widest line.
    ///
    /// A spread line is its words as Runs with a zero-height spacer as wide as
    /// the gap between each pair; other lines are kept as one whole Run.
    /// </summary>
    internal static void Apply(TextBlock block)
    {
        // A null Text becomes one empty line, so it returns early like any single line.
        var paragraphs = Lines(block.Text);
        // A single line has nothing to be justified against.
        if (paragraphs.Length < 2) return;

        // Measuring uses the block's own family, style, weight and size, so measured widths match
        // the rendered Runs and the gaps fill each line exactly.
        var typeface = new Typeface(
            block.FontFamily, block.FontStyle, block.FontWeight, FontStretches.Normal);
        // Trailing spaces count toward a line's width, so a line ending in spaces can become the
        // widest and set the target width.
        double Width(string s) => new FormattedText(
                s, CultureInfo.CurrentUICulture, FlowDirection.LeftToRight,
                typeface, block.FontSize, Brushes.Black, 1.0)
            .WidthIncludingTrailingWhitespace;
        // The widest line sets the width every spread line is stretched to.
        var wrapWidth = paragraphs.Max(Width);

        // Inlines, not Text, carry the justification - and Text and Inlines never
        // mix, so the lines move into the collection in one pass.
        block.Text = null;
        block.Inlines.Clear();
        // Spread lines already fill the full width, so left alignment only places the last line
        // and any unspread lines at the same left edge.
        block.TextAlignment = TextAlignment.Left;
        for (var i = 0; i < paragraphs.Length; i++)
        {
            // Leading, trailing and repeated spaces in a spread line are dropped, because only the
            // words are kept and the spacers replace every space.
            if (Spreads(paragraphs[i], i, paragraphs.Length))
            {
                var words = Words(paragraphs[i]);
                // Words are measured without their spaces. For example, a width of 200 and word
                // widths 40, 50 and 30 give a gap of (200 - 120) / 2 = 40.
                var gap = Gap(words.Select(Width).ToArray(), wrapWidth);
                for (var w = 0; w < words.Length; w++)
                {
                    block.Inlines.Add(new Run(words[w]));
                    if (w < words.Length - 1)
                        // A zero-height spacer as wide as the gap, on the baseline,
                        // so the line's height is unchanged.
                        block.Inlines.Add(new InlineUIContainer(
                            new Border { Width = gap, Height = 0 })
                        {
                            BaselineAlignment = global::System.Windows.BaselineAlignment.Baseline
                        });
                }
            }
            else
            {
                block.Inlines.Add(new Run(paragraphs[i]));
            }
            // No break after the last line, so no extra empty line is added. An empty line in the
            // middle is an empty Run plus a break, which keeps it.
            if (i < paragraphs.Length - 1) block.Inlines.Add(new LineBreak());
        }
    }
}
