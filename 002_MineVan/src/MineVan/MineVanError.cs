/*
 * Launcher error codes in the 7003xxx range, grouped by area: app config from 7003001, app info
 * from 7003021, game process start from 7003041, and the executable directory lookup at 7003100.
 */
namespace MineVan
{
    /// <summary>
    /// 启动器功能错误码
    /// </summary>
    public static class MineVanError
    {
        public const int KR_APP_CONFIG_NOT_INIT = 7003001;
        public const int KR_APP_CONFIG_NOT_EXISTS = 7003002;
        public const int KR_APP_CONFIG_INVALID = 7003003;
        public const int KR_APP_INFO_NOT_INIT = 7003021;
        public const int KR_APP_INFO_LAUNCHER_ROOT_DIR_INVALID = 7003022;
        public const int KR_APP_INFO_ASSEMBLY_METADATA_INVALID = 7003023;
        public const int KR_APP_INFO_ASSEMBLY_VERSION_EMPTY = 7003024;
        public const int KR_START_GAME_PROCESS_ALREADY_RUN = 7003041;
        public const int KR_START_GAME_PROCESS_FAILED = 7003042;
        public const int GET_EXE_DIR_PATH_FAIL = 7003100;
    }
}
