/*
 * Builds random strings from 62 letters and digits, one shared-Random pick per character; a length
 * of 0 gives an empty string.
 */
using System;
using System.Text;

namespace PlatformNet.Tools
{
    public static class Tool
    {
        private const string chars = "abcdefghijklmnopqrstuvwxyzABCDEFGHIJKLMNOPQRSTUVWXYZ0123456789";

        /// <summary>
        /// That many random letters and digits.
        /// </summary>
        public static string GetRandomString(int length)
        {
            // A negative length throws here.
            StringBuilder builder = new StringBuilder(length);
            for (int i = 0; i < length; i++)
            {
                builder.Append(chars[Random.Shared.Next(chars.Length)]);
            }
            return builder.ToString();
        }
    }
}
