/*
 * Serves a database stream request by choosing, from the request's DataType, a getter or Db class
 * built on the supplied connection and returning its result as an untyped object. Most types treat
 * the optional DataKey as a filter: with a key they return a narrowed list, without one the full
 * list. The device file types require a key and throw when it is absent. Customizations,
 * ToolQuantityMonitors and ToolDisplay read extra fields from derived request types.
 * GetStreamResponseForDataKey serves the types whose key is a primary key, returning one item or
 * everything.
 */
using System;
using System.Data.Common;
using System.Collections.Generic;
using ToolControlDatabase;
using ToolControlDatabase.Getters;
using ToolControlDatabase.Update;
using ToolControlOperations.EventLog;
using ToolControlService.FileManagement;
using ToolControlSystem;
using ToolControlSystem.Enums;
using ToolControlSystem.Interfaces;
using ToolControlSystem.Wcf;

namespace ToolControlService
{
    public static class DbStreamRequestFiller
    {
        /// <summary>
        /// Callers must handle several result shapes, because the object returned can be a list, a
        /// single record, service parameters or a plain string, depending on DataType and on
        /// whether DataKey is set. The user-defined field cache is passed only to the MasterTools
        /// and ToolDisplay getters.
        /// </summary>
        public static object FillRequest(WcfDbStreamRequest request, DbConnection dbConnection, IUserDefinedFieldCacheProvider udfCache)
        {
            // Every assignment in this method sets the flag to true, so each constructor that
            // takes it receives true. This includes Notifications, LocationTemplates and
            // PocketSignatureFile, which do not reassign it.
            bool readOnlyDespiteVersionStamp = true;
            switch (request.DataType)
            {
                case DbStreamDataTypes.Init:
                    // Returns a constant string without using the connection.
                    return "Hello world";
                case DbStreamDataTypes.AuditTypes:
                    return (new WcfAuditTypeGetter(dbConnection)).GetAll();
                case DbStreamDataTypes.AuditTypesLocations:
                    return (new AuditTypesLocationsDb(dbConnection)).GetListOfAll();
                case DbStreamDataTypes.AuditTypesMaintenanceTypes:
                    return (new AuditTypesMaintenanceTypesDb(dbConnection)).GetListOfAll();
                case DbStreamDataTypes.AuditTypesStatusTypes:
                    return (new AuditTypesStatusTypesDb(dbConnection)).GetListOfAll();
                case DbStreamDataTypes.Battery:
                    // A null DataKey gives every battery, and a set key narrows the list through
                    // the location-based query.
                    if (request.DataKey != null)
                        return new BatteryDb(dbConnection).GetListOfAllForLocation(request.DataKey.Value);
                    return new BatteryDb(dbConnection).GetListOfAll();
                case DbStreamDataTypes.Certifications:
                    return (new WcfCertificationGetter(dbConnection)).GetAll();
                case DbStreamDataTypes.Config:
                    return new WcfConfigGetter(dbConnection).GetAll();
                case DbStreamDataTypes.Customizations:
                {
                    // The cast uses 'as', so a plain WcfDbStreamRequest with this DataType gets
                    // null here and falls through to GetAll instead of failing.
                    var reqCstm = request as WcfCustomizationStreamRequest;
                    if (reqCstm != null)
                    {
                        // Only one filter applies, chosen in order: employee, then location, then
                        // customization id. For example, with EmployeeId 5 and LocationId 9 both
                        // set, only the employee filter for 5 runs.
                        if (reqCstm.EmployeeId != null)
                            return new WcfCustomizationGetter(dbConnection).FilterByDefaultForEmployeeId(reqCstm.EmployeeId.Value);
                        else if (reqCstm.LocationId != null)
                            return new WcfCustomizationGetter(dbConnection).FilterByDefaultForLocationId(reqCstm.LocationId.Value);
                        else if (reqCstm.CustomizationId != null)
                            return new List<WcfCustomization>() { new WcfCustomizationGetter(dbConnection).GetByPrimaryKey(reqCstm.CustomizationId.Value) };
                    }
                    return (new WcfCustomizationGetter(dbConnection)).GetAll();
                }
                case DbStreamDataTypes.CustomTexts:
                    return (new WcfCustomTextGetter(dbConnection)).GetAll();
                case DbStreamDataTypes.DefaultTools:
                    return (new WcfDefaultToolGetter(dbConnection)).GetAll();
                case DbStreamDataTypes.DeviceParametersFile:
                    // A device file has no GetAll fallback, so a missing DataKey throws a
                    // ToolControlException with ConditionCodes.InvalidValue, and the message names
                    // the requested type. DrawerDataFile and PocketSignatureFile follow the same
                    // rule.
                    if (request.DataKey != null)
                        return new DeviceParametersFileMgr(dbConnection).GetAllForDevice(request.DataKey.Value);
                    else
                        throw new ToolControlException(ConditionLocations.BaseServiceToolControlGetSequenceEvent, ConditionCodes.InvalidValue, string.Format("Device Location ID must be specified. Type = {0}", request.DataType));
                case DbStreamDataTypes.Devices:
                    return new WcfDeviceGetter(dbConnection).GetAll();
                case DbStreamDataTypes.DrawerDataFile:
                    if (request.DataKey != null)
                        return new DrawerDataFileMgr(dbConnection).GetAllForDevice(request.DataKey.Value);
                    else
                        throw new ToolControlException(ConditionLocations.BaseServiceToolControlGetSequenceEvent, ConditionCodes.InvalidValue, string.Format("Device Location ID must be specified. Type = {0}", request.DataType));
                case DbStreamDataTypes.Employees:
                    readOnlyDespiteVersionStamp = true;
                    return (new EmployeeDb(dbConnection, readOnlyDespiteVersionStamp).GetListOfAll());
                case DbStreamDataTypes.EmployeeCustomization:
                    // Here the DataKey is the owning employee's id, not the relation's primary
                    // key.
                    if (request.DataKey.HasValue)
                        return new WcfCustomizationRelation_Employee_Getter(dbConnection).FilterByOwnerId(request.DataKey.Value);
                    return (new WcfCustomizationRelation_Employee_Getter(dbConnection)).GetAll();
                case DbStreamDataTypes.EmployeesGroups:
                    return (new EmployeesGroupsDb(dbConnection)).GetListOfAll();
                case DbStreamDataTypes.EmployeeLocationProfiles:
                    return (new EmployeeLocationProfilesDb(dbConnection)).GetListOfAll();
                case DbStreamDataTypes.EmployeeTokens:
                    return (new EmployeeTokensDb(dbConnection)).GetListOfAll();
                case DbStreamDataTypes.EventLog:
                    readOnlyDespiteVersionStamp = true;
                    return new EventLogDb(dbConnection, readOnlyDespiteVersionStamp).GetDisplayByEventStreamRequest(request.EventData);
                case DbStreamDataTypes.Groups:
                    return (new WcfGroupGetter(dbConnection)).GetAll();
                case DbStreamDataTypes.GroupsLocationsProfilesDb:
                    return (new GroupsLocationsProfilesDb(dbConnection)).GetListOfAll();
                case DbStreamDataTypes.IssuedTools:
                    if (request.DataKey.HasValue)
                        return (new IssuedToolDb(dbConnection)).GetListOfAllForDevice(request.DataKey.Value);
                    return (new IssuedToolDb(dbConnection)).GetListOfAll();
                case DbStreamDataTypes.LocalFileServers:
                    return (new WcfLocalFileServerGetter(dbConnection)).GetAll();
                case DbStreamDataTypes.LocationsGeneric:
                    readOnlyDespiteVersionStamp = true;
                    return (new LocationGenericDb(dbConnection, readOnlyDespiteVersionStamp).GetListOfAll());
                case DbStreamDataTypes.Locations:
                    if (request.DataKey.HasValue)
                        return new WcfLocationGetter(dbConnection).FilterByNotDescendantOfLocationId(request.DataKey.Value, true);
                    return (new WcfLocationGetter(dbConnection)).GetAll();
                case DbStreamDataTypes.LocationContacts:
                    return (new LocationsContactsDb(dbConnection)).GetListOfAll();
                case DbStreamDataTypes.LocationCustomization:
                    if (request.DataKey.HasValue)
                        return new WcfCustomizationRelation_Location_Getter(dbConnection).FilterByOwnerId(request.DataKey.Value);
                    return (new WcfCustomizationRelation_Location_Getter(dbConnection)).GetAll();
                case DbStreamDataTypes.LocationsFavorites:
                    return (new WcfLocationsFavoritesGetter(dbConnection)).GetAll();
                case DbStreamDataTypes.LocationTree:
                    // DataKey is ignored, and the whole tree comes back as its link list.
                    return (new LocationTreeDb(dbConnection)).GetCompleteLinkList();
                case DbStreamDataTypes.LocationTemplateItems:
                    if (request.DataKey.HasValue)
                        return new WcfLocationTemplateItemGetter(dbConnection).FilterByTemplateId(request.DataKey.Value);
                    return (new WcfLocationTemplateItemGetter(dbConnection)).GetAll();
                case DbStreamDataTypes.LocationTemplates:
                    // Templates and template links come from the same Db class through separate
                    // calls, so each DataType returns only one of the two lists.
                    return (new LocationTemplateDb(dbConnection, readOnlyDespiteVersionStamp)).GetListOfAllTemplatesOnly();
                case DbStreamDataTypes.LocationTemplateLinks:
                    return (new LocationTemplateDb(dbConnection, readOnlyDespiteVersionStamp)).GetListOfAllLinksOnly();
                case DbStreamDataTypes.MaintenanceTypes:
                    return (new WcfMaintenanceTypeGetter(dbConnection)).GetAll();
                case DbStreamDataTypes.MasterMaintenance:
                    readOnlyDespiteVersionStamp = true;
                    return (new MasterMaintenanceDb(dbConnection, readOnlyDespiteVersionStamp).GetListOfAll());
                case DbStreamDataTypes.MasterTools:
                    return (new WcfMasterToolGetter(dbConnection, udfCache)).GetAll();
                case DbStreamDataTypes.MasterToolsParentChild:
                    return (new WcfMasterToolParentChildGetter(dbConnection)).GetAll();
                case DbStreamDataTypes.Notifications:
                {
                    return (new NotificationsDb(dbConnection, readOnlyDespiteVersionStamp).GetListOfAll());
                }
                case DbStreamDataTypes.Pallets:
                    if (request.DataKey.HasValue)
                        return new WcfPalletGetter(dbConnection).FilterByLocationId(request.DataKey.Value);
                    return (new WcfPalletGetter(dbConnection)).GetAll();
                case DbStreamDataTypes.Parameters:
                    return (new ServiceParametersDb(dbConnection).GetServiceParameters());
                case DbStreamDataTypes.Pockets:
                    if (request.DataKey.HasValue)
                        return new WcfPocketGetter(dbConnection).FilterByDeviceLocation(request.DataKey.Value);
                    return (new WcfPocketGetter(dbConnection)).GetAll();
                case DbStreamDataTypes.PocketSignatureFile:
                    if (request.DataKey != null)
                        return new PocketSignatureFileMgr(dbConnection, readOnlyDespiteVersionStamp).GetAllForDevice(request.DataKey.Value);
                    else
                        throw new ToolControlException(ConditionLocations.BaseServiceToolControlGetSequenceEvent, ConditionCodes.InvalidValue, string.Format("Device Location ID must be specified. Type = {0}", request.DataType));
                case DbStreamDataTypes.Profiles:
                    // There is no unfiltered branch, so only the profiles the getter treats as
                    // active are returned, whatever the DataKey.
                    return new WcfProfileGetter(dbConnection).FilterByActive();
                case DbStreamDataTypes.ProfilesGranting:
                    return (new ProfilesGrantingDb(dbConnection)).GetProfilesGrantingList();
                case DbStreamDataTypes.Reports:
                    return (new WcfReportGetter(dbConnection)).GetAll();
                case DbStreamDataTypes.Roi:
                    if (request.DataKey.HasValue)
                        return new WcfRoiGetter(dbConnection).FilterByLocationId(request.DataKey.Value);
                    return (new WcfRoiGetter(dbConnection)).GetAll();
                case DbStreamDataTypes.ScheduledReports:
                    return (new WcfScheduledReportGetter(dbConnection)).GetAll();
                case DbStreamDataTypes.Shifts:
                    return (new WcfShiftGetter(dbConnection)).GetAll();
                case DbStreamDataTypes.StatusTypes:
                    return (new WcfStatusTypeGetter(dbConnection)).GetAll();
                case DbStreamDataTypes.ToolMaintenance:
                    if (request.DataKey.HasValue)
                        return new WcfToolMaintenanceGetter(dbConnection).FilterByDeviceLocationId(request.DataKey.Value);
                    return (new WcfToolMaintenanceGetter(dbConnection)).GetAll();
                case DbStreamDataTypes.Tools:
                    if (request.DataKey.HasValue)
                        return new WcfToolGetter(dbConnection).FilterByDeviceLocationId(request.DataKey.Value, true);
                    return (new WcfToolGetter(dbConnection)).GetAll();
                case DbStreamDataTypes.ToolsParentChild:
                    if (request.DataKey != null)
                        return new WcfToolsParentChildGetter(dbConnection).FilterByDeviceLocationId(request.DataKey.Value);
                    return (new WcfToolsParentChildGetter(dbConnection)).GetAll();
                case DbStreamDataTypes.ToolQuantityMonitors:
                {
                    // A hard cast, unlike the 'as' used for Customizations, so a request that is
                    // not the quantity-monitor subtype throws InvalidCastException here.
                    var quantityMonitorRequest = (WcfDbToolQuantityMonitorStreamRequest)request;
                    return (new ToolQuantityMonitorsDb(dbConnection)).GetListOfAllForLocation(quantityMonitorRequest.LocationId, quantityMonitorRequest.MasterToolId);
                }
                case DbStreamDataTypes.ToolStatus:
                    if (request.DataKey.HasValue)
                        return new WcfToolStatusGetter(dbConnection).FilterByToolDeviceLocationId(request.DataKey.Value);
                    return (new WcfToolStatusGetter(dbConnection)).GetAll();
                case DbStreamDataTypes.TrackingBags:
                    return (new WcfTrackingBagGetter(dbConnection)).GetAll();
                case DbStreamDataTypes.Units:
                    return (new WcfUnitGetter(dbConnection)).GetAll();
                case DbStreamDataTypes.UserDefinedFields:
                    return (new WcfUserDefinedFieldGetter(dbConnection)).GetAll();
                case DbStreamDataTypes.Verifications:
                    return (new WcfVerificationGetter(dbConnection)).GetAll();
                case DbStreamDataTypes.PersonalTools:
                    // The DataKey is a primary key here: with a key one record comes back, or
                    // NoData is thrown, and without a key the full list comes back.
                    return GetStreamResponseForDataKey(new WcfPersonalToolGetter(dbConnection), request);
                case DbStreamDataTypes.ToolDisplay:
                {
                    var wcfToolDisplayGetter = new WcfToolDisplayGetter(dbConnection, udfCache);
                    // The switch matches on the request's runtime type, so the derived lock-out
                    // and drop-off requests take their own branches, and every other request
                    // reaches default.
                    switch (request)
                    {
                        case WcfToolDisplay_IssuedToolLockOut_StreamRequest lockOutRequest:
                            // The tools issued to the employee are fetched first and then narrowed
                            // by the request type's static FilterByToolboxTools.
                            return WcfToolDisplay_IssuedToolLockOut_StreamRequest.FilterByToolboxTools(wcfToolDisplayGetter.FilterByIssuedToEmployee(lockOutRequest.FilterByEmployeeId));
                        case WcfToolDisplay_DropOffCandidate_StreamRequest dropOffRequest:
                            // When an employee asks for their own tools the permission check is
                            // skipped. For example, filter 7 and requester 7 take the first call,
                            // while filter 7 and requester 3 take the second call, which checks
                            // the requester against both combined permission flags.
                            if (dropOffRequest.FilterByEmployeeId == dropOffRequest.RequestingEmployeeId)
                                return wcfToolDisplayGetter.FilterByIssuedToEmployeeAndDropOffCandidate(dropOffRequest.FilterByEmployeeId);
                            else
                                return wcfToolDisplayGetter.FilterByIssuedToEmployeeAndDropOffCandidateAndPermission(dropOffRequest.FilterByEmployeeId, dropOffRequest.RequestingEmployeeId, Permissions.PermissiveToolListMemberMustBePublic | Permissions.PermissiveToolListRequester);
                        default:
                            // An unfiltered display list is refused outright, so the GetAll branch
                            // of GetStreamResponseForDataKey is never reached from here.
                            if (request.DataKey == null)
                                throw new NotSupportedException("Potentially long GetAll prohibited");

                            // A new getter is built here instead of reusing wcfToolDisplayGetter,
                            // and the key is then used as a primary key for a single record.
                            return GetStreamResponseForDataKey(new WcfToolDisplayGetter(dbConnection, udfCache), request);
                    }
                }
                case DbStreamDataTypes.ToolProcessHistory:
                    return GetStreamResponseForDataKey(new WcfToolProcessHistoryGetter(dbConnection), request);
                // Any DataType without a case ends here, and the message names the unhandled
                // value.
                default:
                    throw new NotImplementedException($"{nameof(request.DataType)} type {request.DataType} not implemented");
            }
        }
        /// <summary>
        /// The result's shape depends on DataKey: with a key it returns a single T_ITEM, and
        /// without one it returns whatever GetAll gives. The class constraint lets a missing record
        /// be compared against null.
        /// </summary>
        private static object GetStreamResponseForDataKey<T_ITEM>(AbstractGetter<T_ITEM> getter, WcfDbStreamRequest request) where T_ITEM : class
        {
            if (request.DataKey.HasValue)
            {
                var itm = getter.GetByPrimaryKey(request.DataKey.Value);
                // A key that matches nothing is reported as a ToolControlException with
                // ConditionCodes.NoData instead of a null result.
                if (itm == null)
                    throw new ToolControlException(ConditionLocations.BaseServiceToolControlGetSequenceEvent, ConditionCodes.NoData);
                return itm;
            }
            return getter.GetAll();
        }
    }
}
