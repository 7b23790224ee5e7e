using System.Collections.Generic;

namespace ToolControlSystem.Enums
{
    /// <summary>
    /// Profile permissions. The value indexes an employee's combined permission array, so every
    /// value stays below 1024: ids from 1024 to 1151 set a tool status (status id - 1 + 1024) and
    /// ids from 1152 to 1279 clear one (status id - 1 + 1152). Callers combine permissions with |
    /// and check the result as one: a permission's bits hold those of the permissions it implies
    /// (ReadDevice in the tool permissions, StatusTypesRead in StatusTypesWrite, the ROI,
    /// status type and profile view permissions in ProfilesWrite, PermissiveToolListRequester in
    /// PermissiveToolListMemberMustBePublic).
    /// </summary>
    public enum Permissions
    {
        Read = 0,
        Write = 1,
        Update = 2,
        CreateUpdateEmployee = 3,
        UpdateBadge = 4,
        Roaming = 5,
        UserAccess = 6,
        LocationBased = 7,
        View = 8,
        Create = 9,
        AddDeviceToExistingInstance = 10,
        VIEW_AUTHORIZED_GROUP_USERS = 11,
        MODIFY_AUTHORIZED_GROUP_USERS = 12,
        DELETE_GROUP = 13,
        DeviceGet = 14,
        ReadDevice = 64,
        Communications = 16,
        StatusTypesRead = 129,
        StatusTypesWrite = 131,
        VIEW_TOOL_ISSUING = 19,
        MODIFY_TOOL_ISSUING = 20,
        ProfilesWrite = 415,
        ROIsWrite = 257,
        MfgProfilesView = 258,
        MountProfilesView = 260,
        RegradeProfilesView = 264,
        ReprocessProfilesView = 272,
        Notifications = 27,
        ReadTool = 65,
        View_Tool = 29,
        CreateUpdateTool = 66,
        ReadToolMaintenance = 68,
        CreateUpdateToolMaintenance = 72,
        CreateCompleteToolSessions = 33,
        PermissiveToolListRequester = 512,
        PermissiveToolListMemberMustBePublic = 513,
        VIEW_EVENT_LOG = 36,
    }

    /// <summary>
    /// The permissions shown under each heading of the permission list.
    /// </summary>
    public static class PermissionsGroupings
    {
        public static readonly List<Permissions> EmployeeGroupPermissions = new List<Permissions>
        {
            Permissions.Read, Permissions.Write, Permissions.Update, Permissions.CreateUpdateEmployee,
            Permissions.UpdateBadge, Permissions.Roaming, Permissions.UserAccess, Permissions.LocationBased,
        };

        public static readonly List<Permissions> LocationGroupPermissions = new List<Permissions>
        {
            Permissions.View, Permissions.Create, Permissions.AddDeviceToExistingInstance,
        };

        public static readonly List<Permissions> GroupGroupPermissions = new List<Permissions>
        {
            Permissions.VIEW_AUTHORIZED_GROUP_USERS, Permissions.MODIFY_AUTHORIZED_GROUP_USERS, Permissions.DELETE_GROUP,
        };

        public static readonly List<Permissions> DeviceAccessGroupPermissions = new List<Permissions>
        {
            Permissions.DeviceGet, Permissions.ReadDevice, Permissions.Communications,
        };

        public static readonly List<Permissions> ToolStatusGroupPermissions = new List<Permissions>
        {
            Permissions.StatusTypesRead, Permissions.StatusTypesWrite, Permissions.VIEW_TOOL_ISSUING, Permissions.MODIFY_TOOL_ISSUING,
        };

        public static readonly List<Permissions> SystemGroupPermissions = new List<Permissions>
        {
            Permissions.ProfilesWrite, Permissions.ROIsWrite, Permissions.MfgProfilesView, Permissions.MountProfilesView,
            Permissions.RegradeProfilesView, Permissions.ReprocessProfilesView, Permissions.Notifications,
        };

        public static readonly List<Permissions> ToolGroupPermissions = new List<Permissions>
        {
            Permissions.ReadTool, Permissions.View_Tool, Permissions.CreateUpdateTool, Permissions.ReadToolMaintenance,
            Permissions.CreateUpdateToolMaintenance, Permissions.CreateCompleteToolSessions,
            Permissions.PermissiveToolListRequester, Permissions.PermissiveToolListMemberMustBePublic,
        };

        public static readonly List<Permissions> ReportsGroupPermissions = new List<Permissions>
        {
            Permissions.VIEW_EVENT_LOG,
        };
    }
}
