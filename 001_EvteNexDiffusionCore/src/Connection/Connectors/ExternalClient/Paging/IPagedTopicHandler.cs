using EvteNex.DiffusionCore.Connection.Connectors.ExternalClient.Paging;

namespace EvteNex.DiffusionCore.Connection.Connectors.ExternalClient.Paging
{
    /// <summary>
    /// Control side of a paged topic. Each call sends a request to the server, and the results
    /// arrive through IPagedTopicListener.
    /// </summary>
    public interface IPagedTopicHandler
    {
        /// <summary>
        /// Request that the server change the file backing the topic.
        /// </summary>
        /// <param name="linesPerPage">The number of lines that should make up a page of
        /// this topic.</param>
        /// <param name="openPage">The number of the page that should be returned or sent to be open.</param>
        void Open(int linesPerPage, int openPage);

        /// <summary>
        /// Request that the server send a page.
        /// </summary>
        /// <param name="page">The <see cref="PageOption"/> indicating what page to send.</param>
        void Page(PageOption page); 

        /// <summary>
        /// Requests a page by number instead of by a PageOption.
        /// </summary>
        void Page(int number);

        /// <summary>
        /// Request that the server close its file.
        /// </summary>
        void Close();
    }
}
