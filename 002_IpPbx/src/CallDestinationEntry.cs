using System;

/// <summary>
/// Defines an entry of the call destination queue
/// </summary>
public class CallDestinationEntry
{
    /// <summary>
    /// Constructor
    /// </summary>
    public CallDestinationEntry()
    {
        // set default initial destination number
        this.DestinationNumber = string.Empty;

        // set default mobile id
        this.MobileId = string.Empty;

        // set destination number expiration time
        this.ExpirationTime = DateTime.UtcNow.AddMinutes(1);
    }

    /// <summary>
    /// Constructor
    /// </summary>
    /// <param name="mobileId">Mobile ID from the gateway logs</param>
    /// <param name="destinationNumber">Destination number</param>
    /// <param name="destinationNumberTimeout">Timeout used for checking the presence of the destination number</param>
    public CallDestinationEntry(string mobileId, string destinationNumber, int destinationNumberTimeout)
    {
        // set destination number
        this.DestinationNumber = destinationNumber;

        // set mobile id
        this.MobileId = mobileId;

        // set destination number expiration time
        this.ExpirationTime = DateTime.UtcNow.AddSeconds(destinationNumberTimeout);
    }

    /// <summary>
    /// Return or sets the destination number
    /// </summary>
    public string DestinationNumber { set; get; }

    /// <summary>
    /// Return or sets the mobile id
    /// </summary>
    public string MobileId { set; get; }

    /// <summary>
    /// Return or sets the expiration time
    /// </summary>
    public DateTime ExpirationTime { set; get; }

}
