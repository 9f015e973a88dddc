/*
 * Fixed string codes for startup and runtime failures, grouped by prefix into SQL, API, UI and
 * background work.
 */
namespace MobileDeviceManager.Services
{
    /// <summary>
    /// Machine-readable diagnostic codes for startup / runtime issues.
    /// </summary>
    public static class ManagerKnownErrorCodes
    {
        /// <summary>
        /// Each value is its member name in upper snake case, such as SqlNotConfigured becoming
        /// SQL_NOT_CONFIGURED, so any code maps back to its constant.
        /// </summary>
        public const string SqlNotConfigured = "SQL_NOT_CONFIGURED";
        public const string SqlUnavailable = "SQL_UNAVAILABLE";
        public const string SqlSchemaInvalid = "SQL_SCHEMA_INVALID";
        public const string ApiPortBusy = "API_PORT_BUSY";
        public const string ApiStartFailed = "API_START_FAILED";
        public const string ApiHealthDown = "API_HEALTH_DOWN";
        public const string UiAccessibility = "UI_ACCESSIBILITY";
        public const string UiUnhandled = "UI_UNHANDLED";
        public const string BackgroundUnhandled = "BACKGROUND_UNHANDLED";
    }
}
