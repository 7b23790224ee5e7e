using System;
using System.Data.Common;
using System.Linq;
using ToolControlDatabase;
using ToolControlDatabase.ChangeLogging;
using ToolControlDatabase.Update;
using ToolControlService.UpdateManagers;
using ToolControlSystem.Enums;
using ToolControlSystem.Wcf;
using Xunit;

namespace BackEnd.Tests.Events
{
    public class NotificationTests
    {
        [Fact]
        public void SavedNotificationIsFoundForItsStatusAtTheLocationAndBelow()
        {
            using (var c = EventsDatabase.Create("EventsNotification"))
            {
                // Location 1 is the root, 5 a device below it; employee 7 has e-mail and a phone,
                // employee 8 only e-mail and is in group 2, employee 9 is deactivated.
                EnsureTable(c, "LocationsClosure", "Ancestor INT NOT NULL, Descendant INT NOT NULL, Depth INT NOT NULL");
                EnsureTable(c, "Employees", "ID INT IDENTITY(1,1) PRIMARY KEY, FirstName NVARCHAR(50) NULL, Email NVARCHAR(256) NULL, CellPhone NVARCHAR(50) NULL, " +
                                            "Carrier INT NULL, Deactivated BIT NOT NULL, HomeLocationID INT NOT NULL");
                EnsureTable(c, "Groups", "ID INT IDENTITY(1,1) PRIMARY KEY, Name NVARCHAR(100) NOT NULL, Deactivated BIT NOT NULL, HomeLocationID INT NOT NULL");
                EnsureTable(c, "EmployeesGroups", "EmployeeID INT NOT NULL, GroupID INT NOT NULL");
                DbRows.Execute(c, "DELETE FROM LocationsClosure");
                DbRows.Execute(c, "INSERT INTO LocationsClosure (Ancestor, Descendant, Depth) VALUES (1, 1, 0), (1, 5, 1), (5, 5, 0)");
                DbRows.Execute(c, "SET IDENTITY_INSERT Employees ON; INSERT INTO Employees (ID, FirstName, Email, CellPhone, Carrier, Deactivated, HomeLocationID) VALUES " +
                                  "(7, 'A', 'a@example.com', '5550100', 2, 0, 1), (8, 'B', 'b@example.com', NULL, NULL, 0, 1), (9, 'C', 'c@example.com', NULL, NULL, 1, 1); " +
                                  "SET IDENTITY_INSERT Employees OFF");
                DbRows.Execute(c, "SET IDENTITY_INSERT Groups ON; INSERT INTO Groups (ID, Name, Deactivated, HomeLocationID) VALUES (2, 'G', 0, 1); SET IDENTITY_INSERT Groups OFF");
                DbRows.Execute(c, "INSERT INTO EmployeesGroups (EmployeeID, GroupID) VALUES (8, 2), (9, 2)");

                var log = new LogInfo(c, 1, DateTime.UtcNow);
                var toEmployee = new WcfNotificationUpdate { LocationId = 1, StatusTypeId = (int)ToolStatuses.Missing, EmployeeId = 7 };
                var toGroup = new WcfNotificationUpdate { LocationId = 5, StatusTypeId = (int)ToolStatuses.Missing, GroupId = 2 };
                foreach (var update in new[] { toEmployee, toGroup })
                {
                    var updater = new NotificationServiceUpdater(update);
                    Assert.Empty(updater.Validate(log));
                    updater.ManageUpdate(log);
                }
                Assert.NotEmpty(new NotificationServiceUpdater(new WcfNotificationUpdate { LocationId = 1, StatusTypeId = (int)ToolStatuses.Missing, EmployeeId = 7 }).Validate(log));

                var db = new NotificationsDb(c, true);
                Assert.Equal(2, db.GetListOfAll().Count);
                var recipients = db.GetRecipientsForEvent(ToolStatuses.Missing, 5);
                Assert.Equal(new[] { "a@example.com", "b@example.com" }, recipients.Where(r => r.SendEmail).Select(r => r.EmailAddress).OrderBy(a => a));
                var text = recipients.Single(r => !r.SendEmail);
                Assert.Equal(("5550100", 2, 1, (int?)7), (text.CellPhone, text.Carrier, text.SourceId, text.DestEmployeeId));
                Assert.Equal(5, recipients.Single(r => r.EmailAddress == "b@example.com").SourceId);

                Assert.Equal(2, db.GetRecipientsForEvent(ToolStatuses.Missing, 1).Count);
                Assert.Empty(db.GetRecipientsForEvent(ToolStatuses.Failed, 5));
            }
        }

        /// <summary>
        /// The people and location tables come from their areas' schema; made here where this
        /// build lacks them.
        /// </summary>
        private static void EnsureTable(DbConnection c, string name, string columns)
        {
            if (DbRows.Values<string>(c, "SELECT TABLE_NAME FROM INFORMATION_SCHEMA.TABLES WHERE TABLE_NAME = @name", "@name", name).Count == 0)
            {
                DbRows.Execute(c, $"CREATE TABLE {name} ({columns})");
            }
        }
    }
}
