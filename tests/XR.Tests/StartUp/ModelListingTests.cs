/*
 * Checks the model selection menu's listing. Models are shown in name order and paged by the tile
 * count, and the listing files and a checksum are kept in the server cache. Models in a user
 * folder are hidden when signed out, a listing-timeout preference is honoured, and a failed
 * listing is reported. The last test drives ListingManager directly, setting the same models twice
 * to check that a folder's count does not double.
 */
using System;
using System.IO;
using System.Linq;
using UnityEngine;
using XR.External;
using XR.General;
using XR.ModelSelect;
using Xunit;

namespace XR.Tests.StartUp
{
    /// <summary>The model selection menu lists the server's models (the full listing, kept in the cache).</summary>
    public class ModelListingTests : StartUpTest
    {

        /// <summary>
        /// Builds a listing entry in the named folder. "Common" maps to CommonFolderId and any
        /// other name to UserFolderId; the signed-out test relies on this to hide non-common
        /// models.
        /// </summary>
        static CADFile Model(string name, string folder) => new CADFile
        {
            Id = Guid.NewGuid(), Name = name, Folder = folder, FolderId = folder == "Common" ? CommonFolderId : UserFolderId, FileSize = 1000, ModifiedDate = new DateTime(2024, 5, 1, 10, 0, 0, DateTimeKind.Utc)
        };

        [Fact]
        public void Opening_the_menu_lists_the_servers_models_and_keeps_the_listing_in_the_cache()
        {
            ConnectTo(ServeDataFolder(data =>
            {
                // Four models with three tiles make two pages: the first three names sorted on
                // page one, and Valve alone on page two.
                foreach (var (folder, name) in new[] { ("Common", "Pump housing"), ("ada@example.com", "Gearbox"), ("Common", "Conveyor"), ("Common", "Valve") })
                    WriteModel(data, folder, name, new byte[1000], new DateTime(2024, 5, 1, 10, 0, 0, DateTimeKind.Utc));
            }).Url);
            SignInAs("ada@example.com");

            var menu = ModelSelectionMenu.Open(tiles: 3);

            Assert.True(RunUntil(() => menu.Shown.Length == 3));
            Assert.Equal(new[] { "Conveyor", "Gearbox", "Pump housing" }, menu.Shown); // name order
            Assert.Equal("1 of 2", menu.PageText.text);
            Assert.True(menu.PageDown.interactable);
            Assert.False(menu.PageUp.interactable);
            var cache = Managers.Get<FileCacheManager>();
            // The listing is kept in the cache as models.dat and projects.dat, together with a
            // non-empty checksum.
            Assert.True(File.Exists(Path.Combine(cache.CachePath, "models.dat")));
            Assert.True(File.Exists(Path.Combine(cache.CachePath, "projects.dat")));
            Assert.False(string.IsNullOrEmpty(cache.LastChecksum));

            // Paging forward updates the page text and swaps which paging buttons are
            // interactable.
            menu.VM.PageNext();

            Assert.Equal(new[] { "Valve" }, menu.Shown);
            Assert.Equal("2 of 2", menu.PageText.text);
            Assert.False(menu.PageDown.interactable);
            Assert.True(menu.PageUp.interactable);
        }
    
        [Theory]
        [InlineData(false, new[] { "Conveyor", "Pump housing" })]
        [InlineData(true, new[] { "Conveyor", "Gearbox", "Pump housing" })]
        public void Signed_out_only_the_common_models_are_listed(bool signedIn, string[] listed)
        {
            // With user-based licensing, Gearbox sits in a user folder and is listed only when
            // signed in; the Common models are listed either way.
            Connect(UserBased);
            if (signedIn) SignInAs("ada@example.com");
            ServeListing("crc-1", Model("Pump housing", "Common"), Model("Gearbox", "ada@example.com"), Model("Conveyor", "Common"));

            var menu = ModelSelectionMenu.Open(tiles: 4);

            Assert.True(RunUntil(() => menu.Shown.Length == listed.Length));
            // Three more frames confirm the list does not change after the expected count is first
            // reached.
            FrameLoop.Run(3);
            Assert.Equal(listed, menu.Shown);
        }

        [Fact]
        public void A_custom_listing_timeout_from_the_preferences_still_lists_the_models()
        {
            // The preference sets the listing call's timeout to 120 seconds; the menu must still
            // list both models and show no error.
            Connect(UserBased, preferences: Preference("ModelListingWebCallTimeoutSeconds", "120"));
            ServeListing("crc-1", Model("Pump housing", "Common"), Model("Conveyor", "Common"));

            var menu = ModelSelectionMenu.Open(tiles: 4);

            Assert.True(RunUntil(() => menu.Shown.Length == 2));
            Assert.Equal(new[] { "Conveyor", "Pump housing" }, menu.Shown);
            Assert.False(menu.ErrorPanel.gameObject.activeSelf);
        }

        [Fact]
        public void A_listing_the_server_cannot_give_is_reported_and_closing_the_report_leaves_the_menu()
        {
            Connect(UserBased);
            // The models call and its checksum both fail with 500 while folders answer empty, so
            // the menu has no listing at all.
            Server.On("GET", "models", r => FakeWebService.Response.Text("Database offline", 500));
            Server.On("GET", "models/checksum", r => FakeWebService.Response.Text("", 500));
            Server.On("GET", "userdata/folders", r => Xml("ArrayOfFolder", ""));
            var menu = ModelSelectionMenu.Open();
            bool exited = false;
            menu.VM.ExitScene += () => exited = true;

            Assert.True(RunUntil(() => menu.ErrorPanel.gameObject.activeSelf));
            Assert.Equal("Model Selection", Title(menu.ErrorPanel));
            Assert.Equal("No Models are available.\n\nPlease try again later.", Message(menu.ErrorPanel));
            Assert.Empty(menu.Shown);

            // Closing the error report raises ExitScene, taking the user out of the menu.
            menu.ErrorPanel.OnClose();
            Assert.True(exited);
        }

        [Theory]
        [InlineData(EDataViewMode.CADFiles)]
        [InlineData(EDataViewMode.Experiences)]
        public void Models_listed_again_are_counted_once_in_their_folder(EDataViewMode view)
        {
            Connect(UserBased);
            // A SelectableRefreshManager is added and one frame stepped before
            // ListingManager.Instance is read.
            Ui<SelectableRefreshManager>();
            FrameLoop.Step();
            var listing = ListingManager.Instance;
            listing.SetProjects(new[] { new ProjectFolder { Id = UserFolderId, Name = "ada@example.com", Type = "User" } });
            var models = new[] { Model("Gearbox", "ada@example.com"), Model("Press", "ada@example.com") };
            // Each model has one experience, so both the model view and the experience view should
            // count two entries in the folder.
            foreach (var model in models)
                model.Experiences = new[] { new Experience(Guid.NewGuid(), model.Name + " line", "Layout", model.ModifiedDate, model.Name + " line.exp") };
            var options = new SelectableListingFilterOptions();
            options.SetProjectsListing(true);

            for (int load = 0; load < 2; load++) // a refresh sets the models again
            {
                Await(listing.SetModelFilesAsync(models));
                listing.ChangeDisplayMode(EMenuType.Main, view, options);
                // The single project folder must count 2 after each load; the second
                // SetModelFilesAsync must not add the same models again.
                Assert.Equal(2, Await(listing.GetCurrentListingAsync(false)).OfType<ProjectFolder>().Single().SelectableCount);
            }
        }
    }
}
