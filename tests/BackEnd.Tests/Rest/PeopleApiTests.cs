/*
 * Checks the people and access-control endpoints: tokens, employees and their photos, temporary
 * badges, groups, profiles and permissions. Each test goes through the shared RestApi fixture.
 * Send uses the superuser token unless a test passes Ada's token, another issued token, or the
 * empty string, which leaves the header off. Tests both read seeded rows and create their own.
 * Several tests expect the server to honor only an employee's latest token and to void it when the
 * employee is deactivated.
 */
using System;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Threading.Tasks;
using Newtonsoft.Json.Linq;
using Xunit;

namespace BackEnd.Tests.Rest
{
    public partial class RestApiTests
    {
        /// <summary>
        /// Each path runs as its own case and must give both refusals below, one for a missing
        /// token and one for a tampered token.
        /// </summary>
        [Theory]
        [InlineData("api/employees")]
        [InlineData("api/employeephoto/1")]
        [InlineData("api/temporarybadges")]
        [InlineData("api/groups")]
        [InlineData("api/profiles")]
        [InlineData("api/permissions")]
        [InlineData("api/tools")]
        [InlineData("api/mastertools")]
        [InlineData("api/defaulttools")]
        [InlineData("api/issuedtools/1")]
        [InlineData("api/toolstatuses/1")]
        [InlineData("api/statustype")]
        [InlineData("api/maintenancetypes")]
        [InlineData("api/mastermaintenances")]
        [InlineData("api/toolmaintenancesfortool/1")]
        [InlineData("api/toolmaintenancesformastermaintenance/1")]
        [InlineData("api/locations")]
        [InlineData("api/locationgenerics")]
        [InlineData("api/locationtemplate/1")]
        [InlineData("api/locationtypes")]
        [InlineData("api/devices")]
        [InlineData("api/eventlogs")]
        [InlineData("api/units")]
        [InlineData("api/verifications")]
        [InlineData("api/rois")]
        [InlineData("api/customtext")]
        [InlineData("api/languages")]
        [InlineData("api/logactions")]
        [InlineData("api/issuebehaviors")]
        [InlineData("api/softwareversion")]
        public void EveryResourceRefusesARequestWithoutAValidToken(string path)
        {
            // An empty token makes Send leave out the Authorization header entirely, so the
            // refusal must say no token was supplied.
            Assert.Contains("No token supplied", (string)Expect(HttpStatusCode.Unauthorized, Get, path, token: "")["Message"]);
            // This keeps the superuser token's length and prefix but overwrites its last twelve
            // characters. The result is no longer the issued token, so it must be reported as
            // invalid rather than missing.
            var forged = mApi.Token.Substring(0, mApi.Token.Length - 12) + "AAAAAAAAAAAA";
            Assert.Contains("Invalid token", (string)Expect(HttpStatusCode.Unauthorized, Get, path, token: forged)["Message"]);
        }

        [Fact]
        public void ANewTokenReplacesTheEmployeesLastOneAndTheSoftwareVersionIsServed()
        {
            var first = mApi.IssueToken(2);
            // The endpoint answers with a quoted JSON string that does not start with a brace, so
            // Send wraps it under "text", quotes included.
            Assert.Equal("\"9.6.6.0508\"", (string)Expect(HttpStatusCode.OK, Get, "api/softwareversion", token: first)["text"]);
            // A second token for the same employee, here with a 7200-second lifetime, must make
            // the first token stop working.
            var second = mApi.IssueToken(2, 7200);
            Expect(HttpStatusCode.Unauthorized, Get, "api/softwareversion", token: first);
            Expect(HttpStatusCode.OK, Get, "api/softwareversion", token: second);
        }

        [Fact]
        public void EmployeePostedIsReadBackPatchedAndDeactivatedWhichEndsItsToken()
        {
            var grace = Item("employees", -1, new { customerid = "E-2", firstname = "Grace", lastname = "Hopper", username = "grace" }, new { homelocation = Rel("locations", 1) });
            // Ada holds only the tool-user profile, so her token cannot create employees.
            Assert.Contains("not authorized", (string)Expect(HttpStatusCode.Unauthorized, Post, "api/employees", grace, mApi.AdaToken)["Message"]);
            int id = (int)Expect(HttpStatusCode.OK, Post, "api/employees", grace)["data"]["id"];
            Assert.Equal("Hopper", (string)Read($"api/employees/{id}")["data"]["attributes"]["lastname"]);
            // Paging with customerId E-2 must return exactly one id, the new employee's.
            Assert.Equal(new[] { id }, Read("api/employees?customerId=E-2&offset=0&limit=5")["data"].Select(e => (int)e["id"]));
            Expect(HttpStatusCode.OK, Patch, $"api/employees/{id}", Item("employees", id, new { firstname = "Amazing" }));
            // displayname joins the first and last names, so the patched first name shows up as
            // "Amazing Hopper".
            Assert.Equal("Amazing Hopper", (string)Read($"api/employees/{id}")["data"]["attributes"]["displayname"]);

            // The new employee's own token works until the employee is deactivated; after that the
            // same token is refused.
            var token = mApi.IssueToken(id);
            Expect(HttpStatusCode.OK, Get, "api/softwareversion", token: token);
            Assert.True((bool)Expect(HttpStatusCode.OK, Delete, $"api/employees/{id}")["data"]["attributes"]["deactivated"]);
            Expect(HttpStatusCode.Unauthorized, Get, "api/softwareversion", token: token);

            Expect(HttpStatusCode.NotFound, Get, "api/employees/99999");
            // A negative offset is rejected as a bad request.
            Expect(HttpStatusCode.BadRequest, Get, "api/employees?offset=-1");
            // The URL names Ada but the body names the new employee, and this mismatch gives 400.
            Expect(HttpStatusCode.BadRequest, Patch, $"api/employees/{mApi.Ada}", Item("employees", id, new { firstname = "X" }));
        }

        [Fact]
        public async Task EmployeePhotoIsUploadedServedAndDeleted()
        {
            var photo = new byte[] { 0xFF, 0xD8, 0xFF, 0xE0, 1, 2, 3, 0xFF, 0xD9 };
            // Expect only sends JSON bodies, so this multipart form is built and sent by hand. It
            // carries the bytes in a field named file with a .jpg file name and uses the superuser
            // token.
            using (var form = new MultipartFormDataContent { { new ByteArrayContent(photo), "file", "ada.jpg" } })
            using (var request = new HttpRequestMessage(HttpMethod.Post, $"api/employeephoto/{mApi.Ada}") { Content = form })
            {
                request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", mApi.Token);
                Assert.Equal(HttpStatusCode.OK, (await mApi.Client.SendAsync(request)).StatusCode);
            }
            using (var request = new HttpRequestMessage(HttpMethod.Get, $"api/employeephoto/{mApi.Ada}"))
            {
                request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", mApi.Token);
                var response = await mApi.Client.SendAsync(request);
                // The photo must come back as image/jpeg with exactly the bytes that were
                // uploaded.
                Assert.Equal("image/jpeg", response.Content.Headers.ContentType.MediaType);
                Assert.Equal(photo, await response.Content.ReadAsByteArrayAsync());
            }
            // Ada's token cannot delete the photo. The superuser's delete gives 204, and a second
            // delete fails with 500 because no image is left.
            Expect(HttpStatusCode.Unauthorized, Delete, $"api/employeephoto/{mApi.Ada}", token: mApi.AdaToken);
            Expect(HttpStatusCode.NoContent, Delete, $"api/employeephoto/{mApi.Ada}");
            Assert.Contains("does not have an image", (string)Expect(HttpStatusCode.InternalServerError, Delete, $"api/employeephoto/{mApi.Ada}")["Message"]);
        }

        [Fact]
        public void TemporaryBadgeIsPostedPatchedListedAndDeleted()
        {
            // A fixed end time lets the value read back be compared exactly.
            var end = new DateTime(2031, 1, 2, 3, 4, 5);
            var badge = Item("temporarybadges", -1, new { badge = "T-9", endtime = end }, new { employee = Rel("employees", mApi.Ada) });
            Expect(HttpStatusCode.OK, Post, "api/temporaryBadges", badge);
            // The badge is addressed by its employee's id, Ada's here, both in the patch and in
            // the reads that follow.
            Expect(HttpStatusCode.OK, Patch, $"api/temporarybadges/{mApi.Ada}", Item("temporarybadges", mApi.Ada, new { badge = "T-10" }));
            Assert.Contains(Read("api/temporarybadges?offset=0&limit=10")["data"], b => (int)b["id"] == mApi.Ada && (string)b["attributes"]["badge"] == "T-10");
            Assert.Equal(end, (DateTime)Read($"api/temporarybadges/{mApi.Ada}")["data"]["attributes"]["endtime"]);
            Expect(HttpStatusCode.NoContent, Delete, $"api/temporarybadges/{mApi.Ada}");
            // After the delete, the badge is no longer found.
            Expect(HttpStatusCode.NotFound, Get, $"api/temporarybadges/{mApi.Ada}");
            // Employee id 0 is refused, and the message names the invalid employee ID.
            var nobody = Item("temporarybadges", -1, new { badge = "T-0", endtime = end }, new { employee = Rel("employees", 0) });
            Assert.Contains("Invalid employee ID", (string)Expect(HttpStatusCode.InternalServerError, Post, "api/temporaryBadges", nobody)["Message"]);
        }

        [Fact]
        public void GroupIsPostedPatchedAndDeactivated()
        {
            // Ada is linked as the group's only member through a to-many relationship holding one
            // entry.
            var group = Item("groups", -1, new { name = "Night shift" }, new { homelocation = Rel("locations", 1), employees = new { data = new[] { new { type = "employees", id = mApi.Ada } } } });
            Expect(HttpStatusCode.Unauthorized, Post, "api/groups", group, mApi.AdaToken);
            int id = (int)Expect(HttpStatusCode.OK, Post, "api/groups", group)["data"]["id"];
            Expect(HttpStatusCode.OK, Patch, $"api/groups/{id}", Item("groups", id, new { name = "Late shift" }));
            var read = Read("api/groups?offset=0&limit=10")["data"].Single(g => (int)g["id"] == id);
            Assert.Equal("Late shift", (string)read["attributes"]["name"]);
            Assert.Equal(mApi.Ada, (int)read["relationships"]["employees"]["data"][0]["id"]);
            Assert.True((bool)Expect(HttpStatusCode.OK, Delete, $"api/groups/{id}")["data"]["attributes"]["deactivated"]);
            // A body id of "x" does not match the id in the URL, and the patch gives 400.
            Expect(HttpStatusCode.BadRequest, Patch, $"api/groups/{id}", Item("groups", "x", new { name = "Bad" }));
        }

        [Fact]
        public void ProfileIsPostedPatchedAndDeletedButAProtectedOneStays()
        {
            // The new profile allows permission 0 only and can grant no other profiles.
            var profile = Item("profiles", -1, new { name = "Auditor", editable = true },
                new { allowedpermissions = new { data = new[] { new { type = "permissions", id = 0 } } }, grantableprofiles = new { data = new object[0] } });
            int id = (int)Expect(HttpStatusCode.OK, Post, "api/profiles", profile)["data"]["id"];
            Expect(HttpStatusCode.OK, Patch, $"api/profiles/{id}", Item("profiles", id, new { name = "Chief auditor" }));
            var read = Read($"api/profiles/{id}")["data"];
            Assert.Equal("Chief auditor", (string)read["attributes"]["name"]);
            Assert.Equal(new[] { 0 }, read["relationships"]["allowedpermissions"]["data"].Select(p => (int)p["id"]));
            // An empty-string id is accepted for a new profile as well: the server assigns a
            // number and keeps permission 8.
            var unnumbered = Item("profiles", "", new { name = "Visitor", editable = true },
                new { allowedpermissions = new { data = new[] { new { type = "permissions", id = 8 } } }, grantableprofiles = new { data = new object[0] } });
            int visitor = (int)Expect(HttpStatusCode.OK, Post, "api/profiles", unnumbered)["data"]["id"];
            Assert.Equal(new[] { 8 }, Read($"api/profiles/{visitor}")["data"]["relationships"]["allowedpermissions"]["data"].Select(p => (int)p["id"]));
            Expect(HttpStatusCode.NoContent, Delete, $"api/profiles/{id}");
            Expect(HttpStatusCode.NotFound, Get, $"api/profiles/{id}");
            // Profile 1 is protected, so deleting it fails with 500 and a message saying so.
            Assert.Contains("protected", (string)Expect(HttpStatusCode.InternalServerError, Delete, "api/profiles/1")["Message"]);
        }

        [Fact]
        public void PermissionsAreNamedByTheirGroup()
        {
            var list = Read("api/permissions?offset=0&limit=500");
            // With limit 500, meta.count must equal the number of rows returned.
            Assert.Equal((int)list["meta"]["count"], list["data"].Count());
            // The en attribute joins a permission's group with its action; for example, permission
            // 2 reads "Employees Tab: Update".
            Assert.Equal("Employees Tab: Update", (string)Read("api/permissions/2")["data"]["attributes"]["en"]);
            Assert.Contains(list["data"], p => (int)p["id"] == 1025 && (string)p["attributes"]["en"] == "Status (Set): Missing");
            // An unknown permission id gives 500 with "ID not found" rather than 404.
            Assert.Contains("ID not found", (string)Expect(HttpStatusCode.InternalServerError, Get, "api/permissions/99999")["Message"]);
        }
    }
}
