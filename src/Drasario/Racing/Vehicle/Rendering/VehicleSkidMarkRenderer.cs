/*
 * Builds a skid-mark trail mesh from points passed to AddPoint, storing them in a fixed ring of
 * _maxPoints slots so the oldest segments get overwritten. OnEnable allocates the ring and mesh
 * buffers (four vertices and six indices per slot) and attaches a dynamic mesh to the object's
 * MeshRenderer and MeshFilter, adding them if absent. OnDisable and OnDestroy release these, and
 * AddPoint and ClearSkidmark do nothing until the component is enabled again. Each point stores
 * its left and right edges plus the slot it continues from, and UpdateMesh writes one quad between
 * that predecessor and the current point.
 */
using UnityEngine;

namespace Drasario.Racing.Vehicle.Rendering
{
	public class VehicleSkidmarkRenderer : MonoBehaviour
	{
    	/// <summary>
    	/// A lastIndex of -1 means the point has no predecessor, so no quad is drawn for its slot.
    	/// </summary>
    	private struct SkidmarkPoint
    	{
        	public Vector3 position;
        	public Vector3 positionLeft;
        	public Vector3 positionRight;
        	public float intensity;
        	public Vector3 normal;
        	public int lastIndex;
    	}

    	/// <summary>
    	/// A point closer than this to the previous stored point does not advance the ring; the
    	/// next call overwrites the same slot.
    	/// </summary>
    	[SerializeField] private float _minDistance = 0.2f;
    	/// <summary>
    	/// Points are lifted along the surface normal by this distance.
    	/// </summary>
    	[SerializeField] private float _heightoffset = 0.03f;
        [SerializeField] private Material _material = null;
    	private SkidmarkPoint[] _points = null;
    	private Mesh _mesh = null;
    	private int _currentIndex = 0;
    	/// <summary>
    	/// Slot of the previous stored point, or -1 when no trail is active.
    	/// </summary>
    	private int _lastIndex = -1;
    	/// <summary>
    	/// 256 slots give 1024 vertices and 1536 indices.
    	/// </summary>
    	private int _maxPoints = 256;
    	private Vector3[] _vertices = null;
    	private int[] _indices = null;
    	private Color[] _colors = null;
    	private Vector2[] _uvs = null;
    	private Vector3[] _normals = null;

    	private bool _isInitialized = false;

    	public float MinDistance { get { return _minDistance; } set { _minDistance = value; } }
    	public float HeightOffset { get { return _heightoffset; } set { _heightoffset = value; } }
        public Material Material { get { return _material; } set { _material = value; } }

    	private void OnDestroy()
    	{
            Clear();
    	}

        private void OnDisable()
        {
            _isInitialized = false;
            Clear();
        }

    	private void OnEnable()
    	{
			// With no slots nothing is allocated and _isInitialized stays false.
			if(_maxPoints == 0)
			{
                return;
			}

    	    _points = new SkidmarkPoint[_maxPoints];
    	    _mesh = new Mesh();
    	    // Fixed bounds one million units wide, centred on the origin; UpdateMesh passes false
    	    // to SetTriangles so they are not recomputed on each update.
    	    _mesh.bounds = new Bounds(Vector3.zero, Vector3.one * 1000000);
    	    _mesh.MarkDynamic();

    	    _vertices = new Vector3[_maxPoints * 4];
    	    _colors = new Color[_maxPoints * 4];
    	    for (int vertex = 0; vertex < _maxPoints * 4; vertex++)
    	    {
    	        // Every vertex starts fully transparent.
    	        _colors[vertex] = new Color(0.0f, 0.0f, 0.0f, 0.0f); 
    	    }
    	    _uvs = new Vector2[_maxPoints * 4];
    	    _normals = new Vector3[_maxPoints * 4];

    	    // Two triangles per slot; slots that are never written keep all-zero indices, which
    	    // form degenerate triangles.
    	    _indices = new int[_maxPoints * 3 * 2];

    	    MeshRenderer renderer = GetComponent<MeshRenderer>();
    	    if (renderer == null)
    	    {
				renderer = gameObject.AddComponent<MeshRenderer>();
    	    }
            renderer.material = _material;

    	    MeshFilter filter = GetComponent<MeshFilter>();
    	    if (filter == null)
    	    {
                filter = gameObject.AddComponent<MeshFilter>();
    	    }
    	    filter.sharedMesh = _mesh;

            _isInitialized = true;
    	}

    	public void AddPoint(Vector3 position, float intensity, Quaternion rotation, Vector3 normal, float width)
    	{
            // Calls before initialization are ignored, and so is a non-positive intensity when no
            // trail is active.
            if(!_isInitialized || (intensity <= 0.0f && _lastIndex == -1))
            {
                return;
            }

			Vector3 newPosition = position + normal * _heightoffset;
            _points[_currentIndex].position = newPosition;
            // The first point of a strip gets intensity 0, so the strip fades in from transparent.
            _points[_currentIndex].intensity = _lastIndex == -1 ? 0.0f : intensity;
    	    _points[_currentIndex].normal = normal;

    	    _points[_currentIndex].lastIndex = _lastIndex;

    	    // With no predecessor the strip direction comes from the rotation's forward; otherwise
    	    // it is the direction from the previous point. Crossing it with the normal gives the
    	    // sideways axis, so a width of 0.4 puts each edge 0.2 from the centre.
    	    Vector3 side = rotation * Vector3.forward;
    	    if (_lastIndex > -1)
    	    {
				side = (newPosition - _points[_lastIndex].position).normalized;
    	    }

    	    Vector3 lateral = Vector3.Cross(side, normal);

    	    float s = width * 0.5f;
    	    _points[_currentIndex].positionLeft = newPosition + lateral * -s;
    	    _points[_currentIndex].positionRight = newPosition + lateral * s;

    	    // The mesh is updated even for a point that is then kept in place for being too close,
    	    // so the tip of the trail keeps following the wheel.
    	    UpdateMesh();

    	    if (_lastIndex >= 0 && Vector3.SqrMagnitude(position - _points[_lastIndex].position) < _minDistance * _minDistance)
    	    {
    	        return;
    	    }
    	    _lastIndex = _currentIndex;
    	    // The ring wraps, e.g. slot 255 is followed by slot 0, overwriting the oldest segment.
    	    _currentIndex = (_currentIndex + 1) % _maxPoints;
    	    // A non-positive intensity ends the strip, so the next point starts a new one.
    	    if (intensity <= 0.0f)
    	        _lastIndex = -1;
    	}

    	/// <summary>
    	/// Resets every slot and zeroes vertices, UVs and colors; the existing indices then point
    	/// at zero vertices, so all triangles collapse.
    	/// </summary>
    	public void ClearSkidmark()
    	{
            if(!_isInitialized)
            {
                return;
            }

    	    for (int point = 0; point < _maxPoints; point++)
    	    {
    	        _points[point].position = Vector3.zero;
    	        _points[point].positionLeft = Vector3.zero;
    	        _points[point].positionRight = Vector3.zero;
    	        _points[point].intensity = 0.0f;
    	        _points[point].normal = Vector3.up;
    	    }
    	    _currentIndex = 0;
    	    _lastIndex = -1;

    	    for (int vertex = 0; vertex < _vertices.Length; vertex++)
    	    {
    	        _vertices[vertex] = Vector3.zero;
    	        _uvs[vertex] = Vector2.zero;
    	        _colors[vertex] = new Color(0.0f, 0.0f, 0.0f, 0.0f);
    	    }

    	    _mesh.vertices = _vertices;
    	    _mesh.triangles = _indices;
    	    _mesh.colors = _colors;
    	    _mesh.normals = _normals;
            _mesh.uv = _uvs;
    	}

    	private void Clear()
    	{
    	    _points = null;

            if (_mesh != null)
            {
                // Mesh is a Unity object, so it is destroyed explicitly rather than only dropped.
                Destroy(_mesh);
                _mesh = null;
            }

            _vertices = null;
            _colors = null;
            _uvs = null;
            _indices = null;
            _normals = null;
    	}

    	void UpdateMesh()
    	{
    	    // Each slot owns the quad that joins its point to its predecessor.
    	    SkidmarkPoint curr = _points[_currentIndex];
    	    if (curr.lastIndex == -1)
    	        return;
    	    SkidmarkPoint prev = _points[curr.lastIndex];

    	    _vertices[_currentIndex * 4 + 0] = prev.positionLeft;
    	    _vertices[_currentIndex * 4 + 1] = prev.positionRight;
    	    _vertices[_currentIndex * 4 + 2] = curr.positionLeft;
    	    _vertices[_currentIndex * 4 + 3] = curr.positionRight;

    	    // Alpha comes from the two points' intensities, so transparency blends along the quad.
    	    _colors[_currentIndex * 4 + 0] = new Color(1.0f, 1.0f, 1.0f, prev.intensity);
    	    _colors[_currentIndex * 4 + 1] = new Color(1.0f, 1.0f, 1.0f, prev.intensity);
    	    _colors[_currentIndex * 4 + 2] = new Color(1.0f, 1.0f, 1.0f, curr.intensity);
    	    _colors[_currentIndex * 4 + 3] = new Color(1.0f, 1.0f, 1.0f, curr.intensity);

            _normals[_currentIndex * 4 + 0] = prev.normal;
            _normals[_currentIndex * 4 + 1] = prev.normal;
            _normals[_currentIndex * 4 + 2] = curr.normal;
            _normals[_currentIndex * 4 + 3] = curr.normal;

            _uvs[_currentIndex * 4 + 0] = new Vector2(0.0f, 0.0f); // Left  Prev
            _uvs[_currentIndex * 4 + 1] = new Vector2(0.0f, 1.0f); // Right Prev
            _uvs[_currentIndex * 4 + 2] = new Vector2(1.0f, 0.0f); // Left  Curr
            _uvs[_currentIndex * 4 + 3] = new Vector2(1.0f, 1.0f); // Right Curr

    	    // Triangles are (prev left, curr left, prev right) and (curr left, curr right, prev
    	    // right).
    	    _indices[_currentIndex * 6 + 0] = _currentIndex * 4 + 0;
    	    _indices[_currentIndex * 6 + 2] = _currentIndex * 4 + 1;
    	    _indices[_currentIndex * 6 + 1] = _currentIndex * 4 + 2;

            _indices[_currentIndex * 6 + 3] = _currentIndex * 4 + 2;
            _indices[_currentIndex * 6 + 5] = _currentIndex * 4 + 1;
            _indices[_currentIndex * 6 + 4] = _currentIndex * 4 + 3;

    	    // The next slot holds the oldest quad still shown; making its trailing edge
    	    // transparent fades the tail of the trail instead of cutting it off.
    	    int next = (_currentIndex + 1) % _maxPoints;
    	    _colors[next * 4 + 0] = new Color(1.0f, 1.0f, 1.0f, 0.0f);
    	    _colors[next * 4 + 1] = new Color(1.0f, 1.0f, 1.0f, 0.0f);

    	    _mesh.vertices = _vertices;
			_mesh.SetTriangles(_indices, 0, false);
    	    _mesh.colors = _colors;
    	    _mesh.normals = _normals;
    	    _mesh.uv = _uvs;
    	}
	}
}
