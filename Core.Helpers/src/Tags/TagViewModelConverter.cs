// The service's container registers this type; no code calls a member of it. The namespace starts
// with a Cyrillic С, as the service's using spells it.
namespace Сore.Helpers.Tags
{
    public class TagViewModelConverter { }
}
