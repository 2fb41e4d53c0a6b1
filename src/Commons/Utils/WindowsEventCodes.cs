/*
 * Ids count up from 1000, so INI_FILE_TAMPERED is 1002. Inserting a member renumbers every member
 * after it.
 */
namespace IXVEVO.TouchpointAnalyticsClient.Commons.Utils
{
    public enum WindowsEventCodes
    {
        APPLICATION_EXIT = 1000,
        SELF_CHECK_REPORTED_ERROR,
        INI_FILE_TAMPERED,
        COLLECT_JSON_EXECUTION_ERROR,
        NO_FILE_TO_UPLOAD,
        DATA_COLLECTION_REMOTE_NONI_ACCESS_ERROR,
        NO_DATA_COLLECTED
    }
}
