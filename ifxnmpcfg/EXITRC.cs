/*
 * Names integer result codes, with zero for success and negative values grouped by failure area:
 * machine config, environment, GAC removal, log writing, and registry access in a separate -100
 * block.
 */
using System.Security.Policy;
using System.Security;
using Microsoft.Win32;

namespace IBM.Data.Prireria
{
    internal enum EXITRC
    {
        EXIT_SUCCESS = 0,
        EXIT_UNABLE_TO_OPEN_MACHINE_CONFIG = -1,
        EXIT_UNABLE_TO_SAVE_MACHINE_CONFIG = -2,
        EXIT_UNABLE_TO_LOAD_MACHINE_CONFIG = -3,
        /// <summary>
        /// Values skip numbers, so casting an integer such as -4 gives an unnamed EXITRC value.
        /// </summary>
        EXIT_PROVIDER_LEVEL_NOT_SUPPLIED = -5,
        EXIT_INCORRECT_CLR_VERSION = -10,
        EXIT_DISPLAYED_USAGE = -11,
        EXIT_UNABLE_TO_GET_ENV_VAR = -12,
        EXIT_UNABLE_TO_GET_PRIRERIADIR = -13,
        EXIT_UNABLE_TO_VERIFY_CLR = -14,
        EXIT_INVALID_PRIRERIADIR_SPECIFIED = -15,
        EXIT_UNABLE_TO_GET_ENV_VAR_SEC = -16,
        EXIT_UNABLE_TO_REMOVE_PROVIDER_FROM_GAC = -20,
        EXIT_SUPPORT_FACTORIES_FAILED = -30,
        EXIT_UNABLE_TO_LOCATE_WINDIR = -40,
        EXIT_UNABLE_TO_WRITE_TO_LOGILE = -50,

        REGISTRY_UNABLE_TO_OPEN_SUBKEY = -100,
        REGISTRY_SECURITY_EXCEPTION = -101,
        REGISTRY_UNABLE_TO_GET_VALUE = -102,

        /// <summary>
        /// Catch-all code for failures that no other member names.
        /// </summary>
        EXIT_UNKNOWN_ERROR = -9999,
    }
}
