namespace MelveVo.Plugin.Misc.SimpleCollection.Models.Admin;

/// <summary>
/// Represents the published filter of the collection search
/// </summary>
public enum CollectionNavigationEnum
{
    Active = 1,
    NonActive = 2
}
