/*
 * Extension methods for IIS metadata directory entries. One turns an entry's name, path, schema
 * class and properties into an XML string. Two test the entry's schema class against a fixed IIS
 * class name, ignoring case. One walks up the parent chain to the enclosing IIS web server entry.
 * The methods share no state.
 */
using System;
using System.DirectoryServices;
using System.Linq;
using System.Xml.Linq;

namespace IpPbx.WebAccess.Tools.Common
{
   public static class Extensions
   {
      /// <summary>
      /// A null entry gives an empty string. Otherwise the result has a DirectoryEntry root with
      /// Name, Path and SchemaClass attributes, plus one child element per directory property,
      /// named after the property and holding its value.
      /// </summary>
      public static string GetPropertiesInfoAsXml(this DirectoryEntry directoryEntry)
      {
         if (directoryEntry == null)
         {
            return string.Empty;
         }
         var doc = new XDocument();
         doc.Declaration = new XDeclaration("1.0", "utf-8", "yes");

         doc.Add(new XElement("DirectoryEntry"));
         doc.Root.Add(new XAttribute("Name", directoryEntry.Name));
         doc.Root.Add(new XAttribute("Path", directoryEntry.Path));
         doc.Root.Add(new XAttribute("SchemaClass", directoryEntry.SchemaClassName));
         doc.Root.Add(new XElement("Properties"));
         // Looks up the Properties element just added so that the loop below appends to it.
         var elmnt = doc.Root.Elements().First(itm => itm.Name == @"Properties");
         foreach (PropertyValueCollection itm in directoryEntry.Properties)
         {
            elmnt.Add(new XElement(itm.PropertyName, itm.Value));
         }

         return doc.ToString();
      }

      public static bool IsVirtualDirectory(this DirectoryEntry directoryEntry)
      {
         if (directoryEntry == null)
         {
            throw new ArgumentException("Please provide a Dictionary Entry");
         }
         const string schemaClass = "IIsWebVirtualDir";
         return directoryEntry.SchemaClassName.Equals(schemaClass, StringComparison.OrdinalIgnoreCase);
      }

      public static bool IsWebDirectory(this DirectoryEntry directoryEntry)
      {
         if (directoryEntry == null)
         {
            throw new ArgumentException("Please provide a Dictionary Entry");
         }
         const string schemaClass = "IIsWebDirectory";
         return directoryEntry.SchemaClassName.Equals(schemaClass, StringComparison.OrdinalIgnoreCase);
      }

      public static DirectoryEntry FindWebSite(this DirectoryEntry directoryEntry)
      {
         if (directoryEntry == null)
         {
            throw new ArgumentException("Please provide a Dictionary Entry");
         }
         const string schemaClass = "IIsWebServer";
         DirectoryEntry webSiteEntry = null;
         var parent = directoryEntry.Parent;

         // The climb starts at the parent, so the entry itself is never tested. It stops at the
         // first ancestor whose schema class matches, and returns null when the chain ends without
         // one.
         while (parent != null)
         {
            if (parent.SchemaClassName.Equals(schemaClass, StringComparison.OrdinalIgnoreCase))
            {
               webSiteEntry = parent;
               break;
            }
            parent = parent.Parent;
         }

         return webSiteEntry;
      }
   }
}
