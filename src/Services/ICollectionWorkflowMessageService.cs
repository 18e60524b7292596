using MelveVo.Plugin.Misc.SimpleCollection.Domain;
using Nop.Core.Domain.Customers;

namespace MelveVo.Plugin.Misc.SimpleCollection.Services
{
    /// <summary>
    /// Collection workflow message service interface
    /// </summary>
    public interface ICollectionWorkflowMessageService
    {
        /// <summary>
        /// Sends "email a friend" message about a collection
        /// </summary>
        /// <returns>Queued email identifier</returns>
        Task<int> SendCollectionEmailAFriendMessageAsync(Customer customer, int languageId, CollectionItem collection, string customerEmail, string friendsEmail, string personalMessage);
    }
}
