// Stand-in for UnityEngine.Rendering's AsyncGPUReadback: takes the texture's pixels in the asked format when
// requested and hands them to the callback on a later frame (through the loop's SynchronizationContext).
using System;
using System.Runtime.InteropServices;
using System.Threading;
using Unity.Collections;

namespace UnityEngine.Rendering
{
    public partial struct AsyncGPUReadbackRequest
    {
        private readonly byte[] m_Data;

        internal AsyncGPUReadbackRequest(byte[] data, int width, int height)
        {
            m_Data = data;
            this.width = width;
            this.height = height;
        }

        public bool hasError => m_Data == null;
        /// <summary>
        /// Always true, as the pixels are read at once; in Unity a request completes on a later
        /// frame.
        /// </summary>
        public bool done => true;
        public int width { get; }
        public int height { get; }

        public NativeArray<T> GetData<T>(int layer = 0) where T : struct
        {
            if (m_Data == null) throw new InvalidOperationException("The readback failed; it has no data.");
            return new NativeArray<T>(MemoryMarshal.Cast<byte, T>(m_Data).ToArray());
        }
    }

    public static partial class AsyncGPUReadback
    {
        /// <summary>
        /// mipIndex is ignored; Unity reads that mip level.
        /// </summary>
        public static AsyncGPUReadbackRequest Request(Texture src, int mipIndex, TextureFormat dstFormat, Action<AsyncGPUReadbackRequest> callback)
        {
            var request = src == null || src.width <= 0 || src.height <= 0
                ? new AsyncGPUReadbackRequest(null, 0, 0)
                : new AsyncGPUReadbackRequest(Texture.Encode(src.ReadAll(), dstFormat), src.width, src.height);
            if (callback != null)
            {
                var context = SynchronizationContext.Current;
                if (context != null) context.Post(_ => callback(request), null);
                else callback(request);
            }
            return request;
        }
    }
}
