// Stand-in for the vendor's shared library SWConfigDataSharedLib (not to be had): the shared data
// types its callers and the PBX client library stand-in use.
using System;
using System.Collections.Generic;

namespace SWConfigDataSharedLib.Utilities
{
    /// <summary>A date and time as the server passes it.</summary>
    public class SDateTime
    {
        public SDateTime(DateTime dateTime)
        {
            DateTime = dateTime;
        }

        public DateTime DateTime { get; private set; }

        public static SDateTime MinValue()
        {
            return new SDateTime(DateTime.MinValue);
        }
    }

    public class SStringList : List<string>
    {
    }
}

namespace SWConfigDataSharedLib.Types
{
    /// <summary>A user's state as the phonebook shows it.</summary>
    public enum PhonebookStatus
    {
        Offline,
        Online,
        OnThePhone,
        Meeting,
        Away,
        DoNotDisturb
    }

    /// <summary>What kind of entity a phonebook record belongs to.</summary>
    public enum QualilifiedEntityType
    {
        Global,
        Ipphone,
        UserGroup,
        Personal,
        PhonebookSite
    }
}

namespace SWConfigDataSharedLib.Config
{
    /// <summary>
    /// A feature a user may use. Licensed has no setter: no licence is ever granted, so it reads
    /// false for every feature and every user. Enabled is filled in by the server.
    /// </summary>
    public class Feature
    {
        public Feature(string name)
        {
            Name = name;
        }

        public string Name { get; private set; }

        public bool Licensed { get; private set; }

        public bool Enabled { get; set; }
    }

    public class FeatureListBase : Dictionary<string, Feature>
    {
        public const string SClFeatureVelvodexMobile = "VelvodexMobile";
    }

    public class FeatureList : FeatureListBase
    {
    }
}
