/*
 * Defines the JSON envelope that ExecuteFunction returns: Data carries the result on success,
 * ErrorMessage the failure text, plus a list-shaped variant.
 */
using System.Collections.Generic;

namespace GALREVAN.Framework.ApiUtils.Responses
{
    public class ResponseObject<T>
    {
        public T Data { get; set; }
        public string ErrorMessage { get; set; }
    }

    public class ResponseList<T> : ResponseObject<List<T>>
    {
    }
}
