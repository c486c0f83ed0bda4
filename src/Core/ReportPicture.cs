using System;
using System.Collections;
using System.Collections.Generic;
using Husk.Items;
using Husk.UI;
using UnityEngine;

namespace Husk.Core
{
    /// <summary>
    /// Keeps a recent copy of the screen for problem reports. Four times a
    /// second, at the end of a frame, while the game is being played and no
    /// report form is open, the screen is captured into a render target. When
    /// a report is started, Freeze copies that capture into a fixed-width
    /// picture and notes where the player was; the form shows that picture and
    /// the same picture is what gets sent.
    /// </summary>
    public class ReportPicture : MonoBehaviour
    {
        /// <summary>
        /// The frozen picture's width in pixels; the height follows the
        /// screen's shape.
        /// </summary>
        public const int Width = 1280;

        public const int Smallest = 150 * 1024;
        /// <summary>
        /// The largest jpeg that is sent.
        /// </summary>
        public const int Largest = 300 * 1024;
        /// <summary>
        /// How often a new capture is taken while playing, in seconds.
        /// </summary>
        public const float Every = 1f / 4f;

        /// <summary>
        /// The jpeg qualities tried, best first; the first one that fits in
        /// Largest is used.
        /// </summary>
        public static readonly int[] Qualities = { 88, 78, 68, 58, 48, 38 };

        /// <summary>
        /// The one capturing object, made in Make. Freeze, Thumbnail, Where and Jpeg all read
        /// through it.
        /// </summary>
        private static ReportPicture instance;
        private RenderTexture screen;
        private RenderTexture frozen;
        private float nextAt;

        /// <summary>
        /// Set by a test: used instead of the real picture, so no rendering is
        /// needed.
        /// </summary>
        public static Texture2D TestPicture;

        /// <summary>
        /// SubsystemRegistration runs first in a play session, so statics from an earlier session
        /// in the editor do not carry over when domain reload is off.
        /// </summary>
        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.SubsystemRegistration)]
        private static void ResetStatics()
        {
            instance = null;
            TestPicture = null;
        }

        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.AfterSceneLoad)]
        private static void Make()
        {
            // not for batch runs, dedicated servers, or when one already exists
            if (instance != null || Application.isBatchMode || Net.CoopLaunch.IsDedicatedServer) return;

            var go = new GameObject("Report picture (the screen, for problem reports)");
            // Kept across scene loads, so the latest capture survives a scene change.
            DontDestroyOnLoad(go);
            instance = go.AddComponent<ReportPicture>();
        }

        /// <summary>
        /// The render targets are released and destroyed here; destroying the GameObject alone does
        /// not free them.
        /// </summary>
        private void OnDestroy()
        {
            if (screen != null)
            {
                screen.Release();
                Destroy(screen);
            }
            if (frozen != null)
            {
                frozen.Release();
                Destroy(frozen);
            }
            // Clears the static only while it still points here.
            if (instance == this) instance = null;
        }

        private void Start()
        {
            StartCoroutine(Keep());
        }

        /// <summary>
        /// Copies the latest capture into the picture the form shows and sends,
        /// flipped where the graphics API needs it, and notes where the player
        /// is. false when there is no capture yet.
        /// </summary>
        public static bool Freeze()
        {
            if (TestPicture != null) return true;        // a test already has a picture
            if (instance == null || instance.screen == null) return false;
            // Example: a 1920x1080 screen gives 1280x720. Max keeps the height at least one pixel.
            int height = Mathf.Max(1,
                Mathf.RoundToInt(Width * instance.screen.height / (float)instance.screen.width));
            // Width never changes, so only a new height needs a new target.
            if (instance.frozen == null || instance.frozen.height != height)
            {
                if (instance.frozen != null)
                {
                    instance.frozen.Release();
                    Destroy(instance.frozen);
                }
                instance.frozen = new RenderTexture(Width, height, 0, RenderTextureFormat.ARGB32)
                {
                    name = "Report picture (for the form)",
                };
            }
            // Scale (1,-1) with offset (0,1) turns the picture upside down while copying, for APIs
            // whose texture rows start at the top.
            if (SystemInfo.graphicsUVStartsAtTop)
                Graphics.Blit(instance.screen, instance.frozen, new Vector2(1, -1), new Vector2(0, 1));
            else
                Graphics.Blit(instance.screen, instance.frozen);
            // Taken at freeze time, so Where matches the picture even after the player moves on.
            instance.whereFrozen = WhereNow();
            return true;
        }

        /// <summary>
        /// The picture the form shows. null when there is none.
        /// </summary>
        public static Texture Thumbnail
        {
            get
            {
                if (TestPicture != null) return TestPicture;
                if (instance == null) return null;
                return instance.frozen;
            }
        }

        /// <summary>
        /// Where the player was when the picture was frozen.
        /// </summary>
        public static string Where
        {
            get
            {
                // With a test picture, the place is the current one.
                if (TestPicture != null) return WhereNow();
                return instance == null ? WhereNow() : instance.whereFrozen;
            }
        }

        /// <summary>
        /// The frozen picture as a jpeg, at the best of the Qualities that fits
        /// in Largest. null if there is no picture or none of the qualities
        /// fits.
        /// </summary>
        public static byte[] Jpeg()
        {
            Texture2D picture = TestPicture;
            bool ours = false;
            if (picture == null)
            {
                // Nothing frozen yet gives null.
                if (instance == null || instance.frozen == null) return null;
                // ReadPixels reads from the active render target, so the frozen one is made active
                // and the previous one put back afterwards.
                RenderTexture previous = RenderTexture.active;
                RenderTexture.active = instance.frozen;
                // RGB24 drops alpha, which a jpeg does not carry.
                picture = new Texture2D(instance.frozen.width, instance.frozen.height, TextureFormat.RGB24, false);
                picture.ReadPixels(new Rect(0, 0, instance.frozen.width, instance.frozen.height), 0, 0);
                picture.Apply();
                RenderTexture.active = previous;
                ours = true;
            }
            byte[] data = null;
            // The loop stops at the first fit. Otherwise data holds the last, lowest quality, and
            // the check below turns it into null.
            foreach (int quality in Qualities)
            {
                data = picture.EncodeToJPG(quality);
                if (data.Length <= Largest) break;
            }
            // Only a texture made here is destroyed. A test's picture stays with the test.
            if (ours) Destroy(picture);
            return (data != null && data.Length <= Largest) ? data : null;
        }

        /// <summary>
        /// Where the local player is and which way their camera looks, as
        /// ReportPlace describes it, with the nearest room or the zone.
        /// "" when there is no local player.
        /// </summary>
        private static string WhereNow()
        {
            var fpsController = Husk.Player.LocalPlayer.Controller;
            // No local player, or no controller, gives "".
            if (fpsController == null) return "";
            var cam = fpsController.GetComponentInChildren<Camera>();
            // Without a camera under the controller, the body's own rotation gives the yaw and
            // pitch.
            Transform look = cam != null ? cam.transform : fpsController.transform;
            Vector3 at = fpsController.transform.position;
            return ReportPlace.Describe(at, look.eulerAngles.y, look.eulerAngles.x, PlaceName(at));
        }

        private static string PlaceName(Vector3 at)
        {
            // Outside the house only the zone is named.
            if (!World.HouseZone.IsNear(at)) return "in the " + Audio.ZoneSoundMap.ZoneAt(at).ToString().ToLowerInvariant() + " zone";
            HidingPlace nearest = null;
            float bestSqr = float.MaxValue;
            foreach (HidingPlace place in HidingPlace.All)
            {
                if (place == null) continue;
                // Places more than 2.2 units above or below are skipped, which keeps rooms on
                // other floors out.
                if (Mathf.Abs(place.transform.position.y - at.y) > 2.2f) continue;
                float sqr = (place.transform.position - at).sqrMagnitude;
                if (sqr < bestSqr) { bestSqr = sqr; nearest = place; }
            }
            // 64 is a squared distance, so only a place within 8 units gives a room name.
            return nearest != null && bestSqr < 64f
                ? "in the house, near the " + nearest.roomName + " (floor " + nearest.floor + ")"
                : "at the house";
        }

        private string whereFrozen = "";

        /// <summary>
        /// Captures the screen at the end of a frame, at most every Every
        /// seconds, while WorthKeeping says so. The render target follows the
        /// screen's size.
        /// </summary>
        private IEnumerator Keep()
        {
            var endOfFrame = new WaitForEndOfFrame();
            for (;;)
            {
                // Captured after the frame is drawn, so the picture holds the finished frame.
                yield return endOfFrame;
                // Unscaled time, so captures go on while game time is slowed or stopped.
                if (Time.unscaledTime < nextAt) continue;
                if (!WorthKeeping()) continue;
                // nextAt moves only when a capture is due and wanted, so one follows right after a
                // form closes.
                nextAt = Time.unscaledTime + Every;
                // A window this small is skipped, and the last capture stays.
                if (Screen.width < 16 || Screen.height < 16) continue;
                // A resized screen gets a new target of the new size, and the old one is freed.
                if (screen == null || screen.width != Screen.width || screen.height != Screen.height)
                {
                    if (screen != null)
                    {
                        screen.Release();
                        Destroy(screen);
                    }
                    screen = new RenderTexture(Screen.width, Screen.height, 0, RenderTextureFormat.ARGB32)
                    {
                        name = "Report picture",
                    };
                }
                ScreenCapture.CaptureScreenshotIntoRenderTexture(screen);
            }
        }

        private static bool WorthKeeping()
        {
            // while a report form is open, the screen shows the form, not the game
            if (ReportForm.AnyOpen) return false;
            var game = GameManager.Instance;
            // Without a GameManager the screen is still kept.
            return game == null || game.State == GameState.Playing;
        }
    }
}
