namespace EvteNex.DiffusionCore.Connection.Connectors.ExternalClient.Paging
{
    /// <summary>
    /// Snapshot of a paged topic's position and size as last reported.
    /// </summary>
    public interface IPageStatus
    {
       
        /// <summary>
        /// Gets the paged topic's current page. 
        /// </summary>
        int  GetCurrentPage();

        /// <summary>
        /// Gets the paged topic's last page.
        /// </summary>
        int  GetLastPage();
        
        /// <summary>
        /// Gets the current total number of rows in the paged topic.
        /// </summary>
        int  GetTotalNumberOfLines();

        /// <summary>
        /// Gets whether the pages in the paged topic are incoherent 
        /// with each other, until the <see cref="IPagedTopicHandler">Handler</see> is 
        /// used to page to one of them.
        /// </summary>
        bool IsDirty
        {
            get;
            set;
        }

    }
}
