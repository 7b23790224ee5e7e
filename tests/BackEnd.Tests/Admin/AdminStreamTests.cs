/*
 * Exercises the file-stream contract of the in-process service: attachments pushed, listed, pulled
 * and deleted; every database stream kind an admin can ask for; and report data and update
 * packages downloaded. Each test opens its file channel through Own, so the test's Dispose aborts
 * it. Streamed replies are read to the end with Bytes, and object replies are turned back into
 * objects with BinaryFormatter. Changes are checked through the admin's log callbacks and the
 * EventLog table with Logged, and refusals are checked as FaultException<CustomFault>.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.Serialization.Formatters.Binary;
using System.ServiceModel;
using System.Text;
using ToolControlSystem;
using ToolControlSystem.Enums;
using ToolControlSystem.Interfaces;
using ToolControlSystem.Wcf;
using ToolControlSystem.Wcf.DbStreaming;
using Xunit;

namespace BackEnd.Tests.Admin;
public partial class AdminTests
{
    /// <summary>
    /// Reads the stream to its end, so a reply can be read only once.
    /// </summary>
    private static byte[] Bytes(Stream stream)
    {
        using (var copy = new MemoryStream())
        {
            stream.CopyTo(copy);
            return copy.ToArray();
        }
    }

    /// <summary>
    /// The whole reply is buffered in a MemoryStream before the formatter reads it.
    /// </summary>
    private static object Deserialize(Stream stream) => new BinaryFormatter().Deserialize(new MemoryStream(Bytes(stream)));

    [Fact]
    public void AttachmentsArePushedListedLinkedPulledAndDeleted()
    {
        // The tool copies the master and default tool ids of the first Tools row and is kept at
        // location 1.
        var tool = mService.AddTool(1);
        var files = Own(mService.Files());
        var push = new WcfAttachmentPushRequest
        {
            ObjectType = WcfAttachmentInfoTransferRequest.ObjectTypes.ToolObjectType, TypeIndex = tool, FileName = "manual.pdf", DisplayName = "Manual", UploadedByEmployeeId = mService.SuperuserId,
        };
        var content = Encoding.UTF8.GetBytes("%PDF torque wrench manual");
        // PushFile takes only the stream. The request is set as
        // GenericContext<WcfFileTransferRequest>.Current inside an OperationContextScope on this
        // channel, so the call made in that scope carries it.
        void Push(WcfAttachmentPushRequest request)
        {
            using (new OperationContextScope((IContextChannel)files))
            {
                GenericContext<WcfFileTransferRequest>.Current = new GenericContext<WcfFileTransferRequest>(request);
                files.PushFile(new MemoryStream(content));
            }
        }
        Push(push);
        // A push is logged under the file name, and the signed-in admin is sent the log entries.
        Logged("manual.pdf");
        Push(new WcfAttachmentPushRequest { ObjectType = WcfAttachmentInfoTransferRequest.ObjectTypes.EmployeeObjectType, TypeIndex = mService.SuperuserId,
            FileName = "badge-form.pdf", DisplayName = "Badge form", UploadedByEmployeeId = mService.SuperuserId });
        Logged("badge-form.pdf");
        // For an employee attachment, the log entry names that employee as the affected one.
        Assert.Equal(mService.SuperuserId, Convert.ToInt32(mService.Scalar("SELECT AffectedEmployeeID FROM EventLog WHERE Data = N'badge-form.pdf'")));
        var type = WcfAttachmentInfoTransferRequest.ObjectTypes.ToolObjectType;
        // Only the tool's attachment is listed; the employee's is stored under another object
        // type.
        var file = Assert.Single(mAdmin.GetAttachmentInfo(type, tool));
        Assert.Equal(("manual.pdf", "Manual"), (file.FileName, file.DisplayName));
        var pull = new WcfAttachmentPullRequest { ObjectType = type, TypeIndex = tool, FileName = "manual.pdf", AttachmentId = file.Id };
        // The pull names the attachment by the Id from the listing, and the bytes come back
        // exactly as pushed.
        Assert.Equal(content, Bytes(files.PullFile(pull)));

        // A link has no content to push; it is listed after the file.
        mAdmin.AddAttachmentLink(type, tool, new WcfAttachmentFileInfo { DisplayName = "Online manual", FileLink = new Uri("http://127.0.0.1/manuals/wrench.html") });
        Assert.Equal(new[] { "Manual", "Online manual" }, mAdmin.GetAttachmentInfo(type, tool).Select(a => a.DisplayName));
        // Deleting the file leaves the link, and a later pull of the deleted file faults.
        mAdmin.DeleteAttachment(type, tool, file);
        Logged("manual.pdf");
        Assert.Equal("Online manual", Assert.Single(mAdmin.GetAttachmentInfo(type, tool)).DisplayName);
        Assert.Throws<FaultException<CustomFault>>(() => files.PullFile(pull));

        // Faults are read on Checked. A link with no FileLink gives OperationNotSupported, and
        // deleting the file a second time gives FileNotFoundOnTe.
        Assert.Equal(ConditionCodes.OperationNotSupported, Fault(() => mService.Checked.AddAttachmentLink(type, tool, new WcfAttachmentFileInfo { DisplayName = "No link" })));
        Assert.Equal(ConditionCodes.FileNotFoundOnTe, Fault(() => mService.Checked.DeleteAttachment(type, tool, file)));
    }

    [Fact]
    public void DatabaseStreamsServeEveryKindTheAdminAsksFor()
    {
        // A unit with known text, so that the Units stream has a row to find.
        var unit = mAdmin.UnitUpdate(new WcfUnit { CustomText = Text("Litre") });
        // The tool is kept at the connected device's location, so both the ToolDisplay stream and
        // the Tools stream for that location include it.
        var tool = mService.AddTool(mService.ConnectedDevice);
        var files = Own(mService.Files());
        // DatabaseFile is a file type, not asked of DbStream.
        foreach (var kind in Enum.GetValues(typeof(DbStreamDataTypes)).Cast<DbStreamDataTypes>().Where(k => k != DbStreamDataTypes.DatabaseFile))
        {
            // Customizations and ToolQuantityMonitors take their own request types. Every other
            // kind uses WcfDbStreamRequest, keyed by the tool for ToolDisplay, by the connected
            // device's location when the kind's name ends in File (for example, DrawerDataFile),
            // and with no key otherwise.
            var request = kind == DbStreamDataTypes.Customizations ? new WcfCustomizationStreamRequest()
                : kind == DbStreamDataTypes.ToolQuantityMonitors ? new WcfDbToolQuantityMonitorStreamRequest { LocationId = 1 }
                : new WcfDbStreamRequest { DataType = kind, DataKey = kind == DbStreamDataTypes.ToolDisplay ? tool : kind.ToString().EndsWith("File") ? mService.ConnectedDevice : (int?)null };
            // Record.Exception keeps each kind's failure, so the message names the kind that
            // failed.
            Exception failure = Record.Exception(() => Assert.NotNull(Deserialize(files.DbStream(request))));
            Assert.True(failure == null, $"{kind}: {failure}");
        }
        Assert.Equal("Hello world", Deserialize(files.DbStream(new WcfDbStreamRequest { DataType = DbStreamDataTypes.Init })));
        // Links customization 7 to the device's location; the LocationCustomization stream then
        // returns that link with 7 as Id2.
        mService.Scalar("INSERT INTO CustomizationsLocations (LocationID, CustomizationID) VALUES (@l, 7)", "@l", mService.ConnectedDevice);
        Assert.Equal(new[] { 7 }, ((IEnumerable<WcfIdRelation>)Deserialize(files.DbStream(new WcfDbStreamRequest { DataType = DbStreamDataTypes.LocationCustomization,
            DataKey = mService.ConnectedDevice }))).Select(r => r.Id2));
        Assert.Contains(((IEnumerable<WcfUnit>)Deserialize(files.DbStream(new WcfDbStreamRequest { DataType = DbStreamDataTypes.Units }))), u => u.Id == unit.Id && u.CustomText.en == "Litre");
        Assert.Equal(tool, ((WcfToolDisplay)Deserialize(files.DbStream(new WcfDbStreamRequest { DataType = DbStreamDataTypes.ToolDisplay, DataKey = tool }))).Tool.ID);
        Assert.Contains(((IEnumerable<WcfTool>)Deserialize(files.DbStream(new WcfDbStreamRequest { DataType = DbStreamDataTypes.Tools, DataKey = mService.ConnectedDevice }))), t => t.ID == tool);
        // DrawerDataFile with no DataKey faults; in the loop it was given the device location.
        Assert.Throws<FaultException<CustomFault>>(() => files.DbStream(new WcfDbStreamRequest { DataType = DbStreamDataTypes.DrawerDataFile }));
    }

    [Fact]
    public void ReportDataAndUpdatesAreDownloaded()
    {
        var files = Own(mService.Files());
        // The Employees report comes back as rows of cell strings, and the super user's name is
        // among them.
        var rows = (List<string[]>)Deserialize(files.PullSectionReportData(new WcfReportRequestData(ReportTypes.Employees, null, "en-US", "UTC", 1, null, 0, false)));
        Assert.Contains(rows, r => r.Contains("Super") && r.Contains("User"));

        // Each update kind is paired with the download call that serves it.
        var downloads = new (FileTypes Type, Func<IFileStreamService, Stream> Download)[]
        {
            (FileTypes.ServiceFiles, f => f.DownloadAdminUpdate()), (FileTypes.Upgrades, f => f.DownloadDeviceUpdate()),
            (FileTypes.ToolCribUpgrades, f => f.DownloadToolCribUpdate()), (FileTypes.KioskUpgrades, f => f.DownloadKioskUpdate()),
            (FileTypes.PortalUpgrades, f => f.DownloadPortalUpdate()),
        };
        foreach (var (kind, download) in downloads)
        {
            // The locator, given AdminService.Version as the file name, yields the path that the
            // download serves, so the package text written there comes back unchanged.
            var locator = new FileTypesLocator(new WcfFileTransferRequest { Type = kind, FileName = AdminService.Version }, true);
            File.WriteAllText(locator.FullPath, "update package " + kind);
            Assert.Equal("update package " + kind, Encoding.UTF8.GetString(Bytes(download(files))));
        }
        // A service-files version with no file on disk faults.
        Assert.Throws<FaultException<CustomFault>>(() => files.PullFile(new WcfFileTransferRequest { Type = FileTypes.ServiceFiles, FileName = "0.0.0.1" }));
    }
}
