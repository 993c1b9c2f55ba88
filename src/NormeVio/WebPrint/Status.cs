/*
 * Fixed status and error codes written as text; the handler records them in a job's status file as
 * "STATUS <code>" lines through StatusWriter.AppendStatus.
 */
namespace NormeVio.WebPrint
{
    /// <summary>
    /// Each code is a lowercase hyphenated token without spaces, so it stays one word after its
    /// prefix.
    /// </summary>
    internal class Status
    {
        public static readonly string WP_ERROR_SYSTEM_SERVICE_USER = "system-service-user";
        public static readonly string WP_ERROR_NO_VALID_HANDLERS = "no-valid-handlers";
        public static readonly string WP_STATUS_WAITING_FOR_NEW_JOBS = "waiting-for-new-jobs";
        public static readonly string WP_STATUS_PROCESSING_JOB = "processing-job";
        public static readonly string WP_STATUS_QUEUED_IN_POSITION = "queued-in-position";
        public static readonly string WP_STATUS_RENDER_STARTING = "render-starting";
        public static readonly string WP_ERROR_RENDER_TIME_OUT = "render-time-out";
        public static readonly string WP_ERROR_RENDER_HANDLER_ERROR = "render-handler-error";
        public static readonly string WP_STATUS_PREPARING_JOB = "preparing-job";
        public static readonly string WP_STATUS_RENDER_RUNNING = "render-running";
        public static readonly string WP_ERROR_RENDER_ERROR = "render-error";
        public static readonly string WP_STATUS_RENDER_SUCCESS = "render-success";

    }
}
