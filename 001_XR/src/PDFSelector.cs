using System.Collections;
using UnityEngine;
using System.IO;
using System.Collections.Generic;
using System.Threading.Tasks;
using System.Xml;
using System.Xml.Serialization;
using TMPro;
using UnityEngine.UI;
using XR.External;
using XR.General;
using XR.MultiUserClient;

/// <summary>
/// A class to control the UI for the PDF Selection
/// </summary>
public class PDFSelector : MonoBehaviour
{
    public static PDFSelector Instance { get; private set; }

    [SerializeField] private GameObject pdfViewerPrefab;
    [SerializeField] private GameObject _pdfContainer;
    [SerializeField] private TMP_Dropdown documentDropdown;
    [SerializeField] private Button loadDocumentButton;

    private List<CADFile> documentFiles = new List<CADFile>();

    private List<string> files = new List<string>();

    private Coroutine _monitorDocumentLoadCoroutine;

    /// <summary>
    /// Holds id, cache file path, expected size in bytes and display name for each pending load.
    /// </summary>
    private Queue<(System.Guid, string, long, string)> _documentsToLoad = new Queue<(System.Guid, string, long, string)>();

    private bool _downloadingDocument;

    /// <summary>
    /// Loads the currently selected document from the file cache / server
    /// </summary>
    public void LoadDocument()
    {
        //don't process if already working on loading a document
        if (_monitorDocumentLoadCoroutine is not null)
        {
            return;
        }
        
        //get the selected index
        int selection = documentDropdown.value;

        //call the re-use function
        var file = documentFiles[selection];
        string cachePath = Managers.Get<FileCacheManager>().CachePath;
        string filePath = Path.Combine(cachePath, file.Name);

        // Document names come from the server list, so a name containing folder parts could
        // otherwise escape the cache folder.
        if (!IsInsideFolder(cachePath, filePath))
        {
            Debug.LogWarningFormat("Document {0} does not resolve to a file in the cache folder", file.Name);
            return;
        }
        
        if (MultiUserManager.Instance != null && MultiUserManager.Instance.IsPresenter)
        {
            // Only the presenter broadcasts, and it does so before loading locally so other users
            // start at the same time.
            BaseNetworkClientMain.Instance.LocalUserBehaviour.LoadDocumentServerRpc(file.Id.ToString(), file.FileSize, file.Name);
        }

        _documentsToLoad.Enqueue((file.Id, filePath, file.FileSize, file.Name));
        
        if (_monitorDocumentLoadCoroutine is null)
        {
            _monitorDocumentLoadCoroutine= StartCoroutine(MonitorDocumentLoads());
        }
    }

    /// <summary>
    /// Entry point for loads requested by the presenter; unlike the local version it queues even
    /// when a load is already in progress.
    /// </summary>
    public void LoadDocument(string documentId, long filesize, string documentName)
    {
        //refresh the panel first
        Refresh();
        
        string cachePath = Managers.Get<FileCacheManager>().CachePath;
        string filePath = Path.Combine(cachePath, documentName);

        if (!IsInsideFolder(cachePath, filePath))
        {
            Debug.LogWarningFormat("Document {0} does not resolve to a file in the cache folder", documentName);
            return;
        }

        // Throws if documentId is not a valid Guid string.
        _documentsToLoad.Enqueue((new System.Guid(documentId), filePath, filesize, documentName));
        
        if (_monitorDocumentLoadCoroutine is null)
        {
            _monitorDocumentLoadCoroutine= StartCoroutine(MonitorDocumentLoads());
        }
    }

    /// <summary>
    /// Controls triggering the refresh function of the panel
    /// </summary>
    public void Refresh()
    {
        ProcessResult(FoundDocumentFiles());
    }
    
    /// <summary>
    /// Return the CAD files that were fetched from the API
    /// </summary>
    /// <returns></returns>
    private List<CADFile> FoundDocumentFiles()
    {
        //check for the file on the system
        try
        {
            //generate the cached path of the xml
            string listPath = Path.Combine(Managers.Get<FileCacheManager>().CachePath, "documentFiles.dat");

            //run the download function to force the local file to refresh
            Task task = Task.Run(() => WebClientManager.Instance.DownloadDocumentDataAsync(listPath));

            //wait for the download to complete
            task.Wait();
            
            //return the files found in the xml
            return GetXmlList(listPath);
        }
        catch
        {
            Debug.LogWarning("Failed to locate documentFiles.dat");
            // Null means the list could not be obtained, and ProcessResult then leaves the current
            // dropdown unchanged.
            return null;
        }
    }

    /// <summary>
    /// Turns the xml file into a list of files
    /// </summary>
    /// <param name="listPath"></param>
    /// <returns></returns>
    private List<CADFile> GetXmlList(string listPath)
    {
        List<CADFile> result = new List<CADFile>();

        var deserializer = new XmlSerializer(typeof(ScanDataXMLHandler));

        if (File.Exists(listPath))
        {
            FileStream filestream = new FileStream(listPath, FileMode.Open);

            XmlReaderSettings readerSettings = new XmlReaderSettings
            {
                DtdProcessing = DtdProcessing.Ignore,
                XmlResolver = null
            };

            ScanDataXMLHandler projectFiles;
            using (XmlReader reader = XmlReader.Create(filestream, readerSettings))
            {
                projectFiles = (ScanDataXMLHandler)deserializer.Deserialize(reader);
            }

            if (projectFiles.NonProcFile != null)
            {
                foreach (var file in projectFiles.NonProcFile)
                {
                    // Only Document entries with a lower case .pdf extension are listed; the match
                    // is case-sensitive.
                    if (file.Type == "Document" && file.Name.EndsWith(".pdf"))
                    {
                        result.Add(new CADFile()
                        {
                            FileSize = file.FileSize,
                            Id = file.Id,
                            Name = file.Name,
                            Folder = file.Folder,
                            Experiences = new Experience[]
                            {
                                new Experience()
                                {
                                    Type = file.Type
                                }
                            },
                            ModifiedDate = file.ModifiedDate
                        });
                    }
                }
            }
            
            filestream.Close();
        }
        
        return result;
    }

    /// <summary>
    /// Rebuilds the document files in the dropdown
    /// </summary>
    /// <param name="documents"></param>
    private void ProcessResult(List<CADFile> documents)
    {
        //don't process if no documents
        if (documents is null)
        {
            return;
        }

        // An empty list hides the container and disables loading, so documentFiles[selection] is
        // not reached with no entries.
        if (documents.Count == 0)
        {
            _pdfContainer.SetActive(false);
        }
        else
        {
            _pdfContainer.SetActive(true);
        }

        //set the new list
        documentFiles = documents;
        
        //clear the dropdown
        files.Clear();
        documentDropdown.ClearOptions();

        //validate the load button
        if (documents.Count == 0)
        {
            loadDocumentButton.interactable = false;
        }
        else
        {
            loadDocumentButton.interactable = true;
        }
        
        //add the files
        foreach (var cadFile in documents)
        {
            files.Add(cadFile.Name);
        }
        
        //add the data back
        documentDropdown.AddOptions(files);
    }

    private void Awake()
    {
        Instance = this;
    }

    /// <summary>
    /// Checks that a path resolves to a location within the given folder
    /// </summary>
    private static bool IsInsideFolder(string baseFolder, string path)
    {
        // A trailing separator is appended so a sibling folder sharing the cache folder's name as
        // a prefix does not pass the check.
        string fullBase = Path.GetFullPath(string.IsNullOrEmpty(baseFolder) ? "." : baseFolder)
            .TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar) + Path.DirectorySeparatorChar;
        string fullPath = Path.GetFullPath(path);
        // Ordinal comparison, so paths differing only in letter case fail the check.
        return fullPath.StartsWith(fullBase, System.StringComparison.Ordinal);
    }

    private IEnumerator MonitorDocumentLoads()
    {
        //run whilst we have documents to load
        while (_documentsToLoad.Count > 0)
        {
            //wait whilst another document is downloading
            while (_downloadingDocument)
            {
                yield return new WaitForSeconds(0.1f);
            }
            
            //get the next document
            var nextLoad = _documentsToLoad.Dequeue();
                
            var id = nextLoad.Item1;
            var filePath = nextLoad.Item2;
            var fileSize = nextLoad.Item3;
            var documentName = nextLoad.Item4;
            
            //check the file already exists
            if (File.Exists(filePath))
            {
                // A cached file is reused only when its byte length matches the size from the
                // server; any mismatch downloads it again.
                if (new FileInfo(filePath).Length == fileSize)
                {
                    PDFLoadFunction(filePath, documentName);
                }
                else
                {
                    //if it doesn't exist, start a task for it to download
                    _downloadingDocument = true;
                    var task = WebClientManager.Instance.DownloadDocumentFileAsync(id, filePath);

                    //wait until the task is completed
                    yield return new WaitUntil(() => task.IsCompleted);
                    
                    //load the PDF
                    PDFLoadFunction(filePath, documentName);
                }
            }
            else
            {
                //if it doesn't exist, start a task for it to download
                _downloadingDocument = true;
                var task = WebClientManager.Instance.DownloadDocumentFileAsync(id, filePath);

                //wait until the task is completed
                yield return new WaitUntil(() => task.IsCompleted);
                
                //load the PDF
                PDFLoadFunction(filePath, documentName);
            }
        }

        // Cleared when the queue empties so the next request starts a new coroutine.
        _monitorDocumentLoadCoroutine = null;
    }

    private void PDFLoadFunction(string filePath, string documentName)
    {
        if (!File.Exists(filePath))
        {
            // Released on this path too, otherwise the monitor would wait forever on the next
            // document.
            _downloadingDocument = false;
            return;
        }

        var document = Instantiate(pdfViewerPrefab);

        var manager = document.GetComponent<PDFViewerManager>();

        manager.LoadPDFDocument(filePath, documentName);
        
        
        document.GetComponent<BasePanelBehaviour>().SetPanelIsShowing(true);
        
        _downloadingDocument = false;
    }
}
