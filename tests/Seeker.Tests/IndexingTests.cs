/*
 * Runs IndexCoordinator over real files in a new temporary folder against a freshly created store:
 * each test writes files, adds the folder as a root, runs one or two passes through
 * TestData.RunPass, and then checks the published IndexProgress and what SearchStore finds.
 */
using UglyToad.PdfPig.Core;
using UglyToad.PdfPig.Fonts.Standard14Fonts;
using UglyToad.PdfPig.Writer;
using Xunit;

namespace Seeker.Tests;

public class IndexingTests
{
    /// <summary>
    /// xUnit builds a new instance for each test, so every test starts from a deleted database and
    /// its own empty folder.
    /// </summary>
    private readonly SearchStore _store = TestData.FreshStore();
    private readonly string _folder = TestData.NewFolder();

    private string[] Names(string query, string ext = "") =>
        _store.Search(query, ext, 1).Items.Select(hit => hit.Name).ToArray();

    [Fact]
    public void Pass_StoresTheTextOfEachTypeAndTheNamesOfOthers()
    {
        // The leading U+FEFF is written as the UTF-8 byte order mark, which ReadAllText consumes
        // rather than keeping in the text.
        TestData.Write(_folder, "memo.txt", "\uFEFFpump maintenance");
        var pdf = new PdfDocumentBuilder();
        pdf.AddPage(UglyToad.PdfPig.Content.PageSize.A4)
            .AddText("hydraulic manual", 12, new PdfPoint(50, 700), pdf.AddStandard14Font(Standard14Font.Helvetica));
        File.WriteAllBytes(Path.Combine(_folder, "manual.pdf"), pdf.Build());
        // The two runs sit in one w:p, so their text is joined without a break and the whole
        // phrase is found further down.
        TestData.WriteZip(Path.Combine(_folder, "spec.docx"), "word/document.xml",
            "<w:document xmlns:w='http://schemas.openxmlformats.org/wordprocessingml/2006/main'><w:body><w:p><w:r><w:t>配管の</w:t></w:r><w:r><w:t>設計基準</w:t></w:r></w:p></w:body></w:document>");
        // The t inside rPh is a phonetic reading, which ReadOpenXml leaves out, so the search for
        // reading stays empty.
        TestData.WriteZip(Path.Combine(_folder, "parts.xlsx"), "xl/sharedStrings.xml",
            "<sst xmlns='http://schemas.openxmlformats.org/spreadsheetml/2006/main'><si><t>flange</t><rPh><t>reading</t></rPh></si></sst>");
        TestData.WriteZip(Path.Combine(_folder, "talk.pptx"), "ppt/slides/slide1.xml",
            "<p:sld xmlns:p='http://schemas.openxmlformats.org/presentationml/2006/main' xmlns:a='http://schemas.openxmlformats.org/drawingml/2006/main'><a:p><a:r><a:t>gasket layout</a:t></a:r></a:p></p:sld>");
        // A few bytes that are never read: .png has no extractor, so the file is stored by name
        // and path alone.
        File.WriteAllBytes(Path.Combine(_folder, "photo.png"), [0x89, 0x50, 0x4E, 0x47]);
        TestData.Write(_folder, Path.Combine("sub", "notes.md"), "valve schedule");
        var root = _store.AddRoot(_folder);

        var progress = TestData.RunPass(new IndexCoordinator(_store));

        // Seven files in all, counting sub/notes.md; the .png file counts as indexed because
        // Extract returns a result for it rather than throwing.
        Assert.Equal(("完了", 7L, 7L, 0L), (progress.Phase, progress.Scanned, progress.Indexed, progress.Failed));
        Assert.Equal(new StoreStatistics(7, 6, 1, 1), _store.GetStatistics());
        Assert.Equal(new FolderRecord(root.Id, _folder, 7, true), _store.GetRoots().Single());
        Assert.Equal(["memo.txt"], Names("maintenance"));
        Assert.Equal(["manual.pdf"], Names("hydraulic"));
        Assert.Equal(["spec.docx"], Names("配管の設計基準"));
        Assert.Equal(["parts.xlsx"], Names("flange"));
        Assert.Empty(Names("reading"));
        Assert.Equal(["talk.pptx"], Names("gasket"));
        Assert.Equal(["notes.md"], Names("valve"));
        var photo = _store.Search("photo", "", 1).Items.Single();
        Assert.Equal(("ファイル名のみ", "ファイル名"), (photo.ExtractionStatus, photo.MatchLocation));
        // The extension argument restricts the hits to .pdf files.
        Assert.Equal(["manual.pdf"], Names("a", ".pdf"));
        Assert.Contains("pump maintenance", _store.Search("maintenance", "", 1).Items[0].Summary);
    }

    [Fact]
    public void NextPass_SkipsUnchangedFiles_ReindexesChangedOnes_AndRemovesGoneOnes()
    {
        TestData.Write(_folder, "keep.txt", "alpha");
        var changed = TestData.Write(_folder, "change.txt", "bravo");
        var gone = TestData.Write(_folder, "gone.txt", "charlie");
        _store.AddRoot(_folder);
        var worker = new IndexCoordinator(_store);
        TestData.RunPass(worker);

        // bravo is 5 characters and delta delta 11, so the stored size no longer matches even if
        // the write time has not moved, and the file is extracted again.
        File.WriteAllText(changed, "delta delta");
        File.Delete(gone);
        var progress = TestData.RunPass(worker);

        // Scanned covers only the files still on disk, keep.txt and change.txt; gone.txt appears
        // solely in Removed, through DeleteUnseen.
        Assert.Equal((2L, 1L, 1L, 1L), (progress.Scanned, progress.Skipped, progress.Indexed, progress.Removed));
        Assert.Equal(["change.txt"], Names("delta"));
        Assert.Empty(Names("bravo"));
        Assert.Empty(Names("charlie"));
        Assert.Equal(["keep.txt"], Names("alpha"));
    }

    [Fact]
    public void FileWhoseTextCannotBeExtracted_IsFailedButFoundByName()
    {
        // A .pdf name with no PDF content makes PdfPig throw; ScanRoot still saves the document,
        // with the error as its summary.
        TestData.Write(_folder, "broken.pdf", "not a pdf");
        TestData.Write(_folder, "fine.txt", "text");
        _store.AddRoot(_folder);

        var progress = TestData.RunPass(new IndexCoordinator(_store));

        // Failed rises but Indexed does not, because the exception comes before Indexed is raised.
        Assert.Equal(("完了（エラーあり）", 2L, 1L, 1L), (progress.Phase, progress.Scanned, progress.Indexed, progress.Failed));
        Assert.Contains("broken.pdf", progress.LastError);
        var hit = _store.Search("broken", "", 1).Items.Single();
        Assert.Equal("抽出エラー", hit.ExtractionStatus);
        Assert.StartsWith("本文を抽出できませんでした", hit.Summary);
    }

    [Fact]
    public void Cancel_StopsARunningPass_AndOnlyOnePassRunsAtATime()
    {
        // 3000 files over 30 subfolders keep the pass busy long enough for Cancel to arrive while
        // it still runs.
        for (var i = 0; i < 3000; i++) TestData.Write(_folder, $"d{i % 30}/f{i}.txt", "x");
        _store.AddRoot(_folder);
        var worker = new IndexCoordinator(_store);
        Assert.False(worker.Cancel());

        Assert.True(worker.Start());
        Assert.False(worker.Start());
        Assert.True(worker.Cancel());
        TestData.WaitUntil(() => !worker.IsRunning);

        Assert.Equal("キャンセルしました", worker.Snapshot().Phase);
        // The cancelled pass throws before DeleteUnseen and MarkIndexed, so the root stays
        // unindexed.
        Assert.False(_store.GetRoots().Single().Indexed);
    }
}
