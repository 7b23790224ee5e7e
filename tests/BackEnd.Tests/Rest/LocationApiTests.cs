/*
 * Drives the location, location-template and event-log endpoints of the running service through
 * the shared RestApi fixture. Request bodies are built with Item and Rel, and Expect checks each
 * status code. The rows read here come from the fixture's seed: the Hangar area, the device, the
 * Line template and its generic.
 */
using System.Linq;
using System.Net;
using ToolControlDatabase.ChangeLogging;
using ToolControlSystem.Enums;
using Xunit;

namespace BackEnd.Tests.Rest
{
    public partial class RestApiTests
    {
        [Fact]
        public void LocationIsPostedUnderItsParentPatchedAndDeactivated()
        {
            // The new location is posted with id -1 under the seeded Hangar area. Ada's token is
            // refused, and the default superuser token is accepted.
            var bay = Item("locations", -1, new { name = "Bay 1", customerid = "B-1" }, new { locationtype = Rel("locationtypes", (int)LocationTypes.Area), parent = Rel("locations", mApi.Area) });
            Expect(HttpStatusCode.Unauthorized, Post, "api/locations", bay, mApi.AdaToken);
            int id = (int)Expect(HttpStatusCode.OK, Post, "api/locations", bay)["data"]["id"];
            Expect(HttpStatusCode.OK, Patch, $"api/locations/{id}", Item("locations", id, new { name = "Bay 2" }));
            // Filtering by customerId must find exactly one row, the new one, renamed by the patch
            // and still under Hangar.
            var read = Read($"api/locations?customerId=B-1")["data"].Single();
            Assert.Equal(("Bay 2", mApi.Area), ((string)read["attributes"]["name"], (int)read["relationships"]["parent"]["data"]["id"]));
            // The parent's children relationship must now list the new location.
            Assert.Contains(Read($"api/locations/{mApi.Area}")["data"]["relationships"]["children"]["data"], c => (int)c["id"] == id);
            // Delete does not remove the row: the response still carries it, flagged as
            // deactivated.
            Assert.True((bool)Expect(HttpStatusCode.OK, Delete, $"api/locations/{id}")["data"]["attributes"]["deactivated"]);

            // This body has no parent relationship, and the server answers 500 with a message
            // about the parent location.
            var orphan = Item("locations", -1, new { name = "Nowhere" }, new { locationtype = Rel("locationtypes", (int)LocationTypes.Area) });
            Assert.Contains("parent location", (string)Expect(HttpStatusCode.InternalServerError, Post, "api/locations", orphan)["Message"]);
            // The seeded device location cannot be deleted through this endpoint, and the message
            // names its location type.
            Assert.Contains("forbiden location type", (string)Expect(HttpStatusCode.InternalServerError, Delete, $"api/locations/{mApi.Device}")["Message"]);
        }

        [Fact]
        public void TemplateIsReadWithItsGenerics()
        {
            var template = Read($"api/locationtemplate/{mApi.Template}")["data"];
            Assert.Equal("Line", (string)template["attributes"]["name"]);
            Assert.Equal(mApi.Generic, (int)template["relationships"]["instances"]["data"].Single()["relationships"]["locationgeneric"]["data"]["id"]);
            Expect(HttpStatusCode.NotFound, Get, "api/locationtemplate/99999");
        }

        [Fact]
        public void EventLogsListWhatWasLoggedFilteredByAction()
        {
            var added = Read($"api/eventlogs?actions={(int)LogActions.Added}&offset=0&limit=500");
            Assert.Contains(added["data"], e => ((string)e["attributes"]["data"]).Contains("Hangar"));
            // Every returned entry must carry the Added action, so the actions filter leaves out
            // all other actions.
            Assert.All(added["data"], e => Assert.Equal((int)LogActions.Added, (int)e["relationships"]["action"]["data"]["id"]));
            Expect(HttpStatusCode.Unauthorized, Get, "api/eventlogs", token: mApi.AdaToken);
            // A non-numeric actions value fails with a 500 that mentions action IDs.
            Assert.Contains("action IDs", (string)Expect(HttpStatusCode.InternalServerError, Get, "api/eventlogs?actions=x")["Message"]);
        }
    }
}
