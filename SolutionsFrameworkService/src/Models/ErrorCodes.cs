/*
 * String codes used as exception messages; for example, ActionFailedException passes ActionFailed
 * to its base.
 */
namespace SolutionsFrameworkService.Models
{
    /// <summary>
    /// The codes are static readonly fields rather than constants, so other assemblies read them at
    /// run time instead of compiling the text in.
    /// </summary>
    public class ErrorCodes
    {
        public static readonly string DeviceDetectionError = "device_detection_error";
        public static readonly string AclmXmlEmpty = "aclm_xml_empty";
        public static readonly string AclmParseError = "aclm_xml_parse_error";
        public static readonly string AclmUnknownError = "aclm_unknown_error";
        public static readonly string MelvizaClientError = "idfclient_error";
        public static readonly string PitError = "pit_error";
        /// <summary>
        /// Same text as DeviceDetectionError but with a trailing underscore.
        /// </summary>
        public static readonly string DeviceDetectionErrorCode = "device_detection_error_";
        public static readonly string MalformedOrigin = "malformed_origin";
        public static readonly string OriginNotHp = "origin_not_hp";
        public static readonly string InvalidJsonpCallback = "invalid_jsonp_callback";
        public static readonly string ActionNotFound = "action_not_found";
        public static readonly string ActionFailed = "action_failed";
        public static readonly string ControllerNotFound = "controller_not_found";
        public static readonly string ControllerNotProvided = "controller_not_provided";
        public static readonly string UnknownErrorOccurred = "unknown_error_occurred";
    }
}
