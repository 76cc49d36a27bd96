// Types the service's container registers; no code calls a member of theirs.
namespace Core.Helpers.Files
{
    public interface IAWSConfig { }
    public interface IMediaStorageFileHelper { }
    public class MediaStorageFileHelper : IMediaStorageFileHelper { }
}
