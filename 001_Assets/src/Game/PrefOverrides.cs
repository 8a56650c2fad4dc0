using System;
using System.Collections.Generic;
using System.Globalization;
using UnityEngine;
using UnityEngine.InputSystem;

namespace Solrivio.Game
{
	// A launch flag that overrides preferences for ONE run and never saves. Every preference read goes
	// through the store built by PrefOverrides.Layer, which answers from the override table first and
	// drops every write to an overridden key, so a flag value cannot be persisted even if a caller
	// forgot the rule.
	//
	// What --pref can name:
	//  - a SETTINGS row's storage key, with the value in the form the row displays (a dropdown takes
	//    the word the player reads, a slider a number in its own units, always INVARIANT)
	//  - any PlayerUiPrefs.Keys key, as a whole number
	//  - solrivio.keys.v1, the key bindings text ("reload=E;..."), checked by BindingsProblem
	//  - ui.kit, which is not a preference: it sets UiTheme.Kit for the run
	//
	// A refused flag is a line in the log, never a fallback and never a quit. Rows whose value is a
	// place in a list only the running player knows, the quality tier row and rows not available on
	// this platform are refused with the reason named in the line.
	public static partial class PrefOverrides
	{
		public enum StoredAs
		{
			Int,
			Float,
			String
		}

		// --pref KEY=VALUE (two tokens) or --pref=KEY=VALUE (one token)
		public const string Flag = "--pref";
		public const string KitKey = "ui.kit";
		public const string KeyFamily = "solrivio.";
		public const int MaxOverrides = 32;

		// The log contract, one line per override and one summary line per run that carried the flag
		// (Apply): a tester's log must show which knobs were in force
		public const string AppliedLinePrefix = "[Solrivio] pref override ";
		public const string RefusedLinePrefix = "[Solrivio] ERROR --pref refused: ";
		public const string PinnedLinePrefix = "[Solrivio] pref override pinned ";
		public const string SummaryLinePrefix = "[Solrivio] pref overrides: ";
		public const string NoLayerLine = "[Solrivio] ERROR --pref: Prefs has no override layer "
			+ "(PrefOverrides.Layer), so no preference override can be read this run";

		private static int _version;
		private static int _layersBuilt;
		private static KitStyle? _kit;

		private static readonly Dictionary<string, Entry> _table = new Dictionary<string, Entry>(StringComparer.Ordinal);
		private static readonly List<Entry> _order = new List<Entry>();
		private static readonly HashSet<string> _pinnedNoted = new HashSet<string>(StringComparer.Ordinal);

		public static Action<string> Log = new Action<string>(DefaultLog);
		public static Action<string> LogError = new Action<string>(DefaultLogError);

		// One preference override as it will be read this run: Kind names the field the layer answers
		// from, the value sits in the matching one
		public sealed partial class Entry
		{
			public readonly string Key;
			public readonly StoredAs Kind;
			public readonly int IntValue;
			public readonly float FloatValue;
			public readonly string StringValue;
			public readonly string Given;
			public readonly string Label;

			public Entry(string key, StoredAs kind, int i, float f, string s, string given, string label)
			{
				Key = key;
				Kind = kind;
				IntValue = i;
				FloatValue = f;
				StringValue = s;
				Given = given;
				Label = label;
			}
		}

		// One parsed KEY=VALUE with nothing decided yet
		public struct Request
		{
			public string Key;
			public string Value;

			public Request(string key, string value)
			{
				Key = key;
				Value = value;
			}

			public override string ToString()
			{
				return Key + "=" + Value;
			}
		}

		public static int Count { get { return _table.Count; } }
		public static bool IsEmpty { get { return _table.Count == 0; } }

		// Bumped by Apply and the test seams, so a store that caches answers (PrefOverrideLayer) knows to
		// rebuild
		public static int Version { get { return _version; } }

		// ui.kit's value, null while the flag is absent; cleared by Apply and by UseForTests
		public static KitStyle? Kit { get { return _kit; } }

		public static bool LayerInstalled { get { return _layersBuilt > 0; } }

		// Every override this run's flags applied, in the order given; empty on a normal run
		public static IList<Entry> Applied
		{
			get { return _order.AsReadOnly(); }
		}

		public static bool Holds(string key)
		{
			return key != null && _table.ContainsKey(key);
		}

		public static bool TryGet(string key, out Entry entry)
		{
			entry = null;
			return key != null && _table.TryGetValue(key, out entry);
		}

		// The SINGLE wiring point --pref has: wrap the store every preference read goes through, and a
		// flag's value answers that read for the run and is never written back. A null store is the one
		// refusal
		public static IPrefsStore Layer(IPrefsStore store, string ns)
		{
			if (store == null) throw new ArgumentNullException("store");
			_layersBuilt++;
			return new PrefOverrideLayer(store, ns);
		}

		// One line per overridden key per run, the first time something tried to write or delete it
		internal static void NotePinned(string key, string what)
		{
			if (!_pinnedNoted.Add(key)) return;
			Log(PinnedLinePrefix + key + ": a " + what + " was dropped; --pref holds it for this run"
				+ " (said once per key)");
		}

		// As soon as the assemblies are loaded, before any scene, so the flags are in force from the
		// first Awake
		[RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.AfterAssembliesLoaded)]
		static void ApplyAtStartup()
		{
			string[] args;
			try { args = Environment.GetCommandLineArgs(); }
			catch (Exception) { return; }

			if (!HasFlag(args)) return;

			Apply(args);
		}

		// Parses the process argv, validates every KEY=VALUE, writes the override table the layer reads,
		// and logs every decision. Returns how many flags were applied; refused ones are logged, never
		// thrown, so a launch never stops on a typo
		public static int Apply(string[] args)
		{
			return Apply(args, SettingsCatalog.All, SettingsCatalog.CurrentPlatform);
		}

		public static int Apply(string[] args, IReadOnlyList<SettingDef> rows)
		{
			return Apply(args, rows, SettingPlatforms.All);
		}

		// The tests hand their own row set and an explicit platform
		public static int Apply(string[] args, IReadOnlyList<SettingDef> rows, SettingPlatforms platform)
		{
			ClearTable();
			_kit = null;

			List<string> problems = new List<string>();
			List<Request> requests = Parse(args, problems);

			for (int i = 0; i < problems.Count; i++) LogError(RefusedLinePrefix + problems[i]);

			int applied = 0;
			bool keysChanged = false;
			for (int r = 0; r < requests.Count; r++)
			{
				Request request = requests[r];

				if (applied >= MaxOverrides)
				{
					LogError(RefusedLinePrefix + request + ": more than "
						+ MaxOverrides.ToString(CultureInfo.InvariantCulture) + " overrides in one run");
					continue;
				}

				if (IsKitKey(request.Key))
				{
					if (_kit.HasValue)
					{
						LogError(RefusedLinePrefix + request + ": ui.kit was already given (" + _kit.Value + " stands)");
						continue;
					}
					KitStyle kit;
					if (!TryParseKit(request.Value, out kit))
					{
						LogError(RefusedLinePrefix + request + ": ui.kit takes "
							+ string.Join(" or ", Enum.GetNames(typeof(KitStyle))));
						continue;
					}
					// This run only
					_kit = kit;
					UiTheme.Kit = kit;
					applied++;
					Log("[Solrivio] pref override ui.kit=" + request.Value
						+ " (UiTheme.Kit " + kit + "; this run only)");
					continue;
				}

				string why;
				Entry entry;
				if (!TryResolve(request.Key, request.Value, rows, out entry, out why))
				{
					LogError(RefusedLinePrefix + request + ": " + why);
					continue;
				}
				why = PlatformRefusal(RowOf(entry.Key, rows), platform);
				if (why != null)
				{
					LogError(RefusedLinePrefix + request + ": " + why);
					continue;
				}
				Entry prior;
				if (_table.TryGetValue(entry.Key, out prior))
				{
					LogError(RefusedLinePrefix + request + ": " + entry.Key + " was already given ("
						+ prior.Given + " stands)");
					continue;
				}

				_table.Add(entry.Key, entry);
				_order.Add(entry);
				_version++;
				applied++;
				if (entry.Key == "solrivio.keys.v1") keysChanged = true;
				Log(AppliedLinePrefix + entry.Key + "=" + entry.Given + " (" + entry.Label
					+ ", held as " + entry.Stored + "; this run only, never saved)");
			}

			// An override nothing can read is worth saying loudly
			if (_table.Count > 0 && !LayerInstalled) LogError(NoLayerLine);

			// Pull the flags into the caches that already loaded
			PlayerUiPrefs.Reload();
			if (keysChanged) KeyBindings.ReloadFromPrefs();

			if (applied > 0 || requests.Count > 0 || problems.Count > 0)
			{
				Log(SummaryLinePrefix + applied.ToString(CultureInfo.InvariantCulture)
					+ " applied, " + (requests.Count + problems.Count - applied).ToString(CultureInfo.InvariantCulture) + " refused"
					+ (Prefs.IsDefaultNamespace ? " (default namespace: held in memory, the saved settings are not touched)" : ""));
			}
			return applied;
		}

		// True when argv carries --pref, as `--pref KEY=VALUE` (two tokens) or `--pref=KEY=VALUE` (one);
		// a normal run carries neither form, so startup stays untouched
		public static bool HasFlag(string[] args)
		{
			if (args == null) return false;
			for (int i = 0; i < args.Length; i++)
			{
				string token = args[i];
				if (token == Flag || (token != null && token.StartsWith(Flag + "=", StringComparison.Ordinal))) return true;
			}
			return false;
		}

		// Every KEY=VALUE across argv in the order given (`--pref KEY=VALUE` or `--pref=KEY=VALUE`),
		// with the parse problems a token can be refused for, which Apply names line by line. Null
		// problems is accepted for the callers that only want the requests
		public static List<Request> Parse(string[] args, List<string> problems)
		{
			List<Request> requests = new List<Request>();
			if (args == null) return requests;

			const string inline = Flag + "=";
			for (int i = 0; i < args.Length; i++)
			{
				string token = args[i];
				if (token == null) continue;

				string pair;
				if (token == Flag)
				{
					string next = (i + 1 < args.Length) ? args[i + 1] : null;
					if (next == null || next.StartsWith("--", StringComparison.Ordinal))
					{
						if (problems != null) problems.Add("--pref needs KEY=VALUE after it");
						continue;
					}
					i++;
					pair = next;
				}
				else if (token.StartsWith(inline, StringComparison.Ordinal))
				{
					pair = token.Substring(inline.Length);
				}
				else
				{
					continue;
				}

				int equals = pair.IndexOf('=');
				if (equals < 0)
				{
					if (problems != null) problems.Add("'" + pair + "' is not KEY=VALUE");
					continue;
				}
				string key = pair.Substring(0, equals).Trim();
				if (key.Length == 0)
				{
					if (problems != null) problems.Add("'" + pair + "' has no key before the '='");
					continue;
				}
				requests.Add(new Request(key, pair.Substring(equals + 1).Trim()));
			}
			return requests;
		}

		public static bool IsKitKey(string key)
		{
			return key != null && string.Equals(key.Trim(), KitKey, StringComparison.OrdinalIgnoreCase);
		}

		public static bool TryParseKit(string value, out KitStyle kit)
		{
			kit = KitStyle.V2;
			if (string.IsNullOrEmpty(value)) return false;
			string[] names = Enum.GetNames(typeof(KitStyle));
			for (int i = 0; i < names.Length; i++)
			{
				if (string.Equals(value.Trim(), names[i], StringComparison.OrdinalIgnoreCase))
				{
					kit = (KitStyle)Enum.Parse(typeof(KitStyle), names[i]);
					return true;
				}
			}
			return false;
		}

		// KEY to its stored key: a SETTINGS row's key, a PlayerUiPrefs key or the key bindings key, with
		// the solrivio. family accepted as written OR without it; an exact match at either form wins
		// before a case-insensitive one
		public static string CanonicalKey(string key, IReadOnlyList<SettingDef> rows)
		{
			if (string.IsNullOrEmpty(key)) return null;
			string bare = key.Trim();
			string verbatim = bare.StartsWith(KeyFamily, StringComparison.OrdinalIgnoreCase) ? bare : KeyFamily + bare;
			const StringComparison exact = StringComparison.Ordinal;
			const StringComparison lenient = StringComparison.OrdinalIgnoreCase;
			return MatchKey(bare, rows, exact) ?? MatchKey(verbatim, rows, exact)
				?? MatchKey(bare, rows, lenient) ?? MatchKey(verbatim, rows, lenient);
		}

		private static string MatchKey(string k, IReadOnlyList<SettingDef> rows, StringComparison cmp)
		{
			if (rows != null)
			{
				for (int i = 0; i < rows.Count; i++)
				{
					if (rows[i] != null && rows[i].Key != null && string.Equals(rows[i].Key, k, cmp)) return rows[i].Key;
				}
			}

			IList<string> captures = PlayerUiPrefs.Keys;
			for (int i = 0; i < captures.Count; i++)
			{
				if (string.Equals(captures[i], k, cmp)) return captures[i];
			}

			if (string.Equals("solrivio.keys.v1", k, cmp)) return "solrivio.keys.v1";
			return null;
		}

		private static SettingDef RowOf(string key, IReadOnlyList<SettingDef> rows)
		{
			if (rows == null) return null;
			for (int i = 0; i < rows.Count; i++)
			{
				if (rows[i] != null && rows[i].Key == key) return rows[i];
			}
			return null;
		}

		// The field a row's value lands in: a PlayerUiPrefs key stays Int, else a Range row is Float and
		// every other row Int
		public static StoredAs StoredAsFor(SettingDef def)
		{
			if (def == null) return StoredAs.Int;
			if (IsUiPrefKey(def.Key)) return StoredAs.Int;
			return def.Kind != SettingKind.Slider ? StoredAs.Int : StoredAs.Float;
		}

		private static bool IsUiPrefKey(string key)
		{
			IList<string> keys = PlayerUiPrefs.Keys;
			for (int i = 0; i < keys.Count; i++) if (keys[i] == key) return true;
			return false;
		}

		// The validation half, public for the tests: a refusal is a reason Apply logs under the flag
		// that asked, never a silent default
		public static bool TryResolve(string key, string value, IReadOnlyList<SettingDef> rows, out Entry entry, out string reason)
		{
			entry = null;
			reason = null;

			if (IsKitKey(key))
			{
				reason = "ui.kit is not a preference; it is applied to UiTheme.Kit";
				return false;
			}

			string canonical = CanonicalKey(key, rows);
			if (canonical == null)
			{
				reason = "not a key --pref accepts: a SETTINGS row's key (SettingsCatalog), a PlayerUiPrefs key, solrivio.keys.v1 or ui.kit";
				return false;
			}

			string text = value == null ? "" : value.Trim();

			if (canonical == "solrivio.keys.v1")
			{
				string shape = BindingsProblem(text);
				if (shape != null)
				{
					reason = "KEY BINDINGS (" + canonical + "): " + shape;
					return false;
				}
				entry = new Entry(canonical, StoredAs.String, 0, 0f, text, text, "KEY BINDINGS");
				return true;
			}

			SettingDef def = RowOf(canonical, rows);
			if (def == null)
			{
				// A PlayerUiPrefs key with no row: a whole number
				int whole;
				if (!int.TryParse(text, NumberStyles.Integer, CultureInfo.InvariantCulture, out whole))
				{
					reason = canonical + " takes a whole number";
					return false;
				}
				entry = new Entry(canonical, StoredAs.Int, whole, 0f, null, text, canonical);
				return true;
			}

			string refusal = RowRefusal(def);
			if (refusal != null)
			{
				reason = refusal;
				return false;
			}

			float stored;
			if (!TryRowValue(def, text, out stored, out reason))
			{
				reason = def.Label + " (" + canonical + "): " + reason;
				return false;
			}

			StoredAs as_ = StoredAsFor(def);
			int rounded = Mathf.RoundToInt(stored);
			entry = as_ == StoredAs.Float
				? new Entry(canonical, as_, 0, stored, null, text, def.Label)
				: new Entry(canonical, as_, rounded, 0f, null, text, def.Label);
			return true;
		}

		// The rows a preference flag can never drive, as one reason or null: a row whose value is a
		// place in a list the running player knows, and the quality tier row
		public static string RowRefusal(SettingDef def)
		{
			if (def == null) return null;
			if (def.ChoicesSource != null)
			{
				return def.Label + "'s value is a place in a list only the running player knows (this"
					+ " monitor's modes), not a stored setting; size the window with --width / --height";
			}
			if (def.Key == "solrivio.quality")
			{
				return def.Label + " (" + def.Key + ") only names a tier: the six quality rows under it"
					+ " are what the frame is drawn with, and only the menu's PRESET writes them; shoot"
					+ " a tier with --quality LOW|MEDIUM|HIGH|ULTRA"
					+ ", or set the rows themselves";
			}
			return null;
		}

		// A row that is not available on this platform is refused, since nothing in this run would draw it
		public static string PlatformRefusal(SettingDef def, SettingPlatforms platform)
		{
			if (def == null || def.AvailableOn(platform)) return null;
			return def.Label + " (" + def.Key + ") is not a setting on this platform (" + platform
				+ "; the row is " + def.Platforms + "), so nothing in this run would draw it";
		}

		// One row's value as a stored float, in the label's own terms: a dropdown takes a word among its
		// CurrentChoices or the number stored for it, a toggle takes the same plus TRUE / FALSE / YES / NO,
		// and a slider takes a number that round-trips through the row's own Sanitise. On failure
		// REASON states the row's own shape
		public static bool TryRowValue(SettingDef def, string text, out float stored, out string reason)
		{
			stored = 0f;
			reason = null;
			if (def == null) { reason = "no row"; return false; }

			string trimmed = text == null ? "" : text.Trim();
			if (trimmed.Length == 0) { reason = "no value after the '='"; return false; }

			string[] choices = def.Kind == SettingKind.Slider ? null : def.CurrentChoices;
			if (choices != null)
			{
				string word = Word(trimmed);
				for (int i = 0; i < choices.Length; i++)
				{
					if (Word(choices[i]) != word) continue;
					stored = def.ChoiceValue(i);
					return true;
				}
				// A toggle's stored value is 0 or 1, and a flag spelled as a word is accepted too
				if (def.Kind == SettingKind.Toggle)
				{
					if (word == "TRUE" || word == "YES") { stored = 1f; return true; }
					if (word == "FALSE" || word == "NO") { stored = 0f; return true; }
				}
			}

			float number;
			if (!float.TryParse(trimmed, NumberStyles.Float, CultureInfo.InvariantCulture, out number)
				|| float.IsNaN(number) || float.IsInfinity(number))
			{
				reason = "'" + trimmed + "' is not " + Accepts(def);
				return false;
			}

			// The stored value must round-trip through the row's Sanitise; a range's own Step sets the
			// tolerance
			float round = def.Sanitise(number);
			float tolerance = def.Kind == SettingKind.Slider && def.Step > 0f ? def.Step * 0.001f : 0.0001f;
			if (Math.Abs(round - number) > tolerance)
			{
				reason = trimmed + " is not a value the row stores (the nearest is "
					+ round.ToString("R", CultureInfo.InvariantCulture) + "); it takes " + Accepts(def);
				return false;
			}
			stored = round;
			return true;
		}

		// The key bindings text as KeyBindings writes it ("reload=E;fire=..."), checked action by action:
		// null when it loads as typed, else the reason
		public static string BindingsProblem(string value)
		{
			if (string.IsNullOrEmpty(value)) return null;
			string[] parts = value.Split(';');
			Dictionary<string, string> byAction = new Dictionary<string, string>(StringComparer.Ordinal);
			Dictionary<Key, string> byKey = new Dictionary<Key, string>();
			for (int i = 0; i < parts.Length; i++)
			{
				string part = parts[i].Trim();
				if (part.Length == 0) continue;

				int equals = part.IndexOf('=');
				if (equals <= 0) return "'" + part + "' is not ACTION=KEY (reload=E)";
				string action = part.Substring(0, equals).Trim();
				string name = part.Substring(equals + 1).Trim();

				if (!KeyBindings.Knows(action))
				{
					return "'" + action + "' is not an action; the rebindable ones are "
						+ string.Join(", ", ToArray(KeyBindings.Rebindable));
				}
				if (!KeyBindings.IsRebindable(action))
				{
					return "'" + action + "' is a fixed action (the mouse, the weapon and streak keys, pause,"
						+ " fullscreen, the tuning panel, the gunsmith) and is never rebound";
				}

				Key key = KeyBindings.ParseKeyName(name);
				if (key == Key.None) return "'" + name + "' is not a key name as the game writes it" + KeyNameHint(name);

				BindRefusal refusal = KeyBindings.CheckKey(key, false, false);
				if (refusal != BindRefusal.None)
				{
					return "'" + name + "' cannot hold an action (" + refusal + ": " + RefusalText(refusal) + ")";
				}

				string earlier;
				if (byAction.TryGetValue(action, out earlier))
				{
					return "'" + action + "' is given twice ('" + earlier + "' and '" + name
						+ "'); the loader would keep neither as typed";
				}

				// Left and right modifiers count as one key
				Key twin = LeftTwin(key);
				string holder;
				if (byKey.TryGetValue(twin, out holder))
				{
					return "'" + name + "' is given to both '" + holder + "' and '" + action
						+ "'; one key holds one action, so the loader would swap the first away";
				}

				byAction.Add(action, name);
				byKey.Add(twin, action);
			}
			return null;
		}

		private static string KeyNameHint(string name)
		{
			Key parsed;
			if (!string.IsNullOrEmpty(name) && char.IsLetter(name[0]) && name.IndexOf(',') < 0
				&& Enum.TryParse<Key>(name, true, out parsed) && Enum.IsDefined(typeof(Key), parsed))
			{
				return " (the Key enum spells it '" + parsed + "')";
			}
			return " (Unity's Key enum names: E, Space, LeftShift, F5, Numpad0)";
		}

		private static string RefusalText(BindRefusal why)
		{
			switch (why)
			{
				case BindRefusal.FixedKey:
					return "the game reads it on its own: Esc, Enter, F11, 1 to 7, F1, `, F2, F3, Backspace, V";
				case BindRefusal.SystemKey:
					return "the operating system keeps it";
				case BindRefusal.NotAKey:
					return "not a key";
				default:
					return "refused";
			}
		}

		private static Key LeftTwin(Key key)
		{
			switch (key)
			{
				case Key.RightShift:
					return Key.LeftShift;
				case Key.RightCtrl:
					return Key.LeftCtrl;
				case Key.RightAlt:
					return Key.LeftAlt;
				default:
					return key;
			}
		}

		private static string[] ToArray(IList<string> list)
		{
			string[] array = new string[list.Count];
			list.CopyTo(array, 0);
			return array;
		}

		// What the picker shows, spelled the way the flag takes it
		public static string Accepts(SettingDef def)
		{
			if (def.Kind != SettingKind.Slider)
			{
				string[] labels = def.CurrentChoices;
				List<string> words = new List<string>();
				for (int i = 0; i < labels.Length; i++) words.Add(def.ChoiceValue(i).ToString("R", CultureInfo.InvariantCulture));
				return string.Join(" | ", labels) + " or " + string.Join(" | ", words.ToArray());
			}
			return def.Min.ToString("R", CultureInfo.InvariantCulture) + " to "
				+ def.Max.ToString("R", CultureInfo.InvariantCulture) + " in steps of "
				+ def.Step.ToString("R", CultureInfo.InvariantCulture);
		}

		// A choice label as a bare word: letters, digits, ':' and '.' kept, spaces and other punctuation
		// dropped, case folded invariantly
		public static string Word(string text)
		{
			if (text == null) return "";
			System.Text.StringBuilder sb = new System.Text.StringBuilder(text.Length);
			for (int i = 0; i < text.Length; i++)
			{
				char c = char.ToUpperInvariant(text[i]);
				if ((c >= 'A' && c <= 'Z') || (c >= '0' && c <= '9') || c == ':' || c == '.') sb.Append(c);
			}
			return sb.ToString();
		}

		private static void ClearTable()
		{
			if (_table.Count > 0) _version++;
			_table.Clear();
			_order.Clear();
			_pinnedNoted.Clear();
		}

		private static void DefaultLog(string line)
		{
			Debug.Log(line);
		}

		private static void DefaultLogError(string line)
		{
			Debug.LogError(line);
		}

		// The test seam: clears the table and, given a list, sends every log line there; disposing the
		// result restores the table, the kit and the log sinks as they were
		public static IDisposable UseForTests(List<string> lines = null)
		{
			Scope scope = new Scope();
			if (lines != null)
			{
				Log = lines.Add;
				LogError = lines.Add;
			}
			ClearTable();
			_kit = null;
			return scope;
		}

		private sealed class Scope : IDisposable
		{
			private bool _done;
			private readonly List<KeyValuePair<string, Entry>> _savedTable = new List<KeyValuePair<string, Entry>>();
			private readonly List<Entry> _savedOrder = new List<Entry>(_order);
			private readonly KitStyle? _savedKit = _kit;
			private readonly KitStyle _savedThemeKit = UiTheme.Kit;
			private readonly Action<string> _savedLog = Log;
			private readonly Action<string> _savedLogError = LogError;

			public Scope()
			{
				foreach (KeyValuePair<string, Entry> pair in _table) _savedTable.Add(pair);
			}

			public void Dispose()
			{
				if (_done) return;
				_done = true;
				ClearTable();
				for (int i = 0; i < _savedTable.Count; i++) _table[_savedTable[i].Key] = _savedTable[i].Value;
				_order.AddRange(_savedOrder);
				_version++;
				_kit = _savedKit;
				UiTheme.Kit = _savedThemeKit;
				Log = _savedLog;
				LogError = _savedLogError;
			}
		}
	}

	// The storage facade the whole settings surface calls through, built over one override table.
	// Reads the flag's value BEFORE the real store (so a flag always wins the run) and falls through to
	// it for every key no flag names; writes to an overridden key are DROPPED rather than forwarded, so
	// the run-only guarantee holds even for a carrier that calls Save blind. Resolution is one
	// dictionary probe on the namespaced key.
	public sealed class PrefOverrideLayer : IPrefsStore
	{
		private readonly IPrefsStore _inner;
		private readonly string _prefix;
		private readonly Dictionary<string, PrefOverrides.Entry> _byPhysical = new Dictionary<string, PrefOverrides.Entry>(System.StringComparer.Ordinal);
		private int _seen = -1;

		public PrefOverrideLayer(IPrefsStore inner, string ns)
		{
			if (inner == null) throw new ArgumentNullException("inner");
			_inner = inner;
			_prefix = string.IsNullOrEmpty(ns) ? "" : PrefsView.NamespacePrefix(ns);
		}

		public IPrefsStore Inner { get { return _inner; } }

		private PrefOverrides.Entry Find(string physical)
		{
			if (PrefOverrides.IsEmpty || physical == null) return null;
			if (_seen != PrefOverrides.Version) Rebuild();
			PrefOverrides.Entry entry;
			return _byPhysical.TryGetValue(physical, out entry) ? entry : null;
		}

		private void Rebuild()
		{
			_byPhysical.Clear();
			IList<PrefOverrides.Entry> applied = PrefOverrides.Applied;
			for (int i = 0; i < applied.Count; i++) _byPhysical[_prefix + applied[i].Key] = applied[i];
			_seen = PrefOverrides.Version;
		}

		public bool HasKey(string key)
		{
			return Find(key) != null || _inner.HasKey(key);
		}

		public int GetInt(string key, int fallback)
		{
			PrefOverrides.Entry entry = Find(key);
			if (entry == null) return _inner.GetInt(key, fallback);
			return entry.Kind != PrefOverrides.StoredAs.Int ? fallback : entry.IntValue;
		}

		public float GetFloat(string key, float fallback)
		{
			PrefOverrides.Entry entry = Find(key);
			if (entry == null) return _inner.GetFloat(key, fallback);
			return entry.Kind != PrefOverrides.StoredAs.Float ? fallback : entry.FloatValue;
		}

		public string GetString(string key, string fallback)
		{
			PrefOverrides.Entry entry = Find(key);
			if (entry == null) return _inner.GetString(key, fallback);
			return entry.Kind != PrefOverrides.StoredAs.String ? fallback : entry.StringValue;
		}

		public void SetInt(string key, int value)
		{
			PrefOverrides.Entry entry = Find(key);
			if (entry != null) { PrefOverrides.NotePinned(entry.Key, "write"); return; }
			_inner.SetInt(key, value);
		}

		public void SetFloat(string key, float value)
		{
			PrefOverrides.Entry entry = Find(key);
			if (entry != null) { PrefOverrides.NotePinned(entry.Key, "write"); return; }
			_inner.SetFloat(key, value);
		}

		public void SetString(string key, string value)
		{
			PrefOverrides.Entry entry = Find(key);
			if (entry != null) { PrefOverrides.NotePinned(entry.Key, "write"); return; }
			_inner.SetString(key, value);
		}

		public void DeleteKey(string key)
		{
			PrefOverrides.Entry entry = Find(key);
			if (entry != null) { PrefOverrides.NotePinned(entry.Key, "delete"); return; }
			_inner.DeleteKey(key);
		}

		public void Save()
		{
			_inner.Save();
		}
	}
}
