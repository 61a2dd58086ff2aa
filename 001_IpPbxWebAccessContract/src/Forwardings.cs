namespace IpPbx.WebAccess.Contract
{
    using System.Collections.Generic;
    using System.Runtime.Serialization;

    /// <summary>
    /// This class represents a list of forwardings
    /// </summary>
    [CollectionDataContract]
    public class Forwardings : List<ForwardingEntry>
    {
    } 
}
