using Paroxe.PdfRenderer;
using TMPro;
using UnityEngine;

/// <summary>
/// Class to handle loading a PDf document file int the viewer
/// </summary>
public class PDFViewerManager : MonoBehaviour
{
    [SerializeField] private PDFViewer pdfRenderer;
    [SerializeField] private TextMeshProUGUI titleText;
    /// <summary>
    /// Loads a PDF file and sets it to appear in the panel
    /// </summary>
    /// <param name="document"></param>
    /// <param name="documentName"></param>
    public void LoadPDFDocument(string document, string documentName)
    {
        // Backslashes are changed to forward slashes before the path is handed to the PDF viewer.
        document = document.Replace('\\', '/'); 
        pdfRenderer.FilePath = document;
        pdfRenderer.gameObject.SetActive(true);
        titleText.text = documentName;
        GetComponent<BasePanelBehaviour>().DisplayName = documentName;
    }
}
