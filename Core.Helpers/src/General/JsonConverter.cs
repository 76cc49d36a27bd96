/*
 * Wraps Newtonsoft.Json's static serialize and deserialize calls behind an interface, passing no
 * settings, so callers such as WorkflowQueueWriter receive it by injection; also declares the
 * container lookup interface.
 */
using Newtonsoft.Json;

namespace Core.Helpers.General
{
    public interface IJsonConverter
    {
        T ConvertToModel<T>(string json);
        string SerializeObject(object model);
    }

    public class JsonConverter : IJsonConverter
    {
        public T ConvertToModel<T>(string json)
        {
            return JsonConvert.DeserializeObject<T>(json);
        }

        public string SerializeObject(object model)
        {
            return JsonConvert.SerializeObject(model);
        }
    }

    /// <summary>
    /// Resolves services from the program's container.
    /// </summary>
    public interface IDependencyInjectionFactory
    {
        T GetService<T>();
    }
}
