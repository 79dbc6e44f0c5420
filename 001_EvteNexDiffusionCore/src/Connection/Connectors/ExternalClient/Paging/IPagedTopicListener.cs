namespace EvteNex.DiffusionCore.Connection.Connectors.ExternalClient.Paging
{
    /// <summary>
    /// Listener for paged topic events.
    /// </summary>
    public interface IPagedTopicListener
    {
        /// <summary>
        /// Called when the server sends an entire page.
        /// </summary>
        void Page(IPageStatus status, ILines lines);

        /// <summary>
        /// Called when lines are appended rather than when a whole page is sent.
        /// </summary>
        void Add(IPageStatus status, ILines lines);

        /// <summary>
        /// index gives the position of the changed line. Page numbers and line positions here
        /// follow the numbering the server reports.
        /// </summary>
        void Update(IPageStatus status, int index, ILines line);

        /// <summary>
        /// Signals a change in page status with no line data attached, for example when the topic
        /// becomes dirty.
        /// </summary>
        void StatusChanged(IPageStatus status);
    }
}
