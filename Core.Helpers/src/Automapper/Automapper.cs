using AutoMapper;

// Types the service's container registers; no code calls a member of theirs.
namespace Core.Helpers.Automapper
{
    public class AutomapperProfileMongo : Profile { }
    public class AutoMapperProfileEs : Profile { }
    public class ItemViewModelESToItemViewModelListConverter { }
    public class ItemViewModelListConverter { }
    public interface IEsFormConverter { }
    public class EsFormConverter : IEsFormConverter { }
    public interface IFormListConverter { }
    public class FormListConverter : IFormListConverter { }
}
