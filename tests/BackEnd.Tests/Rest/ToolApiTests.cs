/*
 * Tests of the REST API against the shared fixture in mApi, whose properties hold the ids of
 * seeded records such as the tool tagged T-1. Read fetches a path and returns the JSON document.
 * Expect asserts a status code for a verb, path, optional body and optional token, and returns the
 * parsed body. When no token is passed, the caller is the superuser, as the issued-tool change
 * shows. Tool, issued-tool and tool-status writes are forwarded to an endpoint device, so they
 * fail until ConnectDevices is called, and its Sent list then records each forwarded message. One
 * test changes shared rows and restores them in a finally block.
 */
using System;
using System.Linq;
using System.Net;
using Newtonsoft.Json.Linq;
using ToolControlDatabase;
using ToolControlDatabase.Update;
using ToolControlSystem.Enums;
using Xunit;

namespace BackEnd.Tests.Rest
{
    public partial class RestApiTests
    {
        /// <summary>
        /// Read-only resources: the saved record (or enum value) is listed, paged and read by id.
        /// </summary>
        [Theory]
        [InlineData("units", nameof(RestApi.Unit), "en", "Each")]
        [InlineData("verifications", nameof(RestApi.Verification), "name", "Visual")]
        [InlineData("maintenancetypes", nameof(RestApi.MaintenanceType), "en", "Calibration")]
        [InlineData("mastermaintenances", nameof(RestApi.MasterMaintenance), "overduedays", "30")]
        [InlineData("mastertools", nameof(RestApi.MasterTool), "partnumber", "TW-50")]
        [InlineData("defaulttools", nameof(RestApi.DefaultTool), "partnumber", "DT-1")]
        [InlineData("locationgenerics", nameof(RestApi.Generic), "name", "Aircraft")]
        [InlineData("devices", nameof(RestApi.Device), "serialnumber", "Z24AA001")]
        [InlineData("rois", nameof(RestApi.Roi), "x", "10")]
        [InlineData("languages", "1", "en", "German")]
        [InlineData("logactions", "1", "en", "Status Request By ID")]
        [InlineData("issuebehaviors", "1", "en", "Consumable")]
        [InlineData("locationtypes", "2", "en", "Company")]
        public void SavedRecordIsListedPagedAndReadById(string resource, string idName, string attribute, string value)
        {
            // For enum-backed resources the seeded id is given directly (for example "2" for
            // locationtypes). Otherwise idName names a RestApi property read by reflection from
            // mApi, so "units" looks up mApi.Unit.
            int id = int.TryParse(idName, out var number) ? number : (int)typeof(RestApi).GetProperty(idName).GetValue(mApi);
            // A limit of 500 is taken as wide enough to return every row of these resources in one
            // page.
            var all = Read($"api/{resource}?offset=0&limit=500");
            Assert.Contains(all["data"], d => (int)d["id"] == id && (string)d["attributes"][attribute] == value);
            // meta.count is the total row count, not the page size, so it must match the full
            // listing. The page at offset 1 with limit 1 must hold the second row of that listing:
            // if the listing has ids 3, 5 and 8, the page holds only 5.
            var page = Read($"api/{resource}?offset=1&limit=1");
            Assert.Equal((int)all["meta"]["count"], (int)page["meta"]["count"]);
            Assert.Equal(all["data"].Skip(1).Take(1).Select(d => (string)d["id"]), page["data"].Select(d => (string)d["id"]));
            Assert.Equal(value, (string)Read($"api/{resource}/{id}")["data"]["attributes"][attribute]);
            // Id 99999 is taken to be absent from every resource. A limit of 0 is rejected rather
            // than answered with an empty page.
            Expect(HttpStatusCode.NotFound, Get, $"api/{resource}/99999");
            Expect(HttpStatusCode.BadRequest, Get, $"api/{resource}?limit=0");
        }

        [Fact]
        public void PageLinksLeadToTheNeighbouringPages()
        {
            // Returns the first query pair of a link, so "api/permissions?offset=5&limit=5" gives
            // "offset=5". This relies on offset being the first parameter. A null link stays null
            // through ?., which is how a missing prev or next shows.
            string Offset(JToken link) => ((string)link)?.Split('?')[1].Split('&')[0];
            var middle = Read("api/permissions?offset=10&limit=5");
            // With offset 10 and limit 5, first is offset 0, prev is 10 - 5 = 5 and next is 10 + 5
            // = 15.
            Assert.Equal(("offset=0", "offset=5", "offset=15"), (Offset(middle["links"]["first"]), Offset(middle["links"]["prev"]), Offset(middle["links"]["next"])));
            int count = (int)middle["meta"]["count"];
            // On the last row, prev steps back one limit (count 40 gives offset 39, so prev is 39
            // - 5 = 34, which is count - 6) and next is absent.
            var end = Read($"api/permissions?offset={count - 1}&limit=5")["links"];
            Assert.Equal(($"offset={count - 6}", (string)null), (Offset(end["prev"]), Offset(end["next"])));
            Assert.Null(Offset(Read("api/permissions?offset=0&limit=5")["links"]["prev"]));
        }

        [Fact]
        public void ToolUserFieldTitledLikeAnAttributeKeepsItsDefaultName()
        {
            // Sets both user-defined field titles in the Parameters table. The two row counts are
            // added only so that the Query lambda returns a value.
            void Titles(string first, string second) => mApi.Query(c =>
                DbRows.Execute(c, "UPDATE Parameters SET ValueText = @title WHERE Name = 'ToolUserDefined1LabelService'", "@title", first) +
                DbRows.Execute(c, "UPDATE Parameters SET ValueText = @title WHERE Name = 'ToolUserDefined2LabelService'", "@title", second));
            // The current titles are kept so the finally block can put them back for later tests.
            var old = mApi.Query(c => new ServiceParametersDb(c).GetUserDefinedFieldTitles());
            mApi.Query(c => DbRows.Execute(c, "UPDATE Tools SET User01 = N'Bay 4', User02 = N'Shelf 2' WHERE ID = @id", "@id", mApi.Tool));
            try
            {
                // "user01" is the first field's own default name and "tag" is the name of an
                // existing tool attribute. The asserts show that user01 is still keyed user01, the
                // second field stays under "user02" instead of taking the "tag" title, and "tag"
                // still holds the tool's own tag T-1.
                Titles("user01", "tag");
                var tool = Read($"api/tools/{mApi.Tool}")["data"]["attributes"];
                Assert.Equal(("Bay 4", "Shelf 2", "T-1"), ((string)tool["user01"], (string)tool["user02"], (string)tool["tag"]));
            }
            finally
            {
                Titles(old[0], old[1]);
                mApi.Query(c => DbRows.Execute(c, "UPDATE Tools SET User01 = NULL, User02 = NULL WHERE ID = @id", "@id", mApi.Tool));
            }
        }

        [Fact]
        public void ToolIsListedByTagAndItsPatchGoesToItsDevice()
        {
            // The tag filter must match exactly one tool, and Single fails otherwise.
            var tool = Read("api/tools?tag=T-1")["data"].Single();
            Assert.Equal(mApi.Tool, (int)tool["id"]);
            Assert.Equal(mApi.MasterTool, (int)tool["relationships"]["mastertool"]["data"]["id"]);
            // includes=mastertool adds the related master tool to the document's "included" array.
            var read = Read($"api/tools/{mApi.Tool}?includes=mastertool");
            Assert.Equal("TW-50", (string)read["included"].Single()["attributes"]["partnumber"]);
            // The other employee's token may include mastertool and toolstatus. It is refused
            // issuedtool both when reading by id and when listing by tag.
            Expect(HttpStatusCode.OK, Get, $"api/tools/{mApi.Tool}?includes=mastertool,toolstatus", token: mApi.AdaToken);
            Expect(HttpStatusCode.Unauthorized, Get, $"api/tools/{mApi.Tool}?includes=issuedtool", token: mApi.AdaToken);
            Expect(HttpStatusCode.Unauthorized, Get, "api/tools?tag=T-1&includes=issuedtool", token: mApi.AdaToken);

            // Item builds a request resource from a type, an id and attributes. The same body is
            // sent twice below, once before and once after devices are connected.
            var patch = Item("tools", mApi.Tool, new { customerid = "C-77", quantity = 2 });
            // With no device connected, the patch is answered 500 with EndPointDeviceNotConnected
            // in the message.
            Assert.Contains("EndPointDeviceNotConnected", (string)Expect(HttpStatusCode.InternalServerError, Patch, $"api/tools/{mApi.Tool}", patch)["Message"]);
            var devices = ConnectDevices();
            // After connecting, the response echoes the new customerid. Exactly one message
            // reaches the tool's device, and it holds one change carrying both patched values,
            // with quantity as the decimal 2.
            Assert.Equal("C-77", (string)Expect(HttpStatusCode.OK, Patch, $"api/tools/{mApi.Tool}", patch)["data"]["attributes"]["customerid"]);
            var sent = devices.Sent.Single();
            Assert.Equal((mApi.Device, mApi.Tool, "C-77", 2m), (sent.Device, sent.Changes.Single().ToolID, sent.Changes[0].ToolChange.CustomerID, sent.Changes[0].ToolChange.Quantity));
            // colortag is not a patchable attribute, so the patch is answered 501 rather than
            // ignored.
            Assert.Contains("Unsupported property", (string)Expect(HttpStatusCode.NotImplemented, Patch, $"api/tools/{mApi.Tool}", Item("tools", mApi.Tool, new { colortag = 3 }))["Message"]);
            Expect(HttpStatusCode.NotFound, Get, "api/tools/99999");
        }

        [Fact]
        public void IssuedToolIsReadAndItsPatchGoesToItsDevice()
        {
            // An issued tool is addressed by its tool id, and its instances list holds the one
            // issue made to the employee mApi.Ada.
            var instance = Read($"api/issuedtools/{mApi.Tool}")["data"]["relationships"]["instances"]["data"].Single();
            Assert.Equal(("WO-9", mApi.Ada), ((string)instance["attributes"]["workorder"], (int)instance["relationships"]["employee"]["data"]["id"]));
            var devices = ConnectDevices();
            Expect(HttpStatusCode.OK, Patch, $"api/issuedtools/{mApi.Tool}", Item("issuedtoolInstance", mApi.Tool, new { workorder = "WO-10" }));
            var change = devices.Sent.Single().Changes.Single().IssuedToolChange;
            // The forwarded change names mApi.Superuser, the caller, as EmployeeId, not the
            // employee the tool was issued to.
            Assert.Equal(("WO-10", mApi.Tool, mApi.Superuser), (change.IssuedTool.WorkOrder, change.IssuedTool.ToolId, change.EmployeeId));
            Expect(HttpStatusCode.NotFound, Get, "api/issuedtools/99999");
        }

        [Fact]
        public void ToolStatusIsReadAndItsPostAndDeleteGoToTheDevice()
        {
            // The seeded tool has exactly one status, Failed.
            var status = Read($"api/toolstatuses/{mApi.Tool}")["data"]["relationships"]["instances"]["data"].Single();
            Assert.Equal((int)ToolStatuses.Failed, (int)status["relationships"]["statustype"]["data"]["id"]);
            var devices = ConnectDevices();
            // A new status instance is posted with id -1. Its status type, tool and employee are
            // given as relationships built by Rel.
            var missing = Item("toolstatusinstance", -1, new { dateapplied = DateTime.UtcNow },
                new { statustype = Rel("statustypes", (int)ToolStatuses.Missing), tool = Rel("tools", mApi.Tool), employee = Rel("employees", mApi.Ada) });
            // The other employee's token may not add statuses.
            Expect(HttpStatusCode.Unauthorized, Post, "api/toolstatuses", missing, mApi.AdaToken);
            Expect(HttpStatusCode.OK, Post, "api/toolstatuses", missing);
            // A status is removed by query parameters naming the tool and the status type, and
            // success is 204 with no body.
            Expect(HttpStatusCode.NoContent, Delete, $"api/toolstatuses?toolId={mApi.Tool}&statusId={(int)ToolStatuses.Failed}");
            var sent = devices.Sent.Select(s => s.Changes.Single().ToolStatusChanges.Single()).ToList();
            // Each request forwards one message, in request order: the post gives Missing with
            // Clearing false, and the delete gives Failed with Clearing true.
            Assert.Equal(new[] { ((int)ToolStatuses.Missing, false), ((int)ToolStatuses.Failed, true) }, sent.Select(s => (s.ToolStatus.StatusID, s.Clearing)));
            Assert.All(sent, s => Assert.Equal(mApi.Tool, s.ToolStatus.ToolID));
            // The Missing status posted above is not among the tool's stored statuses, so deleting
            // it answers 404.
            Expect(HttpStatusCode.NotFound, Delete, $"api/toolstatuses?toolId={mApi.Tool}&statusId={(int)ToolStatuses.Missing}");
        }

        [Fact]
        public void ToolMaintenanceIsReadForToolAndForMasterMaintenance()
        {
            // The tool's single maintenance record has 4 cycles and points at the seeded master
            // maintenance. Reading by master maintenance finds the same record from the other
            // side.
            var forTool = Read($"api/toolmaintenancesfortool/{mApi.Tool}")["data"]["relationships"]["instances"]["data"].Single();
            Assert.Equal((4, mApi.MasterMaintenance), ((int)forTool["attributes"]["cycles"], (int)forTool["relationships"]["mastermaintenance"]["data"]["id"]));
            var forMaster = Read($"api/toolmaintenancesformastermaintenance/{mApi.MasterMaintenance}")["data"]["relationships"]["instances"]["data"].Single();
            Assert.Equal(mApi.Tool, (int)forMaster["relationships"]["tool"]["data"]["id"]);
            // A maintenance record is addressed by tool id and master maintenance id together, and
            // the other employee's token may not patch it.
            Expect(HttpStatusCode.Unauthorized, Patch, $"api/toolmaintenancesfortool/{mApi.Tool}/{mApi.MasterMaintenance}", Item("toolmaintenanceinstance", mApi.Tool, new { cycles = 5 }), mApi.AdaToken);
            Expect(HttpStatusCode.NotFound, Get, "api/toolmaintenancesfortool/99999");
            Expect(HttpStatusCode.NotFound, Get, "api/toolmaintenancesformastermaintenance/99999");
        }

        [Fact]
        public void StatusTypeAndItsTextsArePatched()
        {
            // A status type's name and abbreviation are separate custom text records reached
            // through relationships. Their ids select the text endpoints below.
            var failed = Read($"api/statustype/{(int)ToolStatuses.Failed}")["data"];
            int name = (int)failed["relationships"]["name"]["data"]["id"], abbrev = (int)failed["relationships"]["abbrev"]["data"]["id"];
            Expect(HttpStatusCode.OK, Patch, $"api/statustype/{(int)ToolStatuses.Failed}", Item("statustypes", (int)ToolStatuses.Failed, new { background = "#00FF00" }));
            Expect(HttpStatusCode.OK, Patch, $"api/statustypenamecustomtext/{name}", Item("customtext", name, new { en = "Broken" }));
            Expect(HttpStatusCode.OK, Patch, $"api/statustypeabbrevcustomtext/{abbrev}", Item("customtext", abbrev, new { en = "BR" }));
            Assert.Equal("#00FF00", (string)Read($"api/statustype/{(int)ToolStatuses.Failed}")["data"]["attributes"]["background"]);
            Assert.Equal("Broken", (string)Read($"api/customtext/{name}")["data"]["attributes"]["en"]);
            // The abbreviation text patched through the status-type route is also visible in the
            // general customtext listing.
            Assert.Contains(Read("api/customtext?offset=0&limit=500")["data"], t => (int)t["id"] == abbrev && (string)t["attributes"]["en"] == "BR");
            // An empty token is refused with 401.
            Expect(HttpStatusCode.Unauthorized, Patch, $"api/statustypenamecustomtext/{name}", Item("customtext", name, new { en = "X" }), "");
            // The name route only accepts the id of this status type's own name text. Passing the
            // abbreviation's id fails with "not associated".
            Assert.Contains("not associated", (string)Expect(HttpStatusCode.InternalServerError, Patch, $"api/statustypenamecustomtext/{abbrev}", Item("customtext", abbrev, new { en = "X" }))["Message"]);
        }
    }
}
