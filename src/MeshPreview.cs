/*
 * Shows a downloaded glTF binary model inside an IMGUI container that the user can orbit with the
 * left mouse button and zoom with the wheel. OnEnable fetches the bytes from url, imports them
 * with GLTFast, keeps the first mesh and a material, then creates the preview camera and lights.
 * OnGUI renders that mesh into a texture every repaint and shows "Loading..." while mesh is still
 * null. Mouse handlers update orbit angles, distance or pivot and move the camera, and OnDisable
 * releases the preview resources.
 */
using Cysharp.Threading.Tasks;
using GLTFast;
using GLTFast.Loading;
using UnityEditor;
using UnityEngine;
using UnityEngine.Networking;
using UnityEngine.UIElements;
using UnityEngine.UIElements.Experimental;

/// <summary>
/// https://forum.unity.com/threads/gltfast-as-a-library.983041/
/// </summary>
public class MeshPreview : IMGUIContainer
{
    private PreviewRenderUtility previewUtility;
    public Mesh mesh;
    private Material mat;

    private Vector2 lastMousePos;
    private bool rotating, panning;

	public string url = "";
    /// <summary>
    /// x is yaw and y is pitch, both in degrees.
    /// </summary>
    private Vector2 orbitAngles = new Vector2(30, 0);
    private float distance      = 6f;
    private Vector3 pivot       = Vector3.zero;
    private float orbitSpeed    = 2f;
    private float panSpeed      = 0.01f;
    private float zoomSpeed     = 0.5f;
    private float minDistance   = 1f;
    private float maxDistance   = 20f;

	public MeshPreview()
	{
		// Position picking lets the element receive the mouse events registered below.
		pickingMode = PickingMode.Position;

		RegisterCallback<MouseDownEvent>(OnMouseDown);
		RegisterCallback<MouseUpEvent>(OnMouseUp);
		RegisterCallback<MouseMoveEvent>(OnMouseMove);
		RegisterCallback<WheelEvent>(OnMouseWheel);
	}

	/// <summary>
	/// Example with the defaults: yaw 30, pitch 0 and distance 6 place the camera 6 units from the
	/// pivot along the rotated +Z axis. The final LookAt then aims it at the world origin,
	/// replacing the rotation set just before.
	/// </summary>
	private void ResetCamera()
	{
		Quaternion rot = Quaternion.Euler(orbitAngles.y, orbitAngles.x, 0);
		Vector3 dir = rot * Vector3.back; // camera looks down -Z initially
		Vector3 pos = pivot - dir * distance;

		// Before a model has loaded there is no camera yet; OnEnable places it once there is.
		if (previewUtility == null) return;
		var cam = previewUtility.camera;
		cam.transform.SetPositionAndRotation(pos, rot);
		cam.clearFlags = CameraClearFlags.Skybox;
		cam.transform.LookAt(Vector3.zero);
	}

	/// <summary>
	/// url must be set before this runs; any failed download or parse logs and returns with mesh
	/// still null, so OnGUI keeps showing "Loading...".
	/// </summary>
	public async void OnEnable()
	{
		// 1) Download the .glb bytes
		using var req = UnityWebRequest.Get(url);
		await req.SendWebRequest();
		if (req.result != UnityWebRequest.Result.Success)
		{
			Debug.LogError("Download failed: " + req.error);
			return;
		}

		// 2) Parse into glTF
		var gltf = new GltfImport(deferAgent: new UninterruptedDeferAgent());
		bool ok = await gltf.Load(req.downloadHandler.data);
		if (!ok)
		{
			Debug.LogError("GLB parse failed");
			return;
		}

		// 3) Instantiate the first mesh as a Unity Mesh
		var meshes = gltf.GetMeshes();   // array of Unity Mesh assets
		mesh = meshes[0];
		// Without glTF materials, a Lit material is made from URP or, failing that, Standard, with
		// culling off so both faces draw.
		if (gltf.MaterialCount > 0)
		{
			mat = gltf.GetMaterial(0);
		}
		else
		{
			mat = new Material(
				Shader.Find("Universal Render Pipeline/Lit")
				?? Shader.Find("Standard")
			);
			mat.SetInt("_Cull", (int)UnityEngine.Rendering.CullMode.Off); // double-sided
		}
		// 4) Set up the standalone camera
		previewUtility = new PreviewRenderUtility();
		var cam = previewUtility.camera;
		cam.nearClipPlane = 0.01f;
		cam.farClipPlane  = 1000f;
		cam.transform.LookAt(Vector3.zero);

		ResetCamera(); // initialize orbit settings

		// 5) Position lights
		var lights = previewUtility.lights;

		lights[0].intensity = 3.0f;
		lights[0].transform.position = new Vector3(8, 0, 10);
		lights[0].transform.LookAt(Vector3.zero);

		lights[1].intensity = 3.0f;
		lights[1].transform.position = new Vector3(-8, 0, -10);
		lights[1].transform.LookAt(Vector3.zero);
	}

    private void OnMouseDown(MouseDownEvent e)
	{
		if (e.button == 0) { rotating = true; lastMousePos = e.mousePosition; }
	}

	private void OnMouseUp(MouseUpEvent e)
	{
		rotating = panning = false;
	}

	private void OnMouseMove(MouseMoveEvent e)
	{
        // lastMousePos is updated on every move, even when not rotating, so each delta is relative
        // to the previous event.
        var delta = e.mousePosition - lastMousePos;
        lastMousePos = e.mousePosition;

		if (rotating) OnOrbit(delta);
		if (panning) OnPan(delta);
	}

	private void OnMouseWheel(WheelEvent e)
	{
		// Example: a wheel delta of 3 adds 1.5 to distance, so 6 becomes 7.5; from 19.5 it would
		// reach 21 and is clamped to 20.
		float delta = e.delta.y * zoomSpeed;
		distance = Mathf.Clamp(distance + delta, minDistance, maxDistance);
		ResetCamera();
		e.StopPropagation();   // prevent the IMGUI from also consuming it
	}

	private void OnOrbit(Vector2 delta)
	{
		// Example: a drag of (10, -5) adds 20 degrees of yaw and 10 of pitch, with pitch clamped
		// to between -80 and 80.
		orbitAngles.x += delta.x * orbitSpeed;
		orbitAngles.y = Mathf.Clamp(orbitAngles.y - delta.y * orbitSpeed, -80f, 80f);
		var rot = Quaternion.Euler(orbitAngles.y, orbitAngles.x, 0);
		var camPos = pivot - rot * Vector3.back * distance;
		if (previewUtility == null) return;
		previewUtility.camera.transform.SetPositionAndRotation(camPos, rot);
		previewUtility.camera.transform.LookAt(Vector3.zero);
	}

	private void OnPan(Vector2 delta)
	{
		pivot += previewUtility.camera.transform.right * delta.x * panSpeed;
		pivot += previewUtility.camera.transform.up * delta.y * panSpeed;
		ResetCamera();
	}

    public void OnGUI()
    {
        if (mesh == null)
        {
            EditorGUILayout.LabelField("Loading...");
            return;
        }

        // Renders offscreen at the element's current layout size and stretches the resulting
        // texture over the same rect.
        var r = new Rect(0, 0, layout.width, layout.height);
        previewUtility.BeginPreview(r, GUIStyle.none);
        previewUtility.DrawMesh(mesh, Matrix4x4.identity, mat, 0);
		previewUtility.Render(true, true);
		var tex = previewUtility.EndPreview();

		GUI.DrawTexture(r, tex, ScaleMode.StretchToFill);
	}

	public void OnDisable()
	{
		// Automatically disposes Camera, lights, and render textures
		previewUtility?.Cleanup();
	}
}
