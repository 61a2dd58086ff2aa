namespace IpPbx.WebAccess.Contract
{
    using System.Collections.Generic;
    using System.Runtime.Serialization;

    /// <summary>
    /// This class represents the personal phonebook of a user
    /// </summary>
    [CollectionDataContract]
    public class PersonalPhonebook : List<PersonalPhonebookEntry>
    {
    }
}
