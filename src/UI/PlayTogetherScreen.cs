using System;
using Husk.Core;
using Husk.Net;
using Husk.Net.Steam;
using UnityEngine;
using UnityEngine.InputSystem;

namespace Husk.UI
{
	/// <summary>
	/// The play-together menu: a list of the public games on the HUSK server, a page to
	/// create a game of your own (with a name and, if you like, a password), a page to
	/// join a server by its address and join code, and a button to host for Steam friends.
	/// </summary>
	public class PlayTogetherScreen
	{
		const string AddressKey = "husk.coop.address";
		const string CodeKey = "husk.coop.code";
		const string NameKey = "husk.coop.gameName";

		public const string DefaultAddress = "127.0.0.1";

		// Where the buttons sit, as a fraction of the screen height; the plate ends above them.
		public const float ButtonsTop = 0.70f;
		// How many games the public list shows.
		public const int MaxRows = 4;

		// How long Create waits for the new game to come up before giving up.
		public const float CreateWaitSeconds = 90f;

		public string Address { get; private set; } = DefaultAddress;
		public string JoinCode { get; private set; } = "";
		public string NewName { get; private set; } = "";
		public string NewPassword { get; private set; } = "";
		public string Password { get; private set; } = "";
		public View Showing { get; private set; } = View.List;
		public bool IsOpen { get; private set; }
		/// <summary>The public game a joiner has clicked, while asking for its password.</summary>
		public GameEntry Chosen { get; private set; }
		public int Focus { get; private set; }
		public string Problem { get; private set; }

		public enum View { List, Create, Password, Advanced }

		enum Making { No, Asking, Starting }
		Making making = Making.No;
		/// <summary>The id the api gave us, to watch for on each refresh.</summary>
		string madeId;
		/// <summary>The password the game was made with, worked out once at create time
		/// (so the watcher uses the same one).</summary>
		string madePassword;
		/// <summary>When we asked, for the give-up time.</summary>
		float madeAt;

		/// <summary>
		/// A place for a test to record a join. Null, and the screen joins for real.
		/// </summary>
		public Action<string, string> JoinOverride;
		/// <summary>
		/// A place for a test to record a create: what the screen would have sent, and the
		/// answer it handles next. Null, and the screen asks the server for real.
		/// </summary>
		public Action<string, string, Action<GameServers.CreateAnswer, string>> CreateOverride;

		float S => UiStyle.Scale;
		/// <summary>
		/// The frame ends 18*S above the buttons. At a height of 1080 and S of 1: y is 54, height
		/// is 756 - 54 - 18 = 684, and the buttons start at 756.
		/// </summary>
		static Rect Frame
			=> new Rect(Screen.width * 0.19f, Screen.height * 0.05f, Screen.width * 0.62f, Screen.height * ButtonsTop - Screen.height * 0.05f - 18f * UiStyle.Scale);
		static Rect FirstBox => new Rect(Screen.width * 0.3f, Screen.height * 0.36f, Screen.width * 0.4f, 52f * UiStyle.Scale);
		static Rect SecondBox => new Rect(Screen.width * 0.3f, Screen.height * 0.36f + 100f * UiStyle.Scale, Screen.width * 0.4f, 52f * UiStyle.Scale);

		/// <summary>The plate for one game in the public list.</summary>
		public static Rect RowRect(int i)
			=> new Rect(Screen.width * 0.22f, Screen.height * 0.1f + 150f * UiStyle.Scale + i * 84f * UiStyle.Scale, Screen.width * 0.56f, 74f * UiStyle.Scale);
		public static Rect JoinRect(int i)
		{
			var p = RowRect(i);
			// 190*S in from the right edge and 176*S wide leaves a 14*S margin; it is inset 10*S
			// top and bottom.
			return new Rect(p.xMax - 190f * UiStyle.Scale, p.y + 10f * UiStyle.Scale, 176f * UiStyle.Scale, p.height - 20f * UiStyle.Scale);
		}

		/// <summary>The button for playing with your own Steam friends, at the top right
		/// of the plate.</summary>
		public static Rect SteamHostRect => new Rect(Frame.xMax - 370f * UiStyle.Scale, Frame.y + 24f * UiStyle.Scale, 340f * UiStyle.Scale, 58f * UiStyle.Scale);
		/// <summary>
		/// The button is shown when Steam can host for real, or when a test asks to see it.
		/// </summary>
		public static bool ShowSteamForTests;
		/// <summary>
		/// Tests only: stands in for the Steam host call behind SteamHostRect.
		/// Null, and the screen asks Steam.
		/// </summary>
		public Func<bool> SteamHostOverride;

		[UnityEngine.RuntimeInitializeOnLoadMethod(UnityEngine.RuntimeInitializeLoadType.SubsystemRegistration)]
		static void ResetSteamStatics() => ShowSteamForTests = false;

		public static bool SteamOffered => SteamSession.CanHost || ShowSteamForTests;

		/// <summary>Open a Steam lobby for a run this player is already part of.</summary>
		public void HostOnSteam()
		{
			// Cleared first so a failed start shows only its own message, with a fallback when the
			// network has none.
			Problem = null;
			var started = SteamHostOverride != null ? SteamHostOverride() : SteamSession.Host();
			if (!started)
				Problem = CoopNetwork.LastMessage ?? Texts.T("Could not start a game through Steam.");
		}

		// The boxes Tab moves between: none on the list, one for a password, two otherwise.
		int BoxCount => Showing == View.List ? 0
			: Showing == View.Password ? 1
			: 2;

		public void Open()
		{
			// The saved fields reload on each open; passwords are never saved and always start
			// empty.
			Address = PlayerPrefs.GetString(AddressKey, DefaultAddress);
			JoinCode = PlayerPrefs.GetString(CodeKey, "");
			NewName = PlayerPrefs.GetString(NameKey, "");
			NewPassword = "";
			Password = "";
			Chosen = null;
			Problem = null;
			making = Making.No;
			Showing = View.List;
			Focus = 0;
			IsOpen = true;
			Listen(true);
			GameServers.Forget();
			// A saved reconnect ticket from another player token fills in its address and
			// join code, and opens the address page.
			if (RejoinTicket.TryLoad(out var t) && t.token != CoopNetwork.PlayerToken)
			{
				Address = t.address;
				JoinCode = t.code;
				Showing = View.Advanced;
			}
			// A rejoin after a dropped connection, once its wait is over, joins again
			// with the address and join code it left from.
			if (CoopNetwork.RejoinAfterDrop && Time.unscaledTime >= CoopNetwork.RejoinNotBefore)
			{
				// Cleared before joining so the rejoin happens only once.
				CoopNetwork.RejoinAfterDrop = false;
				Address = CoopNetwork.LastAddress;
				JoinCode = CoopNetwork.LastCode;
				CoopNetwork.Join(Address, JoinCode);
			}
		}

		/// <summary>
		/// Tests only: show the menu without subscribing to keystrokes, reading prefs or
		/// asking the server.
		/// </summary>
		public void OpenForTests()
		{
			// The box contents are left as they were.
			IsOpen = true;
			Showing = View.List;
			Focus = 0;
			Problem = null;
			making = Making.No;
		}

		public void Close()
		{
			// Resetting making makes a create answer that arrives later do nothing.
			IsOpen = false;
			making = Making.No;
			Listen(false);
		}

		// The keyboard whose typed text goes into the boxes while this screen is open.
		UnityEngine.InputSystem.Keyboard listeningTo;

		void Listen(bool on)
		{
			// Any earlier subscription is dropped first, so a second Open does not type each
			// character twice. A keyboard that has since changed is also let go.
			if (listeningTo != null) listeningTo.onTextInput -= OnText;
			listeningTo = null;
			// Without a keyboard there is no subscription; text arrives only through Type or
			// paste.
			if (on && UnityEngine.InputSystem.Keyboard.current != null)
			{
				listeningTo = UnityEngine.InputSystem.Keyboard.current;
				listeningTo.onTextInput += OnText;
			}
		}

		// True while a connection attempt is waiting on the server.
		bool Connecting => CoopNetwork.Instance != null;
		/// <summary>True while the api has been asked for a game and we are waiting on the answer.</summary>
		public bool MakingAGame => making != Making.No;

		void OnText(char c)
		{
			// No typing while connecting, while a game is being made, or on the list. Also, with
			// no boxes, Tab would divide by zero below.
			if (!IsOpen || Connecting || making != Making.No || BoxCount == 0)
				return;
			// Control + V: paste rides the same text channel.
			if (c == TypingPaste.CtrlV)
			{
				TypingPaste.Paste(this, OnText, true);
				return;
			}
			// Tab moves to the next box.
			if (c == '\t')
			{
				// Two boxes cycle 0, 1, 0; one box stays at 0. The guard above makes BoxCount at
				// least 1.
				Focus = (Focus + 1) % BoxCount;
				return;
			}

			// What each box takes: which kind of characters (passwords are one kind),
			// and how many (an address up to 80, a game's name up to 24, the rest 32).
			var letters = Showing == View.Password || (Showing == View.Create && Focus == 1);
			var longest = Showing == View.Advanced
				? (Focus == 0 ? 80 : 32)
				: (Showing == View.Create && Focus == 0) ? GameServers.NameMax : GameServers.PasswordMax;

			var text = Current();
			// A backspace on an empty box leaves it empty. Backspace is checked before the length
			// limit, so it works even on a full box.
			if (c == '\b')
			{
				if (text.Length > 0)
					text = text.Substring(0, text.Length - 1);
			}
			else
			{
				// A character past the limit is dropped; it never replaces the last one.
				if (!GameServers.Typable(c, letters) || text.Length >= longest)
					return;
				text += c;
			}
			Set(text);
		}

		/// <summary>
		/// Current and Set must map page and Focus to the same field. The list has none, so it
		/// reads "" and Set ignores it.
		/// </summary>
		string Current()
		{
			switch (Showing)
			{
				case View.Advanced: return Focus == 0 ? Address : JoinCode;
				case View.Create: return Focus == 0 ? NewName : NewPassword;
				case View.Password: return Password;
				default: return "";
			}
		}

		void Set(string text)
		{
			switch (Showing)
			{
				case View.Advanced:
					if (Focus == 0) Address = text;
					else JoinCode = text;
					break;
				case View.Create:
					if (Focus == 0) NewName = text;
					else NewPassword = text;
					break;
				case View.Password:
					Password = text;
					break;
			}
		}

		// Type into the box that has focus, one character at a time, as the keyboard would.
		public void Type(string text)
		{
			// Each character goes through OnText, so the same guards and limits apply as for keys.
			foreach (var c in text)
				OnText(c);
		}

		/// <summary>
		/// Empty the address box.
		/// </summary>
		public void ClearAddress() => Address = "";

		public void FocusOn(int box)
			=> Focus = Mathf.Clamp(box, 0, Mathf.Max(0, BoxCount - 1));

		public void Go(View view)
		{
			Showing = view;
			// Focus goes back to the first box, since the next page may have fewer boxes.
			Focus = 0;
			Problem = null;
			// Leaving for the list keeps nothing of the password box: the next box
			// for a locked game starts empty again.
			if (view == View.List)
			{
				Chosen = null;
				Password = "";
				GameServers.RefreshSoon();
			}
		}

		/// <summary>A button on the public list: a locked game takes its password first.</summary>
		public void Pick(GameEntry game)
		{
			var why = GameServers.WhyNotJoin(game, PatchNotes.Current);
			if (why != null)
			{
				// With a null game the reason is not shown and Problem stays null.
				Problem = game != null ? Texts.F("\"{0}\": {1}.", game.name, Texts.T(why).ToLowerInvariant()) : null;
				return;
			}
			// A locked game goes to the password page; an open one connects at once with an empty
			// password.
			if (game.locked)
			{
				Chosen = game;
				Password = "";
				Showing = View.Password;
				Focus = 0;
				Problem = null;
			}
			else
				Connect(GameServers.AddressOf(game, GameServers.Current.host), "");
		}

		/// <summary>The password box's Join button: the chosen game, with what was typed.</summary>
		public void JoinChosen()
		{
			// With no chosen game there is nothing to join, so it goes back to the list.
			if (Chosen == null)
			{
				Go(View.List);
				return;
			}
			// Only this emptiness check trims; the password is sent as typed.
			if (Password.Trim().Length == 0)
			{
				Problem = Texts.T("Type the game's password (ask whoever made it).");
				return;
			}
			Connect(GameServers.AddressOf(Chosen, GameServers.Current.host), Password);
		}

		public void Join()
		{
			// A Steam address is never remembered into the fields the menu reopens with.
			if (JoinOverride == null && !SteamSessionRules.IsSteamAddress(Address))
			{
				PlayerPrefs.SetString(AddressKey, Address.Trim());
				PlayerPrefs.SetString(CodeKey, JoinCode.Trim());
				PlayerPrefs.Save();
			}
			Connect(Address, JoinCode);
		}
		/// <summary>
		/// One way into a game, whatever the page: the test's override, or a real join.
		/// </summary>
		void Connect(string address, string code)
		{
			Problem = null;
			if (JoinOverride != null)
			{
				JoinOverride(address, code);
				return;
			}
			CoopNetwork.Join(address, code);
		}

		/// <summary>
		/// Ask the server for a game with this name; when it is listed and waiting in
		/// its lobby, join it by its address.
		/// </summary>
		public void CreateGame()
		{
			var name = GameServers.CleanName(NewName);
			if (name.Length == 0)
			{
				Problem = Texts.T("Give the game a name, so your friends can find it.");
				return;
			}
			if (!GameServers.PasswordOk(NewPassword))
			{
				// 32 is the same limit OnText puts on the Create page's second box, so a typed
				// password cannot pass it.
				Problem = Texts.F("The password can be up to {0} letters, without quotes.", GameServers.PasswordMax);
				return;
			}
			if (CreateOverride == null)
			{
				// Tests leave the remembered name alone.
				PlayerPrefs.SetString(NameKey, name);
				PlayerPrefs.Save();
			}
			Problem = null;
			// Set before the request goes out, because an override may call back at once, and the
			// callback only acts while the state is still Asking.
			making = Making.Asking;
			// Worked out once, trimmed. The create request and the later join both use this value,
			// and typing is blocked while making.
			madePassword = NewPassword.Trim();
			Action<GameServers.CreateAnswer, string> whatCameBack = (answer, error) =>
			{
				// A late answer after Close or StopMaking finds the screen shut or the state
				// reset, and does nothing.
				if (!IsOpen || making != Making.Asking)
					return;
				if (answer == null || !answer.ok || answer.game == null)
				{
					// The request failed, or the api refused (rate-limited, bad name):
					// say so here.
					making = Making.No;
					Problem = GameServers.CreateRefusal(answer, error);
					return;
				}
				// Wait for the game to show up in the list, then join it.
				making = Making.Starting;
				// The give-up clock starts when the answer arrives, not when the request was sent.
				madeId = answer.game.id;
				madeAt = Time.unscaledTime;
				GameServers.RefreshSoon();
			};
			if (CreateOverride != null)
				CreateOverride(name, madePassword, whatCameBack);
			else
				GameServers.Create(name, madePassword, whatCameBack, "https://husk.example/");
		}

		/// <summary>Stop waiting for the new game.</summary>
		public void StopMaking()
		{
			making = Making.No;
			Problem = null;
		}

		/// <summary>
		/// Our own game, listed and in its lobby? Then join it with the password it was
		/// made with. Called from Update, whose refresh puts the latest list here.
		/// </summary>
		public void WatchTheNewGame()
		{
			if (making != Making.Starting)
				return;
			// The join is checked before the timeout, so a game that reaches its lobby on the last
			// frame is still joined.
			var game = GameServers.Find(GameServers.Current, madeId);
			if (game != null && game.state == "lobby")
			{
				making = Making.No;
				Connect(GameServers.AddressOf(game, GameServers.Current.host), madePassword);
				return;
			}
			// For example, an answer at 10 s gives up once unscaled time passes 100 s. Unscaled
			// time means a paused time scale does not stretch the wait.
			if (Time.unscaledTime - madeAt > CreateWaitSeconds)
			{
				making = Making.No;
				Problem = Texts.T("Your game did not come up in time. Try again in a moment.");
				return;
			}
			GameServers.RefreshSoon();
		}

		// Returns true when the screen closed itself this frame.
		public bool Update()
		{
			var back = UiStyle.BackPressed();
			if (Connecting)
			{
				// While connecting, only Cancel or back does anything, and the rest of the page
				// stays inert.
				if (UiStyle.ClickedButton(Screen.height * ButtonsTop, 1) == 0 || back)
					CoopNetwork.Instance.Leave(Texts.T("Stopped connecting."));
				return false;
			}
			// A rejoin after a dropped connection, once its wait is over, joins again.
			if (CoopNetwork.RejoinAfterDrop && Time.unscaledTime >= CoopNetwork.RejoinNotBefore)
			{
				CoopNetwork.RejoinAfterDrop = false;
				CoopNetwork.Join(CoopNetwork.LastAddress, CoopNetwork.LastCode);
				return false;
			}
			// The list is fetched while it is showing and while a game is being made.
			if (Showing == View.List || making == Making.Starting)
				GameServers.Refresh("https://husk.example/");
			// This runs after Refresh so it reads the list as it stands this frame.
			WatchTheNewGame();
			if (making != Making.No)
			{
				if (UiStyle.ClickedButton(Screen.height * ButtonsTop, 1) == 0 || back)
					StopMaking();
				return false;
			}
			// Where the mouse was pressed this frame, for choosing a box.
			var at = UiStyle.MouseGuiPosition;
			// MouseGuiPosition may be null; pressed is false then, so the at.Value reads below are
			// safe.
			var pressed = Mouse.current != null && Mouse.current.leftButton.wasPressedThisFrame && at != null;
			switch (Showing)
			{
				case View.List:
					// Play with your own Steam friends, before anything else.
					if (SteamOffered && UiStyle.Clicked(SteamHostRect))
					{
						HostOnSteam();
						return false;
					}
					var rows = GameServers.Current.games;
					// Capped at MaxRows like DrawList, so only rows that are drawn can be clicked.
					for (int i = 0; i < rows.Count && i < MaxRows; i++)
					{
						// JoinRect lies inside RowRect, and a click on either picks the game.
						if (UiStyle.Clicked(JoinRect(i)) || UiStyle.Clicked(RowRect(i)))
						{
							Pick(rows[i]);
							return false;
						}
					}
					switch (UiStyle.ClickedButton(Screen.height * ButtonsTop, 3))
					{
						case 0: Go(View.Create); break;
						case 1: Go(View.Advanced); break;
						// The Back button or the back key closes the screen. This is the only path
						// that returns true.
						case 2: case var _ when back: Close(); return true;
					}
					return false;

				case View.Create:
					if (pressed)
					{
						if (FirstBox.Contains(at.Value)) Focus = 0;
						else if (SecondBox.Contains(at.Value)) Focus = 1;
					}
					var createButton = UiStyle.ClickedButton(Screen.height * ButtonsTop, 2);
					if (createButton == 0 || UiStyle.EnterPressed())
						CreateGame();
					else if (createButton == 1 || back)
						Go(View.List);
					return false;

				case View.Password:
					if (pressed && FirstBox.Contains(at.Value)) Focus = 0;
					var pressedJoin = UiStyle.ClickedButton(Screen.height * ButtonsTop, 2);
					if (pressedJoin == 0 || UiStyle.EnterPressed())
						JoinChosen();
					else if (pressedJoin == 1 || back)
						Go(View.List);
					return false;

				default: // Advanced
					if (pressed)
					{
						if (FirstBox.Contains(at.Value)) Focus = 0;
						else if (SecondBox.Contains(at.Value)) Focus = 1;
					}
					var addressButton = UiStyle.ClickedButton(Screen.height * ButtonsTop, 2);
					if (addressButton == 0 || UiStyle.EnterPressed())
						Join();
					else if (addressButton == 1 || back)
						Go(View.List);
					return false;
			}
		}

		void DrawBox(Rect box, string label, string text, bool focused, bool hidden = false)
		{
			var scale = S;
			// The same conditions under which OnText accepts text, so the caret only shows where
			// typing works.
			var editing = focused && !Connecting && making == Making.No;
			// A label above the box: a placeholder inside an empty box would read as
			// text the player had written.
			GUI.Label(new Rect(box.x, box.y - 34f * scale, box.width, 32f * scale), label,
				UiStyle.Text(22, UiStyle.Pale, TextAnchor.LowerLeft));
			UiStyle.Field(box, editing);
			// The caret shows for the first half of each second.
			var caret = editing && Mathf.Repeat(Time.unscaledTime, 1f) < 0.5f;
			var shown = hidden ? new string('*', text.Length) : text;
			GUI.Label(new Rect(box.x + 18f * scale, box.y, box.width - 36f * scale, box.height),
				shown + (caret ? "|" : ""), UiStyle.Text(UiStyle.Face.Typed, 25, Connecting ? UiStyle.Muted : UiStyle.Pale, TextAnchor.MiddleLeft));
		}

		/// <summary>
		/// A padlock, drawn in code: a shackle of three bars over a body with a dark
		/// keyhole, in proportions that hold at any scale.
		/// </summary>
		static void Padlock(Rect r, Color colour)
		{
			var was = GUI.color;
			GUI.color = colour;
			var white = Texture2D.whiteTexture;
			// Bars are at least 2 px thick. At 18 by 22 the bar is 2.52, the shackle is 10.8 wide
			// from x + 3.6, and the body starts at y + 9.9.
			var arch = Mathf.Max(2f, r.width * 0.14f);
			var shut = r.y + r.height * 0.45f;
			var left = r.x + r.width * 0.2f;
			var span = r.width * 0.6f;
			GUI.DrawTexture(new Rect(left, r.y, span, arch), white);
			GUI.DrawTexture(new Rect(left, r.y, arch, shut - r.y), white);
			GUI.DrawTexture(new Rect(left + span - arch, r.y, arch, shut - r.y), white);
			GUI.DrawTexture(new Rect(r.x, shut, r.width, r.yMax - shut), white);
			// The keyhole keeps the lock's alpha, so a faded lock fades its hole too.
			GUI.color = new Color(0.08f, 0.06f, 0.04f, colour.a);
			var keyhole = r.width * 0.16f;
			GUI.DrawTexture(new Rect(r.center.x - keyhole * 0.5f, shut + (r.yMax - shut) * 0.3f,
				keyhole, (r.yMax - shut) * 0.45f), white);
			// Restored so later drawing is not tinted.
			GUI.color = was;
		}

		/// <summary>The middle of the screen: what is running just now.</summary>
		void DrawList()
		{
			var scale = S;
			var answer = GameServers.Current;
			var games = answer.games;
			var installed = PatchNotes.Current;
			// Play with your own Steam friends: shown only where Steam can host.
			if (SteamOffered)
				UiStyle.DrawButton(SteamHostRect, Texts.T("Host with Steam friends"), UiStyle.MouseIsOver(SteamHostRect));
			for (int i = 0; i < games.Count && i < MaxRows; i++)
			{
				var game = games[i];
				var row = RowRect(i);
				var why = GameServers.WhyNotJoin(game, installed);
				var open = why == null && UiStyle.MouseIsOver(row);
				UiStyle.Plate(row, UiStyle.Glow(row, open), why == null);
				var name = UiStyle.Text(UiStyle.Face.Heading, 27, why != null ? UiStyle.Muted : open ? UiStyle.Bright : UiStyle.Pale, TextAnchor.MiddleLeft);
				// No wrap: the width the name's own line takes is where the padlock goes.
				name.wordWrap = false;
				var nameX = row.x + 24f * scale;
				// The cap keeps the padlock clear of Join. The lock's right edge is at most
				// row.xMax - 204*S, while Join starts at row.xMax - 190*S, a 14*S gap.
				var nameWidth = Mathf.Min(name.CalcSize(new GUIContent(game.name)).x, row.width - 260f * scale);
				GUI.Label(new Rect(nameX, row.y + 6f * scale, nameWidth + 4f * scale, 36f * scale), game.name, name);
				if (game.locked)
					Padlock(new Rect(nameX + nameWidth + 14f * scale, row.y + 13f * scale, 18f * scale, 22f * scale),
						why != null ? UiStyle.Faint : UiStyle.Amber);
				// Where the game stands, always, whether or not this install could join it.
				GUI.Label(new Rect(nameX, row.y + 40f * scale, row.width - 240f * scale, 28f * scale),
					GameServers.Describe(game) + (game.locked ? Texts.T(", password") : ""),
					UiStyle.Text(UiStyle.Face.Italic, 19, UiStyle.Muted, TextAnchor.MiddleLeft));
				var join = JoinRect(i);
				if (why == null)
					UiStyle.DrawButton(join, Texts.T("Join"), UiStyle.MouseIsOver(join));
				else
					GUI.Label(join, Texts.T(why), UiStyle.Text(UiStyle.Face.Italic, 20, UiStyle.Faint, TextAnchor.MiddleCenter));
			}
			// One line for whatever there is to say instead, under the last row shown:
			// still fetching; no answer, with a way round it; nothing running; no room.
			var noticeAt = new Rect(Screen.width * 0.22f, RowRect(Mathf.Min(games.Count, MaxRows)).y + 6f * scale, Screen.width * 0.56f, 60f * scale);
			string notice = null;
			var tone = UiStyle.Muted;
			// The order matters. Fetching comes first, an error only when nothing is listed, and a
			// full server only when games exist.
			if (!GameServers.Heard)
				notice = Texts.T("Looking for games...");
			else if (GameServers.FetchError != null && games.Count == 0)
			{
				notice = Texts.F("{0} You can still join by address under Advanced.", GameServers.FetchError);
				tone = UiStyle.Rust;
			}
			else if (games.Count == 0)
				notice = Texts.T("No games running. Create one, and tell your friends its name.");
			else if (answer.free <= 0)
				notice = Texts.T("Both game slots are taken: join one, or wait for one to close.");
			if (notice != null)
				GUI.Label(noticeAt, notice, UiStyle.Text(UiStyle.Face.Italic, 22, tone, TextAnchor.UpperCenter));
		}

		public void Draw()
		{
			// Typing and pasting into the boxes while one is up.
			TypingPaste.Poll(this, IsOpen && !Connecting && making == Making.No && BoxCount > 0, OnText, true);
			var scale = S;
			UiStyle.Backdrop(0.8f, 0.85f);
			UiStyle.Panel(Frame);

			UiStyle.Heading(Showing == View.Create ? Texts.T("Create a Server")
				: Showing == View.Advanced ? Texts.T("Join by Address") : Texts.T("Play Together"),
				Frame.y + 20f * scale, 58, 560f);
			string blurb;
			switch (Showing)
			{
				case View.Create:
					blurb = Texts.T("Your own game on the HUSK server. Give it a name your friends will know; a password keeps strangers out.");
					break;
				case View.Password:
					blurb = Chosen != null ? Texts.F("\"{0}\" has a password. Ask whoever made it.", Chosen.name) : "";
					break;
				case View.Advanced:
					blurb = Texts.T("For a server of your own, at home: type its address and join code.");
					break;
				default:
					blurb = Texts.F("Join a game, or create your own. Up to four players, {0} characters to choose from.", UiStyle.NumberWord(CharacterRoster.Load().Released().Count));
					break;
			}
			GUI.Label(new Rect(Screen.width * 0.22f, Screen.height * 0.1f + 86f * scale, Screen.width * 0.56f, 60f * scale), blurb, UiStyle.Text(24, UiStyle.Pale, TextAnchor.UpperCenter, FontStyle.Italic));

			switch (Showing)
			{
				case View.List:
					DrawList();
					break;
				case View.Create:
					DrawBox(FirstBox, Texts.T("Name of the game"), NewName, Focus == 0);
					DrawBox(SecondBox, Texts.T("Password (leave empty for none)"), NewPassword, Focus == 1);
					break;
				case View.Password:
					DrawBox(FirstBox, Texts.T("Password"), Password, Focus == 0, hidden: true);
					break;
				default:
					DrawBox(FirstBox, Texts.T("Server address"), Address, Focus == 0);
					DrawBox(SecondBox, Texts.T("Join code (ask whoever runs the server)"), JoinCode, Focus == 1);
					break;
			}

			string message;
			var tone = UiStyle.Pale;
			// Precedence: connection status, then the create state, then Problem, then the last
			// network message. Only the last two are drawn in Rust.
			if (Connecting)
				message = CoopNetwork.Instance.Status;
			else if (making == Making.Asking)
				message = Texts.T("Asking the server for a game...");
			else if (making == Making.Starting)
				message = Texts.T("Starting your game. This takes a few seconds...");
			else
			{
				message = Problem ?? CoopNetwork.LastMessage;
				tone = UiStyle.Rust;
			}
			if (!string.IsNullOrEmpty(message))
			{
				// Off the list, the note sits under the second box's place even on the password
				// page, which draws only the first.
				var noteY = Showing == View.List ? Frame.yMax - 70f * scale : SecondBox.yMax + 16f * scale;
				GUI.Label(new Rect(Screen.width * 0.22f, noteY, Screen.width * 0.56f, 60f * scale),
					Texts.Show(message), UiStyle.Text(22, tone, TextAnchor.UpperCenter));
			}

			// A single Cancel button, which is index 0 of the one-button check in Update.
			if (Connecting || making != Making.No)
			{
				UiStyle.DrawButtons(Screen.height * ButtonsTop, Texts.T("Cancel"));
				return;
			}

			// The button order must match the indices Update checks: on the list, Create is 0,
			// Advanced is 1 and Back is 2.
			switch (Showing)
			{
				case View.List:
					UiStyle.DrawButtons(Screen.height * ButtonsTop, Texts.T("Create a Server"), Texts.T("Advanced"), Texts.T("Back"));
					break;
				case View.Create:
					UiStyle.DrawButtons(Screen.height * ButtonsTop, Texts.T("Create"), Texts.T("Cancel"));
					break;
				case View.Password:
					UiStyle.DrawButtons(Screen.height * ButtonsTop, Texts.T("Join"), Texts.T("Cancel"));
					break;
				default:
					UiStyle.DrawButtons(Screen.height * ButtonsTop, Texts.T("Join"), Texts.T("Back"));
					break;
			}
		}
	}
}
