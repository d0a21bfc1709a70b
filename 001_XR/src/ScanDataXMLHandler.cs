using System;
using System.Xml.Serialization;

/// <summary>
/// The list of unprocessed files (scan data, documents) the web service returns for "NonProc";
/// each repeated NonProcFiles element becomes one entry of NonProcFile. PDFSelector keeps the
/// entries whose Type is "Document".
/// </summary>
[XmlRoot("ArrayOfNonProcFiles")]
public class ScanDataXMLHandler
{
    [XmlElement("NonProcFiles")]
    public ScanDataXMLElement[] NonProcFile;
}

public class ScanDataXMLElement
{
    [XmlElement]
    public Guid Id;
    [XmlElement]
    public string Name;
    [XmlElement]
    public string Type;
    [XmlElement]
    public long FileSize;
    [XmlElement]
    public string Folder;
    [XmlElement]
    public Guid FolderId;
    [XmlElement]
    public DateTime ModifiedDate;
}
