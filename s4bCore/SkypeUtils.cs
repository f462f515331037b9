/*
 * Builds PBX call IDs from the user URI hash and a hexadecimal UTC timestamp.
 */
using System;
using BraleTro;

namespace s4bCore
{
    public class SkypeUtils
    {
        public static readonly string PBX_CALLID_PATTERN = "{0}_{1}";

        public bool PopMonitorWindow()
        {
            return true;
        }

        public static string ConversationPbxCallID()
        {
            var base16Timestamp = HexUtcTimestamp();
            return PBX_CALLID_PATTERN.xFormat(ExtensionData.UserUriHash, base16Timestamp);
        }


        internal static string HexUtcTimestamp()
        {
            var dto = DateTime.UtcNow - DateTime.MinValue;
            // Milliseconds since DateTime.MinValue as 16 uppercase hex digits; for example, 255 ms
            // gives 00000000000000FF.
            return ((UInt64) dto.TotalMilliseconds).ToString("X16");
        }
    }
}
