// Types the service's container registers; no code calls a member of theirs.
namespace Core.Helpers.Locations
{
    public interface ILocationHelper { }
    public class LocationHelper : ILocationHelper { }
    public interface IAddressHelper { }
    public class AddressHelper : IAddressHelper { }
}
