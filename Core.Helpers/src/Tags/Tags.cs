// Types the service's container registers; no code calls a member of theirs.
namespace Core.Helpers.Tags
{
    public interface ITagHelper { }
    public class TagHelper : ITagHelper { }
    public class TagViewModelConverter { }
}
