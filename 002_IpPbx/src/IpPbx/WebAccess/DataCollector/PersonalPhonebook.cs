/*
 * A list of personal phonebook entries, serialized as a collection contract.
 */
using System.Collections.Generic;
using System.Runtime.Serialization;

namespace IpPbx.WebAccess.DataCollector
{
    [CollectionDataContract]
    public class PersonalPhonebook : List<PersonalPhonebookEntry>
    {
    }
}
