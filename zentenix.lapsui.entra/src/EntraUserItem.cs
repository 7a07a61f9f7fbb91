
/*
 * Entra user entity, adding UserPrincipalName to inherited ID and DisplayName.
 */
namespace zentenix.lapsui.entra
{
    public class EntraUserItem : EntraEntity
    {
        public string UserPrincipalName { get; set; }

        public EntraUserItem() : base()
        {
        }
    }
}
