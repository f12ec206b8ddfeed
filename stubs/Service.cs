// Plain stand-in for the host platform's service layer and plug-in contract, which cannot be had.
using System;
using Newtonsoft.Json;

namespace CYVIVEX.Service
{
    /// <summary>
    /// Reads objects from JSON.
    /// </summary>
    public static class JsonDeserializer
    {
        /// <summary>
        /// Deserializes the JSON; false when it is no such object.
        /// </summary>
        public static bool TryDeSerialize<T>(string json, out T value)
        {
            try
            {
                value = JsonConvert.DeserializeObject<T>(json);
                return value != null;
            }
            catch (Exception)
            {
                value = default(T);
                return false;
            }
        }
    }
}

namespace CYVIVEX.ServiceTask.TaskExecution
{
    /// <summary>
    /// A service request.
    /// </summary>
    public interface IExecutionRequest
    {
        /// <summary>
        /// The parameters of the request as JSON.
        /// </summary>
        string MethodParametersAsJson { get; }
    }

    /// <summary>
    /// A service request as the host creates it.
    /// </summary>
    public class ExecutionRequest : IExecutionRequest
    {
        /// <summary>
        /// The parameters of the request as JSON.
        /// </summary>
        public string MethodParametersAsJson { get; set; }
    }
}

namespace CYVIVEX.Injection
{
    /// <summary>
    /// The contract under which plug-ins export themselves.
    /// </summary>
    public interface ICyvivexPlugin
    {
    }
}
