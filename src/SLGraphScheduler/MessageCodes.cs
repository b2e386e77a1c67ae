namespace SLGraphScheduler
{
    /// <summary>
    /// Result and log codes: negative values are events that report success, 0 means Ok, and
    /// positive values are errors.
    /// </summary>
    internal static class MessageCodes
    {
        /// <summary>
        /// Event codes count down from -1; a new event takes the next unused negative value.
        /// </summary>
        public const int ConfigurationStarted = -1;
        public const int ConfigurationStopped = -2;
        public const int ConfigurationSaved = -3;

        public const int GraphStopped = -4;
        public const int GraphStarted = -5;
        public const int GraphRenamed = -6;
        public const int GraphCfgChanged = -7;

        /// <summary>
        /// Error codes count up from 1; 0 is reserved for Ok and has no constant.
        /// </summary>
        public const int UnknownError = 1;          //Ошибка в графе. (ошибка о работе самого графа)
        public const int InvalidRequest = 2;        //Неправильный запрос. (не удалось распарсить сообщение)
        public const int InvalidResult = 3;         //Неправильный ответ. (не удалось распарсить сообщение)

        public const int CreateGraphFailed = 4;     //Не удалось создать граф на сервере.
        public const int DeleteOtherGraphFailed = 5;//На сервере уже существует граф с таким Id.
        public const int DeleteGraphFailed = 6;     //Не удалось удалить граф с сервера.

        public const int ForwardRequestFailed = 7;  //Не удалось переслать запрос серверу.
        /// <summary>
        /// Codes 8 to 10 report that a command needs the graph to be in a different state.
        /// </summary>
        public const int GraphNotStopped = 8;       //Граф не в состоянии "остановлен".
        public const int GraphNotConfiguring = 9;   //Граф не в состоянии "конфигурирование".
        public const int GraphNotRunning = 10;       //Граф не в состоянии "работает".

        public const int ParseProgramFailed = 11;   //Не удалось распарсить виртуальную декларацию.
        public const int ConfigurationStartFailed = 12;//Не удалось начать конфигурирование.
        public const int ConfigurationStopFailed = 13;//Не удалось завершить конфигурирование.
        public const int ConfigurationSaveFailed = 14;//Не удалось сохранить конфигурацию.

        public const int GraphStoppingFailed = 15;  //Не удалось остановить граф.
        public const int GraphStartingFailed = 16;

        public const int GraphRenamingFailed = 17;  //Используется другое имя.
        public const int GraphLoadFailedExist = 18; //Used for graph duplicating prevention

        public const int ListProgramFailed = 19;    //Не удалось отправить графу запрос.

        /// <summary>
        /// Returns the constant's name as text. 0 gives "Ok" and any code without a case gives
        /// "Undefined Error", so each new constant needs its own case here.
        /// </summary>
        public static string ToString(int code)
        {
            switch (code)
            {
                case ConfigurationStarted:
                    return "ConfigurationStarted";

                case ConfigurationStopped:
                    return "ConfigurationStopped";

                case ConfigurationSaved:
                    return "ConfigurationSaved";

                case GraphStarted:
                    return "GraphStarted";

                case GraphStopped:
                    return "GraphStopped";

                case GraphRenamed:
                    return "GraphRenamed";

                case GraphCfgChanged:
                    return "GraphCfgChanged";

                case 0:
                    return "Ok";

                case UnknownError:
                    return "UnknownError";

                case InvalidRequest:
                    return "InvalidRequest";

                case InvalidResult:
                    return "InvalidResult";

                case CreateGraphFailed:
                    return "CreateGraphFailed";

                case DeleteOtherGraphFailed:
                    return "DeleteOtherGraphFailed";

                case DeleteGraphFailed:
                    return "DeleteGraphFailed";

                case ForwardRequestFailed:
                    return "ForwardRequestFailed";

                case GraphNotStopped:
                    return "GraphNotStopped";

                case GraphNotConfiguring:
                    return "GraphNotConfiguring";

                case GraphNotRunning:
                    return "GraphNotRunning";

                case ParseProgramFailed:
                    return "ParseProgramFailed";

                case ConfigurationStartFailed:
                    return "ConfigurationStartFailed";

                case ConfigurationStopFailed:
                    return "ConfigurationStopFailed";

                case ConfigurationSaveFailed:
                    return "ConfigurationSaveFailed";

                case GraphStoppingFailed:
                    return "GraphStoppingFailed";

                case GraphStartingFailed:
                    return "GraphStartingFailed";

                case GraphRenamingFailed:
                    return "GraphRenamingFailed";

                case GraphLoadFailedExist:
                    return "GraphLoadFailedExist";

                case ListProgramFailed:
                    return "ListProgramFailed";

                default:
                    return "Undefined Error";
            }
        }
    }
}
