/*
 * Serves five models in pages from the fake server and checks that the menu asks for one page at a
 * time by sort, order, offset and limit. ServePages answers GET models by reading order, offset
 * and limit from the query, reversing the names for desc and returning that slice with a total of
 * all five; it also answers the folder listing. Each test connects with the paged listing
 * preference, opens a three-tile menu and waits for the first page.
 */
using System;
using System.Linq;
using System.Web;
using XR.External;
using Xunit;

namespace XR.Tests.StartUp
{
    /// <summary>With the server's paged listing preference on, the menu asks the server for one page at a time.</summary>
    public class PagedListingTests : StartUpTest
    {

        /// <summary>
        /// Already in ascending name order, so asc is list order.
        /// </summary>
        static readonly string[] Names = { "Conveyor", "Gearbox", "Pump housing", "Robot cell", "Valve" };

        void ServePages()
        {
            Server.On("GET", "models", r =>
            {
                var q = HttpUtility.ParseQueryString(r.Query);
                var ordered = q["order"] == "desc" ? Names.Reverse().ToArray() : Names;
                // With offset 3 and limit 3 this gives "Robot cell" and "Valve"; a query without
                // offset or limit makes int.Parse throw.
                var page = ordered.Skip(int.Parse(q["offset"])).Take(int.Parse(q["limit"]))
                    .Select(n => CadFileXml(new CADFile { Id = Guid.NewGuid(), Name = n, FileSize = 10, ModifiedDate = new DateTime(2024, 5, 1, 0, 0, 0, DateTimeKind.Utc) }));
                // The total of 5 with a limit of 3 is what lets the menu show two pages.
                return Xml("ArrayOfCADFile", string.Concat(page), $" total=\"{Names.Length}\"");
            });
            Server.On("GET", "userdata/folders", r => Xml("ArrayOfFolder", Folders));
        }

        [Fact]
        public void The_menu_asks_the_server_for_each_page()
        {
            Connect(UserBased, preferences: Preference("UsePagedModelListing", "true"));
            ServePages();

            var menu = ModelSelectionMenu.Open(tiles: 3);

            Assert.True(RunUntil(() => menu.Shown.Length == 3));
            Assert.Equal(new[] { "Conveyor", "Gearbox", "Pump housing" }, menu.Shown);
            Assert.Equal("1 of 2", menu.PageText.text);
            Assert.True(menu.PageDown.interactable);
            var first = HttpUtility.ParseQueryString(Sent("GET", "models").Last().Query);
            // The first request is the first page by name, ascending, from offset 0, three at a
            // time.
            Assert.Equal(("Name", "asc", "0", "3"), (first["sort"], first["order"], first["offset"], first["limit"]));

            menu.VM.PageNext();

            Assert.True(RunUntil(() => menu.Shown.Length == 2));
            Assert.Equal(new[] { "Robot cell", "Valve" }, menu.Shown);
            Assert.Equal("2 of 2", menu.PageText.text);
            Assert.False(menu.PageDown.interactable);
            // The second page starts at offset 3, right after the three shown.
            Assert.Equal("3", HttpUtility.ParseQueryString(Sent("GET", "models").Last().Query)["offset"]);
            Assert.Empty(Sent("GET", "models/checksum")); // no full listing
        }

        [Fact]
        public void A_refresh_asked_for_twice_shows_the_page_and_no_error()
        {
            Connect(UserBased, preferences: Preference("UsePagedModelListing", "true"));
            ServePages();
            var menu = ModelSelectionMenu.Open(tiles: 3);
            Assert.True(RunUntil(() => menu.Shown.Length == 3));
            // Requests are counted first, so a later rise proves the refresh asked again.
            int before = Sent("GET", "models").Length;

            menu.VM.RefreshSelectableFilterListing();
            menu.VM.RefreshSelectableFilterListing();

            Assert.True(RunUntil(() => Sent("GET", "models").Length > before));
            // Given 1 as its second argument, RunUntil must return false: no error panel appears
            // after the doubled refresh.
            Assert.False(RunUntil(() => menu.ErrorPanel.gameObject.activeSelf, 1));
            Assert.Equal(new[] { "Conveyor", "Gearbox", "Pump housing" }, menu.Shown);
        }

        [Theory]
        [InlineData("name", "Name", "desc")] // the name sort is already chosen: pressing it again turns it round
        [InlineData("date", "ModifiedDate", "desc")]
        [InlineData("size", "FileSize", "desc")]
        public void A_sort_button_asks_the_server_for_the_first_page_in_that_order(string button, string sort, string order)
        {
            Connect(UserBased, preferences: Preference("UsePagedModelListing", "true"));
            ServePages();
            var menu = ModelSelectionMenu.Open(tiles: 3);
            Assert.True(RunUntil(() => menu.Shown.Length == 3));
            int before = Sent("GET", "models").Length;

            if (button == "name") menu.VM.OnSortNameButtonPressed();
            else if (button == "date") menu.VM.OnSortDateButtonPressed();
            else menu.VM.OnSortSizeButtonPressed();

            Assert.True(RunUntil(() => Sent("GET", "models").Length > before));
            var query = HttpUtility.ParseQueryString(Sent("GET", "models").Last().Query);
            // Any sort returns to the first page, offset 0.
            Assert.Equal((sort, order, "0"), (query["sort"], query["order"], query["offset"]));
        }
    }
}
