// Stand-in of the nopCommerce web host: the current customer (a guest known by a cookie), vendor, language and store of a request.
using Nop.Core;
using Nop.Core.Domain.Customers;
using Nop.Core.Domain.Localization;
using Nop.Core.Domain.Stores;
using Nop.Core.Domain.Vendors;
using Nop.Data;
using Nop.Services.Localization;

namespace Nop.Web.Infrastructure
{
    public class WebWorkContext : IWorkContext
    {
        public const string CustomerCookieName = "Nop.customer";
        public const string LanguageCookieName = "Nop.language";

        private readonly IHttpContextAccessor _httpContextAccessor;
        private readonly IRepository<Customer> _customerRepository;
        private readonly IRepository<CustomerRole> _customerRoleRepository;
        private readonly IRepository<CustomerCustomerRoleMapping> _customerRoleMappingRepository;
        private readonly IRepository<Vendor> _vendorRepository;
        private readonly ILanguageService _languageService;

        private Customer _cachedCustomer;
        private Language _cachedLanguage;

        public WebWorkContext(IHttpContextAccessor httpContextAccessor,
            IRepository<Customer> customerRepository,
            IRepository<CustomerRole> customerRoleRepository,
            IRepository<CustomerCustomerRoleMapping> customerRoleMappingRepository,
            IRepository<Vendor> vendorRepository,
            ILanguageService languageService)
        {
            _httpContextAccessor = httpContextAccessor;
            _customerRepository = customerRepository;
            _customerRoleRepository = customerRoleRepository;
            _customerRoleMappingRepository = customerRoleMappingRepository;
            _vendorRepository = vendorRepository;
            _languageService = languageService;
        }

        private void SetCookie(string name, string value)
        {
            var response = _httpContextAccessor.HttpContext?.Response;
            if (response == null || response.HasStarted)
                return;

            response.Cookies.Append(name, value, new CookieOptions { HttpOnly = true, IsEssential = true, Expires = DateTimeOffset.UtcNow.AddYears(1) });
        }

        /// <summary>Makes the visitor the given customer: the customer cookie holds its guid</summary>
        public virtual void SignIn(Customer customer)
        {
            _cachedCustomer = customer;
            SetCookie(CustomerCookieName, customer.CustomerGuid.ToString());
        }

        /// <summary>The customer of the cookie; a visitor without one becomes a new guest. Outside a request there is no customer.</summary>
        public virtual async Task<Customer> GetCurrentCustomerAsync()
        {
            if (_cachedCustomer != null)
                return _cachedCustomer;

            var httpContext = _httpContextAccessor.HttpContext;
            if (httpContext == null)
                return null;

            if (Guid.TryParse(httpContext.Request.Cookies[CustomerCookieName], out var customerGuid))
                _cachedCustomer = await _customerRepository.Table.FirstOrDefaultAsync(c => c.CustomerGuid == customerGuid && c.Active && !c.Deleted);

            if (_cachedCustomer == null)
            {
                var guest = new Customer { CustomerGuid = Guid.NewGuid(), Active = true, CreatedOnUtc = DateTime.UtcNow };
                await _customerRepository.InsertAsync(guest);
                var guestRole = await _customerRoleRepository.Table.FirstOrDefaultAsync(r => r.SystemName == NopCustomerDefaults.GuestsRoleName);
                if (guestRole != null)
                    await _customerRoleMappingRepository.InsertAsync(new CustomerCustomerRoleMapping { CustomerId = guest.Id, CustomerRoleId = guestRole.Id });

                SignIn(guest);
            }

            return _cachedCustomer;
        }

        public virtual async Task<Vendor> GetCurrentVendorAsync()
        {
            var customer = await GetCurrentCustomerAsync();
            if (customer == null || customer.VendorId == 0)
                return null;

            var vendor = await _vendorRepository.GetByIdAsync(customer.VendorId);
            return vendor != null && vendor.Active && !vendor.Deleted ? vendor : null;
        }

        /// <summary>The language of the language cookie when it is published, else the first published language</summary>
        public virtual async Task<Language> GetWorkingLanguageAsync()
        {
            if (_cachedLanguage != null)
                return _cachedLanguage;

            var languages = await _languageService.GetAllLanguagesAsync();
            var cookie = _httpContextAccessor.HttpContext?.Request.Cookies[LanguageCookieName];
            _cachedLanguage = (int.TryParse(cookie, out var languageId) ? languages.FirstOrDefault(l => l.Id == languageId) : null)
                ?? languages.FirstOrDefault();

            return _cachedLanguage;
        }

        /// <summary>
        /// The chosen language is kept only in the request's cookie and this instance's cache here,
        /// whereas nopCommerce's WebWorkContext also saves it on the current customer.
        /// </summary>
        public virtual Task SetWorkingLanguageAsync(Language language)
        {
            _cachedLanguage = language;
            if (language != null)
                SetCookie(LanguageCookieName, language.Id.ToString());

            return Task.CompletedTask;
        }
    }

    /// <summary>The host has one store: the first one</summary>
    public class WebStoreContext : IStoreContext
    {
        private readonly IRepository<Store> _storeRepository;
        private Store _cachedStore;

        public WebStoreContext(IRepository<Store> storeRepository)
        {
            _storeRepository = storeRepository;
        }

        /// <summary>
        /// The store is always the first by display order, then by id, whatever the request's host;
        /// nopCommerce's StoreContext first looks for a store whose hosts match the request's host
        /// and only then falls back to the first store. The first result, even null, is cached for
        /// the lifetime of this instance, so a store added later is not seen by it.
        /// </summary>
        public virtual async Task<Store> GetCurrentStoreAsync() =>
            _cachedStore ??= await _storeRepository.Table.OrderBy(s => s.DisplayOrder).ThenBy(s => s.Id).FirstOrDefaultAsync();
    }
}
