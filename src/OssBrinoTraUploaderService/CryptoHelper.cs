/*
 * Turns configuration secrets into an ENC(base64) form and back using AES, with the key and IV
 * read once from machine environment variables. Encrypt produces exactly the form that Decrypt
 * accepts.
 */
using System;
using System.Security.Cryptography;

namespace OssBrinoTraUploaderService;

public static class CryptoHelper
{
    /// <summary>
    /// Both fields load on first use of the class and are shared by Encrypt and Decrypt. Their
    /// UTF-8 bytes become the key, which must be 16, 24 or 32 bytes, and the IV, which must be 16
    /// bytes; otherwise setting them throws.
    /// </summary>
    private static readonly string _key = EnvReader.GetMachineVariable("ENC_AES_KEY");
    private static readonly string _iv = EnvReader.GetMachineVariable("ENC_AES_IV");
    
    public static string Decrypt(string input)
    {
        // Values not in ENC(...) form pass through unchanged, so only wrapped entries need the
        // machine key. For ENC(xyz=), the slice below keeps xyz=.
        if (!input.StartsWith("ENC(") || !input.EndsWith(")"))
            return input;

        var cipherBase64 = input[4..^1];
        using var aes = Aes.Create();
        aes.Key = System.Text.Encoding.UTF8.GetBytes(_key);
        aes.IV = System.Text.Encoding.UTF8.GetBytes(_iv);

        var decryptor = aes.CreateDecryptor();
        var cipherBytes = Convert.FromBase64String(cipherBase64);
        var plainBytes = decryptor.TransformFinalBlock(cipherBytes, 0, cipherBytes.Length);
        return System.Text.Encoding.UTF8.GetString(plainBytes);
    }

    /// <summary>
    /// 加密函数，用于生成密文
    /// </summary>
    /// <param name="plainText">待加密的原始字符串</param>
    /// <returns>加密后的 AES 规范字符串，例如：ENC(密文)</returns>
    public static string Encrypt(string plainText)
    {
        using var aes = Aes.Create();
        aes.Key = System.Text.Encoding.UTF8.GetBytes(_key);
        aes.IV = System.Text.Encoding.UTF8.GetBytes(_iv);
        
        var encryptor = aes.CreateEncryptor();
        var plainBytes = System.Text.Encoding.UTF8.GetBytes(plainText);
        var cipherBytes = encryptor.TransformFinalBlock(plainBytes, 0, plainBytes.Length);
        return "ENC(" + Convert.ToBase64String(cipherBytes) + ")";
    }
}
