using System.Collections.Generic;
using Husk.Core;
using Husk.Net;
using Husk.Player;
using UnityEngine;

namespace Husk.UI
{
	public class MapScreen : MonoBehaviour
	{
		private static MapScreen instance;

		// Set from outside to show the same sheet somewhere else; when set, the friends marked are these rather than
		// the ones found on the network.
		public static List<Friend> TourFriends;

		public static readonly List<Friend> Friends = new List<Friend>();

		private bool open;
		private float shown;

		// Whether the map is out.
		public static bool Showing { get; private set; }

		// Where the player stands, in the map rectangle, and which way they face.
		public static Vector2 YouOnScreen { get; private set; }
		public static float YouHeading { get; private set; }

		private static Texture2D picture;
		private static MapSheet.Writing writing;
		private static bool loaded;
		private static Texture2D arrow;
		private static Texture2D ring;

		/// <summary>
		/// Runs before scene load on each play start, so statics left over from an earlier run
		/// without a domain reload start fresh. The arrow and ring textures are kept.
		/// </summary>
		[RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.SubsystemRegistration)]
		private static void ResetStatics()
		{
			instance = null;
			Showing = false;
			YouOnScreen = Vector2.zero;
			YouHeading = 0f;
			Friends.Clear();
			TourFriends = null;
			picture = null;
			writing = null;
			loaded = false;
		}

		/// <summary>
		/// Makes the single persistent screen object. The instance check stops a second one being
		/// made.
		/// </summary>
		[RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.BeforeSceneLoad)]
		private static void MakeOne()
		{
			if (instance != null) return;
			var go = new GameObject("Map Screen");
			DontDestroyOnLoad(go);
			instance = go.AddComponent<MapScreen>();
		}

		private static void Load()
		{
			if (loaded) return;
			// Set before loading, so a missing resource is not looked up again every frame.
			// Missing labels parse as empty text.
			loaded = true;
			picture = Resources.Load<Texture2D>(MapSheet.PictureName);
			var labels = Resources.Load<TextAsset>(MapSheet.LabelsName);
			writing = MapSheet.Parse(labels != null ? labels.text : "");
		}

		// The sheet's writing, loaded on first use.
		public static MapSheet.Writing Writing { get { Load(); return writing; } }

		private void Update()
		{
			var gm     = GameManager.Instance;
			var pc     = LocalPlayer.Controller;
			var input  = pc != null ? pc.GetComponent<InputReader>() : null;
			var could  = gm != null && input != null && input.isActiveAndEnabled;
			// Order matters: first close when the map cannot be used or the game is in neither
			// state; a held input closes it; only then may the key toggle it.
			if (!could || gm.State != GameState.Playing && gm.State != GameState.Paused) open = false;
			if (could && input.Held) open = false;
			if (could && GameManager.IsPlaying && !input.Held && input.MapPressedThisFrame) open = !open;
			// The bag screen hides the map without clearing `open`, so the map comes back when the
			// bag closes.
			Showing = open && could && GameManager.IsPlaying && !BagScreen.Showing;

			// Uses unscaled time so the fade runs while paused. At 7 per second a full fade takes
			// about 0.14 s.
			shown = Mathf.MoveTowards(shown, Showing ? 1f : 0f, Time.unscaledDeltaTime * 7f);
			// Friends are not rebuilt while hidden, so the last marks stay put during the
			// fade-out.
			if (!Showing) return;

			Load();

			// Where the player is, and the way they face.
			if (pc != null)
			{
				var t    = pc.transform;
				var rect = Layout().Map;
				YouOnScreen = MapSheet.ToScreen(t.position, rect);
				YouHeading  = MapSheet.Heading(t.forward);
			}

			Friends.Clear();
			// Tour friends replace the network list entirely.
			if (TourFriends != null) { Friends.AddRange(TourFriends); return; }
			if (GameManager.Online)
			{
				// Where your friends are, marked with an arrow and their name. The local player is drawn separately.
				var players = Object.FindObjectsByType<NetPlayer>(FindObjectsSortMode.None);
				foreach (var np in players)
				{
					if (!np.IsSpawned || np.IsMine)               continue;
					if (np.State == RunPlayerState.Escaped)        continue;
					if (np.WornByMimic)
					{
						// Drawn where the mimic wearing them is, facing the way it faces.
						if (!WornBy(np.OwnerClientId, out var at, out var yaw)) continue;
						Friends.Add(new Friend { Name = np.DisplayName, Position = at,
							Heading = MapSheet.Heading(Quaternion.Euler(0f, yaw, 0f) * Vector3.forward) });
						continue;
					}
					Friends.Add(new Friend
					{
						Name     = np.DisplayName,
						Position = np.transform.position,
						Heading  = MapSheet.Heading(np.transform.forward),
						Down     = np.State == RunPlayerState.Downed,
					});
				}
			}
		}

		// Whether a mimic wears `clientId`'s skin, and where it stands and which way it faces.
		public static bool WornBy(ulong clientId, out Vector3 at, out float yaw)
		{
			at = Vector3.zero; yaw = 0f;
			var run = CoopRun.Instance;
			if (run == null || !run.IsSpawned) return false;
			// Only mimic slots 0 and 1 are looked at.
			for (int s = 0; s < 2; s ++)
			{
				var m = run.MimicOf(s)!.Value;
				if (m.active && m.skinOf == clientId) { at = m.position; yaw = m.yaw; return true; }
			}
			return false;
		}

		public struct Friend
		{
			public string Name;
			public Vector3 Position;
			public float Heading;
			public bool Down;
		}

		// Where each part of the sheet goes: the sheet, the map on it, and the side panel beside the map.
		public struct Places
		{
			public Rect Sheet;
			public Rect Map;      // the map, square, inside the sheet's margins
			public Rect Side;     // the side panel, to the right of the map
			public bool HasSide;  // whether the side panel fits on the screen
		}

		/// <summary>
		/// Example at scale 1 on 1920×1080: the sheet is 1000 tall, the map 876 square, and the
		/// space needed is 1476 ≤ 1890, so the panel fits. The sheet is at (222, 40), the map at
		/// (284, 102), and the panel at x 1196.
		/// </summary>
		public static Places Layout()
		{
			float s = UiStyle.Scale;
			float margin = 62f * s;
			float sheetH = Mathf.Min(Screen.height - 40f * s, 1000f * s);

			// A square map, as tall as the sheet allows inside its margins.
			float mapSize = sheetH - margin * 2f;

			float sideW = 440f * s, gap = 36f * s;
			float need = margin + mapSize + gap + sideW + margin;
			bool side = need <= Screen.width - 30f * s;
			// Without the panel, the sheet is just the map and its margins.
			float sheetW = side ? need : mapSize + margin * 2f;

			var sheet = new Rect((Screen.width - sheetW) * 0.5f, (Screen.height - sheetH) * 0.5f, sheetW, sheetH);
			var map   = new Rect(sheet.x + margin, sheet.y + margin, mapSize, mapSize);
			var panel = new Rect(map.xMax + gap, map.y, sideW, mapSize);
			return new Places { Sheet = sheet, Map = map, Side = panel, HasSide = side };
		}

		private void OnGUI()
		{
			// Draws only on repaint, and keeps drawing while fading out. Nothing here takes input.
			if (shown <= 0.001f || Event.current.type != EventType.Repaint) return;

			Load();
			float s = UiStyle.Scale;
			var prev = GUI.color;
			// Every drawing below takes this alpha. Arrow and Ring multiply their own colour by
			// it.
			GUI.color = new Color(1f, 1f, 1f, shown);

			var p    = Layout();
			var rect = p.Map;
			UiStyle.PaperSheet(p.Sheet);

			// Stretched to the square map, so the picture's aspect is not kept.
			if (picture != null) GUI.DrawTexture(rect, picture, ScaleMode.StretchToFill, false);
			else
			{
				// No picture: a plain fill and a note in its place.
				UiStyle.Fill(rect, new Color(0.80f, 0.74f, 0.60f, shown));
				GUI.Label(rect, Texts.T("The map has not been drawn yet."), Style(UiStyle.Face.Italic, 24, UiStyle.Ink, TextAnchor.MiddleCenter));
			}

			var whole = MapSheet.World;
			// Names go first so the marks are drawn over them.
			DrawNames(whole, rect, false);
			DrawMarks(whole, rect, 1f);

			if (p.HasSide) DrawSide(p.Side, s);
			else
			{
				string closing = Texts.F("{0}: put the map away", KeyBindings.Key(GameKey.Map));
				GUI.Label(new Rect(p.Sheet.x, rect.yMax + 8f * s, p.Sheet.width, 30f * s), closing, Style(UiStyle.Face.Italic, 18, UiStyle.Ink, TextAnchor.MiddleCenter));
			}

			GUI.color = prev;
		}

		// The side panel: the title, the farmyard drawn larger, the key, and how to put the map away.
		private void DrawSide(Rect side, float s)
		{
			float y = side.y;
			var title = Style(UiStyle.Face.Title, 38, UiStyle.Ink, TextAnchor.MiddleCenter);
			string heading = Texts.T("The Farm and Vicinity");
			title.wordWrap = false; UiStyle.ShrinkToFit(title, heading, side.width - 8f * s);
			GUI.Label(new Rect(side.x, y, side.width, 54f * s), heading, title);
			y += 52f * s;
			GUI.Label(new Rect(side.x, y, side.width, 30f * s), Texts.T("Sec. 14 and adjoining, surveyed 1973"), Style(UiStyle.Face.Italic, 18, UiStyle.Ink, TextAnchor.MiddleCenter));
			y += 34f * s;
			UiStyle.Rule(side.center.x, y, side.width * 0.8f, shown * 0.8f);
			y += 18f * s;

			// The farmyard inset, cut from the same picture.
			var farm = writing != null ? writing.Inset : default;
			// The width check keeps the height division away from zero. Example: a 200×100 inset
			// in a 440-wide panel is 220 tall.
			if (farm.width > 1f && picture != null)
			{
				float h = side.width * farm.height / farm.width;
				var box = new Rect(side.x, y, side.width, h);
				GUI.DrawTextureWithTexCoords(box, picture, MapSheet.TexCoordsOf(farm), false);
				DrawBorder(box, 2f * s, UiStyle.Ink);
				// The farm's own labels are drawn only in the inset.
				DrawNames(farm, box, true);
				// The marks are drawn in the inset too.
				DrawMarks(farm, box, 0.85f);
				y += h + 6f * s;

				GUI.Label(new Rect(side.x, y, side.width, 26f * s), Texts.T("The farmyard, drawn larger"), Style(UiStyle.Face.Italic, 17, UiStyle.Ink, TextAnchor.MiddleCenter));
				y += 36f * s;
			}

			// The key.
			float row = 30f * s, mark = 22f * s;
			// Captures `y` and moves it down one row per entry.
			void Key(string words, System.Action<Vector2> draw)
			{
				var at = new Vector2(side.x + 26f * s, y + row * 0.5f);
				draw(at);
				GUI.Label(new Rect(side.x + 56f * s, y, side.width - 56f * s, row), words, Style(UiStyle.Face.Body, 18, UiStyle.Ink, TextAnchor.MiddleLeft));
				y += row;
			}
			Key(Texts.T("You are here, and the way you face"), c => Arrow(c, 0f, mark, RedInk));
			// The friends entry shows only when friends can be marked.
			if (GameManager.Online || TourFriends != null) Key(Texts.T("Your friends"), c => Arrow(c, 0f, mark, BlueInk));
			Key(Texts.T("Road, and a track or lane"), c =>
			{
				UiStyle.Fill(new Rect(c.x - 16f*s, c.y - 6f*s,   32f*s, 1.6f*s), UiStyle.Ink);
				UiStyle.Fill(new Rect(c.x - 16f*s, c.y - 1.5f*s, 32f*s, 1.6f*s), UiStyle.Ink);
				UiStyle.Fill(new Rect(c.x - 16f*s, c.y + 5f*s,   32f*s, 1.2f*s), new Color(UiStyle.Ink.r, UiStyle.Ink.g, UiStyle.Ink.b, 0.6f));
			});
			Key(Texts.T("Army checkpoint: the way is shut"), c => Ring(c, 9f*s, RedInk));

			y += 10f * s;
			string closing = Texts.F("{0}: put the map away", KeyBindings.Key(GameKey.Map));
			GUI.Label(new Rect(side.x, side.yMax - 28f*s, side.width, 28f*s), closing, Style(UiStyle.Face.Italic, 18, UiStyle.Ink, TextAnchor.MiddleCenter));
		}

		// Upright labels already placed this pass, with their words.
		private readonly List<(Rect, string)> placed = new List<(Rect, string)>();

		private void DrawNames(Rect area, Rect box, bool inInset)
		{
			if (writing == null) return;
			float s = UiStyle.Scale;
			// Cleared per call, so inset labels do not avoid main-map labels.
			placed.Clear();
			foreach (var label in writing.Labels)
			{
				// Farm labels belong to the inset, all others to the main map.
				if (inInset != (label.Kind == MapSheet.Kind.Farm)) continue;
				// Label positions are world x and z on the ground plane.
				var world = new Vector3(label.Where.x, 0f, label.Where.y);
				if (!MapSheet.Inside(world, area)) continue;
				var at = MapSheet.ToScreen(world, area, box);
				var style = label.Kind switch
				{
					MapSheet.Kind.Area       => Style(UiStyle.Face.Title,   25, UiStyle.Ink,    TextAnchor.MiddleCenter),
					MapSheet.Kind.Checkpoint => Style(UiStyle.Face.Heading, 15, RedInk,          TextAnchor.MiddleCenter),
					MapSheet.Kind.Road       => Style(UiStyle.Face.Italic,  14, UiStyle.Ink,    TextAnchor.MiddleCenter),
					MapSheet.Kind.Water      => Style(UiStyle.Face.Italic,  16, BlueInk,         TextAnchor.MiddleCenter),
					MapSheet.Kind.Small      => Style(UiStyle.Face.Typed,   13, UiStyle.Ink,    TextAnchor.MiddleCenter),
					MapSheet.Kind.Farm       => Style(UiStyle.Face.Italic,  14, UiStyle.Ink,    TextAnchor.MiddleCenter),
					_                        => Style(UiStyle.Face.Italic,  15, UiStyle.Ink,    TextAnchor.MiddleCenter),
				};
				style.wordWrap = false;
				var size = style.CalcSize(new GUIContent(label.Words));
				// Area names are letter-spaced 3.5·s per character. At s = 1, a ten-letter name
				// gains 35 px. The box also gets 4·s padding on each side.
				float spacing = label.Kind == MapSheet.Kind.Area ? 3.5f * s * label.Words.Length : 0f;
				var rect = new Rect(at.x - (size.x + spacing) * 0.5f - 4f * s, at.y - size.y * 0.5f, size.x + spacing + 8f * s, size.y);
				// Only upright labels are deduplicated and moved. Rotated ones stay where they are
				// and are not recorded, so upright names may still cross them.
				if (Mathf.Abs(label.Angle) <= 0.01f)
				{
					// An upright name close to the same name already placed is drawn once; the rest are moved off
					// the names already placed.
					bool dup = false;
					foreach (var (placedRect, placedWords) in placed)
					    if (placedWords == label.Words && Vector2.Distance(placedRect.center, rect.center) < 90f * s) { dup = true; break; }
					if (dup) continue;
					// The label is recorded even when no free spot is found, so later labels still
					// avoid it.
					FreeSpot(ref rect, s);
					at = rect.center;
					placed.Add((rect, label.Words));
				}

				var prev = GUI.matrix;
				// RotateAroundPivot changes GUI.matrix, which is restored right after the label.
				if (Mathf.Abs(label.Angle) > 0.01f) GUIUtility.RotateAroundPivot(label.Angle, at);
				Halo(rect, label.Words, style, label.Kind == MapSheet.Kind.Area ? 3.5f * s : 0f);
				GUI.matrix = prev;
			}
		}

		// Moves a label to the first nearby spot that overlaps no placed label; leaves it where it is when none is free.
		private bool FreeSpot(ref Rect rect, float s)
		{
			if (!Hits(rect)) return true;
			// Tries below, above, twice as far each way, then to the right and left, in that
			// order. Positive y is down. Example: a 20 px tall label tries moves of 16 and 32 px.
			float step = rect.height * 0.8f, across = rect.width * 0.55f;
			foreach (var d in new[] { new Vector2(0, step), new Vector2(0, -step), new Vector2(0, step*2), new Vector2(0, -step*2), new Vector2(across, 0), new Vector2(-across, 0) })
			{
				var moved = new Rect(rect.x + d.x, rect.y + d.y, rect.width, rect.height);
				if (!Hits(moved)) { rect = moved; return true; }
			}
			return false;
		}

		private bool Hits(Rect rect)
		{
			// The box is shrunk by two pixels each side, so names that merely touch do not count.
			foreach (var (other, _) in placed)
				if (other.Overlaps(new Rect(rect.x + 2f, rect.y + 2f, rect.width - 4f, rect.height - 4f))) return true;
			return false;
		}

		// A pale halo under the words: eight offset copies in the paper colour, then the words themselves.
		private void Halo(Rect rect, string words, GUIStyle style, float spacing)
		{
			var c = style.normal.textColor;
			// At least 1 px, so the halo survives small scales. The eight copies sit 45° apart.
			float o = Mathf.Max(1f, 1.4f * UiStyle.Scale);
			UiStyle.SetColour(style, new Color(PaperHalo.r, PaperHalo.g, PaperHalo.b, 0.55f * shown));
			for (int i = 0; i < 8; i++)
			{
				float a = i * Mathf.PI / 4f;
				var other = new Rect(rect.x + Mathf.Cos(a) * o, rect.y + Mathf.Sin(a) * o, rect.width, rect.height);
				if (spacing > 0f) UiStyle.SpacedLabel(other, words, style, spacing); else GUI.Label(other, words, style);
			}
			// Puts back the colour read before the halo, scaled by the fade.
			UiStyle.SetColour(style, new Color(c.r, c.g, c.b, c.a * shown));
			if (spacing > 0f) UiStyle.SpacedLabel(rect, words, style, spacing); else GUI.Label(rect, words, style);
		}

		// The friends' arrows and names, then you.
		private void DrawMarks(Rect area, Rect box, float size)
		{
			float s = UiStyle.Scale;
			foreach (var f in Friends)
			{
				if (!MapSheet.Inside(f.Position, area)) continue;
				var at = MapSheet.ToScreen(f.Position, area, box);
				// A downed friend's arrow turns red, but the name stays blue.
				Arrow(at, f.Heading, 22f * s * size, f.Down ? RedInk : BlueInk);
				var who = Style(UiStyle.Face.Heading, 15, BlueInk, TextAnchor.MiddleLeft);
				who.wordWrap = false;
				string word = f.Down ? Texts.F("{0} (down)", f.Name) : f.Name;
				Halo(new Rect(at.x + 13f*s, at.y - 11f*s, 220f*s, 22f*s), word, who, 0f);
			}

			// You: a pulsing ring and an arrow, in red.
			var pc = LocalPlayer.Controller;
			if (pc == null || !MapSheet.Inside(pc.transform.position, area)) return;
			var p = MapSheet.ToScreen(pc.transform.position, area, box);
			// Pulse runs 0 to 1 with a period of about 1.57 s. The ring grows from 13 to 17
			// ·s·size and is most opaque when smallest.
			float pulse = 0.5f + 0.5f * Mathf.Sin(Time.unscaledTime * 4f);
			Ring(p, (13f + 4f * pulse) * s * size, new Color(RedInk.r, RedInk.g, RedInk.b, 0.35f + 0.3f * (1f - pulse)));
			Arrow(p, MapSheet.Heading(pc.transform.forward), 26f * s * size, RedInk);
		}

		private static void Arrow(Vector2 centre, float heading, float size, Color colour)
		{
			if (arrow == null) arrow = MakeArrow();
			var prev = GUI.matrix;
			// Heading is in degrees. At 0 the point is up, since the nose is at row 60 and texture
			// row 0 draws at the bottom.
			GUIUtility.RotateAroundPivot(heading, centre);
			var was = GUI.color;
			GUI.color = new Color(colour.r, colour.g, colour.b, colour.a * was.a);
			GUI.DrawTexture(new Rect(centre.x - size*0.5f, centre.y - size*0.5f, size, size), arrow, ScaleMode.StretchToFill, true);
			GUI.color = was;
			GUI.matrix = prev;
		}

		private static void Ring(Vector2 centre, float radius, Color colour)
		{
			if (ring == null) ring = MakeRing();
			var was = GUI.color;
			GUI.color = new Color(colour.r, colour.g, colour.b, colour.a * was.a);
			GUI.DrawTexture(new Rect(centre.x - radius, centre.y - radius, radius * 2f, radius * 2f), ring, ScaleMode.StretchToFill, true);
			GUI.color = was;
		}

		private static readonly Color RedInk  = new Color(0.55f, 0.12f, 0.07f);
		private static readonly Color BlueInk = new Color(0.13f, 0.25f, 0.42f);
		private static readonly Color PaperHalo = new Color(0.88f, 0.82f, 0.68f);

		private static void DrawBorder(Rect r, float w, Color c)
		{
			UiStyle.Fill(new Rect(r.x, r.y, r.width, w), c);
			UiStyle.Fill(new Rect(r.x, r.yMax - w, r.width, w), c);
			UiStyle.Fill(new Rect(r.x, r.y, w, r.height), c);
			UiStyle.Fill(new Rect(r.xMax - w, r.y, w, r.height), c);
		}

		// A ship's-arrow: point first, swept-back wings, a notch at the tail, so it reads as a heading and not as a cursor.
		private static Texture2D MakeArrow()
		{
			const int n = 64;
			// Kept across scene loads and never saved. Nothing here destroys them.
			var tex = new Texture2D(n, n, TextureFormat.RGBA32, false)
			{
				hideFlags = HideFlags.HideAndDontSave, wrapMode = TextureWrapMode.Clamp, filterMode = FilterMode.Bilinear,
			};
			var pixels = new Color[n * n];
			var nose = new Vector2(32, 60); var left = new Vector2(10, 6); var right = new Vector2(54, 6); var notch = new Vector2(32, 20);
			for (int y = 0; y < n; y++)
				for (int x = 0; x < n; x++)
				{
					var p = new Vector2(x + 0.5f, y + 0.5f);
					// Signed pixel distance inside the nose-left-right triangle; both triangles
					// wind counter-clockwise, so inside is positive.
					float a = Mathf.Min(Side(nose, left, p), Mathf.Min(Side(left, right, p), Side(right, nose, p)));
					float b = Mathf.Min(Side(left, right, p), Mathf.Min(Side(right, notch, p), Side(notch, left, p)));
					// The +0.5 gives a one-pixel soft edge. The notch triangle is cut out of the
					// body.
					float alpha = Mathf.Clamp01(a + 0.5f) * (1f - Mathf.Clamp01(b + 0.5f));
					pixels[y * n + x] = new Color(1f, 1f, 1f, alpha);
				}
			tex.SetPixels(pixels);
			tex.Apply();
			return tex;
		}

		private static float Side(Vector2 a, Vector2 b, Vector2 p) { var d = (b - a).normalized; return d.x * (p.y - a.y) - d.y * (p.x - a.x); }

		private static Texture2D MakeRing()
		{
			const int n = 64;
			var tex = new Texture2D(n, n, TextureFormat.RGBA32, false)
			{
				hideFlags = HideFlags.HideAndDontSave, wrapMode = TextureWrapMode.Clamp, filterMode = FilterMode.Bilinear,
			};
			var pixels = new Color[n * n];
			for (int y = 0; y < n; y++)
				for (int x = 0; x < n; x++)
				{
					// Distance from a circle of radius 28 in the 64 px texture. Alpha is full
					// within 1.5 px and fades to zero at 2.5 px.
					float d = Mathf.Abs(new Vector2(x + 0.5f - n/2f, y + 0.5f - n/2f).magnitude - 28f);
					pixels[y * n + x] = new Color(1f, 1f, 1f, Mathf.Clamp01(2.5f - d));
				}
			tex.SetPixels(pixels);
			tex.Apply();
			return tex;
		}

		private static GUIStyle Style(UiStyle.Face face, int size, Color colour, TextAnchor anchor)
		{
			return UiStyle.Text(face, size, colour, anchor);
		}
	}
}
