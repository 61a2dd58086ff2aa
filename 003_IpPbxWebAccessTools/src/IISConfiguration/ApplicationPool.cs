/*
 * Describes an IIS application pool by name and .NET runtime version. Equality and hashing use
 * only the name, compared ordinally and ignoring case.
 */
using System;

namespace IpPbx.WebAccess.Tools.IISConfiguration
{
   public class ApplicationPool
   {
      public static string DefaultRuntimeVersion = @"v4.0";
      public static string DefaultIdleTime = "1740";

      public ApplicationPool(string name)
      {
         this.Name = name;
         this.DotNetVersion = DefaultRuntimeVersion;
      }

      public string DotNetVersion { get; set; }

      public string Name { get; private set; }

      public override bool Equals(object obj)
      {
         if (obj == null || !(obj is ApplicationPool))
         {
            return false;
         }

         var other = obj as ApplicationPool;
         if (!string.Equals(other.Name, this.Name, StringComparison.OrdinalIgnoreCase))
         {
            return false;
         }

         return true;
      }

      /// <summary>
      /// Uses the same case-insensitive comparison as Equals, so pools whose names differ only in
      /// case get equal hash codes.
      /// </summary>
      public override int GetHashCode()
      {
         int hash = 11;
         return hash * StringComparer.OrdinalIgnoreCase.GetHashCode(this.Name);
      }
   }

}
