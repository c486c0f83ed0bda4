using Husk.Core;
using Husk.Net;
using UnityEngine;

namespace Husk.UI
{
	/// <summary>
	/// A line across the screen for a moment, shown to this player alone.
	/// </summary>
	public class PlayerNotice : MonoBehaviour
	{
		static PlayerNotice instance;
		string text = "";
		float until;

		// Reset at play entry, since statics can survive from one play session to the next.
		[UnityEngine.RuntimeInitializeOnLoadMethod(UnityEngine.RuntimeInitializeLoadType.SubsystemRegistration)]
		static void ResetStatics() => instance = null;

		public static void Show(string line, float seconds = 3f)
		{
			// Made on the first Show and kept across scene loads, so one object serves the whole
			// session.
			if (instance == null)
			{
				var made = new GameObject("Player Notice");
				DontDestroyOnLoad(made);
				instance = made.AddComponent<PlayerNotice>();
			}
			// A new Show replaces the line and restarts its timer.
			instance.text = line;
			instance.until = Time.unscaledTime + seconds;
		}

		/// <summary>What is being shown just now, or "" when nothing is. The tests read
		/// this; the player reads the screen.</summary>
		public static string Current => instance != null && Time.unscaledTime < instance.until ? instance.text : "";

		/// <summary>The plate's top edge in GUI pixels, or infinity when none is showing
		/// or a fuller screen covers it, so other notes can line up under it.</summary>
		public static float TopEdge => Current.Length > 0 && !Covered ? PlateTop : float.PositiveInfinity;

		// A screen that draws over the middle of the world hides the line while it is up.
		static bool Covered => BagScreen.Showing || TradeScreen.IsOpen || MapScreen.Showing
			|| (GameManager.Instance != null && GameManager.Instance.State != default);

		static float PlateTop => Screen.height * 0.78f;

		void OnGUI()
		{
			// A covered line stays hidden while its time keeps running out.
			if (Time.unscaledTime >= until || string.IsNullOrEmpty(text) || Covered)
				return;
			// A lower depth draws on top of other OnGUI output.
			GUI.depth = -5;
			var scale = UiStyle.Scale;
			// The last half second is the line fading away.
			var alpha = Mathf.Clamp01((until - Time.unscaledTime) / 0.5f);
			var style = UiStyle.Text(25, UiStyle.Pale, TextAnchor.MiddleCenter);
			style.wordWrap = false;
			// A long line shrinks to fit rather than running off the plate.
			var words = Texts.Show(text);
			UiStyle.ShrinkToFit(style, words, Screen.width * 0.8f - 90f * scale);
			// 90*S of padding around the text, capped at 80% of the screen width.
			var width = Mathf.Min(Screen.width * 0.8f, style.CalcSize(new GUIContent(words)).x + 90f * scale);
			var at = new Rect((Screen.width - width) * 0.5f, PlateTop, width, 50f * scale);
			UiStyle.Plate(at, 0f, true, alpha * 0.92f);
			UiStyle.ShadowedLabel(new Rect(at.x, at.y - 1f * scale, at.width, at.height), words, style, alpha);
		}
	}
}
