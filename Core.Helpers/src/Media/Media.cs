// Types the service's container registers; no code calls a member of theirs.
namespace Core.Helpers.Media
{
    public interface IMediaHelper { }
    public class MediaHelper : IMediaHelper { }
    public interface ISharedMediaHelper { }
    public class SharedMediaHelper : ISharedMediaHelper { }
}
