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

namespace BackEnd.Tests.Admin
{
    public partial class AdminTests
    {
        private static byte[] Bytes(Stream stream)
        {
            using (var copy = new MemoryStream())
            {
                stream.CopyTo(copy);
                return copy.ToArray();
            }
        }

        private static object Deserialize(Stream stream) => new BinaryFormatter().Deserialize(new MemoryStream(Bytes(stream)));

        [Fact]
        public void ConnectionServiceSessionAndRoiInfoAreServed()
        {
            var info = mAdmin.AdminConnect("admin-test", AdminService.Version);
            Assert.Equal((AdminService.Version, mService.Preferences.ServiceStreamingPort), (info.BasicInfo.SoftwareVersion, info.BasicInfo.StreamingPort));
            Assert.Equal((mService.Preferences.DatabaseServer, mService.DatabaseName), (info.DbConnectionInfo.DatabaseServer, info.DbConnectionInfo.DatabaseName));
            var service = mAdmin.GetServiceInfo();
            Assert.Equal((mService.Preferences.ServicePort, mService.Preferences.ServiceStreamingPort), (service.ServicePort, service.StreamingPort));

            mService.Device.ReportSession(new WcfSession { SessionID = 7, SerialNumber = "T24CA002" });
            var session = mAdmin.GetSessionInfo(mService.ConnectedDevice, 7);
            Assert.Equal((7, "T24CA002"), (session.SessionID, session.SerialNumber));
            Assert.Empty(session.FilesAvailable);
            var synced = mService.Device.SyncDeviceDrawer(new WcfDeviceDrawerSyncInfo
            {
                DeviceLocationID = mService.ConnectedDevice, Drawer = 3,
                PocketInfo = new List<WcfPocketSyncData> { new WcfPocketSyncData { Pocket = new WcfPocket(), Roi = new WcfRoi { X = 10, Y = 20, Width = 30, Height = 40 } } },
            }, mService.SuperuserId);
            var roi = mAdmin.GetRoiInfo(synced[0].Roi.ID);
            Assert.Equal((10, 20, 30, 40), (roi.X, roi.Y, roi.Width, roi.Height));
            Assert.Equal(ConditionCodes.EmployeeNotLoggedIn, Fault(() => Own(mService.Plain()).GetRoiInfo(roi.ID)).Condition.Condition);
        }

        [Fact]
        public void AttachmentsArePushedListedLinkedPulledAndDeleted()
        {
            var tool = mService.AddTool(1);
            var files = Own(mService.Files());
            var push = new WcfAttachmentPushRequest
            {
                ObjectType = WcfAttachmentInfoTransferRequest.ObjectTypes.ToolObjectType, TypeIndex = tool, FileName = "manual.pdf", DisplayName = "Manual", UploadedByEmployeeId = mService.SuperuserId,
            };
            var content = Encoding.UTF8.GetBytes("%PDF torque wrench manual");
            using (new OperationContextScope((IContextChannel)files))
            {
                GenericContext<WcfFileTransferRequest>.Current = new GenericContext<WcfFileTransferRequest>(push);
                files.PushFile(new MemoryStream(content));
            }
            Logged("manual.pdf");
            var type = WcfAttachmentInfoTransferRequest.ObjectTypes.ToolObjectType;
            var file = Assert.Single(mAdmin.GetAttachmentInfo(type, tool));
            Assert.Equal(("manual.pdf", "Manual"), (file.FileName, file.DisplayName));
            var pull = new WcfAttachmentPullRequest { ObjectType = type, TypeIndex = tool, FileName = "manual.pdf", AttachmentId = file.Id };
            Assert.Equal(content, Bytes(files.PullFile(pull)));

            mAdmin.AddAttachmentLink(type, tool, new WcfAttachmentFileInfo { DisplayName = "Online manual", FileLink = new Uri("http://127.0.0.1/manuals/wrench.html") });
            Assert.Equal(new[] { "Manual", "Online manual" }, mAdmin.GetAttachmentInfo(type, tool).Select(a => a.DisplayName));
            mAdmin.DeleteAttachment(type, tool, file);
            Logged("manual.pdf");
            Assert.Equal("Online manual", Assert.Single(mAdmin.GetAttachmentInfo(type, tool)).DisplayName);
            Assert.Throws<FaultException<CustomFault>>(() => files.PullFile(pull));

            Assert.Equal(ConditionCodes.OperationNotSupported, Fault(() => mService.Checked.AddAttachmentLink(type, tool, new WcfAttachmentFileInfo { DisplayName = "No link" })).Condition.Condition);
            Assert.Equal(ConditionCodes.FileNotFoundOnTe, Fault(() => mService.Checked.DeleteAttachment(type, tool, file)).Condition.Condition);
        }

        [Fact]
        public void DatabaseStreamsServeEveryKindTheAdminAsksFor()
        {
            var unit = mAdmin.UnitUpdate(new WcfUnit { CustomText = Text("Litre") });
            var tool = mService.AddTool(mService.ConnectedDevice);
            var files = Own(mService.Files());
            foreach (DbStreamDataTypes kind in Enum.GetValues(typeof(DbStreamDataTypes)))
            {
                if (kind == DbStreamDataTypes.DatabaseFile)
                    continue;
                WcfDbStreamRequest request;
                switch (kind)
                {
                    case DbStreamDataTypes.Customizations:
                        request = new WcfCustomizationStreamRequest();
                        break;
                    case DbStreamDataTypes.ToolQuantityMonitors:
                        request = new WcfDbToolQuantityMonitorStreamRequest { LocationId = 1 };
                        break;
                    case DbStreamDataTypes.DeviceParametersFile:
                    case DbStreamDataTypes.DrawerDataFile:
                    case DbStreamDataTypes.PocketSignatureFile:
                        request = new WcfDbStreamRequest { DataType = kind, DataKey = mService.ConnectedDevice };
                        break;
                    case DbStreamDataTypes.ToolDisplay:
                        request = new WcfDbStreamRequest { DataType = kind, DataKey = tool };
                        break;
                    default:
                        request = new WcfDbStreamRequest { DataType = kind, EventData = new WcfEventLogStreamFilter() };
                        break;
                }
                Exception failure = Record.Exception(() => Assert.NotNull(Deserialize(files.DbStream(request))));
                Assert.True(failure == null, $"{kind}: {failure}");
            }
            Assert.Equal("Hello world", Deserialize(files.DbStream(new WcfDbStreamRequest { DataType = DbStreamDataTypes.Init })));
            Assert.Contains(((IEnumerable<WcfUnit>)Deserialize(files.DbStream(new WcfDbStreamRequest { DataType = DbStreamDataTypes.Units }))), u => u.Id == unit.Id && u.CustomText.en == "Litre");
            Assert.Equal(tool, ((WcfToolDisplay)Deserialize(files.DbStream(new WcfDbStreamRequest { DataType = DbStreamDataTypes.ToolDisplay, DataKey = tool }))).Tool.ID);
            Assert.Contains(((IEnumerable<WcfTool>)Deserialize(files.DbStream(new WcfDbStreamRequest { DataType = DbStreamDataTypes.Tools, DataKey = mService.ConnectedDevice }))), t => t.ID == tool);
            Assert.Throws<FaultException<CustomFault>>(() => files.DbStream(new WcfDbStreamRequest { DataType = DbStreamDataTypes.DrawerDataFile }));
        }

        [Fact]
        public void ReportDataAndUpdatesAreDownloaded()
        {
            var files = Own(mService.Files());
            var rows = (List<string[]>)Deserialize(files.PullSectionReportData(new WcfReportRequestData(ReportTypes.Employees, null, "en-US", "UTC", 1, null, 0, false)));
            Assert.Contains(rows, r => r.Contains("Super") && r.Contains("User"));

            var downloads = new (FileTypes Type, Func<IFileStreamService, Stream> Download)[]
            {
                (FileTypes.ServiceFiles, f => f.DownloadAdminUpdate()), (FileTypes.Upgrades, f => f.DownloadDeviceUpdate()),
                (FileTypes.ToolCribUpgrades, f => f.DownloadToolCribUpdate()), (FileTypes.KioskUpgrades, f => f.DownloadKioskUpdate()),
                (FileTypes.PortalUpgrades, f => f.DownloadPortalUpdate()),
            };
            foreach (var (kind, download) in downloads)
            {
                var locator = new FileTypesLocator(new WcfFileTransferRequest { Type = kind, FileName = AdminService.Version }, true);
                File.WriteAllText(locator.FullPath, "update package " + kind);
                Assert.Equal("update package " + kind, Encoding.UTF8.GetString(Bytes(download(files))));
            }
            Assert.Throws<FaultException<CustomFault>>(() => files.PullFile(new WcfFileTransferRequest { Type = FileTypes.ServiceFiles, FileName = "0.0.0.1" }));
        }
    }
}
