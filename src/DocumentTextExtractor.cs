/*
 * Reads the text of one file by its extension: plain text files as they are, PDF through PdfPig,
 * and the Office Open XML formats from the text elements of their XML parts. Other types have no
 * text and are found by name and path. A file that can't be read throws, and the caller records
 * the error.
 */
using System.IO.Compression;
using System.Text;
using System.Text.RegularExpressions;
using System.Xml.Linq;
using UglyToad.PdfPig;

namespace Seeker;

public sealed class DocumentTextExtractor
{
    private const int SummaryLength = 200;

    public ExtractionResult Extract(string path)
    {
        var text = Path.GetExtension(path).ToLowerInvariant() switch
        {
            // ReadAllText reads UTF-8 and honours a byte order mark.
            ".txt" or ".csv" or ".tsv" or ".md" or ".log" or ".json" or ".xml" => File.ReadAllText(path),
            ".pdf" => ReadPdf(path),
            ".docx" => ReadOpenXml(path, @"^word/document\.xml$"),
            ".xlsx" => ReadOpenXml(path, @"^xl/(?:sharedStrings|worksheets/[^/]+)\.xml$"),
            ".pptx" => ReadOpenXml(path, @"^ppt/slides/slide\d+\.xml$"),
            _ => null
        };
        if (text is null) return new("", "本文抽出の対象外の形式です。ファイル名・パスから検索できます。", "ファイル名のみ");
        text = text.Trim();
        if (text.Length == 0) return new("", "本文テキストがありません。ファイル名・パスから検索できます。", "ファイル名のみ");
        var summary = Regex.Replace(text.Length > SummaryLength ? text[..SummaryLength] + "…" : text, @"\s+", " ");
        return new(text, summary, "抽出済み");
    }

    private static string ReadPdf(string path)
    {
        using var document = PdfDocument.Open(path);
        return string.Join("\n", document.GetPages().Select(page => page.Text));
    }

    /// <summary>
    /// Joins the text elements (w:t, a:t, t) of the matching parts, one line per paragraph or
    /// string item; phonetic readings (rPh) in a workbook are left out.
    /// </summary>
    private static string ReadOpenXml(string path, string partPattern)
    {
        var text = new StringBuilder();
        using var zip = ZipFile.OpenRead(path);
        foreach (var entry in zip.Entries.Where(e => Regex.IsMatch(e.FullName, partPattern)))
        {
            using var stream = entry.Open();
            XElement? block = null;
            foreach (var t in XDocument.Load(stream).Descendants()
                         .Where(e => e.Name.LocalName == "t" && e.Parent?.Name.LocalName != "rPh"))
            {
                var paragraph = t.Ancestors().FirstOrDefault(a => a.Name.LocalName is "p" or "si" or "is");
                if (paragraph != block && text.Length > 0) text.Append('\n');
                block = paragraph;
                text.Append(t.Value);
            }
        }
        return text.ToString();
    }
}
