/*
 * Checks the PDF selector against a fake web service. A canned server listing fills the selector's
 * dropdown. Loading the chosen entry downloads its bytes into the file cache and opens a viewer
 * panel, which hands the file path to a renderer that reports a load error because no PDF library
 * is present. BuildSelector wires every private field by reflection and must run before any
 * Refresh or LoadDocument call. The second test covers an empty listing and a listed name whose
 * path leads out of the cache folder.
 */
using System;
using System.IO;
using System.Linq;
using System.Text;
using Paroxe.PdfRenderer;
using TMPro;
using UnityEngine;
using UnityEngine.UI;
using XR.External;
using XR.General;
using Xunit;

namespace XR.Tests.Tools
{
    /// <summary>Listing the documents of the server and opening a PDF (the PDF renderer loads nothing here).</summary>
    public class PdfTests : ToolPanelsTest
    {
        /// <summary>
        /// Static, so both tests share one id; it routes the download request and later picks that
        /// request out of the service log.
        /// </summary>
        static readonly Guid ManualId = Guid.NewGuid();
        /// <summary>
        /// A tiny PDF-shaped payload; its length goes into the listing's FileSize, and the cached
        /// file is compared to it byte for byte.
        /// </summary>
        static readonly byte[] ManualBytes = Encoding.ASCII.GetBytes("%PDF-1.4\n1 0 obj << /Type /Catalog >> endobj\n%%EOF\n");

        /// <summary>
        /// Builds the server's XML: one NonProcFiles element per tuple, with folder, folder id and
        /// date fixed. Called with no tuples, it yields an empty ArrayOfNonProcFiles element.
        /// </summary>
        static string Listing(params (Guid id, string name, string type, long size)[] files) =>
            "<ArrayOfNonProcFiles>" + string.Concat(files.Select(f =>
                $"<NonProcFiles><Id>{f.id}</Id><Name>{f.name}</Name><Type>{f.type}</Type><FileSize>{f.size}</FileSize>" +
                $"<Folder>Docs</Folder><FolderId>{Guid.Empty}</FolderId><ModifiedDate>2024-05-01T10:00:00</ModifiedDate></NonProcFiles>")) +
            "</ArrayOfNonProcFiles>";

        PDFSelector _selector;
        TMP_Dropdown _dropdown;
        Button _load;
        /// <summary>
        /// The Documents child; the tests read its active state to see whether the selector shows
        /// its document controls.
        /// </summary>
        GameObject _container;

        /// <summary>
        /// The shared scene pieces come first; then a viewer panel with its manager and an inactive
        /// renderer child serves as the selector's viewer prefab. The selector is activated only
        /// after all four fields are set, and one frame lets it start.
        /// </summary>
        void BuildSelector(FakeWebService service)
        {
            MainCamera();
            Menu();
            Panels();
            UseWebService(service);
            FileCache();

            var viewer = MakeUi<PDFViewerPanelBehaviour>("PdfViewer");
            TitleBar(viewer);
            var manager = viewer.gameObject.AddComponent<PDFViewerManager>();
            var renderer = Ui.Child(viewer, "Renderer").AddComponent<PDFViewer>();
            // Starts inactive, so the later activeSelf check shows the opened viewer switched it
            // on.
            renderer.gameObject.SetActive(false);
            SetField(manager, "pdfRenderer", renderer);
            SetField(manager, "titleText", Ui.Text(viewer, "Title"));

            _selector = Make<PDFSelector>();
            _container = Ui.Child(_selector, "Documents");
            _dropdown = Ui.Child(_container, "Dropdown").AddComponent<TMP_Dropdown>();
            _load = Ui.Child(_container, "Load").AddComponent<Button>();
            SetField(_selector, "pdfViewerPrefab", viewer.gameObject);
            SetField(_selector, "_pdfContainer", _container);
            SetField(_selector, "documentDropdown", _dropdown);
            SetField(_selector, "loadDocumentButton", _load);
            _selector.gameObject.SetActive(true);
            FrameLoop.Step();
        }

        /// <summary>
        /// Filters on activeInHierarchy, so viewers that are not showing stay out of the count and
        /// the count follows opened documents.
        /// </summary>
        static PDFViewerManager[] OpenViewers() =>
            UnityEngine.Object.FindObjectsOfType<PDFViewerManager>().Where(v => v.gameObject.activeInHierarchy).ToArray();

        [Fact]
        public void TheServersPdfsAreListedAndOpeningOneDownloadsItIntoABlankViewer()
        {
            // Of the three entries, only Manual.pdf is expected in the dropdown, so the ScanData
            // file and Notes.PDF must be left out.
            using var service = new FakeWebService()
                .On("GET", "NonProc", r => FakeWebService.Response.Text(Listing(
                    (ManualId, "Manual.pdf", "Document", ManualBytes.Length),
                    (Guid.NewGuid(), "Hall.e57", "ScanData", 10),
                    (Guid.NewGuid(), "Notes.PDF", "Document", 10))))
                .On("GET", $"NonProc/{ManualId}", r => FakeWebService.Response.Bytes(ManualBytes));
            BuildSelector(service);

            _selector.Refresh();
            Assert.Equal(new[] { "Manual.pdf" }, _dropdown.options.Select(o => o.text));
            Assert.True(_container.activeSelf);
            Assert.True(_load.interactable);

            _selector.LoadDocument();
            // The download runs over frames; RunUntil keeps stepping until one viewer shows or its
            // limit of 5 runs out.
            Assert.True(RunUntil(() => OpenViewers().Length == 1, 5));
            var file = Path.Combine(Managers.Get<FileCacheManager>().CachePath, "Manual.pdf");
            Assert.Equal(ManualBytes, File.ReadAllBytes(file));

            var viewer = OpenViewers()[0];
            FrameLoop.Run(2);
            var panel = viewer.GetComponent<PDFViewerPanelBehaviour>();
            Assert.True(panel.IsShowing);
            Assert.Equal("Manual.pdf", panel.DisplayName);
            Assert.Equal("Manual.pdf", GetField<TMP_Text>(viewer, "titleText").text);
            // the renderer is given the downloaded file; with no PDF library it stays empty
            var renderer = GetField<PDFViewer>(viewer, "pdfRenderer");
            // The renderer's path uses forward slashes, so separators in the combined cache path
            // are normalised before comparing.
            Assert.Equal(file.Replace('\\', '/'), renderer.FilePath);
            Assert.True(renderer.gameObject.activeSelf);
            Assert.False(renderer.IsLoaded);
            Assert.StartsWith("No PDF renderer is available", renderer.LastLoadError);

            // opening it again uses the cached copy: a second viewer, no second download
            _selector.LoadDocument();
            Assert.True(RunUntil(() => OpenViewers().Length == 2, 5));
            // Assert.Single on the request log proves the file's id was fetched only once across
            // both loads.
            Assert.Single(service.Requests, r => r.Path == $"NonProc/{ManualId}");

            // closing a viewer removes it
            panel.ClosePanel();
            // The close takes effect after a frame.
            FrameLoop.Step();
            Assert.Single(OpenViewers());
        }

        [Fact]
        public void WithNoPdfsNothingCanBeOpenedAndANameOutsideTheCacheIsNeverFetched()
        {
            // The route's lambda captures this variable, so reassigning it below changes the next
            // Refresh's listing without rebuilding the service.
            string listing = Listing();
            using var service = new FakeWebService()
                .On("GET", "NonProc", r => FakeWebService.Response.Text(listing));
            BuildSelector(service);

            _selector.Refresh();
            Assert.Empty(_dropdown.options);
            Assert.False(_container.activeSelf);
            Assert.False(_load.interactable);

            var evil = Guid.NewGuid();
            // The name's parent-directory segments would resolve outside the cache. The entry
            // still enables the load button, yet the test expects no request for its id and no
            // viewer after five frames.
            listing = Listing((evil, "../../outside.pdf", "Document", 10));
            _selector.Refresh();
            Assert.True(_load.interactable);
            _selector.LoadDocument();
            FrameLoop.Run(5);
            Assert.DoesNotContain(service.Requests, r => r.Path == $"NonProc/{evil}");
            Assert.Empty(OpenViewers());
        }
    }
}
