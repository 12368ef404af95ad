/*
 * Posts a class code as JSON to the backend's app-access endpoint and reports whether access info
 * came back. The tuple's flag is true only when the transport succeeds and both the outer
 * return_code and the inner data.result_code equal their SUCCESS values. If either code fails, the
 * parsed response is still returned for inspection; on transport failure it is null.
 */
using System;
using System.Text;
using System.Threading;

using Cysharp.Threading.Tasks;

using Newtonsoft.Json;

using UnityEngine;
using UnityEngine.Networking;

namespace Telbenix.Client
{
    public static class BackendUtility
    {
        public static async UniTask<(bool, Response_GetAppAccessInfo)> GetAppAccessInfo(string classCode, CancellationToken cancellationToken)
        {
            var requestBodyData = new
            {
                class_code = classCode
            };

            var jsonData = JsonConvert.SerializeObject(requestBodyData);
            var postData = Encoding.UTF8.GetBytes(jsonData);

            using var request = new UnityWebRequest(ClientBackendInfo.hostAddress + "cert/app/GetAppAccessInfo", "POST");

            request.uploadHandler = new UploadHandlerRaw(postData);
            request.downloadHandler = new DownloadHandlerBuffer();
            request.SetRequestHeader("Content-Type", "application/json");
            // A cancelled token, or a response slower than ten seconds, ends this await with an
            // exception that propagates to the caller instead of yielding a false result.
            await request.SendWebRequest().ToUniTask().AttachExternalCancellation(cancellationToken).Timeout(TimeSpan.FromSeconds(10));

            if (request.result == UnityWebRequest.Result.Success)
            {
                var response = JsonConvert.DeserializeObject<Response_GetAppAccessInfo>(request.downloadHandler.text);
                
                if (response.return_code != (int)Response_GetAppAccessInfo.ResultCode.SUCCESS)
                {
                    Debug.LogWarning($"failed to get app access info\nclass code : {classCode}\n" + $"return code : {response.return_code}\n" + $"return message : {response.return_message}");
                    return (false, response);
                }

                // The inner code uses its own scale, where SUCCESS is 1 rather than the outer 200.
                if (response.data.result_code != (int)Response_GetAppAccessInfo.Data.ResultCode.SUCCESS)
                {
                    Debug.LogWarning($"failed to get app access info\nclass code : {classCode}\n" + $"result data code : {response.data.result_code}\n" + $"result data message : {response.data.result_message}");
                    return (false, response);
                }

                return (true, response);
            }

            Debug.LogWarning($"failed to get app access info\nclass code : {classCode}\n" + $"request result : {request.result}\n" + $"request error : {request.error}");
            return (false, null);
        }
    }
}
