/*
 * Loads and saves a ConfigModel as JSON in settings.json under the all-users profile folder, and
 * mirrors its DynamicClientId into a registry key under HKEY_LOCAL_MACHINE. Loading reads the file
 * and falls back to the registry value when the file's client id is null or empty. Saving derives
 * CompanyHostName from ServerUrl, writes the file, and then writes the client id to the registry,
 * creating the key with its access rules when it is absent. Every registry step logs and swallows
 * its own exceptions, and LoadConfig and SaveConfig wrap their workers in ErrorHandler.CatchError.
 */
using Microsoft.Win32;
using NLog;
using Newtonsoft.Json;
using System;
using System.IO;
using System.Security.AccessControl;


namespace MibeRen.Epic.Shared
{
    public static class ConfigHelper
    {
        static readonly Logger _logger = LogManager.GetLogger("cscrpt-cfghlpr");
        /// <summary>
        /// Value name and subkey path under HKEY_LOCAL_MACHINE. CreateMibeRenRegistryKey repeats
        /// the leaf name as a literal, so both must change together.
        /// </summary>
        static readonly string clientIdValueName = "DyanmicClientId";
        static readonly string miberenKeyName = "Software\\DrareDor";


        public static ConfigModel ConfigErrorHandler()
        {
            return new ConfigModel();
        }

        public static bool IsLocalMiberenConfigAvailable(ConfigModel model)
        {
            // Only the ClinicalExamRoom workflow reports no local config; any other value returns
            // true.
            return (model.Workflow != EpicWorkflow.ClinicalExamRoom);
        }


        private static string GetConfigFolderName()
        {

            // If ALLUSERSPROFILE is unset, the null concatenates as empty, which gives a folder
            // path rooted at the current drive.
            string programDataDir = Environment.GetEnvironmentVariable("ALLUSERSPROFILE");
            return programDataDir + "\\MibeRen.Script\\";
        }

        private static string GetConfigFileName()
        {
            return GetConfigFolderName() + "settings.json";
        }


        private static bool ExistsMibeRenKey()
        {
            try
            {
                // Because the key is opened for writing, a key the caller cannot write throws, is
                // logged, and counts as absent.
                using (RegistryKey miberenKey = Registry.LocalMachine.OpenSubKey(miberenKeyName, writable: true))
                {
                    if (miberenKey != null)
                    {
                        return true;
                    }
                }
            }
            catch (System.Exception e)
            {
                _logger.Error(e, "Exception in ExistsMibeRenKey");
            }

            return false;
        }

        private static bool CreateMibeRenRegistryKey()
        {

            try
            {

                if (!ExistsMibeRenKey())
                {

                    using (RegistryKey softwareKey = Registry.LocalMachine.OpenSubKey("Software", writable: true))
                    {
                        // set permissions
                        RegistrySecurity rs = new RegistrySecurity();
                        // Users may read and set values and may create or list subkeys, but may
                        // not delete keys or change permissions. Administrators and System get
                        // full control, and ContainerInherit passes all three rules down to
                        // subkeys.
                        RegistryAccessRule rule = new RegistryAccessRule("Users",
                            RegistryRights.QueryValues | RegistryRights.SetValue | RegistryRights.CreateSubKey | RegistryRights.EnumerateSubKeys | RegistryRights.Notify | RegistryRights.ReadPermissions,
                            InheritanceFlags.ContainerInherit,
                            PropagationFlags.None,
                            AccessControlType.Allow);

                        RegistryAccessRule rule2 = new RegistryAccessRule("Administrators",
                            RegistryRights.FullControl,
                            InheritanceFlags.ContainerInherit,
                            PropagationFlags.None,
                            AccessControlType.Allow);

                        RegistryAccessRule rule3 = new RegistryAccessRule("System",
                            RegistryRights.FullControl,
                            InheritanceFlags.ContainerInherit,
                            PropagationFlags.None,
                            AccessControlType.Allow);

                        rs.AddAccessRule(rule);
                        rs.AddAccessRule(rule2);
                        rs.AddAccessRule(rule3);

                        // These rules apply only when the key is created here, never to a key that
                        // already exists.
                        softwareKey.CreateSubKey("DrareDor", RegistryKeyPermissionCheck.ReadWriteSubTree, rs);

                    }
                    return true;
                }
                else
                {
                    return true;
                }
            }
            catch (Exception e)
            {
                _logger.Error(e, "Exception in CreateMibeRenRegistryKey");
            }
            return false;
        }

        private static string GetDynamicClientId()
        {
            try
            {
                using (RegistryKey miberenKey = Registry.LocalMachine.OpenSubKey(miberenKeyName, writable: false))
                {
                    // The result is null when the key or the value is missing, and empty only
                    // after a logged exception. LoadConfigFromFile treats neither case as an
                    // error.
                    return (string)miberenKey?.GetValue(clientIdValueName);
                }

            }
            catch (System.Exception e)
            {
                _logger.Error(e, "Exception in GetDynamicClientId");
            }

            return string.Empty;
        }


        private static ConfigModel LoadConfigFromFile()
        {
            UtilFunctions.EnsureDirPresent(GetConfigFolderName());

            ConfigModel config = JsonConvert.DeserializeObject<ConfigModel>(File.ReadAllText(GetConfigFileName()));

            // A non-empty id in the file wins; the registry only fills in a missing one.
            if (string.IsNullOrEmpty(config.DynamicClientId))
            {
                // dynamic client id is empty, let's see if we have it in the reigstry

                config.DynamicClientId = GetDynamicClientId();
            }

            return config;
        }

        public static ConfigModel LoadConfig()
        {
            ConfigModel config= ErrorHandler.CatchError(LoadConfigFromFile);
            // A null result becomes a default ConfigModel, so LoadConfig never returns null.
            return config?? new ConfigModel();
        }

        private static string GetSubDomain(string authAPIUrl)
        {
            Uri uri = new Uri(authAPIUrl);

            string hostName = uri.Host.Split('.')[0];

            if (hostName.Contains("-"))
            {
                return hostName.Split('-')[1];
            }

            return string.Empty;
        }



        private static void SaveClientIdToRegistry(string dynamicClientId)
        {
            // A null id makes SetValue throw ArgumentNullException, which is logged below and
            // leaves any earlier value in place.
            if (CreateMibeRenRegistryKey())
            {
                try
                {
                    using (RegistryKey miberenKey = Registry.LocalMachine.OpenSubKey(miberenKeyName, writable: true))
                    {
                        miberenKey.SetValue(clientIdValueName, dynamicClientId);
                    }
                }
                catch (System.Exception e)
                {
                    _logger.Error(e, "Exception in SaveClientIdToRegistry");
                }
            }


        }


        private static bool SaveConfigToFile(ConfigModel config)
        {
            bool saved = false;

            try
            {
                UtilFunctions.EnsureDirPresent(GetConfigFolderName());

                string filePath = GetConfigFileName();

                // This is recomputed on every save, so any CompanyHostName set by the caller is
                // overwritten.
                config.CompanyHostName = ErrorHandler.CatchError(GetSubDomain, config.ServerUrl);

                string serializedConfig = JsonConvert.SerializeObject(config);

                File.WriteAllText(filePath, serializedConfig);
                saved = true;
            }
            catch (System.Exception e)
            {
                _logger.Error(e, "Exception in SaveConfigToFile");
            }

            _logger.Info("Saving dynamic client id:" + config.DynamicClientId);
            // This runs even when the file write failed, so the registry can end up holding an id
            // that the file lacks.
            SaveClientIdToRegistry(config.DynamicClientId);

            // True once the file is written; a failed registry write is only visible in the log.
            return saved;
        }

        public static bool SaveConfig(ConfigModel config)
        {
            return ErrorHandler.CatchError(SaveConfigToFile, config);
        }

        public static uint GetRetryCount()
        {
            var config = LoadConfig();
            // MaxRetries of 0 gives 3; a value of 5 stays 5.
            return config.MaxRetries < 3 ? 3 : config.MaxRetries;
        }


    }
}
