/*
 * Sends JSON requests with UnityWebRequest to paths under a base URL and wraps each outcome in a
 * ValueResult. GET, POST and PUT follow the same path: they build the URL, set the JSON content
 * type and a bearer header when a token is held, await the send, log and return request.error on
 * failure, and otherwise pass the body text to DeserializeResponse. The generic-body overloads
 * serialize with JsonUtility.ToJson and then delegate to the string versions. The token is shared
 * state, so SetToken must run before calls that need authorization. DELETE ignores the body and
 * reports only success or failure.
 */
using System;
using System.Collections.Generic;
using System.Text;
using System.Threading.Tasks;
using UnityEngine;
using UnityEngine.Networking;

public class BaseHttpRequest
{
    private readonly string baseUrl = LazySingleton<ConstantsManager>.Instance.BackendUrl;
    public string BaseUrl => baseUrl;
    public string Token => token;

    /// <summary>
    /// Stays null until SetToken is called; a null or empty token means no Authorization header is
    /// sent.
    /// </summary>
    private string token = null;

    public BaseHttpRequest(string baseUrl)
    {
        this.baseUrl = baseUrl;
    }

    /// <summary>
    /// Affects only requests built after this call, because each request reads the token when its
    /// headers are set.
    /// </summary>
    public void SetToken(string newToken)
    {
        token = newToken; 
    }

    /// <summary>
    /// Empty or whitespace bodies fail at once. An object body is parsed directly. A top-level
    /// array is wrapped as {"Items": ...} and read back through ArrayWrapper. Any other shape
    /// fails.
    /// </summary>
    private ValueResult<T> DeserializeResponse<T>(string json)
    {
        if (string.IsNullOrWhiteSpace(json))
            return ValueResult<T>.Failure("Empty response body.");

        // 1) Fast path: responses that ARE a top-level JSON object can be deserialized directly
        try
        {
            var value = JsonUtility.FromJson<T>(json);
            // A null result does not end the method; it falls through to the array check below.
            if (value is not null)
                return ValueResult<T>.Success(value);
        }
        catch (ArgumentException)
        {
            // Thrown when the target type can't be created from a raw object (e.g., arrays or primitives)
            // We'll handle the array/list case below by wrapping.
        }
        catch (Exception ex)
        {
            // Errors other than ArgumentException end parsing at once, without trying the array
            // wrap.
            return ValueResult<T>.Failure($"JSON parse error: {ex.Message}");
        }

        // Only a top-level array can be handled by wrapping it below
        if (!json.TrimStart().StartsWith("["))
            return ValueResult<T>.Failure("JSON must represent an object type.");

        // Reached only when the body, after leading whitespace, starts with '['.
        Type resultType = typeof(T);

        try
        {
            // 2) Handle T[]
            if (resultType.IsArray)
            {
                var itemType = resultType.GetElementType();
                var wrapperType = typeof(ArrayWrapper<>).MakeGenericType(itemType);
                // Example: T = Item[] and the body [{"a":1},{"a":2}] become
                // {"Items":[{"a":1},{"a":2}]}, which fills an ArrayWrapper<Item> holding two
                // elements.
                var wrappedJson = "{\"Items\":" + json + "}";
                var wrapped = JsonUtility.FromJson(wrappedJson, wrapperType);
                if (wrapped == null)
                    return ValueResult<T>.Failure("Wrapped deserialization returned null.");

                // The wrapper type is only known at runtime, so the field is read by reflection.
                var itemsField = wrapperType.GetField("Items", System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.Instance);
                if (itemsField == null)
                    return ValueResult<T>.Failure("Wrapper does not contain Items field.");

                var arrayObj = itemsField.GetValue(wrapped);
                if (arrayObj == null)
                    return ValueResult<T>.Failure("Deserialized Items is null. Ensure element type is [Serializable].");

                // The cast holds because Items is TItem[], which is exactly T here.
                return ValueResult<T>.Success((T)arrayObj);
            }

            // 3) Handle List<TItem>
            if (resultType.IsGenericType && resultType.GetGenericTypeDefinition() == typeof(System.Collections.Generic.List<>))
            {
                var itemType = resultType.GetGenericArguments()[0];
                var wrapperType = typeof(ArrayWrapper<>).MakeGenericType(itemType);
                var wrappedJson = "{\"Items\":" + json + "}";
                var wrapped = JsonUtility.FromJson(wrappedJson, wrapperType);
                if (wrapped == null)
                    return ValueResult<T>.Failure("Wrapped deserialization returned null.");

                var itemsField = wrapperType.GetField("Items", System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.Instance);
                var arrayObj = itemsField?.GetValue(wrapped);
                if (arrayObj == null)
                    return ValueResult<T>.Failure("Deserialized Items is null. Ensure element type is [Serializable].");

                // Construct List<TItem> at runtime
                var listType = typeof(System.Collections.Generic.List<>).MakeGenericType(itemType);
                // The List<TItem>(IEnumerable<TItem>) constructor copies the deserialized array's
                // elements into the new list.
                var list = Activator.CreateInstance(listType, new object[] { arrayObj });
                return ValueResult<T>.Success((T)list);
            }

            // 4) Not supported for non-object, non-array/list types
            return ValueResult<T>.Failure("JSON must represent an object type.");
        }
        catch (Exception ex)
        {
            // Reflection and cast failures come back as a Failure instead of escaping to the
            // caller.
            return ValueResult<T>.Failure($"JSON wrap/parse error: {ex.Message}");
        }
    }

    /// <summary>
    /// The field name Items must match the key written into wrappedJson and the name passed to
    /// GetField.
    /// </summary>
    [Serializable]
    public class ArrayWrapper<TItem>
    {
        public TItem[] Items;
    }

    public async Task<ValueResult<T>> GetAsync<T>(string endpoint)
    {
        // The URL joins base and endpoint with one slash, so base plus "users" gives base/users,
        // and an endpoint with a leading slash produces a double slash.
        using var request = new UnityWebRequest(string.Concat(baseUrl, "/", endpoint), UnityWebRequest.kHttpVerbGET);
        request.SetRequestHeader("Content-Type", "application/json");
        if (!string.IsNullOrEmpty(token))
        {
            request.SetRequestHeader("Authorization", $"Bearer {token}");
        }
        request.downloadHandler = new DownloadHandlerBuffer();
        request.uploadHandler = null;

        await request.SendWebRequest();
        var json = request.downloadHandler.text;
        // Connection, HTTP-status and data-processing errors all land here; any error body the
        // server sent is dropped and only request.error is returned.
        if (request.result != UnityWebRequest.Result.Success)
        {
            Debug.LogError(string.Concat("GET ", endpoint, " failed: ", request.error));
            return ValueResult<T>.Failure(request.error);
        }

        return DeserializeResponse<T>(json);
    }

    // POST (typed T = response)
    public async Task<ValueResult<T>> PostAsync<T>(string endpoint, string jsonBody)
    {
        using var request = new UnityWebRequest(string.Concat(baseUrl, "/", endpoint), UnityWebRequest.kHttpVerbPOST);
        // Encode body
        var bodyRaw = Encoding.UTF8.GetBytes(jsonBody);
        // The body is sent as raw UTF-8 bytes; Encoding.GetBytes throws if jsonBody is null.
        request.uploadHandler = new UploadHandlerRaw(bodyRaw);
        request.downloadHandler = new DownloadHandlerBuffer();
        request.SetRequestHeader("Content-Type", "application/json");
        if (!string.IsNullOrEmpty(token))
        {
            request.SetRequestHeader("Authorization", $"Bearer {token}");
        }

        await request.SendWebRequest();
        var json = request.downloadHandler.text;
        if (request.result != UnityWebRequest.Result.Success)
        {
            Debug.LogError(string.Concat("POST ", endpoint, " failed: ", request.error));
            return ValueResult<T>.Failure(request.error);
        }

        return DeserializeResponse<T>(json);
    }

    /// <summary>
    /// Only fields that JsonUtility serializes (public or SerializeField fields, not properties)
    /// end up in the body.
    /// </summary>
    public async Task<ValueResult<T>> PostAsync<T, U>(string endpoint, U body)
    {
        var jsonBody = JsonUtility.ToJson(body);
        return await PostAsync<T>(endpoint, jsonBody);
    }

    public async Task<ValueResult<T>> PutAsync<T>(string endpoint, string jsonBody)
    {
        // Same flow as the string POST, differing only in the verb and the log text.
        using var request = new UnityWebRequest(string.Concat(baseUrl, "/", endpoint), UnityWebRequest.kHttpVerbPUT);
        var bodyRaw = Encoding.UTF8.GetBytes(jsonBody);
        request.uploadHandler = new UploadHandlerRaw(bodyRaw);
        request.downloadHandler = new DownloadHandlerBuffer();
        request.SetRequestHeader("Content-Type", "application/json");
        if (!string.IsNullOrEmpty(token))
        {
            request.SetRequestHeader("Authorization", $"Bearer {token}");
        }

        await request.SendWebRequest();
        var json = request.downloadHandler.text;
        if (request.result != UnityWebRequest.Result.Success)
        {
            Debug.LogError(string.Concat("PUT ", endpoint, " failed: ", request.error));
            return ValueResult<T>.Failure(request.error);
        }

        return DeserializeResponse<T>(json);
    }

    public async Task<ValueResult<T>> PutAsync<T, U>(string endpoint, U body)
    {
        var jsonBody = JsonUtility.ToJson(body);
        return await PutAsync<T>(endpoint, jsonBody);
    }

    // DELETE
    public async Task<ValueResult<bool>> DeleteAsync(string endpoint)
    {
        // The response body is buffered but never read, so success does not depend on its content.
        using var request = new UnityWebRequest(string.Concat(baseUrl, "/", endpoint), UnityWebRequest.kHttpVerbDELETE);
        request.SetRequestHeader("Content-Type", "application/json");
        if (!string.IsNullOrEmpty(token))
        {
            request.SetRequestHeader("Authorization", $"Bearer {token}");
        }
        request.downloadHandler = new DownloadHandlerBuffer();
        request.uploadHandler = null;

        await request.SendWebRequest();

        if (request.result != UnityWebRequest.Result.Success)
        {
            Debug.LogError($"DELETE {endpoint} failed: {request.error}");
            return ValueResult<bool>.Failure(request.error);
        }

        // Success carries true; a failure carries the default value false along with
        // request.error.
        return ValueResult<bool>.Success(true);
    }
}
