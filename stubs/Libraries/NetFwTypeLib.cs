// Stand-in for NetFwTypeLib, the Windows Firewall's COM interface: the members the library calls,
// with Windows' values for the enums.
using System.Collections;

namespace NetFwTypeLib
{
    public enum NET_FW_RULE_DIRECTION_
    {
        NET_FW_RULE_DIR_IN = 1,
        NET_FW_RULE_DIR_OUT = 2
    }

    public enum NET_FW_PROFILE_TYPE2_
    {
        NET_FW_PROFILE2_DOMAIN = 1,
        NET_FW_PROFILE2_PRIVATE = 2,
        NET_FW_PROFILE2_PUBLIC = 4
    }

    public enum NET_FW_ACTION_
    {
        NET_FW_ACTION_BLOCK = 0,
        NET_FW_ACTION_ALLOW = 1
    }

    public interface INetFwRule
    {
        string? ApplicationName { get; }
        NET_FW_RULE_DIRECTION_ Direction { get; }
        int Profiles { get; }
        NET_FW_ACTION_ Action { get; }
    }

    public interface INetFwPolicy2
    {
        IEnumerable Rules { get; }
    }
}
