/*
 * A view-model record that carries a set of SimpleCollectionModel entries together with a
 * manufacturer id, a product id, a registration flag and two path strings; every property is a
 * plain get/set over its own backing field with no validation or cross-checks.
 */
using System.Collections.Generic;
using Nop.Web.Framework.Models;

namespace MelveVo.Plugin.Misc.SimpleCollection.Models
{
    public record SimpleCollectionListModel : BaseNopModel
    {
        private int _id;
		private int _manufactureId;
		private int _productId;
		private IList<SimpleCollectionModel> _collections;
        private bool _isRegisted;
		private string _pluginPath;
		private string _collectionBoxPath;

		/// <summary>
		/// Collections starts as an empty list so callers can add entries straight away; the other
		/// members keep their defaults of zero, false or null.
		/// </summary>
		public SimpleCollectionListModel()
        {
            Collections = new List<SimpleCollectionModel>();
        }

        public int Id
        {
            get { return _id; }
            set { _id = value; }
        }

        public int ManufactureId
        {
            get { return _manufactureId; }
            set { _manufactureId = value; }
        }

        public int ProductId
        {
            get { return _productId; }
            set { _productId = value; }
        }

        public IList<SimpleCollectionModel> Collections
        {
            get { return _collections; }
            set { _collections = value; }
        }

        public bool IsRegisted
        {
            get { return _isRegisted; }
            set { _isRegisted = value; }
        }

        public string PluginPath
        {
            get { return _pluginPath; }
            set { _pluginPath = value; }
        }

        public string CollectionBoxPath
        {
            get { return _collectionBoxPath; }
            set { _collectionBoxPath = value; }
        }
    }
}
