// Stand-in for UnityEngine's Camera: projection settings and the screen-point-to-ray computation from its
// transform; nothing is rendered. Camera.main is the first enabled camera tagged MainCamera.
namespace UnityEngine
{
    public partial class Camera : Behaviour
    {
        [SerializeField] private float m_FieldOfView = 60f;
        [SerializeField] private bool m_Orthographic;
        [SerializeField] private float m_OrthographicSize = 5f;
        [SerializeField] private float m_NearClipPlane = 0.3f;

        public float fieldOfView { get => m_FieldOfView; set => m_FieldOfView = value; }
        public bool orthographic { get => m_Orthographic; set => m_Orthographic = value; }
        public float orthographicSize { get => m_OrthographicSize; set => m_OrthographicSize = value; }
        /// <summary>
        /// Derived from the screen and not settable; Unity's aspect can be set.
        /// </summary>
        public float aspect => Screen.height > 0 ? (float)Screen.width / Screen.height : 1f;

        public static Camera main
        {
            get
            {
                foreach (var go in GameObject.FindGameObjectsWithTag("MainCamera"))
                {
                    var camera = go.GetComponent<Camera>();
                    if (camera != null && camera.isActiveAndEnabled) return camera;
                }
                return null;
            }
        }

        /// <summary>The ray from the camera through a screen point (pixels, origin bottom-left).</summary>
        public Ray ScreenPointToRay(Vector3 pos)
        {
            float nx = Screen.width > 0 ? pos.x / Screen.width * 2f - 1f : 0f;
            float ny = Screen.height > 0 ? pos.y / Screen.height * 2f - 1f : 0f;
            var rotation = transform.rotation;
            if (m_Orthographic)
            {
                var offset = new Vector3(nx * m_OrthographicSize * aspect, ny * m_OrthographicSize, m_NearClipPlane);
                return new Ray(transform.position + rotation * offset, rotation * new Vector3(0f, 0f, 1f));
            }
            float halfHeight = Mathf.Tan(m_FieldOfView * 0.5f * Mathf.Deg2Rad);
            var direction = new Vector3(nx * halfHeight * aspect, ny * halfHeight, 1f);
            // Starts at the camera's position; Unity's perspective ray starts on the near clip
            // plane.
            return new Ray(transform.position, (rotation * direction).normalized);
        }
    }
}
