/*
 * Checks the protected profiles and their granting rows against the database and applies any
 * corrections through the regular service updaters. Active profiles are read first,
 * ProfilesTableFiller computes the profile corrections, and each is applied before the granting
 * pass, which compares active profiles with ProfilesGrantingDb. A running text log is built across
 * both passes and written once in the finally block, so it is recorded whether the run succeeds or
 * throws.
 */
using Common;
using ToolControlDatabase;
using System;
using System.Data.Common;
using ToolControlSystem.Wcf;
using System.Collections.Generic;
using ToolControlDatabase.TableFillers;
using System.Text;
using ToolControlDatabase.Getters;
using ToolControlDatabase.Update;
using ToolControlDatabase.ChangeLogging;
using ToolControlService.UpdateManagers;
using Microsoft.Practices.Composite.Events;

namespace ToolControlService.Constants
{
    public static class ProfileDefaultChecker
    {
        public static void VerifyAndFixDefaultProfiles(DbConnection dbConnection)
        {
            var outputMessage = new StringBuilder("Starting");

            try
            {
                // One LogInfo, with employee id -1 and a single timestamp taken here, is shared by
                // every update in both passes.
                var loginfo = new LogInfo(connection: dbConnection, employeeId: -1, timestampUtc: DateTime.UtcNow);

                var profileGetter = new WcfProfileGetter(connection: dbConnection, condition: null, orderBy: null);
                List<WcfProfile> currentProfiles = profileGetter.FilterByActive();

                outputMessage.AppendLine("Validating protected profiles in db");

                foreach (WcfProfile profile in ProfilesTableFiller.GetUpdatesToProtectedProfiles(
                    profiles: currentProfiles,
                    info: outputMessage))
                {
                    outputMessage.AppendLine(profile.LogInfo());

                    // make the update
                    new ProfileServiceUpdater(update: profile, idUpdateCallback: null).ManageUpdate(logInfo: loginfo, eventAggregator: null);
                }

                outputMessage.AppendLine("Validating granting profiles for protected profiles in db");

                // The granting pass calls FilterByActive again rather than reusing
                // currentProfiles, so it works from what the getter returns after the profile
                // corrections above have been applied.
                var grantingDb = new ProfilesGrantingDb(connection: dbConnection);

                // get the list of changes
                foreach (WcfProfilesGrantingUpdate update in ProfilesTableFiller.GetUpdatesToProtectedProfilesGranting(
                    profiles: profileGetter.FilterByActive(),
                    grantings: grantingDb,
                    info: outputMessage))
                {
                    outputMessage.AppendLine(update.LogInfo());

                    // make the update
                    new ProfilesGrantingServiceUpdater(update: update).ManageUpdate(logInfo: loginfo, eventAggregator: null);
                }

                outputMessage.AppendLine("Finished validating protected profiles and granting");
            }
            catch (Exception e)
            {
                // The error is appended to the log text and then rethrown unchanged, so callers
                // still see the failure.
                outputMessage.AppendLine($"Error: {e}");
                throw;
            }
            finally
            {
                Log.Write(text: outputMessage.ToString());
            }
        }
    }
}
