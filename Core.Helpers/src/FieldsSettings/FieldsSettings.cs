// Types the service's container registers; no code calls a member of theirs.
namespace Core.Helpers.FieldsSettings
{
    public interface IMongoFieldRulesSettingsManager { }
    public class MongoFieldRulesSettingsManager : IMongoFieldRulesSettingsManager { }
    public interface IOrganizationFieldsSettingsHelper { }
    public class OrganizationFieldsSettingsHelper : IOrganizationFieldsSettingsHelper { }
}
