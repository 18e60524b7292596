/*
 * Validates the collection email-a-friend form so that the friend's address and the sender's
 * address must both be present and be valid email addresses, with messages from the product
 * email-a-friend resources and a shared wrong-email key.
 */
using FluentValidation;
using MelveVo.Plugin.Misc.SimpleCollection.Models;
using Nop.Services.Localization;
using Nop.Web.Framework.Validators;

namespace MelveVo.Plugin.Misc.SimpleCollection.Validators
{
    public class CollectionEmailAFriendModelValidator : BaseNopValidator<CollectionEmailAFriendModel>
    {
        #region Ctor

        public CollectionEmailAFriendModelValidator(ILocalizationService localizationService)
        {
            RuleFor(model => model.FriendEmail).NotEmpty().WithMessageAwait(localizationService.GetResourceAsync("Products.EmailAFriend.FriendEmail.Required")).EmailAddress().WithMessageAwait(localizationService.GetResourceAsync("Common.WrongEmail"));
            // The sender's address gets the same two checks, while PersonalMessage has no rule, so
            // an empty message is accepted.
            RuleFor(model => model.YourEmailAddress).NotEmpty().WithMessageAwait(localizationService.GetResourceAsync("Products.EmailAFriend.YourEmailAddress.Required")).EmailAddress().WithMessageAwait(localizationService.GetResourceAsync("Common.WrongEmail"));
        }

        #endregion
    }
}
