/*
 * Checks Plugin.Decrypt against text encrypted here with DES, using the 8-character key as both
 * key and IV and giving the result as base64.
 */
using System;
using System.Security.Cryptography;
using System.Text;
using Xunit;

namespace KChat.Tests
{
    public class PluginTests
    {
        static string Encrypt(string text, string key8)
        {
            using (DES des = DES.Create())
            {
                des.Key = Encoding.ASCII.GetBytes(key8);
                des.IV = Encoding.ASCII.GetBytes(key8);
                byte[] plain = Encoding.UTF8.GetBytes(text);
                return Convert.ToBase64String(des.CreateEncryptor().TransformFinalBlock(plain, 0, plain.Length));
            }
        }

        [Fact]
        public void Decrypt_PadsAShortKeyAndCutsALongOne()
        {
            // Encrypting with "abc" padded by spaces to eight characters, and with "abcdefghijk"
            // cut to eight, must both decrypt back to the text.
            Assert.Equal("令牌 token", Plugin.Decrypt(Encrypt("令牌 token", "abc     "), "abc"));
            Assert.Equal("令牌 token", Plugin.Decrypt(Encrypt("令牌 token", "abcdefgh"), "abcdefghijk"));
        }
    }
}
