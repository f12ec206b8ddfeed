/*
 * Log codes for the JSON module: EXC codes use the 2100xx range, WRN codes the 2110xx range.
 */
namespace CYVIVEX.Json
{
    public static class JsonLogCodes
    {
        public const int EXC_READ_JSON = 210000;

        public const int EXC_IMPORT_ITEM = 210001;

        public const int EXC_JSON = 210002;

        public const int WRN_NO_METAPROXY = 211000;

        public const int WRN_NO_EXTERNAL_KEY = 211001;

        public const int WRN_PROXY_CREATION_FAILED = 211002;

        public const int WRN_NO_JSON_FOUND = 211003;
    }
}
