using System;
using System.Text;

namespace CyvaVio.Implementations.Services
{
    public static class ServiceHandler
    {
        /// <summary>
        /// Collapses repeated '/' and drops a trailing one. When that changes the path, the new
        /// string is kept in sanitizedPath.
        /// </summary>
        public static ReadOnlySpan<char> GetSanitizedPathInfo(ReadOnlySpan<char> pathInfo, ref string sanitizedPath)
        {
            if (!pathInfo.Contains("//", StringComparison.Ordinal) && (pathInfo.Length < 2 || pathInfo[^1] != '/'))
            {
                return pathInfo;
            }

            var builder = new StringBuilder(pathInfo.Length);
            foreach (var c in pathInfo)
            {
                if (c != '/' || builder.Length == 0 || builder[builder.Length - 1] != '/')
                {
                    builder.Append(c);
                }
            }

            if (builder.Length > 1 && builder[builder.Length - 1] == '/')
            {
                builder.Length--;
            }

            sanitizedPath = builder.ToString();
            return sanitizedPath.AsSpan();
        }
    }
}
