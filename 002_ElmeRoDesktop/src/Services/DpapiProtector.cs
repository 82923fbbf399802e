using System.Security.Cryptography;
using ElmeRo.Core.Auth;

namespace ElmeRo.Desktop.Services;

/// <summary>
/// Windows DPAPI under the current user: what it protects can only be read back by the same
/// Windows user.
/// </summary>
public sealed class DpapiProtector : IDataProtector
{
    public byte[] Protect(byte[] plain) => ProtectedData.Protect(plain, null, DataProtectionScope.CurrentUser);

    public byte[] Unprotect(byte[] cipher) => ProtectedData.Unprotect(cipher, null, DataProtectionScope.CurrentUser);
}
