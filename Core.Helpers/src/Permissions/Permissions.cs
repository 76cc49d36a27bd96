// Types the service's container registers; no code calls a member of theirs.
namespace Core.Helpers.Permissions
{
    public interface ICaseLevelPermissionsHelper { }
    public class CaseLevelPermissionsHelper : ICaseLevelPermissionsHelper { }
    public interface IPermissionsHelper { }
    public class PermissionsHelper : IPermissionsHelper { }
    public interface IDataVisibilityHelper { }
    public class DataVisibilityHelper : IDataVisibilityHelper { }
    public interface IOrganizationItemSharingHelper { }
    public class OrganizationItemSharingHelper : IOrganizationItemSharingHelper { }
}
