// Stand-in for the palm-vein sensor SDK: the constants the server uses. The values are this
// stand-in's own; they are distinct where the server compares them, and no guide code passes the
// server's score or capture-notification masks.
namespace PalmSecure.util
{
    public static class PalmSecureConstant
    {
        public const uint DNET_BioAPI_OK = 0;
        public const uint DNET_BioAPI_FALSE = 0;
        public const byte DNET_BioAPI_PURPOSE_ENROLL_FOR_IDENTIFICATION_ONLY = 5;
        public const byte DNET_BioAPI_ARRAY_TYPE = 2;

        public const uint DNET_BioAPI_SAMPLE_AVAILABLE = 0x0001;
        public const uint DNET_BioAPI_MESSAGE_PROVIDED = 0x0002;

        public const int DNET_PvAPI_GET_SENSOR_INFO_MAX = 8;
        public const int DNET_PvAPI_MATCHING_LEVEL_NORMAL = 2;

        public const uint DNET_PvAPI_PRE_PROFILE_G_EXTENDED_MODE = 1;
        public const uint DNET_PvAPI_PRE_PROFILE_G_EXTENDED_MODE_1 = 1;
        public const uint DNET_PvAPI_PROFILE_GUIDE_MODE = 1;
        public const uint DNET_PvAPI_PROFILE_GUIDE_MODE_GUIDE = 1;
        public const uint DNET_PvAPI_PROFILE_SCORE_NOTIFICATIONS = 2;
        public const uint DNET_PvAPI_PROFILE_SCORE_NOTIFICATIONS_OFF = 0;
        public const uint DNET_PvAPI_PROFILE_SCORE_NOTIFICATIONS_ON = 1;

        public const uint DNET_PvAPI_NOTIFY_REGIST_SCORE = 0x02000000;
        public const uint DNET_PvAPI_NOTIFY_CAP_GUID_START = 0x01000100;

        public const uint DNET_PvAPI_NOTIFY_CAP_GUID_BADIMAGE = 0x01000001;
        public const uint DNET_PvAPI_NOTIFY_CAP_GUID_MOVING = 0x01000002;
        public const uint DNET_PvAPI_NOTIFY_CAP_GUID_LESSINFO = 0x01000003;
        public const uint DNET_PvAPI_NOTIFY_CAP_GUID_RIGHT = 0x01000004;
        public const uint DNET_PvAPI_NOTIFY_CAP_GUID_LEFT = 0x01000005;
        public const uint DNET_PvAPI_NOTIFY_CAP_GUID_DOWN = 0x01000006;
        public const uint DNET_PvAPI_NOTIFY_CAP_GUID_UP = 0x01000007;
        public const uint DNET_PvAPI_NOTIFY_CAP_GUID_FAR = 0x01000008;
        public const uint DNET_PvAPI_NOTIFY_CAP_GUID_NEAR = 0x01000009;
        public const uint DNET_PvAPI_NOTIFY_CAP_GUID_CAPTURING = 0x0100000A;
        public const uint DNET_PvAPI_NOTIFY_CAP_GUID_LEAN = 0x0100000B;
        public const uint DNET_PvAPI_NOTIFY_CAP_GUID_PITCH_DOWN = 0x0100000C;
        public const uint DNET_PvAPI_NOTIFY_CAP_GUID_PITCH_UP = 0x0100000D;
        public const uint DNET_PvAPI_NOTIFY_CAP_GUID_ROLL_RIGHT = 0x0100000E;
        public const uint DNET_PvAPI_NOTIFY_CAP_GUID_ROLL_LEFT = 0x0100000F;
        public const uint DNET_PvAPI_NOTIFY_CAP_GUID_YAW_RIGHT = 0x01000010;
        public const uint DNET_PvAPI_NOTIFY_CAP_GUID_ADJUST_LIGHT = 0x01000011;
        public const uint DNET_PvAPI_NOTIFY_CAP_GUID_ADJUST_NG = 0x01000012;
        public const uint DNET_PvAPI_NOTIFY_CAP_GUID_NO_HANDS = 0x01000013;
        public const uint DNET_PvAPI_NOTIFY_CAP_GUID_ROUND = 0x01000014;
    }
}
