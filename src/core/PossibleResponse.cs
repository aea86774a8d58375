/*
 * Wraps a parsed JSON reply that may be missing. errorMessage and isTokenDirty travel with it, and
 * each subclass holds either an array or an object and is valid only when that value is non-null.
 */
namespace RalraLio.core {
    using System.Net.Http;
    using Newtonsoft.Json;
    using Newtonsoft.Json.Linq;

    public class PossibleResponse {
        public string errorMessage { get; set; }
        public bool isTokenDirty = false;
        public PossibleResponse() { }
    }

    public class PossibleArrayResponse : PossibleResponse {
        public JArray jsonArrObj { get; set; }
        /// <summary>
        /// Throws NullReferenceException when jsonArrObj is null, so check IsValid first; Transform
        /// below behaves the same way.
        /// </summary>
        public T TransformTo<T>() { return jsonArrObj.ToObject<T>(); }
        public bool IsValid() { return jsonArrObj != null; }
    }

    public class PossibleObjectResponse : PossibleResponse {
        public JObject jsonObj { get; set; }
        public T Transform<T>() { return jsonObj.ToObject<T>(); }
        public bool IsValid() { return jsonObj != null; }
    }
}
