/*
 * Validates the admin collection item model and rejects it when Name is empty, using a plugin
 * resource key for the localized error text.
 */
using FluentValidation;
using MelveVo.Plugin.Misc.SimpleCollection.Models.Admin;
using Nop.Services.Localization;
using Nop.Web.Framework.Validators;

namespace MelveVo.Plugin.Misc.SimpleCollection.Validators.Admin
{
    public class CollectionItemValidator : BaseNopValidator<CollectionItemModel>
    {
        #region Ctor

        public CollectionItemValidator(ILocalizationService localizationService)
        {
            // NotEmpty fails for null, empty and whitespace-only names.
            RuleFor(model => model.Name).NotEmpty()
                .WithMessageAwait(localizationService.GetResourceAsync("Plugins.Misc.SimpleCollection.Admin.Collection.Item.Name.Required"));
        }

        #endregion
    }
}
