/*
 * Renders room fog and short smoke puffs on the local client, and turns the strength of nearby fog
 * into render-fog, audio and screen effects. Callers use the static Set, Puff, Burst and Clear
 * methods, which lazily create one persistent object holding all zones and puffs. Set assigns
 * target densities per room. LateUpdate eases each zone's shown level toward its target, moves and
 * tints the cloud quads, and derives Exposure from the closest visible zone. Apply then saves the
 * scene's fog and audio settings when exposure first rises, and restores them when it falls away.
 */
using System.Collections.Generic;
using UnityEngine;

namespace Pridedex.Guest;

internal class Fog : MonoBehaviour
{
	/// <summary>
	/// One camera-facing quad with its own material. Home is its anchor, and for puffs it is the
	/// moving position. Phase desynchronises motion, and Born and Life are used only for puffs.
	/// </summary>
	private class Cloud
	{
		public Transform T;

		public Material M;

		public Vector3 Home;

		public Vector3 Velocity;

		public float Size;

		public float Phase;

		public float Born;

		public float Life;
	}

	/// <summary>
	/// Fog for one room, matched by Key. Density is the target given by Set, and Shown is the level
	/// currently drawn.
	/// </summary>
	private class Zone
	{
		public Vector3 Key;

		public Bounds Bounds;

		public float Density;

		public float Shown;

		public GameObject Root;

		public readonly List<Cloud> Clouds = new List<Cloud>();
	}

	private static Fog _instance;

	private static Material _base;

	private static Mesh _quad;

	private readonly List<Zone> _zones = new List<Zone>();

	private readonly List<Cloud> _puffs = new List<Cloud>();

	/// <summary>
	/// True while the _old fields hold the scene's own settings and the fog effects are active.
	/// </summary>
	private bool _applied;

	private bool _oldFog;

	private Color _oldColor;

	private float _oldStart;

	private float _oldEnd;

	private float _oldVolume;

	private FogMode _oldMode;

	private AudioLowPassFilter _lowPass;

	private UnityEngine.UI.Image _veil;

	/// <summary>
	/// Measure from 0 to 1 of how much fog surrounds the camera, updated in every LateUpdate.
	/// </summary>
	public static float Exposure { get; private set; }

	private static Fog Get()
	{
		if (_instance != null)
		{
			return _instance;
		}
		GameObject obj = new GameObject("sch_fx");
		// The object survives scene loads, so Clear is what removes its zones and restores applied
		// settings.
		Object.DontDestroyOnLoad(obj);
		return _instance = obj.AddComponent<Fog>();
	}

	/// <summary>
	/// keys and densities are parallel arrays. Every existing zone is first set to zero, so a room
	/// missing from this call fades out and is later removed. A key within about 0.71 m (0.5
	/// squared) of an existing zone updates that zone instead of adding a new one.
	/// </summary>
	public static void Set(Vector3[] keys, float[] densities)
	{
		Fog fog = Get();
		foreach (Zone zone in fog._zones)
		{
			zone.Density = 0f;
		}
		for (int i = 0; i < keys.Length; i++)
		{
			Zone zone = fog._zones.Find((Zone x) => (x.Key - keys[i]).sqrMagnitude < 0.5f);
			if (zone == null)
			{
				fog._zones.Add(zone = fog.NewZone(keys[i]));
			}
			zone.Density = densities[i];
		}
	}

	/// <summary>
	/// Destroys everything at once, the clouds' own materials included, and restores saved settings
	/// through Apply(0); it does nothing if no instance exists yet.
	/// </summary>
	public static void Clear()
	{
		if (!(_instance == null))
		{
			foreach (Zone zone in _instance._zones)
			{
				if (zone.Root != null)
				{
					Object.Destroy(zone.Root);
				}
				foreach (Cloud cloud in zone.Clouds)
				{
					Object.Destroy(cloud.M);
				}
			}
			foreach (Cloud puff in _instance._puffs)
			{
				if (puff.T != null)
				{
					Object.Destroy(puff.T.gameObject);
				}
				Object.Destroy(puff.M);
			}
			_instance._zones.Clear();
			_instance._puffs.Clear();
			Exposure = 0f;
			_instance.Apply(0f);
		}
	}

	public static void Puff(Vector3 pos, Vector3 velocity, float size = 0.22f, float life = 2.6f)
	{
		Fog fog = Get();
		Cloud cloud = NewCloud(fog.transform, pos, size);
		cloud.Velocity = velocity;
		cloud.Life = life;
		fog._puffs.Add(cloud);
	}

	/// <summary>
	/// Spawns 45 larger, longer-lived puffs scattered within 0.5 m and raised 0.1 to 1.7 m, each
	/// with a random velocity of up to 0.9 m/s.
	/// </summary>
	public static void Burst(Vector3 pos)
	{
		for (int i = 0; i < 45; i++)
		{
			Puff(pos + UnityEngine.Random.insideUnitSphere * 0.5f + Vector3.up * UnityEngine.Random.Range(0.1f, 1.7f), UnityEngine.Random.insideUnitSphere * 0.9f, UnityEngine.Random.Range(0.35f, 0.8f), UnityEngine.Random.Range(1.5f, 3.5f));
		}
	}

	/// <summary>
	/// Builds the shared texture, material and quad once.
	/// </summary>
	private static void EnsureShared()
	{
		if (_base != null && _quad != null)
		{
			return;
		}
		Texture2D texture2D = new Texture2D(64, 64, TextureFormat.RGBA32, mipChain: false);
		texture2D.wrapMode = TextureWrapMode.Clamp;
		texture2D.name = "sch_tx";
		for (int i = 0; i < 64; i++)
		{
			for (int j = 0; j < 64; j++)
			{
				float x = (j + 0.5f) / 64f * 2f - 1f;
				float y = (i + 0.5f) / 64f * 2f - 1f;
				// Radial falloff: 1 at the texture centre and 0 at the edge circle and beyond, so
				// the corners are transparent.
				float falloff = Mathf.Clamp01(1f - Mathf.Sqrt(x * x + y * y));
				// The two Perlin layers give a factor from 0.55 up to about 1.72, breaking up the
				// edge.
				float noise = 0.55f + 0.65f * Mathf.PerlinNoise(j * 0.11f + 7f, i * 0.11f + 3f) * Mathf.PerlinNoise(j * 0.05f, i * 0.05f) * 1.8f;
				// The smoothstep of the falloff times the noise, clamped, becomes alpha. The
				// colour stays white so the material colour tints it.
				texture2D.SetPixel(j, i, new Color(1f, 1f, 1f, Mathf.Clamp01(falloff * falloff * (3f - 2f * falloff) * noise)));
			}
		}
		texture2D.Apply();
		// Render queue 3150 sits in Unity's transparent range, which starts at 3000.
		// Sprites/Default is tried first, with UI/Default as the fallback.
		_base = new Material((Shader.Find("Sprites/Default") ?? Shader.Find("UI/Default")))
		{
			mainTexture = texture2D,
			renderQueue = 3150
		};
		_quad = new Mesh();
		_quad.name = "sch_q";
		// Unit quad centred on the origin in the XY plane, sized later through localScale.
		_quad.vertices = new Vector3[4]
		{
			new Vector3(-0.5f, -0.5f),
			new Vector3(0.5f, -0.5f),
			new Vector3(0.5f, 0.5f),
			new Vector3(-0.5f, 0.5f)
		};
		_quad.uv = new Vector2[4]
		{
			Vector2.zero,
			Vector2.right,
			Vector2.one,
			Vector2.up
		};
		_quad.colors = new Color[4]
		{
			Color.white,
			Color.white,
			Color.white,
			Color.white
		};
		_quad.triangles = new int[6] { 0, 2, 1, 0, 3, 2 };
		_quad.RecalculateBounds();
	}

	private static Cloud NewCloud(Transform parent, Vector3 pos, float size)
	{
		EnsureShared();
		GameObject obj = new GameObject("sch_c");
		obj.transform.SetParent(parent, worldPositionStays: false);
		obj.transform.position = pos;
		obj.AddComponent<MeshFilter>().sharedMesh = _quad;
		MeshRenderer meshRenderer = obj.AddComponent<MeshRenderer>();
		// Each cloud gets its own material copy so its alpha can change independently; it starts
		// fully transparent.
		Material material = new Material(_base);
		meshRenderer.sharedMaterial = material;
		meshRenderer.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
		meshRenderer.receiveShadows = false;
		material.color = new Color(1f, 1f, 1f, 0f);
		return new Cloud
		{
			T = obj.transform,
			M = material,
			Home = pos,
			Size = size,
			Phase = UnityEngine.Random.Range(0f, 100f),
			Born = Time.time
		};
	}

	private Zone NewZone(Vector3 key)
	{
		Zone zone = new Zone();
		zone.Key = key;
		zone.Bounds = GuestDirector.RoomBounds(key);
		zone.Root = new GameObject("sch_z");
		zone.Root.transform.SetParent(base.transform, worldPositionStays: false);
		Bounds bounds = zone.Bounds;
		// The cloud count follows floor area: a 10 by 12 m room gives 54 clouds, small rooms get
		// at least 40, and anything above about 244 m² is capped at 110.
		int count = Mathf.Clamp(Mathf.RoundToInt(bounds.size.x * bounds.size.z * 0.45f), 40, 110);
		for (int i = 0; i < count; i++)
		{
			// Raising a random value to the power 1.6 crowds clouds toward the floor, within the
			// lowest 3.2 m.
			Vector3 pos = new Vector3(UnityEngine.Random.Range(bounds.min.x, bounds.max.x), bounds.min.y + Mathf.Pow(UnityEngine.Random.value, 1.6f) * Mathf.Min(bounds.size.y, 3.2f), UnityEngine.Random.Range(bounds.min.z, bounds.max.z));
			zone.Clouds.Add(NewCloud(zone.Root.transform, pos, UnityEngine.Random.Range(1.6f, 3.2f)));
		}
		return zone;
	}

	private void LateUpdate()
	{
		Camera main = Camera.main;
		if (main == null)
		{
			return;
		}
		Vector3 position = main.transform.position;
		Quaternion rotation = main.transform.rotation;
		float exposure = 0f;
		for (int i = _zones.Count - 1; i >= 0; i--)
		{
			Zone zone = _zones[i];
			// Shown changes by 0.15 per second, so a full fade in or out takes about 6.7 s.
			zone.Shown = Mathf.MoveTowards(zone.Shown, zone.Density, Time.deltaTime * 0.15f);
			// A zone is removed only once it is both targeted at zero and fully faded.
			if (zone.Shown <= 0.001f && zone.Density <= 0f)
			{
				Object.Destroy(zone.Root);
				foreach (Cloud cloud in zone.Clouds)
				{
					Object.Destroy(cloud.M);
				}
				_zones.RemoveAt(i);
				continue;
			}
			// The distance to the room bounds is 0 inside the room, and this zone's contribution
			// falls to zero 2 m outside. For example, standing 1 m outside a fully shown zone
			// gives 0.5. The strongest zone wins.
			float distance = Mathf.Sqrt(zone.Bounds.SqrDistance(position));
			exposure = Mathf.Max(exposure, zone.Shown * Mathf.Clamp01(1f - distance / 2f));
			foreach (Cloud cloud in zone.Clouds)
			{
				float angle = Time.time * 0.12f + cloud.Phase;
				// Each cloud drifts around its anchor, up to 0.6 m sideways and 0.12 m vertically.
				Vector3 pos = cloud.Home + new Vector3(Mathf.Sin(angle), Mathf.Sin(angle * 0.7f) * 0.2f, Mathf.Cos(angle * 0.8f)) * 0.6f;
				// Clouds close to the camera fade out: invisible within 0.4 m and at full strength
				// from 2 m.
				float fade = Mathf.Clamp01((Vector3.Distance(pos, position) - 0.4f) / 1.6f);
				// Copies the camera's rotation so the quad faces the view, with a slow spin added.
				cloud.T.SetPositionAndRotation(pos, rotation * Quaternion.Euler(0f, 0f, cloud.Phase * 20f + Time.time * 3f));
				cloud.T.localScale = Vector3.one * cloud.Size * (0.6f + 0.4f * zone.Shown);
				cloud.M.color = new Color(0.6f, 0.62f, 0.66f, 0.26f * zone.Shown * fade);
			}
		}
		for (int i = _puffs.Count - 1; i >= 0; i--)
		{
			Cloud puff = _puffs[i];
			// Puff age as a fraction of its life. A missing transform also removes the entry.
			float age = (Time.time - puff.Born) / puff.Life;
			if (age >= 1f || puff.T == null)
			{
				if (puff.T != null)
				{
					Object.Destroy(puff.T.gameObject);
				}
				Object.Destroy(puff.M);
				_puffs.RemoveAt(i);
				continue;
			}
			// Velocity loses about 80% per second (e^-1.6 is about 0.2), while the puff rises at
			// 0.12 m/s.
			puff.Velocity *= Mathf.Exp(-1.6f * Time.deltaTime);
			puff.Home += (puff.Velocity + Vector3.up * 0.12f) * Time.deltaTime;
			puff.T.SetPositionAndRotation(puff.Home, rotation * Quaternion.Euler(0f, 0f, puff.Phase * 30f));
			puff.T.localScale = Vector3.one * puff.Size * (1f + 3f * age);
			// Alpha ramps up over the first eighth of the puff's life, peaking near 0.44, then
			// fades linearly. Meanwhile the size grows to four times its start.
			puff.M.color = new Color(0.85f, 0.87f, 0.9f, 0.5f * Mathf.Min(1f, age * 8f) * (1f - age));
		}
		Exposure = exposure;
		Apply(exposure);
	}

	private void Apply(float d)
	{
		// Originals are captured only when exposure first exceeds 0.02, so later frames never
		// overwrite them with fogged values.
		if (d > 0.02f && !_applied)
		{
			_applied = true;
			_oldFog = RenderSettings.fog;
			_oldColor = RenderSettings.fogColor;
			_oldMode = RenderSettings.fogMode;
			_oldStart = RenderSettings.fogStartDistance;
			_oldEnd = RenderSettings.fogEndDistance;
			_oldVolume = AudioListener.volume;
		}
		if (!_applied)
		{
			return;
		}
		// Example at d = 0.5: SmoothStep gives 0.5 and its square root about 0.71. With a 30 m
		// base, fog then ends near 12.3 m, volume drops to 77.5% and the low-pass cutoff is about
		// 5.1 kHz. At d = 1, fog ends at 5 m, volume is 55% and the cutoff is 650 Hz.
		if (d > 0.02f)
		{
			float eased = Mathf.SmoothStep(0f, 1f, d);
			// Fog end starts from the scene's own end distance if the scene already used linear
			// fog, otherwise from 30 m.
			float baseEnd = ((_oldFog && _oldMode == FogMode.Linear) ? _oldEnd : 30f);
			RenderSettings.fog = true;
			RenderSettings.fogMode = FogMode.Linear;
			RenderSettings.fogColor = Color.Lerp(_oldColor, new Color(0.28f, 0.29f, 0.31f), Mathf.Clamp01(d * 2f));
			RenderSettings.fogStartDistance = Mathf.Lerp(_oldStart, 0f, eased);
			RenderSettings.fogEndDistance = Mathf.Lerp(baseEnd, 5f, Mathf.Sqrt(eased));
			AudioListener.volume = _oldVolume * (1f - 0.45f * eased);
			AudioLowPassFilter audioLowPassFilter = LowPass();
			if (audioLowPassFilter != null)
			{
				audioLowPassFilter.enabled = true;
				audioLowPassFilter.cutoffFrequency = Mathf.Lerp(16000f, 650f, Mathf.Sqrt(eased));
			}
			Veil((0.2f + 0.04f * Mathf.Sin(Time.time * 0.8f)) * eased);
			return;
		}
		// Below the threshold every saved value is restored and the filter disabled, but the
		// filter and veil objects are kept for reuse.
		_applied = false;
		RenderSettings.fog = _oldFog;
		RenderSettings.fogColor = _oldColor;
		RenderSettings.fogMode = _oldMode;
		RenderSettings.fogStartDistance = _oldStart;
		RenderSettings.fogEndDistance = _oldEnd;
		AudioListener.volume = _oldVolume;
		if (_lowPass != null)
		{
			_lowPass.enabled = false;
		}
		Veil(0f);
	}

	/// <summary>
	/// Cached after the first lookup. It finds an AudioListener and reuses its filter or adds one,
	/// and returns null when there is no listener.
	/// </summary>
	private AudioLowPassFilter LowPass()
	{
		if (_lowPass != null)
		{
			return _lowPass;
		}
		AudioListener audioListener = Object.FindObjectOfType<AudioListener>();
		if (audioListener == null)
		{
			return null;
		}
		_lowPass = audioListener.GetComponent<AudioLowPassFilter>();
		if (_lowPass == null)
		{
			_lowPass = audioListener.gameObject.AddComponent<AudioLowPassFilter>();
		}
		return _lowPass;
	}

	/// <summary>
	/// The overlay canvas is built only when a visible alpha is first needed. The full-screen image
	/// ignores raycasts and is disabled at near-zero alpha.
	/// </summary>
	private void Veil(float alpha)
	{
		if (_veil == null)
		{
			if (alpha <= 0f)
			{
				return;
			}
			GameObject obj = new GameObject("sch_ui2");
			obj.transform.SetParent(base.transform, worldPositionStays: false);
			Canvas canvas = obj.AddComponent<Canvas>();
			canvas.renderMode = RenderMode.ScreenSpaceOverlay;
			canvas.sortingOrder = -5;
			GameObject veilObject = new GameObject("v");
			veilObject.transform.SetParent(obj.transform, worldPositionStays: false);
			_veil = veilObject.AddComponent<UnityEngine.UI.Image>();
			_veil.raycastTarget = false;
			RectTransform rectTransform = _veil.rectTransform;
			rectTransform.anchorMin = Vector2.zero;
			rectTransform.anchorMax = Vector2.one;
			rectTransform.offsetMin = rectTransform.offsetMax = Vector2.zero;
		}
		_veil.enabled = alpha > 0.001f;
		_veil.color = new Color(0.62f, 0.64f, 0.68f, alpha);
	}
}
