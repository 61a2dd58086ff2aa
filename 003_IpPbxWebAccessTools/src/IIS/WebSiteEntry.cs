namespace IpPbx.WebAccess.Tools.IIS
{
    /// <summary>
    /// Hold Relevant Web Site Informations
    /// </summary>
    public class WebSiteEntry
    {
        #region Properties
        /// <summary>
        /// Gets or sets the comment.
        /// </summary>
        /// <value>The comment.</value>
        public string Comment { get; set; }

        /// <summary>
        /// Gets or sets IIS Path
        /// </summary>
        public string IISPath { get; set; }

        /// <summary>
        /// Gets or sets the site name.
        /// </summary>
        /// <value>The site name.</value>
        public string SiteName { get; set; }

        /// <summary>
        /// Gets or sets the site id.
        /// </summary>
        /// <value>The site id.</value>
        public int SiteId { get; set; }

        #endregion
    }
}
