/*
 * Holds one collection: its text, SEO metadata, manufacturer and vendor ids, chosen template id,
 * visibility flags and timestamps. The implemented interfaces let the platform attach localized
 * values, URL slugs, access control and store mappings to it, which is why SubjectToAcl and
 * LimitedToStores are present.
 */
using Nop.Core;
using Nop.Core.Domain.Localization;
using Nop.Core.Domain.Seo;
using Nop.Core.Domain.Security;
using Nop.Core.Domain.Stores;

namespace MelveVo.Plugin.Misc.SimpleCollection.Domain;

public class CollectionItem : BaseEntity, ILocalizedEntity, ISlugSupported, IAclSupported, IStoreMappingSupported
{
	public string Name { get; set; }

	public string ShortDescription { get; set; }

	public string FullDescription { get; set; }

	public string AdminComment { get; set; }

	public int ManufacturerId { get; set; }

	public int VendorId { get; set; }

	public int CollectionTemplateId { get; set; }

	public bool ShowOnHomePage { get; set; }

	public bool ShowOnManufactrurerPage { get; set; }

	public string MetaKeywords { get; set; }

	public string MetaDescription { get; set; }

	public string MetaTitle { get; set; }

	public bool Published { get; set; }

	public bool LimitedToStores { get; set; }

	public bool SubjectToAcl { get; set; }

	public int DisplayOrder { get; set; }

	public bool Deleted { get; set; }

	/// <summary>
	/// The CreatedOn sort in ProductExtensions orders on this value, newest first.
	/// </summary>
	public DateTime CreatedOnUtc { get; set; }

	public DateTime UpdatedOnUtc { get; set; }
}
