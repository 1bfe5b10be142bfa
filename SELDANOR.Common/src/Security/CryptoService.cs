using System;
using System.Net;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Text;

namespace SELDANOR.Security
{
    public enum CryptoServiceProviderEnum
    {
        DES
    }

    /// <summary>
    /// Symmetric decryption of the secrets the admin database stores: Base64 text, encrypted
    /// with the named algorithm under a key and IV taken from the MD5 hash of the key text.
    /// </summary>
    public class CryptoService
    {
        private readonly CryptoServiceProviderEnum provider;

        public CryptoService(CryptoServiceProviderEnum provider)
        {
            this.provider = provider;
        }

        public string Key { get; set; }

        public string Decrypt(string text)
        {
            if (string.IsNullOrEmpty(text))
                return text;

            using (var algorithm = CreateAlgorithm())
            using (var decryptor = algorithm.CreateDecryptor())
            {
                byte[] cipher = Convert.FromBase64String(text);
                return Encoding.UTF8.GetString(decryptor.TransformFinalBlock(cipher, 0, cipher.Length));
            }
        }

        private SymmetricAlgorithm CreateAlgorithm()
        {
            SymmetricAlgorithm algorithm = DES.Create();
            using (var md5 = MD5.Create())
            {
                byte[] hash = md5.ComputeHash(Encoding.UTF8.GetBytes(Key ?? string.Empty));
                var key = new byte[algorithm.BlockSize / 8];
                Array.Copy(hash, key, key.Length);
                algorithm.Key = key;
                algorithm.IV = key;
            }
            return algorithm;
        }
    }

    public static class Networking
    {
        /// <summary>
        /// The first IPv4 address of an interface that is up; the loopback address only when
        /// allowed and nothing else is found.
        /// </summary>
        public static string GetLocalIPAddress(bool allowLoopback = false)
        {
            foreach (var adapter in NetworkInterface.GetAllNetworkInterfaces())
            {
                if (adapter.OperationalStatus != OperationalStatus.Up || adapter.NetworkInterfaceType == NetworkInterfaceType.Loopback)
                    continue;
                foreach (var address in adapter.GetIPProperties().UnicastAddresses)
                {
                    if (address.Address.AddressFamily == AddressFamily.InterNetwork)
                        return address.Address.ToString();
                }
            }
            return allowLoopback ? IPAddress.Loopback.ToString() : null;
        }
    }
}
