/*
 * Migrates data folders left under an older company and product name into the current layout, once
 * per install, guarded by a PlayerPrefs key. Old paths are built from two levels above
 * Application.persistentDataPath plus the old company folder name. Subfolders of the old common
 * cache move into the application's common folder, then the old cache and the old product folder
 * are deleted. Failures are written to the console, and the key is still set, so the attempt is
 * not retried.
 */
using System;
using System.IO;
using XR;

namespace Rebranding
{
    public class RebrandingManager
    {
        /// <summary>
        /// Only the key's presence marks the attempt as done; the stored value is never read.
        /// </summary>
        private const string REBRANDING_ATTEMPT_PREF_STRING = "SpinFireRebrandingOccurred";
        
        private const string OLD_COMPANY_NAME = "Solrelia Solutions";
        private const string OLD_PRODUCT_NAME = "DaltaRia for Desktop";
        private const string NEW_PRODUCT_NAME = "SpinFire XR - Desktop";

        /// <summary>
        /// Cache for the lazily built path; empty means not yet built.
        /// </summary>
        private static string _oldCompanyProductPath = "";

        public static string OLD_COMPANY_PRODUCT_PATH
        {
            get
            {
                if (string.IsNullOrEmpty(_oldCompanyProductPath))
                {
                    // Goes two directory levels above persistentDataPath, then into the old
                    // company folder.
                    _oldCompanyProductPath = Path.Combine(Directory.GetParent(Directory.GetParent(UnityEngine.Application.persistentDataPath).FullName).FullName, OLD_COMPANY_NAME);
                }
                return _oldCompanyProductPath;
            }
        }

        public static string OLD_COMMON_CACHE_NAME
        {
            get {
                return "DaltaRia Common";
            }
        }

        public static string OLD_COMMON_CACHE_PATH
        {
            get {
                return Path.Combine(OLD_COMPANY_PRODUCT_PATH, OLD_COMMON_CACHE_NAME);
            }
        }

        public void AttemptRebranding()
        {
            if (!UnityEngine.PlayerPrefs.HasKey(REBRANDING_ATTEMPT_PREF_STRING))
            {
                String parentPath = Directory.GetParent(UnityEngine.Application.persistentDataPath).FullName;
                
                try
                {
                    ConvertCommonFolder(parentPath);
                    RemoveOldAppFolder();
                }
                catch (Exception e)
                {
                    Console.WriteLine();
                    Console.WriteLine("------------------------------------------------------------");
                    Console.WriteLine("Contoso Desktop Application Version {0}", UnityEngine.Application.version);
                    Console.WriteLine();
                    Console.WriteLine("Exception thrown by AttemptRebranding");
                    Console.WriteLine(e.Message);
                    Console.WriteLine();
                    Console.WriteLine("------------------------------------------------------------");
                    Console.WriteLine();   
                }
                            
                // Set after the try/catch so that a failed attempt is not repeated.
                UnityEngine.PlayerPrefs.SetInt(REBRANDING_ATTEMPT_PREF_STRING, 0);
            }
        }


        private void ConvertCommonFolder(string persistentDataPath)
        {
            if (Directory.Exists(OLD_COMMON_CACHE_PATH))
            {
                //Create the new common cache directory if it does not exist yet
                if (!Directory.Exists(ApplicationManager.XR_COMMON_FOLDER_PATH))
                {
                    Directory.CreateDirectory(ApplicationManager.XR_COMMON_FOLDER_PATH);
                }
                
                //Transfer all old tool scripts to the new common folder.
                foreach (String dir in Directory.GetDirectories(OLD_COMMON_CACHE_PATH))
                {
                    string folderName = Path.GetFileName(dir);
                    // The Scenes subfolder is not moved and goes with the recursive delete below.
                    if(folderName == "Scenes")
                    {
                        continue;
                    }

                    string commonFolderDir = Path.Combine(ApplicationManager.XR_COMMON_FOLDER_PATH, folderName);
                    // A folder whose name already exists in the new location is not merged and is
                    // lost in the delete below.
                    if (!Directory.Exists(commonFolderDir))
                    {
                        Directory.Move(dir, commonFolderDir);
                    }                    
                }

                // Recursively removes the old cache, including every subfolder that was not moved.
                Directory.Delete(OLD_COMMON_CACHE_PATH, true);
            }
            
        }

        //Remove the original product name cache folder
        private void RemoveOldAppFolder()
        {
            string oldProductPath = Path.Combine(OLD_COMPANY_PRODUCT_PATH, OLD_PRODUCT_NAME);

            if (Directory.Exists(oldProductPath))
            {
                try
                {
                    Directory.Delete(oldProductPath, true);
                }
                catch (Exception e)
                {
                    // Rethrown with context and caught by AttemptRebranding, which also skips
                    // nothing else since this runs last.
                    throw new Exception("Failed to delete old ProductName folder: " + e.Message);
                }
            }
        }

        private void ConvertAppFolder(string persistentDataPath)
        {
            String oldAppPath = Path.Combine(OLD_COMPANY_PRODUCT_PATH, OLD_PRODUCT_NAME);
            String newAppPath = Path.Combine(persistentDataPath, NEW_PRODUCT_NAME);
            
            if (Directory.Exists(oldAppPath))
            {
                // Any existing destination is deleted first, because Directory.Move throws when
                // the destination exists.
                if (Directory.Exists(newAppPath))
                    Directory.Delete(newAppPath, true);

                Directory.Move(oldAppPath, newAppPath);
            }
        }
    }
}
