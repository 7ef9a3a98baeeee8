/*
 * Builds the client's user-agent string from the executing assembly's name and file version.
 */
using System;
using System.Reflection;

namespace PrintServer
{
    public class Info
    {
        public static string GetVersion()
        {
            object[] assemblyVersion = Assembly.GetExecutingAssembly().GetCustomAttributes(typeof(AssemblyFileVersionAttribute), false);
            if (assemblyVersion.Length > 0)
            {
                return (assemblyVersion[0] as AssemblyFileVersionAttribute).Version;
            }
            else
            {
                // Without this attribute GetUserAgent receives null, which interpolates as empty,
                // so the agent string ends in a bare slash.
                return null;
            }
        }

        public static string GetUserAgent()
        {
            return $"{Assembly.GetExecutingAssembly().GetName().Name}/{GetVersion()}";
        }
    }
}
