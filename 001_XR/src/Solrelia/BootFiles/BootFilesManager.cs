/*
 * Sets up boot-file handling for this program. A share-link file may be used only while the
 * panorama kiosk file is absent. The config file is looked up in the process's current working
 * directory. Client configuration applies two extra settings after the base class applies its own.
 */
using System;
using System.IO;
using UnityEngine;

namespace Solrelia.BootFiles
{
    public class BootFilesManager : BaseBootFilesManager
    {
        protected override bool CanUseShareLinkFile
        {
            get { return !File.Exists(PanoramaKioskManager.Instance.PanoramaKioskFile); }
        }

        protected override string ConfigFileLocation
        {
            get { return Directory.GetCurrentDirectory(); }
        }

        public override void SetPrefsWithClientConfigurationFile(ClientConfigurationFileData clientConfigurationFileData)
        {
            base.SetPrefsWithClientConfigurationFile(clientConfigurationFileData);

            // This runs whether or not the file gave a tooltip value, so an empty string is left
            // to the nullable parse and to ProcessNullableBoolConfig.
            NullableBool enableControllerTooltips = GetNullableBoolValueFromString(clientConfigurationFileData.EnableControllerTooltips);
            ProcessNullableBoolConfig(_userConfig.EnableControllerTooltips, enableControllerTooltips);

            // Pointer Smoothing
            if (clientConfigurationFileData.HasPointerSmoothingSetting)
            {
                // Enum.Parse is case-sensitive here, so the lowercased text matches only an enum
                // member whose name is all lowercase; any other text makes it throw
                // ArgumentException.
                string pointerSmoothingStringValue = clientConfigurationFileData.PointerSmoothing.ToLower();
                ApplicationManager.PointerSmoothingValue pointerSmoothingEnumValue =
                    (ApplicationManager.PointerSmoothingValue)Enum.Parse(typeof(ApplicationManager.PointerSmoothingValue), pointerSmoothingStringValue);
                int pointerSmoothingIntValue = _userConfig.ConvertPointerSmoothingEnumToInt(pointerSmoothingEnumValue);
                _userConfig.UpdateSettingsProperty(_userConfig.PointerSmoothing, pointerSmoothingIntValue);
            }
        }
    }
}
