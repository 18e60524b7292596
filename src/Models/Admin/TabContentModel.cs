/*
 * Carries a flag, an entity group name and an entity id as an admin view model.
 */
using System.ComponentModel.DataAnnotations;
using Nop.Web.Framework.Models;

namespace MelveVo.Plugin.Misc.SimpleCollection.Models.Admin
{
    public record TabContentModel : BaseNopModel
    {
        public bool IsRegisted { get; set; }

        public string EntityGroup { get; set; }

        public int EntityId { get; set; }
    }
}
