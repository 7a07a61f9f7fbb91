/*
 * Holds the site-wide settings of the service, persisted through DataContract serialization under
 * the contract name "Site". The constructor sets starting values and then calls Defaults(), which
 * overrides most of them and pushes request size limits into the shared RequestData limits. After
 * deserialization, OnDeserialized repairs missing or out-of-range values, normalises the three
 * DomainFlags sets through validateFlagValue, and applies the request limits and the system
 * language. It sets ChangedAfterLoad for most of these corrections, so a caller can tell that the
 * loaded data differs from what was stored. The Obsolete helpers mostly delegate to
 * ActiveDirectory or read phonetic alphabet files from the Lang/PasswordAlphabets folder under the
 * application base directory.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.Serialization;
using zentenix.activedirectory;
using zentenix.lapsui.configuration;
using zentenix.lapsui.db;
using zentenix.lapsui.db.LAPSDB.ActiveDirectory;
using zentenix.log;
using zentenix.system.ExtensionMethods;
using zentenix.system.Localization;

namespace zentenix.lapsui.service.Config
{
    [DataContract(Name = "Site")]
	class SiteSettings
	{
		/// <summary>
		/// Valid range for HistoryFileMaxAgeDays is 1 to 2000 days; OnDeserialized replaces
		/// anything outside it with the default of 30.
		/// </summary>
		public const int MIN_HISTORY_FILE_AGE = 1;
		public const int MAX_HISTORY_FILE_AGE = 2000;
		public const int DEFAULT_HISTORY_FILE_MAX_AGE = 30;
		/// <summary>
		/// Maps a lowercase character to its lowercase, HTML-encoded word; null means no phonetic
		/// alphabet. ReloadPhoneticAlphabet fills it.
		/// </summary>
		public Dictionary<char, string> PhoneticAlphabet;
		public const int MIN_UPDATE_FREQUENCY_SECS = 60;
		/// <summary>
		/// 60*60*24*30 = 2,592,000 seconds, i.e. 30 days; the default below is 21,600 seconds (6
		/// hours), and the group default is 3,600 seconds (1 hour).
		/// </summary>
		public const int MAX_UPDATE_FREQUENCY_SECS = 60*60*24*30;
		public const int DEFAULT_UPDATE_FREQUENCY_SECS = 60*60*6;
		public const int DEFAULT_GROUP_UPDATE_FREQUENCY_SECS = 60*60;

		/// <summary>
		/// Not a data member, so it is runtime state only and is never written to the stored
		/// settings.
		/// </summary>
		public bool GroupUpdateInProgress = false;

		/// <summary>
		/// Backing values for LAPSUsername and LAPSPassword; they carry no DataMember attribute, so
		/// they are never serialized.
		/// </summary>
		private System.Security.SecureString _lapsUsernameCache = null;
		private System.Security.SecureString _lapsPasswordCache = null;

		/// <summary>
		/// Runtime-only update notification state; these fields are not data members.
		/// </summary>
		public bool UpdateAvailable = false;
		public string UpdateURL = null;
		public string UpdateReleaseNotes = null;

		#region "Data Members"

		[DataMember(IsRequired = false, EmitDefaultValue = false)]
		public SiteUser[] Users { get; set; }
		[DataMember(IsRequired = false, EmitDefaultValue = false)]
		public string HistoryPath { get; set; }
		[DataMember]
		public bool EnforceWIA { get; set; }
		/// <summary>
		/// The constructor sets -1, but Defaults() then sets 0. OnDeserialized raises any negative
		/// loaded value to 0.
		/// </summary>
		[DataMember(IsRequired = false)]
		public int AutoResetAfterAccess { get; set; }
		[DataMember(IsRequired = false)]
		public int AutoResetAfterAccessSelfService { get; set; }
		[DataMember(IsRequired = false)]
		public bool HideBreadcrumbsOnPermissionDenied { get; set; }
		[DataMember(IsRequired = false)]
		public int RequestAuthorisationExpiresAfterMins { get; set; }
		/// <summary>
		/// Defaults to 60*24 = 1440 minutes (one day); OnDeserialized restores that value when a
		/// stored 0 is found.
		/// </summary>
		[DataMember(IsRequired = false)]
		public int AuthorisationRequestMaxAgeMins { get; set; }
		[DataMember(IsRequired = false)]
		public bool EnforceTwoFactorAuthentication { get; set; }

		[DataMember]
		public LogCat LogLevel { get; set; }
		
		[DataMember(IsRequired = false)]
		public int HistoryFileMaxAgeDays { get; set; }

		[DataMember]
		public string PageSubTitle { get; set; }

		[DataMember(IsRequired = false)]
		public string HeaderTitle { get; set; }

		[DataMember(IsRequired = false)]
		public string HeaderTitleLong { get; set; }
		
		[DataMember(IsRequired = false)]
		public string DateFormat { get; set; }
		/// <summary>
		/// Nullable so that a missing value can be detected. OnDeserialized fills in true, while
		/// IsLocalTime treats null as false.
		/// </summary>
		[DataMember(IsRequired = false)]
		public bool? LocalTime { get; set; }
		public bool IsLocalTime {
			get {
				if (LocalTime.HasValue)
					return LocalTime.Value;
				return false;
			}
		}
		[DataMember(IsRequired = false, EmitDefaultValue = true)]
		public string PhoneticAlphabetSet { get; set; }

		[DataMember(IsRequired = false)]
		public string Language { get; set; }

		[DataMember(IsRequired = false)]
		public bool UseLargePasswordModal { get; set; }
		#endregion


		#region "User Settings Data Members"

		/// <summary>
		/// IsActiveDirectoryUpdatePending compares this with DateTime.UtcNow, so it is meant to
		/// hold a UTC time. DateTime.MinValue makes an update due at once.
		/// </summary>
		[DataMember(IsRequired = false)]
		public DateTime LastUpdate { get; set; }

		[DataMember(IsRequired = false)]
		public int UpdateFrequencyInSeconds { get; set; }

		[DataMember(IsRequired = false, EmitDefaultValue = false)]
		public bool UpdateOnServiceStart { get; set; }

		[DataMember(IsRequired = false)]
		public int GroupUpdateFrequencyInSeconds { get; set; }

		[DataMember(IsRequired = false, EmitDefaultValue = false)]
		public global::zentenix.activedirectory.Containers.DomainContainer.MultipleDomainPreferenceOrder MultipleDomainPreference { get; set; }

		[DataMember(IsRequired = false, EmitDefaultValue = false)]
		public Byte[] EncryptedLAPSUsername { get; set; }
		[DataMember(IsRequired = false, EmitDefaultValue = false)]
		public Byte[] EncryptedLAPSPassword { get; set; }

		[DataMember(IsRequired = false, EmitDefaultValue = false)]
		public Byte[] AdditionalData1 { get; set; }

		[DataMember(IsRequired = false, EmitDefaultValue = false)]
		public Byte[] AdditionalData2 { get; set; }

		private readonly object _lapsLock = new object();

		public System.Security.SecureString LAPSUsername
		{
			get
			{
				return _lapsUsernameCache;
			}
		}

		public System.Security.SecureString LAPSPassword
		{
			get
			{
				return _lapsPasswordCache;
			}
		}

		[DataMember(IsRequired = false, EmitDefaultValue = false)]
		public FallbackOnSlowGroupCheckStatus FallbackOnSlowGroupCheck { get; set; }
        
		[DataMember(IsRequired = false, EmitDefaultValue = true)]
		public long ComputerFlagsX { get { return (int)this.ComputerFlags; } set { ComputerFlags = (DomainFlags)(int)value; } }

		/// <summary>
		/// Not a data member itself; it is persisted only through ComputerFlagsX.
		/// </summary>
		public DomainFlags ComputerFlags { get; set; }

		[DataMember(IsRequired = false, EmitDefaultValue = true)]
		public long GroupFlagsX { get { return (int)this.GroupFlags; } set { GroupFlags = (DomainFlags)(int)value; } }

		public DomainFlags GroupFlags { get; set; }

		[DataMember(IsRequired = false, EmitDefaultValue = true)]
		public long UserFlagsX { get { return (int)this.UserFlags; } set { UserFlags = (DomainFlags)(int)value; } }

		public DomainFlags UserFlags { get; set; }

		[DataMember(IsRequired = false, EmitDefaultValue = true)]
		public bool EnableMultiForestAuthentication { get; set; }

		[DataMember(IsRequired = false)]
		public int UserADQueryMaximumResults { get; set; }

		[DataMember(IsRequired = false)]
		public int ComputerADQueryMaximumResults { get; set; }

		/// <summary>
		/// The initializer's 2 minutes is overwritten with 5 by Defaults() when the constructor
		/// runs. Values of 0 or less found after loading also become 5.
		/// </summary>
		[DataMember(IsRequired = false)]
		public int UserADQueryTimeoutMins { get; set; } = 2;

		[DataMember(IsRequired = false)]
		public int ComputerADQueryTimeoutMins { get; set; } = 2;

		/// <summary>
		/// 389 is the standard LDAP port; a stored 0 is replaced with it on load.
		/// </summary>
		[DataMember(IsRequired = false)]
		public int LDAPPort { get; set; } = 389;

		[DataMember(IsRequired = false, EmitDefaultValue = false)]
		public bool GlobalAllowExpiryTime{get;set;}

		[DataMember(IsRequired = false, EmitDefaultValue = false)]
		public int MaximumExpiryDays{get;set;}

		[DataMember(IsRequired = false, EmitDefaultValue = false)]
		public bool AdvancedLAPSOptions{get;set;}
		#endregion

		/// <summary>
		/// Private setter: it changes only through Defaults, SetInputLimits or the range clamp in
		/// OnDeserialized, each of which also calls RequestData.SetLimits.
		/// </summary>
		[DataMember(IsRequired = false)]
		public int MaxInputStreamSizeBytes { get; private set; }

		[DataMember(IsRequired = false)]
		public int MaxInputVarsPerRequest { get; private set; }

		[DataMember(IsRequired = false)]
		public string LastUpdateCheckVersion { get; set; }

		/// <summary>
		/// A public field rather than a property, but it is still serialized by its name.
		/// </summary>
		[DataMember(IsRequired = false)]
		public string GoogleAuthenticationIdentifier = "OVERLAPS";

		[DataMember(IsRequired = false, EmitDefaultValue = true)]
		public bool ViewHistoryRequiredForNotifications { get; set; } = true;

		[DataMember(IsRequired = false)]
		public int UpdateCheckFrequencyDays { get; set; } = 1;

		/// <summary>
		/// Set by OnDeserialized when it corrects a stored value, so the caller can decide whether
		/// to save the settings again.
		/// </summary>
		public bool ChangedAfterLoad { get; private set; }

		/// <summary>
		/// DataContract serializers create the object without running this constructor or the field
		/// initializers. That is why OnDeserialized, not this code, has to repair members missing
		/// from stored data.
		/// </summary>
		public SiteSettings()
		{
			EnforceWIA = false;
			LogLevel = LogCat.Information;
			PageSubTitle = null;
			HistoryPath = null;
			HistoryFileMaxAgeDays = DEFAULT_HISTORY_FILE_MAX_AGE;
			LastUpdate = DateTime.MinValue;
			UpdateFrequencyInSeconds = DEFAULT_UPDATE_FREQUENCY_SECS;
			UpdateOnServiceStart = false;
			GroupUpdateFrequencyInSeconds = DEFAULT_GROUP_UPDATE_FREQUENCY_SECS;
			HeaderTitle = null;
			HeaderTitleLong = null;
			MaxInputStreamSizeBytes = zentenix.http.Request.RequestData.MAX_STREAM_SIZE_DEFAULT; // 5mb
			MaxInputVarsPerRequest = zentenix.http.Request.RequestData.MAX_INPUT_VARS_DEFAULT;
			DateFormat = null;
			AutoResetAfterAccess = -1;
			AutoResetAfterAccessSelfService = -1;

			// Runs last, so values assigned by Defaults() win over those above; for example,
			// AutoResetAfterAccess ends up 0, not -1.
			Defaults();
		}

		/// <summary>
		/// Resets request limits, date and time display, AD query flags, timeouts and expiry
		/// settings to their defaults. Users, EnforceWIA and the stored credentials are left
		/// untouched. It also updates the process-wide RequestData limits as a side effect.
		/// </summary>
		public void Defaults()
		{
			LogLevel = LogCat.Information;
			HistoryFileMaxAgeDays = DEFAULT_HISTORY_FILE_MAX_AGE;
			UpdateFrequencyInSeconds = DEFAULT_UPDATE_FREQUENCY_SECS;
			GroupUpdateFrequencyInSeconds = DEFAULT_GROUP_UPDATE_FREQUENCY_SECS;
			MaxInputStreamSizeBytes = zentenix.http.Request.RequestData.MAX_STREAM_SIZE_DEFAULT; // 5mb
			MaxInputVarsPerRequest = zentenix.http.Request.RequestData.MAX_INPUT_VARS_DEFAULT;
			zentenix.http.Request.RequestData.SetLimits(MaxInputStreamSizeBytes, MaxInputVarsPerRequest);
			// Taken from the culture of the calling thread at the moment Defaults() runs.
			DateFormat = System.Globalization.CultureInfo.CurrentCulture.DateTimeFormat.ShortDatePattern;
			LocalTime = true;
			AutoResetAfterAccess = 0;
			AutoResetAfterAccessSelfService = 0;
			UpdateCheckFrequencyDays = 1;
			AuthorisationRequestMaxAgeMins = 60*24;
			GroupFlags = DomainFlags.GC;
			UserFlags = DomainFlags.GC;
			ComputerFlags = DomainFlags.GC;
			LDAPPort = 389;
			FallbackOnSlowGroupCheck = FallbackOnSlowGroupCheckStatus.Disabled;
			UserADQueryTimeoutMins = 5;
			ComputerADQueryTimeoutMins = 5;
			GlobalAllowExpiryTime = false;
			// Reuses the history age constant, so the default maximum expiry is 30 days.
			MaximumExpiryDays = DEFAULT_HISTORY_FILE_MAX_AGE;
		}

		/// <summary>
		/// Each limit outside the RequestData MIN..MAX range falls back to its own default on its
		/// own, and the resulting pair is then applied globally.
		/// </summary>
		[Obsolete()]
		public void SetInputLimits(int maxInputStreamSize, int maxInputVarsPerRequest)
		{
			MaxInputStreamSizeBytes = maxInputStreamSize;
			MaxInputVarsPerRequest = maxInputVarsPerRequest;
			if (MaxInputStreamSizeBytes < zentenix.http.Request.RequestData.MAX_STREAM_SIZE_MIN || MaxInputStreamSizeBytes > zentenix.http.Request.RequestData.MAX_STREAM_SIZE_MAX)
				MaxInputStreamSizeBytes = zentenix.http.Request.RequestData.MAX_STREAM_SIZE_DEFAULT;
			if (MaxInputVarsPerRequest < zentenix.http.Request.RequestData.MAX_INPUT_VARS_MIN || MaxInputVarsPerRequest > zentenix.http.Request.RequestData.MAX_INPUT_VARS_MAX)
				MaxInputVarsPerRequest = zentenix.http.Request.RequestData.MAX_INPUT_VARS_DEFAULT;
			zentenix.http.Request.RequestData.SetLimits(MaxInputStreamSizeBytes, MaxInputVarsPerRequest);
		}

		[Obsolete()]
		public void ClearLAPSUsernameAndPassword()
		{
			ActiveDirectory.ClearLAPSUsernameAndPassword();
		}

		[Obsolete()]
		public void SetLAPSUsernameAndPassword(string username, string password)
		{
			ActiveDirectory.SetLDAPCredentials(username, password);
		}

		[OnDeserialized]
		private void OnDeserialized(StreamingContext context)
		{
			// Any stored HistoryPath or PageSubTitle is discarded on load, and the change is
			// flagged so the cleared value can be saved back.
			if (!string.IsNullOrWhiteSpace(HistoryPath))
			{
				HistoryPath = null;
				ChangedAfterLoad = true;
			}

			if (!string.IsNullOrWhiteSpace(PageSubTitle))
			{
				PageSubTitle = null;
				ChangedAfterLoad = true;
			}

			// Example: a stored 0 or 2001 becomes 30, while 1 and 2000 are kept.
			if (HistoryFileMaxAgeDays < MIN_HISTORY_FILE_AGE || HistoryFileMaxAgeDays > MAX_HISTORY_FILE_AGE)
			{
				HistoryFileMaxAgeDays = DEFAULT_HISTORY_FILE_MAX_AGE;
				ChangedAfterLoad = true;
			}

			if (UpdateFrequencyInSeconds < MIN_UPDATE_FREQUENCY_SECS || UpdateFrequencyInSeconds > MAX_UPDATE_FREQUENCY_SECS)
			{
				UpdateFrequencyInSeconds = DEFAULT_UPDATE_FREQUENCY_SECS;
				ChangedAfterLoad = true;
			}

			// Only a lower bound is enforced here; unlike UpdateFrequencyInSeconds, there is no
			// upper limit.
			if (GroupUpdateFrequencyInSeconds < MIN_UPDATE_FREQUENCY_SECS)
			{
				GroupUpdateFrequencyInSeconds = DEFAULT_GROUP_UPDATE_FREQUENCY_SECS;
				ChangedAfterLoad = true;
			}

			// Whitespace-only titles become null. Non-empty titles are HTML-encoded on every load,
			// and this does not set ChangedAfterLoad.
			if (string.IsNullOrWhiteSpace(HeaderTitle))
			{
				HeaderTitle = null;
			}
			else
			{
				HeaderTitle = HeaderTitle.HTMLEncode(false); // backup Encode, should be handled app side!
			}

			if (string.IsNullOrWhiteSpace(HeaderTitleLong))
			{
				HeaderTitleLong = null;
			}
			else
			{
				HeaderTitleLong = HeaderTitleLong.HTMLEncode(false); // backup Encode, should be handled app side!
			}

			if (MaxInputStreamSizeBytes < zentenix.http.Request.RequestData.MAX_STREAM_SIZE_MIN || MaxInputStreamSizeBytes > zentenix.http.Request.RequestData.MAX_STREAM_SIZE_MAX)
			{
				MaxInputStreamSizeBytes = zentenix.http.Request.RequestData.MAX_STREAM_SIZE_DEFAULT;
				ChangedAfterLoad = true;
			}

			if (MaxInputVarsPerRequest < zentenix.http.Request.RequestData.MAX_INPUT_VARS_MIN || MaxInputVarsPerRequest > zentenix.http.Request.RequestData.MAX_INPUT_VARS_MAX)
			{
				MaxInputVarsPerRequest = zentenix.http.Request.RequestData.MAX_INPUT_VARS_DEFAULT;
				ChangedAfterLoad = true;
			}

			// Must run after both clamps above, so that the shared request limits always receive
			// in-range values.
			zentenix.http.Request.RequestData.SetLimits(MaxInputStreamSizeBytes, MaxInputVarsPerRequest);

			// An empty format is replaced quietly, without setting ChangedAfterLoad. A non-empty
			// format that Customisation rejects is logged, replaced and flagged.
			if (string.IsNullOrWhiteSpace(DateFormat))
			{
				DateFormat = System.Globalization.CultureInfo.CurrentCulture.DateTimeFormat.ShortDatePattern;
			}
			else
				if (!Customisation.IsValidDateFormat(DateFormat))
				{
					Log.Write("Invalid date format detected: \"{0}\". Defaulting to system date format.", LogCat.Error, DateFormat);
					DateFormat = System.Globalization.CultureInfo.CurrentCulture.DateTimeFormat.ShortDatePattern;
					ChangedAfterLoad = true;
				}

			if (!LocalTime.HasValue)
			{
				LocalTime = true;
				ChangedAfterLoad = true;
			}

			if (AutoResetAfterAccess < 0)
			{
				AutoResetAfterAccess = 0;
				ChangedAfterLoad = true;
			}

			if (AutoResetAfterAccessSelfService < 0)
			{
				AutoResetAfterAccessSelfService = 0;
				ChangedAfterLoad = true;
			}

			// Only exactly 0 is corrected here; a negative value passes through unchanged.
			if (UpdateCheckFrequencyDays == 0)
			{
				UpdateCheckFrequencyDays = 1;
				ChangedAfterLoad = true;
			}

			if (AuthorisationRequestMaxAgeMins == 0)
			{
				AuthorisationRequestMaxAgeMins = 60*24;
				ChangedAfterLoad = true;
			}

			if (ComputerFlags == DomainFlags.None)
			{
				ComputerFlags = DomainFlags.GC;
				ChangedAfterLoad = true;
			}

			// A missing GroupFlags value is derived from the legacy FallbackOnSlowGroupCheck
			// setting. Disabled, and any value the switch does not list, keep GC. Enabled and both
			// true spellings give LDAP|NoTokenGroup, and Enforced gives TokenGroup. This has to
			// happen before FallbackOnSlowGroupCheck is reset to Disabled further down.
			if (GroupFlags == DomainFlags.None)
			{
				GroupFlags = DomainFlags.GC;

				switch(FallbackOnSlowGroupCheck)
				{
					case FallbackOnSlowGroupCheckStatus.False:
					case FallbackOnSlowGroupCheckStatus.@false:
						GroupFlags = DomainFlags.GC;
						break;
					case FallbackOnSlowGroupCheckStatus.True:
					case FallbackOnSlowGroupCheckStatus.@true:
					case FallbackOnSlowGroupCheckStatus.Enabled:
						GroupFlags = DomainFlags.LDAP|DomainFlags.NoTokenGroup; 
						break; 
					case FallbackOnSlowGroupCheckStatus.Enforced :
						GroupFlags = DomainFlags.TokenGroup;
						break;
				}
				ChangedAfterLoad = true;
			}

			if (UserFlags == DomainFlags.None)
			{
				UserFlags = DomainFlags.GC;
				ChangedAfterLoad = true;
			}

			// The initial value has no effect; each call overwrites it through the out parameter.
			var validationResult = DomainFlags.LDAP;
			// Runs after the None checks above, so it mainly resolves contradictory flags or sets
			// that have no positive lookup source.
			if (validateFlagValue(ComputerFlags, DomainFlags.GC, out validationResult)) { ComputerFlags = validationResult; ChangedAfterLoad = true; }
			if (validateFlagValue(GroupFlags, DomainFlags.GC, out validationResult)) { GroupFlags = validationResult; ChangedAfterLoad = true; }
			if (validateFlagValue(UserFlags, DomainFlags.GC, out validationResult)) { UserFlags = validationResult; ChangedAfterLoad = true; }

			if (LDAPPort == 0)
			{
				LDAPPort = 389;
				ChangedAfterLoad = true;
			}

			// Any legacy value, once it has been translated into GroupFlags above, is cleared, so
			// the translation happens only on the first load.
			if (FallbackOnSlowGroupCheck != FallbackOnSlowGroupCheckStatus.Disabled)
			{
				FallbackOnSlowGroupCheck = FallbackOnSlowGroupCheckStatus.Disabled;
				ChangedAfterLoad = true;
			}

			if (UserADQueryTimeoutMins <= 0)
			{
				UserADQueryTimeoutMins = 5;
				ChangedAfterLoad = true;
			}
			if (ComputerADQueryTimeoutMins <= 0)
			{
				ComputerADQueryTimeoutMins = 5;
				ChangedAfterLoad = true;
			}

			// An empty language is filled from the system language code. The result is applied
			// process-wide on every load through SetSystemLanguageCode.
			if (string.IsNullOrWhiteSpace(Language))
			{
				Language = zentenix.system.Localization.Language.GetSystemLanguageCode();
				ChangedAfterLoad = true;
			}
			Log.Write("Setting system language to {0}.",LogCat.Trace,Language);
			zentenix.system.Localization.Language.SetSystemLanguageCode(Language);

			// Corrected without setting ChangedAfterLoad.
			if (MaximumExpiryDays <= 0)
				MaximumExpiryDays = DEFAULT_HISTORY_FILE_MAX_AGE;
		}

		/// <summary>
		/// Returns true when newValue differs from the input. None becomes the default. When a flag
		/// and its negation are both set, the negation is dropped. If none of GC, TokenGroup or
		/// LDAP remains, the result is the default. Example: LDAP|NoLDAP|NoTokenGroup gives
		/// LDAP|NoTokenGroup; NoGC alone gives GC.
		/// </summary>
		private bool validateFlagValue(DomainFlags flags,DomainFlags defaultValue,out DomainFlags newValue)
		{
			newValue = flags;
			bool changed = false;
			if (newValue == DomainFlags.None)
			{
				newValue = defaultValue;
				changed = true;
			}
			if ((newValue.HasFlag(DomainFlags.GC) && newValue.HasFlag(DomainFlags.NoGC)))
			{
				newValue &= ~DomainFlags.NoGC;
				changed = true;
			}

			if ((newValue.HasFlag(DomainFlags.LDAP) && newValue.HasFlag(DomainFlags.NoLDAP)))
			{
				newValue &= ~DomainFlags.NoLDAP;
				changed = true;
			}

			if ((newValue.HasFlag(DomainFlags.TokenGroup) && newValue.HasFlag(DomainFlags.NoTokenGroup)))
			{
				newValue &= ~DomainFlags.NoTokenGroup;
				changed = true;
			}

			// At least one positive lookup source must remain; a set made only of No* flags is
			// replaced as a whole.
			if (!newValue.HasFlag(DomainFlags.GC) && 
				!newValue.HasFlag(DomainFlags.TokenGroup) && 
				!newValue.HasFlag(DomainFlags.LDAP))
			{
				newValue = defaultValue;
				changed = true;
			}
			return changed;
		}
		[Obsolete()]
		public DomainQueryConfig DomainUserQueryConfig()
		{
			return ActiveDirectory.DomainUserQueryConfig(true);
		}
		[Obsolete()]
		public DomainQueryConfig DomainGroupQueryConfig()
		{
			return ActiveDirectory.DomainGroupQueryConfig(true);
		}
		[Obsolete()]
		public DomainQueryConfig DomainComputerQueryConfig()
		{
			return ActiveDirectory.DomainComputerQueryConfig(true);
		}

		/// <summary>
		/// Changing the set name takes effect at once, because the alphabet is reloaded from disk.
		/// </summary>
		[Obsolete()]
		public void SetPhoneticAlphabet(string setName)
		{
			PhoneticAlphabetSet = setName;
			ReloadPhoneticAlphabet();
		}
		
		[Obsolete()]
		public void ReloadPhoneticAlphabet()
		{
			// An empty set name means "NATO". The comparison with "none" ignores case, so "NONE",
			// which the failure branches below write, also ends the method early on later calls.
			if (string.IsNullOrWhiteSpace(PhoneticAlphabetSet))
				PhoneticAlphabetSet = "NATO";
			if (string.Compare(PhoneticAlphabetSet,"none",true)==0)
			{
				PhoneticAlphabet = null;
				return;
			}

			// reload from path
			var langPath = System.IO.Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Lang", "PasswordAlphabets");
			if (!Directory.Exists(langPath))
			{
				PhoneticAlphabetSet = "NONE"; // no phonetic alphabets included with installation
				PhoneticAlphabet = null;
				Log.Write("Phonetic language folder not found: {0}", LogCat.Error, langPath);
				return;
			}
			var phoneticAlphabetFile = System.IO.Path.Combine(langPath, PhoneticAlphabetSet + ".txt");
			if (!File.Exists(phoneticAlphabetFile))
			{
				PhoneticAlphabetSet = "NONE"; // specified alphabet not available
				PhoneticAlphabet = null;
				Log.Write("Phonetic language file not found: {0}", LogCat.Error, phoneticAlphabetFile);
				return;
			}

			string data2 = null;
			using (TextReader tr = new StreamReader(phoneticAlphabetFile))
				data2 = tr.ReadToEnd();
			if (string.IsNullOrWhiteSpace(data2))
			{
				PhoneticAlphabetSet = "NONE";
				PhoneticAlphabet = null;
				Log.Write("Phonetic language file could not be loaded because it is empty: {0}", LogCat.Error, phoneticAlphabetFile);
				return;
			}
			// Blank lines are removed here, and whitespace-only lines are skipped in the loop.
			var lines2 = data2.Split(new string[] { Environment.NewLine }, StringSplitOptions.RemoveEmptyEntries);
			{
				var phoneticAlphabet = new Dictionary<char, string>();

				foreach (var line in lines2)
				{
					if (string.IsNullOrWhiteSpace(line))
						continue;
					// A line is used only if it has exactly two tab-separated fields, the
					// character and its word; any other line is ignored.
					var parts = line.Split('\t');
					if (parts == null || parts.Length != 2)
						continue;
					// Keys are the lowercased first character of the first field, and the first
					// line for a character wins. Example: "A\tAlpha" maps 'a' to "alpha", and a
					// later "a\tAble" is ignored.
					var c = parts[0].ToLowerInvariant()[0];
					if (!phoneticAlphabet.ContainsKey(c))
					{
						phoneticAlphabet.Add(c, parts[1].ToLowerInvariant().Trim().HTMLEncode(false));
					}
				}
				// Assigned only once the dictionary is fully built, so readers see either the
				// previous map or the complete new one.
				PhoneticAlphabet = phoneticAlphabet;
			}
		}
		
		/// <summary>
		/// Returns the set names that SetPhoneticAlphabet accepts, e.g. "NATO" for NATO.txt. A
		/// missing or empty folder gives an empty list.
		/// </summary>
		[Obsolete()]
		public static IReadOnlyList<string> GetPhoneticAlphabetList()
		{
			var langPath = System.IO.Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Lang", "PasswordAlphabets");

			if (!Directory.Exists(langPath))
				return new List<string>();

			var files = Directory.GetFiles(langPath, "*.txt", SearchOption.TopDirectoryOnly);
			if (files == null || files.Length == 0)
				return new List<string>();

			return files.Select(e => Path.GetFileNameWithoutExtension(e)).ToList();
		}

		/// <summary>
		/// Formats the current time with the current culture, then parses it back with the
		/// invariant culture. Any exception, whether from an invalid pattern or from a string that
		/// does not round-trip, yields false. OnDeserialized validates through
		/// Customisation.IsValidDateFormat instead.
		/// </summary>
		[Obsolete()]
		public bool IsValidDateFormat(string dateFormat)
		{
			try {
				DateTime.ParseExact(DateTime.Now.ToString(dateFormat), dateFormat, System.Globalization.CultureInfo.InvariantCulture);
				return true;
			}
			catch(Exception) {
				return false;
			}
		}

		[Obsolete()]
		public void TriggerActiveDirectoryUpdate()
		{
			// DateTime.MinValue makes IsActiveDirectoryUpdatePending return true on its next call.
			LastUpdate = DateTime.MinValue;
		}

		/// <summary>
		/// True at start-up when UpdateOnServiceStart is set. Otherwise an update is due once
		/// LastUpdate plus UpdateFrequencyInSeconds has passed in UTC. Example: with the default of
		/// 21,600 seconds, a LastUpdate of 00:00 becomes due after 06:00.
		/// </summary>
		[Obsolete()]
		public bool IsActiveDirectoryUpdatePending(bool initialising)
		{
			if (UpdateOnServiceStart & initialising)
				return true;
			return (LastUpdate + new TimeSpan(0, 0, UpdateFrequencyInSeconds)) < DateTime.UtcNow;
		}

		/// <summary>
		/// Failure to read the computer's domain is logged and the method returns without changing
		/// any users.
		/// </summary>
		[Obsolete()]
		public void PopulateNullDomains()
		{
			string domain = null;
			try
			{
				domain = System.DirectoryServices.ActiveDirectory.Domain.GetComputerDomain().Name;
			}
			catch(Exception e)
			{
				Log.WriteException("Failed to read domain information.", e);
			}
			if (string.IsNullOrWhiteSpace(domain))
			{
				Log.Write("Failed to get current domain name.", LogCat.Debug);
				return;
			}
			Log.Write("Setting Null user domains to {0}.", LogCat.Debug, domain);
			User.UpdateEmptyDomains(domain);
		}

		/// <summary>
		/// Users holds both users and groups; IsGroup separates them. A null or empty array gives
		/// an empty list.
		/// </summary>
		[Obsolete()]
		public IReadOnlyList<SiteUser> AllUsers()
		{
			if (Users == null || Users.Length == 0)
				return new List<SiteUser>();
			return Users.Where(e=>!e.IsGroup).ToList();
		}
		[Obsolete()]
		public IReadOnlyList<SiteUser> AllGroups()
		{
			if (Users == null || Users.Length == 0)
				return new List<SiteUser>();
			return Users.Where(e=>e.IsGroup).ToList();
		}

		[Obsolete()]
		public static string[] GetBuiltInDateFormats()
		{
			return new[] { "dd/MM/yy", "dd/MM/yyyy", "MM/dd/yy", "MM/dd/yyyy", "yyyy-MM-dd" };
		}
		
		/// <summary>
		/// OnDeserialized maps the legacy spellings onto GroupFlags and then resets this setting to
		/// Disabled.
		/// </summary>
		public enum FallbackOnSlowGroupCheckStatus
		{
			Disabled,
			Enabled,
			Enforced,
			// legacy spellings
			@false,
			False,
			@true,
			True
		}
	}
}
