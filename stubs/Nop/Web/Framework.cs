// Stand-in of nopCommerce's Nop.Web.Framework: base models and controllers, their filters and attributes, grid helpers, validators, menu, routing, widget zones.
using System.ComponentModel;
using FluentValidation;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.Mvc.Abstractions;
using Microsoft.AspNetCore.Mvc.ActionConstraints;
using Microsoft.AspNetCore.Mvc.Filters;
using Microsoft.AspNetCore.Mvc.ModelBinding;
using Microsoft.AspNetCore.Mvc.Rendering;
using Microsoft.AspNetCore.Routing;
using Microsoft.Extensions.DependencyInjection;
using Nop.Core;
using Nop.Core.Domain.Seo;
using Nop.Core.Infrastructure;
using Nop.Services.Localization;
using Nop.Services.Security;
using Nop.Web.Framework.Models;

namespace Nop.Web.Framework
{
    public static class AreaNames
    {
        public const string Admin = "Admin";
    }
}

namespace Nop.Web.Framework.Models
{
    public record BaseNopModel
    {
    }

    public record BaseNopEntityModel : BaseNopModel
    {
        public virtual int Id { get; set; }
    }

    public record BaseSearchModel : BaseNopModel
    {
        public int Page => Length > 0 ? Start / Length + 1 : 1;
        public int PageSize => Length;
        public int Draw { get; set; }
        public int Start { get; set; }
        public int Length { get; set; }
        public string AvailablePageSizes { get; set; }

        /// <summary>
        /// The page size and size list come from these fixed defaults, while nopCommerce's
        /// parameterless call reads them from the admin area settings.
        /// </summary>
        public void SetGridPageSize(int pageSize = 15, string availablePageSizes = "7, 15, 20, 50, 100")
        {
            Start = 0;
            Length = pageSize;
            AvailablePageSizes = availablePageSizes;
        }
    }

    public record BasePagedListModel<T> : BaseNopModel where T : BaseNopModel
    {
        public IEnumerable<T> Data { get; set; }
        public int Draw { get; set; }
        public int RecordsFiltered { get; set; }
        public int RecordsTotal { get; set; }
    }

    public record BasePageableModel : BaseNopModel
    {
        public int PageIndex { get; set; }
        public int PageNumber { get; set; }
        public int PageSize { get; set; }
        public int TotalItems { get; set; }
        public int TotalPages { get; set; }
        public int FirstItem { get; set; }
        public int LastItem { get; set; }
        public bool HasPreviousPage { get; set; }
        public bool HasNextPage { get; set; }

        public void LoadPagedList<T>(IPagedList<T> pagedList)
        {
            PageIndex = pagedList.PageIndex;
            PageNumber = pagedList.PageIndex + 1;
            PageSize = pagedList.PageSize;
            TotalItems = pagedList.TotalCount;
            TotalPages = pagedList.TotalPages;
            FirstItem = pagedList.PageIndex * pagedList.PageSize + 1;
            LastItem = Math.Min(pagedList.TotalCount, (pagedList.PageIndex + 1) * pagedList.PageSize);
            HasPreviousPage = pagedList.HasPreviousPage;
            HasNextPage = pagedList.HasNextPage;
        }
    }

    public interface ILocalizedLocaleModel
    {
        int LanguageId { get; set; }
    }

    public interface ILocalizedModel<TLocalizedModel> where TLocalizedModel : ILocalizedLocaleModel
    {
        IList<TLocalizedModel> Locales { get; set; }
    }

    public interface IAclSupportedModel
    {
        IList<int> SelectedCustomerRoleIds { get; set; }
        IList<SelectListItem> AvailableCustomerRoles { get; set; }
    }

    public interface IStoreMappingSupportedModel
    {
        IList<int> SelectedStoreIds { get; set; }
        IList<SelectListItem> AvailableStores { get; set; }
    }

    public interface ISettingsModel
    {
        int ActiveStoreScopeConfiguration { get; set; }
    }
}

namespace Nop.Web.Framework.Models.Extensions
{
    public static class PagedListExtensions
    {
        public static IPagedList<T> ToPagedList<T>(this IList<T> list, BaseSearchModel searchModel) =>
            new PagedList<T>(list, searchModel.Page - 1, searchModel.PageSize);

        public static TListModel PrepareToGrid<TListModel, TModel, TObject>(this TListModel listModel, BaseSearchModel searchModel,
            IPagedList<TObject> objectList, Func<IEnumerable<TModel>> dataFillFunction)
            where TListModel : BasePagedListModel<TModel> where TModel : BaseNopModel
        {
            listModel.Data = dataFillFunction().Where(item => item != null).ToList();
            listModel.Draw = searchModel?.Draw ?? 0;
            listModel.RecordsTotal = objectList?.TotalCount ?? 0;
            listModel.RecordsFiltered = objectList?.TotalCount ?? 0;
            return listModel;
        }

        public static async Task<TListModel> PrepareToGridAsync<TListModel, TModel, TObject>(this TListModel listModel, BaseSearchModel searchModel,
            IPagedList<TObject> objectList, Func<IAsyncEnumerable<TModel>> dataFillFunction)
            where TListModel : BasePagedListModel<TModel> where TModel : BaseNopModel
        {
            var data = await dataFillFunction().ToListAsync();
            return listModel.PrepareToGrid(searchModel, objectList, () => data);
        }
    }
}

namespace Nop.Web.Framework.Extensions
{
    public static class SelectListExtensions
    {
        /// <summary>Whether the list leaves nothing to choose (at most one real item)</summary>
        public static bool SelectionIsNotPossible(this IList<SelectListItem> items, bool ignoreZeroValue = true) =>
            items == null || items.Count(item => !ignoreZeroValue || !item.Value.Equals("0")) < 2;
    }
}

namespace Nop.Web.Framework.Mvc
{
    /// <summary>An empty JSON answer of a grid action</summary>
    public class NullJsonResult : JsonResult
    {
        public NullJsonResult() : base(null)
        {
        }
    }
}

namespace Nop.Web.Framework.Mvc.ModelBinding
{
    /// <summary>Display name read from the locale resources</summary>
    public class NopResourceDisplayNameAttribute : DisplayNameAttribute
    {
        public NopResourceDisplayNameAttribute(string resourceKey) : base(resourceKey)
        {
            ResourceKey = resourceKey;
        }

        public string ResourceKey { get; }

        public override string DisplayName =>
            EngineContext.Current.Resolve<ILocalizationService>().GetResourceAsync(ResourceKey).GetAwaiter().GetResult();
    }

    public static class ModelStateExtensions
    {
        public static object SerializeErrors(this ModelStateDictionary modelState) =>
            modelState.Where(entry => entry.Value.Errors.Any())
                .ToDictionary(entry => entry.Key, entry => entry.Value.Errors.Select(error => error.ErrorMessage).ToArray());
    }
}

namespace Nop.Web.Framework.Controllers
{
    public abstract class BaseController : Controller
    {
        protected virtual IActionResult InvokeHttp404() => NotFound();

        protected virtual void DisplayEditLink(string editPageUrl) =>
            HttpContext.Items["nop.pageheadbuilder.editpageurl"] = editPageUrl;

        /// <summary>
        /// Only the path is passed as pageUrl, so the query string is dropped; nopCommerce's base
        /// controller passes the raw URL with it.
        /// </summary>
        protected virtual IActionResult AccessDeniedView() =>
            RedirectToAction("AccessDenied", "Security", new { pageUrl = Request.Path.Value, area = AreaNames.Admin });

        protected virtual async Task<IActionResult> AccessDeniedDataTablesJson() =>
            ErrorJson(await EngineContext.Current.Resolve<ILocalizationService>().GetResourceAsync("Admin.AccessDenied.Description"));

        public virtual JsonResult ErrorJson(object error) => Json(new { error });
    }

    /// <summary>Chooses the action when the form holds one of the named buttons</summary>
    public class FormValueRequiredAttribute : ActionMethodSelectorAttribute
    {
        private readonly string[] _submitButtonNames;

        public FormValueRequiredAttribute(params string[] submitButtonNames)
        {
            _submitButtonNames = submitButtonNames;
        }

        /// <summary>
        /// Only exact, case-insensitive name matches count here; nopCommerce's attribute can also
        /// accept names that start with a given text and can require the value to be non-empty.
        /// </summary>
        public override bool IsValidForRequest(RouteContext routeContext, ActionDescriptor action)
        {
            var request = routeContext.HttpContext.Request;
            return request.Method == HttpMethods.Post && request.HasFormContentType
                && _submitButtonNames.Any(name => request.Form.Keys.Any(key => key.Equals(name, StringComparison.InvariantCultureIgnoreCase)));
        }
    }

    /// <summary>Sets a bool action argument when the form holds a button of the given name</summary>
    public class ParameterBasedOnFormNameAttribute : ActionFilterAttribute
    {
        private readonly string _formKeyName;
        private readonly string _actionParameterName;

        public ParameterBasedOnFormNameAttribute(string formKeyName, string actionParameterName)
        {
            _formKeyName = formKeyName;
            _actionParameterName = actionParameterName;
        }

        public override void OnActionExecuting(ActionExecutingContext context)
        {
            var request = context.HttpContext.Request;
            context.ActionArguments[_actionParameterName] = request.HasFormContentType
                && request.Form.Keys.Any(key => key.Equals(_formKeyName, StringComparison.InvariantCultureIgnoreCase));
        }
    }
}

namespace Nop.Web.Framework.Mvc.Filters
{
    /// <summary>Redirects to https when the store asks for it</summary>
    public class HttpsRequirementAttribute : ActionFilterAttribute
    {
        /// <summary>
        /// This stub redirects requests of any method, while nopCommerce's filter only redirects
        /// GET requests.
        /// </summary>
        public override async Task OnActionExecutionAsync(ActionExecutingContext context, ActionExecutionDelegate next)
        {
            var store = await EngineContext.Current.Resolve<IStoreContext>().GetCurrentStoreAsync();
            var request = context.HttpContext.Request;
            if (store.SslEnabled && !request.IsHttps)
            {
                context.Result = new RedirectResult($"https://{request.Host}{request.PathBase}{request.Path}{request.QueryString}", true);
                return;
            }
            await next();
        }
    }

    /// <summary>Language codes in URLs are not used by this host, so there is nothing to check</summary>
    public class CheckLanguageSeoCodeAttribute : Attribute
    {
        /// <summary>
        /// The ignore argument is dropped and the attribute filters nothing, whereas nopCommerce's
        /// version redirects to a URL carrying the language code when SEO-friendly language URLs
        /// are on.
        /// </summary>
        public CheckLanguageSeoCodeAttribute(bool ignore = false)
        {
        }
    }

    /// <summary>Gives the action a "captchaValid" argument; this host has no CAPTCHA provider, so an answer is never valid</summary>
    public class ValidateCaptchaAttribute : ActionFilterAttribute
    {
        public override void OnActionExecuting(ActionExecutingContext context) => context.ActionArguments["captchaValid"] = false;
    }
}

namespace Nop.Web.Framework.Components
{
    public abstract class NopViewComponent : ViewComponent
    {
    }
}

namespace Nop.Web.Framework.Validators
{
    public abstract class BaseNopValidator<TModel> : AbstractValidator<TModel> where TModel : class
    {
    }

    public static class ValidatorExtensions
    {
        public static IRuleBuilderOptions<T, TProperty> WithMessageAwait<T, TProperty>(this IRuleBuilderOptions<T, TProperty> rule, Task<string> errorMessage) =>
            rule.WithMessage(errorMessage.GetAwaiter().GetResult());
    }
}

namespace Nop.Web.Framework.Menu
{
    public class SiteMapNode
    {
        public string SystemName { get; set; }
        public string Title { get; set; }
        public string ControllerName { get; set; }
        public string ActionName { get; set; }
        public RouteValueDictionary RouteValues { get; set; } = new();
        public string Url { get; set; }
        public IList<SiteMapNode> ChildNodes { get; set; } = new List<SiteMapNode>();
        public string IconClass { get; set; }
        public bool Visible { get; set; }
    }

    public interface IAdminMenuPlugin : Services.Plugins.IPlugin
    {
        Task ManageSiteMapAsync(SiteMapNode rootNode);
    }
}

namespace Nop.Web.Framework.Mvc.Routing
{
    public interface IRouteProvider
    {
        void RegisterRoutes(IEndpointRouteBuilder endpointRouteBuilder);
        int Priority { get; }
    }

    public static class NopRoutingDefaults
    {
        public static class RouteValue
        {
            public const string Controller = "controller";
            public const string Action = "action";
            public const string SeName = "SeName";
        }
    }
}

namespace Nop.Web.Infrastructure
{
    public abstract class BaseRouteProvider
    {
        /// <summary>Language codes in URLs are not used by this host: no pattern</summary>
        protected virtual string GetLanguageRoutePattern() => string.Empty;
    }
}

namespace Nop.Web.Framework.Events
{
    public class GenericRoutingEvent
    {
        public GenericRoutingEvent(HttpContext httpContext, RouteValueDictionary values, UrlRecord urlRecord)
        {
            HttpContext = httpContext;
            RouteValues = values;
            UrlRecord = urlRecord;
        }

        public HttpContext HttpContext { get; }
        public RouteValueDictionary RouteValues { get; }
        public UrlRecord UrlRecord { get; }
    }
}

namespace Nop.Web.Framework.Infrastructure
{
    public static class PublicWidgetZones
    {
        public static string HeaderMenuAfter => "header_menu_after";
        public static string HomepageTop => "home_page_top";
        public static string HomepageBottom => "home_page_bottom";
        public static string ManufacturerDetailsTop => "manufacturerdetails_top";
        public static string ProductDetailsTop => "productdetails_top";
        public static string ProductDetailsBottom => "productdetails_bottom";
    }

    public static class AdminWidgetZones
    {
        public static string ProductDetailsBlock => "admin_product_details_block";
        public static string ManufacturerDetailsBlock => "admin_manufacturer_details_block";
    }
}

namespace Nop.Web.Framework.Themes
{
    public interface IThemeContext
    {
        Task<string> GetWorkingThemeNameAsync();
    }

    /// <summary>The host has one theme</summary>
    public class ThemeContext : IThemeContext
    {
        /// <summary>
        /// Always the same name here; nopCommerce's theme context uses the customer's chosen theme
        /// when that is allowed, else the store's default theme setting.
        /// </summary>
        public Task<string> GetWorkingThemeNameAsync() => Task.FromResult("DefaultClean");
    }
}
