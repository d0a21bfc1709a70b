using System;
using System.Xml.Serialization;

/// <summary>
/// The root name must match the document exactly, and each repeated _360ViewerFiles element becomes
/// one entry of NonProcFile.
/// </summary>
[XmlRoot("ArrayOf360ViewerFiles")]
public class PanoramicPackageXMLHandler
{
    [XmlElement("_360ViewerFiles")] //defaults to the name of field member also use xmlelement attribute fields to change name of element or move it around
    public PanoramicPackageXMLElement[] NonProcFile;
}

public class PanoramicPackageXMLElement
{
    [XmlElement]
    public Guid Id;
    [XmlElement]
    public string Name;
    [XmlElement]
    public long FileSize;
    [XmlElement]
    public string Folder;
    [XmlElement]
    public Guid FolderId;
    [XmlElement]
    public DateTime ModifiedDate;
}
