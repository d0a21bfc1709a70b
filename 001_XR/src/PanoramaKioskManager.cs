/*
 * Checks the shared XR folder for a panorama kiosk file when the component wakes. If the file is
 * there, it turns on panoramic kiosk mode in ApplicationManager and keeps the file's first line as
 * the package path, which other code reads through the public properties.
 */
using UnityEngine;
using System.IO;

public class PanoramaKioskManager : MonoBehaviour 
{
    public static PanoramaKioskManager Instance;

    private const string PANORAMA_KIOSK_FILE_NAME = "Panorama.ksk";

    private bool _panoramaKioskFileFound = false;
    private string _panoramaKioskFile;

    /// <summary>
    /// Reports whether the kiosk file was found; the setter lets other code change this without
    /// touching the file.
    /// </summary>
    public bool StartAsPanoramaKiosk
    {
        get 
        {
            return _panoramaKioskFileFound;
        }
        set
        {
            _panoramaKioskFileFound = value;
        }
    }
    public string PanoramaKioskFile
    {
        get 
        {
            return _panoramaKioskFile;
        }
    }

    /// <summary>
    /// The check runs in Awake, so the properties are filled once this component has woken.
    /// </summary>
    private void Awake()
    {
        Instance = this;
        GetKioskFileInCommonArea();
    }

    private void GetKioskFileInCommonArea()
    {
        // We will first check the common folder for a panorama kiosk file.
        if (File.Exists(Path.Combine(ApplicationManager.XR_COMMON_FOLDER_PATH, PANORAMA_KIOSK_FILE_NAME)))
        {
            ReadPanoramaKioskFile();
        }
    }

    private void ReadPanoramaKioskFile()
    {
        _panoramaKioskFileFound = true;
        ApplicationManager.Instance.IsInPanoramicKioskMode = true;

        // We are only looking for the path to the panorama package in this file.
        string[] panoramaKioskFile = File.ReadAllLines(Path.Combine(ApplicationManager.XR_COMMON_FOLDER_PATH, PANORAMA_KIOSK_FILE_NAME));
        // Only the first line is kept as the package path; any further lines are ignored.
        _panoramaKioskFile = panoramaKioskFile[0];
    }
}
