/*
 * Carries the email-a-friend form for a collection: the collection's id, name and SeName, the
 * addresses and message the user enters, and fields for the send outcome, the captcha flag and the
 * plugin path.
 */
using Nop.Web.Framework.Mvc.ModelBinding;
using Nop.Web.Framework.Models;

namespace MelveVo.Plugin.Misc.SimpleCollection.Models
{
    public record CollectionEmailAFriendModel : BaseNopModel
    {
        #region Properties

        public int CollectionId { get; set; }
        public string CollectionName { get; set; }
        public string CollectionSeName { get; set; }

        /// <summary>
        /// These display labels reuse the product email-a-friend resource keys, so they show the
        /// same text as the product form.
        /// </summary>
        [NopResourceDisplayName("Products.EmailAFriend.FriendEmail")]
        public string FriendEmail { get; set; }

        [NopResourceDisplayName("Products.EmailAFriend.YourEmailAddress")]
        public string YourEmailAddress { get; set; }

        [NopResourceDisplayName("Products.EmailAFriend.PersonalMessage")]
        public string PersonalMessage { get; set; }

        public bool SuccessfullySent { get; set; }
        public string Result { get; set; }
        public bool DisplayCaptcha { get; set; }
        public string PluginPath { get; set; }

        #endregion
    }
}
