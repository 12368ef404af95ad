// Stand-in for UnityEngine's Mesh, Renderer and SkinnedMeshRenderer: a mesh holds its list of blend shapes by
// name; a skinned renderer keeps one weight per blend shape of its shared mesh.
using System;
using System.Collections.Generic;

namespace UnityEngine
{
    public sealed partial class Mesh : Object
    {
        private readonly List<string> m_BlendShapes = new List<string>();

        public int blendShapeCount => m_BlendShapes.Count;

        public string GetBlendShapeName(int shapeIndex)
        {
            if (shapeIndex < 0 || shapeIndex >= m_BlendShapes.Count)
                throw new ArgumentException($"Index {shapeIndex} is out of range of the mesh's {m_BlendShapes.Count} blend shapes.");
            return m_BlendShapes[shapeIndex];
        }

        public int GetBlendShapeIndex(string blendShapeName) => m_BlendShapes.IndexOf(blendShapeName);

        public void AddBlendShapeFrame(string shapeName, float frameWeight, Vector3[] deltaVertices, Vector3[] deltaNormals, Vector3[] deltaTangents)
        {
            // Only the name is kept, and the frame weight and all three delta arrays are ignored.
            // Unity, by contrast, stores them as a frame of that shape, and adding to an existing
            // name appends another frame.
            if (!m_BlendShapes.Contains(shapeName)) m_BlendShapes.Add(shapeName);
        }
    }

    public partial class Renderer : Component
    {
    }

    public partial class SkinnedMeshRenderer : Renderer
    {
        private float[] m_Weights = Array.Empty<float>();

        public Mesh sharedMesh { get; set; }

        public float GetBlendShapeWeight(int index)
        {
            return index >= 0 && index < m_Weights.Length ? m_Weights[index] : 0f;
        }

        public void SetBlendShapeWeight(int index, float value)
        {
            int count = sharedMesh != null ? sharedMesh.blendShapeCount : 0;
            if (index < 0 || index >= count) return;
            if (m_Weights.Length < count) Array.Resize(ref m_Weights, count);
            m_Weights[index] = value;
        }
    }
}
