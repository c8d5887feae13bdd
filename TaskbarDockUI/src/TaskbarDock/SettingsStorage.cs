/*
 * Keeps one named set of settings per key, cached for the process and persisted as an XML file in
 * a settings folder. Each entry sits at the same index in three parallel lists: its name, its
 * value serialized through ObjectSerializer, and its value's ToString text. Set updates those
 * lists under a lock on the instance and marks the store unsaved. It then raises PropertyChanged,
 * calls the handlers registered for that key, and saves if AutoSave is on. Typed getters read back
 * either the text (int, bool, string) or the serialized form (Get<T>), and fall back to the
 * caller's default.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.IO;
using System.Runtime.CompilerServices;
using RenvaVex.Common;
using TaskbarDock;
using System.Xml;
using TaskbarDockUI;

namespace TaskbarDock
{
	[Serializable]
	public class SettingsStorage : IDisposable
	{
		public delegate void SettingChangedHandler(SettingsStorage Settings, string Property, object NewValue);
		/// <summary>
		/// Backing delegate for PropertyChanged; Set invokes it for every key, before the per-key
		/// handlers.
		/// </summary>
		event SettingChangedHandler _PropertyChanged;

		public string ID
		{
			get
			{
				return _ID;
			}
			set 
			{
				_ID = value;
			}
		}

		/// <summary>
		/// Marked XmlIgnore, so the file location is not written into the file itself; Load sets
		/// it.
		/// </summary>
		[System.Xml.Serialization.XmlIgnore]
		public string XmlPath
		{
			get
			{
				return _XmlPath;
			}
			set
			{
				_XmlPath = value;
			}
		}

		/// <summary>
		/// Shared by all callers and keyed by the sanitized key, so keys that differ only in
		/// stripped characters get the same instance; nothing here removes entries.
		/// </summary>
		static Dictionary<string, SettingsStorage> Cache = new Dictionary<string, SettingsStorage>();

		public static SettingsStorage OpenSettings(string Key)
		{
			// Strips characters not allowed in file names. Example: C:\Apps\x.exe becomes
			// CAppsx.exe.
			Key = Key.Replace("\\", "").Replace("|", "").Replace(":", "").Replace("/", "").Replace("?", "").Replace("*", "").Replace("<", "").Replace(">", "").Replace(":", "").Replace("\"", "");

			if (Cache.ContainsKey(Key))
				return Cache[Key];

			else
			{
				string ValidKey = Key;

				// Keys longer than 8 characters become their first two and last two characters
				// plus the MD5 text of the key, so CAppsx.exe (10 characters) gives CA + xe + the
				// hash. Keys of 8 or fewer are used as they are.
				if (Key.Length > 8)
					ValidKey = Key.Substring(0, 2) + Key.Substring(Key.Length - 2, 2) + Utils.GenerateMD5(Encoding.ASCII.GetBytes(Key));

				string SavePath = Path.Combine(Constants.Directories.SettingsFolders.TaskbarPinnedAppSettings, ValidKey + ".xml");
				SettingsStorage NewStore = new SettingsStorage(Key, SavePath);
				// Cached before returning, so later calls with the same key share pending changes
				// and handlers.
				Cache[Key] = NewStore;
				return NewStore;
			}
		}

		private string _ID = "";
		private string _XmlPath = "";
		/// <summary>
		/// Defaults to true, so each effective Set writes the file at once.
		/// </summary>
		private bool _AutoSave = true;

		/// <summary>
		/// Parallel lists: index i in each holds the name, serialized value and ToString text of
		/// the same entry, and Set adds and removes at matching indexes to keep them aligned.
		/// </summary>
		private List<string> _ParamterNames = new List<string>();
		private List<string> _ParamterObjects = new List<string>();
		private List<string> _ParamterStrings = new List<string>();
		private bool _UnsavedChanges = false;

		/// <summary>
		/// Per-key subscribers, guarded by locking the dictionary itself rather than the instance.
		/// </summary>
		private Dictionary<string, List<SettingChangedHandler>> EventHandlers = new Dictionary<string, List<SettingChangedHandler>>();


		public SettingsStorage()
		{

		}


		/// <summary>
		/// Used only by OpenSettings; loads any existing file at XmlPath.
		/// </summary>
		private SettingsStorage(string ID, string XmlPath)
		{
			this.ID = ID;
			Load(XmlPath);
		}


		/// <summary>
		/// Records the path even when no file exists yet, so the first Save writes to it.
		/// </summary>
		void Load(string XmlPath)
		{
			this.XmlPath = XmlPath;

			// Any read or deserialization failure is swallowed, leaving the store empty but still
			// bound to XmlPath.
			try
			{
				if (File.Exists(XmlPath))
				{
					SettingsStorage LoadedSettings = (SettingsStorage)ObjectSerializer.Deserialize(typeof(SettingsStorage), XmlPath);

					// Lists from the file are taken only when the names and serialized values have
					// matching counts; otherwise the store stays empty.
					if (LoadedSettings.ParamterNames.Count == LoadedSettings.ParamterObjects.Count)
					{
						this.ParamterNames = LoadedSettings.ParamterNames;
						this.ParamterObjects = LoadedSettings.ParamterObjects;
						this.ParamterStrings = LoadedSettings.ParamterStrings;
					}
				}
			}
			catch { 
			}

		}


		#region "AutoSave"

		[System.Xml.Serialization.XmlIgnore]
		public bool AutoSave
		{
			get
			{
				return _AutoSave;
			}
			set
			{
				// Only a false-to-true change with pending changes triggers a save.
				if (_AutoSave == value)
					return;

				_AutoSave = value;

				if (value == true && UnsavedChanges)
					Save();
			}
		}
		#endregion

		public void Save()
		{
			// Uses the same instance lock as Get and Set, so the lists are not changed while being
			// written.
			lock (this)
			{
				if (!UnsavedChanges)
					return;

				try
				{
					ObjectSerializer.Serialize(this, XmlPath);
					// Cleared only after a successful write; on failure the flag stays set, so the
					// next Save or AutoSave tries again.
					UnsavedChanges = false;
				}
				catch (Exception ex)
				{
					TraceLog.WriteLine("Failed to save TaskbarItemSettings: " + ex.Message + " (" + XmlPath + ")");
				}
			}
		}


		public List<string> ParamterNames
		{
			get
			{
				return _ParamterNames;
			}
			set
			{
				_ParamterNames = value;
			}
		}


		public List<string> ParamterObjects
		{
			get
			{
				return _ParamterObjects;
			}
			set
			{
				_ParamterObjects = value;
			}
		}

		public List<string> ParamterStrings
		{
			get
			{
				return _ParamterStrings;
			}
			set
			{
				_ParamterStrings = value;
			}
		}

		/// <summary>
		/// Set to true by Set whenever an entry is added, changed or removed; read by Save and the
		/// AutoSave setter.
		/// </summary>
		[System.Xml.Serialization.XmlIgnore]
		public bool UnsavedChanges
		{
			get
			{
				return _UnsavedChanges;
			}
			private set
			{
				_UnsavedChanges = value;
			}
		}


		#region "Change Notification"
		public event SettingChangedHandler PropertyChanged
		{
			// Synchronized instance accessors lock on the instance, the same monitor that Get, Set
			// and Save use.
			[MethodImpl(MethodImplOptions.Synchronized)]
			add
			{
				_PropertyChanged = (SettingChangedHandler)Delegate.Combine(_PropertyChanged, value);
			}
			[MethodImpl(MethodImplOptions.Synchronized)]
			remove
			{
				_PropertyChanged = (SettingChangedHandler)Delegate.Remove(_PropertyChanged, value);
			}
		}

		public void RegisterChangeNotification(string Property, SettingChangedHandler EventHandler)
		{
			lock (EventHandlers)
			{
				if (!EventHandlers.ContainsKey(Property))
					EventHandlers[Property] = new List<SettingChangedHandler>();

				// A handler already registered for this key is not added twice.
				if (EventHandlers[Property].Contains(EventHandler))
					return;

				EventHandlers[Property].Add(EventHandler);
			}
		}

		public void UnregisterChangeNotification(string Property, SettingChangedHandler EventHandler)
		{
			lock (EventHandlers)
			{
				if (!EventHandlers.ContainsKey(Property))
					return;

				if (!EventHandlers[Property].Contains(EventHandler))
					return;

				EventHandlers[Property].Remove(EventHandler);
			}
		}

		/// <summary>
		/// Drops every subscriber, both global and per-key; stored values and pending changes are
		/// kept.
		/// </summary>
		internal void UnhookEvents()
		{
			_PropertyChanged = null;
			EventHandlers = new Dictionary<string, List<SettingChangedHandler>>();
		}
		#endregion

		[System.Xml.Serialization.XmlIgnore]
		public object this[string Key]
		{
			get
			{
				// Returns the ToString text, so a missing key reads as an empty string.
				return Get(Key, "");
			}
			set
			{
				// Assigning null removes the entry.
				Set(Key, value);
			}
		}


		/// <summary>
		/// Reads the stored ToString text and parses it; a missing key returns the default's own
		/// text, which parses back to the default. Example: Set("Size", 32) stores "32", so
		/// Get("Size", 0) returns 32.
		/// </summary>
		public int Get(string Key, int DefaultValue)
		{
			int Value = DefaultValue;
			string RawValue = Get(Key, DefaultValue.ToString());
			int.TryParse(RawValue, out Value);
			return Value;
		}

		public bool Get(string Key, bool DefaultValue)
		{
			bool Value = DefaultValue;
			string RawValue = Get(Key, DefaultValue.ToString());
			bool.TryParse(RawValue, out Value);
			return Value;
		}

	

		/// <summary>
		/// Reads from the ToString list, not the serialized one; a null or unknown key gives
		/// DefaultValue.
		/// </summary>
		public string Get(string Key, string DefaultValue)
		{
			if (Key == null) return DefaultValue;

			string Value = "";

			lock (this)
			{
				if (!_ParamterNames.Contains(Key))
					return DefaultValue;

				Value = _ParamterStrings[_ParamterNames.IndexOf(Key)];
			}

			return Value;
		}

		public string GetString(string Key)
		{
			return Get(Key, "");
		}

		public string GetString(string Key, string DefaultValue)
		{
			return Get(Key, DefaultValue);
		}

		public int GetInt(string Key)
		{
			return Get(Key, 0);
		}


		public int GetInt(string Key, int DefaultValue)
		{
			return Get(Key, DefaultValue);
		}

		public bool GetBool(string Key)
		{
			return Get(Key, false);
		}

		public bool GetBool(string Key, bool DefaultValue)
		{
			return Get(Key, DefaultValue);
		}

		public T Get<T>(string Key)
		{
			return Get<T>(Key, default(T));
		}

		/// <summary>
		/// Reads the serialized list and deserializes it as T; a null or unknown key, or any
		/// deserialization failure, returns DefaultValue.
		/// </summary>
		public T Get<T>(string Key, T DefaultValue)
		{
			if (Key == null) return DefaultValue;

			string Value = "";

			lock (this)
			{
				if (!_ParamterNames.Contains(Key))
					return DefaultValue;

				Value = _ParamterObjects[_ParamterNames.IndexOf(Key)];
			}

			T Deserialized = DefaultValue;

			try
			{
				Deserialized = (T)ObjectSerializer.DeserializeFromString(typeof(T), Value);
			}
			catch {
			}

			return Deserialized;
		}


		/// <summary>
		/// A null Key is ignored; a null Value removes the key if present and does nothing
		/// otherwise.
		/// </summary>
		public void Set(string Key, object Value)
		{	
			if (Key == null) return;
			
			string ParamterObject = null;

			// A value that fails to serialize is stored with an empty serialized form, but its
			// ToString text is still kept.
			try
			{
				if (Value != null)
					ParamterObject = ObjectSerializer.SeralizeToString(Value);
			}
			catch {}

			if (ParamterObject == null)
				ParamterObject = "";
			
			bool RaiseChangedEvents = false;

			lock (this)
			{
				if (_ParamterNames.Contains(Key))
				{
					int ParamIndex = _ParamterNames.IndexOf(Key);

					if (Value == null)
					{
						RaiseChangedEvents = true;

						// Removing at the same index from all three lists keeps them aligned.
						_ParamterObjects.RemoveAt(ParamIndex);
						_ParamterNames.RemoveAt(ParamIndex);
						_ParamterStrings.RemoveAt(ParamIndex);
					}
					else
					{
						string CompareObject = _ParamterObjects[ParamIndex];
						string CompareString = _ParamterStrings[ParamIndex];

						// A change counts if either form differs. The lists are overwritten either
						// way, but an unchanged value raises no events and does not mark the store
						// unsaved.
						if (!CompareObject.Equals(ParamterObject) || !CompareString.Equals(Value.ToString()))
							RaiseChangedEvents = true;

						_ParamterObjects[ParamIndex] = ParamterObject;
						_ParamterStrings[ParamIndex] = Value.ToString();
					}
				}

				//value not seen before
				else if (Value != null)
				{
					RaiseChangedEvents = true;

					_ParamterNames.Add(Key);
					_ParamterObjects.Add(ParamterObject);
					_ParamterStrings.Add(Value.ToString());
				}

				if (RaiseChangedEvents)
					UnsavedChanges = true;
			} //lock

			// Handlers run after the instance lock is released; on removal they receive null as
			// NewValue.
			if (RaiseChangedEvents)
			{
				if (_PropertyChanged != null)
					_PropertyChanged(this, Key, Value);

				// Handlers are copied under the dictionary lock and invoked from the copy, so a
				// handler may register or unregister without disturbing the loop.
				List<SettingChangedHandler> Targets = new List<SettingChangedHandler>();

				lock (EventHandlers)
				{
					if (EventHandlers.ContainsKey(Key))
						Targets = new List<SettingChangedHandler>(EventHandlers[Key]);
				}

				foreach (SettingChangedHandler EventHandler in Targets)
					EventHandler(this, Key, Value);

				// Only with AutoSave on; turning it back on saves what changed meanwhile.
				if (AutoSave)
					Save();
			}


		}

		public void Remove(string Key)
		{
			// Removes the entry and notifies only if it existed.
			Set(Key, null);
		}

		#region IDisposable Members

		void IDisposable.Dispose()
		{
			// Only drops subscribers; pending changes are not saved and the instance stays in the
			// cache.
			UnhookEvents();
		}

		#endregion
	}
}
