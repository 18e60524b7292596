/*
 * Holds the breadcrumb for a collection page: an Enabled flag and an ordered list of items, each
 * with an Id, Name and SeName.
 */
using System.Collections.Generic;

namespace MelveVo.Plugin.Misc.SimpleCollection.Models
{
    public record CollectionBreadCrumbModel
    {
        #region CollectionBreadCrumbModel

        public CollectionBreadCrumbModel()
        {
            // The list starts empty, so items can be added straight after construction without a
            // null check.
            Items = new List<BreadCrumbItem>();
        }

        #endregion

        #region Properties

        public bool Enabled { get; set; }
        public IList<BreadCrumbItem> Items { get; set; }

        #endregion

        #region Nested Class

        public class BreadCrumbItem
        {
            public int Id { get; set; }
            public string Name { get; set; }
            public string SeName { get; set; }
        }

        #endregion
    }
}
