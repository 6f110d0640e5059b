/*
 * Holds shared constants: an 8192-byte buffer size, a default host and port, a screenshot file
 * suffix, and marker strings for test, start, end, succeed and resend.
 */
namespace HotFix
{
    class WELVANOConfig
    {
        public const int BUFFER_SIZE = 8 * 1024;

        public static string IP = "192.168.1.106";

        public static int PORT = 8099;

        public const string SCREEN_SHOT_SUFFIX = ".jpg";

        public const string TEST_FLAG = "^=test=^";

        public const string START_FLAG = "^=start=^";

        public const string END_FLAG = "^=end=^";

        public const string SUCCEED_FLAG = "^=succeed=^";

        public const string RESEND_FLAG = "^=resend=^";
    }
}
