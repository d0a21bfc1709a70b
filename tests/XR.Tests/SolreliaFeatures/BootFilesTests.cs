/*
 * Checks that ClientConfiguration.xml and ShareLink.xml, written into a fresh "install" folder
 * under DataPath, are read and applied by the first access to BaseBootFilesManager.Instance. The
 * constructor makes that folder the current directory and Dispose restores the previous one. Each
 * test writes its files with WriteConfig and WriteShareLink before it reads Instance, because the
 * assertions show the files are read on that first access and not afterwards. Results are checked
 * through PlayerPrefs, ApplicationManager.Instance and the manager's share-link state.
 */
using System;
using System.IO;
using Solrelia.BootFiles;
using UnityEngine;
using Xunit;

namespace XR.Tests.SolreliaFeatures
{
    /// <summary>ClientConfiguration.xml and ShareLink.xml in the working folder are applied when the boot files manager is first used.</summary>
    public class BootFilesTests : EngineTest
    {
        /// <summary>
        /// This is read at field initialisation, before the constructor body changes the directory,
        /// so Dispose can put it back.
        /// </summary>
        readonly string _previousDirectory = Directory.GetCurrentDirectory();
        readonly string _workingFolder;

        public BootFilesTests()
        {
            _workingFolder = Path.Combine(DataPath, "install");
            Directory.CreateDirectory(_workingFolder);
            // The tests write the boot files only into this folder and then make it the current
            // directory, so the manager's lookup finds them here.
            Directory.SetCurrentDirectory(_workingFolder);
            // The StartUp scene holds the kiosk manager (no kiosk file here).
            Make<PanoramaKioskManager>().gameObject.SetActive(true);
        }

        public override void Dispose()
        {
            // This is restored before base.Dispose so that later tests do not run inside the
            // install folder.
            Directory.SetCurrentDirectory(_previousDirectory);
            base.Dispose();
        }

        /// <summary>
        /// The settings are an unescaped XML fragment placed inside the ClientConfiguration root,
        /// so each caller passes ready-made elements.
        /// </summary>
        void WriteConfig(string settings) => File.WriteAllText(Path.Combine(_workingFolder, "ClientConfiguration.xml"),
            "<?xml version=\"1.0\"?>\n<ClientConfiguration>" + settings + "</ClientConfiguration>");

        void WriteShareLink(string elements) => File.WriteAllText(Path.Combine(_workingFolder, "ShareLink.xml"),
            "<?xml version=\"1.0\"?>\n<Session>" + elements + "</Session>");

        [Fact]
        public void FirstUse_AppliesTheClientConfigurationAndOpensTheShareLinkSession()
        {
            // The values are given in mixed case ("True", "false") to show that they are stored
            // normalised as "True" and "False". The value "High" for PointerSmoothing becomes
            // index 3.
            WriteConfig("<RenderDoubleSided>True</RenderDoubleSided><UseTransitioning>false</UseTransitioning>" +
                        "<EnableControllerTooltips>false</EnableControllerTooltips><PointerSmoothing>High</PointerSmoothing>" +
                        "<PreDefinedURLsTitle>Plants</PreDefinedURLsTitle>" +
                        "<PreDefinedURLs><URL Name=\"https://plant-a.example\" Description=\"Plant A\" /></PreDefinedURLs>");
            WriteShareLink("<Server>https://plant-a.example</Server><Name>Line 3 review</Name><SavedModelId>42</SavedModelId><SavedExperienceName>Cell</SavedExperienceName>");

            var boot = BaseBootFilesManager.Instance;

            Assert.IsType<BootFilesManager>(boot);
            Assert.True(boot.ConfigFileFound);
            Assert.Equal("True", PlayerPrefs.GetString("DoubleSided"));
            Assert.Equal("False", PlayerPrefs.GetString("TransClip"));
            Assert.Equal("False", PlayerPrefs.GetString("ControllerTooltips"));
            // The default of -1 tells a missing key apart from a stored 0.
            Assert.Equal(3, PlayerPrefs.GetInt("PointerSmoothingSetting", -1));
            Assert.True(ApplicationManager.Instance.IsDoubleSided);
            Assert.False(ApplicationManager.Instance.IsTransitionMode);
            Assert.Equal(3, ApplicationManager.Instance.PointerSmoothingSettingIndex);
            Assert.Equal("Plants", ApplicationManager.Instance.PreDefinedURLsTitle);
            Assert.Equal("Plant A", Assert.Single(ApplicationManager.Instance.PreDefinedURLs).Description);

            Assert.True(boot.StartAsShareLink);
            var session = boot.SessionData.GetSavedSessionDataFromShareLink();
            // The creator comes out as "ShareLink" even though the file names no creator.
            Assert.Equal(("Line 3 review", "ShareLink", "42", "Cell"), (session.name, session.creator, session.savedModelId, session.savedExperienceName));

            // After the session is reported as opened, the share-link flag clears and
            // ShareLink.xml is deleted, so it is not opened again on the next start.
            boot.OnShareLinkSuccessfullyOpened();
            Assert.False(boot.StartAsShareLink);
            Assert.False(File.Exists(Path.Combine(_workingFolder, "ShareLink.xml")));
        }
    
        [Fact]
        public void TheUserTurnedConfigOverridesOff_SettingsAreLeftButTheServerListIsStillGiven()
        {
            // This is set before Instance is first read, so the config is loaded with overrides
            // turned off: settings are skipped, but the server list is still applied.
            PlayerPrefs.SetString("ConfigFileOverride", "false");
            WriteConfig("<RenderDoubleSided>true</RenderDoubleSided><PreDefinedURLs><URL Name=\"https://plant-b.example\" Description=\"B\" /></PreDefinedURLs>");

            var boot = BaseBootFilesManager.Instance;

            Assert.True(boot.ConfigFileContainsSettingsOverrides);
            Assert.False(PlayerPrefs.HasKey("DoubleSided"));
            Assert.Equal("https://plant-b.example", Assert.Single(ApplicationManager.Instance.PreDefinedURLs).Name);
        }

        [Fact]
        public void ValuesThatAreNotTrueOrFalse_AndAShareLinkWithoutAServer_AreIgnored()
        {
            // "yes" is rejected, while " TRUE " with spaces and capitals is accepted and stored as
            // "True".
            WriteConfig("<RenderDoubleSided>yes</RenderDoubleSided><UseTransitioning> TRUE </UseTransitioning>");
            // With no Server element the share link is dropped entirely, so SessionData stays
            // null.
            WriteShareLink("<Name>No server</Name>");

            var boot = BaseBootFilesManager.Instance;

            Assert.False(PlayerPrefs.HasKey("DoubleSided"));
            Assert.Equal("True", PlayerPrefs.GetString("TransClip"));
            Assert.False(boot.StartAsShareLink);
            Assert.Null(boot.SessionData);
        }
    }
}
