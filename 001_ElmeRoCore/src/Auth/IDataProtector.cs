namespace ElmeRo.Core.Auth;

/// <summary>Encrypts and decrypts stored data with a platform-held key.</summary>
public interface IDataProtector
{
    /// <summary>Encrypt <paramref name="plain"/>.</summary>
    byte[] Protect(byte[] plain);

    /// <summary>Decrypt <paramref name="cipher"/>.</summary>
    byte[] Unprotect(byte[] cipher);
}
