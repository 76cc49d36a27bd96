// Types the service's container registers; no code calls a member of theirs.
namespace Core.Helpers.Translations
{
    public interface ITranslationsHelperBase { }
    public class TranslationsHelperBase : ITranslationsHelperBase { }
}
