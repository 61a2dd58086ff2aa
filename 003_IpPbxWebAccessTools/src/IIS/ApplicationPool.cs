using System;

namespace IpPbx.WebAccess.Tools.IIS
{
    /// <summary>
    /// Two pools are equal when their names match ignoring case; DotNetVersion is not compared.
    /// </summary>
    public class ApplicationPool
    {
        public static string DefaultRuntimeVersion = "v4.0";

        /// <summary>
        /// Default Idle timeout. So far we did not take out any params to the constructor as we need no Idle defined anytime.
        /// </summary>
        public static string DefaultIdleTime = "1740";

        /// <summary>
        /// Initializes a new instance of the ApplicationPool with param name.
        /// </summary>
        /// <param name="name">Name of the pool.</param>
        public ApplicationPool(string name)
        {
            this.Name = name;
            this.DotNetVersion = DefaultRuntimeVersion;
        }

        /// <summary>
        /// Gets or sets the .NET version used to run the Application Pool in.
        /// </summary>
        /// <value>The dot net version.</value>
        public string DotNetVersion { get; set; }

        /// <summary>
        /// Gets the name of the Application Pool.
        /// </summary>
        /// <value>The name.</value>
        public string Name { get; private set; }

        public override bool Equals(object obj)
        {
            if (obj == null)
            {
                return false;
            }

            ApplicationPool compare;
            try
            {
                // A failed cast of any other type lands in the catch and counts as not equal.
                compare = (ApplicationPool)obj;
            }
            catch(Exception)
            {
                return false;
            }

            if (!string.Equals(compare.Name, this.Name, StringComparison.OrdinalIgnoreCase))
            {
                return false;
            }

            return true;
        }

        public override int GetHashCode()
        {
            int hash = 11;
            // The hash uses the name ignoring case, as Equals does, and a null Name throws here.
            return hash * StringComparer.OrdinalIgnoreCase.GetHashCode(this.Name);
        }
    }
}
