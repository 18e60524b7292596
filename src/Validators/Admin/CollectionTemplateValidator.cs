/*
 * Validates the admin collection template model, requiring both Name and ViewPath, each with its
 * own localized error message fetched by resource key.
 */
using FluentValidation;
using MelveVo.Plugin.Misc.SimpleCollection.Models.Admin;
using Nop.Services.Localization;
using Nop.Web.Framework.Validators;

namespace MelveVo.Plugin.Misc.SimpleCollection.Validators.Admin
{
    public class CollectionTemplateValidator : BaseNopValidator<CollectionTemplateModel>
    {
        #region Ctor

        public CollectionTemplateValidator(ILocalizationService localizationService)
        {
            RuleFor(model => model.Name).NotEmpty()
                .WithMessageAwait(localizationService.GetResourceAsync("Plugins.Misc.SimpleCollection.Admin.Collection.Template.Name.Required"));
            // ViewPath is only checked for presence, so any non-blank string passes whether or not
            // a view exists at that path.
            RuleFor(model => model.ViewPath).NotEmpty()
                .WithMessageAwait(localizationService.GetResourceAsync("Plugins.Misc.SimpleCollection.Admin.Collection.Template.ViewPath.Required"));
        }

        #endregion
    }
}
