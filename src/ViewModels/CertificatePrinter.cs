/*
 * Asks the user for a printer, then builds a centred FlowDocument sized to the printable area,
 * stacks fixed and record-derived lines built by Line, and prints it as one job; cancelling the
 * dialog prints nothing.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Media;
using BBTT.Models;

namespace BBTT.ViewModels;

/// <summary>Prints a simple course-completion certificate using WPF's print dialog.</summary>
public static class CertificatePrinter
{
    public static void Print(CertificateRecord c, string student)
    {
        var dlg = new PrintDialog();
        // ShowDialog returns a nullable bool, so only an explicit true continues; cancel or close
        // returns here.
        if (dlg.ShowDialog() != true) return;

        // ColumnWidth is set to the full printable width so the FlowDocument lays out as a single
        // column and is not split into several narrow ones.
        var doc = new FlowDocument
        {
            PageWidth = dlg.PrintableAreaWidth,
            PageHeight = dlg.PrintableAreaHeight,
            ColumnWidth = dlg.PrintableAreaWidth,
            PagePadding = new Thickness(72),
            FontFamily = new FontFamily("Georgia"),
            TextAlignment = TextAlignment.Center,
            Foreground = Brushes.Black,
            Background = Brushes.White
        };

        doc.Blocks.Add(Line("Better Biomed Tech Trainer", 20, FontWeights.Normal, 40));
        doc.Blocks.Add(Line("Certificate of Training Completion", 34, FontWeights.Bold, 30));
        doc.Blocks.Add(Line("This certifies that", 16, FontWeights.Normal, 40));
        doc.Blocks.Add(Line(student, 32, FontWeights.Bold, 16));
        doc.Blocks.Add(Line("has successfully completed the competency assessment", 16, FontWeights.Normal, 24));
        doc.Blocks.Add(Line(c.Name, 24, FontWeights.SemiBold, 12));
        // The UTC timestamp is converted to local time before formatting, so the printed date
        // follows the machine's time zone.
        doc.Blocks.Add(Line($"Score: {c.Percent}%     Date: {c.Utc.ToLocalTime():MMMM d, yyyy}", 14, FontWeights.Normal, 30));
        doc.Blocks.Add(Line("This is an internal training completion certificate. It is not an accredited professional certification.",
            10, FontWeights.Normal, 80));

        // The cast is needed because FlowDocument exposes its paginator only through the
        // IDocumentPaginatorSource interface.
        dlg.PrintDocument(((IDocumentPaginatorSource)doc).DocumentPaginator, "Certificate – " + c.Name);
    }

    /// <summary>
    /// Each line is its own Paragraph; top sets only the space above it, so the gaps between lines
    /// come from the next line's argument.
    /// </summary>
    internal static Paragraph Line(string text, double size, FontWeight w, double top = 12)
        => new(new Run(text)) { FontSize = size, FontWeight = w, Margin = new Thickness(0, top, 0, 0) };
}
