// Stand-in of the nopCommerce web host: the store pages (home, product, manufacturer), picture serving and the stand-in sign-in.
using Microsoft.AspNetCore.Mvc;
using Nop.Core;
using Nop.Core.Domain.Catalog;
using Nop.Core.Domain.Customers;
using Nop.Data;
using Nop.Services.Catalog;
using Nop.Services.Customers;
using Nop.Services.Media;
using Nop.Services.Security;
using Nop.Services.Stores;
using Nop.Web.Factories;
using Nop.Web.Infrastructure;
using Nop.Web.Models.Catalog;

namespace Nop.Web.Models.Catalog
{
    public record HomePageModel(IList<ProductOverviewModel> Products, IList<Manufacturer> Manufacturers);

    public record ProductPageModel(ProductDetailsModel Details, decimal Price, string FullDescription, IList<string> PictureUrls, IList<Manufacturer> Manufacturers);

    public record ManufacturerPageModel(ManufacturerModel Details, IList<ProductOverviewModel> Products);
}

namespace Nop.Web.Controllers
{
    /// <summary>
    /// nopCommerce's home page passes no model and fills itself with view components, but this one
    /// lists the products the default search returns and every manufacturer.
    /// </summary>
    public class HomeController : BasePublicController
    {
        private readonly IProductService _productService;
        private readonly IManufacturerService _manufacturerService;
        private readonly IProductModelFactory _productModelFactory;

        public HomeController(IProductService productService, IManufacturerService manufacturerService, IProductModelFactory productModelFactory)
        {
            _productService = productService;
            _manufacturerService = manufacturerService;
            _productModelFactory = productModelFactory;
        }

        public async Task<IActionResult> Index()
        {
            var products = await _productService.SearchProductsAsync();
            return View(new HomePageModel((await _productModelFactory.PrepareProductOverviewModelsAsync(products)).ToList(),
                await _manufacturerService.GetAllManufacturersAsync()));
        }
    }

    public class CatalogController : BasePublicController
    {
        private readonly IProductService _productService;
        private readonly IManufacturerService _manufacturerService;
        private readonly IProductModelFactory _productModelFactory;
        private readonly IPictureService _pictureService;
        private readonly IAclService _aclService;
        private readonly IStoreMappingService _storeMappingService;
        private readonly IRepository<ProductPicture> _productPictureRepository;
        private readonly IRepository<ProductManufacturer> _productManufacturerRepository;

        public CatalogController(IProductService productService, IManufacturerService manufacturerService, IProductModelFactory productModelFactory,
            IPictureService pictureService, IAclService aclService, IStoreMappingService storeMappingService,
            IRepository<ProductPicture> productPictureRepository, IRepository<ProductManufacturer> productManufacturerRepository)
        {
            _productService = productService;
            _manufacturerService = manufacturerService;
            _productModelFactory = productModelFactory;
            _pictureService = pictureService;
            _aclService = aclService;
            _storeMappingService = storeMappingService;
            _productPictureRepository = productPictureRepository;
            _productManufacturerRepository = productManufacturerRepository;
        }

        /// <summary>
        /// nopCommerce reaches products by their SEO slug and lets customers with ManageProducts
        /// view unpublished or unauthorized ones; here the route takes the id and those cases
        /// always give 404.
        /// </summary>
        [HttpGet("product/{productId:int}")]
        public async Task<IActionResult> ProductDetails(int productId)
        {
            var product = await _productService.GetProductByIdAsync(productId);
            if (product == null || product.Deleted || !product.Published || !await _aclService.AuthorizeAsync(product) || !await _storeMappingService.AuthorizeAsync(product))
                return InvokeHttp404();

            var pictureUrls = new List<string>();
            foreach (var productPicture in await _productPictureRepository.Table.Where(pp => pp.ProductId == product.Id).OrderBy(pp => pp.DisplayOrder).ToListAsync())
                pictureUrls.Add((await _pictureService.GetPictureUrlAsync(await _pictureService.GetPictureByIdAsync(productPicture.PictureId))).Url);

            var manufacturerIds = await _productManufacturerRepository.Table.Where(pm => pm.ProductId == product.Id).Select(pm => pm.ManufacturerId).ToListAsync();
            var manufacturers = (await _manufacturerService.GetAllManufacturersAsync()).Where(m => manufacturerIds.Contains(m.Id)).ToList();

            var details = new ProductDetailsModel { Id = product.Id, Name = product.Name, ShortDescription = product.ShortDescription, Sku = product.Sku };
            return View(new ProductPageModel(details, product.Price, product.FullDescription, pictureUrls, manufacturers));
        }

        /// <summary>
        /// As with products, the route takes the id instead of a slug, no ManageManufacturers
        /// bypass applies, and the manufacturer's products are not paged as in nopCommerce.
        /// </summary>
        [HttpGet("manufacturer/{manufacturerId:int}")]
        public async Task<IActionResult> ManufacturerDetails(int manufacturerId)
        {
            var manufacturer = await _manufacturerService.GetManufacturerByIdAsync(manufacturerId);
            if (manufacturer == null || manufacturer.Deleted || !manufacturer.Published || !await _aclService.AuthorizeAsync(manufacturer) || !await _storeMappingService.AuthorizeAsync(manufacturer))
                return InvokeHttp404();

            var products = await _productService.SearchProductsAsync(manufacturerId: manufacturer.Id);
            var details = new ManufacturerModel { Id = manufacturer.Id, Name = manufacturer.Name, Description = manufacturer.Description };
            return View(new ManufacturerPageModel(details, (await _productModelFactory.PrepareProductOverviewModelsAsync(products)).ToList()));
        }
    }

    public class PictureController : BasePublicController
    {
        private readonly IPictureService _pictureService;

        public PictureController(IPictureService pictureService)
        {
            _pictureService = pictureService;
        }

        /// <summary>
        /// nopCommerce serves picture thumbnails as files under images/thumbs rather than through
        /// an action, while here the stored binary is returned by this route.
        /// </summary>
        [HttpGet("picture/{pictureId:int}/{seName?}")]
        public async Task<IActionResult> GetPicture(int pictureId)
        {
            var picture = await _pictureService.GetPictureByIdAsync(pictureId);
            var binary = await _pictureService.LoadPictureBinaryAsync(picture);
            if (picture == null || binary.Length == 0)
                return InvokeHttp404();

            return File(binary, string.IsNullOrEmpty(picture.MimeType) ? "application/octet-stream" : picture.MimeType);
        }
    }

    /// <summary>
    /// Stand-in sign-in: nopCommerce's sign-in services (passwords, authentication cookies) are not rebuilt here;
    /// the button makes the visitor the seeded administrator by pointing the customer cookie at it
    /// </summary>
    public class CustomerController : BasePublicController
    {
        private readonly IRepository<Customer> _customerRepository;
        private readonly ICustomerService _customerService;
        private readonly IWorkContext _workContext;

        public CustomerController(IRepository<Customer> customerRepository, ICustomerService customerService, IWorkContext workContext)
        {
            _customerRepository = customerRepository;
            _customerService = customerService;
            _workContext = workContext;
        }

        [HttpGet("login")]
        public IActionResult Login(string returnUrl) => View(model: returnUrl);

        [HttpPost("login")]
        public async Task<IActionResult> LoginPost(string returnUrl)
        {
            Customer administrator = null;
            foreach (var customer in await _customerRepository.Table.Where(c => c.Active && !c.Deleted && c.Email != null).OrderBy(c => c.Id).ToListAsync())
                if (await _customerService.IsInCustomerRoleAsync(customer, NopCustomerDefaults.AdministratorsRoleName))
                {
                    administrator = customer;
                    break;
                }

            if (administrator == null)
                return InvokeHttp404();

            ((WebWorkContext)_workContext).SignIn(administrator);
            return Redirect(!string.IsNullOrEmpty(returnUrl) && Url.IsLocalUrl(returnUrl) ? returnUrl : "/Admin/Plugin/List");
        }
    }
}
