namespace ToolControlSystem.Enums
{
    /// <summary>
    /// Event-log actions; stored by number and listed by name by the legacy web service.
    /// </summary>
    public enum LogActions
    {
        StatusChanged = 0,
        StatusRequestByID = 1,
        StatusRequestByBarcode = 2,
        DisplayConnected = 3,
        DisplayDisconnected = 4,
        ShutDown = 5,
        Added = 6,
        Changed = 7,
        Deleted = 8,
    }

    /// <summary>
    /// Service parameters; the member name is the NAME column of the Parameters table.
    /// </summary>
    public enum ParameterNamesService
    {
        SmtpHostName,
        SmtpFromName,
        SmtpFromAddress,
        SmtpUserName,
        SmtpPassword,
        VerificationRequired,
        CalibrationMaintenance,
        InspectionMaintenance,
        MaintenanceTypeDueDateID,
        MaintenanceTypeRoutineInspectionDueDateID,
        ToolUserDefined1LabelService,
        ToolUserDefined2LabelService,
    }

    public enum AuthenticationResult
    {
        Success = 0,
        SuccessRenewalPeriodExpired = 1,
        InvalidCredentials = 2,
        NoNewPassword = 3,
        OldPasswordIsNew = 4,
        NewPasswordTooShort = 5,
        ServiceError = 6,
    }

    /// <summary>
    /// What a device joins or logs in with; 0 is a badge.
    /// </summary>
    public enum CredentialTypes
    {
        Badge = 0,
        UserNamePassword = 1,
    }

    /// <summary>
    /// Which audit images a device keeps, as named to the legacy web service.
    /// </summary>
    public enum ImageStorageOptions
    {
        None = 0,
        OpenOnly = 1,
        CloseOnly = 2,
        BothOpenClose = 3,
    }

    public enum UserDefinedFieldDataTypes
    {
        Text = 0,
        Numeric = 1,
    }

    public enum UserDefinedFieldTargets
    {
        Tool = 0,
        MasterTool = 1,
    }

    /// <summary>
    /// Why a tool status was set or cleared; logged with the status change.
    /// </summary>
    public enum StatusLogReasons
    {
        None = 0,
        Default = 1,
    }

    public enum ValidationErrorTypes
    {
        NotApplicable = 0,
        StaleUpdate = 1,
        ToolControlled = 2,
        IdCardConflict = 3,
        ValidLoginRequired = 4,
        kMaxSize = 5,
        Required = 6,
        OutOfRange = 7,
        Conflict = 8,
        InvalidFormat = 9,
    }

    /// <summary>
    /// The field a validation error refers to.
    /// </summary>
    public enum FieldTypes
    {
        SerialNumber = 0,
        SqlPassword = 1,
        ToolID = 2,
        ToolParentIdentifier = 3,
        kImageData = 4,
        DatabaseServer = 5,
        DatabaseName = 6,
        DatabaseUser = 7,
        ServicePort = 8,
        ServiceStreamingPort = 9,
        ServiceHttpsHostName = 10,
        ServiceHttpsPort = 11,
        ApiHttpPort = 12,
        ApiHttpsPort = 13,
        SmtpHostName = 14,
        SmtpHostPort = 15,
        SmtpFromAddress = 16,
        SmtpUserName = 17,
        SmtpPassword = 18,
    }

    public enum ReportAttachmentTypes
    {
        HTML = 0,
        MIMEHTML = 1,
    }
}
