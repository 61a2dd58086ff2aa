/*
 * Provides DirectoryEntry extension methods for IIS entries. Two of them test an entry's schema
 * class name, and the third walks up the parent chain to the enclosing web server entry. Each
 * throws ArgumentException when the entry is null.
 */
using System;
using System.Collections.Generic;
using System.DirectoryServices;

namespace IpPbx.WebAccess.Tools.IIS
{
    public static class Extensions
    {
        /// <summary>
        /// Determines whether the directory entriy is a Web Virtual Directory
        /// </summary>
        /// <param name="directoryEntry"></param>
        /// <returns></returns>
        public static bool IsVirtualDirectory(this DirectoryEntry directoryEntry)
        {
            if (directoryEntry == null)
            {
                throw new ArgumentException("Please provide a Dictionary Entry");
            }

            var schemaClassName = "IIsWebVirtualDir";

            // Ignores case, so a class name such as "iiswebvirtualdir" also counts as a match.
            return directoryEntry.SchemaClassName.Equals(schemaClassName, StringComparison.OrdinalIgnoreCase);
        }

        public static bool IsWebDirectory(this DirectoryEntry directoryEntry)
        {
            if (directoryEntry == null)
            {
                throw new ArgumentException("Please provide a Dictionary Entry");
            }

            var schemaClassName = "IIsWebDirectory";


            return directoryEntry.SchemaClassName.Equals(schemaClassName, StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// The search starts at the parent, so the entry itself is never tested, even if it is a
        /// web server. Returns null when Parent runs out before any ancestor matches.
        /// </summary>
        public static DirectoryEntry FindWebSite(this DirectoryEntry directoryEntry)
        {
            if (directoryEntry == null)
            {
                throw new ArgumentException("Please provide a Dictionary Entry");
            }

            var webServer = "IIsWebServer";

            DirectoryEntry webSite = null;
            DirectoryEntry parentEntry = directoryEntry.Parent;

            while (parentEntry != null)
            {
                if (parentEntry.SchemaClassName.Equals(webServer, StringComparison.OrdinalIgnoreCase))
                {
                    webSite = parentEntry;
                    // Stopping here keeps the nearest matching ancestor rather than an outer one.
                    break;
                }

                parentEntry = parentEntry.Parent;

            }


            return webSite;
        }
    }
}
