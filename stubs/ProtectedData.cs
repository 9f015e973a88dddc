// Stand-in for Windows DPAPI (System.Security.Cryptography.ProtectedData), compiled only into the
// net10.0 (Linux) flavour of the core, where DPAPI does not exist. It hands the work on to ASP.NET Core
// Data Protection from the shared framework, with its key ring in a per-user folder, so that
// AppSettings can keep settings.store and its "enc:" values there. Only what AppSettings calls.
using Microsoft.AspNetCore.DataProtection;

namespace System.Security.Cryptography
{
    public enum DataProtectionScope
    {
        CurrentUser = 0,
        LocalMachine = 1
    }

    public static class ProtectedData
    {
        private const string Purpose = "MobileDeviceManager.ProtectedData";

        private static IDataProtector CreateProtector(byte[]? optionalEntropy, DataProtectionScope scope)
        {
            var keyRing = Path.Combine(
                Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData, Environment.SpecialFolderOption.Create),
                "MobileDeviceManager", "DataProtection-Keys", scope.ToString());
            var purpose = optionalEntropy is { Length: > 0 } ? Purpose + "." + Convert.ToBase64String(optionalEntropy) : Purpose;
            return DataProtectionProvider.Create(new DirectoryInfo(keyRing)).CreateProtector(purpose);
        }

        public static byte[] Protect(byte[] userData, byte[]? optionalEntropy, DataProtectionScope scope)
        {
            ArgumentNullException.ThrowIfNull(userData);
            return CreateProtector(optionalEntropy, scope).Protect(userData);
        }

        public static byte[] Unprotect(byte[] encryptedData, byte[]? optionalEntropy, DataProtectionScope scope)
        {
            ArgumentNullException.ThrowIfNull(encryptedData);
            try
            {
                return CreateProtector(optionalEntropy, scope).Unprotect(encryptedData);
            }
            catch (Exception ex) when (ex is not CryptographicException)
            {
                throw new CryptographicException(ex.Message, ex);
            }
        }
    }
}
