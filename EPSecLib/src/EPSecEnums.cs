/*
 * Enumerations whose int values cross the interop boundary unchanged, so each number must match
 * what the native library sends or expects.
 */
namespace EPSecLib
{
    /// <summary>
    /// LocalFileEventHandler returns EPSEC_IGNORE whenever the registered handler throws.
    /// </summary>
    public enum EPSecFileAction : int
    {
        EPSEC_ALLOW = 1,
        EPSEC_DENY = 2,
        EPSEC_IGNORE = 3,
        __EPSEC_ACTION_RESERVED = 61440,
    }

    public enum EPSecFileEventType : int
    {
        EPSEC_FILE_EVENT_OPEN = 0,
        EPSEC_FILE_EVENT_CLOSE = 1,
        __EPSEC_FILE_EVENT_RESERVED = 61440,
    }

    /// <summary>
    /// Passed to SetOAMode, which sends it with a zero pointer as its second argument.
    /// </summary>
    public enum EPSecOAMode : int
    {
        EPSEC_OA_ENABLED = 0,
        EPSEC_OA_DISABLED = 1,
    }

    public enum EPSecODSState : int
    {
        EPSEC_ODS_RUNNING = 1,
        EPSEC_ODS_PAUSED = 2,
        EPSEC_ODS_PAUSING = 3,
        EPSEC_ODS_FINISHED = 4,
        EPSEC_ODS_TERMINATING = 5,
        EPSEC_ODS_READY = 6,
    }

    public enum EPSecOS : int
    {
        EPSEC_OS_WINDOWS = 1,
    }

    public enum EPSecSeekPos : int
    {
        EPSEC_SEEK_POS_SET = 0,
        EPSEC_SEEK_POS_CUR = 1,
        EPSEC_SEEK_POS_END = 2,
        __EPSEC_SEEK_POS_RESERVED = 61440,
    }

    /// <summary>
    /// Wrappers test for EPSEC_SUCCESS by equality, so any other value counts as failure.
    /// </summary>
    public enum EPSecStatus : int
    {
        EPSEC_SUCCESS = 0,
        EPSEC_ERROR_ALREADY_SET = 1,
        EPSEC_ERROR_INVALID_HANDLE = 2,
        EPSEC_ERROR_OUT_OF_RANGE = 3,
        EPSEC_ERROR_TIMEOUT = 4,
        EPSEC_ERROR_VM_DISCONNECTED = 5,
        EPSEC_ERROR_UNSUCCESSFUL = 6,
        EPSEC_ERROR_INVALID_SEEK_POS = 7,
        /// <summary>
        /// As the guest copy state in FileEventGetContext this means the file has no context, and
        /// null is returned without logging.
        /// </summary>
        EPSEC_ERROR_NOT_INITIALIZED = 8,
        EPSEC_ERROR_REQ_VER_TOO_OLD = 9,
        EPSEC_ERROR_REQ_VER_TOO_NEW = 10,
        EPSEC_ERROR_INVALID_POINTER = 11,
        EPSEC_ERROR_INVALID_PARAMETER = 12,
        /// <summary>
        /// Size queries call once with no buffer to learn the length from this code, then again
        /// with a buffer of that size.
        /// </summary>
        EPSEC_ERROR_BUFFER_TOO_SMALL = 13,
        EPSEC_ERROR_WRONG_CONTEXT = 14,
        EPSEC_ERROR_INVALID_CONFIG = 15,
        EPSEC_ERROR_ODS_BAD_MAX_PAUSE = 16,
        EPSEC_ERROR_ODS_WRONG_CONTEXT = 17,
        EPSEC_ERROR_ODS_UNKNOWN_FLAG = 18,
        EPSEC_ERROR_INVALID_PATH = 19,
        EPSEC_ERROR_ACCESS_DENIED = 20,
        EPSEC_ERROR_NO_MEMORY = 21,
        EPSEC_ERROR_DISK_FULL = 22,
        EPSEC_ERROR_WRONG_GUEST_OS = 23,
        EPSEC_ERROR_NOT_SUPPORTED = 24,
        EPSEC_ERROR_FILE_SYSTEM_ERROR = 25,
        EPSEC_ERROR_PANIC = 256,
        __EPSEC_RESERVED = 61440,
    }

    public enum EPSecVMEventType : int
    {
        EPSEC_VM_EVENT_POWER_ON = 0,
        EPSEC_VM_EVENT_POWER_OFF = 1,
        __EPSEC_VM_EVENT_RESERVED = 61440,
    }
}
