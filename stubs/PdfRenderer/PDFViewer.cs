// Stand-in for the Paroxe PDF renderer asset (Paroxe.PdfRenderer.PDFViewer): the viewer keeps the file it is
// given and tries to load it when enabled; rendering PDF pages needs the asset's native PDF library, which is
// not here, so no document is ever loaded: IsLoaded stays false and OnDocumentLoadFailed is raised.
using System;
using UnityEngine;
using UnityEngine.EventSystems;

namespace Paroxe.PdfRenderer
{
    public class PDFViewer : UIBehaviour
    {
        public delegate void PDFViewerEventHandler(PDFViewer sender);

        [SerializeField] string m_FilePath = "";
        [SerializeField] bool m_LoadOnEnable = true;

        public event PDFViewerEventHandler OnDocumentLoadFailed;

        public string FilePath { get => m_FilePath; set => m_FilePath = value ?? ""; }
        public bool IsLoaded => false;
        public string LastLoadError { get; private set; } = "";

        protected override void OnEnable()
        {
            base.OnEnable();
            if (m_LoadOnEnable && !string.IsNullOrEmpty(m_FilePath)) LoadDocument();
        }

        /// <summary>Tries to load the file: a missing file or the absent PDF library makes the load fail.</summary>
        public void LoadDocument()
        {
            LastLoadError = !System.IO.File.Exists(m_FilePath)
                ? $"PDF file not found: {m_FilePath}"
                : $"No PDF renderer is available to open {m_FilePath}";
            Debug.LogWarning("PDFViewer: " + LastLoadError);
            OnDocumentLoadFailed?.Invoke(this);
        }
    }
}
