/*
 * Checks one profile setting on this machine and returns a message whose type marks success,
 * warning or error. CheckSetting chooses the check by setting type: physical paths are tested with
 * Directory.Exists, and services are looked up by name among the installed Windows services.
 */
using SELDANOR.Logger;
using SELDANOR.Platform.Entities.Deployment.Requests;
using SELDANOR.Platform.Entities.SettingsVerification;
using System;
using System.IO;
using System.Linq;
using System.ServiceProcess;

namespace SELDANOR.Deploy.Calralia
{
    internal class SettingsVerificationManager
    {
        public VerificationMessage CheckSetting(VerifySettingsRequest setting)
        {
            // Any other setting type yields null, so callers must handle a missing message.
            switch (setting.Type)
            {
                case ProfileSettingType.PhysicalPath:
                    return CheckPath(setting);
                case ProfileSettingType.Service:
                    return CheckService(setting);
                default:
                    return null;
            }
        }

        private VerificationMessage CheckPath(VerifySettingsRequest setting)
        {
            // Values starting with ~ are virtual paths with no local folder, so they get a warning
            // instead of a pass or fail.
            if (setting.Value.StartsWith("~"))
            {
                return new VerificationMessage
                {
                    Message = "Cannot check virtual paths.",
                    Type = LogEntryTypes.Warning
                };
            }

            // Directory.Exists returns false both for a missing folder and for one the process
            // cannot access, so both cases give the same error.
            if (Directory.Exists(setting.Value))
            {
                return new VerificationMessage
                {
                    Message = "Success",
                    Type = LogEntryTypes.Information
                };
            }

            return new VerificationMessage
            {
                Message = "Directory does not exist",
                Type = LogEntryTypes.Error
            };
        }

        private VerificationMessage CheckService(VerifySettingsRequest setting)
        {
            ServiceController[] services = ServiceController.GetServices();

            // Matches ServiceName with ordinal, case-sensitive equality, so "w3svc" does not match
            // a service named "W3SVC"; display names are not checked.
            var service = services.FirstOrDefault(s => s.ServiceName == setting.Value);

            if (service != null)
            {
                return new VerificationMessage
                {
                    Message = "Success",
                    Type = LogEntryTypes.Information
                };
            }

            return new VerificationMessage
            {
                Message = "The service does not exist",
                Type = LogEntryTypes.Error
            };
        }
    }
}
