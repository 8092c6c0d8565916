/*
 * Enums and a struct named after the Windows WNetAddConnection2 and WNetCancelConnection2 calls.
 * They describe connection flags; a resource's scope, type, display type and usage; and the return
 * codes of the connect and cancel calls.
 */
namespace dravaza.sdk.win.util
{
    /// <summary>
    /// Each value is a single bit, so options can be combined with bitwise OR; the values 1, 8, 16
    /// and 128 match the ConnectionType members of the same name.
    /// </summary>
    public enum ConnectionOption : int
    {
        CONNECT_INTERACTIVE = 8,
        CONNECT_PROMPT = 16,
        CONNECT_REDIRECT = 128,
        CONNECT_UPDATE_PROFILE = 1,
        CONNECT_COMMANDLINE = 2048,
        CONNECT_CMD_SAVECRED = 4096,
    }

    /// <summary>
    /// Values from 1 to 1024 are distinct single bits; CONNECT_DONT_UPDATE_PROFILE is 0, meaning no
    /// flag is set.
    /// </summary>
    public enum ConnectionType : int
    {
        CONNECT_DONT_UPDATE_PROFILE = 0,
        CONNECT_UPDATE_PROFILE = 1,
        CONNECT_UPDATE_RECENT = 2,
        CONNECT_TEMPORARY = 4,
        CONNECT_INTERACTIVE = 8,
        CONNECT_PROMPT = 16,
        CONNECT_NEED_DRIVE = 32,
        CONNECT_REFCOUNT = 64,
        CONNECT_REDIRECT = 128,
        CONNECT_LOCALDRIVE = 256,
        CONNECT_CURRENT_MEDIA = 512,
        CONNECT_DEFERRED = 1024,
        CONNECT_RESERVED = -16777216,
    }

    /// <summary>
    /// Fields are typed with the enums below, so a default instance holds 0 in each: ANY for type
    /// and GENERIC for display type.
    /// </summary>
    public struct NetResource
    {
        public ResourceEnumerationScope dwScope;
        public ResourceType dwType;
        public ResourceDisplayType dwDisplayType;
        public ResourceUsage dwUsage;
        public string lpLocalName;
        public string lpRemoteName;
        public string lpComment;
        public string lpProvider;
    }

    public enum ResourceDisplayType : int
    {
        RESOURCEDISPLAYTYPE_DOMAIN = 1,
        RESOURCEDISPLAYTYPE_SERVER = 2,
        RESOURCEDISPLAYTYPE_SHARE = 3,
        RESOURCEDISPLAYTYPE_GENERIC = 0,
    }

    /// <summary>
    /// There is no member for 0, so the dwScope of a default NetResource holds an unnamed value.
    /// </summary>
    public enum ResourceEnumerationScope : int
    {
        RESOURCE_CONNECTED = 1,
        RESOURCE_GLOBALNET = 2,
        RESOURCE_REMEMBERED = 3,
    }

    public enum ResourceType : int
    {
        RESOURCETYPE_ANY = 0,
        RESOURCETYPE_DISK = 1,
        RESOURCETYPE_PRINT = 2,
    }

    public enum ResourceUsage : int
    {
        RESOURCEUSAGE_CONNECTABLE = 1,
        RESOURCEUSAGE_CONTAINER = 2,
    }

    /// <summary>
    /// Members are not in numeric order, so compare by name or by the cast value, not by position.
    /// </summary>
    public enum WNetAddConnection2ReturnCode : int
    {
        NO_ERROR = 0,
        ERROR_ACCESS_DENIED = 5,
        ERROR_ALREADY_ASSIGNED = 85,
        ERROR_BAD_DEV_TYPE = 66,
        ERROR_BAD_DEVICE = 1200,
        ERROR_BAD_NET_NAME = 67,
        ERROR_BAD_PROFILE = 1206,
        ERROR_BAD_PROVIDER = 1204,
        ERROR_BUSY = 170,
        ERROR_CANCELLED = 1223,
        ERROR_CANNOT_OPEN_PROFILE = 1205,
        ERROR_DEVICE_ALREADY_REMEMBERED = 1202,
        ERROR_EXTENDED_ERROR = 1208,
        ERROR_INVALID_PASSWORD = 86,
        ERROR_NO_NET_OR_BAD_PATH = 1203,
        ERROR_NO_NETWORK = 1222,
    }

    /// <summary>
    /// Shared names carry the same numbers as in the connect return codes (0, 1205, 1206, 1208).
    /// </summary>
    public enum WNetCancelConnection2ReturnCode : int
    {
        NO_ERROR = 0,
        ERROR_BAD_PROFILE = 1206,
        ERROR_CANNOT_OPEN_PROFILE = 1205,
        ERROR_DEVICE_IN_USE = 2404,
        ERROR_EXTENDED_ERROR = 1208,
        ERROR_NOT_CONNECTED = 2250,
        ERROR_OPEN_FILES = 2401,
    }
}
