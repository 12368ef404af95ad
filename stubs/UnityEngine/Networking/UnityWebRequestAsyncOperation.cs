// Stand-in for UnityEngine.Networking's UnityWebRequestAsyncOperation: the AsyncOperation that
// UnityWebRequest.SendWebRequest returns; done once the response (or the failure) has been applied.
namespace UnityEngine.Networking
{
    public partial class UnityWebRequestAsyncOperation : AsyncOperation
    {
        public UnityWebRequest webRequest { get; }

        internal UnityWebRequestAsyncOperation(UnityWebRequest webRequest)
        {
            this.webRequest = webRequest;
        }

        internal void Complete()
        {
            // TODO engine: flip isDone / raise completed through AsyncOperation
        }
    }
}
