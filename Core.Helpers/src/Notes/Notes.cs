// Types the service's container registers; no code calls a member of theirs.
namespace Core.Helpers.Notes
{
    public interface ISharedNotesUtilHelper { }
    public class SharedNotesUtilHelper : ISharedNotesUtilHelper { }
    public interface INoteTaskHelper { }
    public class NoteTaskHelper : INoteTaskHelper { }
    public interface IFormatNoteTask { }
    public class FormatNoteTask : IFormatNoteTask { }
}
