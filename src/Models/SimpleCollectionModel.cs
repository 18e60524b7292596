/*
 * A view-model record describing one collection page: its name, descriptions, SEO fields,
 * pictures, manufacturers, product lists and breadcrumb. Each property only stores and returns its
 * backing field, so no value is validated, trimmed or derived from another. The constructor
 * pre-fills most reference-typed members so views can read them without null checks. Because this
 * is a record, a with-expression copy shares the same lists and nested models as its source.
 */
using System.Collections.Generic;
using Nop.Web.Framework.Models;
using Nop.Web.Models.Catalog;
using Nop.Web.Models.Media;

namespace MelveVo.Plugin.Misc.SimpleCollection.Models
{
    public record SimpleCollectionModel : BaseNopEntityModel
    {
        private string _name;
        private string _shortDescription;
        private string _fullDescription;
        private string _description;
        private string _productTemplateViewPath;
        private string _metaKeywords;
        private string _metaDescription;
        private string _metaTitle;
        private string _seName;
        private bool _defaultPictureZoomEnabled;
        private PictureModel _defaultPictureModel;
        private IList<PictureModel> _pictureModels;
        private IList<ManufacturerBriefInfoModel> _manufacturers;
        private CatalogProductsModel _catalogProductsModel;
        private string _pluginPath;
        private IList<ProductOverviewModel> _products;
        private bool _emailAFriendEnabled;
        private string _pageShareCode;
        private bool _displayBreadcrumb;
        private CollectionBreadCrumbModel _breadCrumbModel;

        /// <summary>
        /// Five members get fresh empty instances here. PictureModels is not among them, so it
        /// stays null until assigned; strings stay null and flags stay false.
        /// </summary>
        public SimpleCollectionModel()
        {
            DefaultPictureModel = new PictureModel();
            CollectionManufacturers = new List<ManufacturerBriefInfoModel>();
            Products = new List<ProductOverviewModel>();
            Breadcrumb = new CollectionBreadCrumbModel();
            CatalogProductsModel = new CatalogProductsModel();
        }

        public string Name
        {
            get { return _name; }
            set { _name = value; }
        }

        public string ShortDescription
        {
            get { return _shortDescription; }
            set { _shortDescription = value; }
        }

        public string FullDescription
        {
            get { return _fullDescription; }
            set { _fullDescription = value; }
        }

        /// <summary>
        /// Description has its own field and is not filled from ShortDescription or
        /// FullDescription; setting one leaves the others unchanged.
        /// </summary>
        public string Description
        {
            get { return _description; }
            set { _description = value; }
        }

        public string ProductTemplateViewPath
        {
            get { return _productTemplateViewPath; }
            set { _productTemplateViewPath = value; }
        }

        public string MetaKeywords
        {
            get { return _metaKeywords; }
            set { _metaKeywords = value; }
        }

        public string MetaDescription
        {
            get { return _metaDescription; }
            set { _metaDescription = value; }
        }

        public string MetaTitle
        {
            get { return _metaTitle; }
            set { _metaTitle = value; }
        }

        public string SeName
        {
            get { return _seName; }
            set { _seName = value; }
        }

        public bool DefaultPictureZoomEnabled
        {
            get { return _defaultPictureZoomEnabled; }
            set { _defaultPictureZoomEnabled = value; }
        }

        public PictureModel DefaultPictureModel
        {
            get { return _defaultPictureModel; }
            set { _defaultPictureModel = value; }
        }

        /// <summary>
        /// Unlike the other collections, this list is null on a new instance, so enumerate it only
        /// after it has been assigned or checked.
        /// </summary>
        public IList<PictureModel> PictureModels
        {
            get { return _pictureModels; }
            set { _pictureModels = value; }
        }

        /// <summary>
        /// The property is named differently from its _manufacturers field. The constructor sets it
        /// to an empty list, but a setter call can replace it with null.
        /// </summary>
        public IList<ManufacturerBriefInfoModel> CollectionManufacturers
        {
            get { return _manufacturers; }
            set { _manufacturers = value; }
        }

        public CatalogProductsModel CatalogProductsModel
        {
            get { return _catalogProductsModel; }
            set { _catalogProductsModel = value; }
        }

        public string PluginPath
        {
            get { return _pluginPath; }
            set { _pluginPath = value; }
        }

        /// <summary>
        /// Products and CatalogProductsModel are separate members that the record never keeps in
        /// step; filling one does not populate the other.
        /// </summary>
        public IList<ProductOverviewModel> Products
        {
            get { return _products; }
            set { _products = value; }
        }

        public bool EmailAFriendEnabled
        {
            get { return _emailAFriendEnabled; }
            set { _emailAFriendEnabled = value; }
        }

        public string PageShareCode
        {
            get { return _pageShareCode; }
            set { _pageShareCode = value; }
        }

        /// <summary>
        /// This flag and Breadcrumb are independent. Breadcrumb always starts as an empty model
        /// regardless of this value, and nothing here clears it when the flag is false.
        /// </summary>
        public bool DisplayBreadcrumb
        {
            get { return _displayBreadcrumb; }
            set { _displayBreadcrumb = value; }
        }

        public CollectionBreadCrumbModel Breadcrumb
        {
            get { return _breadCrumbModel; }
            set { _breadCrumbModel = value; }
        }
    }
}
