using System;
using System.IO;
using System.Linq;

namespace Tests
{
    internal static class Repository
    {
        /// <summary>A file or folder of the repository, found above the test assembly's folder.</summary>
        public static string PathOf(params string[] parts)
        {
            var dir = new DirectoryInfo(AppDomain.CurrentDomain.BaseDirectory);
            while (!File.Exists(Path.Combine(dir.FullName, "Backend.sln")))
            {
                dir = dir.Parent;
            }
            return Path.Combine(new[] { dir.FullName }.Concat(parts).ToArray());
        }
    }
}
