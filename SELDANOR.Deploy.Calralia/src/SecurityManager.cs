/*
 * Decrypts text with the password_encode_key found in the settings for a given connection string,
 * and returns the text unchanged when no such key exists.
 */
using SELDANOR.Common;
using SELDANOR.Security;

namespace SELDANOR.Deploy.Calralia
{
    public class SecurityManager
    {
        private string connectionString;

        public SecurityManager(string connectionString)
        {
            this.connectionString = connectionString;
        }

        public string Decode(string text, string password = null)
        {
            var settings = ComponentConfigurator.Instance.GetSettings(connectionString);

            // Missing settings or a missing key mean the text is treated as plain and returned as
            // is.
            if (settings == null || settings.ContainsKey("password_encode_key") == false)
            {
                return text;
            }

            var key = settings["password_encode_key"];

            // A key that is present but blank is an error, not a reason to skip decryption.
            if (string.IsNullOrWhiteSpace(key))
            {
                throw new HandledException("password_encode_key is not defined.");
            }

            // A non-blank password argument replaces the stored key, but the stored key must still
            // exist and be non-blank.
            var cryptoProvider = new CryptoService(CryptoServiceProviderEnum.DES)
            {
                Key = string.IsNullOrWhiteSpace(password) ? key : password
            };

            return cryptoProvider.Decrypt(text);
        }
    }
}
