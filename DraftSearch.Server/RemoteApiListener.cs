/*
 * Receives notifications from the Pilot remote API but acts only on search results, forwarding
 * them to one registered listener; metadata and change-set notifications are ignored.
 */
using Ascon.Pilot.DataClasses;
using Pilot.Connection.Remote;

namespace DraftSearch.Server
{
    internal class RemoteApiListener : IRemoteApiListener
    {
        private ISearchResultListener _searchResultListener;

        public void RegisterSearchListener(ISearchResultListener listener)
        {
            _searchResultListener = listener;
        }

        public void NotifyMetadataChanged(long version)
        {
        }

        public void NotifyChangeSet(DChangeset changeSet)
        {
        }

        public void NotifySearchResult(DSearchResult searchResult)
        {
            // Results that arrive before any listener is registered are dropped.
            _searchResultListener?.OnResult(searchResult);
        }
    }
}
